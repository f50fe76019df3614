/*
 * Wraps one album image in one of four decorative cover styles built from UI Toolkit elements. The
 * constructor builds a fixed element tree once. A tilt group holds the back plate, disc, frame,
 * bolts, tapes, caption and a clipping box with four stacked image layers. Stickers and the switch
 * button sit directly on Root. SetTrack chooses the style and colours, SetImage feeds the same
 * picture to all four image layers, and Layout repositions everything for the current style and
 * size, doing nothing until both a resolved width and a style exist. Tick reads frame time to
 * animate the result, and a static starfield texture is shared by all instances.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    // 专辑封面的展示：同一张图，换一种披套就换一种气质——复古错位底板、录音带卡片、黑胶、像素圆框。
    // 所有装饰都是纯色块或一次性生成的小纹理，每次换曲整组重摆一遍。
    public sealed class MusicCoverView
    {
        /// <summary>
        /// SetTrack folds any style index into 0..StyleCount-1, and Layout treats index 3 as its
        /// default branch.
        /// </summary>
        public const int StyleCount = 4;    // 0 复古 / 1 录音带卡片 / 2 黑胶 / 3 像素圆框
        public readonly VisualElement Root;
        public readonly UiIcon SwitchIcon;

        /// <summary>
        /// Rotation and bass scaling are applied here, so everything added under it moves together,
        /// while stickers and the switch button on Root stay untilted.
        /// </summary>
        private readonly VisualElement tilt;
        private readonly VisualElement back;
        private readonly VisualElement disc;
        /// <summary>
        /// Shares the disc with the three groove circles, so Layout skips it by reference when
        /// sizing the grooves.
        /// </summary>
        private readonly VisualElement discLabel;
        private readonly VisualElement frameEl;
        /// <summary>
        /// Its rectangle crops the four image layers, which may be larger than it.
        /// </summary>
        private readonly VisualElement clip;
        private readonly VisualElement shadow;
        private readonly VisualElement ghostA, ghostB;
        private readonly VisualElement art;
        private readonly VisualElement tapeA, tapeB;
        private readonly VisualElement[] bolts = new VisualElement[8];
        private readonly VisualElement sw;

        private readonly VisualElement[] stickers = new VisualElement[3];
        private readonly UiIcon[] stickerIcons = new UiIcon[3];
        private readonly Label caption;
        private float discAngle;
        /// <summary>
        /// -1 means no track chosen yet; Layout and Tick return early until SetTrack sets 0..3.
        /// </summary>
        private int style = -1;
        private Color accent = new Color(0.95f, 0.48f, 0.65f);
        /// <summary>
        /// Set by Layout: the resolved size, frame side F and frame top-left (fx, fy). FrameCenter,
        /// FrameSize and Tick read them later, and they stay zero before the first successful
        /// layout.
        /// </summary>
        private float W, H, F, fx, fy;

        public MusicCoverView(VisualElement parent, Action onSwitch, Texture2D dots)
        {
            Root = Box(parent, "pm-stage");
            // Relative positioning makes Root the reference box for all the absolutely positioned
            // children.
            Root.style.position = Position.Relative;
            tilt = Abs(Root, "pm-cv-tilt");
            back = Abs(tilt, "pm-cv-back");
            disc = Abs(tilt, "pm-cv-disc");
            // The three groove circles are found later by iterating disc.Children(), not by these
            // names.
            for (int i = 0; i < 3; i++) Abs(disc, "pm-cv-groove").name = "g" + i;
            discLabel = Abs(disc, "pm-cv-label");
            frameEl = Abs(tilt, "pm-cv-frame");
            for (int i = 0; i < bolts.Length; i++) bolts[i] = Abs(tilt, "pm-cv-bolt");
            clip = Abs(tilt, "pm-cv-clip");
            // Sibling order sets draw order: shadow is painted first and art last, so the sharp
            // image covers the tinted copies.
            shadow = Abs(clip, "pm-cv-img");
            shadow.style.unityBackgroundImageTintColor = new StyleColor(new Color(0.25f, 0.05f, 0.15f, 0.30f));
            ghostA = Abs(clip, "pm-cv-img"); ghostA.style.unityBackgroundImageTintColor = new StyleColor(new Color(0.25f, 0.95f, 1f, 0.55f));
            ghostB = Abs(clip, "pm-cv-img"); ghostB.style.unityBackgroundImageTintColor = new StyleColor(new Color(1f, 0.35f, 0.7f, 0.55f));
            art = Abs(clip, "pm-cv-img");
            tapeA = Abs(tilt, "pm-cv-tape"); tapeB = Abs(tilt, "pm-cv-tape");
            caption = new Label(); caption.AddToClassList("pm-cv-caption");
            caption.pickingMode = PickingMode.Ignore;
            tilt.Add(caption); caption.style.position = Position.Absolute;
            for (int i = 0; i < stickers.Length; i++)
            {
                stickers[i] = Abs(Root, "pm-cv-sticker");
                stickerIcons[i] = new UiIcon(UiIcon.Kind.Sparkle, 2.4f) { Tint = Ink };
                stickers[i].Add(stickerIcons[i]);
            }
            sw = Ui.Button(Root, onSwitch, "pm-cover-switch");
            SwitchIcon = new UiIcon(UiIcon.Kind.Image, 2.4f) { Tint = Ink };
            sw.Add(SwitchIcon);
            // Unity's implicit bool check regenerates the shared texture if it is null or has been
            // destroyed.
            if (!stars) stars = Starfield();
            // Layout reruns whenever Root's size changes; calls before the size resolves return
            // early.
            Root.RegisterCallback<GeometryChangedEvent>(_ => Layout());
            // The dot texture is kept in userData; styles 0 to 2 draw a dot pattern only when it
            // is a Texture2D here.
            if (dots) back.userData = dots;     // 记给 Layout 用
        }

        static VisualElement Box(VisualElement p, string cls)
        {
            // Ignoring pointer picking keeps the decorations from swallowing clicks meant for the
            // switch button.
            var e = new VisualElement(); e.AddToClassList(cls); e.pickingMode = PickingMode.Ignore;
            p.Add(e); return e;
        }
        static VisualElement Abs(VisualElement p, string cls)
        {
            var e = Box(p, cls); e.style.position = Position.Absolute; return e;
        }
        static void Rect(VisualElement e, float x, float y, float w, float h)
        {
            e.style.left = x; e.style.top = y; e.style.width = w; e.style.height = h;
        }
        static void Show(VisualElement e, bool on)
            => e.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        static void Radius(VisualElement e, float tl, float tr, float br, float bl)
        {
            e.style.borderTopLeftRadius = tl; e.style.borderTopRightRadius = tr;
            e.style.borderBottomRightRadius = br; e.style.borderBottomLeftRadius = bl;
        }
        static void Border(VisualElement e, float w, Color c)
        {
            // Chained assignment gives all four sides the same width, and the next line does the
            // same for colour.
            e.style.borderLeftWidth = e.style.borderRightWidth = e.style.borderTopWidth = e.style.borderBottomWidth = w;
            e.style.borderLeftColor = e.style.borderRightColor = e.style.borderTopColor = e.style.borderBottomColor = c;
        }

        // ---------------- 换一首：换披套、换文案、换贴纸图标 ----------------
        public void SetTrack(int styleIndex, Color color, string captionText, UiIcon.Kind stickerKind)
        {
            // The accent colour is only used by the next Layout, so it must be set before the
            // Layout call at the end.
            accent = color;
            caption.text = captionText ?? "";
            stickerIcons[0].Icon = stickerKind;
            stickerIcons[1].Icon = UiIcon.Kind.Sparkle;
            stickerIcons[2].Icon = UiIcon.Kind.Heart;
            // Abs then modulo keeps negatives valid, e.g. -5 → 5 % 4 = 1, the cassette style.
            style = Mathf.Abs(styleIndex) % StyleCount;
            // The geometry callback only fires on size changes, so a style change needs this
            // explicit relayout.
            Layout();
        }

        public void SetImage(Texture tex)
        {
            StyleBackground bg;
            // A RenderTexture must be wrapped through Background; a null or any other texture type
            // clears the image.
            if (tex is RenderTexture r) bg = new StyleBackground(Background.FromRenderTexture(r));
            else if (tex is Texture2D t) bg = new StyleBackground(t);
            else bg = new StyleBackground(StyleKeyword.None);
            art.style.backgroundImage = bg;
            // 残影用的几层是图片的拷贝，图换了它们也要换，否则残影还是上一张的图。
            shadow.style.backgroundImage = bg;
            ghostA.style.backgroundImage = bg;
            ghostB.style.backgroundImage = bg;
        }

        /// <summary>
        /// Resets every element shared between styles to a neutral state, so nothing from the
        /// previous style remains. Each style branch then places the frame (F, fx, fy) and its
        /// decorations, and the shared tail sizes the clip box and image layers from F, band and
        /// zoom.
        /// </summary>
        void Layout()
        {
            W = Root.resolvedStyle.width; H = Root.resolvedStyle.height;
            // A width under 10px is treated as not yet measured.
            if (float.IsNaN(W) || W < 10 || style < 0) return;   // 还没量出尺寸，或还没选曲
            // 所有尺寸按 290px 的设计画布排，再按实际宽度缩放。
            float K = W / 290f;
            // Mixes the accent 55% toward white for dot and colour-block tints.
            Color tint = Color.Lerp(accent, Color.white, 0.55f);
            Show(disc, false); Show(tapeA, false); Show(tapeB, false); Show(caption, false);
            foreach (var b in bolts) Show(b, false);
            Show(ghostA, style == 0); Show(ghostB, style == 0);      // 残影只有复古披套有
            back.style.backgroundImage = new StyleBackground(StyleKeyword.None);
            back.style.unityBackgroundImageTintColor = Color.white;
            frameEl.style.unityBackgroundImageTintColor = Color.white;
            frameEl.style.backgroundImage = new StyleBackground(StyleKeyword.None);
            frameEl.style.backgroundColor = Color.clear;
            back.style.backgroundColor = Color.clear; Border(back, 0, Ink);
            Border(frameEl, 0, Ink);
            Radius(back, 0, 0, 0, 0); Radius(frameEl, 0, 0, 0, 0); Radius(clip, 0, 0, 0, 0);
            // The image is made this fraction wider than the clip box, limited by the clip's
            // height; only style 3 changes it.
            float zoom = 0.2f;
            float band;
            switch (style)
            {
                case 0:     // 复古：右下错位的主色底板（可带圆点）+ 左上半透白框
                    // With W = 290 and H = 300: F = 237.8, fx = 52.2*0.42 ≈ 21.9, fy = 300 - 237.8
                    // - 16 ≈ 46.2.
                    F = W * 0.82f; fx = (W - F) * 0.42f; fy = H - F - 16 * K;
                    // 右下错位一块主色底板
                    Rect(back, fx + 12 * K, fy + 12 * K, F, F);
                    back.style.backgroundColor = accent; Border(back, 3 * K, Ink);
                    if (back.userData is Texture2D dots) { back.style.backgroundImage = new StyleBackground(dots); back.style.unityBackgroundImageTintColor = tint; }
                    // 左上一块白色同心矩形，里面夹着图片
                    Rect(frameEl, fx, fy, F, F);
                    Border(frameEl, 4 * K, Ink);
                    frameEl.style.backgroundColor = new Color(1f, 1f, 1f, 0.25f);
                    band = 4 * K;             // 图片区内缩
                    tilt.style.rotate = new StyleRotate(new Rotate(0f));
                    Sticker(0, fx - 14 * K, fy + F * 0.18f, 40 * K);
                    Sticker(1, fx + F - 8 * K, fy - 6 * K, 30 * K);
                    // A size of 0 hides this sticker for the style.
                    Sticker(2, -100, 0, 0);
                    break;
                case 1:     // 录音带：奶油白卡片 + 色块 + 两条胶带 + 歌名
                    // The extra 0.26F subtracted from fy leaves room below the frame for the
                    // card's caption strip.
                    F = W * 0.72f; fx = (W - F) * 0.5f; fy = H - F - F * 0.26f - 6 * K;
                    float pad = F * 0.06f;
                    // 卡片：四周外扩，下方多留一截放歌名，四角收成小圆角
                    Rect(back, fx - pad, fy - pad, F + pad * 2, F + pad + F * 0.24f);
                    back.style.backgroundColor = new Color(1f, 0.995f, 0.98f); Border(back, 2 * K, new Color(0, 0, 0, 0.12f));
                    Radius(back, 4 * K, 4 * K, 4 * K, 4 * K);
                    Rect(frameEl, fx, fy, F, F);
                    frameEl.style.backgroundColor = tint;                 // 色块
                    if (back.userData is Texture2D dots2) { frameEl.style.backgroundImage = new StyleBackground(dots2); frameEl.style.unityBackgroundImageTintColor = Color.Lerp(tint, Color.white, 0.3f); }   // 借小圆点
                    band = 0;                                              // 图片不内缩
                    // Tick rewrites this rotation each call with the same -4° base plus a small
                    // sway.
                    tilt.style.rotate = new StyleRotate(new Rotate(-4f));     // 整体微斜
                    Show(tapeA, true); Show(tapeB, true);
                    Rect(tapeA, fx - pad - 10 * K, fy - pad - 4 * K, 70 * K, 20 * K);
                    tapeA.style.rotate = new StyleRotate(new Rotate(-35f));
                    Rect(tapeB, fx + F + pad - 60 * K, fy - pad - 4 * K, 70 * K, 20 * K);
                    tapeB.style.rotate = new StyleRotate(new Rotate(35f));
                    // 歌名：卡片下方留白里的那条
                    Show(caption, true);
                    Rect(caption, fx, fy + F + F * 0.03f, F, F * 0.18f); caption.style.fontSize = 17 * K;
                    Sticker(0, fx + F + pad - 16 * K, fy + F * 0.55f, 38 * K);
                    Sticker(1, -100, 0, 0);
                    Sticker(2, fx - pad - 18 * K, fy + F * 0.78f, 30 * K);
                    break;
                case 2:     // 黑胶：主色方块 + 右侧露出的黑胶唱片 + 白描边框
                    F = W * 0.74f; fx = W * 0.03f; fy = H - F - 14 * K;
                    float discSize = F * 0.94f;
                    Show(disc, true);
                    // The disc is centred vertically on the frame and sticks out past its right
                    // edge by 0.38 of the disc's width.
                    Rect(disc, fx + F - discSize * 0.62f, fy + (F - discSize) * 0.5f, discSize, discSize);
                    Radius(disc, discSize / 2, discSize / 2, discSize / 2, discSize / 2);
                    disc.style.backgroundColor = new Color(0.08f, 0.07f, 0.09f); Border(disc, 2 * K, Ink);
                    // 三条同心槽，逐圈缩小
                    int gi = 0;
                    foreach (var g in disc.Children())
                    {
                        if (ReferenceEquals(g, discLabel)) continue;
                        // The groove scales come out as 0.86, 0.72 and 0.58 of the disc size.
                        float sc = 0.86f - gi * 0.14f; float sz = discSize * sc; gi++;
                        // The -2*K shift matches the disc's 2*K border, since absolute children
                        // are placed inside the border.
                        Rect(g, (discSize - sz) * 0.5f - 2 * K, (discSize - sz) * 0.5f - 2 * K, sz, sz);
                        Radius(g, sz / 2, sz / 2, sz / 2, sz / 2);
                        Border(g, 1 * K, new Color(1, 1, 1, 0.12f));
                    }
                    float lw = discSize * 0.34f;
                    Rect(discLabel, (discSize - lw) * 0.5f - 2 * K, (discSize - lw) * 0.5f - 2 * K, lw, lw);
                    Radius(discLabel, lw / 2, lw / 2, lw / 2, lw / 2);
                    discLabel.style.backgroundColor = accent; Border(discLabel, 5 * K, Color.Lerp(accent, Color.white, 0.4f));
                    Rect(back, fx, fy, F, F);
                    back.style.backgroundColor = accent; Border(back, 3 * K, Ink);
                    var dots3 = back.userData as Texture2D;
                    if (dots3)
                    {
                        back.style.backgroundImage = new StyleBackground(dots3);
                        back.style.unityBackgroundImageTintColor = Color.Lerp(accent, Color.white, 0.25f);
                    }
                    // The thin white outline is inset 10*K on every side of the colour square.
                    Rect(frameEl, fx + 10 * K, fy + 10 * K, F - 20 * K, F - 20 * K);
                    Border(frameEl, 2 * K, new Color(1, 1, 1, 0.7f));
                    band = 3 * K;
                    tilt.style.rotate = new StyleRotate(new Rotate(0f));
                    Sticker(0, fx - 10 * K, fy + F - 34 * K, 40 * K);      // 左下角
                    Sticker(1, fx + F * 0.88f, fy - 12 * K, 30 * K);       // 右上角
                    Sticker(2, -100, 0, 0);
                    break;
                default:    // 像素圆框：圆形底板 + 星空圆框 + 一圈铆钉
                    F = W * 0.76f; fx = (W - F) * 0.5f; fy = H - F - 14 * K;
                    float bpad = F * 0.075f;
                    // The round plate extends bpad beyond the frame on every side; a radius of
                    // half its side makes it a circle.
                    Rect(back, fx - bpad, fy - bpad, F + bpad * 2, F + bpad * 2);
                    float br2 = (F + bpad * 2) / 2; Radius(back, br2, br2, br2, br2);
                    back.style.backgroundColor = new Color(0.62f, 0.66f, 0.74f);
                    Border(back, 3 * K, Ink);
                    Rect(frameEl, fx, fy, F, F);
                    Radius(frameEl, F / 2, F / 2, F / 2, F / 2);   // 圆形裁切
                    Border(frameEl, 3 * K, Ink);
                    frameEl.style.backgroundImage = new StyleBackground(stars);      // 星空铺底
                    frameEl.style.unityBackgroundImageTintColor = Color.Lerp(Color.white, accent, 0.25f);
                    // 铆钉均匀排在底板圆环的中线上
                    for (int i = 0; i < bolts.Length; i++)
                    {
                        Show(bolts[i], true);
                        // The half-step offset puts the 8 bolts at 22.5°, 67.5° and so on, off the
                        // four axis points. The radius lies midway between the frame edge (F/2)
                        // and the plate edge (F/2 + bpad).
                        float ang = (i + 0.5f) / bolts.Length * Mathf.PI * 2;
                        float rad = F / 2 + bpad / 2;
                        float sz = bpad * 0.42f;
                        Rect(bolts[i], fx + F / 2 + Mathf.Cos(ang) * rad - sz / 2, fy + F / 2 + Mathf.Sin(ang) * rad - sz / 2, sz, sz);
                        Radius(bolts[i], sz / 2, sz / 2, sz / 2, sz / 2);
                    }
                    band = 3 * K;
                    zoom = 0.24f;
                    tilt.style.rotate = new StyleRotate(new Rotate(0f));
                    Sticker(0, fx + F * 0.86f, fy - bpad * 0.6f, 40 * K);
                    Sticker(1, fx - bpad - 6 * K, fy + F * 0.7f, 30 * K);
                    Sticker(2, -100, 0, 0);
                    break;
            }
            // 图片区域的裁边器：顶到容器上沿，底边落在相框底部内缩 band 处。
            float cb = F - band * 2, cht = fy + F - band;
            Rect(clip, fx + band, 0, cb, cht);
            // Rounding only the bottom corners by half the width gives a semicircular bottom that
            // follows the round frame.
            if (style == 3) Radius(clip, 0, 0, cb / 2, cb / 2);   // 底边裁成半圆
            // Continuing the example: cb ≈ 229.8 with zoom 0.2 gives 275.8; cht ≈ 280, so artW ≈
            // 275.8, ax ≈ -23 (centred) and ay ≈ 4.2 (bottom-aligned).
            float artW = Mathf.Min(cb * (1 + zoom), cht);
            float ax = (cb - artW) * 0.5f, ay = cht - artW;
            foreach (var img in new[] { shadow, ghostA, ghostB, art }) Rect(img, ax, ay, artW, artW);
            // The circular switch button sits on the frame's bottom-right corner and overhangs it
            // by 14*K.
            Rect(sw, fx + F - 24 * K, fy + F - 24 * K, 38 * K, 38 * K);
            Radius(sw, 19 * K, 19 * K, 19 * K, 19 * K);
        }

        // 索引 0~2；size <= 0 表示这一枚不显示
        void Sticker(int i, float x, float y, float size)
        {
            var e = stickers[i];
            Show(e, size > 0);
            if (size <= 0) return;
            Rect(e, x, y, size, size); Radius(e, size / 2, size / 2, size / 2, size / 2);
            // 第一枚贴纸的底色随主色，其余为白
            e.style.backgroundColor = i == 0 ? Color.Lerp(accent, Color.white, 0.6f) : Color.white;
        }

        /// <summary>
        /// Given in Root coordinates from the last layout, so it is (0, 0) before a track has been
        /// laid out.
        /// </summary>
        public Vector2 FrameCenter => new Vector2(fx + F / 2, fy + F / 2);
        public float FrameSize => F;
        /// <summary>
        /// bass scales the cover pulse and sticker wobble; for example, bass = 1 enlarges the tilt
        /// group by 3.5%.
        /// </summary>
        public void Tick(bool playing, float bass = 0)
        {
            if (style < 0) return;
            // When W has not been measured, falls back to a scale of 1 so the motion stays
            // bounded.
            float k = W > 0 ? W / 290f : 1f;
            // 图片上下轻轻浮动，影子错开并跟着浮动半幅
            float bob = Mathf.Sin(Time.unscaledTime * 1.7f) * 3f * k;
            art.style.translate = new StyleTranslate(new Translate(0f, bob));
            // The shadow sits 7*k down-right of the image and moves at half the bob, so its offset
            // changes.
            shadow.style.translate = new StyleTranslate(new Translate(7f * k, 7f * k + bob * 0.5f));
            if (style == 0)
            {
                // 平时残影轻微错开；每隔 5.3 秒往两边猛弹一下。
                bool kick = Time.unscaledTime % 5.3f < 0.16f;
                float g = kick ? (2.5f + UnityEngine.Random.value * 6) * k : 2.2f * k;
                ghostA.style.translate = new StyleTranslate(new Translate(-g, bob + (kick ? UnityEngine.Random.Range(-2f, 2f) * k : 0f)));
                ghostB.style.translate = new StyleTranslate(new Translate(g, bob));
            }
            // Rotation is rebuilt from scratch every call: the cassette's -4° base plus a ±0.8°
            // sway.
            tilt.style.rotate = new StyleRotate(new Rotate(new Angle(
                (style == 1 ? -4f : 0f) + Mathf.Sin(Time.unscaledTime * 0.6f) * 0.8f)));
            // 低频夯音下封面轻轻放大一下
            float pulse = 1f + bass * 0.035f;
            tilt.style.scale = new StyleScale(new Scale(new Vector3(pulse, pulse, 1)));
            if (style == 2 && playing)
            {
                // The angle is kept between calls and only advances while playing, at 50° per
                // second; the modulo keeps it within 0..360.
                discAngle = (discAngle + Time.unscaledDeltaTime * 50f) % 360f;
                disc.style.rotate = new StyleRotate(new Rotate(discAngle));
            }
            for (int i = 0; i < stickers.Length; i++)
            {
                // Each sticker gets its own phase from its index; hidden stickers are animated too
                // but not drawn.
                float wob = 1f + 0.08f * Mathf.Sin(Time.unscaledTime * 2.2f + i * 1.7f) + bass * 0.18f;
                stickers[i].style.scale = new StyleScale(new Scale(new Vector3(wob, wob, 1)));
                stickers[i].style.rotate = new StyleRotate(new Rotate(Mathf.Sin(Time.unscaledTime * 1.3f + i) * 8));
            }
        }
        /// <summary>
        /// Built once by the first constructor and shared by every instance.
        /// </summary>
        static Texture2D stars;
        static readonly Color Ink = new Color(0.13f, 0.11f, 0.13f);

        // 像素圆框背后那片星空（只做一次）：夜空渐变 + 随机星点
        static Texture2D Starfield()
        {
            var t = new Texture2D(192, 192, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "MusicStars" };
            var p = new Color32[192 * 192];
            var r = new System.Random(7);
            for (int y = 0; y < 192; y++)
                for (int x = 0; x < 192; x++)
                {
                    float vy = y / 192f;
                    p[y * 192 + x] = Color.Lerp(new Color(0.05f, 0.06f, 0.16f), new Color(0.16f, 0.2f, 0.42f), vy);
                }
            for (int i = 0; i < 90; i++)
            {
                int x = r.Next(192), y = r.Next(192);
                float b = 0.5f + (float)r.NextDouble() * 0.5f;
                p[y * 192 + x] = new Color(b, b, 1f);
                if (r.NextDouble() < 0.25 && x + 1 < 192) p[y * 192 + x + 1] = new Color(b * 0.7f, b * 0.7f, 0.9f);
            }
            // Apply uploads the pixel array to the GPU texture so it can be used as a background.
            t.SetPixels32(p); t.Apply();
            return t;
        }
    }
}
