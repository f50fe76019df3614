// Stand-in for UnityEngine (not Unity's code): only what the project calls.
// Rendering is plain: cameras and textures keep their settings; a GPU readback returns the texture's
// (never drawn, so black) pixels at once.
using System;
using System.Linq;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public partial class Camera
    {
        float m_Aspect;   // 0 = follow the target's size (see aspect)
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;

        /// <summary>0..1 across the view from the bottom-left; z is the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var s = WorldToScreenPoint(position);
            return new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z);
        }

        /// <summary>Takes the other camera's settings and its transform (as Unity does).</summary>
        public void CopyFrom(Camera other)
        {
            if (!other) return;
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; cullingMask = other.cullingMask;
            allowHDR = other.allowHDR; allowMSAA = other.allowMSAA; depthTextureMode = other.depthTextureMode;
            m_Aspect = other.m_Aspect; targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
    }

    public partial struct RenderTextureDescriptor
    {
        public int width, height, depthBufferBits, msaaSamples;
        public RenderTextureFormat colorFormat;
        public bool sRGB;
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width; this.height = height; this.colorFormat = colorFormat; this.depthBufferBits = depthBufferBits;
            msaaSamples = 1; sRGB = true;
        }
    }

    public partial class RenderTexture
    {
        public RenderTexture(RenderTextureDescriptor desc)
            : this(desc.width, desc.height, desc.depthBufferBits, desc.colorFormat, desc.sRGB ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear)
        { antiAliasing = Math.Max(1, desc.msaaSamples); }

        public int antiAliasing { get; set; } = 1;
    }

    public static partial class QualitySettings
    {
        static int level = 5;
        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) => level = Mathf.Clamp(index, 0, names.Length - 1);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetLevel() => level = names.Length - 1;
    }

    public static partial class ImageConversion
    {
        /// <summary>JPEG of raw 8-bit RGBA rows (bottom row first, as a texture holds them).</summary>
        public static byte[] EncodeArrayToJPG(byte[] array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0, int quality = 75)
        {
            var tex = new Texture2D((int)width, (int)height, TextureFormat.RGBA32, false);
            // Here format and rowBytes are ignored, and the bytes are taken as tightly packed
            // RGBA32 rows. Unity reads them in the given format and row pitch.
            Buffer.BlockCopy(array, 0, tex.pixels, 0, Math.Min(array.Length, tex.pixels.Length));
            return tex.EncodeToJPG(quality);
        }
    }

    public static partial class Physics
    {
        /// <summary>Collision filtering between layers: the stand-in simulates no collisions, so it is only kept.</summary>
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) { }

        /// <summary>Whether a sphere overlaps a collider: against the sphere and box colliders' shapes.</summary>
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
            {
                var t = c.transform;
                if (c is SphereCollider s)
                {
                    if ((t.TransformPoint(s.center) - position).magnitude <= s.WorldRadius + radius) return true;
                }
                else if (c is BoxCollider b)
                {
                    var p = t.InverseTransformPoint(position) - b.center;
                    var h = b.size * 0.5f;
                    var q = new Vector3(Mathf.Clamp(p.x, -h.x, h.x), Mathf.Clamp(p.y, -h.y, h.y), Mathf.Clamp(p.z, -h.z, h.z));
                    if ((t.TransformPoint(q + b.center) - position).magnitude <= radius) return true;
                }
            }
            return false;
        }
    }

    public partial struct LayerMask
    {
        public int value { get; set; }
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
    }

    public static partial class GUIUtility
    {
        /// <summary>The clipboard: kept in the process (the host has no desktop clipboard).</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public partial class GUIContent
    {
        /// <summary>
        /// This stub gives a new empty content on each read. In Unity, none is one shared static
        /// instance.
        /// </summary>
        public static GUIContent none => new GUIContent();
        public string text { get; set; } = "";
    }

    public partial class Event
    {
        /// <summary>The current IMGUI event: the mouse is where the host's mouse state says.</summary>
        public static Event current => new Event { mousePosition = InputSystem.Mouse.current != null
            ? new Vector2(InputSystem.Mouse.current.position.ReadValue().x, Screen.height - InputSystem.Mouse.current.position.ReadValue().y) : Vector2.zero };
        public Vector2 mousePosition { get; set; }
    }

    public static partial class GUI
    {
        /// <summary>
        /// Only the text reaches the host here, and position and style are ignored. Unity draws a
        /// box in the given rectangle.
        /// </summary>
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Imgui.Text(content?.text);
    }
}

namespace UnityEngine.Rendering
{
    public partial struct AsyncGPUReadbackRequest
    {
        internal byte[] data;
        /// <summary>
        /// The request is done at once in this stub. In Unity, a readback completes some frames
        /// later.
        /// </summary>
        public bool done => true;
        public bool hasError => data == null;
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            // Only byte data can be read here. Unity gives the data as any struct type.
            if (typeof(T) != typeof(byte)) throw new NotSupportedException("stand-in: readback as bytes only");
            return new NativeArray<T>((T[])(object)data);
        }
    }

    public static partial class AsyncGPUReadback
    {
        /// <summary>
        /// The mip index and destination format are ignored. The result is width × height × 4 zero
        /// bytes, or an error when there is no texture. Unity reads the texture's real pixels in
        /// dstFormat.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat)
            => new AsyncGPUReadbackRequest { data = src ? new byte[src.width * src.height * 4] : null };
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingQuality { High = 2 }
    public enum CameraOverrideOption { UsePipelineSettings = 2 }

    public partial class UniversalAdditionalCameraData
    {
        public bool renderPostProcessing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public LayerMask volumeLayerMask { get; set; } = 1;
        public Transform volumeTrigger { get; set; }
        public bool renderShadows { get; set; } = true;
        public bool dithering { get; set; }
        public bool stopNaN { get; set; }
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
    }

    public partial class UniversalRenderPipelineAsset
    {
        public int msaaSampleCount { get; set; } = 1;
    }
}
