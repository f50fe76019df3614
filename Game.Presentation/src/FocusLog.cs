/*
 * Keeps per-day records loaded from SaveGame in Awake. While enabled it is registered as IFocusLog
 * and turns each PomodoroChanged that ends a focus into an Add for the current day. Add finds or
 * creates that day's record by its date string, adds to it, then saves and flushes. Queries look
 * days up by the same string, and the totals and Streak are recomputed on every read.
 */
using System;
using System.Collections.Generic;
using Game.Contracts;
using Game.Core;
using UnityEngine;

namespace Game.Presentation
{
    /// <summary>
    /// 专注记录：每天专注了几分钟、完成几个番茄；总数、专注过的天数、连续天数。存在 SaveGame「focuslog」。
    /// Minutes are credited on every Focus-to-break edge (PomodoroChanged.focusedSeconds), a
    /// round only when the focus ran to the bell. Days are ICalendar.Today's (else the device date).
    /// </summary>
    public sealed class FocusLog : MonoBehaviour, IFocusLog
    {
        const string Key = "focuslog";

        [Serializable]
        sealed class Day
        {
            public string d;     // yyyy-MM-dd
            public float m;      // minutes
            public int r;        // rounds
        }

        [Serializable]
        sealed class State
        {
            public List<Day> days = new List<Day>();
        }

        State s;

        void Awake() => s = SaveGame.Get<State>(Key);

        void OnEnable()
        {
            Services.Register<IFocusLog>(this);
            Events.Subscribe<PomodoroChanged>(OnPomodoro);
        }

        void OnDisable()
        {
            Services.Unregister<IFocusLog>(this);
            Events.Unsubscribe<PomodoroChanged>(OnPomodoro);
        }

        void OnPomodoro(PomodoroChanged e)
        {
            if (e.previous != PomodoroPhase.Focus || e.focusedSeconds <= 0f) return;
            // Minutes stay fractional: 1500 focused seconds add 25.0, and 90 add 1.5. A round
            // counts only when the focus finished naturally.
            Add(Services.Get<ICalendar>()?.Today ?? DateTime.Now.Date, e.focusedSeconds / 60f, e.finishedNaturally ? 1 : 0);
        }

        /// <summary>记一笔：那天多了几分钟、几个番茄。</summary>
        public void Add(DateTime date, float minutes, int rounds)
        {
            string key = date.ToString("yyyy-MM-dd");
            // Add creates a day only when none matches, so each date string appears at most once.
            var day = s.days.Find(x => x.d == key);
            if (day == null) s.days.Add(day = new Day { d = key });
            day.m += minutes;
            day.r += rounds;
            SaveGame.Set(Key, s);
            SaveGame.Flush();
        }

        Day On(DateTime date)
        {
            string key = date.ToString("yyyy-MM-dd");
            return s.days.Find(x => x.d == key);
        }

        public float MinutesOn(DateTime date) => On(date)?.m ?? 0f;
        public int RoundsOn(DateTime date) => On(date)?.r ?? 0;

        /// <summary>from 到 to 两天（含）之间的分钟数。</summary>
        public float MinutesBetween(DateTime from, DateTime to)
        {
            float sum = 0f;
            // Both ends count and the time of day is dropped. If from is later than to, the result
            // is 0.
            for (var d = from.Date; d <= to.Date; d = d.AddDays(1)) sum += MinutesOn(d);
            return sum;
        }

        public float TotalMinutes { get { float sum = 0f; foreach (var d in s.days) sum += d.m; return sum; } }
        public int TotalRounds { get { int sum = 0; foreach (var d in s.days) sum += d.r; return sum; } }
        /// <summary>
        /// Days with rounds but no minutes are not counted.
        /// </summary>
        public int ActiveDays => s.days.FindAll(d => d.m > 0f).Count;

        /// <summary>
        /// 连续专注的天数，数到今天。Today not focused yet keeps yesterday's run alive: the streak
        /// breaks only once a whole day passed without focus.
        /// </summary>
        public int Streak
        {
            get
            {
                var day = Services.Get<ICalendar>()?.Today ?? DateTime.Now.Date;
                // Example: today 0, yesterday 30, the day before 10, then 0. Counting starts at
                // yesterday and the streak is 2; had today 20 minutes, it would be 3.
                if (MinutesOn(day) <= 0f) day = day.AddDays(-1);
                int n = 0;
                while (MinutesOn(day) > 0f) { n++; day = day.AddDays(-1); }
                return n;
            }
        }
    }
}
