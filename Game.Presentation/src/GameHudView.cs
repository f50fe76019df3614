using System;
using System.Collections.Generic;
using Game.Contracts;
using Game.Core;
using Game.Presentation.Audio;
using Game.Presentation.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Screen = UnityEngine.Device.Screen;

namespace Game.Presentation {
    /// <summary>游戏内 HUD：时间条、活动条、镜头栏、呼机按钮、番茄卡、音乐条、倍速条、提示。</summary>
    public sealed class GameHudView : MonoBehaviour {
        [Tooltip("进游戏先显示开始画面")]
        public bool showStartScreen = true;
        public string gameTitle = "Sakura Study";
        public string gameSubtitle = "太空站里的小日子";

        private UIDocument doc;
        private PanelSettings panel;
        private VisualElement root;
        private Label day, clockText, actTitle, actTime, pomoTime, pomoSub, pomoCount, pomoMainLabel;
        private Label musicTitle, toastText, tip;
        private VisualElement[] speedBtns;
        private readonly float[] speeds = { 0f, 1f, 2f, 4f };
        private RingProgress pomoRing;
        private UiIcon pomoMainIcon, soundIcon, musicPlayIcon;
        private VisualElement pomoCard, pomoClose, toast, musicBar;
        private bool pomoVisible = true;
        private readonly Panel[] panels = new Panel[8];
        private int open = -1;
        private MusicPlayer music;
        private AmbienceMixer mixer;
        private GameSettings settings;
        private VisualElement phoneBtn, msgBadge;
        private Label msgBadgeText;
        private TogetherCards cards;
        private VisualElement panelLayer, popLayer, bubble, startScreen;
        private Label bubbleText;
        private float bubbleUntil;

        /// <summary>开始画面还在显示，气泡让位给它。</summary>
        public bool StartScreenVisible => startScreen != null && !startScreen.ClassListContains("hidden");
        private CameraDirector director;
        private VisualElement camPill, camAuto, camFade;
        private readonly VisualElement[] leaks = new VisualElement[4];
        private VisualElement lensLayer;
        private Label camLabel;
        private Texture2D leakTex;
        private int cleanFrame = -10;

        /// <summary>在桌面上也按手机界面排版（调试用）。</summary>
        public static bool DevMobileUi;
        private const float MobileUiScale = 1.5f;
        private Vector2Int lastScreen;
        private Rect lastSafe;

        private string startSig = "";
        private VisualElement googleBtn, voiceBtn, accountRow;
        private Label accountText, accountAction, accountDelete;
        private float deleteConfirmUntil;
        private readonly Label[] herTags = new Label[3];
        private readonly Label[] herSeps = new Label[2];
        private readonly List<string> herList = new List<string>(3);
        private UiIcon herIcon;
        private static readonly Color LampOnCol = C(240, 190, 76);
        private static readonly Color LampOffCol = C(118, 122, 140);
        private static readonly Color SleepyTint = new Color(0.66f, 0.78f, 1f);
        private static readonly Color HungryTint = new Color(1f, 0.78f, 0.5f);
        private static readonly Color HappyTint = new Color(1f, 0.86f, 0.9f);

        private void Awake() {
            panel = ScriptableObject.CreateInstance<PanelSettings>();
            panel.name = "GameHud Panel";
            panel.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            panel.referenceResolution = new Vector2Int(1920, 1080);
            panel.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            panel.match = 0.5f;
            panel.sortingOrder = 10; // 画在房间图纸上面
            panel.themeStyleSheet = ScriptableObject.CreateInstance<ThemeStyleSheet>();
            doc = gameObject.AddComponent<UIDocument>();
            doc.panelSettings = panel;
            music = GetComponent<MusicPlayer>();
            if (!music) music = gameObject.AddComponent<MusicPlayer>();
            if (!GetComponent<PersonalAgent>()) gameObject.AddComponent<PersonalAgent>();
            if (!GetComponent<Planner>()) gameObject.AddComponent<Planner>();
            if (!GetComponent<DailyBrief>()) gameObject.AddComponent<DailyBrief>();
            if (!GetComponent<WeatherService>()) gameObject.AddComponent<WeatherService>();
            mixer = GetComponent<AmbienceMixer>();
            if (!mixer) mixer = gameObject.AddComponent<AmbienceMixer>();
            settings = GetComponent<GameSettings>();
            if (!settings) settings = gameObject.AddComponent<GameSettings>();
            settings.UiScaleChanged = (s) => {
                // 手机的字要大：界面比设置里的尺寸再放大 1.5 倍。
                float k = MobileUi ? s * MobileUiScale : s;
                bool port = MobileUi && Screen.height > Screen.width;
                panel.referenceResolution = port
                    ? new Vector2Int(Mathf.RoundToInt(1080f / k), Mathf.RoundToInt(1920f / k))
                    : new Vector2Int(Mathf.RoundToInt(1920f / k), Mathf.RoundToInt(1080f / k));
                if (MobileUi) panel.match = port ? 0f : 1f;
            };
            settings.UiScaleChanged(settings.uiScale);
            // 换界面皮肤：切一次标签。改设置或进度里的「界面皮肤」就会用上。
            settings.ThemeChanged = ApplyTheme;
            director = GetComponent<CameraDirector>();
            if (!director) director = gameObject.AddComponent<CameraDirector>();
            director.StartScreen = () => StartScreenVisible;
            leakTex = LeakTexture();
        }

        /// <summary>
        /// 镜头光斑贴图：一团 128×128 的白色柔光，中心最亮，往外渐渐透明。
        /// </summary>
        static Texture2D LeakTexture() {
            const int n = 128;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = "LensLeak";
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++) {
                    // 离中心的归一化距离：中心 0，边缘中点 1。
                    float nx = (x + 0.5f) / n * 2f - 1f, ny = (y + 0.5f) / n * 2f - 1f;
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(nx * nx + ny * ny));
                    a = a * a * (3f - 2f * a); // smoothstep：边缘柔一点
                    a *= a;                    // 再平方，光收得更紧
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            t.SetPixels32(px);
            t.Apply();
            return t;
        }

        private void OnEnable() {
            Events.Subscribe<CharacterSaid>(OnSaid);
            Events.Subscribe<MessageArrived>(OnMessage);
            Events.Subscribe<MessageReplied>(OnReplied);
            if (doc == null) return; // UIDocument 还没建好
            Build();
        }

        void OnDisable() {
            Events.Unsubscribe<CharacterSaid>(OnSaid);
            Events.Unsubscribe<MessageArrived>(OnMessage);
            Events.Unsubscribe<MessageReplied>(OnReplied);
        }

        private void OnReplied(MessageReplied e) {
            // 玩家选了第一个选项：顺手打开「一起」面板。
            if (e.kind == "ask.goal" && e.option == 0 && open != 4) Toggle(4);
        }

        private void OnMessage(MessageArrived e) {
            // 消息面板没开、也不在开始画面时，提示一下。
            if (open != 6 && !StartScreenVisible) Hud.Toast("她发来一条消息", 4f);
        }

        private void OnSaid(CharacterSaid e) {
            if (bubbleText == null || string.IsNullOrEmpty(e.text)) return;
            bubbleText.text = e.text;
            bubbleUntil = Time.unscaledTime + Mathf.Max(2.5f, e.seconds);
        }

        /// <summary>手机上运行，或者在桌面上强制用手机排版。</summary>
        public static bool MobileUi => UnityEngine.Device.Application.isMobilePlatform || DevMobileUi;
        public static bool IsWeb => Application.platform == RuntimePlatform.WebGLPlayer;
        public static bool IsIOS => Application.platform == RuntimePlatform.IPhonePlayer;

        /// <summary>横竖屏或安全区变了，就重新排版。</summary>
        private void CheckOrientation(bool force = false) {
            var size = new Vector2Int(Screen.width, Screen.height);
            if (!force && size == lastScreen && Screen.safeArea == lastSafe) return;
            lastScreen = size;
            lastSafe = Screen.safeArea;
            root.EnableInClassList("portrait", size.y > size.x);
            ApplySafeArea();
            settings.UiScaleChanged(settings.uiScale);
        }

        /// <summary>界面缩进安全区里，避开刘海和圆角。</summary>
        private void ApplySafeArea() {
            Rect safe = Screen.safeArea;
            float w = Mathf.Max(1, Screen.width), h = Mathf.Max(1, Screen.height);
            root.style.left = Length.Percent(safe.xMin / w * 100f);
            root.style.right = Length.Percent((w - safe.xMax) / w * 100f);
            root.style.bottom = Length.Percent(safe.yMin / h * 100f);
            root.style.top = Length.Percent((h - safe.yMax) / h * 100f);
        }

        private void Build() {
            var host = doc.rootVisualElement;
            host.Clear();
            var sheet = Resources.Load<StyleSheet>("GameHud");
            if (sheet) host.styleSheets.Add(sheet);
            else Debug.LogWarning("[UI] GameHud.uss 没找到");
            host.StretchToParentSize();
            host.pickingMode = PickingMode.Ignore;
            root = new VisualElement();
            root.AddToClassList("hud-root");
            root.pickingMode = PickingMode.Ignore;
            host.Add(root);
            root.StretchToParentSize();
            if (MobileUi) {
                root.AddToClassList("mobile");
                CheckOrientation(true);
            }

            // 镜头漏光：四角各一团柔光，垫在最底下。
            lensLayer = Box(root, "lens-layer");
            lensLayer.pickingMode = PickingMode.Ignore;
            string[] corners = { "leak-tl", "leak-tr", "leak-bl", "leak-br" };
            for (int k = 0; k < 4; k++) {
                leaks[k] = Box(lensLayer, "leak", corners[k]);
                leaks[k].pickingMode = PickingMode.Ignore;
                leaks[k].style.backgroundImage = new StyleBackground(leakTex);
            }
            camFade = Box(root, "cam-fade");
            camFade.pickingMode = PickingMode.Ignore;

            var timeCard = Box(root, "time-card", "glass");
            day = Text(timeCard, "time-day");
            clockText = Text(timeCard, "time-clock", "medium");

            var speedPill = Box(root, "speed-pill", "glass");
            speedBtns = new VisualElement[speeds.Length];
            for (int k = 0; k < speeds.Length; k++) {
                int idx = k;
                var btn = Box(speedPill, "speed-btn");
                if (k == 0) btn.Add(new UiIcon(UiIcon.Kind.Pause, 1.9f));
                else Text(btn, "speed-label").text = string.Format("{0:0}×", speeds[k]);
                Box(btn, "speed-dash");
                btn.RegisterCallback<ClickEvent>(_ => SetSpeed(speeds[idx]));
                speedBtns[k] = btn;
            }

            var activity = Box(root, "activity");
            activity.pickingMode = PickingMode.Ignore;
            actTitle = Text(activity, "activity-title");
            actTime = Text(activity, "activity-time");

            var side = Box(root, "side");
            side.pickingMode = PickingMode.Ignore;
            phoneBtn = SideButton(side, UiIcon.Kind.Phone, "手机", PhoneButton);
            phoneBtn.AddToClassList("side-phone");
            msgBadge = Box(phoneBtn.Q(null, "round"), "side-badge", "hidden");
            msgBadge.pickingMode = PickingMode.Ignore;
            msgBadgeText = Text(msgBadge, "side-badge-text");

            var herNow = Box(root, "her-now");
            herNow.pickingMode = PickingMode.Ignore;
            Text(herNow, "her-now-caption").text = "她现在";
            var herPill = Box(herNow, "her-now-pill", "glass");
            herPill.pickingMode = PickingMode.Ignore;
            herIcon = new UiIcon(UiIcon.Kind.Smile, 1.9f);
            herPill.Add(herIcon);
            for (int k = 0; k < herTags.Length; k++) {
                if (k > 0) herSeps[k - 1] = Text(herPill, "her-now-sep");
                herTags[k] = Text(herPill, "her-now-tag");
            }
            foreach (var sep in herSeps) sep.text = "·";

            musicBar = Box(root, "music", "glass");
            musicBar.Add(new UiIcon(UiIcon.Kind.Music, 1.9f));
            musicTitle = Text(musicBar, "music-title");
            Box(musicBar, "music-sep");
            var playBtn = Box(musicBar, "music-btn");
            var playRing = Box(playBtn, "music-play-ring");
            musicPlayIcon = new UiIcon(UiIcon.Kind.Play, 1.9f);
            playRing.Add(musicPlayIcon);
            playBtn.RegisterCallback<ClickEvent>(_ => {
                if (music.HasTracks) music.Toggle();
                else Hud.Toast("还没有音乐：把音频文件放进 Assets/Game/Presentation/UI/Resources/Music", 2.5f);
            });
            var muteBtn = Box(musicBar, "music-btn");
            var muteIcon = new UiIcon(UiIcon.Kind.Sound, 1.9f);
            muteBtn.Add(muteIcon);
            muteBtn.RegisterCallback<ClickEvent>(_ => {
                music.Muted = !music.Muted;
                muteIcon.Icon = music.Muted ? UiIcon.Kind.Close : UiIcon.Kind.Sound;
            });

            pomoCard = Box(root, "pomo", "glass");
            pomoRing = new RingProgress { Thickness = 4f };
            pomoRing.AddToClassList("pomo-ring");
            pomoCard.Add(pomoRing);
            var pomoText = Box(pomoCard, "pomo-text");
            pomoText.pickingMode = PickingMode.Ignore;
            pomoTime = Text(pomoText, "pomo-time", "medium");
            pomoSub = Text(pomoText, "pomo-sub");
            pomoCount = Text(pomoText, "pomo-count");
            Box(pomoCard, "pomo-sep");
            var pomoMain = Box(pomoCard, "pomo-main");
            var mainRing = Box(pomoMain, "round", "glass");
            pomoMainIcon = new UiIcon(UiIcon.Kind.Play, 1.9f);
            mainRing.Add(pomoMainIcon);
            pomoMainLabel = Text(pomoMain, "pomo-main-label");
            mainRing.RegisterCallback<ClickEvent>(_ => PomoMain());
            pomoClose = Box(pomoCard, "pomo-close");
            pomoClose.Add(new UiIcon(UiIcon.Kind.Close, 2.2f));
            pomoClose.RegisterCallback<ClickEvent>(e => {
                Services.Get<IPomodoro>()?.Stop();
                e.StopPropagation();
            });
            // 点时间或圆环就打开番茄钟面板
            pomoText.pickingMode = PickingMode.Position;
            pomoText.RegisterCallback<ClickEvent>(_ => Toggle(0));
            pomoRing.pickingMode = PickingMode.Position;
            pomoRing.RegisterCallback<ClickEvent>(_ => Toggle(0));

            bubble = Box(root, "bubble", "hidden");
            bubble.pickingMode = PickingMode.Ignore;
            bubbleText = Text(bubble, "bubble-text");
            Box(bubble, "bubble-tail");

            camPill = Box(root, "cam-pill", "glass");
            camPill.Add(new UiIcon(UiIcon.Kind.Camera, 1.9f));
            var camPrev = Box(camPill, "cam-arrow");
            camPrev.Add(new UiIcon(UiIcon.Kind.ChevronLeft, 1.9f));
            camPrev.RegisterCallback<ClickEvent>(e => { director.Next(-1); e.StopPropagation(); });
            camLabel = Text(camPill, "cam-label");
            var camNext = Box(camPill, "cam-arrow");
            camNext.Add(new UiIcon(UiIcon.Kind.ChevronRight, 1.9f));
            camNext.RegisterCallback<ClickEvent>(e => { director.Next(1); e.StopPropagation(); });
            camAuto = Box(camPill, "cam-auto");
            Text(camAuto, "cam-auto-label").text = "自动";
            camAuto.RegisterCallback<ClickEvent>(e => { director.SetAuto(!director.Auto); e.StopPropagation(); });

            foreach (var part in new[] { timeCard, speedPill, activity, side, herNow, musicBar, pomoCard, camPill })
                part.AddToClassList("hud-part");
            phoneOpen = false;

            startScreen = Box(root, "start-screen");
            var startCol = Box(startScreen, "start-col");
            Text(startCol, "start-title", "medium").text = gameTitle;
            Text(startCol, "start-sub").text = gameSubtitle;
            var menu = Box(startCol, "start-menu");
            StartButton(menu, "开始", UiIcon.Kind.Play, true, HideStart);
            googleBtn = StartButton(menu, "使用 Google 登录", UiIcon.Kind.None, false,
                () => { Services.Get<IAccount>()?.SignInWithGoogle(); });
            var googleG = new VisualElement();
            googleG.AddToClassList("start-google-g");
            Text(googleG, "start-google-g-text").text = "G";
            googleBtn.Insert(0, googleG);
            emailBtn = StartButton(menu, "邮箱登录 / 注册", UiIcon.Kind.None, false, () => { accountSheet?.Show(true); });
            voiceBtn = StartButton(menu, "", UiIcon.Kind.Sound, false, () => {
                VoicePlayer.Enabled = !VoicePlayer.Enabled;
                RefreshStart();
            });
            StartButton(menu, "设置", UiIcon.Kind.Gear, false, () => Toggle(3));
            if (!MobileUi && !IsWeb)
                StartButton(menu, "退出", UiIcon.Kind.Close, false, Quit);

            accountRow = Box(startCol, "start-account");
            accountText = Text(accountRow, "start-account-text");
            accountAction = Text(accountRow, "start-account-action");
            accountAction.pickingMode = PickingMode.Position;
            accountAction.RegisterCallback<ClickEvent>(e => {
                var account = Services.Get<IAccount>();
                if (account == null) return;
                if (account.Busy) account.Cancel();
                else if (account.SignedIn) account.SignOut();
                deleteConfirmUntil = 0f;
                RefreshStart();
                e.StopPropagation();
            });
            accountDelete = Text(accountRow, "start-account-action", "start-account-delete");
            accountDelete.pickingMode = PickingMode.Position;
            accountDelete.RegisterCallback<ClickEvent>(e => {
                var account = Services.Get<IAccount>();
                if (account == null || !account.SignedIn) return;
                // 删账号要点两次：第一次只提示，5 秒内再点才真删
                if (Time.unscaledTime < deleteConfirmUntil) {
                    deleteConfirmUntil = 0f;
                    account.DeleteAccount();
                } else deleteConfirmUntil = Time.unscaledTime + 5f;
                RefreshStart();
                e.StopPropagation();
            });
            startSig = "";
            RefreshStart();
            Text(startScreen, "start-foot").text = "角色模型 ©Mira Tan   ·   字体 思源黑体（SIL OFL）";
            startScreen.EnableInClassList("hidden", !showStartScreen);
            root.EnableInClassList("starting", showStartScreen);

            panelLayer = Box(root, "panel-layer");
            panelLayer.pickingMode = PickingMode.Ignore;
            panels[0] = new PomodoroPanel(() => Toggle(-1), () => { pomoVisible = true; Toggle(-1); });
            panels[1] = new SchedulePanel(() => Toggle(-1));
            panels[2] = new SoundPanel(() => Toggle(-1), music, mixer, settings);
            panels[3] = new SettingsPanel(() => Toggle(-1), settings, music, mixer);
            panels[4] = new TogetherPanel(() => Toggle(-1));
            panels[5] = new StationPanel(() => Toggle(-1));
            panels[6] = new MessagesPanel(() => Toggle(-1));
            panels[7] = new PosePanel(() => Toggle(-1));
            accountSheet = new AccountSheet(root);
            foreach (var pane in panels) {
                pane.Root.AddToClassList("hidden");
                panelLayer.Add(pane.Root);
            }
            BuildPhone();
            popLayer = Box(root, "pop-layer", "hidden");
            popLayer.RegisterCallback<ClickEvent>(e => { if (e.target == popLayer) GDropdown.Close(); });
            GDropdown.Layer = popLayer;
            open = -1;
            ApplyTheme(settings.theme);
            toast = Box(root, "toast");
            toast.pickingMode = PickingMode.Ignore;
            toastText = Text(toast, "toast-text");
            tip = Text(root, "tip");
            tip.AddToClassList("hidden");
            cards = new TogetherCards(root, () => StartScreenVisible, () => Toggle(4));
        }

        private static VisualElement Box(VisualElement parent, params string[] classes) {
            var el = new VisualElement();
            foreach (string cls in classes) el.AddToClassList(cls);
            parent.Add(el);
            return el;
        }

        private static Label Text(VisualElement parent, params string[] classes) {
            var label = new Label();
            label.pickingMode = PickingMode.Ignore;
            foreach (string cls in classes) label.AddToClassList(cls);
            parent.Add(label);
            return label;
        }

        private bool phoneOpen;
        /// <summary>呼机界面里的音乐小应用。只在呼机里存在。</summary>
        private PhoneMusicApp musicApp;
        /// <summary>会员说明，只在呼机里弹出。</summary>
        private Game.Presentation.UI.MemberSheet memberSheet;
        /// <summary>锁屏上的天气小字。</summary>
        private Game.Presentation.UI.WeatherGlyph lockGlyph;
        private Label lockWeather;
        private VisualElement lockWeatherRow;
        /// <summary>账号面板：邮箱登录、注册。</summary>
        private Game.Presentation.UI.AccountSheet accountSheet;
        private VisualElement friendsBadge, emailBtn;
        private Label friendsBadgeText;
        /// <summary>界面是从呼机里藏起来的，点屏幕要显示回来。</summary>
        private bool hiddenByPhone;
        /// <summary>换装小应用。</summary>
        private PhoneDressApp dressApp;
        /// <summary>「朋友」小应用。</summary>
        private PhoneFriendsApp friendsApp;
        /// <summary>动态壁纸小应用。</summary>
        private PhoneWallpaperApp wallpaperApp;
        /// <summary>专注·场景小应用。</summary>
        private PhoneFocusApp focusApp;
        /// <summary>天气小应用。</summary>
        private PhoneWeatherApp weatherApp;
        /// <summary>日历小应用。</summary>
        private PhoneCalendarApp calendarApp;
        /// <summary>备忘录小应用。</summary>
        private PhoneMemoApp memoApp;
        /// <summary>呼机外观：机身、按键、壁纸。</summary>
        private PhoneLook look;
        private Game.Contracts.PomodoroPhase lastPhase;
        private static Texture2D wallDayTex, wallNightTex, phoneShadowTex, phoneGlareTex;
        private VisualElement phone, phoneHolder, phoneScrim, wallNight, appBadge, lightsTile, busyApp, pwBtn, notif;
        private Label phoneTime, phoneClock, phoneDay, phoneAct, appBadgeText, pwTime, pwSub, pwCount, notifTime, notifText;
        private RingProgress pwRing;
        private UiIcon pwBtnIcon;

        private void ShowPhone(bool on, bool instant = false) {
            if (phoneHolder == null) return;
            if (on == phoneOpen) { if (!on && instant) phoneHolder.AddToClassList("hidden"); return; }
            phoneOpen = on;
            if (!on) {
                musicApp?.Show(false);
                dressApp?.Show(false);
                friendsApp?.Show(false);
                wallpaperApp?.Show(false);
                focusApp?.Show(false);
                weatherApp?.Show(false);
                calendarApp?.Show(false);
                memoApp?.Show(false);
                memberSheet?.Show(false);
            } else look?.Kick();
            root.EnableInClassList("phone-open", on);
            root.EnableInClassList("more-open", on);
            phoneScrim.EnableInClassList("hidden", !on);
            if (on) {
                if (open >= 0) Toggle(-1);             // 手机出现时，其他面板收起
                Game.Presentation.UI.GDropdown.Close();
                RefreshPhone(Services.Get<IDayClock>(), Services.Get<IMessages>()?.Unread ?? 0);
                phoneHolder.RemoveFromClassList("hidden");
                // 先让它出现，下一帧再滑上去，否则没有滑入动画
                phoneHolder.schedule.Execute(() => { if (phoneOpen) phoneHolder.RemoveFromClassList("phone-closed"); })
                    .StartingIn(16);
            } else {
                phoneHolder.AddToClassList("phone-closed");
                if (instant) phoneHolder.AddToClassList("hidden");
                else phoneHolder.schedule.Execute(() => { if (!phoneOpen) phoneHolder.AddToClassList("hidden"); })
                    .StartingIn(230);
            }
        }

        void RefreshPhone(IDayClock clock, int unread) {
            if (clock != null) {
                string hm = Hhmm(clock.Hour);
                phoneTime.text = hm; phoneClock.text = hm;
                phoneDay.text = string.Format("第 {0} 天", clock.Day + 1);
            }
            phoneAct.text = actTitle.text;
            // 锁屏上的天气：图标＋城市＋文字。
            var weather = WeatherService.Instance;
            bool hasWeather = weather != null && weather.HasData;
            lockWeatherRow.EnableInClassList("hidden", !hasWeather);
            if (hasWeather) {
                lockGlyph.Set(WeatherService.Glyph(weather.Code), weather.IsDay);
                lockWeather.text = weather.PlaceName + " " + weather.Short;
            }
            // 墙有自己的昼夜：跟房间的采光走，平滑一点，免得日出日落时跳一下。
            var lights = Services.Get<IRoomLights>();
            float sun = lights != null ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-4f, 10f, lights.SunElevation)) : 1f;
            wallNight.style.opacity = 1f - sun;
            lightsTile.style.backgroundColor = lights == null || lights.LampOn ? LampOnCol : LampOffCol;
            busyApp.EnableInClassList("on", Modes.BusyManual);
            appBadge.EnableInClassList("hidden", unread <= 0);
            if (unread > 0) appBadgeText.text = unread > 9 ? "9+" : unread.ToString();
            // 通知：最近 20 条里最新一条不是自己发的、也不是系统的消息。
            bool hasNotif = false;
            var msgs = unread > 0 ? Services.Get<IMessages>() : null;
            if (msgs != null)
                for (int i = msgs.Count - 1; i >= 0 && i >= msgs.Count - 20; i--) {
                    var m = msgs.Get(i);
                    if (m.fromYou || m.kind == "system") continue;
                    notifTime.text = m.time ?? "";
                    notifText.text = string.IsNullOrEmpty(m.text) ? "照片" : NotifClip(Loc.T(m.text));
                    hasNotif = true;
                    break;
                }
            notif.EnableInClassList("hidden", !hasNotif);
            phone.EnableInClassList("has-notif", hasNotif);
            var pomo = Services.Get<IPomodoro>();
            pwTime.text = pomoTime.text; pwSub.text = pomoSub.text; pwCount.text = pomoCount.text;
            pwCount.EnableInClassList("hidden", pomoCount.text.Length == 0);
            pwRing.Value = pomoRing.Value; pwRing.Fill = pomoRing.Fill;
            pwBtnIcon.Icon = pomoMainIcon.Icon;
            pwBtn.EnableInClassList("hidden", pomo == null);
        }

        /// <summary>通知正文剪短：中日文 36 字，西文 66 字，并尽量在空格处断开，免得切碎单词。</summary>
        private static string NotifClip(string t) {
            bool cj = Loc.Lang.StartsWith("zh") || Loc.Lang.StartsWith("ja");
            int max = cj ? 36 : 66;
            if (t == null || t.Length <= max) return t;
            int cut = max - 1;
            if (!cj) { int s = t.LastIndexOf(' ', cut); if (s > max / 2) cut = s; }
            return t.Substring(0, cut).TrimEnd() + "…";
        }

        private static Color C(int r, int g, int b) { return new Color(r / 255f, g / 255f, b / 255f); }

        private void BuildPhone() {
            phoneScrim = Box(root, "phone-scrim", "hidden");
            phoneScrim.RegisterCallback<PointerDownEvent>(e => { ShowPhone(false); e.StopPropagation(); });

            var wrap = Box(root, "phone-wrap");
            wrap.pickingMode = PickingMode.Ignore;
            phoneHolder = Box(wrap, "phone-holder", "hidden", "phone-closed");
            if (!phoneShadowTex) phoneShadowTex = SoftShadow();
            if (!phoneGlareTex) phoneGlareTex = Glare();
            var shadow = Box(phoneHolder, "phone-shadow");
            shadow.pickingMode = PickingMode.Ignore;
            shadow.style.backgroundImage = new StyleBackground(phoneShadowTex);
            var side = Box(phoneHolder, "phone-side");
            side.pickingMode = PickingMode.Ignore;
            var keys = new System.Collections.Generic.List<VisualElement>();
            foreach (string name in new[] { "phone-key-a", "phone-key-b", "phone-key-c" }) {
                var key = Box(phoneHolder, "phone-key", name);
                key.pickingMode = PickingMode.Ignore;
                keys.Add(key);
            }
            phone = Box(phoneHolder, "phone");
            var screen = Box(phone, "phone-screen");
            if (!wallDayTex) wallDayTex = Wallpaper(false);
            if (!wallNightTex) wallNightTex = Wallpaper(true);
            var wallDay = Box(screen, "phone-wall");
            wallDay.pickingMode = PickingMode.Ignore;
            wallDay.style.backgroundImage = new StyleBackground(wallDayTex);
            wallNight = Box(screen, "phone-wall");
            wallNight.pickingMode = PickingMode.Ignore;
            wallNight.style.backgroundImage = new StyleBackground(wallNightTex);
            Box(screen, "phone-shade").pickingMode = PickingMode.Ignore;
            var glare = Box(screen, "phone-glare");
            glare.pickingMode = PickingMode.Ignore;
            glare.style.backgroundImage = new StyleBackground(phoneGlareTex);

            var status = Box(screen, "phone-status");
            status.pickingMode = PickingMode.Ignore;
            phoneTime = Text(status, "phone-status-time", "medium");
            Box(status, "phone-island").pickingMode = PickingMode.Ignore;
            var icons = Box(status, "phone-status-icons");
            icons.pickingMode = PickingMode.Ignore;
            var signal = Box(icons, "phone-signal");
            foreach (int h in new[] { 5, 8, 11, 14 }) { var bar = Box(signal, "phone-signal-bar"); bar.style.height = h; }
            Box(Box(icons, "phone-batt"), "phone-batt-fill");
            Box(icons, "phone-batt-cap");

            var lockScreen = Box(screen, "phone-lock");
            lockScreen.pickingMode = PickingMode.Ignore;
            phoneDay = Text(lockScreen, "phone-day");
            phoneClock = Text(lockScreen, "phone-clock", "medium");
            phoneAct = Text(lockScreen, "phone-act");
            lockWeatherRow = Box(lockScreen, "phone-weather", "hidden");
            lockWeatherRow.pickingMode = PickingMode.Ignore;
            lockGlyph = new Game.Presentation.UI.WeatherGlyph();
            lockWeatherRow.Add(lockGlyph);
            lockWeather = Text(lockWeatherRow, "phone-weather-text");
            lockWeather.AddToClassList("no-loc"); // 城市名是专名

            notif = Box(screen, "phone-notif", "hidden");
            notif.RegisterCallback<ClickEvent>(e => { OpenApp(6); e.StopPropagation(); });
            var notifHead = Box(notif, "phone-notif-head");
            notifHead.pickingMode = PickingMode.Ignore;
            var nicon = Box(notifHead, "phone-notif-icon");
            nicon.pickingMode = PickingMode.Ignore;
            nicon.style.backgroundColor = C(84, 192, 124);
            nicon.Add(new UiIcon(UiIcon.Kind.Chat, 2.4f) { Tint = Color.white });
            Text(notifHead, "phone-notif-app").text = "消息";
            notifTime = Text(notifHead, "phone-notif-time");
            notifText = Text(notif, "phone-notif-text");

            var widget = Box(screen, "phone-widget");
            widget.RegisterCallback<ClickEvent>(e => { focusApp?.Show(true); e.StopPropagation(); });
            pwRing = new RingProgress { Thickness = 4f };
            pwRing.AddToClassList("phone-widget-ring");
            widget.Add(pwRing);
            pwTime = Text(pwRing, "phone-widget-time", "medium");
            var wcol = Box(widget, "phone-widget-col");
            wcol.pickingMode = PickingMode.Ignore;
            Text(wcol, "phone-widget-title").text = "番茄钟";
            pwSub = Text(wcol, "phone-widget-sub", "medium");
            pwCount = Text(wcol, "phone-widget-count");
            pwBtn = Box(widget, "phone-widget-btn");
            pwBtnIcon = new UiIcon(UiIcon.Kind.Play, 2.2f);
            pwBtn.Add(pwBtnIcon);
            pwBtn.RegisterCallback<ClickEvent>(e => { PomoMain(); e.StopPropagation(); });

            var grid = Box(screen, "phone-grid");
            App(grid, UiIcon.Kind.Globe, "小站", C(86, 148, 230), () => OpenApp(5));
            App(grid, UiIcon.Kind.Walk, "姿势", C(158, 122, 224), () => OpenApp(7));
            App(grid, UiIcon.Kind.Calendar, "日程", C(232, 96, 102), () => OpenApp(1));
            var soundApp = App(grid, UiIcon.Kind.Sound, "声音", C(234, 118, 166), () => OpenApp(2));
            soundIcon = soundApp.Q<UiIcon>();
            var lampApp = App(grid, UiIcon.Kind.Bulb, "房间灯", LampOnCol, () => GameInput.Trigger("lights.toggle"));
            lightsTile = lampApp.Q(null, "phone-app-tile");
            busyApp = App(grid, UiIcon.Kind.Pencil, "我在忙", C(100, 112, 214), () => GameInput.Trigger("mode.busy"));
            App(grid, UiIcon.Kind.Eye, "隐藏界面", C(78, 172, 160), () => {
                ShowPhone(false, true); Hud.Clean = true; hiddenByPhone = true;
                cleanFrame = Time.frameCount;
            });
            App(grid, UiIcon.Kind.Music, "音乐", C(236, 92, 136), () => musicApp?.Show(true));
            App(grid, UiIcon.Kind.Sparkle, "装扮", C(255, 146, 96), () => dressApp?.Show(true));
            var fr = App(grid, UiIcon.Kind.Smile, "好友", C(124, 112, 232), () => friendsApp?.Show(true));
            friendsBadge = Box(fr.Q(null, "phone-app-tile"), "phone-badge", "hidden");
            friendsBadge.pickingMode = PickingMode.Ignore;
            friendsBadgeText = Text(friendsBadge, "phone-badge-text");
            if (!IsIOS)
                App(grid, UiIcon.Kind.Image, "动态壁纸", C(72, 156, 214), () => wallpaperApp?.Show(true));
            App(grid, UiIcon.Kind.Rain, "天气", C(78, 146, 226), () => weatherApp?.Show(true));
            App(grid, UiIcon.Kind.Calendar, "日历", C(250, 110, 92), () => calendarApp?.Show(true));
            App(grid, UiIcon.Kind.Pencil, "备忘录", C(246, 186, 62), () => memoApp?.Show(true));

            var spacer = Box(screen, "phone-spacer");
            spacer.pickingMode = PickingMode.Ignore;
            var dock = Box(screen, "phone-dock");
            var msgApp = App(dock, UiIcon.Kind.Chat, "消息", C(84, 192, 124), () => OpenApp(6));
            appBadge = Box(msgApp.Q(null, "phone-app-tile"), "phone-badge", "hidden");
            appBadge.pickingMode = PickingMode.Ignore;
            appBadgeText = Text(appBadge, "phone-badge-text");
            App(dock, UiIcon.Kind.Heart, "一起", C(244, 128, 118), () => OpenApp(4));
            App(dock, UiIcon.Kind.Clock, "专注", C(242, 164, 82), () => focusApp?.Show(true));
            App(dock, UiIcon.Kind.Gear, "设置", C(128, 134, 152), () => OpenApp(3));
            Box(screen, "phone-home").pickingMode = PickingMode.Ignore;

            musicApp = new PhoneMusicApp(screen, music, status);
            look = new PhoneLook(phoneHolder, phone, side, keys.ToArray(), wallDay, wallNight, screen, dock);
            dressApp = new PhoneDressApp(screen, look, new StyleBackground(wallDayTex), null);
            friendsApp = new PhoneFriendsApp(screen, status, () => accountSheet?.Show(true));
            wallpaperApp = new PhoneWallpaperApp(screen, status);
            focusApp = new PhoneFocusApp(screen, status);
            weatherApp = new PhoneWeatherApp(screen, status);
            memoApp = new PhoneMemoApp(screen, status);
            calendarApp = new PhoneCalendarApp(screen, status,
                d => { calendarApp.Show(false); memoApp.Show(true); memoApp.NewOn(d); });
            memberSheet = new Game.Presentation.UI.MemberSheet(screen);
            Member.Paywall = (what) => { if (!phoneOpen) ShowPhone(true); memberSheet.Show(true, what); };
            wrap.AddToClassList("hud-part");
        }

        private VisualElement App(VisualElement parent, UiIcon.Kind icon, string label, Color col, Action onClick) {
            var app = Box(parent, "phone-app");
            var tile = Box(app, "phone-app-tile");
            tile.pickingMode = PickingMode.Ignore;
            tile.style.backgroundColor = col;
            tile.Add(new UiIcon(icon, 2.1f) { Tint = Color.white });
            Text(app, "phone-app-label").text = label;
            app.RegisterCallback<ClickEvent>(e => { onClick(); e.StopPropagation(); });
            return app;
        }

        private void PhoneButton() {
            if (open >= 0) { Toggle(-1); ShowPhone(true); } // 面板开着：先收起面板，再打开呼机
            else ShowPhone(!phoneOpen);
        }

        private void OpenApp(int i) {
            ShowPhone(false, true);
            Toggle(i);
        }

        #region 手机壁纸

        /// <summary>呼机背后的软影子：圆角矩形往外虚化。</summary>
        static Texture2D SoftShadow() {
            const int w = 64, h = 128;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.name = "PhoneShadow";
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) {
                    float dx = Mathf.Max(Mathf.Abs(x + 0.5f - w / 2f) - 4f, 0f);
                    float dy = Mathf.Max(Mathf.Abs(y + 0.5f - h / 2f) - 36f, 0f);
                    float dist = Mathf.Sqrt(dx * dx + dy * dy) - 12f;
                    float a = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-9.6f, 16f, dist));
                    px[y * w + x] = new Color32(255, 255, 255, (byte)(a * a * 255f));
                }
            t.SetPixels32(px);
            t.Apply(false, true);
            return t;
        }

        /// <summary>屏幕玻璃上的反光：一道斜光带，左上角再亮一点。</summary>
        static Texture2D Glare() {
            const int n = 64;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.name = "PhoneGlare";
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++) {
                    float u = (x + 0.5f) / n;
                    float v = 1f - (y + 0.5f) / n;
                    float streak = Mathf.Exp(-Mathf.Pow((u + v * 0.55f - 0.42f) * 5.5f, 2f));
                    float corner = Mathf.Clamp01(1f - (u + v) * 1.4f) * 0.2f;
                    float a = Mathf.Clamp01(streak * (1f - v) + corner);
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            t.SetPixels32(px);
            t.Apply(false, true);
            return t;
        }

        /// <summary>两套壁纸各一张，昼夜靠不透明度交叉，跟房间里的昼夜渐变同一个节奏。</summary>
        static Texture2D Wallpaper(bool night) {
            const int w = 270, h = 560;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.name = night ? "PhoneWallNight" : "PhoneWallDay";
            var px = new Color32[w * h];
            Color skyTop = night ? C(16, 19, 50) : C(104, 152, 226);
            Color skyMid = night ? C(52, 38, 98) : C(186, 192, 236);
            Color skyLow = night ? C(118, 72, 128) : C(255, 210, 186);
            Color ground = night ? C(10, 26, 62) : C(46, 104, 186);
            Color glow = night ? C(110, 172, 255) : C(220, 240, 255);
            Color haze = night ? C(190, 160, 255) : C(255, 244, 220);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) {
                    float u = (x + 0.5f) / w;
                    float s = 1f - (y + 0.5f) / h; // 0 在下缘、1 在上沿
                    Color c = s < 0.55f
                        ? Color.Lerp(skyTop, skyMid, s / 0.55f)
                        : Color.Lerp(skyMid, skyLow, (s - 0.55f) / 0.45f);
                    // 天体：圆心在画面上方之外，只露出一道弧，弧边有光晕
                    float dx = (u - 0.5f) * w / h, dy = s - 1.47f;
                    float moon = Mathf.Sqrt(dx * dx + dy * dy) - 0.74f;
                    float hazeD = Mathf.Sqrt(
                        Mathf.Pow((u - 0.82f) * w / h, 2f) + Mathf.Pow(s - 0.16f, 2f));
                    c = Color.Lerp(c, haze, (night ? 0.18f : 0.42f) * Mathf.Exp(-hazeD * 7f));
                    float glowA = (night ? 0.5f : 0.6f) * Mathf.Exp(-Mathf.Max(0f, moon) * 20f);
                    var disc = Color.Lerp(glow, ground, Mathf.SmoothStep(0f, 1f,
                        Mathf.Clamp01(-moon * 9f)));
                    c = Color.Lerp(Color.Lerp(c, glow, glowA), disc, Mathf.Clamp01(0.5f - moon * h));
                    px[y * w + x] = c;
                }
            if (night) {
                // 夜里撒几颗星——让壁纸不是一块蓝布
                var rnd = new System.Random(7);
                for (int i = 0; i < 110; i++) {
                    int x = rnd.Next(1, w - 1), y = rnd.Next(h * 2 / 5, h - 1);
                    float v = 0.3f + 0.7f * (float)rnd.NextDouble();
                    px[y * w + x] = Color.Lerp(px[y * w + x], Color.white, v);
                    foreach (int o in new[] { -1, 1, -w, w })
                        px[y * w + x + o] = Color.Lerp(px[y * w + x + o], Color.white, v * 0.35f);
                }
            }
            t.SetPixels32(px);
            t.Apply(false, true);
            return t;
        }

        #endregion

        /// <summary>清净模式下点一下屏幕就把界面还原，不用再挪到右上角点眼睛。伸手藏起来的那一帧例外。</summary>
        private void TapToShowHud() {
            if (Time.frameCount - cleanFrame < 3) return;
            if (GameInput.Tapped(DevMobileUi || !MobileUi)) Hud.Clean = false;
        }

        #region 开始画面

        /// <summary>侧边圆按钮，下面带一行字。</summary>
        private VisualElement SideButton(VisualElement parent, UiIcon.Kind icon, string label, Action onClick) {
            var btn = Box(parent, "side-btn");
            var ring = Box(btn, "round", "glass");
            ring.Add(new UiIcon(icon, 1.9f));
            Text(btn, "side-label").text = label;
            ring.RegisterCallback<ClickEvent>(_ => onClick());
            return btn;
        }

        /// <summary>开始菜单的按钮。icon 传 None 就不画图标。</summary>
        private VisualElement StartButton(VisualElement parent, string label, UiIcon.Kind icon, bool primary, Action onClick) {
            var btn = Box(parent, "start-btn", primary ? "primary-btn" : "glass");
            if (icon != UiIcon.Kind.None) btn.Add(new UiIcon(icon, 1.9f));
            Text(btn, "start-btn-label").text = label;
            btn.RegisterCallback<ClickEvent>(e => { onClick(); e.StopPropagation(); });
            return btn;
        }

        private void RefreshStart() {
            if (startScreen == null) return;
            var account = Services.Get<IAccount>();
            bool avail = account != null && account.Available;
            bool voice = VoicePlayer.Enabled;
            bool confirming = Time.unscaledTime < deleteConfirmUntil;
            string sig = (avail ? 1 : 0) + "|" + (account != null && account.SignedIn) + "|"
                + (account != null && account.Busy) + "|" + (account != null ? account.Status + account.Name : "")
                + "|" + voice + "|" + confirming;
            if (sig == startSig) return;
            startSig = sig;
            googleBtn.EnableInClassList("hidden", !avail || account.SignedIn || account.Busy || IsIOS);
            emailBtn?.EnableInClassList("hidden", !avail || account.SignedIn || account.Busy);
            var vi = voiceBtn.Q<UiIcon>();
            if (vi != null) vi.Icon = voice ? UiIcon.Kind.Sound : UiIcon.Kind.Close;
            voiceBtn.Q<Label>(null, "start-btn-label").text = voice ? "她的语音：开" : "她的语音：关";
            string status = "", action = "";
            if (avail && account.SignedIn) { status = "已登录：" + account.Name; action = "退出登录"; }
            else if (avail && account.Busy) { status = account.Status; action = "取消"; }
            else if (avail) status = account.Status;
            accountText.text = status;
            accountAction.text = action;
            accountDelete.text = avail && account.SignedIn && !account.Busy
                ? (confirming ? "确定删除账号？再点一次" : "删除账号") : "";
            accountDelete.EnableInClassList("hidden", accountDelete.text.Length == 0);
            accountRow.EnableInClassList("hidden", status.Length == 0 && action.Length == 0);
        }

        /// <summary>示例游戏把自己的游戏名和开始画面传进来。</summary>
        public void Configure(bool start, string title, string subtitle) {
            showStartScreen = start;
            gameTitle = title;
            gameSubtitle = subtitle;
            if (doc != null && isActiveAndEnabled) Build();
        }

        /// <summary>进入游戏：收起开始菜单。</summary>
        public void HideStart() {
            if (startScreen == null) return;
            if (open == 3) Toggle(-1);
            startScreen.AddToClassList("hidden");
            root.RemoveFromClassList("starting");
        }

        private static void Quit() {
#if UNITY_EDITOR
            UnityEditor.EditorApplication.isPlaying = false;
#else
            Application.Quit();
#endif
        }

        #endregion

        #region 界面主题

        /// <summary>换界面皮肤：切当前面板根和浮动面板上的主题类。</summary>
        void ApplyTheme(int t) {
            Game.Presentation.UI.UiTheme.Index = t;
            if (root == null) return;
            foreach (string cls in Game.Presentation.UI.UiTheme.Classes)
                if (cls.Length > 0) root.RemoveFromClassList(cls);
            if (Game.Presentation.UI.UiTheme.Classes[t].Length > 0)
                root.AddToClassList(Game.Presentation.UI.UiTheme.Classes[t]);
            pomoRing.MarkDirtyRepaint(); // 环色在 C# 里
        }

        #endregion

        private void Toggle(int i) {
            GDropdown.Close();
            if (i == open) i = -1;
            for (int k = 0; k < panels.Length; k++) panels[k].Root.EnableInClassList("hidden", k != i);
            open = i;
            root?.EnableInClassList("panel-open", i >= 0);
            if (i >= 0) ShowPhone(false, true);
            if (i >= 0) panels[i].Opened();
            GameInput.TextInputActive = false;
        }

        private void SetSpeed(float s) {
            var clock = Services.Get<IDayClock>();
            if (clock == null) return;
            clock.SetScale(s);
            Hud.Toast(s == 0 ? "时间暂停" : string.Format("时间 {0:0}×", s), 2.5f);
        }

        private void ToggleMute() {
            AudioListener.volume = AudioListener.volume > 0.001f ? 0f : 1f;
            Hud.Toast(AudioListener.volume > 0f ? "声音：开" : "声音：关", 2.5f);
        }

        private void PomoMain() {
            var p = Services.Get<IPomodoro>();
            if (p == null) return;
            if (p.Phase == PomodoroPhase.Off) p.StartFocus();
            else if (p.Phase == PomodoroPhase.Focus) { if (p.Paused) p.Resume(); else p.Pause(); }
            else p.Skip();
        }

        private void Update() {
            if (root == null) return;

            if (StartScreenVisible) RefreshStart();
            if (MobileUi) CheckOrientation();
            if (!Hud.Clean) hiddenByPhone = false;

            if (Hud.Clean && (MobileUi || hiddenByPhone)) TapToShowHud();
            root.style.display = Hud.Clean ? DisplayStyle.None : DisplayStyle.Flex;
            if (Hud.Clean) return;

            var clock = Services.Get<IDayClock>();
            if (clock != null) {
                day.text =  string.Format("第 {0} 天", clock.Day + 1);
                clockText.text = Hhmm(clock.Hour);
                for (int k = 0; k < speeds.Length; k++)
                    speedBtns[k].EnableInClassList("on", Mathf.Abs(clock.Scale - speeds[k]) < 0.01f);
            }
            var life = Services.Get<ILifeStatus>();
            var poseStudio = Services.Get<IPoseStudio>();
            if (poseStudio != null && poseStudio.Active) {
                actTitle.text = poseStudio.Moving ? "正走过去摆姿势" : "在摆姿势";
                actTime.text = "";
            } else if (life != null && !string.IsNullOrEmpty(life.ActivityLabel)) {
                string lab = life.ActivityLabel;
                bool lead = Loc.IsSource && (lab.StartsWith("在") || lab.StartsWith("坐在")
                    || lab.StartsWith("躺在") || lab.StartsWith("站在"));
                actTitle.text = "正" + (lead ? "" : "在") + lab;
                actTime.text = float.IsNaN(life.ActivityStartHour) ? "" :
                    Hhmm(life.ActivityStartHour) + " – " + Hhmm(life.ActivityEndHour);
            } else {
                actTitle.text = life != null ? "在想接下来做什么" : "";
                actTime.text = "";
            }
            HerNow(life);
            Pomodoro();
            Music();
            Bubble();
            CameraUi();

            // ESC 收起呼机或当前面板
            if (GameInput.Pressed("ui.close")) {
                if (phoneOpen) ShowPhone(false);
                else if (open >= 0) Toggle(-1);
            }
            if (GameInput.Pressed("ui.phone") && !GameInput.TextInputActive && !StartScreenVisible)
                PhoneButton();
            phoneBtn.EnableInClassList("on", phoneOpen || open >= 0);

            var msgs = Services.Get<IMessages>();
            int unread = msgs != null ? msgs.Unread : 0;
            msgBadge.EnableInClassList("hidden", unread <= 0 || open == 6 || phoneOpen);
            if (unread > 0) msgBadgeText.text = unread > 9 ? "9+" : unread.ToString();
            if (phoneOpen) {
                RefreshPhone(clock, unread);
                musicApp?.Refresh();
                look?.Tick();
                friendsApp?.Refresh();
                wallpaperApp?.Refresh();
                focusApp?.Refresh();
                weatherApp?.Refresh();
                calendarApp?.Refresh();
                memoApp?.Refresh();
                memberSheet?.Refresh();
            }
            var social = Services.Get<ISocial>();
            int friendsCount = social?.Badge ?? 0;
            if (friendsBadge != null) {
                friendsBadge.EnableInClassList("hidden", friendsCount <= 0);
                if (friendsCount > 0) friendsBadgeText.text = friendsCount > 9 ? "9+" : friendsCount.ToString();
            }
            accountSheet?.Refresh();
            if (open >= 0) panels[open].Refresh();
            cards?.Refresh(open >= 0 || phoneOpen);

            bool toasting = Time.unscaledTime < Hud.ToastUntil && !string.IsNullOrEmpty(Hud.ToastText);
            toast.EnableInClassList("hidden", !toasting);
            if (toasting) toastText.text = Hud.ToastText;
            // 「一起」卡片露着的时候，提示挪到它上面去。
            if (toasting) {
                bool cardUp = false;
                root.Query(null, "tg-card").ForEach(e => {
                    if (!cardUp && !e.ClassListContains("hidden")
                        && e.resolvedStyle.display == DisplayStyle.Flex) cardUp = true;
                });
                toast.EnableInClassList("toast-up", cardUp);
            }
        }

        #region 镜头

        /// <summary>镜头栏：当前镜头的名字＋左右切换＋自动；四角的漏光随太阳高度在冷暖之间变色。</summary>
        void CameraUi() {
            camLabel.text = director.Current.label;
            camAuto.EnableInClassList("on", director.Auto);
            camFade.style.opacity = director.Fade;

            // 设置里关了镜头光晕，漏光层就整层藏起来。
            bool on = settings.lensGlow;
            lensLayer.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            if (!on) return;

            var lights = Services.Get<IRoomLights>();
            // 太阳越高越偏暖，夜里偏冷蓝。
            float v = lights != null ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-4f, 10f, lights.SunElevation)) : 1f;
            float t = Time.unscaledTime;
            Color light = new Color(1f, 0.72f, 0.45f), shadow = new Color(0.35f, 0.6f, 1f), cool = new Color(0.7f, 0.4f, 1f);
            Color[] tints = {
                Color.Lerp(shadow, light, v),
                Color.Lerp(cool, new Color(1f, 0.85f, 0.65f), v),
                Color.Lerp(cool, light, v),
                Color.Lerp(shadow, new Color(1f, 0.6f, 0.4f), v),
            };
            for (int k = 0; k < 4; k++) {
                float pulse = 0.75f + 0.25f * Mathf.Sin(t * (0.11f + k * 0.03f) + k * 1.7f);
                var c = tints[k];
                c.a = (k < 2 ? 0.16f : 0.12f) * pulse; // 上面那两团稍亮
                leaks[k].style.unityBackgroundImageTintColor = c;
                leaks[k].style.translate = new Translate(Mathf.Sin(t * 0.05f + k) * 30f, Mathf.Cos(t * 0.04f + k * 2f) * 24f);
            }
        }

        #endregion

        /// <summary>
        /// 她说的话浮在她头顶。位置每帧从世界坐标投影一次，她走动时字跟着走；快到时间时淡出。
        /// </summary>
        private void Bubble() {
            var ch = !StartScreenVisible && (!phoneOpen || !MobileUi) && Time.unscaledTime < bubbleUntil
                ? Registry<ICharacter>.First : null;
            var cam = Camera.main;
            if (ch == null || ch.Head == null || cam == null || !ch.Head.gameObject.activeInHierarchy) {
                bubble.AddToClassList("hidden");
                return;
            }
            Vector3 sp = cam.WorldToScreenPoint(ch.Head.position + Vector3.up * 0.26f);
            // 背到后面去或出了屏幕就收起来。
            if (sp.z < .1f || sp.x < 0 || sp.x > Screen.width || sp.y < 0 || sp.y > Screen.height) {
                bubble.AddToClassList("hidden");
                return;
            }
            Vector2 pt = RuntimePanelUtils.ScreenToPanel(doc.rootVisualElement.panel,
                new Vector2(sp.x, Screen.height - sp.y));
            float w = bubble.resolvedStyle.width, h = bubble.resolvedStyle.height;
            if (float.IsNaN(w)) w = 0;
            if (float.IsNaN(h)) h = 0;
            float left = pt.x - w * .5f;
            // 手机屏窄：气泡别超出左右边
            if (MobileUi) {
                float pw = root.resolvedStyle.width;
                if (!float.IsNaN(pw) && pw > w) left = Mathf.Clamp(left, 8f, pw - w - 8f);
            }
            bubble.style.left = left;
            bubble.style.top = pt.y - h - 12f;
            bubble.RemoveFromClassList("hidden");
            bubble.style.opacity = Mathf.Clamp01((bubbleUntil - Time.unscaledTime) / .4f);
        }

        /// <summary>「她现在」：把 ILifeStatus 此刻的数值翻成几个词，再配一个小表情。</summary>
        void HerNow(Game.Contracts.ILifeStatus life) {
            herList.Clear();
            UiIcon.Kind kind = UiIcon.Kind.Smile;
            Color tint = Color.white;
            if (life == null) herList.Add("状态还行");
            else if (life.Asleep) { herList.Add("睡着了"); kind = UiIcon.Kind.Moon; tint = SleepyTint; }
            else {
                float en = life.NeedValue("energy"), hu = life.NeedValue("hunger"), fn = life.NeedValue("fun");
                if (!float.IsNaN(en)) {
                    if (en < 15f) herList.Add("困得不行");
                    else if (en < 35f) herList.Add("有点困");
                    else if (en > 85f) herList.Add("精神很好");
                }
                if (!float.IsNaN(hu)) {
                    if (hu < 25f) herList.Add("饿了");
                    else if (hu < 45f) herList.Add("有点饿");
                    else if (hu > 88f) herList.Add("刚吃饱");
                }
                if (!float.IsNaN(fn)) {
                    if (fn < 30f) herList.Add("有点闷");
                    else if (fn > 88f) herList.Add("很开心");
                    else if (fn > 70f) herList.Add("心情不错");
                }
                if (herList.Count == 0) herList.Add("状态还行");
                // 状态最差那项决定她脸上的小表情，好让一眼看出谁吃紧
                float en2 = float.IsNaN(en) ? 100f : en, hu2 = float.IsNaN(hu) ? 100f : hu;
                if (en2 < 35f && en2 <= hu2) { kind = UiIcon.Kind.Moon; tint = SleepyTint; }
                else if (hu2 < 45f) { kind = UiIcon.Kind.Food; tint = HungryTint; }
                else if (!float.IsNaN(fn) && fn > 70f) tint = HappyTint;
            }
            herIcon.Icon = kind;
            herIcon.Tint = tint;
            for (int k = 0; k < herTags.Length; k++) {
                bool on = k < herList.Count;
                herTags[k].style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
                if (on) herTags[k].text = herList[k];
                if (k > 0) herSeps[k - 1].style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        private static Color NeedColor(float k) {
            return k > .5f ? Game.Presentation.UI.UiTheme.Fill : k > .25f ? new Color(1f, .78f, .38f) : new Color(1f, .48f, .42f);
        }

        void Pomodoro() {
            var p = Services.Get<IPomodoro>();
            bool running = p != null && p.Phase != PomodoroPhase.Off;
            if (p != null && p.Phase != lastPhase) {
                lastPhase = p.Phase;
                PhoneFocusApp.OnPhase(p.Phase);
            }
            pomoCard.EnableInClassList("hidden", p == null || open >= 0 || phoneOpen || (!pomoVisible && !running));
            if (p == null) return;
            pomoClose.EnableInClassList("hidden", !running);

            float len = p.Length > 0 ? p.Length : 25f * 60f;
            int sec = Mathf.CeilToInt(running ? p.Remaining : len);
            pomoTime.text = string.Format("{0:00}:{1:00}", sec / 60, sec % 60);
            pomoRing.Value = running ? 1f - p.Remaining / Mathf.Max(1f, p.Length) : 0f;
            bool rest = p.Phase == PomodoroPhase.Break || p.Phase == PomodoroPhase.LongBreak;
            pomoRing.Fill = rest ? Game.Presentation.UI.UiTheme.Rest : Game.Presentation.UI.UiTheme.Fill;
            pomoCount.text = p.Completed > 0 ? string.Format("今天完成 {0} 个", p.Completed) : "";
            switch (p.Phase) {
                case PomodoroPhase.Off:                 // 准备开始
                    pomoSub.text = "专注准备";
                    pomoMainIcon.Icon = UiIcon.Kind.Play; pomoMainLabel.text = "开始专注";
                    break;
                case PomodoroPhase.Focus:
                    pomoSub.text = p.Paused ? "已暂停" : "专注中";
                    pomoMainIcon.Icon = p.Paused ? UiIcon.Kind.Play : UiIcon.Kind.Pause;
                    pomoMainLabel.text = p.Paused ? "继续" : "暂停";
                    break;
                default:
                    pomoSub.text = p.Phase == PomodoroPhase.LongBreak ? "长休息" : "休息一下";
                    pomoMainIcon.Icon = UiIcon.Kind.Skip; pomoMainLabel.text = "跳过休息";
                    break;
            }
        }

        void Music() {
            musicBar.EnableInClassList("empty", !music.HasTracks);
            // 网页版没有音乐时整条藏起来
            if (IsWeb) {
                var target = music.HasTracks ? DisplayStyle.Flex : DisplayStyle.None;
                if (musicBar.style.display != target) musicBar.style.display = target;
            }
            musicTitle.text = music.HasTracks ? music.Title : "还没有音乐";
            musicPlayIcon.Icon = music.Playing ? UiIcon.Kind.Pause : UiIcon.Kind.Play;
            soundIcon.Icon = AudioListener.volume > 0.001f ? UiIcon.Kind.Sound : UiIcon.Kind.Close;
        }

        private static string Hhmm(float hour) {
            hour = Mathf.Repeat(hour, 24f);
            int total = Mathf.FloorToInt(hour * 60f + 0.0001f);
            return string.Format("{0:00}:{1:00}", total / 60, total % 60);
        }

        private void OnDestroy() {
            if (panel) Destroy(panel);
        }
    }
}
