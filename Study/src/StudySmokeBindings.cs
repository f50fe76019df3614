/*
 * Checks that each viewer renderer record carries the expected original or study materials and
 * mesh, adding phase-tagged messages to a shared error list and logging each one. The single
 * renderer named P05_Hair_A also gets checks on distinct mesh references and on the presence and
 * size of UV2. A summary log reports only the failures added by this call.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public static class StudySmokeBindings
{
    public static void Validate(StudyViewer viewer, bool expectOriginal, string phase, List<string> errors)
    {
        // start lets the summary count only errors added by this call, even if the list already
        // has entries.
        int start = errors.Count, records = 0, hairs = 0;
        if (!viewer || viewer.materials == null) { Fail(errors, phase, "Viewer/material records missing."); return; }
        if (viewer.originalMaterials != expectOriginal)
            Fail(errors, phase, "Viewer originalMaterials flag differs from expected state.");
        foreach (var pair in viewer.materials)
        {
            if (pair == null || !pair.renderer) { Fail(errors, phase, "Null material record or renderer."); continue; }
            records++;
            // An exception on one record becomes a failure, and checking continues with the next
            // record.
            try
            {
                Renderer target = pair.renderer;
                Material[] expected = expectOriginal ? pair.original : pair.study;
                Material[] actual = target.sharedMaterials;
                if (expected == null || actual.Length != expected.Length)
                    Fail(errors, phase, target.name + " material slot count differs.");
                else
                {
                    for (int i = 0; i < expected.Length; i++)
                        if (actual[i] != expected[i])
                            Fail(errors, phase, target.name + " slot " + i + " actual=" + Describe(actual[i]) + " expected=" + Describe(expected[i]));
                }
                var renderer = target as SkinnedMeshRenderer;
                if (!renderer) continue;
                // When a record has no study mesh, the original mesh is expected even in the study
                // phase.
                Mesh expectedMesh = expectOriginal || !pair.studyMesh ? pair.originalMesh : pair.studyMesh;
                Mesh actualMesh = renderer.sharedMesh;
                if (!expectedMesh || actualMesh != expectedMesh)
                    Fail(errors, phase, target.name + " mesh actual=" + Describe(actualMesh) + " expected=" + Describe(expectedMesh));
                if (target.name != "P05_Hair_A") continue;
                hairs++;
                if (!pair.originalMesh || !pair.studyMesh || pair.originalMesh == pair.studyMesh)
                    Fail(errors, phase, "Hair must have distinct original and study mesh references.");
                bool hasUv2 = actualMesh &&
                    actualMesh.HasVertexAttribute(VertexAttribute.TexCoord1);
                int dimension = hasUv2 ? actualMesh.GetVertexAttributeDimension(VertexAttribute.TexCoord1) : 0;
                Debug.Log("STUDY_SMOKE_HAIR_BINDING phase=" + phase + " actual=" + Describe(actualMesh) +
                    " expected=" + Describe(expectedMesh) + " uv2Present=" + hasUv2 +
                    " uv2Dimension=" + dimension + " isReadable=" + (actualMesh && actualMesh.isReadable));
                // UV2 must be absent in the original state, and present with two components in the
                // study state.
                if (hasUv2 != !expectOriginal || (!expectOriginal && dimension != 2))
                    Fail(errors, phase, "Hair UV2 metadata differs from expected original/study state.");
            }
            catch (System.Exception error) { Fail(errors, phase, pair.renderer.name + " binding inspection threw: " + error.Message); }
        }
        if (records == 0) Fail(errors, phase, "No renderer records were checked.");
        if (hairs != 1) Fail(errors, phase, "Expected exactly one hair renderer; found " + hairs + ".");
        Debug.Log("STUDY_SMOKE_BINDINGS phase=" + phase + " records=" + records + " hairRecords=" + hairs +
            " failures=" + (errors.Count - start));
    }

    /// <summary>
    /// Adds the instance id so copies with the same name can be told apart.
    /// </summary>
    static string Describe(Object value) { return value ? value.name + "#" + value.GetInstanceID() : "null"; }
    static void Fail(List<string> errors, string phase, string message)
    {
        string text = "Binding " + phase + ": " + message;
        errors.Add(text);
        Debug.Log("STUDY_SMOKE_BINDING_FAIL " + text);
    }
}
