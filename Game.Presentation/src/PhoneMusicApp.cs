/*
 * Draws the in-game phone's music player screen on top of a MusicPlayer, which owns the playback
 * state. The constructor builds every element once and wires button callbacks straight to
 * MusicPlayer calls. The owner calls Show to open or close the screen, and calls Refresh
 * repeatedly while it is open. Refresh pulls the current track, time and mode from the player, and
 * through UpdateCover it drives the cover view, the visualizer and the mood-based background
 * theme. Theme, visualizer and cover choices live in Persistence, so every reader sees the same
 * stored values and they carry over between sessions.
 */
using Game.Core;
using Game.Presentation.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation
{
    /// <summary>
    /// 随想音乐：品牌色渐变底 + 半色调点阵，封面贴在点阵上。
    /// 选歌/播放逻辑全在 MusicPlayer，这里只负责画。
    /// </summary>
    public sealed class PhoneMusicApp
    {
        /// <summary>
        /// True between Show(true) and Show(false); UpdateCover and Refresh do no drawing work
        /// while it is false.
        /// </summary>
        public bool Open { get; private set; }

        private readonly MusicPlayer music;
        private readonly VisualElement root;
        private readonly VisualElement list;
        private readonly VisualElement listRows;
        private readonly VisualElement progBar;
        private readonly VisualElement progLine;
        private readonly VisualElement knob;
        /// <summary>
        /// Progress bar segments; Refresh lights a prefix of them in proportion to the playback
        /// fraction, so the array length sets the bar's resolution.
        /// </summary>
        private readonly VisualElement[] dashes = new VisualElement[22];
        private readonly Label title;
        private readonly Label sub;
        private readonly Label tCur;
        private readonly Label tLen;
        private readonly VisualElement modeBtn;
        private readonly Label modeText;
        private readonly UiIcon playIcon;
        private readonly UiIcon muteIcon;
        private readonly MusicCoverView coverView;
        private readonly VisualElement status;
        private readonly MusicVisualizer viz;
        private readonly VisualElement stylePanel;
        private readonly VisualElement themeRow;
        private readonly VisualElement vizRow;
        /// <summary>
        /// Cover mode: 0 shows the dancing camera render, 1 shows the track's illustration when it
        /// has one.
        /// </summary>
        private const string KeyCover = "audio.music.cover";
        /// <summary>
        /// Theme choice: -1 (the default) follows the track's mood, and 0..Themes.Length-1 picks a
        /// fixed entry of Themes.
        /// </summary>
        private const string KeyTheme = "audio.music.theme";
        private const string KeyViz = "audio.music.viz";
        /// <summary>
        /// Index the status bar had in its parent before Show(true) brought it to the front; -1
        /// means it has not been moved.
        /// </summary>
        private int statusIndex = -1;
        /// <summary>
        /// Shared by all instances and built once; the Unity null check also rebuilds them if the
        /// textures were destroyed.
        /// </summary>
        private static Texture2D dotsTex, neutralDots;
        private MusicCoverCam cam;
        /// <summary>
        /// Last texture passed to coverView.SetImage, so SetImage runs only when the source
        /// actually changes.
        /// </summary>
        private Texture shownImage;
        /// <summary>
        /// Signature of the last list build (index, playing flag, count); clearing it forces the
        /// next RefreshList to rebuild the rows.
        /// </summary>
        private string listSig = "";
        // ----- 主题色 / 律动风格 -----
        private sealed class Theme
        {
            public string name;
            public Color top, bottom, dot, ink;
            public bool dark;
        }
        /// <summary>
        /// Index 6 is the only dark entry, and ApplyTheme picks it by position for the night-type
        /// moods, so inserting or reordering entries changes that choice.
        /// </summary>
        private static readonly Theme[] Themes =
        {
            // 沿用素材图里的粉，但比之前浅一点；文字换成正黑，配它们正合适
            new Theme{ name="樱粉", top=new Color(0.98f,0.80f,0.86f), bottom=new Color(0.93f,0.66f,0.76f), dot=new Color(0.95f,0.58f,0.70f), ink=new Color(0.13f,0.11f,0.13f) },
            new Theme{ name="薄荷", top=new Color(0.82f,0.96f,0.90f), bottom=new Color(0.62f,0.88f,0.78f), dot=new Color(0.47f,0.80f,0.68f), ink=new Color(0.08f,0.20f,0.17f) },
            new Theme{ name="天空", top=new Color(0.84f,0.92f,1.00f), bottom=new Color(0.62f,0.78f,0.97f), dot=new Color(0.50f,0.68f,0.95f), ink=new Color(0.08f,0.13f,0.27f) },
            new Theme{ name="薰衣草",top=new Color(0.91f,0.87f,1.00f), bottom=new Color(0.78f,0.70f,0.95f), dot=new Color(0.68f,0.58f,0.92f), ink=new Color(0.17f,0.11f,0.27f) },
            new Theme{ name="柠檬", top=new Color(1.00f,0.97f,0.78f), bottom=new Color(0.99f,0.87f,0.52f), dot=new Color(0.98f,0.78f,0.35f), ink=new Color(0.22f,0.15f,0.05f) },
            new Theme{ name="蜜桃", top=new Color(1.00f,0.88f,0.80f), bottom=new Color(0.98f,0.72f,0.62f), dot=new Color(0.96f,0.60f,0.50f), ink=new Color(0.24f,0.10f,0.08f) },
            new Theme{ name="夜空", top=new Color(0.14f,0.15f,0.30f), bottom=new Color(0.06f,0.06f,0.14f), dot=new Color(0.30f,0.30f,0.58f), ink=new Color(0.96f,0.94f,1.00f), dark=true },
        };
        /// <summary>
        /// Signature of the theme last applied; an empty value makes the next ApplyTheme repaint
        /// even when nothing changed.
        /// </summary>
        private string themeSig = "";
        /// <summary>
        /// Halftone textures keyed by their three colors, so switching back to a theme or mood
        /// reuses the texture instead of regenerating 360x780 pixels.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Texture2D> themeTex = new System.Collections.Generic.Dictionary<string, Texture2D>();
        private static readonly string[] VizNames = { "柱状", "圆环", "波点", "关" };
        private static readonly Color Ink = new Color(0.13f, 0.11f, 0.13f);
        /// <summary>
        /// Only icons made through InkIcon land here and get retinted by ApplyTheme; icons made
        /// with plain new UiIcon, such as playIcon and the close buttons, keep their initial tint.
        /// </summary>
        private readonly System.Collections.Generic.List<UiIcon> inkIcons = new System.Collections.Generic.List<UiIcon>();
        private UiIcon InkIcon(UiIcon.Kind k, float stroke) { var i = new UiIcon(k, stroke) { Tint = Ink }; inkIcons.Add(i); return i; }

        /// <summary>
        /// statusBar may be null; Show then skips reordering the status bar. The order of the Ui
        /// calls sets the vertical layout order of the sections.
        /// </summary>
        public PhoneMusicApp(VisualElement screen, MusicPlayer m, VisualElement statusBar = null)
        {
            music = m;
            status = statusBar;

            root = Ui.Box(screen, "pm-root", "hidden");
            if (!dotsTex) dotsTex = Halftone(Themes[0].top, Themes[0].bottom, Themes[0].dot);
            if (!neutralDots) neutralDots = Halftone(Color.white, Color.white, new Color(0.82f, 0.82f, 0.82f));
            root.style.backgroundImage = new StyleBackground(dotsTex);
            // Swallows clicks inside the player so they do not reach handlers on the elements it
            // is placed in.
            root.RegisterCallback<ClickEvent>(e => e.StopPropagation());

            // ================== 顶栏（下拉条 / 图标 / 菜单）==================
            var top = Ui.Box(root, "pm-top");
            Ui.Button(top, () => Show(false), "pm-iconbtn")
                .Add(InkIcon(UiIcon.Kind.ChevronDown, 3f));
            // The logo toggles the style panel and the menu button toggles the track list; each
            // panel hides the other when opened, so at most one shows at a time.
            Ui.Button(top, () => ShowStyle(stylePanel.ClassListContains("hidden")), "pm-logo")
                .Add(new UiIcon(UiIcon.Kind.Music, 2.6f) { Tint = new Color(1f, 0.93f, 0.95f) });
            var menu = Ui.Button(top, () => ShowList(list.ClassListContains("hidden")), "pm-iconbtn", "pm-menu");
            for (int i = 0; i < 3; i++)
                Ui.Box(menu, "pm-menu-bar").pickingMode = PickingMode.Ignore;

            // 顶栏和封面之间留一块空
            Ui.Box(root, "pm-gap").pickingMode = PickingMode.Ignore;

            // 顶栏-字幕-曲名-进度条-时间 的顺序 + 间距（素材图）
            coverView = new MusicCoverView(root, OnCoverTap, neutralDots);
            // 专辑外圆律动：范围/幅度跟着封面框的真实大小（Tick 里重排）
            viz = new MusicVisualizer(music, root, coverView.Root);
            // Restores the saved visualizer mode, 0 by default, before the first frame.
            viz.SetMode(Persistence.GetInt(KeyViz, 0));
            title = Ui.Text(root, "", "pm-title");
            sub = Ui.Text(root, "", "pm-sub");

            progBar = Ui.Box(root, "pm-prog");
            var dashRow = Ui.Box(progBar, "pm-dashes");
            dashRow.pickingMode = PickingMode.Ignore;
            for (int i = 0; i < this.dashes.Length; i++)
            {
                var dash = Ui.Box(dashRow, "pm-dash");
                dash.pickingMode = PickingMode.Ignore;
                // Alternating ±12° tilt gives the segments a zigzag look; it has no effect on the
                // progress logic.
                dash.style.rotate = new StyleRotate(new Rotate(new Angle(i % 2 == 0 ? -12f : 12f)));
                this.dashes[i] = dash;
            }
            progLine = Ui.Box(progBar, "pm-line");
            progLine.pickingMode = PickingMode.Ignore;
            knob = Ui.Box(progBar, "pm-knob");
            knob.pickingMode = PickingMode.Ignore;
            // 点哪跳哪；旋钮只是标记
            progBar.RegisterCallback<PointerDownEvent>(e =>
            {
                // The width is read at click time, after layout. The w > 1 guard avoids dividing
                // by a zero width before layout has run.
                float w = progBar.resolvedStyle.width;
                // Seek receives a fraction of the bar: a click at x=150 on a 300-wide bar seeks to
                // 0.5.
                if (w > 1f && music.HasTracks) music.Seek(e.localPosition.x / w);
                e.StopPropagation();
            });
            var times = Ui.Box(root, "pm-times");
            times.pickingMode = PickingMode.Ignore;
            tCur = Ui.Text(times, "00:00", "pm-time");
            Ui.Text(times, "@youpa.radio", "pm-handle");
            tLen = Ui.Text(times, "00:00", "pm-time");

            // ================== 播放控制 ==================
            var ctr = Ui.Box(root, "pm-ctr");
            modeBtn = Ui.Button(ctr, CycleMode, "pm-mode");
            modeText = Ui.Text(modeBtn, "", "pm-mode-text");

            Ui.Button(ctr, () => music.Step(-1), "pm-skip")
                .Add(InkIcon(UiIcon.Kind.Prev, 3f));
            var play = Ui.Button(ctr, () =>
            {
                if (music.HasTracks) music.Toggle();
                else Hud.Toast("曲子还没下载好");
            }, "pm-play");
            playIcon = new UiIcon(UiIcon.Kind.Play, 3.2f) { Tint = Ink };
            play.Add(playIcon);
            Ui.Button(ctr, () => music.Step(1), "pm-skip")
                .Add(InkIcon(UiIcon.Kind.Next, 3f));
            var mute = Ui.Button(ctr, () => music.Muted = !music.Muted, "pm-mode", "pm-mute");
            muteIcon = InkIcon(UiIcon.Kind.Sound, 2.4f);
            mute.Add(muteIcon);

            // 下半另一块：按钮和底部留一段（素材图很空）
            Ui.Box(root, "pm-gap", "pm-gap-bottom").pickingMode = PickingMode.Ignore;

            // ================== 歌单（右上菜单打开）==================
            list = Ui.Box(root, "pm-list", "hidden");
            var head = Ui.Box(list, "pm-list-head");
            Ui.Text(head, "歌单", "pm-list-title");
            Ui.Button(head, () => ShowList(false), "pm-iconbtn")
                .Add(new UiIcon(UiIcon.Kind.Close, 3f) { Tint = Ink });
            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("pm-list-scroll");
            list.Add(scroll);
            listRows = scroll.contentContainer;

            // ================== 风格（主题色 / 律动）==================
            stylePanel = Ui.Box(root, "pm-list", "pm-style", "hidden");
            var sh = Ui.Box(stylePanel, "pm-list-head");
            Ui.Text(sh, "风格", "pm-list-title");
            Ui.Button(sh, () => ShowStyle(false), "pm-iconbtn")
                .Add(new UiIcon(UiIcon.Kind.Close, 3f) { Tint = Ink });
            Ui.Text(stylePanel, "颜色", "pm-style-label");
            themeRow = Ui.Box(stylePanel, "pm-chips");
            // Each chip's userData holds its value (-1 for the automatic chip), and MarkChips
            // compares it with the stored setting to highlight the active chip.
            Chip(themeRow, "自动", new Color(1f, 1f, 1f), () => SetTheme(-1)).userData = -1;
            for (int i = 0; i < Themes.Length; i++)
            {
                // Copies the loop variable so each lambda captures its own index rather than the
                // final value of i.
                int k = i;
                Chip(themeRow, Themes[i].name, Themes[i].dot, () => SetTheme(k)).userData = k;
            }
            Ui.Text(stylePanel, "律动", "pm-style-label");
            vizRow = Ui.Box(stylePanel, "pm-chips");
            for (int i = 0; i < VizNames.Length; i++)
            {
                int k = i;
                Chip(vizRow, VizNames[i], Color.clear, () => SetViz(k)).userData = k;
            }
        }

        /// <summary>
        /// A fully transparent swatch (alpha 0), as the visualizer chips use, skips the color dot
        /// and leaves only the label.
        /// </summary>
        private VisualElement Chip(VisualElement parent, string label, Color swatch, System.Action onClick)
        {
            var b = Ui.Button(parent, onClick, "pm-chip");
            if (swatch.a > 0f)
            {
                var dot = Ui.Box(b, "pm-chip-swatch");
                dot.pickingMode = PickingMode.Ignore;
                dot.style.backgroundColor = new StyleColor(swatch);
            }
            Ui.Text(b, label, "pm-chip-text");
            return b;
        }

        private void ShowStyle(bool on)
        {
            stylePanel.EnableInClassList("hidden", !on);
            if (on) { ShowList(false); MarkChips(); }
        }

        /// <summary>
        /// Stores the choice and only invalidates themeSig; the new colors appear on the next
        /// UpdateCover, which ApplyTheme runs from.
        /// </summary>
        private void SetTheme(int i)
        {
            Persistence.SetInt(KeyTheme, i);
            themeSig = "";                 // 强制重画一次背景
            MarkChips();
            Hud.Toast(Loc.T("颜色") + "：" + Loc.T(i < 0 ? "跟着歌走" : Themes[i].name));
        }

        private void SetViz(int i)
        {
            Persistence.SetInt(KeyViz, i);
            // Unlike the theme, the visualizer mode is pushed to viz at once as well as stored.
            viz.SetMode(i);
            MarkChips();
            Hud.Toast(Loc.T("律动") + "：" + Loc.T(VizNames[i]));
        }

        /// <summary>
        /// Reads the settings back from Persistence rather than from a field, so the highlight
        /// always matches what is stored.
        /// </summary>
        private void MarkChips()
        {
            int t = Persistence.GetInt(KeyTheme, -1), v = Persistence.GetInt(KeyViz, 0);
            foreach (var c in themeRow.Children()) c.EnableInClassList("on", c.userData is int k && k == t);
            foreach (var c in vizRow.Children()) c.EnableInClassList("on", c.userData is int k && k == v);
        }

        /// <summary>按歌曲情绪换一套底色 + 点阵。选了固定配色（<see cref="Themes"/>）就听它的。
        /// </summary>
        private void ApplyTheme(string mood, Color moodColor)
        {
            // Resolution order: a valid stored index wins, then the two night moods map to the
            // dark theme, and otherwise a palette is derived from moodColor. Out-of-range indexes
            // fall through to the mood.
            int pick = Persistence.GetInt(KeyTheme, -1);
            Theme t;
            if (pick >= 0 && pick < Themes.Length) t = Themes[pick];
            else if (mood == "深夜" || mood == "星云") t = Themes[6];
            else
            {
                // 情绪色渐变底 + 点阵
                t = new Theme
                {
                    name = "auto:" + mood,
                    top = Color.Lerp(moodColor, Color.white, 0.70f),
                    bottom = Color.Lerp(moodColor, Color.white, 0.35f),
                    dot = Color.Lerp(moodColor, Color.white, 0.12f),
                    ink = Color.Lerp(moodColor, Ink, 0.85f),
                };
            }

            // Including pick and mood means switching between two moods with the same palette
            // still repaints, while repeated calls with identical inputs return early.
            string sig = t.name + pick + mood;
            if (sig == themeSig) return;
            themeSig = sig;

            // The key is built from the colors alone, so different moods that map to the same
            // colors share one texture.
            string key = t.top + "|" + t.bottom + "|" + t.dot;
            if (!themeTex.TryGetValue(key, out var tex)) themeTex[key] = tex = Halftone(t.top, t.bottom, t.dot);
            root.style.backgroundImage = new StyleBackground(tex);
            // The pm-dark class and the status bar's pm-dark-status class follow the theme's dark
            // flag; only Themes[6] sets it.
            root.EnableInClassList("pm-dark", t.dark);
            // 字体和图标跟着底色走
            root.style.color = new StyleColor(t.ink);
            title.style.color = new StyleColor(t.ink);
            foreach (var ic in inkIcons) ic.Tint = t.ink;
            foreach (var d in dashes) d.style.backgroundColor = new StyleColor(t.ink);
            // 状态栏也跟着换底色
            root.parent?.EnableInClassList("pm-dark-status", t.dark);
            // The visualizer gets both the ink color and the raw mood color, not the lightened
            // background colors.
            viz.SetColors(t.ink, moodColor);
        }

        /// <summary>
        /// Clears themeSig, shownImage and shownTrack on every call so the next UpdateCover resends
        /// the track, image and theme even if the track did not change while closed.
        /// </summary>
        public void Show(bool on)
        {
            Open = on;
            root.EnableInClassList("hidden", !on);
            root.parent?.EnableInClassList("pm-on", on);
            // 打开时把状态栏提到最前，关掉再放回原来的顺序
            if (status != null && status.parent != null)
            {
                // The index is recorded only on the first open and restored only when one was
                // recorded, so repeated Show(true) or Show(false) calls do not move the status bar
                // twice.
                if (on && statusIndex < 0) { statusIndex = status.parent.IndexOf(status); status.BringToFront(); }
                else if (!on && statusIndex >= 0) { status.parent.Insert(statusIndex, status); statusIndex = -1; }
            }
            if (!on)
            {
                ShowList(false);
                ShowStyle(false);
                root.parent?.RemoveFromClassList("pm-dark-status");
            }
            themeSig = "";
            // The cover camera is created lazily on first open and then kept; UpdateCover only
            // toggles its Active flag afterwards.
            if (on && !cam) cam = MusicCoverCam.Create();
            shownImage = null;
            shownTrack = -1;
            UpdateCover();
        }

        /// <summary>插画/她在跳舞之间切换。</summary>
        private void OnCoverTap()
        {
            // Flips between the two cover modes; any stored value other than 1 counts as 0.
            int next = Persistence.GetInt(KeyCover, 0) == 1 ? 0 : 1;     // 0 动态角色 / 1 插画
            Persistence.SetInt(KeyCover, next);
            var t = music.Current;
            // noImg only changes the toast text; the setting still flips, and UpdateCover keeps
            // the camera image because useArt also requires the track to have art.
            bool noImg = next == 1 && (t == null || !t.Art);
            Hud.Toast(next == 1 ? (noImg ? "这首还没有封面插画" : "封面：插画") : "封面：她在跳舞");
            UpdateCover();
        }

        private int shownTrack = -1;

        /// <summary>
        /// Runs from Show and Refresh. The camera's Active and Dancing flags are set before the
        /// Open check, so closing the screen turns the camera off.
        /// </summary>
        private void UpdateCover()
        {
            var tr = music.Current;
            // Art is used only when the screen is open, the track has an image and cover mode is
            // 1; in every other case the camera render is used.
            bool useArt = Open && tr != null && tr.Art && Persistence.GetInt(KeyCover, 0) == 1;
            // 关着的时候一律不渲染：界面关着就看不到，每帧渲一张会让整体帧率大幅下降
            if (cam)
            {
                cam.Active = Open && !useArt;
                cam.Dancing = music.Playing;
            }
            if (!Open) return;
            // 换歌时才换配色和贴纸，不每帧做
            if (music.Index != shownTrack)
            {
                shownTrack = music.Index;
                string m = tr != null ? tr.mood : "";
                coverView.SetTrack(music.Index, MoodColor(m), tr != null ? tr.title.ToLowerInvariant() : "", MoodSticker(m));
            }
            // img is null when art is not used and no camera exists; SetImage then receives null.
            var img = useArt ? (Texture)tr.Art : (cam ? cam.Texture : null);
            if (img != shownImage) { shownImage = img; coverView.SetImage(img); }
            coverView.SwitchIcon.Icon = useArt ? UiIcon.Kind.Female : UiIcon.Kind.Image;
            ApplyTheme(tr != null ? tr.mood : "", MoodColor(tr != null ? tr.mood : ""));
            // The visualizer is laid out from the cover frame's current center and size, and the
            // cover reads the visualizer's bass level, so viz.Tick must run before coverView.Tick.
            viz.Tick(coverView.FrameCenter, coverView.FrameSize);
            coverView.Tick(music.Playing, viz.Bass);
        }

        /// <summary>把每首歌的情绪映射到一个色调；季节/天象也各给一个色相。</summary>
        private static Color MoodColor(string mood) => mood switch
        {
            "早上" => new Color(1.00f, 0.78f, 0.42f),
            "专注" => new Color(0.56f, 0.77f, 1.00f),
            "雨天" => new Color(0.50f, 0.72f, 0.79f),
            "睡前" => new Color(0.66f, 0.61f, 0.91f),
            "休息" => new Color(0.89f, 0.65f, 0.48f),
            "深夜" => new Color(0.42f, 0.48f, 0.82f),
            "做饭" => new Color(1.00f, 0.62f, 0.48f),
            "轻快" => new Color(1.00f, 0.82f, 0.30f),

            // 季节/天象，给一个色相就行
            "春天" => new Color(1.00f, 0.70f, 0.81f),
            "夏天" => new Color(0.50f, 0.85f, 0.91f),
            "秋天" => new Color(0.90f, 0.54f, 0.31f),
            "冬天" => new Color(0.78f, 0.88f, 0.97f),
            "极光" => new Color(0.44f, 0.89f, 0.72f),
            "月球" => new Color(0.79f, 0.81f, 0.85f),
            "星云" => new Color(0.76f, 0.49f, 0.90f),

            // 兜底
            _ => new Color(0.95f, 0.48f, 0.65f),
        };

        /// <summary>封面贴纸跟着情绪换（咖啡 / 铅笔 / 下雨天 / 月亮 / 锅铲 / 爱心…）。
        /// 没对上的就兜底用默认的音符。</summary>
        private static UiIcon.Kind MoodSticker(string mood) => mood switch
        {
            "早上" or "休息" or "冬天" => UiIcon.Kind.Coffee,
            "专注" => UiIcon.Kind.Pencil,
            "雨天" => UiIcon.Kind.Rain,
            "睡前" or "深夜" or "月球" => UiIcon.Kind.Moon,
            "做饭" => UiIcon.Kind.Pot,
            "春天" => UiIcon.Kind.Heart,
            _ => UiIcon.Kind.Music
        };

        /// <summary>
        /// Opening clears listSig so the rows are rebuilt even if the signature is unchanged since
        /// the last build.
        /// </summary>
        private void ShowList(bool on)
        {
            list.EnableInClassList("hidden", !on);
            if (on) { stylePanel.EnableInClassList("hidden", true); listSig = ""; RefreshList(); }
        }

        private void CycleMode()
        {
            // Steps through enum values 0, 1 and 2 and wraps from 2 back to 0, so this assumes the
            // mode enum has exactly three values numbered from 0.
            music.PlayMode = (MusicPlayer.Mode)(((int)music.PlayMode + 1) % 3);
            Hud.Toast(ModeName(music.PlayMode));
        }

        private static string ModeName(MusicPlayer.Mode m) => m switch
        {
            MusicPlayer.Mode.Shuffle => "随机播放",
            MusicPlayer.Mode.RepeatOne => "单曲循环",
            _ => "列表循环"
        };

        private static string ModeShort(MusicPlayer.Mode m) => m switch
        {
            MusicPlayer.Mode.Shuffle => "RND",
            MusicPlayer.Mode.RepeatOne => "ONE",
            _ => "ALL"
        };

        /// <summary>
        /// The title switches to a smaller style when it is longer than 14 characters, and the
        /// subtitle shows the loading text in place of the mood while music.Loading is true.
        /// </summary>
        public void Refresh()
        {
            if (!Open) return;
            UpdateCover();

            var t = music.Current;
            bool has = music.HasTracks && t != null && t.Ready;
            title.text = has ? t.title.ToUpperInvariant() : "NO MUSIC YET";
            title.EnableInClassList("pm-title-long", title.text.Length > 14);
            sub.text = has && music.Loading ? Loc.T("正在加载…")
                : has ? (string.IsNullOrEmpty(t.mood) ? "YouPA Radio" : "YouPA Radio · " + Loc.T(t.mood))
                : Loc.T("曲子还没下载好");

            playIcon.Icon = music.Playing ? UiIcon.Kind.Pause : UiIcon.Kind.Play;
            modeText.text = ModeShort(music.PlayMode);
            muteIcon.Icon = music.Muted ? UiIcon.Kind.Mute : UiIcon.Kind.Sound;
            modeBtn.tooltip = ModeName(music.PlayMode);

            float len = music.Length, cur = music.Time;
            // frac stays 0 when there is no ready track or the length is 0, which also avoids a
            // division by zero.
            float frac = has && len > 0 ? Mathf.Clamp01(cur / len) : 0f;
            tCur.text = Mmss(cur);
            tLen.text = Mmss(len);

            // 进度条是一条虚线：前半截实的，后半截断开；旋钮跟着走
            int lit = Mathf.RoundToInt(frac * dashes.Length);
            // For example, frac 0.5 gives lit = round(0.5·22) = 11, so segments 0–10 stay solid
            // and 11–21 get the "off" class.
            for (int i = 0; i < dashes.Length; i++) dashes[i].EnableInClassList("off", i >= lit);
            // The knob is placed by percentage of the bar width, so it needs no resolved layout
            // size.
            knob.style.left = new StyleLength(new Length(frac * 100f, LengthUnit.Percent));

            // The list refreshes only while visible, and RefreshList itself returns early unless
            // the signature changed.
            if (!list.ClassListContains("hidden")) RefreshList();
        }

        private void RefreshList()
        {
            // Changes in a track's Ready or locked state do not alter this signature; the rows
            // pick them up only on the next rebuild.
            string sig = music.Index + ":" + music.Playing + ":" + music.Count;
            if (sig == listSig) return;
            listSig = sig;
            listRows.Clear();
            for (int i = 0; i < music.Count; i++)
            {
                var tr = music.Get(i);
                // Per-iteration copies of i and tr are captured by the click lambda below.
                int idx = i;
                var row = Ui.Box(listRows, "pm-row");
                row.EnableInClassList("on", i == music.Index);
                row.EnableInClassList("missing", !tr.Ready);
                row.EnableInClassList("locked", music.Locked(i));
                row.RegisterCallback<ClickEvent>(e =>
                {
                    // Tracks that are not ready only toast; ready ones play only when Member.Check
                    // returns true for the track's member flag, and the list then closes.
                    if (!tr.Ready) Hud.Toast("这首还没下载好");
                    else if (Member.Check(tr.member, "音乐")) { music.Play(idx); ShowList(false); }
                    e.StopPropagation();
                });
                // One-based, two-digit numbers: index 0 shows as "01".
                Ui.Text(row, (i + 1).ToString("00"), "pm-row-no");
                var col = Ui.Box(row, "pm-row-col");
                col.pickingMode = PickingMode.Ignore;
                Ui.Text(col, tr.title, "pm-row-title");
                Ui.Text(col, tr.Ready
                    ? (string.IsNullOrEmpty(tr.mood) ? "" : Loc.T(tr.mood) + "  ·  ") + (tr.Seconds > 0 ? Mmss(tr.Seconds) : "")
                    : "还没下载", "pm-row-sub");
                // The two lines below add, if present, the member tag and the wave icon that marks
                // the row currently playing.
                if (tr.member) Ui.Text(row, "会员", "pm-row-tag");
                if (i == music.Index && music.Playing)
                    row.Add(new UiIcon(UiIcon.Kind.Wave, 2.4f) { Tint = Ink });
            }
        }

        /// <summary>
        /// Negative inputs clamp to 0 and fractions are dropped: 125.7 gives "02:05" and -3 gives
        /// "00:00".
        /// </summary>
        private static string Mmss(float s)
        {
            int i = Mathf.Max(0, Mathf.FloorToInt(s));
            return $"{i / 60:00}:{i % 60:00}";
        }

        // 点阵按半色调做（v 是这一行在整张图里的高度）：
        //   每隔 12px 一个点，奇数行横移半个间距；半径从中间的 0.6 平滑变大到上下两端的 4.32。
        private static Texture2D Halftone(Color top, Color bottom, Color dotColor)
        {
            // A fixed 360x780 texture with a 12px dot grid; the background image stretches it to
            // the screen.
            const int W = 360, H = 780, SP = 12;
            var t = new Texture2D(W, H, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "MusicHalftone"
            };
            var px = new Color32[W * H];
            for (int y = 0; y < H; y++)
            {
                // v runs from 0 at pixel row 0 toward 1, and the background lerps from bottom to
                // top along it, so row 0 takes the bottom color.
                float v = (float)y / H;
                Color bg = Color.Lerp(bottom, top, v);
                for (int x = 0; x < W; x++)
                {
                    int row = y / SP;
                    // Odd grid rows shift by half a spacing (6px), which staggers the dots.
                    float off = (row % 2) * SP * 0.5f;
                    // Snaps x to the nearest dot column center; in an odd row, x=0 gives
                    // floor(6/12)·12 + 6 − 6 = 0, so those dots sit on the left edge.
                    float cx = Mathf.Floor((x + off) / SP) * SP + SP * 0.5f - off;
                    float cy = row * SP + SP * 0.5f;
                    // The radius is smallest at mid-height (v=0.5 gives 0.6) and grows smoothly to
                    // 4.32 at the top and bottom edges (v=0 gives |−0.5|·2 = 1).
                    float r = Mathf.Lerp(0.6f, 4.32f, Mathf.SmoothStep(0f, 1f, Mathf.Abs(v - 0.5f) * 2f));
                    float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    // Coverage falls linearly over one pixel at the dot edge: d=0 with r=0.6 gives
                    // 1.1, clamped to 1, and d=r+0.5 gives 0.
                    float cov = Mathf.Clamp01(r - d + 0.5f);   // 抗锯齿
                    px[y * W + x] = Color.Lerp(bg, dotColor, cov);
                }
            }
            t.SetPixels32(px);
            t.Apply();
            return t;
        }
    }
}
