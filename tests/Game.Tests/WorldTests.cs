/*
 * Exercises the installed world through GameRun sessions. Each test opens a run, reaches world
 * services through the Services lookup, drives them directly or with console-style commands via
 * run.Do, and advances time with run.Wait before asserting. The first group checks whole jobs:
 * startup, clock settings across restarts through the run's Data, calendar events, the lamp,
 * destinations, placed scene objects and meteors. The second group checks the rules beneath them:
 * seasons, lunar dates, shower peaks, clock wrap, routing and seasonal item windows. Event tests
 * subscribe on the static Events bus and unsubscribe with the same delegates before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Game.Contracts;
using Game.Core;
using Game.World;
using Game.World.Nav;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The world part (Game.World): the jobs through the installed world, then the rules they rest on.</summary>
    public sealed class WorldTests
    {
        /// <summary>
        /// Shorthand for the Services lookup; tests call it only while a GameRun is open, so the
        /// answer comes from that run's world.
        /// </summary>
        static T Get<T>() where T : class => Services.Get<T>();

        // ------------------------------------------------------------ jobs

        [Fact]
        public void StartBuildsWorldAndLogsNav()
        {
            // Console output is captured because the nav summary is only observable as console
            // text; the original writer is kept so it can be restored.
            var log = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(log);
            try
            {
                using var run = new GameRun();
                var world = GameObject.Find("[World]");
                Assert.NotNull(world.GetComponent<DayClock>());
                Assert.NotNull(world.GetComponent<Calendar>());
                Assert.NotNull(world.GetComponent<DayLighting>());
                Assert.IsType<RoomNav>(Get<INavigation>());
            }
            finally { Console.SetOut(stdout); }
            // Checked after the run is disposed and the console restored, so the assertion sees
            // everything written during startup and teardown; the finally block restores the
            // writer even if an assertion inside fails.
            Assert.Contains("[World] nav：", log.ToString());
        }

        [Fact]
        public void ClockFollowsLocalTimeAndScaleHoldsAfterRestart()
        {
            // data carries the saved state of the first run into the later ones: scale and sync
            // mode must survive a restart, and turning sync back on must be saved as well.
            string data;
            using (var run = new GameRun())
            {
                data = run.Data;
                var clock = Get<IDayClock>();
                Assert.True(clock.SyncedToRealTime);
                // Hours times 15 puts the hour on a 360-degree circle, so DeltaAngle compares
                // across midnight: 23.99 h and 0.01 h are only 0.3 degrees apart. The ±1 degree
                // band allows about four minutes of drift.
                Assert.InRange(Mathf.DeltaAngle(clock.Hour * 15f, (float)DateTime.Now.TimeOfDay.TotalHours * 15f), -1f, 1f);
                // A fresh installer with real-time sync off is installed over the running world;
                // the clock fetched before still reports the new hour afterwards.
                var unsynced = ScriptableObject.CreateInstance<WorldInstaller>();
                unsynced.syncRealTime = false;
                unsynced.Install();                    // the asset's start hour, 7.5
                Assert.Equal(7.5f, clock.Hour, 3);
                // Scale 4 is set while unsynced, so the restart below can show that both settings
                // were kept.
                clock.SetScale(4f);
            }
            using (new GameRun(data))
            {
                Assert.False(Get<IDayClock>().SyncedToRealTime);
                Assert.Equal(4f, Get<IDayClock>().Scale);
                Get<IDayClock>().SyncToRealTime();
            }
            // A third run from the same data shows that the SyncToRealTime call was saved too.
            using (new GameRun(data)) Assert.True(Get<IDayClock>().SyncedToRealTime);
        }

        [Fact]
        public void CalendarNamesTheDateAndPublishesMoves()
        {
            using var run = new GameRun();
            var cal = Get<ICalendar>();
            cal.SetHemisphere(Hemisphere.North);
            var dates = new List<DateChanged>();
            var seasons = new List<SeasonChanged>();
            // The handlers are kept in variables so Unsubscribe receives the same delegates that
            // were subscribed.
            Action<DateChanged> onDate = dates.Add;
            Action<SeasonChanged> onSeason = seasons.Add;
            Events.Subscribe(onDate);
            Events.Subscribe(onSeason);

            // The hemisphere is fixed first because the season of a date depends on it, as
            // SeasonByHemisphere shows.
            cal.OverrideToday(new DateTime(2025, 8, 12));
            Assert.Equal(Season.Summer, cal.Season);
            Assert.Equal("英仙座流星雨", cal.MeteorShower(out bool peak));
            Assert.True(peak);
            cal.OverrideToday(new DateTime(2025, 12, 24));
            Assert.Equal("christmaseve", cal.Holiday);
            Assert.Equal("平安夜", cal.HolidayName(cal.Holiday));
            cal.OverrideToday(new DateTime(2025, 12, 25));

            // [^1] takes the latest event, which is the move to the next day. The step between the
            // two December days stays in winter, so the latest season event is still the one
            // raised on leaving the summer date.
            Assert.Equal(new DateTime(2025, 12, 25), dates[^1].date);
            Assert.Equal(new DateTime(2025, 12, 24), dates[^1].previous);
            Assert.Equal(Season.Winter, seasons[^1].season);
            Assert.Equal(Season.Summer, seasons[^1].previous);
            Events.Unsubscribe(onDate);
            Events.Unsubscribe(onSeason);
        }

        [Fact]
        public void LampFollowsNightAndKeyLUntilDayNightFlips()
        {
            using var run = new GameRun();
            var clock = Get<IDayClock>();
            var lights = Get<IRoomLights>();
            // Each jump is followed by half a second of game time so the lights can react before
            // they are checked.
            clock.JumpTo(23f);
            run.Wait(0.5f);
            Assert.True(lights.IsDark);
            Assert.True(lights.LampOn);
            run.Do("key L");
            run.Wait(0.5f);
            Assert.False(lights.LampOn);
            // Daytime is what clears the manual toggle, so on the next night the lamp follows
            // darkness again.
            clock.JumpTo(12f);
            run.Wait(0.5f);
            Assert.False(lights.IsDark);
            clock.JumpTo(23f);
            run.Wait(0.5f);
            Assert.True(lights.LampOn);     // the toggle lapsed when it turned day
        }

        [Fact]
        public void DestinationsGoWarpsToVisitedStopAndPlanNeedsCredits()
        {
            using var run = new GameRun();
            run.Do("add Route Game.World.Destinations");
            var dest = (Destinations)Get<IDestinations>();
            Assert.Equal("earth", dest.Id(dest.Current));
            // Plan is refused before anything is marked visited, so Go still has no visited stop
            // to warp to.
            Assert.False(dest.Plan(1));              // no ISupplyCredits in this build: refused, nothing visited
            Assert.False(dest.Visited(1));
            Assert.False(dest.Go(1));                // not visited yet

            var seen = new List<DestinationChanged>();
            Action<DestinationChanged> on = seen.Add;
            Events.Subscribe(on);
            // DevVisitAll marks every stop visited, which is the precondition Go(1) needs.
            dest.DevVisitAll();
            Assert.True(dest.Go(1));
            // The wait covers the depart and settle phases plus half a second of margin; after it
            // the warp must be over and exactly one change must have been published.
            run.Wait(dest.departSeconds + dest.settleSeconds + 0.5f);
            Events.Unsubscribe(on);
            Assert.Equal("moon", dest.Id(dest.Current));
            Assert.False(dest.Warping);
            Assert.Equal("moon", Assert.Single(seen).id);
        }

        [Fact]
        public void SceneObjectsRunWhenPlaced()
        {
            using var run = new GameRun();
            var clock = Get<IDayClock>();
            // Time is frozen at 13.75 h (13:45) with scale 0, so the desk clock face and the sun
            // direction stay fixed while the scene runs.
            clock.JumpTo(13.75f);
            clock.SetScale(0f);
            var root = new GameObject("SeasonDecor").transform;
            // The tree's window wraps the year end and the fan is summer only; on the winter date
            // set below, the tree must show and the fan must stay hidden.
            var tree = Item(root, "Tree", i => { i.from = "12-20"; i.to = "01-05"; });
            var fan = Item(root, "Fan", i => i.seasons = SeasonalItem.Seasons.Summer);
            var deskClock = new GameObject("DeskClock");
            deskClock.AddComponent<MeshRenderer>();
            var desk = deskClock.AddComponent<DeskClock>();
            run.Do("add Orbit Game.World.OrbitView", "add Door Game.World.Room.Fixture");
            var door = GameObject.Find("Door").GetComponent<Game.World.Room.Fixture>();
            door.Setup("Door", Game.World.Room.Fixture.Kind.Hinge, Vector3.right, new Vector2(0f, 90f), 0f, null);
            Get<ICalendar>().SetHemisphere(Hemisphere.North);
            Get<ICalendar>().OverrideToday(new DateTime(2025, 12, 24));      // DateChanged: the decor looks again
            run.Wait(0.1f);                                                   // Start puts the door at rest
            // The move is issued through the Fixtures lookup by name only after the short wait,
            // and the following second lets the door reach 90 degrees.
            Fixtures.Find("Door").MoveTo(90f, 180f);
            run.Wait(1f);

            Assert.True(tree.gameObject.activeSelf);
            Assert.False(fan.gameObject.activeSelf);
            // The rendered face is held in a private texture field, which is read by reflection so
            // single pixels can be sampled.
            var tex = (Texture2D)typeof(DeskClock).GetField("tex", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(desk);
            Assert.Equal((Color32)desk.on, (Color32)tex.GetPixel(43, 54));   // "1" of 13:45: right upper bar lit
            Assert.Equal((Color32)desk.ghost, (Color32)tex.GetPixel(30, 71)); // its top bar dark
            Assert.Equal(90f, door.transform.localEulerAngles.y, 2);
            Assert.True(Shader.GetGlobalVector("_RoomWind").x > 0f);
            Assert.Equal(1f, Shader.GetGlobalVector("_GameSunDir").w, 2);     // the sun is up at 13:45
        }

        [Fact]
        public void MeteorsFallOnShowerNightAtEarth()
        {
            using var run = new GameRun();
            Get<ICalendar>().OverrideToday(new DateTime(2025, 8, 12));
            Get<IDayClock>().JumpTo(23f);
            Get<IDayClock>().SetScale(0f);
            run.Wait(0.1f);
            // Collected once, including inactive children, so the loop below only has to poll
            // whether each renderer is enabled.
            var lines = GameObject.Find("[World]").GetComponentsInChildren<LineRenderer>(true);
            bool seen = false;
            // Up to 700 steps of 0.1 s give 70 s, longer than the ~62 s gap noted below; the loop
            // stops at the first enabled line.
            for (int i = 0; i < 700 && !seen; i++)
            {
                run.Wait(0.1f);
                seen = Array.Exists(lines, l => l.enabled);
            }
            Assert.True(seen);       // at the peak one falls at least every ~62 s
        }

        static SeasonalItem Item(Transform root, string name, Action<SeasonalItem> set)
        {
            // Settings are applied through set before parenting under root, so the item already
            // carries its window when it joins the decor group.
            var item = new GameObject(name).AddComponent<SeasonalItem>();
            set(item);
            item.transform.SetParent(root, false);
            return item;
        }

        // ------------------------------------------------------------ rules

        [Theory]
        [InlineData(2025, 4, 10, Hemisphere.North, Season.Spring)]
        [InlineData(2025, 4, 10, Hemisphere.South, Season.Autumn)]
        public void SeasonByHemisphere(int y, int m, int d, Hemisphere h, Season want)
        {
            using var run = new GameRun();
            var cal = Get<ICalendar>();
            cal.SetHemisphere(h);
            cal.OverrideToday(new DateTime(y, m, d));
            Assert.Equal(want, cal.Season);
            cal.LockSeason(Season.Spring);
            Assert.Equal(Season.Spring, cal.Season);
            Assert.Equal(want, cal.RealSeason);
        }

        /// <summary>
        /// For each year, the day before the spring festival is its eve and the fourteenth day
        /// after is the lantern holiday; both are checked against the festival dates given.
        /// </summary>
        [Theory]
        [InlineData(2025, "2025-01-29", "2025-10-06")]
        [InlineData(2026, "2026-02-17", "2026-09-25")]
        public void LunarDatesOfKnownYears(int year, string spring, string midAutumn)
        {
            using var run = new GameRun();
            var cal = Get<ICalendar>();
            Assert.Equal(DateTime.Parse(spring), cal.SpringFestival(year));
            Assert.Equal(DateTime.Parse(midAutumn), cal.MidAutumn(year));
            cal.OverrideToday(DateTime.Parse(spring).AddDays(-1));
            Assert.Equal("springeve", cal.Holiday);
            cal.OverrideToday(DateTime.Parse(spring).AddDays(14));
            Assert.Equal("lantern", cal.Holiday);
        }

        /// <summary>
        /// The second case is a day outside any shower: no name is returned and there is no peak.
        /// </summary>
        [Theory]
        [InlineData(4, 21, "天琴座流星雨", false)]
        [InlineData(8, 15, "", false)]
        public void MeteorShowerPeaks(int m, int d, string name, bool peak)
        {
            using var run = new GameRun();
            var cal = Get<ICalendar>();
            cal.OverrideToday(new DateTime(2025, m, d));
            Assert.Equal(name, cal.MeteorShower(out bool p));
            Assert.Equal(peak, p);
        }

        [Fact]
        public void ClockScaleRunsAndJumpWrapsIntoNextDay()
        {
            using var run = new GameRun();
            var clock = Get<IDayClock>();
            // From 23.5 h at 3600x, one real second adds one game hour: the hour wraps to about
            // 0.5 and Day advances by one.
            clock.JumpTo(23.5f);
            clock.SetScale(3600f);             // one game hour a second
            int day = clock.Day;
            run.Wait(1f);
            Assert.InRange(clock.Hour, 0.45f, 0.55f);
            Assert.Equal(day + 1, clock.Day);
            // Jumping to exactly 24 wraps to hour 0 rather than staying at 24.
            clock.JumpTo(24f);
            Assert.Equal(0f, clock.Hour, 3);
        }

        [Fact]
        public void RouteAnswersOnSmallArea()
        {
            using var run = new GameRun();
            // A 4 m × 4 m floor at x = 10 (clear of the props the characters lay out); a wall across
            // x = 10 from z = -2 to 1 leaves a gap at the far end, and a box walls off the corner at
            // x 11.2..12, z -2..-1.2.
            Box("Floor", new Vector3(10f, -0.01f, 0f), new Vector3(4f, 0.02f, 4f));
            Box("Wall", new Vector3(10f, 1f, -0.5f), new Vector3(0.1f, 2f, 3f));
            // Shelf spans x 11.2..12, z -1.2..-1.1, and Side spans x 11.1..11.2, z -2..-1.2;
            // together with the floor edges at x 12 and z -2 they close off the corner, so Build
            // reports two pieces.
            Box("Shelf", new Vector3(11.6f, 0.5f, -1.15f), new Vector3(0.8f, 1f, 0.1f));
            Box("Side", new Vector3(11.15f, 0.5f, -1.6f), new Vector3(0.1f, 1f, 0.8f));
            var nav = (RoomNav)Get<INavigation>();
            // Build runs after the boxes exist and returns a summary whose piece count is checked
            // here.
            Assert.Contains("2 块", nav.Build());

            var path = new List<Vector3>();
            var from = new Vector3(9f, 0f, -1f);
            var to = new Vector3(11f, 0f, -0.5f);
            // The straight line from x 9 to x 11 crosses the wall, which spans z -2..1, so the
            // route must pass its open end between z 1 and 2.
            Assert.True(nav.Route(from, to, path));
            Assert.Equal(from, path[0]);
            Assert.Equal(to, path[^1]);
            Assert.Contains(path, p => p.z > 1f);      // round the end of the wall
            Assert.True(nav.Route(from, from + Vector3.right * 0.3f, path));
            Assert.Equal(2, path.Count);               // in plain sight: straight
            // (15, 0, 0) is past the floor edge at x 12, (10, 0, -1) is inside the wall's 0.1 m
            // thickness, and (11.7, 0, -1.7) is in the closed corner; a failed route leaves path
            // empty.
            Assert.False(nav.Route(from, new Vector3(15f, 0f, 0f), path));       // off the floor
            Assert.False(nav.Route(from, new Vector3(10f, 0f, -1f), path));       // inside the wall
            Assert.False(nav.Route(from, new Vector3(11.7f, 0f, -1.7f), path));   // a separate piece
            Assert.Empty(path);
        }

        static void Box(string name, Vector3 centre, Vector3 size)
        {
            // CreatePrimitive gives a unit cube with a collider, so localScale equals the box's
            // full size and centre is its midpoint.
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.position = centre;
            go.transform.localScale = size;
        }

        /// <summary>
        /// The window crosses the year end: the last day of the year and the end day itself are
        /// inside, and the day after the end is outside.
        /// </summary>
        [Theory]
        [InlineData("12-20", "01-05", 12, 31, true)]
        [InlineData("12-20", "01-05", 1, 5, true)]
        [InlineData("12-20", "01-05", 1, 6, false)]
        public void SeasonalItemWindowWrapsTheYear(string from, string to, int m, int d, bool show)
        {
            using var run = new GameRun();
            var item = new GameObject("Item").AddComponent<SeasonalItem>();
            item.from = from; item.to = to;
            Assert.Equal(show, item.ShouldShow(Get<ICalendar>(), new DateTime(2025, m, d), Season.Summer));
        }

        [Fact]
        public void SpringItemShowsAroundTheLunarNewYear()
        {
            // A spring holiday item shows from seven days before the lunar new year through the
            // lantern day fourteen days after it, and hides the day after; the last case uses the
            // following year's festival.
            using var run = new GameRun();
            var item = new GameObject("Lantern").AddComponent<SeasonalItem>();
            item.holiday = "spring";
            var cal = Get<ICalendar>();
            Assert.True(item.ShouldShow(cal, new DateTime(2025, 1, 22), Season.Winter));     // 7 days before
            Assert.True(item.ShouldShow(cal, new DateTime(2025, 2, 12), Season.Winter));     // lantern festival
            Assert.False(item.ShouldShow(cal, new DateTime(2025, 2, 13), Season.Winter));
            Assert.True(item.ShouldShow(cal, new DateTime(2026, 2, 10), Season.Winter));     // 7 days before 2026's
        }
    }
}
