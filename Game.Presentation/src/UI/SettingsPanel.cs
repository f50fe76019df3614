/*
 * Builds a five-page settings and ESC menu in UI Toolkit, and a segmented tab control shows one
 * page while hiding the others. Most controls write straight into the shared GameSettings object.
 * Some changes take effect immediately through ApplyLive or Save, and display-related fields wait
 * for the apply button, which calls ApplyDisplay and then ApplyLive. The clock, calendar and
 * wardrobe services are looked up through Services at each use, so their handlers do nothing when
 * a service is absent. Opened copies current settings and service state back into the controls,
 * and Refresh copies live clock state into the time page.
 */
using System;
using System.Collections.Generic;
using Game.Contracts;
using Game.Core;
using Game.Presentation.Audio;
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    /// <summary>
    /// 设置 / ESC 菜单：画面 / 声音 / 时间（暂停 · 流速 · 跳到某个时刻 · 回到现实时间）/ 季节与衣服 / 语言。
    /// </summary>
    public sealed class SettingsPanel : Panel
    {
        /// <summary>
        /// The same object as the constructor's s parameter; handlers use the two names
        /// interchangeably, so both write the same settings.
        /// </summary>
        readonly GameSettings    set;
        readonly MusicPlayer     music;
        readonly AmbienceMixer   mixer;
        readonly GDropdown       display, resolution, quality, bgFps;
        readonly GSegmented      fps, speed;
        readonly GSlider         scale, jump;
        readonly GToggle         dof, mblur, power, sync;
        /// <summary>
        /// Kept as a field so Opened can bring it back in line with Modes.BusyManual, which can
        /// change outside this panel.
        /// </summary>
        GToggle            busyT;
        readonly Label           scaleText, jumpText;
        /// <summary>
        /// Pages line up by index with the five tab labels, so tab i shows pages[i].
        /// </summary>
        readonly VisualElement[] pages = new VisualElement[5];
        /// <summary>
        /// Kept as fields so SaveBirthday can read the birthday dropdowns and Opened can reset the
        /// wardrobe ones.
        /// </summary>
        GDropdown hemi, seasonLock, bMonth, bDay, outfit, legwear, shoes;
        /// <summary>
        /// Distinct resolutions, largest first. The index in this list is also the index of the
        /// resolution dropdown option, and Sync relies on that.
        /// </summary>
        readonly List<Vector2Int> resList = new List<Vector2Int>();

        /// <summary>
        /// Resolved again on every access, so it can be null. Each caller checks before use.
        /// </summary>
        static IDayClock Clock => Services.Get<IDayClock>();

        public SettingsPanel(Action close, GameSettings s, MusicPlayer m, AmbienceMixer a)
            : base("设置", "panel-settings", close)
        {
            set       = s;
            music     = m;
            mixer     = a;

            var tabs  = new GSegmented(
                new[] { "画面", "声音", "时间", "季节", "语言" },
                new[] { UiIcon.Kind.Image, UiIcon.Kind.Sound, UiIcon.Kind.Clock,
                        UiIcon.Kind.Sparkle, UiIcon.Kind.Globe },
                "settings-tabs");
            Root.Add(tabs);

            var body = Ui.Box(Root, "settings-body");
            // Only the first page starts visible; the rest carry the "hidden" class until a tab is
            // picked.
            for (int i = 0; i < pages.Length; i++)
            {
                pages[i] = Ui.Box(body, "settings-page");
                pages[i].EnableInClassList("hidden", i != 0);
            }
            // Recomputes visibility for every page, so exactly one page is ever shown after a tab
            // change.
            tabs.Changed += i =>
            {
                for (int k = 0; k < pages.Length; k++) pages[k].EnableInClassList("hidden", k != i);
            };

            // 画面 ------------------------------------------------------------
            var video = pages[0];
            // Only stores the mode index; it reaches the screen when the apply button calls
            // ApplyDisplay.
            display = Drop(video, "显示模式", GameSettings.DisplayModes, s.displayMode,
                i => s.displayMode = i);

            // 窗口分辨率：从当前显示器报出来的分辨率里挑，按面积从大到小，最多 10 条。
            foreach (var r in Screen.resolutions)
            {
                // Screen.resolutions can list one size several times at different refresh rates;
                // keying on width and height keeps one entry per size.
                var v = new Vector2Int(r.width, r.height);
                if (!resList.Contains(v)) resList.Add(v);
            }
            if (resList.Count == 0) resList.Add(new Vector2Int(1920, 1080)); // 无头测试下没有分辨率
            // Sorts by pixel area, largest first: 2560×1440 (3,686,400) comes before 1920×1080
            // (2,073,600).
            resList.Sort((x, y) => (y.x * y.y).CompareTo(x.x * x.y));
            if (resList.Count > 10) resList.RemoveRange(10, resList.Count - 10);
            var resLabels = resList.ConvertAll(v => $"{v.x} × {v.y}").ToArray();
            // If the saved size is not in the trimmed list, IndexOf gives -1 and Max selects index
            // 0, the largest. The saved width and height stay unchanged until the user picks one.
            int resIdx = Mathf.Max(0, resList.IndexOf(new Vector2Int(s.width, s.height)));
            resolution = Drop(video, "分辨率", resLabels, resIdx, i =>
            {
                s.width  = resList[i].x;
                s.height = resList[i].y;
            });

            quality = Drop(video, "画质预设", QualityNames(), s.quality, i => s.quality = i);

            var fpsRow = Ui.Row(video, "帧率上限", "row");
            // The segment index is stored as-is, so s.fps holds 0, 1 or 2 rather than the frame
            // rate.
            fps = new GSegmented(new[] { "30", "60", "120" }, null, "seg-small") { Index = s.fps };
            fpsRow.Add(fps);
            fps.Changed += i => s.fps = i;

            var scaleRow = Ui.Row(video, "界面缩放", "row");
            // The slider runs from 0 to 1 over the scale range 0.8 to 1.3; a saved 1.05 puts the
            // knob at 0.5.
            scale = new GSlider(Mathf.InverseLerp(0.8f, 1.3f, s.uiScale));
            scale.AddToClassList("row-slider");
            scaleRow.Add(scale);
            scaleText = Ui.Text(scaleRow, "", "row-pct");
            scale.Released += v =>
            {
                // Applied only on release, snapped to 0.05 steps: v = 0.37 gives 0.985, times 20
                // is 19.7, which rounds to 20 and yields 1.0.
                set.uiScale = Mathf.Round(Mathf.Lerp(0.8f, 1.3f, v) * 20f) / 20f;
                set.ApplyLive();
            };

            // Not kept in a field, so Sync leaves this dropdown as it is after a reset.
            Drop(video, "主题色", UiTheme.Names, s.theme, i =>
            {
                // 主题即时生效，并且这一条马上存档。
                set.theme = i;
                set.ApplyLive();
                set.Save();
            });

            // These two apply live but do not call Save here, unlike the lens glow and film grain
            // toggles below.
            dof   = Tog(video, "景深",     s.dof,        v => { set.dof        = v; set.ApplyLive(); });
            mblur = Tog(video, "动态模糊", s.motionBlur, v => { set.motionBlur = v; set.ApplyLive(); });

            // 这两个是纯美术效果，改了之后马上存一次，别让它退出游戏就丢了。
            Tog(video, "镜头光晕", s.lensGlow, v => { set.lensGlow = v; set.ApplyLive(); set.Save(); });
            Tog(video, "胶片颗粒", s.filmGrain, v => { set.filmGrain = v; set.ApplyLive(); set.Save(); });

            var hBg = Ui.Box(video, "divider");
            var hPow = Ui.Text(video, "后台运行", "section-title", "medium");
            // Stores the label index only; nothing is applied from this handler.
            bgFps = Drop(video, "后台帧率", GameSettings.BackgroundFpsLabels, s.bgFps,
                i => s.bgFps = i);
            var prow = Ui.Box(video, "row");
            var pcol = Ui.Box(prow, "row-label-col");
            Ui.Text(pcol, "省电模式", "row-label");
            Ui.Text(pcol, "切到其他窗口时降低渲染负载", "row-caption");
            // The handler only writes the flag and calls neither ApplyLive nor Save.
            power = new GToggle(s.powerSave);
            prow.Add(power);
            power.Changed += v => s.powerSave = v;

            // 低配一键 + 不打扰（忙）。
            Ui.Box(video, "divider");
            Ui.Text(video, "不打扰", "section-title", "medium");

            // 低配：一键把渲染成本压到最低。
            var lrow = Ui.Box(video, "row");
            var lcol = Ui.Box(lrow, "row-label-col");
            Ui.Text(lcol, "低配模式", "row-label");
            Ui.Text(lcol, "降低渲染分辨率和阴影，关掉景深、颗粒、体积光，帧率 30", "row-caption");
            // Reads Modes.Low once at build time; Opened does not refresh this toggle.
            var low = new GToggle(Modes.Low);
            lrow.Add(low);
            low.Changed += v => Modes.SetLow(v);

            var rrow = Ui.Box(video, "row");
            var rcol = Ui.Box(rrow, "row-label-col");
            Ui.Text(rcol, "我在忙", "row-label");
            Ui.Text(rcol,
                GameHudView.MobileUi ? "她不发消息、不弹提示，消息先攒着"
                                     : "她不发消息、不弹提示，消息先攒着（B 键）",
                "row-caption");
            // Toggles manual busy only; the auto-busy option below is a separate Modes flag.
            busyT = new GToggle(Modes.BusyManual);
            rrow.Add(busyT);
            busyT.Changed += v => Modes.SetBusy(v);

            // 专注一段开始时自动勾上、结束时自动放下。
            Tog(video, "专注时自动「我在忙」", Modes.BusyAuto, v => Modes.SetBusyAuto(v));

            var minirow = Ui.Row(video, "小窗模式", "row");
            // Enters mini mode and then closes this panel through the close callback, which may be
            // null.
            Ui.TextButton(minirow, "进入小窗（M 键）",
                          () => { Modes.SetMini(true); close?.Invoke(); },
                          UiIcon.Kind.None, "secondary-btn");

            // 手机和网页上没有窗口可调，这些选项不显示。
            if (GameHudView.MobileUi || GameHudView.IsWeb)
            {
                // Drop and GToggle rows put the control inside a row element, so hiding the parent
                // removes the label together with the control.
                Hide(display.parent);
                Hide(resolution.parent);
                Hide(bgFps.parent);
                Hide(power.parent);    // 「省电模式」切窗口才生效，网页/手机没有「别人」这个说法
                Hide(minirow);         // 「小窗模式」没有系统菜单就触不到，摆在这摸不着
                Hide(hPow);            // 上面剩单独一句「后台运行」标题——下面整块都没有了
                Hide(hBg);
            }

            // 声音 ------------------------------------------------------------
            var sound = pages[1];
            // Master volume is saved at once; the other three volumes are held by their own
            // players.
            VolumeRow(sound, "总音量",   () => s.master,     v => { s.master = v; s.ApplyLive(); s.Save(); });
            VolumeRow(sound, "音乐",     () => music.Volume, v => music.Volume = v);
            VolumeRow(sound, "环境声",   () => mixer.Master, v => mixer.SetMaster(v));
            VolumeRow(sound, "她的语音", () => VoicePlayer.Volume, v => VoicePlayer.Volume = v);
            Tog(sound, "她说话时出声", VoicePlayer.Enabled, v => VoicePlayer.Enabled = v);
            Tog(sound, "失去焦点时继续播放", s.playInBackground, v => { s.playInBackground = v; s.Save(); });

            // 时间 ------------------------------------------------------------
            var time = pages[2];
            // Starts unchecked when no clock service exists. Unchecking sets the time scale to 1×
            // instead of leaving it unchanged.
            sync = Tog(time, "跟随现实时间", Clock != null && Clock.SyncedToRealTime, v =>
            {
                if (Clock == null) return;
                if (v) Clock.SyncToRealTime();
                else   Clock.SetScale(1f);
            });

            var speedRow = Ui.Row(time, "时间流速", "row");
            speed = new GSegmented(new[] { "暂停", "1×", "2×", "4×", "60×" }, null, "seg-small");
            speedRow.Add(speed);
            // Segment index maps to a time scale, so index 4 means 60×. Refresh uses the same
            // list, and the two must stay in step.
            speed.Changed += i => Clock?.SetScale(new[] { 0f, 1f, 2f, 4f, 60f }[i]);

            var jumpRow = Ui.Row(time, "跳到", "row");
            jump = new GSlider(0.5f);
            jump.AddToClassList("row-slider");
            jumpRow.Add(jump);
            jumpText = Ui.Text(jumpRow, "", "row-pct");
            // While dragging, only the label changes. The clock jumps only on release.
            jump.Changed += v => jumpText.text = Ui.Hhmm(v * 24f);
            jump.Released += v =>
            {
                // Snaps to quarter hours: v = 0.6 gives 14.4 h, times 4 is 57.6, which rounds to
                // 58 and yields 14.5, shown as 14:30.
                float h = Mathf.Round(v * 24f * 4f) / 4f; // 按 15 分钟对齐
                Clock?.JumpTo(h);
                Hud.Toast($"跳到 {Ui.Hhmm(h)}", 2.5f);
            };

            Ui.Text(time, "番茄钟始终按真实时间计时，不受时间流速影响。",
                    "row-caption", "page-note");

            // 季节 ------------------------------------------------------------
            var season = pages[3];

            var cal = Services.Get<ICalendar>();
            // Index 0 covers both a missing calendar and automatic hemisphere. Otherwise 1 means
            // north and 2 means south.
            hemi = Drop(season, "所在半球", new[] { "自动（按时区）", "北半球", "南半球" },
                        cal == null || cal.HemisphereAuto ? 0 :
                        cal.Hemisphere == Hemisphere.North ? 1 : 2,
                        i =>
                        {
                            var c = Services.Get<ICalendar>();
                            if (c == null) return;
                            // Index 0 passes null, which pairs with the automatic option.
                            c.SetHemisphere(i == 0 ? (Hemisphere?)null
                                          : i == 1 ? Hemisphere.North : Hemisphere.South);
                        });

            // The option index is the Season value plus one, so this list's order must match
            // Season's numeric values; index 0 unlocks.
            seasonLock = Drop(season, "季节",
                              new[] { "跟着日历", "一直是春天", "一直是夏天", "一直是秋天", "一直是冬天" },
                              cal != null && cal.LockedSeason.HasValue
                                  ? (int)cal.LockedSeason.Value + 1 : 0,
                              i =>
                              {
                                  var c = Services.Get<ICalendar>();
                                  if (c == null) return;
                                  c.LockSeason(i == 0 ? (Season?)null : (Season)(i - 1));
                              });

            // 生日：月份选「不告诉她」就不记。
            var mo = new string[13]; mo[0] = "不告诉她";
            // A month option's index equals its month number, and index 0 means no birthday.
            for (int i = 1; i <= 12; i++) mo[i] = $"{i} 月";
            // A day option's index is the day minus one.
            var days = new string[31];
            for (int i = 1; i <= 31; i++) days[i - 1] = $"{i} 日";

            var bday = cal?.Birthday;
            // With no calendar, bday is null and both dropdowns start at index 0.
            bMonth = Drop(season, "你的生日", mo, bday.HasValue ? bday.Value.Month : 0,
                          _ => SaveBirthday());
            bDay = Drop(season, "", days, bday.HasValue ? bday.Value.Day - 1 : 0,
                        _ => SaveBirthday());

            Ui.Text(season, "她会记得你的生日，节日（春节、中秋、圣诞……）和流星雨也会提醒你。",
                    "row-caption", "page-note");

            // 外表 ------------------------------------------------------------
            var dress = new[] { "跟着季节", "原来那套", "纯白卫衣",
                                "夏 · 海盐蓝短袖",
                                "冬 · 藏青雪花 + 黑丝" };
            // The wardrobe legwear value is the option index minus 2, so the first option
            // corresponds to -2 and "不穿丝袜" to -1. The labels are reused in the toast.
            var lbl = new[] { "跟着衣服", "不穿丝袜", "黑丝（薄）", "黑色厚裤袜",
                              "白丝", "肉色丝袜", "灰丝",
                              Application.isMobilePlatform
                                  ? "黑色过膝丝袜（立体）" : "黑色过膝丝袜（立体 · 可以拉）",
                              "白色过膝丝袜",
                              "后缝线黑丝", "条纹过膝袜" };
            // Fetched once to choose initial indices; the handlers fetch it again at change time.
            var wd = Services.Get<IWardrobe>();
            Ui.Box(season, "divider");
            Ui.Text(season, "她的衣服", "section-title", "medium");
            // Index 0 selects automatic by season, and outfit n is index n + 1. Choose receives -1
            // for automatic.
            outfit = Drop(season, "衣服", dress,
                (wd == null || wd.Auto) ? 0 : wd.Current + 1,
                i =>
                {
                    var w = Services.Get<IWardrobe>();
                    if (w == null) return;
                    w.Choose(i - 1);
                    Hud.Toast(i == 0 ? "衣服跟着季节换（她换衣服的时候换）"
                                     : $"换上了：{w.Label(i - 1)}", 2.5f);
                });
            legwear = Drop(season, "丝袜", lbl, wd == null ? 0 : wd.LegwearChoice + 2,
                i =>
                {
                    var w = Services.Get<IWardrobe>();
                    if (w == null) return;
                    w.ChooseLegwear(i - 2);
                    Hud.Toast($"丝袜：{lbl[i]}", 2.5f);
                });
            // Barefoot takes precedence and maps to 2; otherwise shoes on is 0 and shoes off is 1.
            shoes = Drop(season, "在家穿鞋",
                new[] { "穿运动鞋", "不穿鞋（留着袜子 / 丝袜）", "光脚" },
                wd == null ? 0 : (wd.Barefoot ? 2 : wd.Shoes ? 0 : 1),
                i =>
                {
                    var w = Services.Get<IWardrobe>();
                    if (w == null) return;
                    // Choosing barefoot leaves the Shoes flag untouched; only the other two
                    // options set it.
                    if (i == 2) { w.SetBarefoot(true); }             // 光脚（不穿袜子）
                    else        { w.SetBarefoot(false); w.SetShoes(i == 0); }  // 0 穿运动鞋 · 1 不穿鞋
                    Hud.Toast(i == 1 ? "在家不穿鞋" : i == 0 ? "穿上运动鞋" : "光脚", 2.5f);
                });

            // 语言 ------------------------------------------------------------
            var lang = pages[4];
            // Loc.Codes and Loc.Names must be parallel arrays. An unknown current code falls back
            // to the first language.
            int li = Mathf.Max(0, Array.IndexOf(Loc.Codes, Loc.Setting));
            Drop(lang, "界面语言", Loc.Names, li, i => Loc.SetLanguage(Loc.Codes[i]));
            Ui.Text(lang, "界面、她的消息和日记都会换成这种语言；和她聊天时她也用这种语言回你。"
                        + "她的语音还是日语。", "row-caption", "page-note");

            // 底部按钮 --------------------------------------------------------
            var buttons = Ui.Box(Root, "settings-buttons");
            // Sync refreshes only the fields it lists, so other controls keep showing their old
            // values after a reset.
            Ui.TextButton(buttons, "恢复默认",
                          () => { set.ResetDefaults(); Sync(); Hud.Toast("已恢复默认（点「应用设置」保存）", 2.5f); },
                          UiIcon.Kind.None, "secondary-btn", "wide");
            // ApplyDisplay runs before ApplyLive.
            Ui.TextButton(buttons, "应用设置",
                          () => { set.ApplyDisplay(); set.ApplyLive(); Hud.Toast("设置已应用", 2.5f); },
                          UiIcon.Kind.None, "primary-btn", "wide");
        }

        // -----------------------------------------------------------------

        // 生日写进存档。日期下拉是 1～31 没限制「2 月 30 日」——按日历裁一下，再说一声，
        // 不然她要等到不存在的那天「生日」…
        void SaveBirthday()
        {
            // Both birthday dropdowns call this, so it always reads both current indices.
            var c = Services.Get<ICalendar>();
            if (c == null) return;

            int mo = bMonth.Index;
            int day = bDay.Index + 1;
            // Clamps using the leap year 2000, so February allows the 29th: month 2 with day 31
            // becomes 29, and month 4 with day 31 becomes 30. Month 0 skips the clamp.
            if (mo > 0) day = Mathf.Min(day, DateTime.DaysInMonth(2000, mo));

            c.SetBirthday(mo, day);
            Hud.Toast(mo > 0 ? $"生日：{mo} 月 {day} 日，她记住了" : "生日：不告诉她", 2.5f);
        }

        /// <summary>画质档名大多是 Unity 硬编码的英文，汉化一下。</summary>
        static string[] QualityNames()
        {
            // Names come in quality-level order, so the option index is the level index stored in
            // s.quality. Unknown names pass through untranslated.
            var names = QualitySettings.names;
            var r = new string[names.Length];
            for (int i = 0; i < names.Length; i++)
                r[i] = names[i] switch
                {
                    "Very Low" => "很低",     "Low" => "低",   "Medium" => "中",
                    "High" => "高",           "Very High" => "很高",
                    "Ultra" => "极高",        "PC" => "高（电脑）",
                    "Mobile" => "低（移动端）",
                    _ => names[i],
                };
            return r;
        }

        static void Hide(VisualElement e)
        {
            // DisplayStyle.None removes the element from layout rather than just hiding it.
            if (e != null) e.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Every dropdown row is built here: the label row, then the dropdown inside it, with
        /// onChange fired on each selection change.
        /// </summary>
        GDropdown Drop(VisualElement page, string label, string[] options, int index,
                       Action<int> onChange)
        {
            var row = Ui.Row(page, label, "row");
            var drop = new GDropdown(options, index, UiIcon.Kind.None);
            drop.AddToClassList("row-drop");
            row.Add(drop);
            drop.Changed += onChange;
            return drop;
        }

        GToggle Tog(VisualElement page, string label, bool value, Action<bool> onChange)
        {
            var row = Ui.Row(page, label, "row");
            var t = new GToggle(value);
            row.Add(t);
            t.Changed += onChange;
            return t;
        }

        /// <summary>
        /// Unlike the scale slider, a volume slider applies on every Changed, not on release, and
        /// updates its percentage label in the same step.
        /// </summary>
        void VolumeRow(VisualElement page, string label, Func<float> get, Action<float> setv)
        {
            var row = Ui.Row(page, label, "row");
            var sl = new GSlider(get());
            sl.AddToClassList("row-slider");
            row.Add(sl);
            // The initial label uses the same rounding as later updates: 0.756 shows as 76%.
            var pct = Ui.Text(row, $"{Mathf.RoundToInt(get() * 100)}%", "row-pct");
            sl.Changed += v =>
            {
                setv(v);
                pct.text = $"{Mathf.RoundToInt(v * 100)}%";
            };
        }

        /// <summary>把界面同步为当前 <see cref="GameSettings"/> 的数值（重开面板 / 恢复默认时用）。</summary>
        void Sync()
        {
            display.Index    = set.displayMode;
            quality.Index    = set.quality;
            fps.Index        = set.fps;
            bgFps.Index      = set.bgFps;
            // Uses the same fallback to index 0 as the constructor when the size is not listed.
            resolution.Index = Mathf.Max(0, resList.IndexOf(new Vector2Int(set.width, set.height)));
            scale.Value      = Mathf.InverseLerp(0.8f, 1.3f, set.uiScale);
            dof.Value        = set.dof;
            mblur.Value      = set.motionBlur;
            power.Value      = set.powerSave;
        }

        public override void Opened()
        {
            Sync();
            if (busyT != null) busyT.Value = Modes.BusyManual;   // 别处可能改过，重开面板时对上
            // Puts the jump slider at the current hour, so 18:00 sets 0.75.
            if (Clock != null) jump.Value = Clock.Hour / 24f;

            var wd = Services.Get<IWardrobe>();
            // Both the service and the dropdown must exist before the three wardrobe indices are
            // rewritten with the constructor's mappings.
            if (wd != null && outfit != null)   // 换装前开的面板，下拉显示的不会跟着换——这里补上
            {
                outfit.Index    = wd.Auto ? 0 : wd.Current + 1;
                legwear.Index   = wd.LegwearChoice + 2;
                shoes.Index     = wd.Barefoot ? 2 : wd.Shoes ? 0 : 1;
            }
        }

        public override void Refresh()
        {
            // Computed from the slider's own value, so the percentage follows a drag before
            // release applies it: 0.5 shows 105%.
            scaleText.text = $"{Mathf.RoundToInt(Mathf.Lerp(0.8f, 1.3f, scale.Value) * 100)}%";

            var clk = Clock;
            if (clk == null) return;

            sync.Value = clk.SyncedToRealTime;

            // 当前流速对应哪一档就点亮哪一档；面板开着的时候流速是会自己变的
            float[] steps = { 0f, 1f, 2f, 4f, 60f };
            // Uses a 0.01 tolerance. A scale matching no step, such as 3×, leaves cur at -1, and
            // the segment keeps its previous index.
            int cur = -1;
            for (int i = 0; i < steps.Length; i++)
                if (Mathf.Abs(clk.Scale - steps[i]) < 0.01f) cur = i;
            // Only moves the highlight when the scale matches a step.
            if (cur >= 0) speed.Index = cur;

            // 「跳到」那条还没显示过时刻时，先填上现在的钟点；拖动时由回调写入。
            if (string.IsNullOrEmpty(jumpText.text)) jumpText.text = Ui.Hhmm(clk.Hour);
        }
    }
}
