/*
 * Drives the study scenes and components through GameRun, disposed at the end of each test, and
 * checks results through scene lookups, logged messages, report files and component fields. Find
 * returns the first object of a type in the loaded scene. Logs collects every message Unity logs
 * after it is called. NewViewer and NewCycle build a StudyViewer and a StudyDayCycle with the
 * references a scene would set, so tests that start GameRun with no scene can still use them.
 * Commands such as keys go through run.Do, and run.Wait lets time pass before the asserts read
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    public class StudyTests
    {
        /// <summary>
        /// Shared by the first and last rows of the attach theory and by ViewerAndRoomKeysAnswer.
        /// </summary>
        const string Cycle = "Assets/Study/Room_Day_Cycle.unity";
        /// <summary>
        /// A single content line that adds an object named Room carrying StudySpaceMotion; without
        /// it no rig exists for the room components to join.
        /// </summary>
        static readonly string[] Room = { "add Room StudySpaceMotion 0 0 0" };

        /// <summary>
        /// FindFirstObjectByType returns null when no such object exists, which the pattern matches
        /// in the attach theory rely on.
        /// </summary>
        static T Find<T>() where T : Object => Object.FindFirstObjectByType<T>();

        static List<string> Logs()
        {
            var logs = new List<string>();
            // The handler is added before returning, so only messages logged after the call are
            // captured; tests call this before the step whose log they check.
            Application.logMessageReceived += (message, stack, type) => logs.Add(message);
            return logs;
        }

        // ---- jobs: what the scene holds comes from the player's leading "add" lines ----

        [Theory]
        [InlineData(Cycle, true, true, true, true)]
        [InlineData("Assets/Study/Room_Day_SceneStudy.unity", true, true, true, false)]
        [InlineData("Assets/Study/Room_Day_LightStudy.unity", true, true, false, false)]
        [InlineData("Main", true, false, false, false)]
        [InlineData(Cycle, false, false, false, false)]
        public void RoomComponentsAttachByScenePath(string scene, bool rig, bool faceLight, bool feet, bool lens)
        {
            // With rig false no content is passed, so no StudySpaceMotion exists and at stays
            // null, and the last row requires every lookup to fail even on the full Cycle scene.
            using var run = new GameRun(scene: scene, content: rig ? Room : null);
            var at = rig ? Find<StudySpaceMotion>().gameObject : null;
            // A component counts only when it exists and sits on the rig's own GameObject. The
            // scene path decides: Cycle gets all three, SceneStudy the face light and feet,
            // LightStudy the face light only, Main none.
            Assert.Equal(faceLight, Find<StudyFaceRoomLight>() is { } f && f.gameObject == at);
            Assert.Equal(feet, Find<StudyFootGrounding>() is { } g && g.gameObject == at);
            Assert.Equal(lens, Find<StudyLensRuntime>() is { } l && l.gameObject == at);
        }

        /// <summary>
        /// Each flag set expects its own frame count in the report: 9 for capture, 240 for record,
        /// 16 when the expression study is added to capture.
        /// </summary>
        [Theory]
        [InlineData("--realtoon-capture", 9)]
        [InlineData("--realtoon-record", 240)]
        [InlineData("--realtoon-capture --realtoon-expression-study", 16)]
        public void RealToonRunReportsWhatItFindsAndExitsWithOne(string flags, int expected)
        {
            // A fresh folder, so the report files read below can only come from this run.
            var dir = GameRun.NewFolder();
            // Only a viewer is added, with no actor, so the run fails its required-object check
            // and saves nothing.
            using var run = new GameRun(scene: "Study_RealToon", content: new[] { "add Viewer StudyRealToonViewer 0 0 0" },
                args: (flags + " --realtoon-capture-dir " + dir).Split(' '));
            run.Wait(1);
            // A failed run requests quit with exit code 1.
            Assert.True(EngineHost.QuitRequested);
            Assert.Equal(1, EngineHost.ExitCode);
            var report = File.ReadAllText(Path.Combine(dir, "FAILED.txt"));
            Assert.StartsWith("Success=False saved=0 expected=" + expected + " errors=1", report);
            Assert.Contains("Actor, mesh, camera and head are required", report);
            // runtime-report.txt must hold exactly the same text as FAILED.txt.
            Assert.Equal(report, File.ReadAllText(Path.Combine(dir, "runtime-report.txt")));
        }

        [Fact]
        public void ViewerAndRoomKeysAnswer()
        {
            using var run = new GameRun(scene: Cycle, content: Room);
            var thrown = new List<string>();   // the stand-in logs what a lifecycle method throws
            // Only exception entries are kept; the test ends by requiring none, so a key handler
            // that throws fails the test even though the throw is only logged.
            Application.logMessageReceived += (message, stack, type) => { if (type == LogType.Exception) thrown.Add(message); };
            // The motion's characters are scene fields (README: what does not run here); the room's keys need only its rig.
            var motion = Find<StudySpaceMotion>();
            // Disabling stops the motion's own per-frame work, and the new Animator fills the
            // character reference a scene would hold.
            motion.enabled = false;
            motion.animator = new GameObject("Rusk").AddComponent<Animator>();
            var view = NewViewer();
            // Starting at 12.5 with auto on, the key burst below must leave auto off and the clock
            // at 13:00.
            var cycle = NewCycle(12.5f);
            cycle.auto = true;
            // Each string is a separate command, run in order.
            run.Do("key T", "key 4");
            Assert.Equal((3, -55f), (view.shot, view.orbitDegrees));
            run.Do("key O", "key B", "key A", "key G", "key K", "key Y", "key RightBracket");
            Assert.True(view.automaticOrbit);
            // The body's first slot named P05_skin means it shows its original materials, not the
            // Study_ copies NewViewer also supplies.
            Assert.Equal("P05_skin", view.materials[0].renderer.sharedMaterials[0].name);
            Assert.Equal(2, view.idleIndex);
            Assert.False(Find<StudyFaceRoomLight>().active);
            Assert.False(Find<StudyFootGrounding>().active);
            Assert.False(Find<StudyLensRuntime>().bedPassesSun);
            Assert.False(cycle.auto);
            Assert.Equal("13:00", cycle.Clock);
            Assert.Empty(thrown);
        }

        /// <summary>The cycle's references are scene fields (StudyDayCycle.cs:34-39); the test gives them.</summary>
        static StudyDayCycle NewCycle(float hour)
        {
            var cycle = new GameObject("Room").AddComponent<StudyDayCycle>();
            // Loaded from Resources, so the keys that DayCycleSetsLightsAndSkyFromItsKeys checks
            // against come from this asset, not from the test.
            cycle.data = Resources.Load<StudyDayCycleData>("Study/DayCycle");
            cycle.blendShader = Shader.Find("Hidden/Study/CycleBlend");
            cycle.skySource = new Material(Shader.Find("Skybox/Study")) { name = "Sky" };
            cycle.sun = new GameObject("Sun").AddComponent<Light>();
            cycle.window = new GameObject("Window").AddComponent<Light>();
            cycle.probes = new ReflectionProbe[0];
            // With auto off the hour stays where the caller puts it, so 20 reads back as 20:00
            // after a short wait.
            cycle.auto = false;
            cycle.hour = hour;
            return cycle;
        }

        [Fact]
        public void DayCycleSetsLightsAndSkyFromItsKeys()
        {
            // No scene or content, so the cycle built below is the only one in the run.
            using var run = new GameRun();
            var cycle = NewCycle(20f);
            // A short wait lets the cycle apply its keys before the asserts.
            run.Wait(0.02f);
            // 20:00 lies 1.5 h into evening (18.5) -> night (24), eased: t = 0.1826.
            float t = 0.18257f;
            Assert.Equal("20:00", cycle.Clock);
            Assert.Equal("evening->night 0.18", cycle.Segment);
            // The sun falls from 1.8 toward 0 across the segment: 1.8 × (1 − 0.18257) ≈ 1.471,
            // compared to three decimals.
            Assert.Equal(1.8f * (1 - t), cycle.sun.intensity, 3);
            // The window eases from 1 to 0.3: 1 − 0.7 × 0.18257 ≈ 0.872.
            Assert.Equal(Mathf.Lerp(1f, 0.3f, t), cycle.window.intensity, 3);
            // Sky exposure eases from 0.6 to 0.15: 0.6 − 0.45 × 0.18257 ≈ 0.518.
            Assert.Equal(Mathf.Lerp(0.6f, 0.15f, t), RenderSettings.skybox.GetFloat("_Exposure"), 3);
            // The active skybox is a runtime material of the cycle's own, not skySource, which is
            // named Sky.
            Assert.Equal("Cycle sky (runtime)", RenderSettings.skybox.name);
            Assert.Single(LightmapSettings.lightmaps);
        }

        // ---- rules ----

        /// <summary>A viewer with the fields its scene would set: camera, bounce light, a body and the P05_Hair_A record.</summary>
        static StudyViewer NewViewer()
        {
            // Every material uses the same shader, so only the names tell original and study
            // apart.
            static Material Mat(string name) => new Material(Shader.Find("lilToon")) { name = name };
            // Sets the mesh's serialized UV dimensions to [2, uv2]; uv2 0 gives a mesh without a
            // second UV set, 2 one with it.
            static Mesh Uv(int uv2) { var m = new Mesh(); JsonUtility.FromJsonOverwrite("{\"m_UVDimensions\":[2," + uv2 + "]}", m); return m; }
            var view = new GameObject("Viewer").AddComponent<StudyViewer>();
            view.viewCamera = new GameObject("Main Camera").AddComponent<Camera>();
            view.bounce = new GameObject("Bounce").AddComponent<Light>();
            // PresetOverrides checks that this copy still reads 0.35 after the preset writes 0.2.
            var skin = Mat("Study_P05_skin");
            skin.SetFloat("_ShadowStrength", 0.35f);
            // Two records: the body with two slots, and the hair, the only record with both
            // meshes, which the validator logs as records=2 hairRecords=1.
            view.materials = new[]
            {
                new StudyRendererMaterials { renderer = new GameObject("P05_Body").AddComponent<MeshRenderer>(),
                    original = new[] { Mat("P05_skin"), Mat("P05_Astro_A") }, study = new[] { skin, Mat("Study_P05_Astro_A") } },
                new StudyRendererMaterials { renderer = new GameObject("P05_Hair_A").AddComponent<SkinnedMeshRenderer>(),
                    original = new[] { Mat("P05_hair_A") }, study = new[] { Mat("Study_P05_hair_A") }, originalMesh = Uv(0), studyMesh = Uv(2) },
            };
            return view;
        }

        /// <summary>
        /// 640×360 passes. 3856×2169 and 656×369 are 16:9 (241 and 41 times 16×9) but have odd
        /// heights; 1280×800 is even but 16:10.
        /// </summary>
        [Theory]
        [InlineData(640, 360, true)]
        [InlineData(3856, 2169, false)]
        [InlineData(1280, 800, false)]
        [InlineData(656, 369, false)]
        public void CaptureSizeMustBeEven16By9WithinBounds(int width, int height, bool valid)
        {
            using var run = new GameRun();
            var view = NewViewer();
            // A valid size is stored; only the height is read back.
            if (valid) { view.SetCaptureSize(width, height); Assert.Equal(height, view.captureHeight); }
            else Assert.Throws<ArgumentException>(() => view.SetCaptureSize(width, height));
        }

        /// <summary>
        /// A known material gets its property; an unknown name logs an error, yet the camera,
        /// bounce and capture settings are still applied.
        /// </summary>
        [Theory]
        [InlineData("Study_P05_skin", null)]
        [InlineData("Nope", "Preset material missing: Nope")]
        public void PresetOverridesViewerCameraAndMaterialCopies(string material, string error)
        {
            var file = Path.Combine(GameRun.NewFolder(), "preset.json");
            // renderScale 3 is requested but 2 is read back below, so the applied render scale is
            // limited to 2.
            File.WriteAllText(file, "{\"roomBounce\":7.5,\"renderScale\":3,\"antialiasing\":\"smaa\",\"taaBlend\":0.8,\"captureWidth\":1280,\"captureHeight\":720," +
                "\"materials\":[{\"material\":\"" + material + "\",\"properties\":[{\"name\":\"_ShadowStrength\",\"value\":0.2}]}]}");
            using var run = new GameRun(args: new[] { "--study-preset", file });
            // Started before the wait, during which the preset is applied and its message logged.
            var logs = Logs();
            var view = NewViewer();
            // Taken before the wait so the study copy itself can be checked afterwards.
            var skin = view.materials[0].study[0];
            run.Wait(0.02f);
            var data = view.viewCamera.GetUniversalAdditionalCameraData();
            Assert.Equal(7.5f, view.bounce.intensity);
            Assert.Equal(2f, UniversalRenderPipeline.asset.renderScale);
            Assert.Equal(AntialiasingMode.SubpixelMorphologicalAntiAliasing, data.antialiasing);
            Assert.Equal(0.8f, data.taaSettings.baseBlendFactor);
            Assert.Equal(1280, view.captureWidth);
            // On the error row the material checks are skipped.
            if (error != null) { Assert.Contains(logs, l => l.Contains(error)); return; }
            Assert.Contains("STUDY_PRESET_APPLIED preset.json", logs);
            // The body's shown material gets 0.2 while skin, the study material NewViewer made,
            // keeps 0.35, so the preset writes to a different material object.
            Assert.Equal(0.2f, view.materials[0].renderer.sharedMaterials[0].GetFloat("_ShadowStrength"));
            Assert.Equal(0.35f, skin.GetFloat("_ShadowStrength"));
        }

        [Fact]
        public void BindingValidatorCountsRecordsHairAndFailures()
        {
            using var run = new GameRun();
            var view = NewViewer();
            run.Wait(0.02f);
            var logs = Logs();
            var errors = new List<string>();
            // The untouched viewer must add nothing, and errors is shared with the second call, so
            // all three later errors come from the broken pass.
            StudySmokeBindings.Validate(view, false, "study", errors);
            Assert.Empty(errors);
            // The hair shows its original mesh (no UV2) and the body loses a slot while study is expected.
            ((SkinnedMeshRenderer)view.materials[1].renderer).sharedMesh = view.materials[1].originalMesh;
            view.materials[0].renderer.sharedMaterials = view.materials[0].study.Take(1).ToArray();
            StudySmokeBindings.Validate(view, false, "broken", errors);
            Assert.Equal(3, errors.Count);
            Assert.Contains("Binding broken: P05_Body material slot count differs.", errors);
            // records and hairRecords count the two NewViewer entries and the one carrying meshes.
            Assert.Contains("STUDY_SMOKE_BINDINGS phase=broken records=2 hairRecords=1 failures=3", logs);
        }

        [Fact]
        public void FootGroundingStepsWhenTheBodyTurnsAndKeepsFeetOnTarget()
        {
            using var run = new GameRun();
            // A humanoid "Rusk" rig: hips, and per side upper leg, lower leg, foot, toes.
            var root = new GameObject("Rusk");
            // Parents first, then sets the world position, so the numbers given are world
            // coordinates.
            Transform Bone(string name, Transform parent, float x, float y, float z)
            {
                var t = new GameObject(name).transform;
                t.SetParent(parent, false);
                t.position = new Vector3(x, y, z);
                return t;
            }
            var hips = Bone("Hips", root.transform, 0, 0.9f, 0);
            // Left leg at x 0.1, right at −0.1; each chain runs upper leg 0.88, lower leg 0.47,
            // foot 0.08 and toes 0.02 high, with the toes 0.12 forward.
            foreach (var (side, x) in new[] { ("Left", 0.1f), ("Right", -0.1f) })
                Bone(side + "Toes", Bone(side + "Foot", Bone(side + "LowerLeg", Bone(side + "UpperLeg", hips, x, 0.88f, 0), x, 0.47f, 0.03f), x, 0.08f, 0), x, 0.02f, 0.12f);
            var avatar = new Avatar();
            // Maps each bone to a human name equal to its own name; Skip(1) leaves out the root.
            JsonUtility.FromJsonOverwrite("{\"m_HumanDescription\":{\"human\":[" + string.Join(",", root.GetComponentsInChildren<Transform>()
                .Skip(1).Select(t => "{\"boneName\":\"" + t.name + "\",\"humanName\":\"" + t.name + "\"}")) + "]}}", avatar);
            var animator = root.AddComponent<Animator>();
            animator.avatar = avatar;
            // Rest pose of every transform, root included, restored before each sample.
            var rest = root.GetComponentsInChildren<Transform>().Select(t => (t, t.localPosition, t.localRotation)).ToArray();

            var rig = new GameObject("Room");
            var motion = rig.AddComponent<StudySpaceMotion>();
            var feet = rig.AddComponent<StudyFootGrounding>();
            motion.animator = animator;
            // The motion's sample: the clip's pose (here the rest pose) turned by yaw, then Posed.
            var posed = (Action<float>)typeof(StudySpaceMotion).GetField("Posed", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(motion);
            void Sample(float yaw, float dt)
            {
                // Resetting to rest first makes each sample start from the same pose before yaw
                // and Posed act on it.
                foreach (var (t, p, r) in rest) { t.localPosition = p; t.localRotation = r; }
                root.transform.rotation = Quaternion.Euler(0, yaw, 0);
                posed(dt);
            }
            Sample(0, 0);
            // One second at 30 samples per second with no turn must take no step.
            for (int i = 0; i < 30; i++) Sample(0, 1f / 30);
            Assert.Equal(0, feet.Steps);
            // Two seconds turned 30°: exactly two steps, feet within 1 mm of their targets, and a
            // drop of 1 mm to 5 cm.
            for (int i = 0; i < 60; i++) Sample(30, 1f / 30);
            Assert.Equal(2, feet.Steps);
            Assert.InRange(feet.MaxResidual, 0f, 0.001f);
            Assert.InRange(feet.MaxDrop, 0.001f, 0.05f);
            Assert.Contains("steps=2", feet.Status);
        }
    }
}
