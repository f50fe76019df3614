// Stand-in for UnityEngine (not Unity's code): only what the project calls.
// Plain: line renderers, probes, GI and probe volumes store their values. Real: a mesh renderer's
// world bounds (the room's walkable area is built from them) and Texture2D pixels.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[2];
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, Math.Max(0, value)); }
        public bool useWorldSpace { get; set; } = true;
        public AnimationCurve widthCurve { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public partial class MeshRenderer
    {
        /// <summary>World box around the mesh of the MeshFilter beside it (its 8 corners moved by the transform).</summary>
        public override Bounds bounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                if (!filter || !filter.sharedMesh) return base.bounds;
                var local = filter.sharedMesh.bounds;
                var b = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public static partial class Resources
    {
        // Shaders in Resources are placeholders (.shader); the stand-in holds no shader code.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ReadShaders() => Readers[".shader"] = file => Shader.Find(System.IO.Path.GetFileNameWithoutExtension(file));
    }

    public partial class ReflectionProbe
    {
        public int RenderProbe() => 0;
    }

    public static partial class RenderSettings
    {
        public static float reflectionIntensity { get; set; } = 1f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetReflection() => reflectionIntensity = 1f;
    }

    public static partial class DynamicGI
    {
        public static void UpdateEnvironment() { }
    }

    public partial class Shader
    {
        public static void SetGlobalColor(int nameID, Color value) => globals[nameID] = (Vector4)value;
    }

    public partial class Material
    {
        public string[] shaderKeywords { get => new List<string>(keywords).ToArray(); set { keywords.Clear(); if (value != null) keywords.UnionWith(value); } }
        public void CopyPropertiesFromMaterial(Material mat) { foreach (var kv in mat.Values) Values[kv.Key] = kv.Value; }
    }

    public partial class Texture2D
    {
        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < colors.Length && i < w * h; i++) SetPixel(i % w, i / w, colors[i]);
        }
    }
}

namespace UnityEngine.Rendering
{
    public static partial class RenderPipelineManager
    {
        /// <summary>Raised after the frame's cameras have rendered (the render step of Application.onBeforeRender).</summary>
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void HookContextEnd()
        {
            endContextRendering = null;
            Application.onBeforeRender += () =>
            {
                if (endContextRendering == null) return;
                var cams = new List<Camera>();
                foreach (var c in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None)) if (c.isActiveAndEnabled) cams.Add(c);
                endContextRendering.Invoke(new ScriptableRenderContext(), cams);
            };
        }
    }

    /// <summary>Adaptive probe volumes: none are baked in the stand-in, so it is never initialized.</summary>
    public partial class ProbeReferenceVolume
    {
        public static ProbeReferenceVolume instance { get; } = new ProbeReferenceVolume();
        public bool isInitialized => false;
        public ProbeVolumeBakingSet currentBakingSet => null;
        public string lightingScenario { get; set; }
        public void BlendLightingScenario(string otherScenario, float blendingFactor) { }
    }

    public partial class ProbeVolumeBakingSet : ScriptableObject
    {
        public List<string> lightingScenarios = new List<string>();
    }
}
