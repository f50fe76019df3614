/*
 * Drives the HUD, start screen, phone, panels and background systems through a booted GameRun,
 * scripting input with run.Do and reading the UI tree back with "dump". Boot can take scene
 * content lines, so a test can build its own floor, furniture and interaction points. The later
 * tests shorten timings, publish events or call components directly to check the rules. These
 * rules cover pomodoro phase edges, focus-log streaks and totals, Loc filling its tables' holes,
 * panels opening one at a time and keys held back while typing. Tests that check what a save keeps
 * boot a second GameRun on the first run's data folder.
 */
using System;
using System.Collections.Generic;
using Game.Contracts;
using Game.Core;
using Game.Presentation;
using Game.Presentation.Audio;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The presentation part (Game.Presentation): the jobs through the installed HUD, then the rules they rest on.</summary>
    public sealed class PresentationTests : IDisposable
    {
        static T Get<T>() where T : class => Services.Get<T>();

        /// <summary>Boots the game with the UI in its source language, so the tree reads as the code writes it.</summary>
        static GameRun Boot(string data = null, string[] content = null)
        {
            var run = new GameRun(data, content: content);
            Loc.SetLanguage("zh-CN");
            run.Wait(0.1f);
            return run;
        }

        // Loc keeps its language for the process: the next test class gets the machine's again.
        public void Dispose() => Loc.SetLanguage("auto");

        // ------------------------------------------------------------ jobs

        [Fact]
        public void HudShowsDayAndClockAndItsSpeedButtonsSetTheClock()
        {
            using var run = Boot();
            // "开始" leaves the start screen, and 2× sets the day clock's speed and toasts it.
            run.Do("click 开始", "click 2×");
            run.Wait(0.1f);
            Assert.Equal(2f, Get<IDayClock>().Scale);
            var tree = run.Do("dump");
            // The HUD numbers days from 1, while the clock counts from 0.
            Assert.Contains($".time-day \"第 {Get<IDayClock>().Day + 1} 天\"", tree);
            Assert.Contains(".toast-text \"时间 2×\"", tree);
            Assert.Contains(".activity-title \"", tree);

            // F1 shows help. H hides the time card, and a second H brings it back.
            run.Do("key F1");
            Assert.Contains("F1：帮助（再按一次收起）", run.Do("dump"));
            run.Do("key H");
            run.Wait(0.05f);
            Assert.DoesNotContain(".time-card", run.Do("dump"));
            run.Do("key H");
            run.Wait(0.05f);
            Assert.Contains(".time-card", run.Do("dump"));
        }

        [Fact]
        public void StartScreenTogglesVoiceOpensSettingsQuitsAndStarts()
        {
            using var run = Boot();
            // The voice button flips VoicePlayer.Enabled and relabels itself.
            run.Do("click 她的语音：开");
            Assert.False(VoicePlayer.Enabled);
            Assert.Contains("\"她的语音：关\"", run.Do("dump"));
            run.Do("click 设置");
            Assert.Contains(".panel-settings", run.Do("dump"));
            // Quit only sets EngineHost.QuitRequested, so the run goes on and Start can still be
            // clicked.
            run.Do("click .panel-close", "click 退出");
            Assert.True(EngineHost.QuitRequested);
            run.Do("click 开始");
            var tree = run.Do("dump");
            Assert.DoesNotContain(".start-screen", tree);
            Assert.Contains(".time-card", tree);
        }

        [Fact]
        public void PhoneOpensAndClosesAndItsTilesWork()
        {
            using var run = Boot();
            run.Do("click 开始", "click .round");          // the side 手机 button
            run.Wait(0.3f);
            var tree = run.Do("dump");
            Assert.Contains(".phone-holder", tree);
            // The phone shows the same 1-based day as the HUD.
            Assert.Contains($".phone-day \"第 {Get<IDayClock>().Day + 1} 天\"", tree);
            run.Do("key Escape");
            run.Wait(0.3f);
            Assert.DoesNotContain(".phone-holder", run.Do("dump"));

            // A message told while the phone is closed shows as its notification the next time it
            // opens.
            Get<IMessages>().Tell("brief", "早上好，今天也一起加油。");
            run.Do("key P");
            run.Wait(0.3f);
            Assert.Contains(".phone-notif-text \"早上好，今天也一起加油。\"", run.Do("dump"));
            bool lamp = Get<IRoomLights>().LampOn;
            // Both tiles act without closing the phone: the lamp switches, and busy mode turns on
            // by hand.
            run.Do("click 房间灯", "click 我在忙");
            run.Wait(0.5f);                                // the lamp fades over 0.35 s
            Assert.NotEqual(lamp, Get<IRoomLights>().LampOn);
            Assert.True(Modes.BusyManual);
            // Tapping outside the phone closes it, just as Escape does.
            run.Do("click .phone-scrim");
            run.Wait(0.3f);
            Assert.DoesNotContain(".phone-holder", run.Do("dump"));

            run.Do("key P");
            run.Wait(0.3f);
            // Hiding the interface from the phone removes the HUD root from the tree.
            run.Do("click 隐藏界面");
            run.Wait(0.05f);
            Assert.True(Hud.Clean);
            Assert.DoesNotContain(".hud-root", run.Do("dump"));
        }

        [Fact]
        public void PomodoroStartsPausesResumesSkipsAndStops()
        {
            using var run = Boot();
            var pomo = Get<IPomodoro>();
            run.Do("click 开始", "click .pomo-text");
            run.Wait(0.05f);
            run.Do("type .task-field 读完第三章", "click 开始专注");
            run.Wait(1f);
            Assert.Equal(PomodoroPhase.Focus, pomo.Phase);
            Assert.Equal("读完第三章", pomo.Task);
            // The 1497..1500 range allows for how much of the 1 s wait the timer counted.
            Assert.InRange(pomo.Remaining, 1497f, 1500f);
            run.Do("click 暂停");
            float left = pomo.Remaining;
            run.Wait(1f);
            Assert.True(pomo.Paused);
            // While paused, Remaining must not move across a full second.
            Assert.Equal(left, pomo.Remaining);
            run.Do("click 继续");
            run.Wait(0.5f);
            Assert.True(pomo.Remaining < left);

            // Ends the round, chooses a short break, starts it, closes the panel and opens the
            // phone to reach its widget.
            run.Do("click 结束本轮", "click 短休息", "click 开始休息", "click .panel-close", "key P");
            run.Wait(0.3f);
            Assert.Equal(PomodoroPhase.ShortBreak, pomo.Phase);
            run.Do("click .phone-widget-btn");             // in a break the button skips it
            Assert.Equal(PomodoroPhase.Focus, pomo.Phase);
            run.Do("key Escape");
            run.Wait(0.3f);
            // Closing the pomodoro widget stops the timer.
            run.Do("click .pomo-close");
            Assert.Equal(PomodoroPhase.Idle, pomo.Phase);
        }

        [Theory]
        [InlineData("日程", "panel-schedule", ".sched-label")]
        [InlineData("声音", "panel-sound", ".mix-label \"引擎低鸣\"")]
        [InlineData("小站", "panel-station", ".st-name")]
        [InlineData("一起", "panel-together", "\"一起努力\"")]
        [InlineData("消息", "panel-messages", ".panel-title .medium \"消息\"")]
        [InlineData("姿势", "panel-pose", "\"姿势\"")]
        public void PhoneTilesOpenTheirPanels(string tile, string panel, string shows)
        {
            using var run = Boot();
            run.Do("click 开始", "key P");
            run.Wait(0.3f);
            run.Do("click " + tile);
            // Each tile opens its panel and closes the phone. 1.1 s passes before the tree is
            // dumped.
            run.Wait(1.1f);
            var tree = run.Do("dump");
            Assert.Contains("." + panel, tree);
            Assert.Contains(shows, tree);
            Assert.DoesNotContain(".phone-holder", tree);
        }

        [Fact]
        public void PosePanelWalksHerRoundTheBoxOnTheScenesFloor()
        {
            // Each line adds a named object with a type, a position and, for the shapes, a scale.
            // The two InteractionPoints are the places she can walk between.
            using var run = Boot(content: new[] { "add Floor Plane 0 0 0 0.6 1 0.6", "add Bed Cube 1 0.25 -1.5 1.4 0.5 2",
                "add Center_Idle Game.Contracts.InteractionPoint 0.5 0 0.3", "add Window_Look Game.Contracts.InteractionPoint 1 0 -2.8" });
            var her = Registry<ICharacter>.First.Body;
            var studio = Get<IPoseStudio>();
            run.Do("click 开始", "key P");
            run.Wait(0.3f);
            run.Do("click 姿势");
            run.Wait(1.1f);
            run.Do("click 窗边");
            bool overBed = false;                      // the bed covers x 0.3..1.7, z -2.5..-0.5; the straight line crosses it
            // Polls every 0.1 s for up to 30 s until she reaches the window, noting whether she
            // ever stood inside the bed's footprint.
            for (float t = 0; t < 30f && studio.CurrentPlace != "Window_Look"; t += 0.1f)
            {
                run.Wait(0.1f);
                overBed |= her.position.x > 0.3f && her.position.x < 1.7f && her.position.z > -2.5f && her.position.z < -0.5f;
            }
            Assert.Equal("Window_Look", studio.CurrentPlace);
            Assert.False(overBed);
        }

        [Fact]
        public void SoundPanelUsesPresetsAndSavesTheMix()
        {
            using var run = Boot();
            var mixer = GameObject.Find("[Presentation]").GetComponent<AmbienceMixer>();
            run.Do("click 开始", "key P");
            run.Wait(0.3f);
            // The preset menu's rainy-night entry is preset 1.
            run.Do("click 声音", "click .mix-preset", "click 雨夜");
            Assert.Equal(1, mixer.Preset);
            float rain = mixer.Get(2);
            // Saving the mix switches to preset 5 and stores the current rain level, channel 2,
            // under its ambience.mine key.
            run.Do("click 保存混音");
            Assert.Equal(5, mixer.Preset);
            Assert.Equal(rain, Persistence.GetFloat("ambience.mine.rain", -1f));
        }

        [Fact]
        public void SettingsTabsApplyAndSaveTheirSettings()
        {
            using var run = Boot();
            // The display drop-down's windowed entry is mode 2. It is written to Persistence only
            // after Apply.
            run.Do("click 设置", "click .gdrop", "click 窗口");   // 画面: 显示模式
            var settings = GameObject.Find("[Presentation]").GetComponent<GameSettings>();
            Assert.Equal(2, settings.displayMode);
            run.Do("click 应用设置");
            Assert.Equal(2, Persistence.GetInt("set.display", -1));

            // Clicking the middle of the master slider sets the listener volume and saves it at
            // once.
            run.Do("click 声音", "click .gslider");       // 总音量 to the middle
            Assert.Equal(0.5f, AudioListener.volume, 2);
            Assert.Equal(0.5f, Persistence.GetFloat("audio.master", -1f), 2);

            run.Do("click 时间", "click 4×");
            Assert.Equal(4f, Get<IDayClock>().Scale);

            // The southern-hemisphere choice reaches the calendar.
            run.Do("click 季节", "click .gdrop", "click 南半球");
            Assert.Equal(Hemisphere.South, Get<ICalendar>().Hemisphere);

            // Choosing English relabels the panel at once and saves "en".
            run.Do("click 语言", "click .gdrop", "click English");
            run.Wait(0.05f);
            Assert.Contains("\"Apply\"", run.Do("dump"));
            Assert.Equal("en", SaveGame.GetString("lang"));
        }

        [Fact]
        public void LanguageChoiceTranslatesTheScreensAndHoldsAfterRestart()
        {
            string data;
            using (var run = Boot())
            {
                data = run.Data;
                // The first run picks Traditional Chinese, which the start screen must show
                // straight away.
                run.Do("click 设置", "click 语言", "click .gdrop", "click 繁體中文", "click .panel-close");
                run.Wait(0.05f);
                var tree = run.Do("dump");
                Assert.Contains(".start-btn-label \"開始\"", tree);
                Assert.Contains(".start-sub \"太空站裡的小日子\"", tree);
            }
            // A plain GameRun on the same data, without Boot's zh-CN, so the saved language is the
            // one in force.
            using (var run = new GameRun(data))
            {
                run.Wait(0.1f);
                Assert.Equal("zh-TW", SaveGame.GetString("lang"));
                run.Do("click 開始", "key P");
                run.Wait(0.3f);
                Assert.Contains(".phone-app-label \"房間燈\"", run.Do("dump"));

                // In English a panel and an app show no Simplified Chinese; only her own words stay hers.
                Loc.SetLanguage("en");
                run.Wait(0.1f);
                run.Do("click Station");
                run.Wait(0.3f);
                string shown = run.Do("dump");
                run.Do("key P", "click Music");
                run.Wait(0.3f);
                shown += run.Do("dump");
                Assert.Contains(".panel-title .medium \"Station\"", shown);
                Assert.Contains(".pm-root", shown);
                // Matches line by line: a line is skipped if it holds a bubble, notification or
                // chat-text class, and any other line with quoted text containing a CJK ideograph
                // fails the test.
                Assert.DoesNotMatch(@"(?m)^(?!.*\.(bubble-text|phone-notif-text|msg-text) ).*""[^""]*\p{IsCJKUnifiedIdeographs}", shown);
            }
        }

        [Fact]
        public void CameraKeysAndArrowsChangeTheShot()
        {
            using var run = Boot();
            // The run has no camera, so one tagged MainCamera is made for the director.
            new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            var director = GameObject.Find("[Presentation]").GetComponent<CameraDirector>();
            run.Do("click 开始");
            Assert.True(director.Auto);
            // Shift+C fixes the shot. Plain C then cuts to another shot, and the arrow goes back.
            run.Do("key shift+C");
            Assert.False(director.Auto);
            run.Wait(1f);                                  // a cut the auto mode began lands
            string shot = director.Current.id;
            run.Do("key C");
            run.Wait(1f);
            Assert.NotEqual(shot, director.Current.id);
            Assert.Contains(".toast-text \"镜头：" + director.Current.label + "\"", run.Do("dump"));   // the shot cut to, even behind a fade
            run.Do("click .cam-arrow");                    // back
            run.Wait(1f);
            Assert.Equal(shot, director.Current.id);
        }

        [Fact]
        public void BusyQuietsToastsMiniHidesTheHudAndLowModeApplies()
        {
            using var run = Boot();
            run.Do("click 开始", "key B");
            Assert.True(Modes.BusyManual);
            // Toasts are held back while busy.
            Hud.Toast("普通提示");
            Assert.NotEqual("普通提示", Hud.ToastText);
            // M enters the mini window, which offers its own exit button; B then leaves busy mode.
            run.Do("key M");
            run.Wait(0.1f);
            Assert.True(Modes.Mini);
            Assert.Contains("[button] 退出小窗", run.Do("dump"));
            run.Do("click 退出小窗", "key B");
            Assert.False(Modes.Mini);

            // Low mode turns depth of field off and caps the frame rate at 30.
            Modes.SetLow(true);
            run.Wait(0.1f);
            var settings = GameObject.Find("[Presentation]").GetComponent<GameSettings>();
            Assert.False(settings.Dof.active);
            Assert.Equal(30, Application.targetFrameRate);
        }

        [Fact]
        public void VoiceAndDeskTerminalFollowHerLinesAndTheFocus()
        {
            using var run = new GameRun();
            var monitor = new GameObject("Desk_Monitor_L");
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            // The test builds a Desk_Monitor_L object with three URP Lit materials before the run
            // advances. The terminal status then reads online, and focusing once a focus round
            // starts.
            monitor.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(shader), new Material(shader), new Material(shader) };
            Loc.SetLanguage("zh-CN");
            run.Wait(0.5f);
            Assert.Contains(".term-status .term-medium \"地面 · 在线\"", run.Do("dump"));
            Get<IPomodoro>().StartFocus();
            run.Wait(0.5f);
            Assert.Contains(".term-status .term-medium \"地面 · 专注中\"", run.Do("dump"));

            // Say returns 1 here. Speaking is on 0.1 s later and off again after another 1.5 s.
            Assert.Equal(1, VoicePlayer.Say("好，一起专注吧！"));
            run.Wait(0.1f);
            Assert.True(VoiceActivity.Speaking);
            run.Wait(1.5f);
            Assert.False(VoiceActivity.Speaking);
        }

        // ------------------------------------------------------------ rules

        [Fact]
        public void PomodoroPhaseEdgesAndEveryFourthRoundEarnsTheLongBreak()
        {
            using var run = new GameRun();
            var pomo = GameObject.Find("[Presentation]").GetComponent<Pomodoro>();
            pomo.focusMinutes = 0.05f;        // 3 s
            // 0.02 min is 1.2 s, so each break ends inside a 1.3 s wait.
            pomo.shortBreakMinutes = pomo.longBreakMinutes = 0.02f;
            // Two rounds earn the long break.
            pomo.roundsPerLongBreak = 2;
            var edges = new List<PomodoroChanged>();
            Action<PomodoroChanged> on = edges.Add;
            Events.Subscribe(on);

            pomo.StartFocus();
            run.Wait(3.1f);                    // bell: into the short break, one round done
            run.Wait(1.3f);                    // break over: focus again
            pomo.Skip();                       // skipped focus: a break, no round
            pomo.Skip();                       // skipped break: focus
            run.Wait(3.1f);                    // second round: the long break
            pomo.Stop();

            // Each tuple holds the previous phase, the new phase, whether the phase ended by time,
            // and the rounds completed. Only a focus that ends by time counts a round, so the
            // skips leave the count at 1.
            var want = new[]
            {
                (PomodoroPhase.Idle, PomodoroPhase.Focus, false, 0),
                (PomodoroPhase.Focus, PomodoroPhase.ShortBreak, true, 1),
                (PomodoroPhase.ShortBreak, PomodoroPhase.Focus, true, 1),
                (PomodoroPhase.Focus, PomodoroPhase.ShortBreak, false, 1),
                (PomodoroPhase.ShortBreak, PomodoroPhase.Focus, false, 1),
                (PomodoroPhase.Focus, PomodoroPhase.LongBreak, true, 2),
                (PomodoroPhase.LongBreak, PomodoroPhase.Idle, false, 2),
            };
            Assert.Equal(want, edges.ConvertAll(e => (e.previous, e.phase, e.finishedNaturally, e.completed)));
            // The first timed edge reports the 3 s focused, and the stop from the long break
            // reports none.
            Assert.Equal(3f, edges[1].focusedSeconds, 1);
            Assert.Equal(0f, edges[6].focusedSeconds);
            // Both timed rounds are logged on today's date, taken from the calendar when there is
            // one.
            Assert.Equal(2, Get<IFocusLog>().RoundsOn(Get<ICalendar>()?.Today ?? DateTime.Now.Date));
        }

        [Fact]
        public void FocusLogKeepsStreaksAcrossDaysInTheSave()
        {
            string data;
            using (var run = new GameRun())
            {
                data = run.Data;
                var log = (FocusLog)Get<IFocusLog>();
                var today = Get<ICalendar>()?.Today ?? DateTime.Now.Date;
                // Logs day -1 (25 min, 1 round), day -2 (50 min, 2 rounds) and day -4 (25 min, 1
                // round). The gap at day -3 ends the streak at 2.
                log.Add(today.AddDays(-1), 25f, 1);
                log.Add(today.AddDays(-2), 50f, 2);
                log.Add(today.AddDays(-4), 25f, 1);
                Assert.Equal(2, log.Streak);   // nothing yet today: yesterday's run still counts
                // A focus that ends by time with 600 s adds 10 minutes and a round to today. The
                // focus-to-idle stop carries no seconds and adds nothing.
                Events.Publish(new PomodoroChanged { previous = PomodoroPhase.Focus, phase = PomodoroPhase.ShortBreak, focusedSeconds = 600f, finishedNaturally = true });
                Events.Publish(new PomodoroChanged { previous = PomodoroPhase.Focus, phase = PomodoroPhase.Idle });
                Assert.Equal(10f, log.MinutesOn(today), 3);
                // Today joins yesterday's run for a streak of 3, with four active days in all.
                Assert.Equal(3, log.Streak);
                Assert.Equal(4, log.ActiveDays);
                // Both ends are inclusive: 50 + 25 = 75.
                Assert.Equal(75f, log.MinutesBetween(today.AddDays(-2), today.AddDays(-1)));
            }
            using (new GameRun(data))
            {
                // After the restart the totals come from the save: 25 + 50 + 25 + 10 = 110 minutes
                // and 1 + 2 + 1 + 1 = 5 rounds.
                Assert.Equal(110f, Get<IFocusLog>().TotalMinutes, 3);
                Assert.Equal(5, Get<IFocusLog>().TotalRounds);
            }
        }

        [Theory]
        [InlineData("en", "镜头：固定在「全景」", "Camera: fixed on wide")]
        [InlineData("ja", "今天完成 2 个", "今日 2 個完了")]
        [InlineData("zh-TW", "已登录：小米", "已登入：小米")]
        public void LocTablesFillTheirHoles(string lang, string source, string shown)
        {
            using var run = new GameRun();
            Loc.SetLanguage(lang);
            // Loc.T finds the source line despite its variable part and carries that part into the
            // translation.
            Assert.Equal(shown, Loc.T(source));
        }

        [Fact]
        public void PanelsOpenOneAtATimeAndGiveWayToThePhone()
        {
            using var run = Boot();
            run.Do("click 开始", "click .pomo-text");
            run.Wait(0.05f);
            // The pomodoro panel is open. The phone replaces it, a tile's panel then replaces the
            // phone, and Escape closes that panel.
            Assert.Contains(".panel-pomo", run.Do("dump"));
            run.Do("key P");
            run.Wait(0.3f);
            var tree = run.Do("dump");
            Assert.DoesNotContain(".panel-pomo", tree);
            Assert.Contains(".phone-holder", tree);
            run.Do("click 日程");
            run.Wait(0.05f);
            tree = run.Do("dump");
            Assert.Contains(".panel-schedule", tree);
            Assert.DoesNotContain(".phone-holder", tree);
            run.Do("key Escape");
            run.Wait(0.05f);
            Assert.DoesNotContain(".panel-schedule", run.Do("dump"));
        }

        [Fact]
        public void KeysWaitWhileATextFieldHasFocus()
        {
            using var run = Boot();
            run.Do("click 开始", "click .pomo-text");
            run.Wait(0.05f);
            // With the task field focused, B, H and Escape do not act: busy stays off, the HUD
            // stays shown and the panel stays open.
            run.Do("type .task-field b", "key B", "key H", "key Escape");
            Assert.True(GameInput.TextInputActive);
            Assert.False(Modes.BusyManual);
            Assert.False(Hud.Clean);
            Assert.Contains(".panel-pomo", run.Do("dump"));
            // Once the panel is closed the field loses focus, and B works again.
            run.Do("click .panel-close", "key B");
            Assert.False(GameInput.TextInputActive);
            Assert.True(Modes.BusyManual);
        }
    }
}
