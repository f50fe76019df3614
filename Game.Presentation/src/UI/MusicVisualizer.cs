using Game.Core;
using Game.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    /// Four visualizer modes. With spectrum data the bands follow the actual
    /// music; otherwise, while playing, they animate over a synthesized
    /// metronome pulse.
    public sealed class MusicVisualizer
    {
        public const int ModeCount = 4;
        const int Bands = 32, Ring = 48, Dots = 24;
        readonly MusicPlayer music;
        readonly VisualElement row, ringLayer, glow;
        readonly VisualElement[] bars = new VisualElement[Bands];
        readonly VisualElement[] ring = new VisualElement[Ring];
        readonly VisualElement[] dots = new VisualElement[Dots];
        readonly float[] spec = new float[512], level = new float[Bands], bandGain = new float[Bands];
        float gain = 0.02f; // AGC so quiet tracks still fill the display
        /// <summary>
        /// Starts at -1 so the constructor's SetMode(0) is not skipped by the equality check.
        /// </summary>
        int mode = -1;
        Color ink = new Color(0.13f, 0.11f, 0.13f), accent = new Color(0.95f, 0.48f, 0.65f);
        float bass, beatPhase;

        public float Bass => bass;       // smoothed low-band energy; drives the stage
        public int Mode => mode;

        public MusicVisualizer(MusicPlayer m, VisualElement rowParent, VisualElement stage)
        {
            music = m;
            row = new VisualElement();
            row.AddToClassList("pm-viz");
            row.pickingMode = PickingMode.Ignore;
            rowParent.Add(row);
            for (int i = 0; i < Bands; i++)
            {
                var b = new VisualElement();
                b.AddToClassList("pm-viz-bar");
                b.pickingMode = PickingMode.Ignore;
                row.Add(b);
                bars[i] = b;
            }
            for (int i = 0; i < Dots; i++)
            {
                var d = new VisualElement();
                d.AddToClassList("pm-viz-dot");
                d.pickingMode = PickingMode.Ignore;
                row.Add(d);
                dots[i] = d;
            }

            // Ring mode: radial rays drawn in their own layer over the stage,
            // with a soft radial glow texture behind them.
            ringLayer = new VisualElement();
            ringLayer.pickingMode = PickingMode.Ignore;
            ringLayer.style.position = Position.Absolute;
            // Stretches the layer over the whole stage so ray and glow positions can use the
            // stage's coordinates.
            ringLayer.style.left = ringLayer.style.top = ringLayer.style.right = ringLayer.style.bottom = 0;
            // Inserted as the stage's first child, so it draws behind the stage's other children.
            stage.Insert(0, ringLayer);
            glow = new VisualElement();
            glow.AddToClassList("pm-viz-glow");
            glow.pickingMode = PickingMode.Ignore;
            glow.style.position = Position.Absolute;
            ringLayer.Add(glow); // behind the rays
            // The texture is static and shared by all instances. Unity's null check also rebuilds
            // it if the texture was destroyed.
            if (!glowTex) glowTex = GlowTexture();
            glow.style.backgroundImage = new StyleBackground(glowTex);
            for (int i = 0; i < Ring; i++)
            {
                var d = new VisualElement();
                d.AddToClassList("pm-viz-ray");
                d.pickingMode = PickingMode.Ignore;
                d.style.position = Position.Absolute;
                ringLayer.Add(d);
                ring[i] = d;
            }
            SetMode(0);
        }

        /// Flip modes. Only the active mode's elements show.
        public void SetMode(int m)
        {
            // Wraps any integer into 0..3, negatives included: -1 gives 3 and 5 gives 1.
            m = (m % ModeCount + ModeCount) % ModeCount;
            if (m == mode) return;
            mode = m;
            row.style.display = mode == 0 || mode == 2 ? DisplayStyle.Flex : DisplayStyle.None;
            foreach (var b in bars) b.style.display = mode == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            foreach (var d in dots) d.style.display = mode == 2 ? DisplayStyle.Flex : DisplayStyle.None;
            foreach (var d in ring) d.style.display = mode == 1 ? DisplayStyle.Flex : DisplayStyle.None;
            // The glow shows in modes 0–2 and is hidden in mode 3, which matches the guard on the
            // glow update in Tick.
            glow.style.display = mode == 3 ? DisplayStyle.None : DisplayStyle.Flex;
        }

        /// The bars and dots take the theme's ink, the rays its accent, so the
        /// visualizer follows the theme colours.
        public void SetColors(Color inkColor, Color accentColor)
        {
            ink = inkColor; accent = accentColor;
            var body = new Color(ink.r, ink.g, ink.b, 0.85f);
            var lit = Color.Lerp(accent, Color.white, 0.15f);
            lit.a = 0.9f;
            foreach (var b in bars) b.style.backgroundColor = body;
            foreach (var d in dots) d.style.backgroundColor = body;
            foreach (var d in ring) d.style.backgroundColor = lit;
        }

        /// center/size: the avatar hub's global position + the head diameter;
        /// the rays start a little outside the head. Call once per frame with
        /// the player open.
        public void Tick(Vector2 center, float size)
        {
            // dt is capped at 0.1 s so a frame hitch cannot drop every bar at once. Unscaled time
            // keeps the animation running when timeScale is 0.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f), t = Time.unscaledTime;
            bool live = music.Playing && music.HasTracks;
            // Spectrum is only asked for while playing. When it returns false, the bands use the
            // synthetic pulse instead.
            bool fft = live && music.Spectrum(spec);
            // Synthetic groove at a fixed tempo.
            float pulseBpm = 84f;
            float peak = 0;
            for (int i = 0; i < Bands; i++)
            {
                float t01;
                if (fft)
                {
                    // log-spaced bins up to 360, tilted up toward the highs so
                    // they don't flatline against the spectral slope
                    int a = Mathf.FloorToInt(Mathf.Pow(360f, (float)i / Bands));
                    // Every band gets at least one bin, so the divide by (b - a) is never by zero.
                    int b = Mathf.Max(a + 1, Mathf.FloorToInt(Mathf.Pow(360f, (float)(i + 1) / Bands)));
                    float v = 0; for (int k = a; k < b && k < spec.Length; k++) v += spec[k];
                    // The tilt weights band 31 by 1 + 31 × 0.18 ≈ 6.6 against 1 for band 0.
                    t01 = v / (b - a) * (1f + i * 0.18f);
                    peak = Mathf.Max(peak, t01);
                    // per-band AGC ceiling: every band finds its own range,
                    // with a floor tied to the global gain so silence stays flat
                    bandGain[i] = Mathf.Max(t01, bandGain[i] - dt * bandGain[i] * 0.2f);
                    // The floor keeps noise in a silent band from being stretched to full height.
                    // The 1e-5 term rules out a zero divisor, and the 1.4 power pushes low values
                    // down.
                    t01 = Mathf.Pow(Mathf.Clamp01(t01 / Mathf.Max(bandGain[i], gain * 0.15f + 1e-5f)), 1.4f);
                }
                else if (live)
                {
                    // synthetic metronome: the beat, a downward trend across
                    // the bands, a breathing baseline and a shimmer
                    float beat = Mathf.Pow(0.5f + 0.5f * Mathf.Cos(beatPhase * Mathf.PI * 2f), 6f);
                    float trend = Mathf.Lerp(1f, 0.35f, (float)i / Bands);
                    t01 = Mathf.Clamp01(0.18f + 0.55f * beat * trend + 0.22f * Mathf.PerlinNoise(i * 0.37f, t * 2.3f));
                }
                else t01 = 0;
                // Fast exponential attack (rate 30/s) and linear release of 1.6 per second, so a
                // full bar falls in about 0.6 s.
                level[i] = t01 > level[i]
                    ? Mathf.Lerp(level[i], t01, 1f - Mathf.Exp(-dt * 30f))
                    : Mathf.Max(t01, level[i] - dt * 1.6f);
            }
            // Gain closes 30% of the gap to a higher peak each frame and otherwise decays 25% per
            // second, never going below 0.004.
            if (fft) gain = Mathf.Max(0.004f, peak > gain ? Mathf.Lerp(gain, peak, 0.3f) : gain - dt * gain * 0.25f);
            // 84 BPM is 1.4 beats per second. The phase stays in [0,1) and freezes while not
            // playing.
            if (live) beatPhase = (beatPhase + dt * pulseBpm / 60f) % 1f;

            // Bass is the mean of the four lowest bands.
            float b1 = (level[0] + level[1] + level[2] + level[3]) * 0.25f;
            bass = b1 > bass
                ? Mathf.Lerp(bass, b1, 1f - Mathf.Exp(-dt * 25f))
                : Mathf.Max(0f, bass - dt * 2.2f);

            if (mode == 0)
            {
                // mirror: bass at the centre, treble out to each side
                for (int i = 0; i < Bands; i++)
                {
                    // Bar 16 reads band 0. Bar 0 would read band 32 and is clamped to 31, and bar
                    // 31 reads band 30. Only even bands are shown.
                    int band = Mathf.Abs(i - Bands / 2) * 2; band = Mathf.Min(band, Bands - 1);
                    // Height runs from 8% when silent to 100% at full level.
                    bars[i].style.height = new Length(8 + level[band] * 92, LengthUnit.Percent);
                }
            }
            else if (mode == 2)
            {
                // tallest dot leads; the rest ripple behind it
                for (int i = 0; i < Dots; i++)
                {
                    // Integer scaling maps dots 0..23 onto bands 0..30.
                    float v = level[Mathf.Min(Bands - 1, i * Bands / Dots)];
                    float w = Mathf.Sin(t * 5f - i * 0.55f) * (0.25f + v);
                    dots[i].style.translate = new StyleTranslate(new Translate(0, new Length(-w * 190, LengthUnit.Percent)));
                    float s = 0.8f + v * 0.7f;
                    dots[i].style.scale = new StyleScale(new Scale(new Vector3(s, s, 1)));
                }
            }
            else if (mode == 1 && size > 1f)
            {
                // Thin rounded rays whose foot sits a fixed distance from the
                // centre and which grow outward with their band's level.
                float outer = size * 0.62f;
                float beamW = Mathf.Max(2f, size * 0.018f);
                for (int i = 0; i < Ring; i++)
                {
                    // With Ring = 48 and Dots = 24, ray 24 (180°, straight below) reads band 0 and
                    // ray 0 (straight up) reads band 31, mirrored left and right.
                    float v = level[Mathf.Min(Bands - 1, Mathf.Abs(i - Dots) * Bands / Dots)];
                    float len = size * (0.03f + v * 0.16f);
                    float deg = i * 360f / Ring;

                    var d = ring[i];
                    d.style.width = beamW;
                    d.style.height = len;

                    // Place the ray straight above the centre and rotate it
                    // about the centre into its own angle.
                    d.style.left = center.x - beamW / 2f;
                    d.style.top = center.y - outer - len;
                    // The pivot sits outer + len pixels below the ray's top, which is exactly the
                    // centre, so rotating swings the ray around the hub.
                    d.style.transformOrigin = new TransformOrigin(new Length(50, LengthUnit.Percent), new Length(outer + len, LengthUnit.Pixel));
                    d.style.rotate = new Rotate(deg);
                    d.style.borderTopLeftRadius = d.style.borderTopRightRadius =
                    d.style.borderBottomLeftRadius = d.style.borderBottomRightRadius = beamW / 2f;
                }
            }

            // The round aura behind the head and the rays, sized from the head
            // and swelling and brightening with `bass`.
            if (mode != 3 && size > 1f)
            {
                // Diameter is 1.55× the head, growing to 1.9× at full bass. Alpha runs from 0.35
                // to 1.
                float gs = size * 1.55f + bass * size * 0.35f;
                glow.style.left = center.x - gs / 2f;
                glow.style.top = center.y - gs / 2f;
                glow.style.width = gs;
                glow.style.height = gs;
                var tint = Color.Lerp(accent, Color.white, 0.25f);
                tint.a = 0.35f + bass * 0.65f;
                glow.style.unityBackgroundImageTintColor = tint;
            }
        }

        /// <summary>
        /// Built once and shared by every visualizer.
        /// </summary>
        static Texture2D glowTex;
        /// Soft white disc (smoothstep falloff over the whole tex). Tinting
        /// it with the accent keeps the glow theme-coloured.
        static Texture2D GlowTexture()
        {
            const int n = 128;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                name = "MusicGlow"
            };
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Pixel centres are mapped into -1..1. The disc reaches zero alpha at the edge
                    // midpoints, and the corners stay transparent.
                    float dx = (x + 0.5f) / n * 2 - 1, dy = (y + 0.5f) / n * 2 - 1;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1 - d); a = a * a * (3 - 2 * a);
                    px[y * n + x] = new Color(1, 1, 1, a);
                }
            t.SetPixels32(px); t.Apply();
            return t;
        }
    }
}
