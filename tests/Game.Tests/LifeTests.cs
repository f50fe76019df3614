/*
 * Xunit tests that boot the game with a spawn point and a door and drive her daily life through
 * its services. They cover the day plan and requests, messages with replies, stickers and the
 * diary, selfies, supply orders and unboxing, focus credits and trips, and the together goal. The
 * rules beneath those jobs follow: hour-based picks, need decay, history trimming, message
 * windows, diary back-fill, spending limits, ship times, round scoring and streaks. The helpers
 * boot at a chosen hour, poll in small steps of simulated time, and record events from before the
 * action that publishes them. Some tests seed save.json through SaveDoc before booting.
 */
using System;
using System.Collections.Generic;
using Calendar = Game.World.Calendar;
using CultureInfo = System.Globalization.CultureInfo;
using System.IO;
using System.Linq;
using Game.Characters;
using Game.Characters.Life;
using Game.Characters.Supply;
using Game.Contracts;
using Game.Core;
using Game.Presentation;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>Her life (Game.Characters): the day plan, messages and diary, selfies, supply and credits, together,
    /// booted the way the Player boots, then the rules those jobs rest on.</summary>
    public sealed class LifeTests
    {
        static T Get<T>() where T : class => Services.Get<T>();
        /// <summary>
        /// First throws if no CharacterActor is registered, so this is used only after Boot's wait
        /// has let her spawn.
        /// </summary>
        static CharacterActor Her => Registry<ICharacter>.All.OfType<CharacterActor>().First();

        /// <summary>Boots with her spawn point and the door, the day clock at that hour and one game hour a real minute.</summary>
        static GameRun Boot(float hour = 15f, string data = null)
        {
            // Each content line is a Player add command giving a name, a component type and a
            // position: Center_Idle sits at the origin and Door 1.5 units behind it.
            var run = new GameRun(data, content: new[] { "add Center_Idle Game.Contracts.InteractionPoint 0 0 0", "add Door Game.Contracts.InteractionPoint 0 0 -1.5" });
            Get<IDayClock>().JumpTo(hour);
            // At scale 60 one real second is one game minute.
            Get<IDayClock>().SetScale(60f);
            // A short run so components start and register before the test queries services.
            run.Wait(0.3f);
            return run;
        }

        /// <summary>Stops what she is doing so the plan decides again (what the pose studio does).</summary>
        static void Redecide()
        {
            var dir = Her.GetComponent<LifeDirector>();
            // Turning auto off and back on drops the current activity. The next decision then acts
            // on a fresh Request or a waiting box instead of waiting for the current activity to
            // end.
            dir.SetAuto(false);
            dir.SetAuto(true);
        }

        static bool Until(GameRun run, Func<bool> done, float seconds = 30f)
        {
            // Advances simulated time in 0.1 s steps until done holds or the time runs out. The
            // final call catches a condition met on the last step; the default 30 s is about 300
            // waits.
            for (float t = 0; t < seconds; t += 0.1f) { if (done()) return true; run.Wait(0.1f); }
            return done();
        }

        static List<T> Seen<T>() where T : struct
        {
            var list = new List<T>();
            // Only events published after this call are captured, so it must come before the
            // action under test.
            Events.Subscribe<T>(list.Add);
            return list;
        }

        static int Last(IMessages m, string kind)
        {
            // Scans from the newest message back, returning the index of the latest of that kind,
            // or -1 if there is none.
            for (int i = m.Count - 1; i >= 0; i--) if (m.Get(i).kind == kind) return i;
            return -1;
        }

        static int CountOf(IMessages m, string kind) => Enumerable.Range(0, m.Count).Count(i => m.Get(i).kind == kind);

        /// <summary>
        /// Formats dates as diary day keys: 1 January 2025 becomes 20250101.
        /// </summary>
        static string D(DateTime d) => d.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

        /// <summary>A focus that rings after 63 s of game time (the pomodoro runs on unscaled time);
        /// during() must come true while it runs.</summary>
        static void FocusRound(GameRun run, Func<bool> during = null)
        {
            // 1.05 focus minutes is 63 s. The 60x game clock does not shorten it, so the 70 s wait
            // for ShortBreak leaves a margin.
            UnityEngine.Object.FindFirstObjectByType<Pomodoro>().focusMinutes = 1.05f;
            Get<IPomodoro>().StartFocus();
            // The during check is polled while the focus runs, before the break comes.
            if (during != null) Assert.True(Until(run, during, 30f));
            Assert.True(Until(run, () => Get<IPomodoro>().Phase == PomodoroPhase.ShortBreak, 70f));
        }

        // ------------------------------------------------------------ jobs

        [Fact]
        public void HerDayFollowsThePlanAndARequestSwitchesHer()
        {
            using var run = Boot(12.1f);
            var life = Get<ILifeStatus>();
            var today = new List<ScheduleItem>();
            life.GetSchedule(today);
            Assert.Contains(today, i => i.state == 1 && i.label == life.ActivityLabel);   // what she does is the plan's running item
            // At 12.1 the lunch label appears with state 2, and the plan's last item is the sleep
            // label.
            Assert.Contains(today, i => i.state == 2 && i.label == "午休");
            Assert.Equal("睡觉", today.Last().label);

            life.Request("Drink", "渴了");
            // A request is acted on only at her next decision, so one is forced here.
            Redecide();
            Assert.True(Until(run, () => life.ActivityLabel == "喝饮料", 20f));
            // Waiting for the drink to end lets it be logged as a done item.
            Assert.True(Until(run, () => life.ActivityLabel != "喝饮料"));
            life.GetSchedule(today);
            Assert.Contains(today, i => i.state == 0 && i.id == "Drink");            // done, in today's log
        }

        [Fact]
        public void MessagesTakeRepliesStickersAndKeepADiary()
        {
            using var run = Boot();
            var m = Get<IMessages>();
            var replied = Seen<MessageReplied>();
            // Posts a morning message now. It must arrive with reply options and count as unread.
            m.DebugSend("morning");
            int i = Last(m, "morning");
            Assert.NotEmpty(m.Get(i).replies);
            Assert.True(m.Unread > 0);
            Assert.True(m.Reply(i, 0));
            // Option 1 is refused because the message already has an answer. The stored answer
            // stays 0.
            Assert.False(m.Reply(i, 1));                                          // answered once
            Assert.Equal(0, m.Get(i).replied);
            // Exactly one MessageReplied is recorded, carrying the kind and option of the first
            // reply.
            Assert.Equal(("morning", 0), (replied.Single().kind, replied.Single().option));
            Assert.True(Until(run, () => Last(m, "react") > i, 10f));            // she answers

            m.DebugSend("stuck");
            // Replies to the newest stuck message with the first known sticker id.
            Assert.True(m.ReplySticker(Last(m, "stuck"), Stickers.Ids[0]));
            // Tell appends her line as the newest message, which the next assertion reads at Count
            // - 1.
            m.Tell("brief", "我在窗边看一会儿地球。");
            Assert.Equal("我在窗边看一会儿地球。", m.Get(m.Count - 1).text);
            m.MarkRead();
            Assert.Equal(0, m.Unread);

            m.DebugSend("night");                                                  // goodnight writes today's diary
            Assert.Equal(1, m.DiaryCount);
            // The diary entry's day matches the calendar's today in yyyyMMdd form.
            Assert.Equal(D(Get<ICalendar>().Today), m.GetDiary(0).day);
            Assert.False(string.IsNullOrEmpty(m.GetDiary(0).text));
        }

        [Fact]
        public void SelfieIsPosedAndTheStudioWritesThePhotoHerMessageShows()
        {
            using var run = Boot();
            var shots = Seen<PhotoShoot>();
            var m = Get<IMessages>();
            Get<ILifeStatus>().Request("SelfieStand", "自拍时间");
            Redecide();
            // Either selfie kind can be the message she sends after posing.
            Assert.True(Until(run, () => Last(m, "selfie") >= 0 || Last(m, "selfie2") >= 0));
            // Max picks whichever kind exists, because Last returns -1 for the kind that is
            // missing.
            var selfie = m.Get(Math.Max(Last(m, "selfie"), Last(m, "selfie2")));
            Assert.True(File.Exists(selfie.photo));
            // The photo file the message points to must match the path of a PhotoShoot event.
            Assert.Contains(shots, s => s.path == selfie.photo);                 // her pose, her camera
        }

        [Fact]
        public void SupplyOrderArrivesSheUnboxesItAndTheLanternLightsAtDark()
        {
            using var run = Boot();
            var sup = Get<ISupply>();
            var credits = Get<ISupplyCredits>();
            var said = Seen<CharacterSaid>();
            var changed = Seen<SupplyChanged>();
            Assert.Equal(200, credits.Balance);                                   // the welcome credit
            Assert.Equal("lantern", sup.Id(0));
            // Item 0 costs 120, leaving 200 - 120 = 80.
            Assert.True(sup.Order(0));
            Assert.Equal(80, credits.Balance);
            Assert.True(sup.InTransit(0));
            Assert.NotNull(sup.NextArrival);

            // Skips the wait for the ship. The box must then appear within 2 s as Supply_Box.
            sup.DebugArriveNow();
            Assert.True(Until(run, () => sup.BoxWaiting, 2f));
            Assert.NotNull(GameObject.Find("Supply_Box"));
            Redecide();
            // She must walk to the door, open the box and own the lantern within 40 s, and the box
            // object is then gone.
            Assert.True(Until(run, () => sup.Owned(0), 40f));                     // she went to the door and unboxed it
            Assert.Null(GameObject.Find("Supply_Box"));
            Assert.Equal(new Vector3(1.12f, 0.76f, 0.3f), GameObject.Find("Supply_lantern").transform.position);
            // Exactly these three SupplyChanged events, in this order, since recording began
            // before the order.
            Assert.Equal(new[] { "order", "arrived", "unboxed" }, changed.Select(c => c.what).ToArray());
            Assert.Contains("小提灯！晚上点起来一定很暖和。", said.Select(s => s.text));
            // Besides saying the line aloud, she also sends an unboxed message.
            Assert.True(Until(run, () => Last(Get<IMessages>(), "unboxed") >= 0, 10f));

            Get<IDayClock>().JumpTo(21.5f);                                       // dark: she lights it herself
            Assert.True(Until(run, () => said.Any(s => s.text == "天黑了，小提灯亮起来了。好暖和的颜色。"), 40f));
            // Once her line about the lantern is said, the LanternGlow light is on.
            Assert.True(GameObject.Find("LanternGlow").GetComponent<Light>().enabled);
        }

        [Fact]
        public void FocusMinutesEarnCreditsThatPayForATrip()
        {
            using var run = Boot();
            // Adds a Route object with Destinations through the Player's add command before a trip
            // is planned.
            run.Do("add Route Game.World.Destinations");
            var credits = Get<ISupplyCredits>();
            var changed = Seen<CreditsChanged>();
            FocusRound(run);
            Assert.Equal(201, credits.Balance);                                   // one credit a focus minute
            Assert.Equal(201, credits.TotalEarned);
            // 1.05 focus minutes earn 1 credit, so 200 + 1 = 201, in a single CreditsChanged.
            Assert.Equal((201, 1), (changed.Single().balance, changed.Single().delta));

            // 201 + 100 = 301, enough for destination 1 at 300, which leaves 1.
            credits.Earn(100, "测试额度");
            var dest = Get<IDestinations>();
            Assert.True(dest.Plan(1));                                            // 300
            Assert.Equal(1, credits.Balance);
            // The spend is logged with the route label as its reason and -300 as its amount.
            Assert.Equal("航线：" + dest.Label(1), credits.Recent.Last().reason);
            Assert.Equal(-300, credits.Recent.Last().amount);
            var m = Get<IMessages>();
            Assert.True(Until(run, () => CountOf(m, "arrived") > 0, 30f));           // she writes once she is there
            // Another 15 s passes to show that no second arrived message follows.
            run.Wait(15f);
            Assert.Equal(1, CountOf(m, "arrived"));                               // departure and arrival: one message
        }

        [Fact]
        public void TogetherGoalRunsToAKeepsakeWithMealsAndTheMorningAsk()
        {
            using var run = Boot();
            var m = Get<IMessages>();
            var tg = Get<ITogether>();
            var said = Seen<CharacterSaid>();
            // the goal ask comes 20 s in; "later" puts it off until tomorrow
            Assert.True(Until(run, () => Last(m, "ask.goal") >= 0, 25f));
            // Reply option 1 is the later choice, so the goal ask is no longer pending.
            Assert.True(m.Reply(Last(m, "ask.goal"), 1));
            Assert.False(tg.ShouldAskGoal);

            var monitor = new GameObject("Desk_Monitor").AddComponent<MeshRenderer>();
            // A Desk_Monitor renderer whose material is named Tech_Screen_Wall_Center gives the
            // round a screen to paint. The check reads _BaseMap from material 0's property block.
            monitor.sharedMaterials = new[] { new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Tech_Screen_Wall_Center" } };
            var cal = (Calendar)Get<ICalendar>();
            tg.SetGoal(GoalKind.Writing, "写完论文", cal.Today.AddDays(8));
            // A deadline 8 days from the calendar's today gives DaysLeft 8, and a writing goal
            // chooses Computer as the focus activity.
            Assert.Equal(8, tg.DaysLeft);
            Assert.Equal("Computer", tg.FocusActivity);
            // a round together: she writes at the computer, its screen shows her goal's kind
            var block = new MaterialPropertyBlock();
            // While the round runs, the monitor's texture must become Screen_Writing to match the
            // goal's kind.
            FocusRound(run, () => { monitor.GetPropertyBlock(block, 0); return block.GetTexture(Shader.PropertyToID("_BaseMap"))?.name == "Screen_Writing"; });
            Assert.True(tg.AwaitingReport);
            tg.Report(RoundResult.Done);
            Assert.Equal(RoundResult.Done, tg.YourLastResult);
            // Reporting Done after the round records it as your result and counts one round
            // together.
            Assert.Equal(1, tg.RoundsTogether);

            cal.OverrideToday(cal.Today.AddDays(1));                              // a day on: a week left
            // Moving the day on makes her say the days left, 8 - 1 = 7.
            Assert.Contains("还有 7 天。一起冲吧。", said.Select(s => s.text));
            Assert.True(tg.Encourage());
            Assert.False(tg.Encourage());                                         // once an hour

            var meal = Get<ICheckIn>();
            // Starts the meal ask directly instead of waiting for mealtime.
            Her.GetComponent<Game.Characters.Together.MealTogether>().DebugAsk("ask");
            Assert.True(meal.Asking);
            Assert.True(m.Reply(Last(m, "ask.meal"), 0));                         // "me too"
            Assert.False(meal.Asking);
            // Answering yes leads to her meal message within 4 s.
            Assert.True(Until(run, () => Last(m, "meal") >= 0, 4f));

            tg.FinishGoal("pass");
            Assert.False(tg.HasGoal);
            run.Wait(0.2f);
            // Finishing the goal with pass places one keepsake under [Keepsakes] after a short
            // wait.
            Assert.Equal(1, GameObject.Find("[Keepsakes]").transform.childCount);   // her medal on the shelf
        }

        // ------------------------------------------------------------ rules

        [Theory]
        [InlineData(7.6f, "伸展一下")]      // after getting up: the routine's first step
        [InlineData(12.1f, "做饭")]         // lunch
        [InlineData(23.7f, "睡觉")]         // night
        public void SheChoosesByTheBlockAndNeedsFallByTheHour(float hour, string first)
        {
            // Today's two selfies are saved, so PhotoPoser's chance of one (10:00-19:00) never becomes her first pick.
            string data = GameRun.NewFolder();
            // The photoposer entry records two selfies on DateTime.Today, the real date, in
            // yyyyMMdd form.
            Directory.CreateDirectory(Path.Combine(data, "Save"));
            File.WriteAllText(Path.Combine(data, "Save", "save.json"), JsonUtility.ToJson(new SaveDoc { data = new List<SaveEntry>
                { new SaveEntry { k = "photoposer", v = "{\"selfies\":2,\"day\":\"" + D(DateTime.Today) + "\"}" } } }));
            using var run = Boot(hour, data);
            var life = Get<ILifeStatus>();
            var dir = Her.GetComponent<LifeDirector>();
            // History lines are split on a double space. The second part must start with the
            // expected label followed by a full-width parenthesis.
            Assert.StartsWith(first + "（", dir.History[0].Split("  ")[1]);      // her first pick of the game day

            dir.SetAuto(false);
            // With auto off and the runner idle, only the passing hour moves her needs.
            Assert.True(Until(run, () => !Her.GetComponent<ActivityRunner>().Busy, 20f));
            float hunger = life.NeedValue("hunger"), energy = life.NeedValue("energy");
            // At scale 3600 one real second is one game hour. The wait that follows must drop
            // hunger by 7 and energy by 5, compared to one decimal place.
            Get<IDayClock>().SetScale(3600f);                                     // idle for one game hour
            run.Wait(1f);
            Assert.Equal(hunger - 7f, life.NeedValue("hunger"), 1);               // DayPlan: hunger 7 an hour, energy 5
            Assert.Equal(energy - 5f, life.NeedValue("energy"), 1);
        }

        [Fact]
        public void ScheduleKeepsSevenEarlierDays()
        {
            // A save holding today's log of game day 20 and seven archived days; the game opens on another day.
            string data = GameRun.NewFolder();
            // Today's log is tagged game day 20. The archive holds one calendar-date key and the
            // day keys D18 to D13.
            var days = new List<string> { "{\"day\":\"today:D20\",\"items\":[{\"from\":9,\"to\":10,\"label\":\"写作业\",\"id\":\"Study\",\"state\":0}]}" };
            foreach (var key in new[] { "20250101", "D18", "D17", "D16", "D15", "D14", "D13" })
                days.Add("{\"day\":\"" + key + "\",\"items\":[{\"from\":8,\"to\":9,\"label\":\"做饭\",\"id\":\"Cook\",\"state\":0}]}");
            var history = "{\"days\":[" + string.Join(",", days) + "]}";
            Directory.CreateDirectory(Path.Combine(data, "Save"));
            File.WriteAllText(Path.Combine(data, "Save", "save.json"),
                JsonUtility.ToJson(new SaveDoc { data = new List<SaveEntry> { new SaveEntry { k = "life.history", v = history } } }));

            // Booted without Boot, so the clock keeps its default time and the calendar opens on a
            // day other than 20.
            using var run = new GameRun(data);
            run.Wait(0.3f);
            var life = Get<ILifeStatus>();
            life.GetSchedule(new List<ScheduleItem>());                           // a new day: yesterday's log is archived
            // Archiving day 20 makes eight entries, and the oldest is dropped to keep seven.
            Assert.Equal(7, life.HistoryCount);
            var items = new List<ScheduleItem>();
            // Dn is labelled as day n + 1: D20 shows 21, and D14, now sixth, shows 15.
            Assert.Equal("第 21 天", life.GetHistory(0, items));
            Assert.Equal("Study", items.Single().id);
            // A calendar-date key is labelled as a month and day instead of a day number.
            Assert.Equal("1 月 1 日", life.GetHistory(1, items));
            Assert.Equal("第 15 天", life.GetHistory(6, items));                 // D13, the oldest, is dropped
        }

        [Serializable] sealed class SaveEntry { public string k, v; }
        /// <summary>
        /// Mirrors the save file layout for JsonUtility, which writes public fields of
        /// [Serializable] classes: a version and a list of string key/value pairs.
        /// </summary>
        [Serializable] sealed class SaveDoc { public int version = 1; public List<SaveEntry> data; }

        [Fact]
        public void DailyMessagesComeOncePerWindowAndWaitWhileBusy()
        {
            using var run = Boot(6.5f);
            // Scale 0 freezes the clock at 6.5, so only JumpTo moves it.
            Get<IDayClock>().SetScale(0f);
            var m = Get<IMessages>();
            run.Wait(13f);                                                         // first check at 12 s
            Assert.Equal(0, CountOf(m, "morning"));                               // before 7:30
            Get<IDayClock>().JumpTo(8f);
            // Jumping to 8 puts the clock past the 7:30 start, and the next check within 2.5 s
            // sends one morning message.
            run.Wait(2.5f);
            Assert.Equal(1, CountOf(m, "morning"));
            run.Wait(4f);
            Assert.Equal(1, CountOf(m, "morning"));                               // once a day

            Modes.SetBusy(true);
            // The night window opens at 22.5 while busy, so the goodnight is held back.
            Get<IDayClock>().JumpTo(22.5f);
            run.Wait(2.5f);
            Assert.Equal(0, CountOf(m, "night"));                                 // held while busy
            Assert.Equal(1, m.DiaryCount);                                        // the diary is written anyway
            Modes.SetBusy(false);
            // Clearing busy lets the held goodnight go out at the next check.
            run.Wait(3.5f);
            Assert.Equal(1, CountOf(m, "night"));
            Get<IDayClock>().JumpTo(9f);
            run.Wait(2.5f);
            Assert.Equal(1, CountOf(m, "morning"));                               // the goodnight closed the day's morning too
        }

        [Fact]
        public void DiaryBackFillsOnlyAOneDayStepAndTheSeasonGetsAMessage()
        {
            using var run = Boot();
            Get<IDayClock>().SetScale(0f);
            var m = Get<IMessages>();
            var cal = (Calendar)Get<ICalendar>();
            var day0 = cal.Today;
            // Frozen clock; the season change below is made 16 s after boot.
            run.Wait(16f);
            // Steps the season forward by one, wrapping after four, which publishes SeasonChanged.
            cal.LockSeason((Season)(((int)cal.Season + 1) % 4));                 // SeasonChanged: her message 20 s later
            // The 45 s wait covers her 20 s delay and passes one minute from the start, since 0.3
            // + 16 + 45 is 61.3 s.
            run.Wait(45f);                                                         // a back-fill waits one minute from the start
            Assert.True(Last(m, "season") >= 0);

            cal.OverrideToday(day0.AddDays(1));                                   // midnight passed without a goodnight
            // A one-day step back-fills the diary for day0 only.
            Assert.Equal(new[] { D(day0) }, Enumerable.Range(0, m.DiaryCount).Select(i => m.GetDiary(i).day));
            cal.OverrideToday(day0.AddDays(4));                                   // days away: nothing made up
            Assert.Equal(1, m.DiaryCount);
            cal.OverrideToday(day0.AddDays(5));
            // From day0 + 4, one more day is a one-day step, so day0 + 4 is back-filled next to
            // day0.
            Assert.Equal(new[] { D(day0), D(day0.AddDays(4)) }, Enumerable.Range(0, m.DiaryCount).Select(i => m.GetDiary(i).day));
        }

        [Fact]
        public void SpendsAreRefusedWhenShortAndTheWalletIsKept()
        {
            string data;
            using (var run = Boot())
            {
                data = run.Data;
                run.Do("add Route Game.World.Destinations");
                var credits = Get<ISupplyCredits>();
                var sup = Get<ISupply>();
                var changed = Seen<CreditsChanged>();
                // 201 is one more than the 200 balance, so the spend is refused and the balance is
                // unchanged.
                Assert.False(credits.TrySpend(201, "太贵了"));
                Assert.Equal(200, credits.Balance);
                Assert.Single(credits.Recent);                                    // only the welcome credit
                // Speaker at 150 leaves 200 - 150 = 50. The plush and the 300 trip are then
                // refused, and no trip is marked visited.
                Assert.True(sup.Order(2));                                        // speaker, 150
                Assert.False(sup.Order(3));                                       // plush, 100 > 50
                Assert.False(sup.InTransit(3));
                Assert.False(Get<IDestinations>().Plan(1));                       // 300
                Assert.False(Get<IDestinations>().Visited(1));
                Assert.Equal(50, credits.Balance);
                // Only the speaker purchase raised CreditsChanged; the refusals publish nothing.
                Assert.Single(changed);
            }
            // Rebooting in the same folder reads the wallet from the save.
            using (Boot(data: data))
            {
                var credits = Get<ISupplyCredits>();
                Assert.Equal(50, credits.Balance);                                // kept; the welcome credit is paid once
                Assert.Equal(200, credits.TotalEarned);
                // The ledger holds just the welcome 200 and the -150 speaker, so no second welcome
                // credit is paid.
                Assert.Equal(new[] { 200, -150 }, credits.Recent.Select(e => e.amount).ToArray());
            }
        }

        [Fact]
        public void SupplyShipsOnTheNextBoatAndSlotsTakeTheirOwnItems()
        {
            using var run = Boot();
            var sup = Get<ISupply>();
            // Tops the balance up to 300 before item 5 is ordered.
            Get<ISupplyCredits>().Earn(100, "测试额度");
            var now = DateTime.Now;
            Assert.True(sup.Order(5));                                            // sea poster, wall slot
            // The ship at 8, 14 or 20 o'clock that comes first at least an hour after the order.
            var after = now.AddHours(1);
            // Lists ship times at 8, 14 and 20 o'clock over today and the next two days and takes
            // the first one at least an hour after the order. An order at 13:30 gives 14:30 as the
            // bound and 20:00 as the ship.
            var boat = Enumerable.Range(0, 3).SelectMany(d => new[] { 8, 14, 20 }.Select(h => now.Date.AddDays(d).AddHours(h))).First(t => t >= after);
            // The 5 s tolerance covers the time between now being read and Order running.
            Assert.InRange(sup.NextArrival.Value, boat.AddSeconds(-5), boat.AddSeconds(5));
            run.Wait(2f);
            // Two seconds later the ship has not come, so no box is waiting.
            Assert.False(sup.BoxWaiting);                                         // not yet

            sup.DebugArriveNow();
            Assert.True(Until(run, () => sup.BoxWaiting, 2f));
            Redecide();
            Assert.True(Until(run, () => sup.Owned(5), 40f));
            int wall = sup.SlotOf(5);
            Assert.Equal("墙上", sup.SlotLabel(wall));
            // The unboxed poster goes into its wall slot and its object appears in the scene.
            Assert.Equal(5, sup.InUse(wall));                                     // unboxed into its slot
            Assert.NotNull(GameObject.Find("Supply_poster_sea"));
            Assert.False(sup.Use(wall, 6));                                       // the star poster isn't owned
            Assert.False(sup.Use(wall, 0));                                       // the lantern has no slot
            // -1 returns the slot to its original and removes the poster object.
            Assert.True(sup.Use(wall, -1));                                       // back to the original
            Assert.Equal(-1, sup.InUse(wall));
            Assert.Null(GameObject.Find("Supply_poster_sea"));
        }

        [Fact]
        public void RoundsScoreByLengthAndStreaksEarnMilestones()
        {
            using var run = Boot();
            var tg = Get<ITogether>();
            var pomo = Get<IPomodoro>();
            tg.SetGoal(GoalKind.Exam, "期末考试", null);
            pomo.StartFocus();
            run.Wait(1f);
            // Skipped after one second, the focus is under a minute and counts no round.
            pomo.Skip();                                                          // under a minute: no round
            Assert.Equal(0, tg.RoundsTogether);
            Assert.False(tg.AwaitingReport);

            // Stop resets the pomodoro before FocusRound starts a full one.
            pomo.Stop();
            FocusRound(run);
            Assert.Equal(1, tg.RoundsTogether);
            Assert.True(tg.AwaitingReport);
            tg.Report(RoundResult.Partial);
            Assert.NotEqual(RoundResult.Done, tg.HerLastResult);                 // a round under 15 minutes is at most Partial
            Assert.NotEqual(RoundResult.None, tg.HerLastResult);
            tg.Report(RoundResult.Done);                                          // one report a round
            // Only the first report of a round counts, so Partial stays as your result.
            Assert.Equal(RoundResult.Partial, tg.YourLastResult);

            // Two earlier days of focus make today a three-day streak: the next milestone check says so.
            var log = UnityEngine.Object.FindFirstObjectByType<FocusLog>();
            var today = Get<ICalendar>().Today;
            // Log entries for the two days before today join with today's round to make the
            // streak.
            log.Add(today.AddDays(-1), 20f, 1);
            log.Add(today.AddDays(-2), 20f, 1);
            Assert.Equal(3, Get<IFocusLog>().Streak);
            var m = Get<IMessages>();
            // The milestone message comes from a later check, so the test polls up to 60 s for one
            // whose text mentions 3.
            Assert.True(Until(run, () => Last(m, "milestone") >= 0, 60f));
            Assert.Contains("3", m.Get(Last(m, "milestone")).text);
        }
    }
}
