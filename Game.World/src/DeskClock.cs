/*
 * Renders a four-digit clock face into a small texture whenever the displayed minute or the
 * blinking colon changes, then hands that texture to one material slot of a renderer through a
 * property block. Update reads the hour from the IDayClock service and falls back to the system
 * clock, skipping all work when nothing visible changed. Draw clears the shared pixel buffer, has
 * Digit paint each digit as seven segments through Seg, paints the colon with Rect, then uploads
 * the buffer. Every helper writes into the same pixels array, so Awake must have created it first.
 */
using Game.Contracts;
using Game.Core;
using UnityEngine;

namespace Game.World
{
    /// <summary>
    /// 桌面上的数字闹钟：在屏幕材质上画当前时间的 7 段数码管。
    /// </summary>
    [ExecuteAlways]
    public sealed class DeskClock : MonoBehaviour
    {
        public Renderer target;
        [Tooltip("屏幕是第几个材质")]
        public int materialIndex = 1;
        public Color on = new Color(0.72f, 0.84f, 1f);
        public Color ghost = new Color(0.05f, 0.06f, 0.09f);
        [Tooltip("自发光亮度")]
        public float intensity = 1.6f;

        /// <summary>
        /// Texture size in pixels. Every pixel index is computed as row * W + column, and Seg clips
        /// against these bounds.
        /// </summary>
        const int W = 200, H = 80;
        /// <summary>
        /// One bitmask per decimal digit. Seg tests bits 0 to 6 of the entry to decide whether that
        /// segment is drawn lit or in the dim ghost colour.
        /// </summary>
        static readonly byte[] Segs = { 0x3F, 0x06, 0x5B, 0x4F, 0x66, 0x6D, 0x7D, 0x07, 0x7F, 0x6F };

        Texture2D tex;
        Color32[] pixels;
        MaterialPropertyBlock mpb;
        /// <summary>
        /// -1 never equals a real minute, so the first Update always draws.
        /// </summary>
        int shownMinute = -1;
        bool shownColon;

        void Awake()
        {
            if (!target) target = GetComponent<Renderer>();
            tex = new Texture2D(W, H, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "DeskClock",
            };
            pixels = new Color32[W * H];
            mpb = new MaterialPropertyBlock();
        }

        void OnDestroy()
        {
            if (!tex) return;
            // Destroy is only allowed in play mode. Under ExecuteAlways the component can also be
            // torn down in the editor, where DestroyImmediate is used instead.
            if (Application.isPlaying) Destroy(tex);
            else DestroyImmediate(tex);
        }

        void Update()
        {
            // Wrapped into [0, 24) so a game clock past midnight still gives a valid hour. For
            // example 25.5 becomes 1.5, which gives minute 90 and a display of 01:30.
            float hours = Mathf.Repeat(Services.Get<IDayClock>()?.Hour ?? (float)System.DateTime.Now.TimeOfDay.TotalHours, 24f);
            int minute = Mathf.FloorToInt(hours * 60f);
            // The colon is lit for the first 0.6 s of each second of unscaled time, so it keeps
            // blinking when the game's time scale changes.
            bool colon = (Time.unscaledTime % 1f) < 0.6f;
            // Redraws and re-uploads only when the minute or the colon phase changed, which is
            // about twice a second instead of every frame.
            if (minute == shownMinute && colon == shownColon) return;
            shownMinute = minute; shownColon = colon;
            Draw(minute / 60, minute % 60, colon);

            if (target)
            {
                // Reading the existing block first keeps other properties already set on this
                // material slot.
                target.GetPropertyBlock(mpb, materialIndex);
                mpb.SetTexture("_BaseMap", tex);
                // Multiplying white by intensity also scales alpha, so alpha is reset to 1
                // afterwards.
                Color emit = Color.white * intensity; emit.a = 1f;
                mpb.SetColor("_BaseColor", emit);
                target.SetPropertyBlock(mpb, materialIndex);
            }
        }

        void Draw(int h, int m, bool colon)
        {
            Color32 bg = new Color32(0, 0, 0, 255);
            for (int i = 0; i < pixels.Length; i++) pixels[i] = bg;

            // For 09:05, h = 9 and m = 5 give the digits 0, 9, 0, 5.
            int[] digits = { h / 10, h % 10, m / 10, m % 10 };
            // Left edges of the four 32-pixel-wide digit cells. The wider gap between the second
            // and third cells holds the colon at x 96 to 103.
            int[] xs = { 14, 54, 110, 150 };
            for (int i = 0; i < 4; i++) Digit(xs[i], 12, digits[i]);

            Color32 dot = colon ? on : ghost;
            Rect(96, 28, 8, 8, dot);
            Rect(96, 48, 8, 8, dot);

            tex.SetPixels32(pixels);
            // Apply(false) uploads the pixels without generating mipmaps; the texture was created
            // without them.
            tex.Apply(false);
        }

        /// <summary>
        /// Lays out seven segments in a 32 by 62 cell anchored at (x, y). Texture rows count
        /// upward, so segment 0 is the top bar, segment 3 the bottom bar and segment 6 the middle
        /// bar.
        /// </summary>
        void Digit(int x, int y, int n)
        {
            // Values outside 0..9 are clamped rather than indexing past the table.
            byte s = Segs[Mathf.Clamp(n, 0, 9)];
            Seg(s, 0, x + 6, y + 56, 20, 6, true);
            Seg(s, 1, x + 32 - 6, y + 28, 6, 28, false);
            Seg(s, 2, x + 32 - 6, y, 6, 28, false);
            Seg(s, 3, x + 6, y, 20, 6, true);
            Seg(s, 4, x, y, 6, 28, false);
            Seg(s, 5, x, y + 28, 6, 28, false);
            Seg(s, 6, x + 6, y + 28 - 3, 20, 6, true);
        }

        void Seg(byte s, int bit, int x, int y, int w, int h, bool horizontal)
        {
            Color32 c = (s & (1 << bit)) != 0 ? on : ghost;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    // d is the distance to the nearer end along the segment, and len is the
                    // distance from its centre line. Keeping only pixels with len <= d + 1 bevels
                    // both ends into points. For a horizontal bar with w = 20 and h = 6, at i = 0
                    // d is 0, so only rows j 2 to 4 are drawn.
                    int d = horizontal ? Mathf.Min(i, w - 1 - i) : Mathf.Min(j, h - 1 - j);
                    int len = horizontal ? Mathf.Abs(j - h / 2) : Mathf.Abs(i - w / 2);
                    if (len > d + 1) continue;
                    int px = x + i, py = y + j;
                    // Clipping stops pixels outside the texture from wrapping into the next row or
                    // running past the array.
                    if (px < 0 || px >= W || py < 0 || py >= H) continue;
                    pixels[py * W + px] = c;
                }
        }

        void Rect(int x, int y, int w, int h, Color32 c)
        {
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int px = x + i, py = y + j;
                    if (px >= W || py >= H) continue;
                    pixels[py * W + px] = c;
                }
        }
    }
}
