// Stand-in for UnityEngine (not Unity's code): only what the project calls.
// EncodeToJPG: a plain baseline JPEG (YCbCr 4:4:4, the example tables of ITU-T T.81 Annex K scaled by quality).
using System;
using System.IO;

namespace UnityEngine
{
    public static partial class ImageConversion
    {
        static readonly byte[] zigzag = {
            0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5, 12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28,
            35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51, 58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63 };
        static readonly byte[] lumaQ = {
            16, 11, 10, 16, 24, 40, 51, 61, 12, 12, 14, 19, 26, 58, 60, 55, 14, 13, 16, 24, 40, 57, 69, 56, 14, 17, 22, 29, 51, 87, 80, 62,
            18, 22, 37, 56, 68, 109, 103, 77, 24, 35, 55, 64, 81, 104, 113, 92, 49, 64, 78, 87, 103, 121, 120, 101, 72, 92, 95, 98, 112, 100, 103, 99 };
        static readonly byte[] chromaQ = {
            17, 18, 24, 47, 99, 99, 99, 99, 18, 21, 26, 66, 99, 99, 99, 99, 24, 26, 56, 99, 99, 99, 99, 99, 47, 66, 99, 99, 99, 99, 99, 99,
            99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99 };
        static readonly byte[] dcLumaBits = { 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 };
        static readonly byte[] dcChromaBits = { 0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0 };
        static readonly byte[] dcValues = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
        static readonly byte[] acLumaBits = { 0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7d };
        static readonly byte[] acLumaValues = {
            0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13, 0x51, 0x61, 0x07, 0x22, 0x71, 0x14, 0x32, 0x81, 0x91, 0xa1, 0x08,
            0x23, 0x42, 0xb1, 0xc1, 0x15, 0x52, 0xd1, 0xf0, 0x24, 0x33, 0x62, 0x72, 0x82, 0x09, 0x0a, 0x16, 0x17, 0x18, 0x19, 0x1a, 0x25, 0x26, 0x27, 0x28,
            0x29, 0x2a, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59,
            0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x83, 0x84, 0x85, 0x86, 0x87, 0x88, 0x89,
            0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6,
            0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda, 0xe1, 0xe2,
            0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf1, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8, 0xf9, 0xfa };
        static readonly byte[] acChromaBits = { 0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 0x77 };
        static readonly byte[] acChromaValues = {
            0x00, 0x01, 0x02, 0x03, 0x11, 0x04, 0x05, 0x21, 0x31, 0x06, 0x12, 0x41, 0x51, 0x07, 0x61, 0x71, 0x13, 0x22, 0x32, 0x81, 0x08, 0x14, 0x42, 0x91,
            0xa1, 0xb1, 0xc1, 0x09, 0x23, 0x33, 0x52, 0xf0, 0x15, 0x62, 0x72, 0xd1, 0x0a, 0x16, 0x24, 0x34, 0xe1, 0x25, 0xf1, 0x17, 0x18, 0x19, 0x1a, 0x26,
            0x27, 0x28, 0x29, 0x2a, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58,
            0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x82, 0x83, 0x84, 0x85, 0x86, 0x87,
            0x88, 0x89, 0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4,
            0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda,
            0xe2, 0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8, 0xf9, 0xfa };

        sealed class Bits
        {
            readonly Stream s; int buffer, count;
            public Bits(Stream s) { this.s = s; }
            public void Put(int code, int length)
            {
                for (int i = length - 1; i >= 0; i--)
                {
                    buffer = (buffer << 1) | ((code >> i) & 1);
                    if (++count == 8) { s.WriteByte((byte)buffer); if (buffer == 0xFF) s.WriteByte(0); buffer = count = 0; }
                }
            }
            public void Flush() { while (count != 0) Put(1, 1); }
        }

        /// <summary>Canonical Huffman codes from the bit counts: (code, length) per symbol.</summary>
        static (int code, int length)[] Codes(byte[] bits, byte[] values)
        {
            var table = new (int, int)[256];
            int code = 0, k = 0;
            for (int len = 1; len <= 16; len++, code <<= 1)
                for (int i = 0; i < bits[len - 1]; i++) table[values[k++]] = (code++, len);
            return table;
        }

        static int Category(int v) { v = Math.Abs(v); int n = 0; while (v > 0) { n++; v >>= 1; } return n; }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            quality = Mathf.Clamp(quality, 1, 100);
            int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
            var q = new byte[2][];
            for (int t = 0; t < 2; t++) { q[t] = new byte[64]; for (int i = 0; i < 64; i++) q[t][i] = (byte)Mathf.Clamp(((t == 0 ? lumaQ : chromaQ)[i] * scale + 50) / 100, 1, 255); }
            var dc = new[] { Codes(dcLumaBits, dcValues), Codes(dcChromaBits, dcValues) };
            var ac = new[] { Codes(acLumaBits, acLumaValues), Codes(acChromaBits, acChromaValues) };
            var o = new MemoryStream();
            void Marker(int m, byte[] body) { o.WriteByte(0xFF); o.WriteByte((byte)m); o.WriteByte((byte)((body.Length + 2) >> 8)); o.WriteByte((byte)(body.Length + 2)); o.Write(body, 0, body.Length); }
            o.WriteByte(0xFF); o.WriteByte(0xD8);
            for (int t = 0; t < 2; t++) { var b = new byte[65]; b[0] = (byte)t; for (int i = 0; i < 64; i++) b[1 + i] = q[t][zigzag[i]]; Marker(0xDB, b); }
            int w = tex.width, h = tex.height;
            Marker(0xC0, new byte[] { 8, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, 3, 1, 0x11, 0, 2, 0x11, 1, 3, 0x11, 1 });
            void Huff(int cls, byte[] bits, byte[] values) { var b = new byte[17 + values.Length]; b[0] = (byte)cls; Array.Copy(bits, 0, b, 1, 16); Array.Copy(values, 0, b, 17, values.Length); Marker(0xC4, b); }
            Huff(0x00, dcLumaBits, dcValues); Huff(0x10, acLumaBits, acLumaValues); Huff(0x01, dcChromaBits, dcValues); Huff(0x11, acChromaBits, acChromaValues);
            Marker(0xDA, new byte[] { 3, 1, 0x00, 2, 0x11, 3, 0x11, 0, 63, 0 });
            var bits = new Bits(o);
            var prev = new int[3];
            var block = new float[3][]; for (int c = 0; c < 3; c++) block[c] = new float[64];
            var coef = new float[64];
            for (int by = 0; by < h; by += 8)
                for (int bx = 0; bx < w; bx += 8)
                {
                    for (int y = 0; y < 8; y++)
                        for (int x = 0; x < 8; x++)
                        {
                            // JPEG rows run top to bottom; texture rows bottom to top.
                            Color32 p = tex.GetPixel(Math.Min(bx + x, w - 1), h - 1 - Math.Min(by + y, h - 1));
                            block[0][y * 8 + x] = 0.299f * p.r + 0.587f * p.g + 0.114f * p.b - 128;
                            block[1][y * 8 + x] = -0.168736f * p.r - 0.331264f * p.g + 0.5f * p.b;
                            block[2][y * 8 + x] = 0.5f * p.r - 0.418688f * p.g - 0.081312f * p.b;
                        }
                    for (int c = 0; c < 3; c++)
                    {
                        int t = c == 0 ? 0 : 1;
                        for (int v = 0; v < 8; v++)
                            for (int u = 0; u < 8; u++)
                            {
                                float sum = 0;
                                for (int y = 0; y < 8; y++)
                                    for (int x = 0; x < 8; x++)
                                        sum += block[c][y * 8 + x] * MathF.Cos((2 * x + 1) * u * MathF.PI / 16) * MathF.Cos((2 * y + 1) * v * MathF.PI / 16);
                                coef[v * 8 + u] = 0.25f * (u == 0 ? 0.70710678f : 1) * (v == 0 ? 0.70710678f : 1) * sum;
                            }
                        int diff = (int)MathF.Round(coef[0] / q[t][0]) - prev[c];
                        prev[c] += diff;
                        int cat = Category(diff);
                        bits.Put(dc[t][cat].code, dc[t][cat].length);
                        bits.Put(diff < 0 ? diff + (1 << cat) - 1 : diff, cat);
                        int run = 0;
                        for (int i = 1; i < 64; i++)
                        {
                            int z = zigzag[i], val = (int)MathF.Round(coef[z] / q[t][z]);
                            if (val == 0) { run++; continue; }
                            while (run > 15) { bits.Put(ac[t][0xF0].code, ac[t][0xF0].length); run -= 16; }
                            int n = Category(val), sym = (run << 4) | n;
                            bits.Put(ac[t][sym].code, ac[t][sym].length);
                            bits.Put(val < 0 ? val + (1 << n) - 1 : val, n);
                            run = 0;
                        }
                        if (run > 0) bits.Put(ac[t][0].code, ac[t][0].length);
                    }
                }
            bits.Flush();
            o.WriteByte(0xFF); o.WriteByte(0xD9);
            return o.ToArray();
        }
    }
}
