// Stand-in for UnityEngine (not Unity's code): only what the project calls.
// Textures hold real pixels (RGB24 three bytes a pixel, every other format four, RGBA order); a render
// texture is never drawn into, so what is read back from one is black. PNG and JPEG files are written for real.
using System;
using System.IO;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2, Default = 7, RFloat = 14 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    [Flags] public enum DepthTextureMode { Depth = 1, MotionVectors = 4 }

    public partial class Texture : Object
    {
        internal int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public virtual TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
        public virtual GraphicsFormat graphicsFormat { get; internal set; } = GraphicsFormat.R8G8B8A8_SRGB;
        public int mipmapCount { get; internal set; } = 1;
        public bool isReadable { get; internal set; } = true;
    }

    public partial class Texture2D : Texture
    {
        internal byte[] pixels;
        internal int stride;
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            // graphicsFormat is an R8G8B8A8 value even for an RGB24 texture here, while Unity
            // reports a three-channel format for RGB24.
            graphicsFormat = linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
            Allocate(width, height);
        }
        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags)
        {
            this.format = TextureFormat.RGBA32;
            graphicsFormat = format;
            Allocate(width, height);
        }

        internal void Allocate(int width, int height)
        {
            w = Math.Max(1, width); h = Math.Max(1, height);
            stride = format == TextureFormat.RGB24 ? 3 : 4;
            pixels = new byte[w * h * stride];
            if (stride == 4) for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
        }

        public Color GetPixel(int x, int y)
        {
            // Out-of-range coordinates are always clamped here, whatever wrapMode is; Unity clamps
            // or repeats them according to the wrap mode.
            x = Mathf.Clamp(x, 0, w - 1); y = Mathf.Clamp(y, 0, h - 1);
            int i = (y * w + x) * stride;
            return new Color(pixels[i] / 255f, pixels[i + 1] / 255f, pixels[i + 2] / 255f, stride == 4 ? pixels[i + 3] / 255f : 1f);
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            Color32 c = color;
            int i = (y * w + x) * stride;
            pixels[i] = c.r; pixels[i + 1] = c.g; pixels[i + 2] = c.b;
            if (stride == 4) pixels[i + 3] = c.a;
        }

        /// <summary>Copies a block of RenderTexture.active (the screen when none): never drawn into, so black.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            int x0 = Math.Max(0, destX), x1 = Math.Min(w, destX + (int)source.width);
            for (int y = Math.Max(0, destY); y < Math.Min(h, destY + (int)source.height); y++)
                for (int i = (y * w + x0) * stride; i < (y * w + x1) * stride; i++)
                    pixels[i] = (byte)(stride == 4 && i % 4 == 3 ? 255 : 0);
        }

        public void Apply() => Apply(true, false);
        /// <summary>
        /// Only the readable flag changes here, and the pixels stay in memory and can still be
        /// read. Unity uploads them to the GPU and can rebuild mipmaps, and its GetPixel throws
        /// once a texture is no longer readable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }

        public NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            if (typeof(T) != typeof(byte)) throw new NotSupportedException("stand-in: raw texture data as bytes only");
            // Only byte elements are accepted here, unlike Unity, which views the data as any
            // struct type; the returned array shares the pixel buffer.
            return new NativeArray<T>((T[])(object)pixels);
        }
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        bool created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            w = width; h = height; this.depth = depth; this.format = format;
            // ARGBHalf and RFloat report R8G8B8A8_UNorm here, whereas Unity reports half-float and
            // float graphics formats for them.
            graphicsFormat = readWrite == RenderTextureReadWrite.Linear || format == RenderTextureFormat.ARGBHalf || format == RenderTextureFormat.RFloat
                ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool useDynamicScale { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool Create() { created = true; if (useMipMap) mipmapCount = 1 + (int)Math.Floor(Math.Log(Math.Max(w, h), 2)); return true; }
        public void Release() => created = false;
    }

    public static partial class ImageConversion
    {
        /// <summary>A real PNG (StbImageWriteSharp), 8-bit RGB or RGBA.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex) => Encode(tex, -1);

        /// <summary>A real baseline JPEG (StbImageWriteSharp) at that quality.</summary>
        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => Encode(tex, Mathf.Clamp(quality, 1, 100));

        static byte[] Encode(Texture2D tex, int jpgQuality)
        {
            int w = tex.width, h = tex.height, s = tex.stride;
            var top = new byte[w * h * s];
            // Image rows run top to bottom; texture rows bottom to top.
            for (int y = 0; y < h; y++) Buffer.BlockCopy(tex.pixels, (h - 1 - y) * w * s, top, y * w * s, w * s);
            var comp = s == 4 ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue;
            var o = new MemoryStream();
            if (jpgQuality < 0) new StbImageWriteSharp.ImageWriter().WritePng(top, w, h, comp, o);
            else new StbImageWriteSharp.ImageWriter().WriteJpg(top, w, h, comp, o, jpgQuality);
            return o.ToArray();
        }

        /// <summary>Reads a PNG of Resources into a texture of its size and pixels (LoadImage's decoder).</summary>
        internal static Texture2D ReadPng(string file)
        {
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!tex.LoadImage(File.ReadAllBytes(file))) throw new InvalidDataException("not a PNG");
            return tex;
        }
    }

    public static partial class ScreenCapture
    {
        /// <summary>The finished frame of the screen: the stand-in draws nothing, so it is black.</summary>
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var t = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            t.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
            return t;
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4 }
    [Flags] public enum TextureCreationFlags { None = 0 }

    public static partial class GraphicsFormatUtility
    {
        public static bool IsSRGBFormat(GraphicsFormat format) => format == GraphicsFormat.R8G8B8A8_SRGB;
    }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension { Tex2D = 2, Cube = 4 }
}

namespace Unity.Collections
{
    public enum Allocator { Temp = 2, Persistent = 4 }

    /// <summary>A managed array behind the native-array surface.</summary>
    public partial struct NativeArray<T> : IDisposable where T : struct
    {
        internal T[] items;
        /// <summary>
        /// Keeps the given array without copying it; Unity's NativeArray(T[], Allocator) copies the
        /// elements into new native memory.
        /// </summary>
        public NativeArray(T[] array) { items = array; }
        public int Length => items?.Length ?? 0;
        public bool IsCreated => items != null;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public T[] ToArray() => (T[])items.Clone();
        public void Dispose() { items = null; }
    }
}
