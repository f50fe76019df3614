// Stand-in for UnityEngine (not Unity's code): only what the project calls.
// Rendering is plain: cameras, lights, renderers, materials and property blocks store their values.
// Camera.Render draws nothing but runs the pipeline's begin/end camera callbacks, as a render would.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightShadows { None = 0, Soft = 2 }
    public enum LightType { Directional = 1, Point = 2 }
    public enum MeshTopology { Triangles = 0 }
    public enum CubemapFace { }

    public partial class Camera : Behaviour
    {
        [SerializeField] float m_FieldOfView = 60f;
        public float fieldOfView { get => m_FieldOfView; set => m_FieldOfView = value; }
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }
        public bool allowDynamicResolution { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        /// <summary>
        /// These are private here and ignore any viewport rect. Unity's pixelWidth and pixelHeight
        /// are public and measure the camera's viewport rect.
        /// </summary>
        int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
        public float aspect { get => m_Aspect > 0f ? m_Aspect : (float)pixelWidth / pixelHeight; set => m_Aspect = value; }

        /// <summary>Renders now: the stand-in draws nothing, but the pipeline's camera callbacks run.</summary>
        public void Render()
        {
            var context = new ScriptableRenderContext();
            RenderPipelineManager.RaiseBegin(context, this);
            RenderPipelineManager.RaiseEnd(context, this);
        }

        /// <summary>Pixels from the bottom-left; z is the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var p = transform.InverseTransformDirection(position - transform.position);
            float half = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float x = p.x / (p.z * half * aspect), y = p.y / (p.z * half);
            return new Vector3((x * 0.5f + 0.5f) * pixelWidth, (y * 0.5f + 0.5f) * pixelHeight, p.z);
        }
    }

    public partial class Light : Behaviour
    {
        [SerializeField] LightType m_Type = LightType.Directional;
        [SerializeField] float m_Intensity = 1f;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] LightShadows m_Shadows;
        public LightType type { get => m_Type; set => m_Type = value; }
        public float intensity { get => m_Intensity; set => m_Intensity = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public LightShadows shadows { get => m_Shadows; set => m_Shadows = value; }
    }

    public partial class Renderer : Component
    {
        [SerializeField] internal Material[] m_Materials = new Material[0];
        [SerializeField] bool m_Enabled = true;
        [SerializeField] ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        internal Dictionary<int, object> block = new Dictionary<int, object>();
        internal bool instanced;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        /// <summary>
        /// Here this is true whenever the renderer is enabled and active. Unity's isVisible is true
        /// only while some camera sees the renderer after culling.
        /// </summary>
        public bool isVisible => m_Enabled && gameObject.activeInHierarchy;
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set { m_Materials = (Material[])(value ?? new Material[0]).Clone(); instanced = false; } }
        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set => sharedMaterials = new[] { value }; }
        /// <summary>The renderer's own copies, made on first use (as Unity does).</summary>
        public Material[] materials
        {
            get { if (!instanced) { m_Materials = m_Materials.Select(m => m ? new Material(m) { name = m.name + " (Instance)" } : m).ToArray(); instanced = true; } return (Material[])m_Materials.Clone(); }
            set { m_Materials = (Material[])value.Clone(); instanced = true; }
        }
        public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        /// <summary>
        /// Any renderer that does not override this gets a zero-size box at its transform's
        /// position; MeshRenderer overrides it. Unity computes bounds from the rendered geometry.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.values.Clear(); foreach (var kv in block) properties.values[kv.Key] = kv.Value; }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = properties == null ? new Dictionary<int, object>() : new Dictionary<int, object>(properties.values); }
    }

    public partial class MeshRenderer : Renderer { }
    public partial class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Mesh m_Mesh;
        [SerializeField] Transform[] m_Bones = new Transform[0];
        [SerializeField] float[] m_BlendShapeWeights = new float[0];
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = (Transform[])(value ?? new Transform[0]).Clone(); }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public float GetBlendShapeWeight(int index) => index >= 0 && index < m_BlendShapeWeights.Length ? m_BlendShapeWeights[index] : 0f;
        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0 || !m_Mesh || index >= m_Mesh.blendShapeCount) return;
            if (m_BlendShapeWeights.Length < m_Mesh.blendShapeCount) Array.Resize(ref m_BlendShapeWeights, m_Mesh.blendShapeCount);
            m_BlendShapeWeights[index] = value;
        }
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal static readonly Dictionary<int, object> globals = new Dictionary<int, object>();

        /// <summary>
        /// This is always true here. In Unity it depends on whether the shader runs on the current
        /// graphics hardware.
        /// </summary>
        public bool isSupported => true;

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out var id)) { id = idNames.Count + 1; ids[name] = id; idNames.Add(name); }
                return id;
            }
        }

        /// <summary>Any named shader is found (the stand-in holds no shader code).</summary>
        public static Shader Find(string name)
        {
            // Only a null or empty name gives null here. Unity also returns null for a name that
            // matches no shader.
            if (string.IsNullOrEmpty(name)) return null;
            if (!found.TryGetValue(name, out var s) || !s) found[name] = s = new Shader { name = name };
            return s;
        }

        public static void SetGlobalFloat(string name, float value) => globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int nameID, float value) => globals[nameID] = value;
        public static void SetGlobalVector(string name, Vector4 value) => globals[PropertyToID(name)] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => globals[nameID] = value;
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => globals[PropertyToID(name)] = value;
        public static void SetGlobalTexture(string name, Texture value) => globals[PropertyToID(name)] = value;
        public static Vector4 GetGlobalVector(string name) => globals.TryGetValue(PropertyToID(name), out var v) && v is Vector4 f ? f : Vector4.zero;
        public static Texture GetGlobalTexture(string name) => globals.TryGetValue(PropertyToID(name), out var v) ? v as Texture : null;
    }

    public partial class Material : Object
    {
        [Serializable] internal struct FloatValue { public string name; public float value; }
        [Serializable] internal struct ColorValue { public string name; public Color value; }
        [Serializable] internal struct TextureValue { public string name; public Texture value; }

        // The saved properties of a material asset (.json): what its shader declares.
        [SerializeField] string shaderName;
        [SerializeField] FloatValue[] floats = new FloatValue[0];
        [SerializeField] ColorValue[] colors = new ColorValue[0];
        [SerializeField] TextureValue[] textures = new TextureValue[0];
        Dictionary<int, object> values;
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly HashSet<string> disabledPasses = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shaderName = source.shaderName; name = source.name;
            values = new Dictionary<int, object>(source.Values);
            keywords.UnionWith(source.keywords); disabledPasses.UnionWith(source.disabledPasses);
        }
        Material() { }

        Dictionary<int, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<int, object>();
                foreach (var f in floats) values[Shader.PropertyToID(f.name)] = f.value;
                foreach (var c in colors) values[Shader.PropertyToID(c.name)] = (Vector4)c.value;
                foreach (var t in textures) values[Shader.PropertyToID(t.name)] = t.value;
                return values;
            }
        }

        public Shader shader { get => Shader.Find(shaderName); set => shaderName = value ? value.name : null; }
        public bool HasProperty(string name) => Values.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => Values.ContainsKey(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Values.TryGetValue(nameID, out var v) && v is float f ? f : 0f;
        public void SetFloat(string name, float value) => Values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => Values[nameID] = value;
        public Color GetColor(string name) => Values.TryGetValue(Shader.PropertyToID(name), out var v) && v is Vector4 c ? (Color)c : Color.clear;
        public void SetColor(string name, Color value) => Values[Shader.PropertyToID(name)] = (Vector4)value;
        public void SetColor(int nameID, Color value) => Values[nameID] = (Vector4)value;
        public void SetVector(string name, Vector4 value) => Values[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => Values.TryGetValue(Shader.PropertyToID(name), out var v) ? v as Texture : null;
        public void SetTexture(string name, Texture value) => Values[Shader.PropertyToID(name)] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public void SetShaderPassEnabled(string passName, bool enabled) { if (enabled) disabledPasses.Remove(passName); else disabledPasses.Add(passName); }
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public void Clear() => values.Clear();
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetVector(string name, Vector4 value) => values[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = (Vector4)value;
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        /// <summary>Keeps the first probe's coefficients, as the shader's SH inputs would hold them.</summary>
        public void CopySHCoefficientArraysFrom(SphericalHarmonicsL2[] lightProbes) => values[Shader.PropertyToID("unity_SH")] = lightProbes.Length > 0 ? lightProbes[0] : default(SphericalHarmonicsL2);
    }

    public static partial class RenderSettings
    {
        public static Light sun { get; set; }
        public static Material skybox { get; set; }
    }

    public partial class LightmapData
    {
        public Texture2D lightmapColor { get; set; }
        public Texture2D lightmapDir { get; set; }
        public Texture2D shadowMask { get; set; }
    }

    public static partial class LightmapSettings
    {
        static LightmapData[] maps = new LightmapData[0];
        public static LightmapData[] lightmaps { get => (LightmapData[])maps.Clone(); set => maps = (LightmapData[])(value ?? new LightmapData[0]).Clone(); }
        public static LightProbes lightProbes { get; set; }
    }

    public sealed partial class LightProbes : Object
    {
        [SerializeField] Vector3[] probePositions = new Vector3[0];
        SphericalHarmonicsL2[] probes;
        public int count => probePositions.Length;
        public SphericalHarmonicsL2[] bakedProbes
        {
            get => (SphericalHarmonicsL2[])(probes ??= new SphericalHarmonicsL2[count]).Clone();
            set => probes = (SphericalHarmonicsL2[])value.Clone();
        }

        /// <summary>The nearest baked probe to the position (zero without probes).</summary>
        public static void GetInterpolatedProbe(Vector3 position, Renderer renderer, out SphericalHarmonicsL2 probe)
        {
            // The renderer argument is unused here. Unity interpolates between the surrounding
            // baked probes rather than picking one.
            probe = default;
            var set = LightmapSettings.lightProbes;
            if (!set || set.count == 0) return;
            var baked = set.bakedProbes;
            int best = 0;
            for (int i = 1; i < set.count; i++)
                if ((set.probePositions[i] - position).sqrMagnitude < (set.probePositions[best] - position).sqrMagnitude) best = i;
            probe = baked[best];
        }
    }

    public partial class ReflectionProbe : Behaviour
    {
        [SerializeField] Texture m_BakedTexture;
        public Texture bakedTexture { get => m_BakedTexture; set => m_BakedTexture = value; }
    }

    public static partial class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static partial class Graphics
    {
        /// <summary>Runs the buffer's commands now: the stand-in draws nothing.</summary>
        public static void ExecuteCommandBuffer(CommandBuffer buffer) { }
        /// <summary>
        /// This copies nothing in the stub, so dest keeps its old contents. Unity's Blit draws
        /// source into dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public partial class Collider : Component { }
}
