// Stand-in for UnityEngine rendering (not Unity's code): only what the project calls. Plain: values are
// stored, nothing is drawn. Camera.main and the screen ray are real maths over the camera's transform.
using System.Linq;

namespace UnityEngine
{
    public enum MaterialGlobalIlluminationFlags { None = 0, EmissiveIsBlack = 4 }

    public partial class Camera
    {
        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID).FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));

        /// <summary>Inverse of WorldToScreenPoint: from the camera through that pixel.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float half = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float x = (pos.x / pixelWidth * 2f - 1f) * half * aspect, y = (pos.y / pixelHeight * 2f - 1f) * half;
            return new Ray(transform.position, transform.TransformDirection(new Vector3(x, y, 1f)));
        }
    }

    public partial class Light
    {
        [SerializeField] float m_Range = 10f;
        public float range { get => m_Range; set => m_Range = value; }
    }

    public partial class Material
    {
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public int renderQueue { get; set; } = -1;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public Texture GetTexture(int nameID) => Values.TryGetValue(nameID, out var v) ? v as Texture : null;
        public void SetTexture(int nameID, Texture value) => Values[nameID] = value;
    }

    public sealed partial class MaterialPropertyBlock
    {
        public void SetColor(int nameID, Color value) => values[nameID] = (Vector4)value;
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
    }

    public partial class Renderer
    {
        // Per material slot blocks; slot blocks are kept apart from the renderer's own block.
        readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<int, object>> slotBlocks
            = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<int, object>>();
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.values.Clear();
            if (slotBlocks.TryGetValue(materialIndex, out var b)) foreach (var kv in b) properties.values[kv.Key] = kv.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
            => slotBlocks[materialIndex] = properties == null ? new System.Collections.Generic.Dictionary<int, object>() : new System.Collections.Generic.Dictionary<int, object>(properties.values);
    }

    public partial class ParticleSystemRenderer : Renderer { }

    public partial class Texture2D
    {
        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < colors.Length && i < w * h; i++) SetPixel(i % w, i / w, colors[i]);
        }
    }

    public static partial class ImageConversion
    {
        /// <summary>Decodes a PNG or JPEG (StbImageSharp): the texture takes the image's size and pixels.
        /// False, and the texture left as it was, for data that is no image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (System.Exception) { return false; }   // stb throws on data it can't read
            tex.Allocate(img.Width, img.Height);
            int s = tex.stride;
            // Image rows run top to bottom; texture rows bottom to top.
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int from = ((img.Height - 1 - y) * img.Width + x) * 4, to = (y * img.Width + x) * s;
                    for (int c = 0; c < s; c++) tex.pixels[to + c] = img.Data[from + c];
                }
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
}
