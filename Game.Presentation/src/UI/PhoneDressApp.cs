/*
 * Shows a bottom sheet with four tabs of look options. Rebuild empties the scroll content and
 * regenerates the active tab as one or more Grid calls, each drawing a preview per item through a
 * fill callback. Grid reads the current choice for its key from PhoneLook. A card click first
 * checks membership, then stores the new choice through PhoneLook.Set and calls Rebuild, so the
 * highlight and any dependent previews update. Opening raises the status bar and rebuilds; closing
 * returns the status bar to its old index.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    /// <summary>
    /// 手机装扮：底部弹出一片，四类——
    ///   壁纸
    ///   手机壳：外壳颜色与花纹 ＋ 边框
    ///   界面：整体风格 ＋ 图标（风格 ＋ 形状）
    ///   挂件
    ///
    /// 弹出来时状态栏跟着走，收起时放回原处。
    /// </summary>
    public sealed class PhoneDressApp
    {
        /// <summary>
        /// Each Grid reads its selections from here and writes new ones back through Set.
        /// </summary>
        readonly PhoneLook look;
        readonly VisualElement root, sheet, content, status;
        /// <summary>
        /// Index i matches TabNames[i] and case i in Rebuild.
        /// </summary>
        readonly Button[] tabs = new Button[4];
        static readonly string[] TabNames = { "壁纸", "手机壳", "界面", "挂件" };
        /// <summary>
        /// Show does not reset this, so reopening the sheet returns to the last tab.
        /// </summary>
        int tab;
        /// <summary>
        /// -1 while the status bar sits in its own place; otherwise it holds the index to restore
        /// it to.
        /// </summary>
        int statusIndex = -1;
        /// <summary>
        /// Wallpaper thumbnail used when WallTexture gives no texture.
        /// </summary>
        readonly StyleBackground earthThumb;
        public bool Open { get; private set; }

        static readonly Color Ink = new Color(0.13f, 0.11f, 0.13f);

        public PhoneDressApp(VisualElement screen, PhoneLook look, StyleBackground earth, VisualElement statusBar)
        {
            this.look = look;
            earthThumb = earth;
            status = statusBar;
            root = Ui.Box(screen, "pd-root", "hidden");
            // The dimmed backdrop closes the sheet when clicked.
            root.RegisterCallback<ClickEvent>(e => { Show(false); e.StopPropagation(); });

            sheet = Ui.Box(root, "pd-sheet");
            // Without this, clicks inside the sheet would bubble up to root and close it.
            sheet.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            Ui.Box(sheet, "pd-handle").pickingMode = PickingMode.Ignore;
            var head = Ui.Box(sheet, "pd-head");
            Ui.Text(head, "装扮", "pd-title");
            Ui.Button(head, () => Show(false), "pd-close").Add(new UiIcon(UiIcon.Kind.Close, 2.8f) { Tint = Ink });

            // This local shadows the field; the field is filled through this.tabs.
            var tabs = Ui.Box(sheet, "pd-tabs");
            for (int i = 0; i < 4; i++)
            {
                // A separate copy per button. A lambda capturing i would read the shared loop
                // variable, which is 4 once the loop ends, and index past the tabs.
                int k = i;
                var b = new Button(() => { tab = k; Rebuild(); })
                {
                    text = TabNames[i]
                };
                b.AddToClassList("pd-tab");
                tabs.Add(b);
                this.tabs[i] = b;
            }

            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("pd-scroll");
            sheet.Add(scroll);
            content = scroll.contentContainer;
        }

        public void Show(bool on)
        {
            Open = on;
            root.EnableInClassList("hidden", !on);
            // 状态栏跟着弹出来的装扮走
            if (status != null && status.parent != null)
            {
                if (on && statusIndex < 0) { statusIndex = status.parent.IndexOf(status); status.BringToFront(); }
                else if (!on && statusIndex >= 0) { status.parent.Insert(statusIndex, status); statusIndex = -1; }
            }
            // Rebuilding on open makes the grids show the look as it is now.
            if (on) Rebuild();
        }

        void Rebuild()
        {
            for (int i = 0; i < 4; i++) tabs[i].EnableInClassList("on", i == tab);
            content.Clear();
            switch (tab)
            {
                // ========================== 壁纸 ==========================
                case 0:
                    Grid(PhoneLook.Walls, PhoneLook.KWall, "pd-card-wall", (card, it) =>
                    {
                        var tex = look.WallTexture(it);
                        var thumb = Ui.Box(card, "pd-wall-img");
                        thumb.pickingMode = PickingMode.Ignore;
                        // Unity's object-to-bool check treats a null or destroyed texture as
                        // false, which falls back to the earth thumbnail.
                        thumb.style.backgroundImage = tex ? new StyleBackground(tex) : earthThumb;
                    });
                    break;

                // ========================== 手机壳 ==========================
                case 1:
                    Ui.Text(content, "手机壳", "pd-section");
                    Grid(PhoneLook.Cases, PhoneLook.KCase, "pd-card-case", (card, it) =>
                    {
                        var body = Ui.Box(card, "pd-case-sw");
                        body.pickingMode = PickingMode.Ignore;
                        // The outer swatch uses the item's b colour and the inner panel uses a; a
                        // pattern texture, when there is one, is drawn over a.
                        body.style.backgroundColor = it.b;
                        var inner = Ui.Box(body, "pd-case-in");
                        inner.pickingMode = PickingMode.Ignore;
                        inner.style.backgroundColor = it.a;
                        var tex = look.PatternTexture(it);
                        if (tex)
                        {
                            inner.style.backgroundImage = new StyleBackground(tex);
                            inner.style.backgroundRepeat = new BackgroundRepeat(Repeat.Repeat, Repeat.Repeat);
                            // The pattern is tiled at 22 by 22 pixels rather than stretched.
                            inner.style.backgroundSize = new BackgroundSize(new Length(22, LengthUnit.Pixel), new Length(22, LengthUnit.Pixel));
                        }
                        var shot = Ui.Box(inner, "pd-case-screen");     // 花纹上露一小块白
                        shot.pickingMode = PickingMode.Ignore;
                    });
                    Ui.Text(content, "边框", "pd-section");
                    Grid(PhoneLook.Frames, PhoneLook.KFrame, "pd-card-case", (card, it) =>
                    {
                        var f = Ui.Box(card, "pd-frame-sw");
                        f.pickingMode = PickingMode.Ignore;
                        // By default, top and left use a while right and bottom use b. The rainbow
                        // and default ids replace these with fixed colours.
                        var top = it.a; var left = it.a; var right = it.b; var bot = it.b;
                        if (it.id == "rainbow") { top = new Color(1f, 0.55f, 0.7f); right = new Color(1f, 0.85f, 0.4f); bot = new Color(0.45f, 0.85f, 0.65f); left = new Color(0.5f, 0.7f, 1f); }
                        if (it.id == "default") { left = new Color(0.55f, 0.55f, 0.6f); top = left; bot = new Color(0.3f, 0.3f, 0.34f); right = bot; }
                        f.style.borderTopColor = top; f.style.borderLeftColor = left;
                        f.style.borderRightColor = right; f.style.borderBottomColor = bot;
                        var shot = Ui.Box(f, "pd-case-screen");
                        shot.pickingMode = PickingMode.Ignore;
                    });
                    break;

                // ========================== 界面 ==========================
                case 2:
                    Ui.Text(content, "整体风格", "pd-section");
                    Grid(PhoneLook.Themes, PhoneLook.KTheme, "pd-card-ui", (card, it) => MiniLock(card, it.id));
                    Ui.Text(content, "图标风格", "pd-section");
                    Grid(PhoneLook.UiStyles, PhoneLook.KUi, "pd-card-ui", (card, it) => MiniTiles(card, it.id, "round"));
                    Ui.Text(content, "图标形状", "pd-section");
                    // Shape previews are drawn in the currently chosen icon style. After a new
                    // style is picked, Rebuild redraws them in that style.
                    Grid(PhoneLook.Shapes, PhoneLook.KShape, "pd-card-ui", (card, it) =>
                        MiniTiles(card, PhoneLook.UiStyles[PhoneLook.Get(PhoneLook.KUi, PhoneLook.UiStyles)].id, it.id));
                    break;

                // ========================== 挂件 ==========================
                case 3:
                    Grid(PhoneLook.Charms, PhoneLook.KCharm, "pd-card-charm", (card, it) =>
                    {
                        // The empty choice shows a faint cross instead of a charm.
                        if (it.id == "none")
                        {
                            var none = Ui.Box(card, "pd-none");
                            none.pickingMode = PickingMode.Ignore;
                            none.Add(new UiIcon(UiIcon.Kind.Close, 2.4f) { Tint = new Color(0, 0, 0, .35f) });
                            return;
                        }
                        // Previews use a static charm, added before Set is called.
                        var c = new PhoneCharm { Static = true };
                        c.AddToClassList("pd-charm");
                        c.pickingMode = PickingMode.Ignore;
                        card.Add(c);
                        c.Set(it);
                    });
                    break;
            }
        }

        // ========================== 共用 ==========================
        void Grid(PhoneLook.Item[] items, string key, string cardClass, System.Action<VisualElement, PhoneLook.Item> fill)
        {
            var grid = Ui.Box(content, "pd-grid");
            int cur = PhoneLook.Get(key, items);
            for (int i = 0; i < items.Length; i++)
            {
                int k = i;
                var it = items[i];
                var card = Ui.Button(grid, () =>
                {
                    // If the check fails, the look is left as it was and nothing is rebuilt.
                    if (!Member.Check(it.member, "手机装扮")) return;   // 会员没开就不换
                    // Rebuilding the whole tab moves the on highlight. In the interface tab, it
                    // also redraws the shape previews with the new style.
                    look.Set(key, items, k); Rebuild();
                }, "pd-card", cardClass);
                card.EnableInClassList("on", i == cur);
                var face = Ui.Box(card, "pd-face");
                face.pickingMode = PickingMode.Ignore;
                // The fill callback draws into the face box, not the card, so the label and member
                // tag stay below the preview.
                fill(face, it);
                Ui.Text(card, it.name, "pd-label");
                if (it.member) Ui.Text(card, "会员", "pd-tag");
            }
        }

        /// <summary>迷你锁屏：时间在顶，通知一条</summary>
        static void MiniLock(VisualElement parent, string theme)
        {
            // The theme id becomes a ps- class, so each theme's look depends on stylesheet rules.
            var box = Ui.Box(parent, "pd-mini-lock", "ps-" + theme);
            box.pickingMode = PickingMode.Ignore;
            var clk = Ui.Text(box, "9:41", "pd-mini-clock");
            clk.pickingMode = PickingMode.Ignore;
            var notif = Ui.Box(box, "pd-mini-notif");
            notif.pickingMode = PickingMode.Ignore;
            var line = Ui.Box(notif, "pd-mini-line");
            line.pickingMode = PickingMode.Ignore;
        }

        /// <summary>迷你图标条：三个图标按当前风格和形状摆——底色、描边、图标颜色都跟着</summary>
        static void MiniTiles(VisualElement parent, string ui, string shape)
        {
            var row = Ui.Box(parent, "pd-mini-row");
            row.pickingMode = PickingMode.Ignore;
            // Base colours by icon position, used by the flat, candy and dark styles.
            var fills = new[] { new Color(.34f, .58f, .90f), new Color(.91f, .38f, .40f), new Color(.33f, .75f, .49f) };
            var kinds = new[] { UiIcon.Kind.Globe, UiIcon.Kind.Calendar, UiIcon.Kind.Chat };
            for (int i = 0; i < 3; i++)
            {
                var t = Ui.Box(row, "pd-mini");
                t.pickingMode = PickingMode.Ignore;
                Color bg, gl, line; float lw = 1f;
                // Any unknown style id falls through to the flat case.
                switch (ui)
                {
                    case "candy":
                        bg = Color.Lerp(fills[i], Color.white, .55f);
                        gl = Color.Lerp(fills[i], Color.black, .35f);
                        line = new Color(1f, 1f, 1f, .6f);
                        break;
                    case "glass":
                        bg = new Color(1f, 1f, 1f, .35f);
                        gl = Color.white;
                        line = new Color(1f, 1f, 1f, .8f);
                        break;
                    case "dark":
                        bg = new Color(.08f, .08f, .12f, .9f);
                        gl = Color.Lerp(fills[i], Color.white, .25f);
                        line = new Color(1f, 1f, 1f, .12f);
                        break;
                    case "line":
                        // Line style has a fully transparent fill and a thicker white 1.5 border.
                        bg = new Color(0, 0, 0, 0);
                        gl = Color.white;
                        line = Color.white;
                        lw = 1.5f;
                        break;
                    default:                        // flat
                        bg = fills[i];
                        gl = Color.white;
                        line = new Color(1f, 1f, 1f, .3f);
                        break;
                }
                t.style.backgroundColor = bg;
                t.style.borderTopColor = line; t.style.borderBottomColor = line;
                t.style.borderLeftColor = line; t.style.borderRightColor = line;
                t.style.borderTopWidth = t.style.borderBottomWidth = t.style.borderLeftWidth = t.style.borderRightWidth = lw;
                // Only circle and square get a class. Any other shape id, such as the round passed
                // by the style grid, gets neither.
                t.EnableInClassList("pd-mini-circle", shape == "circle");
                t.EnableInClassList("pd-mini-square", shape == "square");
                t.Add(new UiIcon(kinds[i], 2.2f) { Tint = gl });
            }
        }
    }
}
