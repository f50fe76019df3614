/*
 * Draws a dangling phone charm (ring, chain, four beads and an icon picked by the item's id) and
 * swings it like a damped pendulum. Set stores the item, hides the element when the item is null
 * or "none", and requests a repaint. The owner must call Tick once per frame to advance the swing:
 * it adds random breezes and writes the angle into style.rotate. Kick adds an impulse in a random
 * direction. Draw works in a design space 60 units wide, scaled by the content width, and its
 * local helpers P, Dot, Blob and Poly share the painter, the scale and the ink color.
 */
using UnityEngine;
using UnityEngine.UIElements;
namespace Game.Presentation.UI
{
    public sealed class PhoneCharm : VisualElement
    {
        /// <summary>
        /// The charm being shown; its a and b colors fill the shapes. A null item or the id "none"
        /// means hidden and not animated.
        /// </summary>
        private PhoneLook.Item item;
        /// <summary>
        /// The angle is in degrees and vel in degrees per second, because Tick adds vel*dt straight
        /// to the angle.
        /// </summary>
        private float angle, vel;
        /// <summary>
        /// The unscaled time at which the next breeze fires. It starts at 0, so the first Tick
        /// always applies one.
        /// </summary>
        private float nextBreeze;
        /// <summary>
        /// When true, Tick returns at once, so the charm keeps whatever angle it last had.
        /// </summary>
        public bool Static;
        public PhoneCharm()
        {
            generateVisualContent += Draw;
            // Puts the pivot at the horizontal center, 4 px from the top, so the element rotates
            // from near where the ring hangs.
            style.transformOrigin = new TransformOrigin(new Length(50, LengthUnit.Percent), new Length(4, LengthUnit.Pixel));
        }
        public void Set(PhoneLook.Item it)
        {
            item = it;
            style.display = it == null || it.id == "none" ? DisplayStyle.None : DisplayStyle.Flex;
            // Draw runs again with the new item, including a change of icon.
            MarkDirtyRepaint();
        }
        /// <summary>
        /// The sign is chosen at random, so Kick(10) adds either +10 or -10 degrees per second.
        /// </summary>
        public void Kick(float v) { vel += v * (Random.value < 0.5f ? -1 : 1); }
        public void Tick()
        {
            if (Static || item == null || item.id == "none") return;
            // Caps the step at 0.05 s so a long frame cannot cause one large jump. Unscaled time
            // keeps the swing going even when the time scale is 0.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            float t = Time.unscaledTime;
            // Each breeze adds up to ±18 deg/s, and the next one is scheduled 2.5 to 6 s later.
            if (t > nextBreeze) { vel += Random.Range(-18f, 18f); nextBreeze = t + Random.Range(2.5f, 6f); }
            // Restoring pull plus linear damping. At an angle of 30°, sin is 0.5, so the pull is
            // -38*0.5*5.73 ≈ -108.9 deg/s², and the damping subtracts 2.2 times the velocity.
            float accel = -38f * Mathf.Sin(angle * Mathf.Deg2Rad) * 57.3f / 10f - 2.2f * vel;
            // Velocity is updated before the angle, so the angle moves with the new velocity. The
            // clamp stops the angle at ±55° but leaves vel unchanged.
            vel += accel * dt; angle += vel * dt; angle = Mathf.Clamp(angle, -55f, 55f);
            style.rotate = new Rotate(angle);
        }
        private void Draw(MeshGenerationContext mgc)
        {
            if (item == null || item.id == "none") return;
            // Skips drawing until layout has given the element a width.
            var r = contentRect; if (r.width <= 0) return;
            // A 120 px wide element gives s = 2, so all design coordinates below are doubled.
            var p = mgc.painter2D; float s = r.width / 60f; Color ink = new Color(0.16f, 0.12f, 0.16f);
            p.lineJoin = LineJoin.Round; p.lineCap = LineCap.Round;
            // ring + chain
            p.strokeColor = new Color(0.55f, 0.55f, 0.62f); p.lineWidth = 2f * s; p.BeginPath();
            p.Arc(P(30, 6), 3.5f * s, Angle.Degrees(0), Angle.Degrees(360)); p.Stroke();
            p.strokeColor = Color.Lerp(item.b, ink, 0.25f); p.lineWidth = 2.2f * s; p.BeginPath();
            p.MoveTo(P(30, 9.5f)); p.LineTo(P(30, 60)); p.Stroke();
            // bead
            Dot(30, 24, 4.2f, item.b);
            Dot(30, 35, 3.4f, Color.white);
            Dot(30, 45, 4.2f, item.a);
            Dot(30, 56, 2.6f, Color.Lerp(item.b, Color.white, 0.4f));
            // icon
            float cx = 30, cy = 88;
            // An unmatched id draws only the ring, chain and beads.
            switch (item.id)
            {
                case "star":
                    var sp = new System.Collections.Generic.List<float>();
                    // Ten points 36° apart, starting straight up at -90°, alternating between
                    // radius 25 at the tips and 11 in the notches.
                    for (int i = 0; i < 10; i++) { float a2 = -90f + i * 36; float rd = (i % 2 == 0) ? 25f : 11f;
                        sp.Add(cx + Mathf.Cos(a2 * Mathf.Deg2Rad) * rd); sp.Add(cy + 4 + Mathf.Sin(a2 * Mathf.Deg2Rad) * rd); }
                    Poly(item.a, sp.ToArray());
                    // little face
                    Dot(cx - 5, cy + 2, 1.6f, ink, false); Dot(cx + 5, cy + 2, 1.6f, ink, false);
                    Blob(cx - 9, cy + 8, 3, 1.8f, 0, new Color(1, .55f, .6f, .7f), false);
                    Blob(cx + 9, cy + 8, 3, 1.8f, 0, new Color(1, .55f, .6f, .7f), false);
                    break;
                case "heart":
                    p.BeginPath(); p.MoveTo(P(cx, cy + 22)); p.BezierCurveTo(P(cx - 30, cy + 2), P(cx - 18, cy - 22), P(cx, cy - 8));
                    p.BezierCurveTo(P(cx + 18, cy - 22), P(cx + 30, cy + 2), P(cx, cy + 22)); p.ClosePath();
                    p.fillColor = item.a; p.Fill();
                    p.strokeColor = ink; p.lineWidth = 1.6f * s; p.Stroke();
                    Blob(cx - 9, cy - 6, 4, 2.4f, -30, item.b, false);
                    break;
                case "paw":
                    Blob(cx, cy + 8, 15, 12.5f, 0, item.a);
                    Blob(cx - 15, cy - 6, 5.5f, 6.5f, -20, item.a); Blob(cx - 5.5f, cy - 13, 5.5f, 6.5f, -6, item.a);
                    Blob(cx + 5.5f, cy - 13, 5.5f, 6.5f, 6, item.a); Blob(cx + 15, cy - 6, 5.5f, 6.5f, 20, item.a);
                    Blob(cx, cy + 9, 8, 6, 0, Color.Lerp(item.a, new Color(1, .45f, .6f), .5f), false);
                    break;
                case "planet":
                    // back ring, body, front ring
                    Blob(cx, cy, 27, 8, -18, Color.clear, true, false);
                    Dot(cx, cy, 16, item.a);
                    Blob(cx - 5, cy - 5, 4, 2.5f, -30, Color.Lerp(item.a, Color.white, .5f), false);
                    // Traces angles 0 to π (the lower half, since y points down), tilted by -0.314
                    // rad, which is the same -18° as the back ring. This draws the front part of
                    // the ring over the body.
                    p.BeginPath(); for (int i = 0; i <= 18; i++) { float a2 = i / 18f * Mathf.PI; float x = Mathf.Cos(a2) * 27, y = Mathf.Sin(a2) * 8;
                        float rot = -0.3141593f; var pt = P(cx + x * Mathf.Cos(rot) - y * Mathf.Sin(rot), cy + x * Mathf.Sin(rot) + y * Mathf.Cos(rot)); if (i == 0) p.MoveTo(pt); else p.LineTo(pt); }
                    p.strokeColor = item.b; p.lineWidth = 4 * s; p.Stroke();
                    break;
                case "moon":
                    p.BeginPath();
                    // An outer arc followed by a smaller offset arc traced the other way, which
                    // closes into a crescent.
                    p.Arc(P(cx, cy), 20 * s, Angle.Degrees(-70), Angle.Degrees(200), ArcDirection.Clockwise);
                    p.Arc(P(cx + 9, cy - 6), 16 * s, Angle.Degrees(160), Angle.Degrees(-40), ArcDirection.CounterClockwise);
                    p.ClosePath(); p.fillColor = item.a; p.Fill(); p.strokeColor = ink; p.lineWidth = 1.6f * s; p.Stroke();
                    Dot(cx + 14, cy + 12, 3, item.b);
                    break;
                case "bell":
                    p.BeginPath(); p.MoveTo(P(cx - 20, cy + 14)); p.BezierCurveTo(P(cx - 16, cy + 8), P(cx - 18, cy - 20), P(cx, cy - 20));
                    p.BezierCurveTo(P(cx + 18, cy - 20), P(cx + 16, cy + 8), P(cx + 20, cy + 14)); p.ClosePath();
                    p.fillColor = item.a; p.Fill(); p.strokeColor = ink; p.lineWidth = 1.6f * s; p.Stroke();
                    Dot(cx, cy + 17, 4.5f, Color.Lerp(item.a, Color.black, 0.2f));
                    Poly(item.b, new float[] { cx - 21, cy - 26, cx - 4, cy - 20, cx - 21, cy - 14 });
                    Poly(item.b, new float[] { cx + 21, cy - 26, cx + 4, cy - 20, cx + 21, cy - 14 });
                    break;
                case "bunny":
                    Blob(cx - 8, cy - 18, 5, 15, -8, item.a); Blob(cx + 8, cy - 18, 5, 15, 8, item.a);
                    Blob(cx - 8, cy - 17, 2.2f, 10, -8, item.b, false); Blob(cx + 8, cy - 17, 2.2f, 10, 8, item.b, false);
                    Blob(cx, cy + 6, 18, 15, 0, item.a);
                    Dot(cx - 6, cy + 4, 1.8f, ink, false); Dot(cx + 6, cy + 4, 1.8f, ink, false);
                    Blob(cx - 11, cy + 10, 3, 1.8f, 0, new Color(item.b.r, item.b.g, item.b.b, .8f), false);
                    Blob(cx + 11, cy + 10, 3, 1.8f, 0, new Color(item.b.r, item.b.g, item.b.b, .8f), false);
                    break;
                case "sakura":
                    // Five petals 72° apart, placed 11 units from the center. Each is turned by
                    // a2+90 so its long axis points outward.
                    for (int i = 0; i < 5; i++) { float a2 = -90f + i * 72; Blob(cx + Mathf.Cos(a2 * Mathf.Deg2Rad) * 11, cy + 2 + Mathf.Sin(a2 * Mathf.Deg2Rad) * 11, 8, 11, a2 + 90, item.a); }
                    Dot(cx, cy + 2, 5, item.b);
                    break;
                case "rocket":
                    Poly(item.b, new float[] { cx - 10, cy + 6, cx - 18, cy + 20, cx - 8, cy + 16 });
                    Poly(item.b, new float[] { cx + 10, cy + 6, cx + 18, cy + 20, cx + 8, cy + 16 });
                    Blob(cx, cy, 10, 22, 0, item.a);
                    Dot(cx, cy - 4, 4.5f, new Color(.55f, .8f, 1f));
                    Poly(new Color(1, .75f, .3f), new float[] { cx - 5, cy + 21, cx, cy + 32, cx + 5, cy + 21 });
                    break;
            }

            // Maps design units to pixels. With s = 2, P(30, 6) becomes (r.x+60, r.y+12).
            Vector2 P(float x, float y) { return new Vector2(r.x + x * s, r.y + y * s); }

            void Dot(float x, float y, float rad, Color fill, bool outline = true)
            {
                p.BeginPath(); p.Arc(P(x, y), rad * s, Angle.Degrees(0), Angle.Degrees(360)); p.ClosePath();
                p.fillColor = fill; p.Fill();
                if (outline) { p.strokeColor = ink; p.lineWidth = 1.6f * s; p.Stroke(); }
            }

            // Approximates an ellipse with 36 segments rotated by rot degrees about (bx, by). With
            // fillIt false, only the outline is stroked.
            void Blob(float bx, float by, float rx, float ry, float rot, Color fill, bool outline = true, bool fillIt = true)
            {
                p.BeginPath();
                float cs = Mathf.Cos(rot * Mathf.Deg2Rad), sn = Mathf.Sin(rot * Mathf.Deg2Rad);
                for (int i = 0; i <= 36; i++)
                {
                    float t = i / 36f * Mathf.PI * 2;
                    float x = Mathf.Cos(t) * rx, y = Mathf.Sin(t) * ry;
                    var pt = P(bx + x * cs - y * sn, by + x * sn + y * cs);
                    if (i == 0) p.MoveTo(pt); else p.LineTo(pt);
                }
                p.ClosePath();
                if (fillIt) { p.fillColor = fill; p.Fill(); }
                if (outline) { p.strokeColor = ink; p.lineWidth = 1.6f * s; p.Stroke(); }
            }

            // xy holds flat x,y pairs: the first pair starts the path and each later pair adds a
            // corner. Every shape is filled and then outlined in ink.
            void Poly(Color fill, float[] xy)
            {
                p.BeginPath(); p.MoveTo(P(xy[0], xy[1]));
                for (int i = 2; i < xy.Length; i += 2) p.LineTo(P(xy[i], xy[i + 1]));
                p.ClosePath();
                p.fillColor = fill; p.Fill();
                p.strokeColor = ink; p.lineWidth = 1.6f * s; p.Stroke();
            }
        }
    }
}
