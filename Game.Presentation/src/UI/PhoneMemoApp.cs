/*
 * Builds the phone's memo screen with UI Toolkit: an editor card (text, optional day, reminder
 * toggle, hour/minute steppers) above a list of the notes held by the Planner singleton. The
 * editor's fields live in instance state (day, hour, minute, editing), and Mark re-renders the
 * editor from that state after every change. Save hands the result to Planner.Add or Planner.Edit,
 * then clears the form. Refresh rebuilds the list only while the app is open and only when a cache
 * key changes, so callers can invoke it often. Deleting a row takes two taps within three seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Game.Core;
using Game.Contracts;
using static Game.Presentation.UI.Ui;

namespace Game.Presentation.UI
{
    // 手机上的备忘录 App：记一件事，可选哪天、几点，要不要到点提醒。
    // 本地存着（Planner）；聊天里说「备忘录记一下……」或「提醒我……」也是她来写的，这里一样看得到。
    public sealed class PhoneMemoApp
    {
        public bool Open { get; private set; }

        private readonly VisualElement root;
        private readonly VisualElement statusBar;     // 时钟/电池那一行，打开时叠到最上面
        /// <summary>
        /// Original sibling index of the status bar while the app has it raised; -1 means it sits
        /// in its normal place.
        /// </summary>
        private int statusIndex = -1;
        private readonly VisualElement list;
        private readonly VisualElement dayRow, remindRow, editBox;
        private readonly TextField text;
        private readonly Label dayLabel, timeLabel, saveLabel, hint, cancelEdit;
        private readonly GToggle remind;
        /// <summary>
        /// Cache key of the last list build; setting it to -1 forces the next Refresh to rebuild.
        /// </summary>
        private int ver = -1;
        private int editing = -1;                     // 正在修改的那条（-1 = 新的一条）
        /// <summary>
        /// Two-tap delete: the first tap stores the note id and a deadline in unscaled seconds; a
        /// second tap before the deadline removes the note.
        /// </summary>
        private int delId = -1; private float delUntil;
        private DateTime? day;
        private int hour = 9, minute;

        private static Planner P => Planner.Instance;

        public PhoneMemoApp(VisualElement screen, VisualElement statusBar)
        {
            this.statusBar = statusBar;
            root = Box(screen, "pf-root", "mm-root", "hidden");
            // Clicks inside the app stop here, so they never reach elements behind the phone
            // screen.
            root.RegisterCallback<ClickEvent>(e => e.StopPropagation());

            var head = Box(root, "pf-head");
            Button(head, () => Show(false), "pf-iconbtn").Add(new UiIcon(UiIcon.Kind.ChevronLeft, 2.6f) { Tint = new Color(0.13f, 0.11f, 0.13f) });
            Text(head, "备忘录", "pf-title");

            var scroll = new ScrollView();
            scroll.AddToClassList("pf-scroll");
            root.Add(scroll);
            var content = scroll.contentContainer;

            // —— 写一件 ——
            editBox = Box(content, "pf-card", "mm-edit");
            text = new TextField { maxLength = 200, multiline = true };
            text.AddToClassList("mm-text");
            text.textEdition.placeholder = Loc.T("记点什么……例如 明早 8 点交作业");
            // The global text-input flag is set while the field has focus and cleared when it
            // loses focus.
            text.RegisterCallback<FocusInEvent>(_ => GameInput.TextInputActive = true);
            text.RegisterCallback<FocusOutEvent>(_ => GameInput.TextInputActive = false);
            editBox.Add(text);

            dayRow = Box(editBox, "mm-row");
            Text(dayRow, "哪天", "mm-row-label");
            // With no day chosen, the arrows step from today, so a left click gives yesterday.
            Button(dayRow, () => SetDay((day ?? DateTime.Today).AddDays(-1)), "mm-chip", "mm-chip-arrow")
                .Add(new UiIcon(UiIcon.Kind.ChevronLeft, 2.4f));
            dayLabel = Text(dayRow, "", "mm-row-value", "no-loc");
            Button(dayRow, () => SetDay((day ?? DateTime.Today).AddDays(1)), "mm-chip", "mm-chip-arrow")
                .Add(new UiIcon(UiIcon.Kind.ChevronRight, 2.4f));
            var chips = Box(editBox, "mm-chips");
            DayChip(chips, "不挂日子", null);
            DayChip(chips, "今天", 0);
            DayChip(chips, "明天", 1);
            DayChip(chips, "后天", 2);

            remindRow = Box(editBox, "pw-opt", "mm-remind-row");
            Text(remindRow, "到点提醒", "pw-opt-label");
            remind = new GToggle(false);
            remind.Changed += v => Mark();
            remindRow.Add(remind);

            var timeSteps = Box(editBox, "mm-time");
            // Adding 23 and taking mod 24 steps back one hour without going negative: 0 becomes
            // 23. The -5 button does the same with 55 mod 60, so 0 becomes 55.
            Step(timeSteps, "-", () => { hour = (hour + 23) % 24; Mark(); });
            timeLabel = Text(timeSteps, "09:00", "mm-time-text", "no-loc");
            Step(timeSteps, "+", () => { hour = (hour + 1) % 24; Mark(); });
            Box(timeSteps, "mm-time-gap");
            Step(timeSteps, "-5", () => { minute = (minute + 55) % 60; Mark(); });
            Step(timeSteps, "+5", () => { minute = (minute + 5) % 60; Mark(); });

            hint = Text(editBox, "", "mm-hint");

            var row = Box(editBox, "pf-row");
            var save = Button(row, Save, "pf-chip", "pf-chip-main");
            saveLabel = Text(save, "记下", "pf-chip-text");
            var cancel = Button(row, () => StartEdit(null), "pf-chip");
            cancelEdit = Text(cancel, "取消修改", "pf-chip-text");

            // —— 列表 ——
            list = Box(content, "mm-list");
            Text(content, Planner.SystemReminders ? "设了提醒的备忘，到点手机会弹通知（关掉游戏也会）；第一次设提醒时手机会问能不能发通知。她在聊天里也能帮你记、帮你设提醒。" : "到点她会发消息提醒你（游戏要开着）；手机版关掉游戏也会弹通知。她在聊天里也能帮你记、帮你设提醒。", "pw-note");
            StartEdit(null);
        }

        private void DayChip(VisualElement parent, string label, int? offset)
        {
            // userData holds the chip's day offset, or -99 for "no day"; Mark computes the
            // selected day's offset the same way and highlights the chip whose value matches.
            var b = Button(parent, () => SetDay(offset == null ? (DateTime?)null : DateTime.Today.AddDays(offset.Value)), "mm-chip");
            b.userData = offset ?? -99;
            Text(b, label, "mm-chip-text");
        }

        private static void Step(VisualElement parent, string label, Action onClick)
            => Text(Button(parent, onClick, "mm-step"), label, "mm-step-text", "no-loc");

        private void SetDay(DateTime? d)
        {
            day = d;
            // Clearing the day also turns the reminder off; otherwise Mark would immediately put
            // today back as the day.
            if (d == null) remind.Value = false;
            Mark();
        }

        public void NewOn(DateTime date)
        {
            StartEdit(null);
            day = date.Date;
            Mark();
            // Focus is scheduled 60 ms later instead of being set right away.
            text.schedule.Execute(() => text.Focus()).StartingIn(60);
        }

        private void StartEdit(Planner.Note n)
        {
            editing = n != null ? n.id : -1;
            text.SetValueWithoutNotify(n != null ? n.text : "");
            day = n == null ? null : Planner.Day(n);
            // Time fields are loaded only when the note has a time string and a resolvable moment.
            // The minute is rounded down to a multiple of five so the ±5 steppers stay aligned:
            // 9:47 loads as 9:45. Otherwise the default is the next whole hour, so 14:20 now gives
            // 15:00.
            var at = n == null ? null : Planner.When(n);                 // 真实时刻（相对提醒从这里来）
            if (n != null && !string.IsNullOrEmpty(n.time) && at != null)
            {
                hour = at.Value.Hour;
                minute = (at.Value.Minute / 5) * 5;
            }
            else
            {
                var t = DateTime.Now.AddHours(1);
                hour = t.Hour;
                minute = 0;
            }
            remind.Value = n != null && n.remind;
            Mark();
        }

        private void Mark()
        {
            // A reminder needs a day, so switching the reminder on with no day picks today.
            if (remind.Value && day == null) day = DateTime.Today;
            dayLabel.text = day != null ? DayName(day.Value) : Loc.T("不挂日子");
            timeLabel.text = hour.ToString("00") + ":" + minute.ToString("00");
            timeLabel.parent.EnableInClassList("mm-off", !remind.Value);
            // -99 when there is no day, which matches only the "no day" chip.
            int d = day != null ? (day.Value.Date - DateTime.Today).Days : -99;
            foreach (var c in dayRow.parent.Q(null, "mm-chips").Children())
                if (c.userData is int v) c.EnableInClassList("on", v == d);
            saveLabel.text = Loc.T(editing >= 0 ? "保存" : "记下");
            cancelEdit.parent.EnableInClassList("hidden", editing < 0);
            // Warns when the reminder moment is at or before now; without a reminder, no warning
            // is shown.
            hint.text = remind.Value && day != null && day.Value.Date.AddHours(hour).AddMinutes(minute) <= DateTime.Now ? Loc.T("这个时间已经过了") : "";
        }

        public static string DayName(DateTime d)
        {
            // Days relative to today get a prefix, so tomorrow reads "明天 · M 月 D 日 周X". Past dates
            // and dates three or more days ahead get no prefix, and a date outside the current
            // year is prefixed with its year.
            int off = (d.Date - DateTime.Today).Days;
            string w = new[] { "周日", "周一", "周二", "周三", "周四", "周五", "周六" }[(int)d.DayOfWeek];
            string s = Loc.F("{0} 月 {1} 日", d.Month, d.Day) + " " + Loc.T(w);
            if (off == 0) s = Loc.T("今天") + " · " + s; else if (off == 1) s = Loc.T("明天") + " · " + s; else if (off == 2) s = Loc.T("后天") + " · " + s;
            if (d.Year != DateTime.Today.Year) s = d.Year + " · " + s;
            return s;
        }

        private void Save()
        {
            var p = P; if (p == null) return;
            string t = (text.value ?? "").Trim();
            if (t.Length == 0) { Hud.Toast("先写点什么", 2.5f); return; }
            // Without a reminder, the time of day is dropped and only the date is kept: 3 May at
            // 14:30 with the reminder off is stored as 3 May 00:00.
            DateTime? at = day == null ? (DateTime?)null : day.Value.Date.AddHours(hour).AddMinutes(minute);
            bool r = remind.Value;
            if (!r && at != null) at = at.Value.Date;
            // If no note is found for the edited id, the text is added as a new note instead.
            var existing = editing >= 0 ? p.Find(editing) : null;
            if (existing != null)
            {
                p.Edit(existing, t, at, r, remind.Value);
                Hud.Toast("改好了", 2.5f);
            }
            else
            {
                p.Add(t, at, r, remind.Value);
                Hud.Toast(remind.Value ? "记下了，到点提醒你" : "记下了", 2.5f);
            }
            // The form is reset, and ver = -1 makes this Refresh rebuild the list.
            StartEdit(null);
            ver = -1;
            Refresh();
        }

        public void Show(bool on)
        {
            Open = on;
            root.EnableInClassList("hidden", !on);
            if (statusBar != null && statusBar.parent != null)
            {
                // The bar's index is saved only on the first open, and restored only if it was
                // saved, so repeated Show calls don't overwrite it.
                if (on && statusIndex < 0) { statusIndex = statusBar.parent.IndexOf(statusBar); statusBar.BringToFront(); }
                else if (!on && statusIndex >= 0) { statusBar.parent.Insert(statusIndex, statusBar); statusIndex = -1; }
                statusBar.EnableInClassList("pf-status", on);
            }
            // Showing or hiding always forces a rebuild and cancels any pending delete.
            ver = -1; delId = -1;
            if (on) Refresh();
        }

        public void Refresh()
        {
            if (!Open) return;
            var p = P; if (p == null) return;
            // The key mixes Planner.Version, the id of an armed delete (or -1 once it expires),
            // and the current minute. The minute term updates the "reminded" labels as time
            // passes. Example: Version 4, nothing armed, minute 10 gives 4*31-1 + 10*7919 = 79313.
            int stamp = p.Version * 31 + (Time.unscaledTime < delUntil ? delId : -1);
            var now = DateTime.Now;
            int key = stamp + now.Minute * 7919;
            if (key == ver) return;
            ver = key;
            list.Clear();

            var withDay = new List<Planner.Note>();
            var loose = new List<Planner.Note>();
            var done = new List<Planner.Note>();
            foreach (var n in p.Notes)
            {
                if (n.done) { done.Add(n); continue; }
                (Planner.When(n) != null ? withDay : loose).Add(n);
            }
            withDay.Sort(Planner.Compare);
            // Undated and finished notes are listed by id, highest first.
            loose.Sort((a, b) => b.id.CompareTo(a.id));
            done.Sort((a, b) => b.id.CompareTo(a.id));
            if (withDay.Count + loose.Count + done.Count == 0) { Text(list, "还没有备忘。写一句，或者在聊天里跟她说「提醒我……」。", "mm-empty"); return; }

            if (withDay.Count > 0) { Text(list, "有日子的", "pf-section"); foreach (var n in withDay) Row(n); }
            if (loose.Count > 0) { Text(list, "随手记", "pf-section"); foreach (var n in loose) Row(n); }
            if (done.Count > 0) { Text(list, "做完了", "pf-section"); foreach (var n in done) Row(n); }
        }

        private void Row(Planner.Note n)
        {
            // The whole row is a button that loads the note into the editor.
            var row = Button(list, () => StartEdit(n), "mm-item");
            row.EnableInClassList("done", n.done);

            // Toggling done only clears the cache key; the row changes on the next Refresh.
            var check = Button(row, () => { P?.SetDone(n, !n.done); ver = -1; }, "mm-check");
            if (n.done) check.Add(new UiIcon(UiIcon.Kind.Sparkle, 2.0f) { Tint = Color.white });

            var col = Box(row, "mm-item-col");
            col.pickingMode = PickingMode.Ignore;          // 正文别吃掉点击 —— 点一行就是改它
            Text(col, n.text, "mm-item-text", "no-loc");
            var at = Planner.When(n);
            if (at != null)
            {
                string sub = DayName(at.Value.Date) + (string.IsNullOrEmpty(n.time) ? "" : " " + n.time);
                // A reminder is shown as already sent once its moment is at or before now, and it
                // loses the highlight class.
                bool past = n.remind && at.Value <= DateTime.Now;
                Text(col, (n.remind ? (past ? Loc.T("已提醒") : Loc.T("提醒")) + " · " : "") + sub, "mm-item-when", "no-loc").EnableInClassList("mm-remind", n.remind && !past);
            }

            // Whether the row shows the confirm state is decided at build time; expiry is picked
            // up because the Refresh key changes.
            bool arming = delId == n.id && Time.unscaledTime < delUntil;
            var del = Button(row, () =>
            {
                // If the removed note is open in the editor, the form is reset so a later Save
                // can't point at it.
                if (delId == n.id && Time.unscaledTime < delUntil) { P?.Remove(n); delId = -1; if (editing == n.id) StartEdit(null); }
                else { delId = n.id; delUntil = Time.unscaledTime + 3f; }
                ver = -1;
            }, "mm-del");
            if (arming) { del.AddToClassList("confirm"); Text(del, "删除？", "mm-del-text"); }
            else del.Add(new UiIcon(UiIcon.Kind.Close, 2.2f));
        }
    }
}
