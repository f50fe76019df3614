/*
 * Builds a titled, glass-styled panel with a close button, and on top of it a Pomodoro panel that
 * sends user input to the IPomodoro service and redraws itself from that service's state. The
 * service is looked up fresh on every use, so each handler does nothing when none is registered.
 * The tabs, task field, primary button and end link call into the service. Refresh then reads
 * phase, remaining time and counts back to set the clock, ring, round dots and button label.
 * Opened copies the stored task into the field without raising its change callback.
 */
using System;
using System.Collections.Generic;
using Game.Core;
using Game.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    // ════════════════════════════════════════════════════════════════════
    //  Shared panel chrome
    // ════════════════════════════════════════════════════════════════════

    public abstract class Panel
    {
        public VisualElement Root;
        public Action Close;
        public abstract void Refresh();

        protected Panel(string title, string cls, Action close)
        {
            Close = close;
            Root = Ui.Box(null, "panel", "glass-panel", cls);
            var head = Ui.Box(Root, "panel-head");
            Ui.Text(head, title, "panel-title", "medium");
            // The lambda reads the Close field at click time, so assigning Close after
            // construction changes what the button does.
            var closeBtn = Ui.Button(head, () => Close?.Invoke(), "panel-close");
            Ui.Icon(closeBtn, UiIcon.Kind.Close, null, 1.6f);
        }

        public virtual void Opened() { }
    }

    // ════════════════════════════════════════════════════════════════════
    //  Pomodoro: real-time focus / short-break / long-break rounds with a
    //  free-text task field.
    // ════════════════════════════════════════════════════════════════════

    public sealed class PomodoroPanel : Panel
    {
        readonly GSegmented tabs;
        readonly RingProgress ring;
        readonly Label time, info, done, primaryLabel, foot;
        readonly UiIcon primaryIcon;
        readonly TextField task;
        readonly VisualElement dots, primary, endLink;
        readonly List<VisualElement> dotList = new List<VisualElement>();
        readonly Action mini;

        public PomodoroPanel(Action close, Action miniMode) : base("番茄钟专注", "panel-pomo", close)
        {
            mini = miniMode;
            tabs = new GSegmented(new[] { "专注", "短休息", "长休息" }, null, "pomo-tabs");
            Root.Add(tabs);
            // Changing tabs only redraws; while a phase is running, Refresh moves the tab back to
            // that phase.
            tabs.Changed += _ => Refresh();

            // ── the big ring clock ──────────────────────────────────────
            var big = Ui.Box(Root, "pomo-big");
            ring = new RingProgress { Thickness = 6f };
            ring.AddToClassList("pomo-big-ring");
            big.Add(ring);
            time = Ui.Text(big, "25:00", "pomo-big-time");

            // ── the current task ────────────────────────────────────────
            Ui.Text(Root, "当前任务", "field-caption");
            var box = Ui.Box(Root, "task-box");
            task = new TextField { maxLength = 40 };
            task.AddToClassList("task-field");
            box.Add(task);
            task.textEdition.placeholder = "写下这一轮要专注的事";
            Ui.Icon(box, UiIcon.Kind.Pencil, "task-pencil", 1.9f);
            // Every edit is written straight to the service and is dropped when no service is
            // registered.
            task.RegisterValueChangedCallback(e => { var p = Pomo; if (p != null) p.Task = e.newValue; });
            // Together with the focus-out handler, this keeps GameInput.TextInputActive true only
            // while the task field has focus.
            task.RegisterCallback<FocusInEvent>(_ => GameInput.TextInputActive = true);
            task.RegisterCallback<FocusOutEvent>(_ => GameInput.TextInputActive = false);

            var infoRow = Ui.Box(Root, "pomo-info");
            Ui.Icon(infoRow, UiIcon.Kind.Clock, "pomo-info-icon", 1.9f);
            info = Ui.Text(infoRow, "", "pomo-info-text");

            // rounds-per-long-break signal dots (sized from config in Refresh)
            dots = Ui.Box(Root, "pomo-dots");
            done = Ui.Text(Root, "", "pomo-done");

            var buttons = Ui.Box(Root, "pomo-buttons");
            primary = Ui.Button(buttons, PrimaryClick, "primary-btn");
            primaryIcon = Ui.Icon(primary, UiIcon.Kind.Play, "primary-icon", 1.9f);
            primaryLabel = Ui.Text(primary, "开始专注", "primary-label");
            // Mini mode is a desktop picture-in-picture window; the mobile sheet
            // and the single-frame web build have nothing to shrink to.
            if (!GameHudView.MobileUi && !GameHudView.IsWeb)
                Ui.TextButton(buttons, "小窗模式", () => mini?.Invoke(), UiIcon.Kind.MiniWindow, "secondary-btn");

            var footRow = Ui.Box(Root, "pomo-foot");
            foot = Ui.Text(footRow, "专注计时使用真实时间", "foot-note");
            endLink = Ui.Button(footRow, () => Pomo?.Stop(), "link-btn");
            Ui.Text(endLink, "结束本轮", "link-label");
        }

        /// <summary>
        /// Resolved on every access rather than cached, so a service registered later is still
        /// picked up.
        /// </summary>
        static IPomodoro Pomo => Services.Get<IPomodoro>();

        public override void Opened()
        {
            var p = Pomo;
            // SetValueWithoutNotify keeps the load from echoing back into the service through the
            // change callback; a null task shows as an empty field.
            if (p != null) task.SetValueWithoutNotify(p.Task ?? "");
        }

        void PrimaryClick()
        {
            var p = Pomo;
            if (p == null) return;
            // When idle, the selected tab decides what starts, with index 2 meaning a long break;
            // otherwise the button toggles pause.
            if (p.Phase == PomodoroPhase.Idle)
            {
                if (tabs.Index == 0) p.StartFocus();
                else p.StartBreak(tabs.Index == 2);
            }
            else if (p.Paused) p.Resume();
            else p.Pause();
        }

        public override void Refresh()
        {
            var p = Pomo;
            if (p == null) return;
            bool active = p.Phase != PomodoroPhase.Idle;
            // Focus maps to tab 0, ShortBreak to 1, and any other active phase to 2.
            if (active)
                tabs.Index = p.Phase == PomodoroPhase.Focus ? 0
                           : p.Phase == PomodoroPhase.ShortBreak ? 1 : 2;
            float len = tabs.Index == 0 ? p.FocusMinutes
                      : tabs.Index == 1 ? p.ShortBreakMinutes : p.LongBreakMinutes;
            // CeilToInt rounds up, so 0.2 s remaining still reads 00:01; when idle on the focus
            // tab with FocusMinutes 25 this gives 1500 s, shown as "25:00".
            int secs = Mathf.CeilToInt(active ? p.Remaining : len * 60f);
            time.text = $"{secs / 60:00}:{secs % 60:00}";
            // Max(1, Length) avoids division by zero; Remaining 300 of Length 1500 gives a ring
            // 0.8 full.
            ring.Value = active ? 1f - p.Remaining / Mathf.Max(1f, p.Length) : 0f;
            bool resting = active && p.Phase != PomodoroPhase.Focus;
            ring.Fill = resting ? UiTheme.Rest : UiTheme.Fill;
            info.text = $"专注 {p.FocusMinutes:0} 分钟 · 休息 {p.ShortBreakMinutes:0} 分钟";

            // At least one dot is always shown, and the dots are rebuilt only when the round count
            // changes.
            int rounds = Mathf.Max(1, p.RoundsPerLongBreak);
            if (dotList.Count != rounds)
            {
                dots.Clear(); dotList.Clear();
                for (int i = 0; i < rounds; i++) dotList.Add(Ui.Box(dots, "pomo-dot"));
            }
            // With 4 rounds and Completed 6, two dots are lit; with Completed 4 during the long
            // break the result is 0, which the next line raises to 4.
            int lit = p.Completed % rounds;
            // right after the final round's focus (Completed already counted)
            if (lit == 0 && p.Completed > 0 && p.Phase == PomodoroPhase.LongBreak) lit = rounds;
            for (int i = 0; i < dotList.Count; i++)
                dotList[i].EnableInClassList("on", i < lit);
            done.text = $"今日完成 {p.Completed} 个番茄";

            if (!active)
            {
                primaryIcon.Icon = UiIcon.Kind.Play;
                primaryLabel.text = tabs.Index == 0 ? "开始专注" : "开始休息";
            }
            else if (p.Paused)
            {
                primaryIcon.Icon = UiIcon.Kind.Play;
                primaryLabel.text = "继续";
            }
            else
            {
                primaryIcon.Icon = UiIcon.Kind.Pause;
                primaryLabel.text = "暂停";
            }
            // The end-round link is hidden whenever the timer is idle.
            endLink.EnableInClassList("hidden", !active);
        }
    }
}
