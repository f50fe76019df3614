/*
 * Renders a timer face as vector art, in one of several styles chosen by an integer. The face is
 * driven by a 0..1 elapsed fraction and by running and rest flags. Callers push state through Set
 * and colors through Colors; both store fields and request a repaint, and Draw reads only those
 * fields when UI Toolkit rebuilds the mesh. Style 0 is a shrinking ring, 2 a dotted dial with a
 * growing arc and a marker, 3 a tomato whose wedge shrinks, and 4 an hourglass whose sand moves
 * from top to bottom. Style values without a case draw nothing.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    /// <summary>Vector timer faces drawn with Painter2D.</summary>
    public sealed class FocusFace : VisualElement
    {
        /// <summary>
        /// Starts at 0, so the ring face is shown until Set chooses another style.
        /// </summary>
        private int style;
        /// <summary>
        /// Share of the period already used, kept in 0..1 by Set; each face derives its remaining
        /// share as 1 - elapsed01.
        /// </summary>
        private float elapsed01;
        private bool running;
        private bool rest;
        private Color ink = Color.black;
        private Color accent = new Color(0.93f, 0.36f, 0.32f);
        private Color soft = new Color(1, 1, 1, 0.5f);

        public FocusFace()
        {
            AddToClassList("fc-face");
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        /// <summary>
        /// Stores new state and repaints only when something visible changed. Elapsed changes below
        /// 0.0005 are ignored, so calling this every frame from 0.5000 to 0.5003 causes no repaint.
        /// </summary>
        public void Set(int faceStyle, float elapsed, bool isRunning, bool isRest)
        {
            // Clamping comes before the comparison, so repeated inputs such as 1.2 compare equal
            // to the stored 1 and do not trigger repaints.
            elapsed = Mathf.Clamp01(elapsed);
            if (faceStyle == style && Mathf.Abs(elapsed - elapsed01) < 0.0005f && isRunning == running && isRest == rest) return;
            style = faceStyle;
            elapsed01 = elapsed;
            running = isRunning;
            rest = isRest;
            MarkDirtyRepaint();
        }

        /// <summary>
        /// Unlike Set there is no equality check; every call repaints.
        /// </summary>
        public void Colors(Color inkColor, Color accentColor, Color softColor)
        {
            ink = inkColor;
            accent = accentColor;
            soft = softColor;
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext mgc)
        {
            Rect r = contentRect;
            float s = Mathf.Min(r.width, r.height);
            // s is the shorter side, so faces stay round and fit inside non-square rects. Below 8
            // px nothing is drawn.
            if (s < 8) return;
            Painter2D p = mgc.painter2D;
            Vector2 c = r.center;
            // In rest mode the fixed Rest green replaces the accent wherever c1 is used.
            Color c1 = rest ? Rest : accent;

            switch (style)
            {
                case 0:
                    {
                        float R = s * 0.44f;
                        float th = s * 0.055f;
                        p.lineWidth = th;
                        p.lineCap = LineCap.Round;
                        p.strokeColor = soft;
                        p.BeginPath(); p.Arc(c, R, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise); p.Stroke();
                        // The remaining share is drawn clockwise from -90° (the top). At elapsed
                        // 0.25 the arc runs from -90° to 180°, three quarters of the circle.
                        float left = 1f - elapsed01;
                        // Near-empty arcs under 0.002 are skipped, leaving only the soft track.
                        if (left > 0.002f)
                        {
                            p.strokeColor = c1;
                            p.BeginPath(); p.Arc(c, R, Angle.Degrees(-90), Angle.Degrees(-90 + 360 * left), ArcDirection.Clockwise); p.Stroke();
                        }
                        p.fillColor = new Color(ink.r, ink.g, ink.b, 0.35f);
                        // Twelve dots sit 30° apart at 80% of the ring radius. Every third one (i
                        // = 0, 3, 6, 9) is enlarged by s*0.006 to mark the quarters.
                        for (int i = 0; i < 12; i++)
                        {
                            float a = i * Mathf.PI / 6f;
                            bool long_ = i % 3 == 0;
                            Vector2 pos = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (R * 0.8f);
                            p.BeginPath(); p.Arc(pos, s * 0.008f + (long_ ? s * 0.006f : 0), Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise); p.Fill();
                        }
                        break;
                    }
                case 2:
                    {
                        float R = s * 0.42f;
                        p.fillColor = new Color(ink.r, ink.g, ink.b, 0.3f);
                        // Sixty small dots sit 6° apart on the dial circle.
                        for (int i = 0; i < 60; i++)
                        {
                            float a = i * Mathf.PI / 30f;
                            Vector2 pos = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * R;
                            p.BeginPath(); p.Arc(pos, s * 0.006f, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise); p.Fill();
                        }
                        // The elapsed arc grows clockwise from the top, drawn semi-transparent
                        // over the dots.
                        if (elapsed01 > 0.002f)
                        {
                            p.lineWidth = s * 0.03f;
                            p.lineCap = LineCap.Round;
                            p.strokeColor = new Color(c1.r, c1.g, c1.b, 0.55f);
                            p.BeginPath(); p.Arc(c, R, Angle.Degrees(-90), Angle.Degrees(-90 + 360 * elapsed01), ArcDirection.Clockwise); p.Stroke();
                        }
                        // The centre is layered back to front: a faint halo, a solid core, then a
                        // small highlight offset up-left.
                        p.fillColor = new Color(c1.r, c1.g, c1.b, 0.22f);
                        p.BeginPath(); p.Arc(c, s * 0.2f, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise); p.Fill();
                        p.fillColor = c1;
                        p.BeginPath(); p.Arc(c, s * 0.15f, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise); p.Fill();
                        p.fillColor = new Color(1, 1, 1, 0.35f);
                        p.BeginPath(); p.Arc(c + new Vector2(-s * 0.05f, -s * 0.05f), s * 0.05f, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise); p.Fill();
                        // The marker rides the end of the elapsed arc. At elapsed 0.5 the angle is
                        // 90°, which lands below the centre because UI y grows downward.
                        float a2 = (-90f + 360f * elapsed01) * Mathf.Deg2Rad;
                        Vector2 spark = c + new Vector2(Mathf.Cos(a2), Mathf.Sin(a2)) * R;
                        p.fillColor = new Color(1, 1, 1, 0.9f);
                        p.BeginPath(); p.Arc(spark, s * 0.045f, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise); p.Fill();
                        p.fillColor = ink;
                        p.BeginPath(); p.Arc(spark, s * 0.028f, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise); p.Fill();
                        break;
                    }
                case 3:
                    {
                        float R = s * 0.4f;
                        // The body is lowered by 4% of s to leave room above for the leaves and
                        // stem.
                        Vector2 cc = c + new Vector2(0, s * 0.04f);
                        p.fillColor = TomatoLight;
                        p.BeginPath(); p.Arc(cc, R, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise); p.Fill();
                        float left = 1f - elapsed01;
                        if (left > 0.002f)
                        {
                            // MoveTo the centre, then the arc, then ClosePath forms a filled pie
                            // sector. Its 0.94 radius leaves a rim of the light body visible
                            // around it.
                            p.fillColor = rest ? Rest : Tomato;
                            p.BeginPath(); p.MoveTo(cc); p.Arc(cc, R * 0.94f, Angle.Degrees(-90), Angle.Degrees(-90 + 360 * left), ArcDirection.Clockwise); p.ClosePath(); p.Fill();
                        }
                        p.fillColor = new Color(1, 1, 1, 0.92f);
                        p.BeginPath(); p.Arc(cc, R * 0.12f, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise); p.Fill();
                        p.fillColor = Leaf;
                        Vector2 stem = cc + new Vector2(0, -R);
                        // Five triangular leaves fan out from the top of the body in 38° steps. i
                        // = 2 points straight up and the outermost leaves sit 76° to either side.
                        for (int i = 0; i < 5; i++)
                        {
                            float a = (-90f + (i - 2) * 38f) * Mathf.Deg2Rad;
                            Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                            // n is d turned 90°; each leaf base spans 0.03*s on both sides of the
                            // stem point.
                            Vector2 n = new Vector2(-d.y, d.x);
                            p.BeginPath();
                            p.MoveTo(stem - n * s * 0.03f);
                            p.LineTo(stem + d * s * 0.11f);
                            p.LineTo(stem + n * s * 0.03f);
                            p.ClosePath(); p.Fill();
                        }
                        p.lineWidth = s * 0.025f;
                        p.lineCap = LineCap.Round;
                        p.strokeColor = Leaf;
                        p.BeginPath(); p.MoveTo(stem); p.LineTo(stem + new Vector2(s * 0.03f, -s * 0.08f)); p.Stroke();
                        break;
                    }
                case 4:
                    {
                        // W and H are half-width and half-height of the glass around the centre;
                        // neck is the half-width at the waist.
                        float W = s * 0.26f, H = s * 0.42f;
                        float neck = s * 0.03f;
                        Vector2 tl = c + new Vector2(-W, -H), tr = c + new Vector2(W, -H);
                        Vector2 bl = c + new Vector2(-W, H), br = c + new Vector2(W, H);
                        Vector2 nl = c + new Vector2(-neck, 0), nr = c + new Vector2(neck, 0);
                        float left = 1f - elapsed01;

                        p.fillColor = rest ? Rest : Sand;
                        if (left > 0.01f)
                        {
                            // Pile height follows sqrt(left), so left 0.25 gives 0.92*H*0.5 =
                            // 0.46H. The pile top stays just under the top edge when full.
                            float h = H * 0.92f * Mathf.Sqrt(left);
                            // The pile's half-width goes from neck at h = 0 to 96% of W at h = H,
                            // following the sloping walls.
                            float hw = neck + (W - neck) * (h / H) * 0.96f;
                            p.BeginPath();
                            p.MoveTo(c + new Vector2(-hw, -h));
                            p.LineTo(c + new Vector2(hw, -h));
                            // The pile narrows to 60% of the neck just above the centre.
                            p.LineTo(c + new Vector2(neck * 0.6f, -s * 0.01f));
                            p.LineTo(c + new Vector2(-neck * 0.6f, -s * 0.01f));
                            p.ClosePath(); p.Fill();
                        }
                        if (elapsed01 > 0.01f)
                        {
                            // The lower pile is a triangle whose peak rises with sqrt(elapsed).
                            // For example, elapsed 0.25 gives h = 0.45H, putting the peak 0.55H
                            // below the centre.
                            float h = H * 0.9f * Mathf.Sqrt(elapsed01);
                            p.BeginPath();
                            p.MoveTo(bl + new Vector2(s * 0.03f, -s * 0.02f));
                            p.LineTo(br + new Vector2(-s * 0.03f, -s * 0.02f));
                            p.LineTo(c + new Vector2(0, H - h));
                            p.ClosePath(); p.Fill();
                        }
                        // The falling stream shows only while the timer runs and sand remains on
                        // top.
                        if (running && left > 0.01f)
                        {
                            p.lineWidth = s * 0.012f;
                            p.strokeColor = rest ? Rest : Sand;
                            p.BeginPath(); p.MoveTo(c); p.LineTo(c + new Vector2(0, H * 0.9f)); p.Stroke();
                        }
                        p.lineWidth = s * 0.022f;
                        p.lineJoin = LineJoin.Round;
                        p.strokeColor = ink;
                        p.BeginPath();
                        // The points tl, tr, nr, br, bl, nl trace the two-triangle glass outline
                        // in one closed path.
                        p.MoveTo(tl); p.LineTo(tr); p.LineTo(nr); p.LineTo(br); p.LineTo(bl); p.LineTo(nl);
                        p.ClosePath(); p.Stroke();
                        // Thicker caps run 0.04*s past each corner along the top and the bottom.
                        p.lineWidth = s * 0.045f;
                        p.lineCap = LineCap.Round;
                        p.BeginPath();
                        p.MoveTo(tl + new Vector2(-s * 0.04f, 0)); p.LineTo(tr + new Vector2(s * 0.04f, 0));
                        p.Stroke();
                        p.BeginPath();
                        p.MoveTo(bl + new Vector2(-s * 0.04f, 0)); p.LineTo(br + new Vector2(s * 0.04f, 0));
                        p.Stroke();
                        break;
                    }
            }
        }

        /// <summary>
        /// This fixed palette is not changed by Colors.
        /// </summary>
        private static readonly Color Tomato = new Color(0.93f, 0.33f, 0.27f);
        private static readonly Color TomatoLight = new Color(1f, 0.78f, 0.72f);
        private static readonly Color Leaf = new Color(0.36f, 0.68f, 0.32f);
        private static readonly Color Sand = new Color(0.96f, 0.76f, 0.38f);
        private static readonly Color Rest = new Color(0.42f, 0.74f, 0.62f);
    }
}
