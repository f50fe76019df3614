/*
 * Runs the phone's Pomodoro screen. The constructor builds the UI Toolkit tree once, and the tab,
 * play, stop and skip buttons drive the IPomodoro service. Refresh redraws the clock text, face,
 * round pips and labels, and it does nothing until Show(true) sets Open. The style choices (face,
 * theme, background, decoration) are stored as Persistence prefs. Chip and card clicks write those
 * prefs and clear themeSig or decoShown, so the next ApplyStyle call, made from Refresh, repaints.
 * Generated backgrounds and loaded decoration textures are cached in static dictionaries that
 * every instance shares.
 */
using System;
using System.Collections.Generic;
using Game.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    // Pomodoro clock app in the phone. The sparkle button opens a style panel:
    // clock faces, colour themes, background paper and a decoration. Every choice is a
    // Persistence pref; "每轮换一个" rolls a new decoration each focus round.
    // Options outside the free sets are tagged 会员 and need a membership.
    public sealed class PhoneFocusApp
    {
        /// <summary>
        /// The index into this array is the value stored under KFace. Index 1 is the flip clock,
        /// which ApplyStyle shows in place of the drawn FocusFace; every index also sets a matching
        /// fc-face-N class on faceBox.
        /// </summary>
        public static readonly string[] FaceNames = { "圆环", "翻页钟", "轨道", "番茄", "沙漏" };
        /// <summary>
        /// The index is the kind passed to Background: 0 draws a dot grid, 1 graph paper and 2 a
        /// night sky, and 3 matches no branch, so it keeps the bare gradient.
        /// </summary>
        public static readonly string[] BgNames = { "网点", "格子纸", "星空", "纯色" };

        /// <summary>
        /// top and bottom are the ends of the vertical gradient, and dot colours the dots, rulings
        /// and grid. ink colours text and icons, accent colours progress and lit pips, and dark
        /// marks a palette that is already dark.
        /// </summary>
        public sealed class Theme
        {
            public string name; public Color top, bottom, dot, ink, accent; public bool dark;
        }
        /// <summary>
        /// KTheme stores an index into this array and FreeThemes lists indices, so order matters.
        /// name also keys the background cache, and its length seeds the star field.
        /// </summary>
        public static readonly Theme[] Themes =
        {
            new Theme{ name="番茄", top=new Color(1f,.890f,.850f), bottom=new Color(.98f,.72f,.66f), dot=new Color(.96f,.58f,.52f), ink=new Color(.25f,.09f,.07f), accent=new Color(.90f,.30f,.24f)},
            new Theme{ name="薄荷", top=new Color(.84f,.97f,.91f), bottom=new Color(.62f,.88f,.78f), dot=new Color(.47f,.80f,.68f), ink=new Color(.08f,.20f,.17f), accent=new Color(.16f,.62f,.50f)},
            new Theme{ name="天空", top=new Color(.86f,.93f,1f), bottom=new Color(.64f,.79f,.97f), dot=new Color(.50f,.68f,.95f), ink=new Color(.08f,.13f,.27f), accent=new Color(.25f,.50f,.92f)},
            new Theme{ name="薰衣草", top=new Color(.92f,.88f,1f), bottom=new Color(.78f,.70f,.95f), dot=new Color(.68f,.58f,.92f), ink=new Color(.17f,.11f,.27f), accent=new Color(.50f,.36f,.86f)},
            new Theme{ name="柠檬", top=new Color(1f,.98f,.80f), bottom=new Color(.99f,.88f,.55f), dot=new Color(.98f,.78f,.35f), ink=new Color(.22f,.15f,.05f), accent=new Color(.86f,.56f,.08f)},
            new Theme{ name="樱粉", top=new Color(.99f,.84f,.89f), bottom=new Color(.94f,.68f,.78f), dot=new Color(.95f,.58f,.70f), ink=new Color(.20f,.08f,.13f), accent=new Color(.88f,.30f,.52f)},
            new Theme{ name="夜空", top=new Color(.14f,.15f,.30f), bottom=new Color(.05f,.05f,.13f), dot=new Color(.30f,.30f,.58f), ink=new Color(.96f,.94f,1f), accent=new Color(1f,.74f,.36f), dark=true},
        };

        /// <summary>
        /// id names a texture under Resources/FocusDeco and is the value stored in KDeco and
        /// KDecoNow; name is the label shown on the card.
        /// </summary>
        public static readonly (string id, string name)[] Decos =
        {
            ("study","读书"), ("headphone","耳机"), ("tea","午后茶"),
            ("astro","宇航员"), ("tomato","番茄"), ("books","抱书"),
        };

        /// <summary>
        /// Faces, themes and backgrounds list free indices, and decorations list free ids. Anything
        /// outside these sets gets the 会员 tag and passes a true "not free" flag to Member.
        /// </summary>
        static readonly int[] FreeFaces = { 0, 1 };       // ring, flip free for everyone
        static readonly int[] FreeThemes = { 0, 1, 2 };   // 番茄 薄荷 天空
        static readonly int[] FreeBgs = { 0, 3 };         // 网点, 纯色
        static readonly string[] FreeDecos = { "none", "random", "study", "headphone" };

        /// <summary>
        /// Each helper passes Member.Locked whether the option is outside its free set. For face 3,
        /// IndexOf returns -1, so the flag is true.
        /// </summary>
        static bool FaceLocked(int i) { return Member.Locked(System.Array.IndexOf(FreeFaces, i) < 0); }
        static bool ThemeLocked(int i) { return Member.Locked(System.Array.IndexOf(FreeThemes, i) < 0); }
        static bool BgLocked(int i) { return Member.Locked(System.Array.IndexOf(FreeBgs, i) < 0); }
        static bool DecoLocked(string id) { return Member.Locked(System.Array.IndexOf(FreeDecos, id) < 0); }

        const string KFace = "focus.face", KTheme = "focus.theme", KBg = "focus.bg";
        const string KDeco = "focus.deco", KDecoNow = "focus.deco.now";

        /// <summary>
        /// A stored face that is locked reads as 0, so the display falls back without rewriting the
        /// pref.
        /// </summary>
        static int FaceNow { get { int i = Game.Core.Persistence.GetInt(KFace, 0); return FaceLocked(i) ? 0 : i; } }
        /// <summary>
        /// The value is clamped before the lock check, so a stored 9 becomes 6, and then 0 if theme
        /// 6 is locked.
        /// </summary>
        static int ThemeNow { get { int i = Mathf.Clamp(Game.Core.Persistence.GetInt(KTheme, 0), 0, Themes.Length - 1); return ThemeLocked(i) ? 0 : i; } }
        static int BgNow { get { int i = Game.Core.Persistence.GetInt(KBg, 0); return BgLocked(i) ? 0 : i; } }

        /// <summary>
        /// The service is fetched on every access and may be null; each caller checks for that.
        /// </summary>
        static IPomodoro Pomo { get { return Game.Core.Services.Get<IPomodoro>(); } }

        public bool Open { get; private set; }

        readonly VisualElement root, faceBox, flip, stylePanel, faceRow, themeRow, bgRow, decoRow, deco;
        readonly VisualElement statusBar, dots;
        readonly VisualElement endBtn;
        readonly FocusFace face;
        readonly Label time, sub, flipM, flipS, done, playLabel;
        readonly UiIcon playIcon;
        /// <summary>
        /// Tab 0 is focus, 1 is short break and 2 is long break; tab holds the selected one.
        /// </summary>
        readonly VisualElement[] tabs = new VisualElement[3];
        readonly List<VisualElement> dotList = new List<VisualElement>();
        readonly List<UiIcon> inkIcons = new List<UiIcon>();
        readonly TextField task;
        /// <summary>
        /// statusIndex is -1 while the status bar has not been moved, and otherwise holds its
        /// original child index.
        /// </summary>
        int tab, statusIndex = -1;
        /// <summary>
        /// themeSig holds the last applied face|theme|bg|member string, and "" forces a full
        /// repaint. decoShown holds the decoration id on screen, and null forces it to be
        /// reapplied.
        /// </summary>
        string themeSig = "", decoShown;
        /// <summary>
        /// Refresh calls ApplyStyle before painting pips, so these get theme colours before they
        /// are first used.
        /// </summary>
        Color dotOn = Color.red, dotOff = new Color(0, 0, 0, .2f);

        public PhoneFocusApp(VisualElement screen, VisualElement statusBar)
        {
            this.statusBar = statusBar;
            root = Ui.Box(screen, "pm-root", "fc-root", "hidden");
            // Stopping propagation keeps taps inside the app from reaching click handlers on
            // ancestor elements.
            root.RegisterCallback<ClickEvent>(e => e.StopPropagation());

            var top = Ui.Box(root, "pm-top");
            Ui.Button(top, () => Show(false), "pm-iconbtn").Add(InkIcon(UiIcon.Kind.ChevronDown, 3));
            // The toggle passes true while the panel is hidden, so one button both opens and
            // closes it.
            Ui.Button(top, () => ShowStyle(stylePanel.ClassListContains("hidden")), "pm-logo", "fc-logo")
                .Add(new UiIcon(UiIcon.Kind.Sparkle, 2.6f) { Tint = Color.white });
            // This empty, unpickable box balances the back button so the logo stays centred.
            Ui.Box(top, "pm-iconbtn").pickingMode = PickingMode.Ignore;

            var tabRow = Ui.Box(root, "fc-tabs");
            string[] tn = new[] { "专注", "短休息", "长休息" };
            for (int i = 0; i < 3; i++)
            {
                // Each lambda captures its own copy of the loop index.
                int k = i;
                // The tab changes only when idle or when there is no service. During a round,
                // Refresh forces tab back to the running phase.
                tabs[i] = Ui.Button(tabRow, () => { if (Pomo == null || Pomo.Phase == PomodoroPhase.Idle) tab = k; }, "fc-tab");
                Ui.Text(tabs[i], tn[i], "fc-tab-text");
            }

            Ui.Box(root, "pm-gap").pickingMode = PickingMode.Ignore;

            faceBox = Ui.Box(root, "fc-facebox");
            // The decoration is added before the face, so it is drawn behind it.
            deco = Ui.Box(faceBox, "fc-deco", "hidden");
            deco.pickingMode = PickingMode.Ignore;
            face = new FocusFace();
            faceBox.Add(face);
            flip = Ui.Box(faceBox, "fc-flip", "hidden");
            flip.pickingMode = PickingMode.Ignore;
            flipM = FlipCard(flip);
            Ui.Text(flip, ":", "fc-flip-colon");
            flipS = FlipCard(flip);
            // The digital text and the flip cards get the same digits on every Refresh.
            time = Ui.Text(faceBox, "25:00", "fc-time", "no-loc");
            sub = Ui.Text(faceBox, "", "fc-sub");

            var taskBox = Ui.Box(root, "fc-taskbox");
            task = new TextField { maxLength = 40 };
            task.AddToClassList("fc-task");
            taskBox.Add(task);
            task.textEdition.placeholder = Game.Core.Loc.T("这一轮要专注的事");
            // Every edit is pushed to the service. Show reloads the text with
            // SetValueWithoutNotify, so loading does not echo back through this callback.
            task.RegisterValueChangedCallback(e => { var p = Pomo; if (p != null) p.Task = e.newValue; });
            // The input flag is raised while the field has focus and cleared when focus leaves.
            task.RegisterCallback<FocusInEvent>(_ => Game.Core.GameInput.TextInputActive = true);
            task.RegisterCallback<FocusOutEvent>(_ => Game.Core.GameInput.TextInputActive = false);

            dots = Ui.Box(root, "fc-dots");
            done = Ui.Text(root, "", "fc-done");
            var ctr = Ui.Box(root, "fc-ctr");
            endBtn = Ui.Button(ctr, () => Pomo?.Stop(), "pm-skip", "fc-small");
            endBtn.Add(InkIcon(UiIcon.Kind.Stop, 3));
            // Primary starts a round when idle and otherwise toggles pause.
            var playBtn = Ui.Button(ctr, Primary, "pm-play", "fc-play");
            playIcon = new UiIcon(UiIcon.Kind.Play, 3.2f) { Tint = new Color(.13f, .11f, .13f) };
            playBtn.Add(playIcon);
            // Skip is ignored while idle.
            Ui.Button(ctr, () => { var p = Pomo; if (p != null && p.Phase != PomodoroPhase.Idle) p.Skip(); }, "pm-skip", "fc-small")
                .Add(InkIcon(UiIcon.Kind.Next, 3));
            playLabel = Ui.Text(root, "", "fc-play-label");

            Ui.Box(root, "pm-gap").pickingMode = PickingMode.Ignore;

            // The panel starts hidden, and MarkChips runs each time it opens.
            stylePanel = Ui.Box(root, "pm-list", "pm-style", "fc-style", "hidden");
            var head = Ui.Box(stylePanel, "pm-list-head");
            Ui.Text(head, "风格", "pm-list-title");
            Ui.Button(head, () => ShowStyle(false), "pm-iconbtn")
                .Add(new UiIcon(UiIcon.Kind.Close, 3) { Tint = new Color(.13f, .11f, .13f) });
            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("fc-style-scroll");
            stylePanel.Add(scroll);
            var body = scroll.contentContainer;

            Ui.Text(body, "表盘", "pm-style-label");
            faceRow = Ui.Box(body, "pm-chips");
            for (int i = 0; i < FaceNames.Length; i++)
            {
                int k = i;
                // Set runs only when Member.Check returns true. The chip's userData holds the
                // index that MarkChips compares.
                Chip(faceRow, FaceNames[i], Color.clear,
                    () => { if (Member.Check(System.Array.IndexOf(FreeFaces, k) < 0, "番茄钟风格")) Set(KFace, k, "表盘", FaceNames[k]); },
                    System.Array.IndexOf(FreeFaces, k) < 0).userData = k;
            }
            Ui.Text(body, "颜色", "pm-style-label");
            themeRow = Ui.Box(body, "pm-chips");
            for (int i = 0; i < Themes.Length; i++)
            {
                int k = i;
                Chip(themeRow, Themes[i].name, Themes[i].accent,
                    () => { if (Member.Check(System.Array.IndexOf(FreeThemes, k) < 0, "番茄钟风格")) Set(KTheme, k, "颜色", Themes[k].name); },
                    System.Array.IndexOf(FreeThemes, k) < 0).userData = k;
            }
            Ui.Text(body, "背景", "pm-style-label");
            bgRow = Ui.Box(body, "pm-chips");
            for (int i = 0; i < BgNames.Length; i++)
            {
                int k = i;
                Chip(bgRow, BgNames[i], Color.clear,
                    () => { if (Member.Check(System.Array.IndexOf(FreeBgs, k) < 0, "番茄钟风格")) Set(KBg, k, "背景", BgNames[k]); },
                    System.Array.IndexOf(FreeBgs, k) < 0).userData = k;
            }
            Ui.Text(body, "装饰", "pm-style-label");
            decoRow = Ui.Box(body, "fc-decos");
            // The none and random cards come first and are in the free set.
            DecoCard(decoRow, "none", "不要");
            DecoCard(decoRow, "random", "每轮换一个");
            foreach (var d in Decos) DecoCard(decoRow, d.id, d.name);
        }

        /// <summary>
        /// The number label is returned so Refresh can write the digits.
        /// </summary>
        Label FlipCard(VisualElement parent)
        {
            var c = Ui.Box(parent, "fc-flip-card");
            var num = Ui.Text(c, "00", "fc-flip-num", "no-loc");
            Ui.Box(c, "fc-flip-line");
            return num;
        }

        /// <summary>
        /// Registering the icon lets ApplyStyle retint it to the theme ink.
        /// </summary>
        UiIcon InkIcon(UiIcon.Kind k, float stroke)
        {
            var ic = new UiIcon(k, stroke) { Tint = new Color(.13f, .11f, .13f) };
            inkIcons.Add(ic);
            return ic;
        }

        /// <summary>
        /// A swatch is added only when alpha is above 0, so the Color.clear passed for faces and
        /// backgrounds gives text-only chips.
        /// </summary>
        VisualElement Chip(VisualElement parent, string label, Color swatch, System.Action onClick, bool memberOnly = false)
        {
            var b = Ui.Button(parent, onClick, "pm-chip");
            if (swatch.a > 0)
            {
                var sw = Ui.Box(b, "pm-chip-swatch");
                sw.pickingMode = PickingMode.Ignore;
                sw.style.backgroundColor = swatch;
            }
            Ui.Text(b, label, "pm-chip-text");
            if (memberOnly) Ui.Text(b, "会员", "fc-tag");
            return b;
        }

        void DecoCard(VisualElement parent, string id, string label)
        {
            var b = Ui.Button(parent, () =>
            {
                // A locked card does nothing, and the stored pref stays as it was.
                if (!Member.Check(System.Array.IndexOf(FreeDecos, id) < 0, "番茄钟装饰")) return;
                Game.Core.Persistence.SetString(KDeco, id);
                // Picking random rolls one at once, so a decoration shows before the next focus
                // round starts.
                if (id == "random") NextRandomDeco();
                // Clearing decoShown makes the next ApplyStyle reapply the decoration even if the
                // id looks unchanged.
                decoShown = null;
                MarkChips();
                Game.Core.Hud.Toast(Game.Core.Loc.T("装饰") + "：" + Game.Core.Loc.T(label), 2.5f);
            }, "fc-deco-card");
            b.userData = id;
            var art = Ui.Box(b, "fc-deco-thumb");
            art.pickingMode = PickingMode.Ignore;
            // none and random get a text mark. A real id whose texture fails to load also gets
            // "—", because tex is null.
            var tex = id == "none" || id == "random" ? null : Deco(id);
            if (tex) art.style.backgroundImage = new StyleBackground(tex);
            else Ui.Text(art, id == "random" ? "?" : "—", "fc-deco-mark");
            Ui.Text(b, label, "fc-deco-name");
            if (System.Array.IndexOf(FreeDecos, id) < 0) Ui.Text(b, "会员", "fc-tag", "fc-deco-tag");
        }

        static readonly Dictionary<string, Texture2D> decoTex = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, Texture2D> bgTex = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Every result, including a null from a missing resource, is stored, so a failed load is
        /// not retried.
        /// </summary>
        static Texture2D Deco(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            Texture2D t;
            if (!decoTex.TryGetValue(id, out t))
            {
                t = Resources.Load<Texture2D>("FocusDeco/" + id);
                decoTex[id] = t;
            }
            return t;
        }

        /// <summary>
        /// Clearing themeSig forces ApplyStyle to repaint even if the signature would otherwise
        /// match.
        /// </summary>
        void Set(string key, int v, string what, string name)
        {
            Game.Core.Persistence.SetInt(key, v);
            themeSig = "";
            MarkChips();
            Game.Core.Hud.Toast(Game.Core.Loc.T(what) + "：" + Game.Core.Loc.T(name), 2.5f);
        }

        void ShowStyle(bool on)
        {
            stylePanel.EnableInClassList("hidden", !on);
            if (on) MarkChips();
        }

        void MarkChips()
        {
            // Raw prefs are read, not the lock-adjusted FaceNow and ThemeNow, so the chips
            // highlight the stored choice. The "study" default matches ApplyStyle.
            int f = Game.Core.Persistence.GetInt(KFace, 0), th = Game.Core.Persistence.GetInt(KTheme, 0), bg = Game.Core.Persistence.GetInt(KBg, 0);
            string d = Game.Core.Persistence.GetString(KDeco, "study");
            foreach (var c in faceRow.Children()) c.EnableInClassList("on", c.userData is int i && i == f);
            foreach (var c in themeRow.Children()) c.EnableInClassList("on", c.userData is int i && i == th);
            foreach (var c in bgRow.Children()) c.EnableInClassList("on", c.userData is int i && i == bg);
            foreach (var c in decoRow.Children()) c.EnableInClassList("on", c.userData as string == d);
        }

        /// <summary>
        /// The pool leaves out the decoration rolled last, any whose texture is missing and any
        /// that is locked. Random.Range with ints excludes the upper bound, so every pool entry can
        /// be chosen. If the pool is empty, KDecoNow stays as it was. For example, when only study
        /// and headphone are unlocked and the current one is study, headphone is always picked.
        /// </summary>
        static void NextRandomDeco()
        {
            string now = Game.Core.Persistence.GetString(KDecoNow, "");
            var pool = new List<string>();
            foreach (var d in Decos)
                if (d.id != now && Deco(d.id) && !DecoLocked(d.id)) pool.Add(d.id);
            if (pool.Count > 0) Game.Core.Persistence.SetString(KDecoNow, pool[UnityEngine.Random.Range(0, pool.Count)]);
        }

        // On each new focus round, reroll the random deco.
        public static void OnPhase(PomodoroPhase phase)
        {
            // A reroll happens only when a focus phase begins and the decoration pref is random.
            if (phase == PomodoroPhase.Focus && Game.Core.Persistence.GetString(KDeco, "study") == "random") NextRandomDeco();
        }

        // Accent colour of the current theme.
        public static Color Accent { get { return Themes[ThemeNow].accent; } }

        /// <summary>
        /// When idle, tab 0 starts focus, and tabs 1 and 2 start a break whose long flag is tab ==
        /// 2. Otherwise the button toggles pause and resume.
        /// </summary>
        void Primary()
        {
            var p = Pomo;
            if (p == null) return;
            if (p.Phase == PomodoroPhase.Idle)
            {
                if (tab == 0) p.StartFocus(); else p.StartBreak(tab == 2);
                return;
            }
            if (p.Paused) p.Resume(); else p.Pause();
        }

        public void Show(bool on)
        {
            Open = on;
            root.EnableInClassList("hidden", !on);
            // The parent's pm-on class tracks whether the app is showing.
            root.parent?.EnableInClassList("pm-on", on);
            // While open the phone's status bar is brought to the front so it shows above
            // the app's background; on close it goes back to its old index.
            if (statusBar != null && statusBar.parent != null)
            {
                // The statusIndex < 0 guard keeps a second Show(true) from overwriting the saved
                // index.
                if (on && statusIndex < 0)
                {
                    statusIndex = statusBar.parent.IndexOf(statusBar);
                    statusBar.BringToFront();
                }
                else if (!on && statusIndex >= 0)
                {
                    // The bar is reinserted at its saved position, and the saved index is reset so
                    // the next open saves again.
                    statusBar.parent.Insert(statusIndex, statusBar);
                    statusIndex = -1;
                }
            }
            if (!on)
            {
                ShowStyle(false);
                // ApplyStyle adds pm-dark-status to the parent, so it is removed here when the app
                // closes.
                root.parent?.RemoveFromClassList("pm-dark-status");
            }
            // Clearing both caches makes the next Refresh repaint fully, which picks up prefs
            // changed while the app was closed.
            themeSig = "";
            decoShown = null;
            if (on)
            {
                var p = Pomo;
                // The service's task text is loaded into the field when the app opens.
                if (p != null) task.SetValueWithoutNotify(p.Task ?? "");
                Refresh();
            }
        }

        public void Refresh()
        {
            if (!Open) return;
            // Styling is applied before the service check, so it shows even without an IPomodoro.
            ApplyStyle();
            var p = Pomo;
            if (p == null) return;
            bool running = p.Phase != PomodoroPhase.Idle;
            // Focus maps to tab 0 and Break to tab 1, and every other running phase maps to tab 2.
            if (running) tab = p.Phase == PomodoroPhase.Focus ? 0 : p.Phase == PomodoroPhase.Break ? 1 : 2;
            for (int i = 0; i < 3; i++) { tabs[i].EnableInClassList("on", i == tab); tabs[i].EnableInClassList("locked", running && i != tab); }

            // Seconds: when idle the chosen tab's length; mid-round the countdown.
            float lenMin = tab == 0 ? p.FocusMinutes : tab == 1 ? p.ShortBreakMinutes : p.LongBreakMinutes;
            // The ceiling keeps a partial second from showing early. With 59.2 s left, sec is 60
            // and the clock reads 01:00. With an idle focus tab of 25 minutes, sec is 1500 and it
            // reads 25:00.
            int sec = Mathf.CeilToInt(running ? p.Remaining : lenMin * 60f);
            string ms = (sec / 60).ToString("00"), ss = (sec % 60).ToString("00");
            time.text = ms + ":" + ss;
            flipM.text = ms;
            flipS.text = ss;
            bool onBreak = running && p.Phase != PomodoroPhase.Focus;
            // With 300 of 1500 seconds left, fill is 0.8. The Max(1, Length) guard keeps a zero
            // length from dividing by zero.
            float fill = running ? 1f - p.Remaining / Mathf.Max(1f, p.Length) : 0f;
            face.Set(FaceNow, fill, running && !p.Paused, onBreak);

            if (!running) sub.text = Game.Core.Loc.T(tab == 0 ? "准备好就开始" : "休息一下");
            else if (p.Paused) sub.text = Game.Core.Loc.T("暂停中");
            else sub.text = Game.Core.Loc.T(p.Phase == PomodoroPhase.Focus ? "专注中" : p.Phase == PomodoroPhase.LongBreak ? "长休息" : "休息一下");

            // Round pips: one per round before the long break.
            int rounds = Mathf.Max(1, p.RoundsPerLongBreak);
            // The pips are rebuilt only when the round count changes.
            if (dotList.Count != rounds)
            {
                dots.Clear(); dotList.Clear();
                for (int i = 0; i < rounds; i++) dotList.Add(Ui.Box(dots, "fc-dot"));
            }
            // With 4 rounds and 6 completed, 2 pips are lit. With 8 completed during the long
            // break, the remainder 0 is raised to 4, so all pips are lit instead of none.
            int lit = p.Completed % rounds;
            if (lit == 0 && p.Completed > 0 && p.Phase == PomodoroPhase.LongBreak) lit = rounds;
            for (int i = 0; i < dotList.Count; i++)
            {
                dotList[i].EnableInClassList("on", i < lit);
                // Colour is set inline as well as by class, using the theme colours ApplyStyle
                // stored.
                dotList[i].style.backgroundColor = i < lit ? dotOn : dotOff;
            }
            this.done.text = Game.Core.Loc.F("今天完成 {0} 个番茄", p.Completed);

            if (!running) { playIcon.Icon = UiIcon.Kind.Play; playLabel.text = Game.Core.Loc.T(tab == 0 ? "开始专注" : "开始休息"); }
            else if (p.Paused) { playIcon.Icon = UiIcon.Kind.Play; playLabel.text = Game.Core.Loc.T("继续"); }
            else { playIcon.Icon = UiIcon.Kind.Pause; playLabel.text = Game.Core.Loc.T("暂停"); }
            // The end button is styled fc-off while no round is running.
            endBtn.EnableInClassList("fc-off", !running);
        }

        // 装饰 follows the selection: "每轮换一个" shows the currently rolled one.
        void ApplyStyle()
        {
            int faceIdx = FaceNow, th = ThemeNow, bg = BgNow;
            string decoPref = Game.Core.Persistence.GetString(KDeco, "study");
            // For random, the rolled id is shown, and "study" is used if none has been rolled yet.
            string now = decoPref == "random" ? Game.Core.Persistence.GetString(KDecoNow, "study") : decoPref;
            // A locked decoration falls back to "study".
            if (DecoLocked(now)) now = "study";
            if (now != decoShown)
            {
                decoShown = now;
                var tex = now == "none" ? null : Deco(now);
                // With no texture (none, or a failed load), the element is hidden instead of left
                // showing the old image.
                deco.EnableInClassList("hidden", !tex);
                if (tex) deco.style.backgroundImage = new StyleBackground(tex);
            }
            bool member = Member.Active;
            // The signature holds the lock-adjusted indices and the membership flag, so the rest
            // of the method runs only when one of them changes.
            string sig = faceIdx + "|" + th + "|" + bg + "|" + (member ? 1 : 0);
            if (sig == themeSig) return;
            themeSig = sig;
            var t = Themes[th];
            bool dark = DarkFor(th, bg);
            // A night-sky background under a light theme forces near-white ink; a dark theme keeps
            // its own ink.
            Color ink = dark && !t.dark ? new Color(.97f, .96f, 1f) : t.ink;
            root.style.backgroundImage = new StyleBackground(Background(t, bg));
            root.EnableInClassList("pm-dark", dark);
            root.parent?.EnableInClassList("pm-dark-status", dark);
            root.style.color = ink;
            foreach (var ic in inkIcons) ic.Tint = ink;
            face.Colors(ink, t.accent, new Color(ink.r, ink.g, ink.b, .14f));
            time.style.color = ink;
            sub.style.color = new Color(ink.r, ink.g, ink.b, .72f);
            done.style.color = new Color(ink.r, ink.g, ink.b, .72f);
            playLabel.style.color = ink;
            dotOn = t.accent;
            dotOff = new Color(ink.r, ink.g, ink.b, .18f);
            // Only the class for the current face is left on faceBox.
            for (int i = 0; i < FaceNames.Length; i++) faceBox.EnableInClassList("fc-face-" + i, i == faceIdx);
            // The flip face replaces the drawn face.
            face.EnableInClassList("hidden", faceIdx == 1);
            flip.EnableInClassList("hidden", faceIdx != 1);
        }

        /// <summary>
        /// The cache key is theme name plus kind. The truthiness check rebuilds a cached texture
        /// that Unity has destroyed.
        /// </summary>
        static Texture2D Background(Theme t, int kind)
        {
            string key = t.name + "|" + kind;
            Texture2D tex;
            if (bgTex.TryGetValue(key, out tex) && tex) return tex;
            tex = new Texture2D(256, 512, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.name = "FocusBg_" + key;
            var px = new Color32[256 * 512];
            // The seed depends only on kind and the length of the theme name. Kind 2 with a
            // two-character name gives seed 196, so themes whose names are the same length get the
            // same stars.
            var rnd = new System.Random(kind * 97 + t.name.Length);
            for (int y = 0; y < 512; y++)
            {
                // Row 0 of a Texture2D is the bottom, so u runs from 1 at y=0 to 0 at y=511, which
                // puts t.top at the top of the image.
                float u = 1f - y / 511f;
                var bgc = Color.Lerp(t.top, t.bottom, u);
                for (int x = 0; x < 256; x++)
                {
                    var c = bgc;
                    if (kind == 0) // dot grid, every other row offset; dots grow along the gradient
                    {
                        const float s = 12f;
                        // Cells are 12 px. On odd rows the centre moves onto the cell edge, half a
                        // cell over. For x=20, even rows give centre 18 and odd rows give 24.
                        float cx = (Mathf.Floor(x / s) + .5f) * s, cy = (Mathf.Floor(y / s) + .5f) * s;
                        if ((int)(y / s) % 2 == 1) cx = Mathf.Floor(x / s + .5f) * s;
                        // The radius grows from 0.6 to 3.6 px from top to bottom, following the
                        // smoothed gradient.
                        float rad = Mathf.Lerp(.6f, 3.6f, Mathf.SmoothStep(0f, 1f, u));
                        float d = Mathf.Sqrt((x + .5f - cx) * (x + .5f - cx) + (y + .5f - cy) * (y + .5f - cy));
                        // Coverage is full up to rad-0.5 and fades to zero over one pixel. For
                        // example, rad 3 at distance 3 gives 0.5, which is then blended at 0.8
                        // strength.
                        float dot = Mathf.Clamp01(rad - d + .5f);
                        c = Color.Lerp(c, t.dot, dot * .8f);
                    }
                    else if (kind == 1) // graph paper: light rulings every 16, stronger every 64
                    {
                        // Pixels on multiples of 64 get the strong ruling and multiples of 16 the
                        // light one; 0 counts as both.
                        bool major = x % 64 == 0 || y % 64 == 0;
                        bool minor = x % 16 == 0 || y % 16 == 0;
                        if (major) c = Color.Lerp(c, t.dot, .55f);
                        else if (minor) c = Color.Lerp(c, t.dot, .25f);
                    }
                    px[y * 256 + x] = c;
                }
            }
            if (kind == 2) // night sky: darken light themes, then scatter seeded stars (stable per theme)
            {
                // Light themes are pulled 78% toward their ink, and dark themes keep their
                // gradient.
                for (int i = 0; i < px.Length; i++) { Color q = px[i]; px[i] = t.dark ? q : Color.Lerp(q, t.ink, .78f); }
                // Each of the 260 stars has a seeded brightness. Stars above 0.85 also get a
                // four-neighbour cross at half strength.
                for (int i = 0; i < 260; i++)
                {
                    int cx = rnd.Next(256), y = rnd.Next(512);
                    float br = (float)rnd.NextDouble();
                    var dim = Color.Lerp(new Color(1f, 1f, 1f, 1f), t.top, .3f);
                    Plot(px, 256, 512, cx, y, dim, .35f + br * .65f);
                    if (br > .85f) { Plot(px, 256, 512, cx + 1, y, dim, .5f); Plot(px, 256, 512, cx - 1, y, dim, .5f); Plot(px, 256, 512, cx, y + 1, dim, .5f); Plot(px, 256, 512, cx, y - 1, dim, .5f); }
                }
            }
            tex.SetPixels32(px);
            // No mipmaps are rebuilt, and the CPU-side copy is released, so the pixels can no
            // longer be read back.
            tex.Apply(false, true);
            bgTex[key] = tex;
            return tex;
        }

        static void Plot(Color32[] px, int w, int h, int x, int y, Color c, float a)
        {
            // Out-of-bounds points are skipped, so crosses at the image edges stay in range.
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            px[y * w + x] = Color.Lerp(px[y * w + x], c, a);
        }

        // Dark when the theme is dark or the background is the night sky.
        public static bool DarkFor(int theme, int bg) { return Themes[Mathf.Clamp(theme, 0, Themes.Length - 1)].dark || bg == 2; }
    }
}
