/*
 * Draws a fixed night-sky picture into the element's content rect each time UI Toolkit regenerates
 * its visuals. The picture is six stacked filled discs fading from deep blue to pale lilac, a
 * light arc stroked above them, and four small star dots. Every position and size is taken from
 * the rect's width and height, so the art scales with whatever size the stylesheet gives the
 * element.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    /// <summary>Moon and stars vector cover art.</summary>
    public sealed class CoverArt : VisualElement
    {
        public CoverArt()
        {
            AddToClassList("cover");
            generateVisualContent += Draw;
            // Ignoring picks lets pointer events fall through to whatever lies beneath the art.
            pickingMode = PickingMode.Ignore;
        }

        private void Draw(MeshGenerationContext mgc)
        {
            Rect r = contentRect;
            // Before the first layout pass the rect can be empty, and drawing is skipped.
            if (r.width <= 0) return;
            Painter2D p = mgc.painter2D;
            Vector2 c = new Vector2(r.x + r.width * 0.42f, r.y + r.height * 0.62f);
            float rad = r.width * 0.5f;

            // concentric rings
            for (int i = 0; i < 6; i++)
            {
                // t steps 0, 0.2, … 1, so each later disc is lighter and smaller (radius 100% down
                // to 45% of rad) and is shifted up-left by up to 8% of rad. Each disc is painted
                // over the previous one.
                float t = i / 5f;
                p.fillColor = Color.Lerp(new Color(0.25f, 0.32f, 0.62f), new Color(0.86f, 0.78f, 0.92f), t);
                p.BeginPath();
                p.Arc(c + new Vector2(-rad * 0.08f, -rad * 0.08f) * t, rad * (1f - t * 0.55f),
                    Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                p.Fill();
            }
            // crescent moon
            p.strokeColor = new Color(1f, 0.95f, 0.9f, 0.8f);
            p.lineWidth = 1.5f;
            p.BeginPath();
            p.Arc(c, rad * 1.25f, Angle.Degrees(190), Angle.Degrees(350), ArcDirection.Clockwise);
            p.Stroke();
            // stars
            p.fillColor = new Color(1f, 1f, 1f, 0.85f);
            // Star positions are fractions of the content rect's width and height, not pixels.
            Vector2[] stars = { new Vector2(0.78f, 0.18f), new Vector2(0.62f, 0.08f), new Vector2(0.9f, 0.40f), new Vector2(0.15f, 0.15f) };
            foreach (Vector2 s in stars)
            {
                p.BeginPath();
                p.Arc(new Vector2(r.x + r.width * s.x, r.y + r.height * s.y), 1.1f,
                    Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                p.Fill();
            }
        }
    }
}
