/*
 * Runs a focus and break timer on unscaled real time, and persists the task text and today's count
 * of completed rounds through SaveGame. Update counts down the current phase and hands a finished
 * phase to EndFocus or Enter. The public start, skip and stop calls go through those same two
 * methods, so every phase change clears the pause, resets length and remaining, and publishes
 * PomodoroChanged. The date is checked before the completed count is read or increased, so the
 * count starts again at zero on a new day.
 */
using System;
using Game.Contracts;
using Game.Core;
using UnityEngine;

namespace Game.Presentation
{
    /// <summary>
    /// 番茄钟：专注 / 短休息 / 长休息，按真实时间走（时间倍速不影响）。
    /// Every phase edge publishes PomodoroChanged. Completed counts the focus rounds that ran to
    /// the bell today (focus.completed, with its day in focus.day); after every
    /// RoundsPerLongBreak-th one comes the long break. A break that ends starts the next focus.
    /// </summary>
    public sealed class Pomodoro : MonoBehaviour, IPomodoro
    {
        [Tooltip("专注几分钟")] public float focusMinutes = 25f;
        [Tooltip("短休息几分钟")] public float shortBreakMinutes = 5f;
        [Tooltip("长休息几分钟")] public float longBreakMinutes = 15f;
        [Tooltip("几个番茄之后长休息")] public int roundsPerLongBreak = 4;

        PomodoroPhase phase = PomodoroPhase.Idle;
        bool paused;
        float remaining, length;
        int completed;
        string task = "", day = "";

        public PomodoroPhase Phase => phase;
        public bool Paused => paused;
        public float Remaining => remaining;
        public float Length => length;
        public int Completed { get { NewDay(); return completed; } }
        public float FocusMinutes => focusMinutes;
        public float ShortBreakMinutes => shortBreakMinutes;
        public float LongBreakMinutes => longBreakMinutes;
        /// <summary>
        /// Clamped to at least 1, so the modulo in EndFocus never divides by zero.
        /// </summary>
        public int RoundsPerLongBreak => Mathf.Max(1, roundsPerLongBreak);

        public string Task
        {
            get => task;
            // A null value becomes an empty string, and every set is written straight to the save.
            set { task = value ?? ""; SaveGame.SetString("focus.task", task); }
        }

        void Awake()
        {
            task = SaveGame.GetString("focus.task", "");
            day = SaveGame.GetString("focus.day", "");
            completed = SaveGame.GetInt("focus.completed", 0);
            // This runs after loading, so a count saved on an earlier day is reset to zero and
            // today's date is stored.
            NewDay();
        }

        void OnEnable() => Services.Register<IPomodoro>(this);
        void OnDisable() => Services.Unregister<IPomodoro>(this);

        /// <summary>
        /// Uses the ICalendar date when one is registered, so overriding the game date also rolls
        /// the count over; otherwise it uses the local date.
        /// </summary>
        static string Today => (Services.Get<ICalendar>()?.Today ?? DateTime.Now.Date).ToString("yyyy-MM-dd");

        // The count is today's: a new day starts again from zero.
        void NewDay()
        {
            if (day == Today) return;
            day = Today;
            completed = 0;
            SaveGame.SetString("focus.day", day);
            SaveGame.SetInt("focus.completed", 0);
        }

        void Update()
        {
            if (phase == PomodoroPhase.Idle || paused) return;
            // Unscaled time keeps the countdown at real speed whatever the time scale is, and
            // remaining can drop below zero by up to one frame.
            remaining -= Time.unscaledDeltaTime;
            if (remaining > 0f) return;
            // Only a focus that runs out counts as completed; a break that runs out enters focus
            // with natural set to true.
            if (phase == PomodoroPhase.Focus) EndFocus(true);
            else Enter(PomodoroPhase.Focus, true, 0f);
        }

        public void StartFocus() => Enter(PomodoroPhase.Focus, false, 0f);
        public void StartBreak(bool longBreak) => Enter(longBreak ? PomodoroPhase.LongBreak : PomodoroPhase.ShortBreak, false, 0f);
        /// <summary>
        /// Idle has no countdown to hold, so pausing while idle is ignored; Resume clears the flag
        /// in any phase.
        /// </summary>
        public void Pause() { if (phase != PomodoroPhase.Idle) paused = true; }
        public void Resume() => paused = false;
        public void Stop() => Enter(PomodoroPhase.Idle, false, 0f);

        /// <summary>跳过：专注提前结束进休息（这一轮不算完成）；休息跳过直接开始下一轮专注。</summary>
        public void Skip()
        {
            if (phase == PomodoroPhase.Focus) EndFocus(false);
            else if (phase != PomodoroPhase.Idle) Enter(PomodoroPhase.Focus, false, 0f);
        }

        void EndFocus(bool natural)
        {
            // Remaining is clamped at zero so the last frame's overshoot is not counted: a 1500 s
            // focus that ends at -0.02 reports 1500 focused seconds.
            float focused = length - Mathf.Max(0f, remaining);
            var next = PomodoroPhase.ShortBreak;
            if (natural)
            {
                NewDay();
                completed++;
                SaveGame.SetInt("focus.completed", completed);
                // With 4 rounds per long break, completions 4, 8 and 12 lead to a long break and
                // all others to a short one; a skipped focus always gets a short break and is not
                // counted.
                if (completed % RoundsPerLongBreak == 0) next = PomodoroPhase.LongBreak;
            }
            Enter(next, natural, focused);
        }

        void Enter(PomodoroPhase next, bool natural, float focused)
        {
            var previous = phase;
            phase = next;
            paused = false;
            // Minutes become seconds, so 25 focus minutes give 1500; Idle gets 0.
            length = next == PomodoroPhase.Focus ? focusMinutes * 60f
                   : next == PomodoroPhase.ShortBreak ? shortBreakMinutes * 60f
                   : next == PomodoroPhase.LongBreak ? longBreakMinutes * 60f : 0f;
            remaining = length;
            // Stopping while already idle publishes nothing; every other entry publishes, even a
            // restart into the same phase.
            if (previous == next && next == PomodoroPhase.Idle) return;
            Events.Publish(new PomodoroChanged
            {
                phase = next, previous = previous, completed = Completed,
                finishedNaturally = natural, focusedSeconds = focused,
            });
        }
    }
}
