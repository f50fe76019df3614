/*
 * Draws weather icons as vector shapes with Painter2D, so they look the same on every platform.
 * Set stores the kind and the day flag, and asks for a repaint only when either one changes. Draw
 * fits a square of side min(width, height) in the centre of the content rect, places shapes in 0–1
 * coordinates inside it, and picks the shape by kind 0–6; any other kind draws nothing. OnLight
 * swaps in darker cloud colours. It is read only while drawing, so a change shows at the next
 * repaint.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    // 天気の 絵文字の 代わり。
    // 文字では なく ここで 線を 引く ので、どの OS でも 同じ絵になる。
    public sealed class WeatherGlyph : VisualElement
    {
        static readonly Color Sun = new Color(1.0f, 0.78f, 0.22f), SunRay = new Color(1.0f, 0.70f, 0.18f);
        static readonly Color Moon = new Color(1.0f, 0.93f, 0.62f);
        static readonly Color Cloud = new Color(0.98f, 0.98f, 1.0f), CloudDark = new Color(0.72f, 0.76f, 0.84f);
        static readonly Color Rain = new Color(0.36f, 0.62f, 0.98f), Snow = new Color(0.62f, 0.82f, 1.0f), Bolt = new Color(1.0f, 0.82f, 0.20f);
        static readonly Color Edge = new Color(0.20f, 0.22f, 0.30f, 0.28f);

        /// <summary>
        /// The defaults are clear and daytime, so Set(0, true) on a new glyph changes nothing and
        /// asks for no repaint.
        /// </summary>
        int kind; bool day = true;
        public bool OnLight { get; set; }

        public WeatherGlyph()
        {
            AddToClassList("wx-glyph");
            // Ignored by picking, so pointer events pass through to whatever lies beneath the
            // icon.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        public void Set(int glyph, bool isDay)
        {
            if (glyph == kind && isDay == day) return;
            kind = glyph; day = isDay;
            MarkDirtyRepaint();
        }

        void Draw(MeshGenerationContext mgc)
        {
            var r = contentRect;
            float s = Mathf.Min(r.width, r.height);
            // Under 4 px the icon is skipped entirely.
            if (s < 4f) return;
            var p = mgc.painter2D;
            // Example: a 40×30 rect gives s=30 and a left offset of 5, so P(0.5, 0.5) is the
            // centre of that 30 px square.
            var c0 = new Vector2(r.x + (r.width - s) / 2f, r.y + (r.height - s) / 2f);
            Vector2 P(float x, float y) => c0 + new Vector2(x * s, y * s);     // 0～1 の 比で 置く

            // 雲は 白なので 明るい 背景の ときだけ 濃い色にして 見えるように
            var cloud = OnLight ? new Color(0.66f, 0.72f, 0.82f) : Cloud;
            var cloudDark = OnLight ? new Color(0.52f, 0.57f, 0.67f) : CloudDark;

            switch (kind)
            {
                case 0:     // 晴れ
                    // Rays reach 1.75 × 0.20s = 0.35s from the centre, which keeps them inside the
                    // square's half-width of 0.5s.
                    if (day) SunAt(p, P(0.5f, 0.5f), s * 0.20f, s);
                    else MoonAt(p, P(0.5f, 0.5f), s * 0.24f);
                    break;
                case 1: // 晴れ ときどき くもり
                    // The smaller sun or moon sits at the upper left and is drawn first, so the
                    // cloud drawn next covers part of it.
                    if (day) SunAt(p, P(0.36f, 0.36f), s * 0.15f, s * 0.75f);
                    else MoonAt(p, P(0.36f, 0.36f), s * 0.17f);
                    CloudAt(p, P(0.56f, 0.62f), s * 0.80f, cloud);
                    break;
                case 2:     // くもり
                    // The darker back cloud is drawn first and the lighter front cloud over it,
                    // giving two layers.
                    CloudAt(p, P(0.40f, 0.50f), s * 0.62f, cloudDark);
                    CloudAt(p, P(0.56f, 0.60f), s * 0.82f, cloud);
                    break;
                case 3:     // 霧
                {
                    p.lineCap = LineCap.Round;
                    p.lineWidth = s * 0.07f;
                    p.strokeColor = cloudDark;
                    for (int i = 0; i < 3; i++)
                    {
                        // The lines sit at y = 0.36, 0.51 and 0.66; the middle one is moved 0.08
                        // to the left.
                        float y = 0.36f + i * 0.15f;
                        float x0 = i == 1 ? 0.20f : 0.28f, x1 = i == 1 ? 0.72f : 0.80f;
                        p.BeginPath();
                        p.MoveTo(P(x0, y)); p.LineTo(P(x1, y));
                        p.Stroke();
                    }
                    break;
                }
                case 4:     // 雨
                {
                    CloudAt(p, P(0.5f, 0.42f), s * 0.86f, cloudDark);
                    p.lineCap = LineCap.Round;
                    p.lineWidth = s * 0.06f;
                    p.strokeColor = Rain;
                    for (int i = 0; i < 3; i++)
                    {
                        // The drops start at x = 0.34, 0.50 and 0.66 below the cloud and slant
                        // 0.05 to the left as they fall.
                        float x = 0.34f + i * 0.16f;
                        p.BeginPath();
                        p.MoveTo(P(x, 0.66f)); p.LineTo(P(x - 0.05f, 0.82f));
                        p.Stroke();
                    }
                    break;
                }
                case 5:     // 雪
                {
                    CloudAt(p, P(0.5f, 0.42f), s * 0.86f, cloud);
                    p.fillColor = Snow;
                    for (int i = 0; i < 3; i++)
                    {
                        p.BeginPath();
                        // The flakes sit at x = 0.32, 0.50 and 0.68; the middle one is 0.06 lower.
                        p.Arc(P(0.32f + i * 0.18f, 0.74f + (i == 1 ? 0.06f : 0f)), s * 0.045f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                        p.Fill();
                    }
                    break;
                }
                case 6:     // 雷
                {
                    CloudAt(p, P(0.5f, 0.40f), s * 0.86f, cloudDark);
                    p.fillColor = Bolt;
                    p.BeginPath();
                    // The bolt is one closed seven-point shape that starts inside the cloud's
                    // lower part and reaches down to y = 0.92.
                    p.MoveTo(P(0.52f, 0.50f));
                    p.LineTo(P(0.38f, 0.72f));
                    p.LineTo(P(0.50f, 0.72f));
                    p.LineTo(P(0.44f, 0.92f));
                    p.LineTo(P(0.64f, 0.64f));
                    p.LineTo(P(0.52f, 0.64f));
                    p.LineTo(P(0.60f, 0.50f));
                    p.ClosePath();
                    p.Fill();
                    break;
                }
            }
        }

        /// <summary>
        /// Draws eight rays at 45° steps, each from 1.38r to 1.75r so a gap is left around the
        /// disc, then fills the disc on top. s sets only the ray width.
        /// </summary>
        static void SunAt(Painter2D p, Vector2 c, float r, float s)
        {
            p.lineCap = LineCap.Round;
            p.lineWidth = s * 0.045f;
            p.strokeColor = SunRay;
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                var d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                p.BeginPath(); p.MoveTo(c + d * r * 1.38f); p.LineTo(c + d * r * 1.75f); p.Stroke();
            }
            p.fillColor = Sun;
            p.BeginPath(); p.Arc(c, r, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise); p.Fill();
        }

        static void MoonAt(Painter2D p, Vector2 c, float r)
        {
            p.fillColor = Moon;
            p.BeginPath();
            p.Arc(c, r, Angle.Degrees(60f), Angle.Degrees(300f), ArcDirection.Clockwise);
            // The second arc follows a smaller circle moved right by 0.55r, going back from the
            // bottom to the top, so the filled area is the crescent between the two arcs.
            p.Arc(c + new Vector2(r * 0.55f, 0f), r * 0.82f, Angle.Degrees(268f), Angle.Degrees(92f), ArcDirection.CounterClockwise);
            p.ClosePath(); p.Fill();
        }

        /// <summary>
        /// Three overlapping circles form the top of the cloud, with the middle one largest and
        /// raised. A rectangle from -0.20w to 0.24w fills the gap between them and gives a flat
        /// base. A faint line is drawn along that base.
        /// </summary>
        static void CloudAt(Painter2D p, Vector2 c, float w, Color col)
        {
            p.fillColor = col;
            void Circle(Vector2 at, float rr) { p.BeginPath(); p.Arc(at, rr, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise); p.Fill(); }
            Circle(c + new Vector2(-w * 0.20f, w * 0.04f), w * 0.17f);
            Circle(c + new Vector2(w * 0.02f, -w * 0.08f), w * 0.23f);
            Circle(c + new Vector2(w * 0.24f, w * 0.05f), w * 0.16f);
            p.BeginPath();
            p.MoveTo(c + new Vector2(-w * 0.20f, w * 0.21f));
            p.LineTo(c + new Vector2(w * 0.24f, w * 0.21f));
            p.LineTo(c + new Vector2(w * 0.24f, w * 0.00f));
            p.LineTo(c + new Vector2(-w * 0.20f, w * 0.00f));
            p.ClosePath(); p.Fill();
            // The line width never drops below 1 px: with w = 40, 0.6 is raised to 1.
            p.lineWidth = Mathf.Max(1f, w * 0.015f);
            p.strokeColor = Edge;
            p.BeginPath();
            p.MoveTo(c + new Vector2(-w * 0.20f, w * 0.21f));
            p.LineTo(c + new Vector2(w * 0.24f, w * 0.21f));
            p.Stroke();
        }
    }
}
