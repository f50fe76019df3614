// Stand-in for UnityEngine.Rendering and the Universal Render Pipeline (not Unity's code): only what the
// project calls. Plain: command buffers only set shader globals when run, volumes and their overrides store
// values, the pipeline asset stores its settings. The camera callbacks run on every Camera.Render.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum LightProbeUsage { BlendProbes = 1, CustomProvided = 4 }

    public partial struct ScriptableRenderContext
    {
        /// <summary>
        /// In this stub the buffer's recorded globals are set at once, during this call. Unity's
        /// ExecuteCommandBuffer only schedules the buffer, and it runs when the context is
        /// submitted.
        /// </summary>
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer) => commandBuffer.Run();
    }

    public static partial class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        internal static void RaiseBegin(ScriptableRenderContext c, Camera cam) => beginCameraRendering?.Invoke(c, cam);
        internal static void RaiseEnd(ScriptableRenderContext c, Camera cam) => endCameraRendering?.Invoke(c, cam);
        internal static void Reset() { beginCameraRendering = null; endCameraRendering = null; }
    }

    /// <summary>Recorded commands; running it draws nothing but sets the shader globals it names.</summary>
    public partial class CommandBuffer : IDisposable
    {
        readonly List<Action> commands = new List<Action>();
        public string name { get; set; }
        public void Clear() => commands.Clear();
        public void Release() => commands.Clear();
        public void Dispose() => Release();
        internal void Run() { foreach (var c in commands.ToArray()) c(); }

        public void SetRenderTarget(RenderTexture rt) { }
        public void SetRenderTarget(RenderTexture rt, int mipLevel, CubemapFace cubemapFace) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount, MaterialPropertyBlock properties) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) { }
        public void CopyTexture(Texture src, Texture dst) { }
        public void SetGlobalFloat(string name, float value) => commands.Add(() => Shader.SetGlobalFloat(name, value));
        public void SetGlobalVector(string name, Vector4 value) => commands.Add(() => Shader.SetGlobalVector(name, value));
        public void SetGlobalMatrix(string name, Matrix4x4 value) => commands.Add(() => Shader.SetGlobalMatrix(name, value));
        public void SetGlobalTexture(string name, Texture value) => commands.Add(() => Shader.SetGlobalTexture(name, value));
    }

    /// <summary>L2 spherical harmonics: 3 colour channels × 9 coefficients, a value type.</summary>
    public unsafe partial struct SphericalHarmonicsL2
    {
        fixed float c[27];
        public float this[int rgb, int coefficient]
        {
            get { if ((uint)rgb > 2 || (uint)coefficient > 8) throw new IndexOutOfRangeException(); return c[rgb * 9 + coefficient]; }
            set { if ((uint)rgb > 2 || (uint)coefficient > 8) throw new IndexOutOfRangeException(); c[rgb * 9 + coefficient] = value; }
        }
    }

    public abstract partial class RenderPipelineAsset : ScriptableObject { }

    public static partial class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        /// <summary>
        /// This stub always returns the default pipeline. Unity's currentRenderPipeline returns the
        /// active quality level's pipeline asset when one is set, and the default otherwise.
        /// </summary>
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }

    /// <summary>A volume override: a ScriptableObject of parameters.</summary>
    public partial class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    [Serializable]
    public partial class VolumeParameter<T>
    {
        [SerializeField] protected T m_Value;
        public bool overrideState;
        public VolumeParameter(T value = default, bool overrideState = false) { m_Value = value; this.overrideState = overrideState; }
        public virtual T value { get => m_Value; set => m_Value = value; }
        public void Override(T x) { overrideState = true; value = x; }
    }
    [Serializable] public partial class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
    [Serializable] public partial class MinFloatParameter : FloatParameter { public float min; public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; } public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); } }
    [Serializable] public partial class ClampedFloatParameter : FloatParameter { public float min, max; public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; } public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); } }

    public sealed partial class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }
        /// <summary>
        /// The overrides argument is ignored here. Unity's VolumeProfile.Add also sets every
        /// parameter's overrideState to that argument; in this stub a new component keeps each
        /// parameter's constructed overrideState.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (TryGet<T>(out _)) throw new InvalidOperationException("Component already exists in the volume");
            var c = CreateInstance<T>();
            components.Add(c);
            return c;
        }
    }

    public partial class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
        VolumeProfile instance;

        /// <summary>The volume's own copy of the shared profile, made on first use (overrides copied too).</summary>
        public VolumeProfile profile
        {
            get
            {
                if (instance) return instance;
                instance = ScriptableObject.CreateInstance<VolumeProfile>();
                instance.name = sharedProfile ? sharedProfile.name + " (Instance)" : "Profile";
                if (sharedProfile)
                    foreach (var c in sharedProfile.components.Where(c => c))
                    {
                        var copy = (VolumeComponent)ScriptableObject.CreateInstance(c.GetType());
                        JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(c), copy);
                        copy.name = c.name;
                        instance.components.Add(copy);
                    }
                return instance;
            }
            set => instance = value;
        }
    }
}

namespace UnityEngine.Rendering.RenderGraphModule
{
    public partial class RenderGraph { }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None = 0, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }

    public static partial class TemporalAA
    {
        [Serializable]
        public partial struct Settings
        {
            public float baseBlendFactor, varianceClampScale, contrastAdaptiveSharpening;
            public static Settings Create() => new Settings { baseBlendFactor = 0.9f, varianceClampScale = 0.9f, contrastAdaptiveSharpening = 0f };
        }
    }

    public partial class UniversalAdditionalCameraData : MonoBehaviour
    {
        [SerializeField] AntialiasingMode m_Antialiasing;
        [SerializeField] TemporalAA.Settings m_TaaSettings = TemporalAA.Settings.Create();
        public AntialiasingMode antialiasing { get => m_Antialiasing; set => m_Antialiasing = value; }
        public ref TemporalAA.Settings taaSettings => ref m_TaaSettings;
        /// <summary>Set to drop the temporal history on the next render; the stand-in keeps none.</summary>
        public bool resetHistory { get; set; }
    }

    public static partial class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
            => camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }

    public partial class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale = 1f;
        public float shadowDistance = 50f;
    }

    public static partial class UniversalRenderPipeline
    {
        public static UniversalRenderPipelineAsset asset => GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
    }

    public sealed partial class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
    }
    public sealed partial class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
    }
    public sealed partial class WhiteBalance : VolumeComponent
    {
        public ClampedFloatParameter temperature = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter tint = new ClampedFloatParameter(0f, -100f, 100f);
    }
    public sealed partial class DepthOfField : VolumeComponent
    {
        public MinFloatParameter focusDistance = new MinFloatParameter(10f, 0.1f);
    }
}
