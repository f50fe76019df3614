/*
 * Drives the phone's apps through a booted GameRun. Each test boots with the game's servers
 * pointed at an unreachable port and switches the UI to zh-CN so that labels match the source
 * text. It then scripts input with run.Do ("click", "key", "type") and reads the UI tree back with
 * "dump". Waits advance the run's clock, so every check on timed behaviour follows a Wait long
 * enough for it. State is read through Services, Persistence, SaveGame, Planner.Instance, Member
 * and the MusicPlayer on the "[Presentation]" object. The process-wide language,
 * Member.DevOverride and the TZ variable are restored by Dispose or LocalHour before the next
 * test.
 */
using System;
using System.Linq;
using Game.Contracts;
using Game.Core;
using Game.Presentation;
using Game.Presentation.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Game.Tests
{
    /// <summary>The phone's apps (Game.Presentation): each job through the booted HUD, then the rules they rest on.</summary>
    public sealed class PhoneAppsTests : IDisposable
    {
        static T Get<T>() where T : class => Services.Get<T>();
        /// <summary>
        /// Looks the player up on the "[Presentation]" object on each use, so it only works while a
        /// run is booted.
        /// </summary>
        static MusicPlayer Music => GameObject.Find("[Presentation]").GetComponent<MusicPlayer>();
        static Planner Notes => Planner.Instance;
        /// <summary>
        /// Collects the text of every message of one kind, in the order IMessages holds them, by
        /// indexing 0..Count-1. Tests compare the whole array, so any extra message of that kind
        /// fails them.
        /// </summary>
        static string[] Said(string kind) => Enumerable.Range(0, Get<IMessages>().Count).Select(i => Get<IMessages>().Get(i))
            .Where(m => m.kind == kind).Select(m => m.text).ToArray();
        // Nothing listens on port 9: the game's servers are unreachable, quickly.
        const string NoServers = "weather-proxy.example=http://127.0.0.1:9,companion-chat.example=http://127.0.0.1:9";

        static GameRun Boot(string data = null, string platform = "WindowsPlayer")
        {
            // Tests that need a restart pass the same data folder to both boots.
            var run = new GameRun(data, platform, hosts: NoServers);
            Loc.SetLanguage("zh-CN");
            // The short wait lets the run advance before the caller clicks or dumps.
            run.Wait(0.1f);
            return run;
        }

        /// <summary>Boots, opens the phone and taps an app's tile.</summary>
        static GameRun Phone(string app, string data = null, string platform = "WindowsPlayer")
        {
            var run = Boot(data, platform);
            // "开始" leaves the start screen and P opens the phone. The 0.3 s wait comes before any
            // tile is clicked.
            run.Do("click 开始", "key P");
            run.Wait(0.3f);
            // When app is null, the phone stays on its home screen.
            if (app != null) run.Do("click " + app);
            run.Wait(0.1f);
            return run;
        }

        /// <summary>Taps the nth shown element of a class (the Player's click takes the first).</summary>
        static void Tap(string cls, int nth = 0, Func<VisualElement, bool> where = null)
        {
            var root = GameObject.Find("[Presentation]").GetComponent<UIDocument>().rootVisualElement;
            // Query(null, cls) matches by class only, in tree order. The optional filter runs
            // before nth is taken, and ElementAt throws if fewer than nth+1 elements match.
            var el = root.Query(null, cls).ToList().Where(e => where == null || where(e)).ElementAt(nth);
            // The click lands on the element's on-screen centre with the element set as target
            // explicitly. The using block returns the pooled event when done.
            using (var e = ClickEvent.GetPooled(el.worldBound.center)) { e.target = el; el.SendEvent(e); }
        }

        /// <summary>Moves the process's local clock to the given hour (the minutes stay), by time zone.</summary>
        sealed class LocalHour : IDisposable
        {
            readonly string old = Environment.GetEnvironmentVariable("TZ");
            public LocalHour(int hour)
            {
                // Chooses a whole-hour UTC offset in -12..11 that makes the local hour equal the
                // wanted one. Wanted 10 at UTC hour 3 gives (7 + 36) % 24 - 12 = 7, so local time
                // is UTC+7. Wanted 0 at UTC 20 gives (-20 + 36) % 24 - 12 = 4. The local date can
                // therefore differ from the UTC date.
                int off = ((hour - DateTime.UtcNow.Hour) % 24 + 36) % 24 - 12;
                // Etc/GMT zone names carry the opposite sign to the offset: UTC+7 is written
                // Etc/GMT-7, and a zero offset is plain Etc/GMT.
                Set("Etc/GMT" + (off > 0 ? "-" + off : off < 0 ? "+" + -off : ""));
            }
            /// <summary>
            /// TimeZoneInfo caches the local zone, so clearing the cache makes DateTime.Now and
            /// DateTime.Today follow the new TZ at once.
            /// </summary>
            static void Set(string tz) { Environment.SetEnvironmentVariable("TZ", tz); TimeZoneInfo.ClearCachedData(); }
            public void Dispose() => Set(old);
        }

        /// <summary>
        /// Returns the language to automatic and removes any forced membership (-1) before the next
        /// test.
        /// </summary>
        public void Dispose() { Loc.SetLanguage("auto"); Member.DevOverride = -1; }

        // ------------------------------------------------------------ jobs

        [Fact]
        public void MusicAppPlaysPausesStepsSeeksAndKeepsTrackModeAndVolumeAcrossARestart()
        {
            var data = GameRun.NewFolder();
            using (var run = Phone("音乐", data))
            {
                var music = Music;
                Assert.True(music.Playing);
                Assert.Contains(".pm-title \"ORBIT MORNING\"", run.Do("dump"));
                run.Do("click .pm-play");
                Assert.False(music.Playing);
                // Tap reaches the second pm-skip button while the run's click takes the first.
                // From track 0, next, next and previous land on track 1.
                Tap("pm-skip", 1); Tap("pm-skip", 1);          // next, next
                run.Do("click .pm-skip");                        // previous
                Assert.Equal(1, music.Index);
                run.Do("click .pm-play", "click .pm-prog");     // play, then tap the bar's middle
                Assert.True(music.Playing);
                // Tapping the bar's middle seeks to about half the track.
                Assert.InRange(music.Time / music.Length, 0.45f, 0.55f);
                run.Do("click .pm-mode");
                Assert.Equal(MusicPlayer.Mode.RepeatOne, music.PlayMode);
                run.Do("key Escape", "key P");
                run.Wait(0.3f);
                // As in the tile tests, 1.1 s passes before the opened panel is used.
                run.Do("click 声音");
                run.Wait(1.1f);
                run.Do("click .row-slider");                     // the music volume slider's middle
                Assert.Equal(0.5f, music.Volume, 2);
            }
            // A second boot on the same folder must restore track 1, RepeatOne, playback and the
            // half volume.
            using (var run = Boot(data))
            {
                var music = Music;
                Assert.Equal((1, MusicPlayer.Mode.RepeatOne, true), (music.Index, music.PlayMode, music.Playing));
                Assert.Equal(0.5f, music.Volume, 2);
            }
        }

        [Fact]
        public void MemberTrackOpensTheMemberSheetWhoseBuyAndRestoreAnswerUnpaid()
        {
            using var run = Phone("音乐");
            // Choosing a member track from the menu shows the member sheet instead of playing it,
            // so the index stays at 0.
            run.Do("click .pm-menu", "click Earthrise Coffee");
            var tree = run.Do("dump");
            Assert.Contains(".mb-sub \"「音乐」是会员内容\"", tree);
            Assert.Contains(".mb-buy-text \"开通会员 · ¥18 / 月\"", tree);
            Assert.Equal(0, Music.Index);
            // Buy and Restore both answer unpaid here. The short waits let each answer reach the
            // sheet's note.
            run.Do("click .mb-buy");
            run.Wait(0.05f);
            Assert.Contains(".mb-note \"付款没有完成，会员没有开通。\"", run.Do("dump"));
            run.Do("click 恢复购买");
            run.Wait(0.05f);
            tree = run.Do("dump");
            Assert.Contains(".mb-note \"没有找到可以恢复的购买。\"", tree);
            Assert.Contains(".mb-title \"会员（每月）\"", tree);
            Assert.False(Member.Active);
        }

        [Fact]
        public void DressUpChoosesAndKeepsTheLookWhileMemberItemsStayLocked()
        {
            var data = GameRun.NewFolder();
            using (var run = Phone("装扮", data))
            {
                // Each click picks an option in the current section. One choice is member-only and
                // raises the sheet, while the free choices are kept for the next boot.
                run.Do("click 轨道窗", "click 手机壳", "click 薄荷绿", "click 银色", "click 界面", "click 深色",
                       "click 糖果", "click 圆形", "click 挂件", "click 猫爪", "click 兔兔");
                Assert.Contains(".mb-sub \"「手机装扮」是会员内容\"", run.Do("dump"));
            }
            using (var run = Phone(null, data))
            {
                // Reads the saved keys in a fixed order after rebooting on the same folder. The
                // expected ids are the free choices made in the first run.
                var chosen = new[] { PhoneLook.KWall, PhoneLook.KCase, PhoneLook.KFrame, PhoneLook.KTheme, PhoneLook.KUi, PhoneLook.KShape, PhoneLook.KCharm }
                    .Select(k => Persistence.GetString(k, ""));
                Assert.Equal(new[] { "station_window", "mint", "silver", "dark", "candy", "circle", "paw" }, chosen);
                var tree = run.Do("dump");
                // The phone element carries the case class and the dark-theme class together.
                Assert.Contains(".phone .has-case .ps-dark", tree);
                Assert.Single(tree.Split('\n'), l => l.Contains(".phone-wall"));   // a picture wall hides the night layer
            }
        }

        [Fact]
        public void FocusAppStylesItsFaceAndDrivesTheTimerWhileMemberStylesStayLocked()
        {
            using var run = Phone("专注");
            // Typing the task before play makes the focus round that starts carry it.
            run.Do("type .fc-task 读完第三章", "click .fc-play");
            Assert.Equal((PomodoroPhase.Focus, "读完第三章"), (Get<IPomodoro>().Phase, Get<IPomodoro>().Task));
            run.Do("click .fc-logo", "click 翻页钟", "click 薄荷", "click 纯色", "click 耳机");
            run.Wait(0.05f);
            // Face, theme and background are saved as indexes and the decoration as an id, all at
            // the moment they are chosen.
            Assert.Equal((1, 1, 3, "headphone"), (Persistence.GetInt("focus.face"), Persistence.GetInt("focus.theme"),
                Persistence.GetInt("focus.bg"), Persistence.GetString("focus.deco")));
            Assert.Contains(".fc-facebox .fc-face-1", run.Do("dump"));
            // A member-only style opens the sheet and leaves the saved face unchanged.
            run.Do("click 轨道");
            Assert.Contains(".mb-sub \"「番茄钟风格」是会员内容\"", run.Do("dump"));
            Assert.Equal(1, Persistence.GetInt("focus.face"));
        }

        [Fact]
        public void WeatherAppFindsAndPicksACityThenShowsItsNoDataPath()
        {
            using var run = Phone("天气");
            // Typing runs the city search, which must offer the Chinese name with its region and
            // country.
            run.Do("type .wx-search-field 悉尼");
            var tree = run.Do("dump");
            Assert.Contains(".wx-result-name .no-loc \"悉尼\"", tree);
            Assert.Contains(".wx-result-sub .no-loc \"New South Wales · 澳大利亚\"", tree);
            run.Do("click .wx-result");
            // Picking a result saves both the shown name and its IANA time zone.
            Assert.Equal(("悉尼", "Australia/Sydney"), (SaveGame.GetString("wx.place", ""), SaveGame.GetString("wx.tz", "")));
            // The weather host is unreachable, so this polls up to 50 times, 0.1 s apart (5 s),
            // until WeatherService reports an error. Only then is the no-data text checked.
            for (int i = 0; i < 50 && WeatherService.Instance.Error.Length == 0; i++) run.Wait(0.1f);
            tree = run.Do("dump");
            Assert.Contains(".wx-place .no-loc \"悉尼\"", tree);
            Assert.Contains(".wx-desc \"天气更新不了，过一会儿再试\"", tree);
        }

        [Fact]
        public void CalendarShowsTheMonthTodayAndHolidaysAndADayOpensAMemoForIt()
        {
            using var run = Phone("日历");
            var today = DateTime.Today;
            var tree = run.Do("dump");
            Assert.Contains($".cal-month \"{today.Year} 年 {today.Month} 月\"", tree);
            Assert.Contains(".today .sel", tree);
            var spring = Get<ICalendar>().SpringFestival(today.Year + 1).Value;
            // Counts the months from today's month to the festival's month. Today in November and
            // the festival in February of next year gives 12 + 2 - 11 = 3 forward taps.
            int months = (spring.Year - today.Year) * 12 + spring.Month - today.Month;
            // Index 1 is the forward arrow.
            for (int i = 0; i < months; i++) Tap("cal-arrow", 1);
            run.Wait(0.05f);
            // Cells from neighbouring months carry "other" and can repeat a day number, so they
            // are skipped to find the festival's own day.
            Tap("cal-cell", 0, c => !c.ClassListContains("other") && c.Q<Label>().text == spring.Day.ToString());
            run.Wait(0.05f);
            Assert.Contains(".cal-tag .cal-holiday \"春节\"", run.Do("dump"));
            run.Do("click 在这天加备忘");
            run.Wait(0.1f);
            // The new memo's day row shows the festival's date as PhoneMemoApp.DayName formats it.
            Assert.Contains($".mm-row-value .no-loc \"{PhoneMemoApp.DayName(spring)}\"", run.Do("dump"));
        }

        [Fact]
        public void MemoAppAddsEditsDeletesAndATimedNoteRemindsInGame()
        {
            using var run = Phone("备忘录");
            // The main chip adds the typed note.
            run.Do("type .mm-text 买牛奶", "click .pf-chip-main");
            Assert.Contains(".mm-item-text .no-loc \"买牛奶\"", run.Do("dump"));
            // Tapping the item opens it for editing, and saving replaces its text rather than
            // adding a second note.
            run.Do("click .mm-item", "type .mm-text 买豆浆", "click 保存");
            Assert.Equal("买豆浆", Assert.Single(Notes.Notes).text);
            run.Do("click .mm-del", "click .mm-del");       // the second tap deletes
            Assert.Empty(Notes.Notes);

            // today, reminder on, an hour back from the next full hour: due already
            run.Do("type .mm-text 交作业", "click .gtoggle", "click -", "click .pf-chip-main");
            // 2.1 s is long enough for a due reminder to fire, as in the midnight test. It must
            // reach both the messages and the toast.
            run.Wait(2.1f);
            Assert.Equal(new[] { "提醒你：交作业" }, Said("remind"));
            Assert.Equal("提醒你：交作业", Hud.ToastText);
            // The item then shows as reminded, dated today.
            Assert.Contains(".mm-item-when .no-loc \"已提醒 · 今天", run.Do("dump"));
        }

        [Fact]
        public void DailyBriefSendsTheMorningAndEveningMessagesThroughIMessages()
        {
            // Each run puts the notes on its own local today and tomorrow: 10:00 and 21:00 may fall on different days.
            string[] Briefs(int hour)
            {
                // The run is disposed before LocalHour, so the moved time zone holds for the run's
                // whole life.
                using (new LocalHour(hour))
                using (var run = Boot())
                {
                    Notes.Add("交作业", DateTime.Today, false, false);
                    Notes.Add("还书", DateTime.Today.AddDays(1), false, false);
                    run.Wait(16f);                            // checks every 5 s, from 12 s after start
                    return Said("brief");
                }
            }
            // At 10:00 only today's note is briefed, and at 21:00 only tomorrow's.
            Assert.Equal(new[] { "早安～今天要做的：交作业。" }, Briefs(10));
            Assert.Equal(new[] { "先帮你看了一下明天：明天要做的：还书。早点休息哦。" }, Briefs(21));
        }

        [Fact]
        public void DictationHearsNothingAndTheChatFieldSaysSo()
        {
            // The chat tests boot as WindowsEditor, and the 1.1 s wait comes before the panel is
            // used.
            using var run = Phone("消息", platform: "WindowsEditor");
            run.Wait(1.1f);
            run.Do("click .msg-mic");
            run.Wait(3f);
            // After 3 s of silence dictation is still listening. The second tap stops it, and
            // since nothing was heard, the field asks again.
            Assert.Contains(".msg-status \"正在听…（说完会自动停，再点一下也能停）\"", run.Do("dump"));
            run.Do("click .msg-mic");
            run.Wait(0.05f);
            Assert.Contains(".msg-status \"没听清，再说一次？\"", run.Do("dump"));
        }

        [Fact]
        public void APhotoSheSendsShowsAndOpensInTheViewer()
        {
            using var run = Phone("消息", platform: "WindowsEditor");
            run.Wait(1.1f);
            run.Do("click 照片");                                                   // the Editor's test row: a message with her photo
            run.Wait(3f);
            // Opening the photo shows the viewer, and by then the waiting placeholder must be
            // gone.
            run.Do("click .msg-photo");
            run.Wait(0.3f);
            var tree = run.Do("dump");
            Assert.DoesNotContain(".msg-photo-wait", tree);
            Assert.Contains(".msg-viewer-image", tree);
        }

        [Fact]
        public void AssistantActionsReachTheServicesTheGameRegisters()
        {
            using var run = Boot();
            var tools = Get<IAssistantTools>();
            // Run returns whether the action was carried out, and its out text is ignored.
            bool Do(string a, string v = "") => tools.Run(a, v, out _);
            Assert.True(Do("music.pause"));
            Assert.False(Music.Playing);
            // Next moves from track 0 to track 1 and resumes playback after the pause.
            Assert.True(Do("music.next"));
            Assert.Equal((1, true), (Music.Index, Music.Playing));
            // A member track named by title is refused, while a free one plays at its own index.
            Assert.False(Do("music.play", "Earthrise Coffee"));     // member only
            Assert.True(Do("music.play", "Station Rain"));
            Assert.Equal(3, Music.Index);
            Assert.True(Do("music.volume", "up"));
            Assert.Equal(0.75f, Music.Volume, 2);
            Assert.True(Do("lamp.off"));
            // The lamp state is read after 0.5 s, longer than its fade.
            run.Wait(0.5f);
            Assert.False(Get<IRoomLights>().LampOn);
            Assert.True(Do("lamp.on"));
            run.Wait(0.5f);
            Assert.True(Get<IRoomLights>().LampOn);
            var closet = Get<IWardrobe>();
            // Wearing an outfit by id selects it and turns automatic outfit choice off.
            Assert.True(Do("outfit.wear", closet.Id(1)));
            Assert.Equal((1, false), (closet.Current, closet.Auto));
            Assert.True(Do("focus.start", "读完第三章"));
            Assert.Equal((PomodoroPhase.Focus, "读完第三章"), (Get<IPomodoro>().Phase, Get<IPomodoro>().Task));
            Assert.True(Do("focus.stop"));
            Assert.Equal(PomodoroPhase.Idle, Get<IPomodoro>().Phase);
            Assert.True(Do("memo.add", "买牛奶"));
            var at = DateTime.Now.AddDays(1);
            // remind.add takes "yyyy-MM-dd HH:mm|text", and the note keeps only the time; memo.add
            // leaves the time empty.
            Assert.True(Do("remind.add", at.ToString("yyyy-MM-dd HH:mm") + "|交作业"));
            Assert.Equal(new[] { ("买牛奶", ""), ("交作业", at.ToString("HH:mm")) }, Notes.Notes.Select(n => (n.text, n.time)));
            // The second note added is the one with remind set.
            Assert.True(Notes.Find(2).remind);
        }

        // ------------------------------------------------------------ rules

        [Theory]
        [InlineData("york", "York · 英国", "New York City · 美国")]          // exact beats a bigger city that only contains it
        [InlineData("sydney", "Sydney · 澳大利亚", "Sydney · 加拿大")]      // equal names: the bigger first
        [InlineData("san", "Santiago · 智利", "San Diego · 美国", "San Francisco · 美国")]
        [InlineData("ky", "Kyoto · 日本")]                                  // a substring needs three letters
        [InlineData("reykjavik", "Reykjavík · 冰岛")]                       // the ASCII name finds the real one
        [InlineData("圣地亚哥", "圣地亚哥 · 智利", "圣地亚哥 · 美国")]      // aliases show as typed
        [InlineData("新", "新加坡 · 新加坡", "新北 · 台湾", "新德里 · 印度")]
        public void CitySearchRanksExactThenPrefixThenContainsAndTiesByPopulation(string query, params string[] expected)
        {
            using var run = Boot();
            // Search returns at most 8 places, each shown as "name · country" with the country in
            // the UI language.
            Assert.Equal(expected, Cities.Search(query, 8).Select(p => p.name + " · " + p.country));
        }

        [Fact]
        public void MemberGateStaysShutWithTheStorePresentAndLockedChoicesFallBackUntilItOpens()
        {
            using var run = Phone(null);
            var store = Get<ISubscriptionStore>();
            Assert.NotNull(store);
            // Buy and Restore reach the store, but membership stays off.
            store.Buy();
            store.Restore();
            Assert.False(Member.Active);
            // Tracks 0..5 are free and tracks from 6 on are member-only.
            Assert.True(Music.Locked(6));
            Assert.False(Music.Locked(5));
            Persistence.SetString(PhoneLook.KWall, "aurora");
            // A saved member wallpaper reads back as index 0 while membership is off. The saved id
            // itself is kept, as the check after DevOverride shows.
            Assert.Equal(0, PhoneLook.Get(PhoneLook.KWall, PhoneLook.Walls));
            // Check passes for free content (false). For member content (true) it fails and shows
            // the sheet named by the second argument.
            Assert.True(Member.Check(false, "音乐"));
            Assert.False(Member.Check(true, "音乐"));
            Assert.Contains(".mb-sub \"「音乐」是会员内容\"", run.Do("dump"));

            ((Store.AppStore)store).Paid = true;           // a paid store answer alone opens nothing:
            store.Buy();                                   // membership is the subscription service's word
            Assert.False(Member.Active);
            // DevOverride 1 forces membership on. The same saved wallpaper then resolves to
            // aurora's index, and track 6 unlocks.
            Member.DevOverride = 1;
            Assert.Equal(Array.FindIndex(PhoneLook.Walls, w => w.id == "aurora"), PhoneLook.Get(PhoneLook.KWall, PhoneLook.Walls));
            Assert.False(Music.Locked(6));
        }

        [Fact]
        public void RemindersComeDueByDayAndTimeTogetherAcrossMidnight()
        {
            // Local time is just after midnight, so "23:59 yesterday" is one minute late and
            // "00:00 tomorrow" is a day ahead.
            using var hour = new LocalHour(0);
            using var run = Boot();
            var today = DateTime.Today;
            var lastNight = Notes.Add("昨晚的", today.AddMinutes(-1), true, true);           // 23:59 yesterday
            var tomorrow = Notes.Add("明天零点的", today.AddDays(1), true, true);            // 00:00 tomorrow
            var stale = Notes.Add("昨天上午的", today.AddDays(-1).AddHours(11), true, true); // over 12 h late
            run.Wait(2.1f);
            // Both late reminders are marked fired, but only the minute-late one is said; the
            // stale one fires silently.
            Assert.Equal((true, false, true), (lastNight.fired, tomorrow.fired, stale.fired));
            Assert.Equal(new[] { "提醒你：昨晚的" }, Said("remind"));
        }

        [Theory]
        [InlineData(MusicPlayer.Mode.Loop, 5, 0)]          // past the last free track, over the member ones, to the first
        [InlineData(MusicPlayer.Mode.RepeatOne, 5, 5)]
        [InlineData(MusicPlayer.Mode.Shuffle, 5, -1)]      // -1: any other free track
        public void AtATracksEndTheModePicksTheNextPlayableTrack(MusicPlayer.Mode mode, int from, int next)
        {
            using var run = Boot();
            var music = Music;
            music.PlayMode = mode;
            // Seek(1f) jumps to the track's end. Within 0.5 s a track must be playing again from
            // near its start.
            music.Play(from);
            music.Seek(1f);
            run.Wait(0.5f);
            Assert.True(music.Playing);
            Assert.InRange(music.Time, 0f, 0.5f);
            if (next >= 0) Assert.Equal(next, music.Index);
            else Assert.InRange(music.Index, 0, 4);
        }

        [Fact]
        public void StepsSkipLockedTracksAndALapsedMembershipMovesOnAtOnce()
        {
            using var run = Boot();
            var music = Music;
            music.Play(0);
            // Stepping back from track 0 wraps around to the last free track.
            music.Step(-1);
            Assert.Equal(5, music.Index);                   // back over the member tracks 19..6
            music.PlayMode = MusicPlayer.Mode.Shuffle;
            // Shuffle steps stay among the free tracks 0..5 and never repeat the current one.
            for (int i = 0; i < 30; i++) { int was = music.Index; music.Step(1); Assert.InRange(music.Index, 0, 5); Assert.NotEqual(was, music.Index); }

            Member.DevOverride = 1;
            music.PlayMode = MusicPlayer.Mode.Loop;
            // With membership forced on, a member track can be played.
            music.Play(8);
            Assert.Equal(8, music.Index);
            Member.DevOverride = -1;
            // Once membership lapses, the locked track is left within a short wait, and Loop moves
            // on past the member tracks to track 0.
            run.Wait(0.05f);
            Assert.Equal(0, music.Index);
        }
    }
}
