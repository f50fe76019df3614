/*
 * Draws icons and a circular progress ring as UI Toolkit elements by issuing Painter2D paths from
 * generateVisualContent callbacks, so no raster assets are needed. UiIcon maps each Kind to shapes
 * laid out on a 24×24 grid. Draw scales that grid uniformly, centres it in the content rectangle,
 * and passes one Frame by reference to small static path helpers. The icon colour follows the
 * resolved text colour until Tint is set. A 150 ms poll compares that colour with the last one
 * painted and requests a repaint when they differ. RingProgress strokes a full track circle, then
 * a fill arc from the top whose sweep is proportional to Value.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    /// <summary>
    /// 矢量图标元素。形状按 SVG 24×24 坐标手绘，经缩放后用 painter2D 描边或填充，
    /// 所以任何尺寸下都清晰，无需光栅素材。
    /// </summary>
    public sealed class UiIcon : VisualElement
    {
        /// <summary>
        /// Selects which shape Draw paints; every member except None has a case in the switch, and
        /// None makes Draw return before painting anything.
        /// </summary>
        public enum Kind
        {
            None,
            Clock, Calendar, Sound, Mute, Gear,
            Pause, Play, Stop, Skip, Close, Music,
            Food, Moon, Smile, Sparkle, Book, Chat, Bulb, Camera, Bed, Mountain, Pot, Gamepad, Monitor, Pencil, MiniWindow,
            ChevronLeft, ChevronRight, ChevronDown, Info, Prev, Next, Wave,
            Fan, Rain, Keyboard, Coffee, Image, Globe, Broadcast, Phone, Walk,
            More, Eye, Mic, Send, Heart, Female
        }

        /// <summary>
        /// Current shape, set by the constructor or through Icon.
        /// </summary>
        private Kind kind;
        /// <summary>
        /// Used as both stroke and fill colour; Draw overwrites it from resolvedStyle.color on
        /// every repaint until a Tint has been assigned.
        /// </summary>
        private Color color = Color.white;
        /// <summary>
        /// Width in 24-grid units, not pixels; Draw multiplies it by the scale, so 1.9 at a 48 px
        /// icon becomes 3.8 px.
        /// </summary>
        private float stroke = 1.9f;

        /// <summary>
        /// Set to true by the first Tint assignment and never cleared, after which neither the poll
        /// nor Draw reads the style colour again.
        /// </summary>
        private bool tinted;
        /// <summary>
        /// Style colour recorded by the last Draw; the poll compares the current resolved colour
        /// against it to detect a theme change.
        /// </summary>
        private Color seen;

        /// <summary>
        /// Creates an icon that paints nothing until Icon is assigned a shape.
        /// </summary>
        public UiIcon() : this(Kind.None) { }

        public UiIcon(Kind k, float strokeWidth = 1.9f)
        {
            kind = k;
            // Stored in grid units; the pixel width is derived per draw from the element size.
            stroke = strokeWidth;
            AddToClassList("ui-icon");
            // Pointer events pass through the icon to whatever lies beneath it.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
            // 跟随文字颜色 currentColor（可由样式类换主题色）。只在颜色对象
            // 真的变了时才脏掉自己，避免无谓重绘。
            schedule.Execute(() =>
            {
                // Because seen is only refreshed inside Draw, a colour change keeps requesting
                // repaints on each 150 ms tick until a Draw actually runs and records the new
                // value.
                if (!tinted && resolvedStyle.color != seen)
                    MarkDirtyRepaint();
            }).Every(150);
        }

        public Kind Icon
        {
            get => kind;
            // Assigning the same shape returns early, so no repaint is queued.
            set { if (kind == value) return; kind = value; MarkDirtyRepaint(); }
        }

        public Color Tint
        {
            get => color;
            // Any assignment, even of the current colour, permanently stops the icon following the
            // text colour.
            set { color = value; tinted = true; MarkDirtyRepaint(); }
        }

        // ---- 绘制：SVG 24×24 坐标系，等比缩放后居中 ----
        private struct Frame
        {
            /// <summary>
            /// Pixel position of grid point (0,0) inside the element.
            /// </summary>
            public Vector2 o;
            /// <summary>
            /// Pixels per grid unit.
            /// </summary>
            public float s;
            /// <summary>
            /// Painter of the current MeshGenerationContext, only valid during that Draw call.
            /// </summary>
            public Painter2D p;
        }
        /// <summary>
        /// Maps a grid point to element pixels; with o = (8,0) and s = 2, grid (12,12) becomes
        /// (32,24).
        /// </summary>
        private static Vector2 Pt(float x, float y, ref Frame a) { return a.o + new Vector2(x, y) * a.s; }
        /// <summary>
        /// Each segment gets its own path, so Stroke uses whatever line width is current at the
        /// call.
        /// </summary>
        private static void Line(float x0, float y0, float x1, float y1, ref Frame a)
        {
            a.p.BeginPath();
            a.p.MoveTo(Pt(x0, y0, ref a));
            a.p.LineTo(Pt(x1, y1, ref a));
            a.p.Stroke();
        }
        /// <summary>
        /// Radius is in grid units and scaled like the coordinates; the path is closed so a filled
        /// dot has no seam.
        /// </summary>
        private static void Circle(float x, float y, float rad, bool fill, ref Frame a)
        {
            a.p.BeginPath();
            a.p.Arc(Pt(x, y, ref a), rad * a.s, Angle.Degrees(0), Angle.Degrees(360));
            a.p.ClosePath();
            if (fill) a.p.Fill(); else a.p.Stroke();
        }
        /// <summary>
        /// xy holds flat x,y pairs and needs an even length of at least two; close joins the last
        /// point back to the first.
        /// </summary>
        private static void Poly(bool fill, bool close, float[] xy, ref Frame a)
        {
            a.p.BeginPath();
            a.p.MoveTo(Pt(xy[0], xy[1], ref a));
            for (int i = 2; i < xy.Length; i += 2)
                a.p.LineTo(Pt(xy[i], xy[i + 1], ref a));
            if (close) a.p.ClosePath();
            if (fill) a.p.Fill(); else a.p.Stroke();
        }
        /// <summary>
        /// Open arc that is only stroked. Angles are in degrees with y pointing down, so 0 is to
        /// the right, 90 is downward and -90 is straight up.
        /// </summary>
        private static void ArcLine(float x, float y, float rad, float a0, float a1, ArcDirection dir, ref Frame a)
        {
            a.p.BeginPath();
            a.p.Arc(Pt(x, y, ref a), rad * a.s, Angle.Degrees(a0), Angle.Degrees(a1), dir);
            a.p.Stroke();
        }
        /// <summary>
        /// Eight vertices 45° apart, starting straight up and alternating outer radius R with inner
        /// radius rr, giving a four-pointed star whose tips point up, right, down and left. For
        /// example, Star(10.5,13.5,7.8,1.9) puts its top tip at (10.5,5.7).
        /// </summary>
        private static void Star(float cx, float cy, float R, float rr, ref Frame a)
        {
            a.p.BeginPath();
            for (int i = 0; i < 8; i++)
            {
                float ang = -Mathf.PI * 0.5f + i * Mathf.PI / 4f;
                float rr2 = (i % 2 == 0) ? R : rr;
                var v = Pt(cx + Mathf.Cos(ang) * rr2, cy + Mathf.Sin(ang) * rr2, ref a);
                if (i == 0) a.p.MoveTo(v); else a.p.LineTo(v);
            }
            a.p.ClosePath();
            a.p.Fill();
        }

        private void Draw(MeshGenerationContext mgc)
        {
            var r = contentRect;
            // Zero-sized elements and None return here, before seen is updated.
            if (r.width <= 0 || r.height <= 0 || kind == Kind.None) return;
            // 图标色与文字色联动：随主题（theme-warm/dusk）一起变。
            if (!tinted)
            {
                color = resolvedStyle.color;
                seen = color;
            }
            // Uniform scale from the shorter side: a 48×32 rect gives s ≈ 1.333, a 32 px square
            // drawn at o = (r.x+8, r.y).
            float s = Mathf.Min(r.width, r.height) / 24f;
            var o = new Vector2(r.x + (r.width - 24f * s) * 0.5f,
                                r.y + (r.height - 24f * s) * 0.5f);
            var p = mgc.painter2D;
            p.strokeColor = color;
            p.fillColor = color;
            // Line width scales with the icon; 1.9 grid units at s ≈ 1.333 is about 2.53 px.
            p.lineWidth = stroke * s;
            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;
            // Bundled once and passed by ref to every helper, so all shapes in this draw share the
            // same origin, scale and painter.
            var a = new Frame { o = o, s = s, p = p };

            switch (kind)
            {
                case Kind.Clock:
                    Circle(12, 12, 9, false, ref a);
                    // Clock hands: up from the centre to (12,7), then down-right to (15.5,14.2),
                    // drawn as one open polyline.
                    Poly(false, false, new[]{12f,7f, 12,12, 15.5f,14.2f}, ref a);
                    break;
                case Kind.Calendar:
                    Poly(false, true, new[]{4.5f,5.5f, 19.5f,5.5f, 19.5f,19.5f, 4.5f,19.5f}, ref a);
                    Line(4.5f,9.8f, 19.5f,9.8f, ref a);
                    Line(8.5f,3.5f, 8.5f,7, ref a);
                    Line(15.5f,3.5f, 15.5f,7, ref a);
                    // First row of calendar days has three dots; the second row below has two.
                    foreach (float x in new[]{8.5f,12,15.5f}) Circle(x,13.3f,0.9f,true, ref a);
                    Circle(8.5f,16.6f,0.9f,true, ref a);
                    Circle(12,16.6f,0.9f,true, ref a);
                    break;
                case Kind.Sound:
                case Kind.Mute:
                    Poly(false, true, new[]{4,9.5f, 7.8f,9.5f, 12.2f,5.5f, 12.2f,18.5f, 7.8f,14.5f, 4,14.5f}, ref a);
                    if (kind == Kind.Sound)
                    {
                        // Both sound waves are right-facing arcs around x = 12.5; the outer one
                        // spans ±50° against ±45° for the inner one.
                        ArcLine(12.5f, 12, 3.8f, -45, 45, ArcDirection.Clockwise, ref a);
                        ArcLine(12.5f, 12, 7.2f, -50, 50, ArcDirection.Clockwise, ref a);
                    }
                    else
                    {
                        Line(15.5f,9.5f, 20.5f,14.5f, ref a);
                        Line(20.5f,9.5f, 15.5f,14.5f, ref a);
                    }
                    break;
                case Kind.Gear:
                    // Hub ring of radius 3 and body ring of radius 6.6; the teeth below run
                    // outward from the 6.6 ring to radius 9.2.
                    Circle(12, 12, 3.0f, false, ref a);
                    Circle(12, 12, 6.6f, false, ref a);
                    for (int i = 0; i < 8; i++)
                    {
                        float ang = i * Mathf.PI / 4f;
                        var u = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                        a.p.BeginPath();
                        a.p.MoveTo(Pt(12 + u.x * 6.6f, 12 + u.y * 6.6f, ref a));
                        a.p.LineTo(Pt(12 + u.x * 9.2f, 12 + u.y * 9.2f, ref a));
                        // The width is read fresh on each loop pass, so it must be restored after
                        // each tooth; otherwise the teeth would compound to 1.6, 2.56, 4.1… times
                        // the base width.
                        float keep = a.p.lineWidth;
                        a.p.lineWidth = keep * 1.6f;
                        a.p.Stroke();
                        a.p.lineWidth = keep;
                    }
                    break;
                case Kind.Pause:
                {
                    float keep1 = a.p.lineWidth;
                    // Pause bars are 1.25 times thicker; the restore keeps the painter's width
                    // unchanged after this case.
                    a.p.lineWidth = keep1 * 1.25f;
                    Line(9, 6.5f, 9, 17.5f, ref a);
                    Line(15, 6.5f, 15, 17.5f, ref a);
                    a.p.lineWidth = keep1;
                    break;
                }
                case Kind.Play:
                    a.p.lineJoin = LineJoin.Round;
                    Poly(true, true, new[]{8.5f,5.5f, 19,12, 8.5f,18.5f}, ref a);
                    // The triangle is filled and then stroked with the same points, so the round
                    // join softens its corners.
                    Poly(false, true, new[]{8.5f,5.5f, 19,12, 8.5f,18.5f}, ref a);
                    break;
                case Kind.Stop:
                    Poly(true, true, new[]{7,7f, 17,7, 17,17, 7,17}, ref a);
                    break;
                case Kind.Skip:
                    Poly(true, true, new[]{6,6f, 14.5f,12, 6,18}, ref a);
                    Line(17.5f,6, 17.5f,18, ref a);
                    break;
                case Kind.Close:
                    Line(7,7, 17,17, ref a);
                    Line(17,7, 7,17, ref a);
                    break;
                case Kind.Music:
                    Poly(false, false, new[]{9,17f, 9,5.5f, 19,3.8f, 19,15}, ref a);
                    Circle(6.6f, 17f, 2.5f, true, ref a);
                    Circle(16.6f, 15f, 2.5f, true, ref a);
                    break;
                case Kind.Food:
                    Line(8,3.5f, 8,20.5f, ref a);
                    Line(5.4f,3.5f, 5.4f,8, ref a);
                    Line(10.6f,3.5f, 10.6f,8, ref a);
                    Poly(false, false, new[]{5.4f,8, 8,10.3f, 10.6f,8}, ref a);
                    Poly(false, false, new[]{16.5f,20.5f, 16.5f,3.5f, 19,6.5f, 19,12.5f, 16.5f,12.5f}, ref a);
                    break;
                case Kind.Moon:
                {
                    // 月牙：大圆在左，小圆切进右上，取两圆外缘 nonzero 成月牙
                    a.p.BeginPath();
                    // Both arcs start and end at the two points where the circles meet, about
                    // (19.77,13.89) and (10.10,4.23), so the path has no gap between the two arcs.
                    a.p.Arc(Pt(12, 12, ref a), 8f * a.s, Angle.Degrees(13.7f), Angle.Degrees(256.3f));
                    a.p.Arc(Pt(16, 8, ref a), 7f * a.s, Angle.Degrees(212.6f), Angle.Degrees(57.4f), ArcDirection.CounterClockwise);
                    a.p.ClosePath();
                    a.p.Fill();
                    break;
                }
                case Kind.Smile:
                    Circle(12, 12, 8.6f, false, ref a);
                    Circle(9, 10, 1.15f, true, ref a);
                    Circle(15, 10, 1.15f, true, ref a);
                    ArcLine(12, 12.2f, 4.3f, 25, 155, ArcDirection.Clockwise, ref a);
                    break;
                case Kind.Sparkle:
                    // A large star with a small companion star to its upper right.
                    Star(10.5f, 13.5f, 7.8f, 1.9f, ref a);
                    Star(18.2f, 5.8f, 3.4f, 0.85f, ref a);
                    break;
                case Kind.Book:
                    Poly(false, true, new[]{12,6.5f, 4,4.5f, 4,17.5f, 12,19.5f, 20,17.5f, 20,4.5f}, ref a);
                    Line(12,6.5f, 12,19.5f, ref a);
                    break;
                case Kind.Chat:
                    Poly(false, true, new[]{4.5f,5.5f, 19.5f,5.5f, 19.5f,15.5f, 11,15.5f, 7,19, 7.5f,15.5f, 4.5f,15.5f}, ref a);
                    break;
                case Kind.Bulb:
                    // Clockwise from 140° to 400° (the same point as 40°) sweeps 260° and leaves
                    // an opening at the bottom. Its ends land near (7.4,13.9) and (16.6,13.9),
                    // exactly where the neck polyline starts and ends.
                    ArcLine(12f, 10f, 6f, 140f, 400f, ArcDirection.Clockwise, ref a);
                    Poly(false, false, new[]{7.4f,13.9f, 9.3f,16.5f, 14.7f,16.5f, 16.6f,13.9f}, ref a);
                    Line(9.5f,19.5f, 14.5f,19.5f, ref a);
                    break;
                case Kind.Camera:
                    Poly(false, true, new[]{3f,8, 7.5f,8, 9,5.5f, 15,5.5f, 16.5f,8, 21,8, 21,19, 3,19}, ref a);
                    Circle(12, 13, 3.6f, false, ref a);
                    break;
                case Kind.Bed:
                    Poly(false, false, new[]{3f,6, 3f,19}, ref a);
                    Line(3,15, 21,15, ref a);
                    Line(21,15, 21,19, ref a);
                    Poly(false, true, new[]{3f,11, 9.5f,11, 9.5f,15, 3f,15}, ref a);
                    Poly(false, false, new[]{9.5f,11, 18,11, 21,13.5f, 21,15}, ref a);
                    break;
                case Kind.Mountain:
                    // Two peaks, at (9.5,9) and (15.5,11), with a dip at (13,14); the path is
                    // closed along the base line at y = 19.
                    Poly(false, true, new[]{3f,19, 9.5f,9, 13,14, 15.5f,11, 21,19}, ref a);
                    Star(17.5f, 5.5f, 2.6f, 0.7f, ref a); // 山顶小小星
                    break;
                case Kind.Pot:
                    Poly(false, true, new[]{5f,10, 19f,10, 18f,19.5f, 6f,19.5f}, ref a);
                    Line(3f,10, 21f,10, ref a);
                    // Half circle from 180° to 360° through 270°, which is the top, forming the
                    // lid knob above the rim line.
                    ArcLine(12, 10f, 3.2f, 180, 360, ArcDirection.Clockwise, ref a);
                    Line(9,4, 9.6f,6.5f, ref a);
                    Line(13,4, 13.6f,6.5f, ref a);
                    break;
                case Kind.Gamepad:
                    a.p.BeginPath();
                    a.p.MoveTo(Pt(7, 8, ref a));
                    a.p.LineTo(Pt(17, 8, ref a));
                    // Right half-circle end of radius 5 joins the top edge at y = 8 to the bottom
                    // edge at y = 18; together with the left end this forms a rounded-capsule
                    // outline.
                    a.p.Arc(Pt(17, 13, ref a), 5f * a.s, Angle.Degrees(-90), Angle.Degrees(90));
                    a.p.LineTo(Pt(7, 18, ref a));
                    a.p.Arc(Pt(7, 13, ref a), 5f * a.s, Angle.Degrees(90), Angle.Degrees(270));
                    a.p.ClosePath();
                    a.p.Stroke();
                    Line(5.5f,13, 9.5f,13, ref a);
                    Line(7.5f,11, 7.5f,15, ref a);
                    Circle(15.5f, 12, 0.9f, true, ref a);
                    Circle(17.5f, 14, 0.9f, true, ref a);
                    break;
                case Kind.Monitor:
                    Poly(false, true, new[]{3f,4.5f, 21f,4.5f, 21f,16, 3f,16}, ref a);
                    Line(12,16, 12,19.5f, ref a);
                    Line(8,19.5f, 16,19.5f, ref a);
                    break;
                case Kind.Pencil:
                    Poly(false, true, new[]{15.5f,4.5f, 19.5f,8.5f, 8.5f,19.5f, 4,20, 4.5f,15.5f}, ref a);
                    Line(13.5f,6.5f, 17.5f,10.5f, ref a);
                    break;
                case Kind.MiniWindow:
                    Poly(false, true, new[]{3.5f,4.5f, 20.5f,4.5f, 20.5f,19.5f, 3.5f,19.5f}, ref a);
                    Line(3.5f,12, 20.5f,12, ref a);
                    Line(12,4.5f, 12,19.5f, ref a);
                    break;
                case Kind.ChevronLeft:
                    Poly(false, false, new[]{14.5f,6f, 8.5f,12, 14.5f,18}, ref a);
                    break;
                case Kind.ChevronRight:
                    Poly(false, false, new[]{9.5f,6, 15.5f,12, 9.5f,18}, ref a);
                    break;
                case Kind.ChevronDown:
                    Poly(false, false, new[]{6f,9.5f, 12,15.5f, 18,9.5f}, ref a);
                    break;
                case Kind.Info:
                    Circle(12, 12, 8.6f, false, ref a);
                    Line(12, 11, 12, 16.5f, ref a);
                    Circle(12, 7.8f, 1.1f, true, ref a);
                    break;
                case Kind.Prev:
                    Line(6.5f,6, 6.5f,18, ref a);
                    Poly(true, true, new[]{18,6f, 9,12, 18,18}, ref a);
                    break;
                case Kind.Next:
                    Line(17.5f,6, 17.5f,18, ref a);
                    Poly(true, true, new[]{6,6f, 15,12, 6,18}, ref a);
                    break;
                case Kind.Wave:
                {
                    // Seven bars spaced 2.7 units apart, from x = 4 to x = 20.2, each centred on y
                    // = 12; a height of 15 runs from y = 4.5 to y = 19.5.
                    float[] heights = {3f, 7f, 11f, 15f, 8f, 12f, 5f};
                    for (int i = 0; i < heights.Length; i++)
                        Line(4 + i * 2.7f, 12 - heights[i] * 0.5f, 4 + i * 2.7f, 12 + heights[i] * 0.5f, ref a);
                    break;
                }
                case Kind.Fan:
                    Circle(12, 12, 1.8f, false, ref a);
                    for (int i = 0; i < 4; i++)
                    {
                        // Each blade is a 210° arc whose centre sits 4.2 units from the hub,
                        // offset -45° from the blade's 90° step.
                        float base0 = i * 90f;
                        var c = new Vector2(12 + 4.2f * Mathf.Cos((base0 - 45f) * Mathf.Deg2Rad),
                                            12 + 4.2f * Mathf.Sin((base0 - 45f) * Mathf.Deg2Rad));
                        a.p.BeginPath();
                        a.p.Arc(Pt(c.x, c.y, ref a), 3.6f * a.s,
                                Angle.Degrees(base0 - 150), Angle.Degrees(base0 + 60));
                        a.p.Stroke();
                    }
                    break;
                case Kind.Rain:
                    a.p.BeginPath();
                    a.p.MoveTo(Pt(7, 14, ref a));
                    a.p.Arc(Pt(7.5f, 10.5f, ref a), 3.5f * a.s, Angle.Degrees(100), Angle.Degrees(250));
                    a.p.Arc(Pt(12.5f, 8, ref a), 4.5f * a.s, Angle.Degrees(200), Angle.Degrees(340));
                    // 270° to 450° is a 180° sweep over the right side, forming the right lobe of
                    // the cloud.
                    a.p.Arc(Pt(17, 11, ref a), 3f * a.s, Angle.Degrees(270), Angle.Degrees(450));
                    a.p.ClosePath();
                    a.p.Stroke();
                    Line(8, 17, 7, 19.5f, ref a);
                    Line(12, 17, 11, 19.5f, ref a);
                    Line(16, 17, 15, 19.5f, ref a);
                    break;
                case Kind.Keyboard:
                    Poly(false, true, new[]{2.5f,6.5f, 21.5f,6.5f, 21.5f,17.5f, 2.5f,17.5f}, ref a);
                    // Two rows of six key dots from x = 5.5 to x = 18.5, with a space bar below
                    // them.
                    for (int i = 0; i < 6; i++)
                    {
                        Circle(5.5f + i * 2.6f, 9.8f, 0.6f, true, ref a);
                        Circle(5.5f + i * 2.6f, 12.4f, 0.6f, true, ref a);
                    }
                    Line(8, 15, 16, 15, ref a);
                    break;
                case Kind.Coffee:
                    Poly(false, false, new[]{5f,10, 5f,17, 15f,17, 15f,10}, ref a);
                    Line(4,10, 16,10, ref a);
                    // Mug handle: the right half-circle from -90° to 90° around (16,13).
                    ArcLine(16, 13f, 2.5f, -90, 90, ArcDirection.Clockwise, ref a);
                    Line(4,20, 16,20, ref a);
                    Line(8,4, 8,7, ref a);
                    Line(11.5f,4, 11.5f,7, ref a);
                    break;
                case Kind.Image:
                    Poly(false, true, new[]{3.5f,4.5f, 20.5f,4.5f, 20.5f,19.5f, 3.5f,19.5f}, ref a);
                    Poly(false, false, new[]{3.5f,17, 9.0f,11.5f, 13.0f,15.5f, 15.5f,13f, 20.5f,18}, ref a);
                    Circle(15.5f, 8.5f, 1.4f, false, ref a);
                    break;
                case Kind.Globe:
                    Circle(12, 12, 8.6f, false, ref a);
                    Line(3.4f,12, 20.6f,12, ref a);
                    a.p.BeginPath();
                    // Redraws the right half of the outline already stroked by the Circle above.
                    a.p.Arc(Pt(12, 12, ref a), 8.6f * a.s, Angle.Degrees(-90), Angle.Degrees(90));
                    a.p.Stroke();
                    // 纵向弧线以两段贝塞尔近似
                    {
                        a.p.BeginPath();
                        a.p.MoveTo(Pt(12, 3.4f, ref a));
                        // Meridian bulging right through control points at x = 16.5; the next
                        // curve mirrors it at x = 7.5.
                        a.p.BezierCurveTo(Pt(16.5f, 7, ref a), Pt(16.5f, 17, ref a), Pt(12, 20.6f, ref a));
                        a.p.Stroke();
                        a.p.BeginPath();
                        a.p.MoveTo(Pt(12, 3.4f, ref a));
                        a.p.BezierCurveTo(Pt(7.5f, 7, ref a), Pt(7.5f, 17, ref a), Pt(12, 20.6f, ref a));
                        a.p.Stroke();
                    }
                    break;
                case Kind.Broadcast:
                    Circle(12, 13, 1.4f, true, ref a);
                    // Arcs between -150° and -30° lie above the dot because negative angles point
                    // upward here.
                    ArcLine(12, 13, 4.5f, -150, -30, ArcDirection.Clockwise, ref a);
                    ArcLine(12, 13, 8.0f, -145, -35, ArcDirection.Clockwise, ref a);
                    break;
                case Kind.Phone:
                    Poly(false, true, new[]{7.5f,3, 16.5f,3, 16.5f,21, 7.5f,21}, ref a);
                    Line(10.5f,18, 13.5f,18, ref a);
                    break;
                case Kind.More:
                    Circle(5.5f, 12, 1.7f, true, ref a);
                    Circle(12, 12, 1.7f, true, ref a);
                    Circle(18.5f, 12, 1.7f, true, ref a);
                    break;
                case Kind.Eye:
                    a.p.BeginPath();
                    a.p.MoveTo(Pt(2.5f, 12, ref a));
                    a.p.BezierCurveTo(Pt(6, 5.5f, ref a), Pt(18, 5.5f, ref a), Pt(21.5f, 12, ref a));
                    a.p.BezierCurveTo(Pt(18, 18.5f, ref a), Pt(6, 18.5f, ref a), Pt(2.5f, 12, ref a));
                    a.p.ClosePath();
                    a.p.Stroke();
                    Circle(12, 12, 3f, false, ref a);
                    break;
                case Kind.Mic:
                    // Top cap of the mic, running from 180° through 270°; the side lines and the
                    // lower arc complete the capsule.
                    ArcLine(12, 7, 3f, 180, 360, ArcDirection.Clockwise, ref a);
                    Line(9, 7, 9, 11, ref a);
                    Line(15, 7, 15, 11, ref a);
                    ArcLine(12, 11, 3f, 0, 180, ArcDirection.Clockwise, ref a);
                    // Stand arc: a lower half-circle whose bottom at y = 11 + 6.2 = 17.2 meets the
                    // stem that starts there.
                    ArcLine(12, 11, 6.2f, 0, 180, ArcDirection.Clockwise, ref a);
                    Line(12, 17.2f, 12, 20.5f, ref a);
                    Line(8.5f, 20.5f, 15.5f, 20.5f, ref a);
                    break;
                case Kind.Send:
                    // Paper-plane outline: tail (3.5,11), tip (20.5,3.5), bottom (14,20.5), fold
                    // (11,13); the line below draws the crease from the fold to the tip.
                    Poly(false, true, new[]{3.5f, 11, 20.5f, 3.5f, 14, 20.5f, 11, 13f}, ref a);
                    Line(11, 13, 20.5f, 3.5f, ref a);
                    break;
                case Kind.Heart:
                    a.p.BeginPath();
                    a.p.MoveTo(Pt(12, 19.6f, ref a));
                    // Four cubics: left side up from the bottom point (12,19.6) to (3.6,8.2), over
                    // the left lobe to the notch at (12,7.6), then mirrored down the right side.
                    a.p.BezierCurveTo(Pt(5.2f, 15.2f, ref a), Pt(2.6f, 11.4f, ref a), Pt(3.6f, 8.2f, ref a));
                    a.p.BezierCurveTo(Pt(4.6f, 5f, ref a), Pt(9.4f, 4, ref a), Pt(12, 7.6f, ref a));
                    a.p.BezierCurveTo(Pt(14.6f, 4, ref a), Pt(19.4f, 5, ref a), Pt(20.4f, 8.2f, ref a));
                    a.p.BezierCurveTo(Pt(21.4f, 11.4f, ref a), Pt(18.8f, 15.2f, ref a), Pt(12, 19.6f, ref a));
                    a.p.ClosePath();
                    a.p.Stroke();
                    break;
                case Kind.Walk:
                    Circle(13, 4.5f, 1.8f, true, ref a);
                    // Legs: one polyline from the left foot through the hip (11.5,14.5) and knee
                    // to the right foot.
                    Poly(false, false, new[]{9f, 21, 11.5f, 14.5f, 14.5f, 16.5f, 15.5f, 21}, ref a);
                    // Torso from hip to shoulder (12.5,8.5), then the back arm down to (7.5,14).
                    Poly(false, false, new[]{11.5f, 14.5f, 12.5f, 8.5f, 8.5f, 11, 7.5f, 14}, ref a);
                    // Front arm swinging forward from the shoulder.
                    Poly(false, false, new[]{12.5f, 8.5f, 15.5f, 11.5f, 18, 12}, ref a);
                    break;
                case Kind.Female:
                    // A girl: head, a skirt that flares from the waist, two legs.
                    Circle(12, 5, 2.6f, false, ref a);
                    Poly(false, true, new[]{10, 9.5f, 14, 9.5f, 17, 17, 7, 17}, ref a);
                    Line(10.5f, 17, 10.5f, 21, ref a);
                    Line(13.5f, 17, 13.5f, 21, ref a);
                    break;
            }
        }
    }

    /// <summary>
    /// 环形进度：一圈半透明底环，fill 色弧按值填充。
    /// </summary>
    public sealed class RingProgress : VisualElement
    {
        /// <summary>
        /// Always within 0 to 1, kept there by the Value setter.
        /// </summary>
        private float value;
        private Color track = new Color(1f, 1f, 1f, 0.22f);
        /// <summary>
        /// Read from UiTheme once when the element is created; later theme changes do not alter it
        /// unless Fill is assigned.
        /// </summary>
        private Color fill = UiTheme.Fill;
        private float thickness = 4f;

        public RingProgress()
        {
            AddToClassList("ui-ring");
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        public float Value
        {
            get => value;
            // Out-of-range input is clamped, so 1.4 is stored as 1 and -0.2 as 0.
            set { this.value = Mathf.Clamp01(value); MarkDirtyRepaint(); }
        }

        public Color Fill { get => fill; set { fill = value; MarkDirtyRepaint(); } }
        public Color Track { get => track; set { track = value; MarkDirtyRepaint(); } }

        public float Thickness { get => thickness; set { thickness = value; MarkDirtyRepaint(); } }

        private void Draw(MeshGenerationContext mgc)
        {
            var r = contentRect;
            // Only the width is checked; the radius uses the shorter side, so a zero height still
            // yields a negative radius.
            if (r.width <= 0) return;
            var center = r.center;
            // Inset by half the stroke plus 1 px so the stroke stays inside the box; a 40×40 rect
            // with thickness 4 gives radius 20 - 2 - 1 = 17.
            float rad = Mathf.Min(r.width, r.height) * 0.5f - thickness * 0.5f - 1f;
            var p = mgc.painter2D;
            p.lineWidth = thickness;
            p.lineCap = LineCap.Round;
            p.strokeColor = track;
            p.BeginPath();
            p.Arc(center, rad, Angle.Degrees(0), Angle.Degrees(360));
            p.Stroke();
            // Values at or below 0.001 draw only the track, so an empty ring shows no fill cap.
            if (value <= 0.001f) return;
            p.strokeColor = fill;
            p.BeginPath();
            // The arc starts at -90°, the top, and runs clockwise: 0.25 ends at 0° on the right.
            // Capping at 0.9995 keeps the end about 0.18° short of the start, so the fill never
            // sweeps a full turn.
            p.Arc(center, rad, Angle.Degrees(-90), Angle.Degrees(-90f + 360f * Mathf.Min(value, 0.9995f)));
            p.Stroke();
        }
    }
}
