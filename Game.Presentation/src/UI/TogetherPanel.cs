/*
 * Builds two pieces of UI around the ITogether service, which is looked up from Services on every
 * use and may be null. TogetherPanel shows a setup form when there is no goal and a progress view
 * when there is one. The setup form sends a goal kind, text and optional deadline through SetGoal.
 * The view is redrawn from a signature string only when watched values change, and its week chart
 * is rebuilt at most every 5 seconds of unscaled time. TogetherCards shows a card after each round
 * that asks for the result, then shows both results for 6 seconds.
 */
using System;
using System.Globalization;
using Game.Contracts;
using Game.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    /// <summary>
    /// 「一起努力」。两个模式，按有没有目标切：
    /// - 没有目标：设置页，让用户说自己在做什么
    /// - 有目标：展示双方的进度与陪伴统计
    /// </summary>
    public sealed class TogetherPanel : Panel
    {
        /// <summary>
        /// Refresh switches between these two containers with the "hidden" class, so only one is
        /// visible at a time.
        /// </summary>
        readonly VisualElement setup;
        readonly VisualElement view;
        readonly VisualElement outcomes;
        readonly GSegmented kinds;
        readonly TextField goalField;
        readonly TextField dateField;
        readonly Label setupHint;
        readonly Label dateHint;
        readonly Label you;
        readonly Label deadline;
        readonly Label daysBig;
        readonly Label daysUnit;
        readonly VisualElement countBox;
        readonly Label her;
        readonly Label stage;
        readonly Label mood;
        readonly Label stats;
        readonly Label stuckTag;
        readonly Label outcomeTitle;
        readonly VisualElement barFill;
        /// <summary>
        /// Index 0 holds six days ago and index 6 holds today, in the order RefreshWeek fills them.
        /// </summary>
        readonly VisualElement[] weekYou = new VisualElement[7];
        readonly VisualElement[] weekHer = new VisualElement[7];
        readonly Label[] weekDay = new Label[7];
        Label weekSum;
        /// <summary>
        /// An empty value never matches a real signature, so resetting it forces the next Refresh
        /// to redraw the whole view.
        /// </summary>
        string lastSig = "";
        /// <summary>
        /// This is the unscaled time after which the week chart may be rebuilt. It starts at 0, so
        /// the first Refresh with a goal rebuilds it.
        /// </summary>
        float weekAt;

        public TogetherPanel(Action close) : base("一起努力", "panel-together", close)
        {
            // ---- 设置页 ----
            setup = Ui.Box(Root, "tg-setup");
            Ui.Text(setup, "你最近在为什么努力？", "tg-q", "medium");
            Ui.Text(setup, "告诉她。她会给自己找一个对等的目标，和你同一天截止。", "tg-sub");

            Ui.Text(setup, "是哪一类", "field-caption");
            kinds = new GSegmented(KindLabels, null, "tg-kinds");
            setup.Add(kinds);
            // The segment index is used directly into Examples, which lists the same six kinds in
            // the same order as KindLabels.
            kinds.Changed += i => goalField.textEdition.placeholder = Examples[i];

            Ui.Text(setup, "目标是什么", "field-caption");
            var taskBox = Ui.Box(setup, "task-box");
            goalField = new TextField { maxLength = 30 };
            goalField.AddToClassList("task-field");
            taskBox.Add(goalField);
            goalField.textEdition.placeholder = Examples[0];
            Ui.Icon(taskBox, UiIcon.Kind.Pencil, "task-pencil", 1.9f);

            Ui.Text(setup, "截止日期（可以不填）", "field-caption");
            var dateBox = Ui.Box(setup, "task-box");
            // Ten characters is exactly enough for the full yyyy-MM-dd form.
            dateField = new TextField { maxLength = 10 };
            dateField.AddToClassList("task-field");
            dateBox.Add(dateField);
            dateField.textEdition.placeholder = "2026-12-20";
            Ui.Icon(dateBox, UiIcon.Kind.Calendar, "task-pencil", 1.9f);
            dateHint = Ui.Text(setup, "", "row-caption");
            // 吃掉主窗口的快捷键，不然打字会执行快捷键
            foreach (var tf in new[] { goalField, dateField })
            {
                // The flag stays set only while one of the two fields has focus.
                tf.RegisterCallback<FocusInEvent>(_ => GameInput.TextInputActive = true);
                tf.RegisterCallback<FocusOutEvent>(_ => GameInput.TextInputActive = false);
            }
            dateField.RegisterValueChangedCallback(_ => UpdateDateHint());

            var topBtns = Ui.Box(setup, "pomo-buttons");
            var go = Ui.Button(topBtns, Submit, "primary-btn");
            Ui.Icon(go, UiIcon.Kind.Sparkle, "primary-icon", 1.9f);
            Ui.Text(go, "就这么定了", "primary-label");
            // This passes GoalKind.Other with empty text and no deadline, which skips Submit's
            // checks. Refresh then shows "（没说）" for the goal.
            Ui.TextButton(topBtns, "不想说", () => T?.SetGoal(GoalKind.Other, "", null), UiIcon.Kind.None, "secondary-btn");
            setupHint = Ui.Text(setup, "", "row-caption");

            // ---- 进行中 ----
            view = Ui.Box(Root, "tg-view");
            countBox = Ui.Box(view, "tg-count", "glass");
            var cl = Ui.Box(countBox, "tg-count-left");
            daysBig = Ui.Text(cl, "", "tg-days", "medium");
            daysUnit = Ui.Text(cl, "天", "tg-days-unit");
            var cr = Ui.Box(countBox, "tg-count-right");
            deadline = Ui.Text(cr, "", "tg-deadline", "medium");
            Ui.Text(cr, "你们同一天截止", "tg-sub");

            Ui.Text(view, "你", "field-caption");
            you = Ui.Text(view, "", "tg-line", "medium");

            Ui.Text(view, "她", "field-caption");
            var herRow = Ui.Box(view, "tg-her-row");
            her = Ui.Text(herRow, "", "tg-line", "medium");
            stuckTag = Ui.Text(herRow, "卡住了", "tg-tag");

            var bar = Ui.Box(view, "tg-bar");
            barFill = Ui.Box(bar, "tg-bar-fill");
            stage = Ui.Text(view, "", "tg-sub");
            mood = Ui.Text(view, "", "tg-sub");
            stats = Ui.Text(view, "", "tg-stats");

            // 这一周（两个人各学了多久）
            Ui.Text(view, "这一周", "field-caption");
            var week = Ui.Box(view, "tg-week");
            for (int i = 0; i < 7; i++)
            {
                var col = Ui.Box(week, "tg-week-col");
                var bars = Ui.Box(col, "tg-week-bars");
                weekYou[i] = Ui.Box(bars, "tg-week-you");
                weekHer[i] = Ui.Box(bars, "tg-week-her");
                weekDay[i] = Ui.Text(col, "", "tg-week-day");
            }
            weekSum = Ui.Text(view, "", "tg-sub");

            var encRow = Ui.Box(view, "pomo-buttons");
            var enc = Ui.Button(encRow, Encourage, "primary-btn");
            Ui.Icon(enc, UiIcon.Kind.Smile, "primary-icon", 1.9f);
            Ui.Text(enc, "鼓励她一下", "primary-label");
            // This only flips visibility. Refresh can also force the row open once the deadline
            // has passed.
            Ui.TextButton(encRow, "目标结束了…", () => outcomes.ToggleInClassList("hidden"), UiIcon.Kind.None, "secondary-btn");

            outcomes = Ui.Box(view, "tg-outcomes", "hidden");
            outcomeTitle = Ui.Text(outcomes, "结果怎么样？", "field-caption");
            var outRow = Ui.Box(outcomes, "tg-outcome-row");
            Ui.TextButton(outRow, "过了 / 做成了", () => Finish("pass"), UiIcon.Kind.None, "secondary-btn");
            Ui.TextButton(outRow, "没过", () => Finish("fail"), UiIcon.Kind.None, "secondary-btn");
            Ui.TextButton(outRow, "还不知道", () => Finish("unknown"), UiIcon.Kind.None, "secondary-btn");
            Ui.TextButton(outRow, "不做了 / 换一个", () => Finish("quit"), UiIcon.Kind.None, "secondary-btn");
        }

        /// <summary>
        /// The service is resolved on every access, so each caller checks it for null.
        /// </summary>
        static ITogether T => Services.Get<ITogether>();

        public override void Opened()
        {
            // Reopening collapses the outcome row and clears the signature, so stale text is never
            // shown.
            outcomes.AddToClassList("hidden");
            lastSig = "";
            UpdateDateHint();
        }

        void UpdateDateHint()
        {
            var t = dateField.value?.Trim() ?? "";
            if (t.Length == 0)
            {
                dateHint.text = "不填 = 没有截止日，慢慢来";
                return;
            }
            // Month-day input gets its year from DateTime.Now inside ParseDate, while "today" here
            // may come from ICalendar.
            var d = ParseDate(t);
            var cal = Services.Get<ICalendar>();
            var today = cal?.Today ?? DateTime.Now.Date;
            // For example, with today at 2026-12-01 and the input "12/20", this shows "12 月 20
            // 日，还有 19 天". Today's own date is not treated as past.
            dateHint.text = d == null
                ? "日期看不懂，写成 2026-12-20 这样"
                : d.Value < today ? "这一天已经过了"
                : $"{d.Value.Month} 月 {d.Value.Day} 日，还有 {(int)(d.Value - today).TotalDays} 天";
        }

        /// <summary>接受 2026-12-20 / 12/20 / 12 月 20 日。</summary>
        static DateTime? ParseDate(string s)
        {
            // Separators are normalized to "-". For example, "2026.12.20" becomes "2026-12-20",
            // "12/20" becomes "12-20", and "12月20日" becomes "12-20".
            s = s.Trim().Replace('/', '-').Replace('.', '-').Replace("年", "-").Replace("月", "-").Replace("日", "");
            string[] formats = { "yyyy-M-d", "yyyy-MM-dd", "M-d", "MM-dd" };
            if (!DateTime.TryParseExact(s, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return null;
            // Two parts after the split means only a month and day were given.
            if (!s.Contains("-") || s.Split('-').Length == 2)
            {
                // 只有月日：按眼下算，已经过了就说是明年
                var now = DateTime.Now.Date;
                // The year is rebuilt from the current one. For example, on 2026-12-25 the input
                // "12-20" gives 2026-12-20, which is past, so it becomes 2027-12-20.
                d = new DateTime(now.Year, d.Month, d.Day);
                if (d < now) d = d.AddYears(1);
            }
            // The result carries no time of day, so comparisons against today are by date only.
            return d.Date;
        }

        void Submit()
        {
            if (T == null) return;
            var t = goalField.value?.Trim() ?? "";
            if (t.Length == 0)
            {
                setupHint.text = "写一句你的目标吧（几个字就行）";
                return;
            }
            DateTime? deadline = null;
            var d = dateField.value?.Trim() ?? "";
            if (d.Length > 0)
            {
                deadline = ParseDate(d);
                var cal = Services.Get<ICalendar>();
                var today = cal?.Today ?? DateTime.Now.Date;
                // A deadline of today passes. Only unparsable dates or earlier days are rejected,
                // and nothing is sent in that case.
                if (deadline == null || deadline.Value < today)
                {
                    setupHint.text = "截止日期看不懂或者已经过了";
                    return;
                }
            }
            setupHint.text = "";
            // Clamping keeps the segmented index inside Kinds, so an out-of-range index falls back
            // to the first or last kind.
            T.SetGoal(Kinds[Mathf.Clamp(kinds.Index, 0, Kinds.Length - 1)], t, deadline);
            // Clearing without notify means the value-changed callback does not run, so
            // UpdateDateHint is not called here.
            goalField.SetValueWithoutNotify("");
            dateField.SetValueWithoutNotify("");
            // This clears the signature so the view is fully drawn on the next Refresh after the
            // goal is set.
            lastSig = "";
        }

        /// <summary>最近 7 天：你和她各学了多久。</summary>
        void RefreshWeek(ITogether t)
        {
            var cal = Services.Get<ICalendar>();
            var log = Services.Get<IFocusLog>();
            var today = cal?.Today ?? DateTime.Now.Date;
            var mine = new float[7];
            var hers = new float[7];
            // The bar scale starts at 60 minutes. A 30-minute day fills 50%, but if any day
            // reaches 120 minutes that day becomes 100% and the rest scale down.
            var max = 60f;
            float sumMine = 0, sumHers = 0;
            for (int k = 0; k < 7; k++)
            {
                // k runs from 0 to 6, which gives six days ago through today.
                var day = today.AddDays(k - 6);
                mine[k] = log?.MinutesOn(day) ?? 0;
                hers[k] = t.HerMinutesOn(day);
                max = Mathf.Max(max, Mathf.Max(mine[k], hers[k]));
                sumMine += mine[k];
                sumHers += hers[k];
                // Wd starts at Sunday, matching DayOfWeek where Sunday is 0.
                weekDay[k].text = k == 6 ? "今天" : Wd[(int)day.DayOfWeek];
            }
            for (int i = 0; i < 7; i++)
            {
                // A floor of 2% keeps days with no minutes visible as a thin sliver.
                weekYou[i].style.height = new Length(Mathf.Max(2, mine[i] / max * 100), LengthUnit.Percent);
                weekHer[i].style.height = new Length(Mathf.Max(2, hers[i] / max * 100), LengthUnit.Percent);
            }
            // Minutes become hours with at most one decimal. For example, 90 gives "1.5" and 120
            // gives "2".
            weekSum.text = $"最近 7 天：你专注 {sumMine / 60f:0.#} 小时 · 她学了 {sumHers / 60f:0.#} 小时";
        }

        void Encourage()
        {
            if (T == null) return;
            // When Encourage returns false, the user only gets a toast saying she was encouraged
            // just now.
            if (!T.Encourage())
                Hud.Toast("刚鼓励过她了，过一会儿再说吧", 2.5f);
        }

        void Finish(string outcome)
        {
            // The outcome is one of the strings "pass", "fail", "unknown" or "quit", set by the
            // four buttons.
            T?.FinishGoal(outcome);
            outcomes.AddToClassList("hidden");
            lastSig = "";
        }

        public override void Refresh()
        {
            var t = T;
            bool has = t != null && t.HasGoal;
            setup.EnableInClassList("hidden", has);
            view.EnableInClassList("hidden", !has);
            // The t null check repeats what has already ensures, and both containers are already
            // toggled before the early return.
            if (!has || t == null) return;
            // The week chart depends on logs rather than the signature, so it runs on this
            // 5-second timer instead.
            if (Time.unscaledTime > weekAt)
            {
                weekAt = Time.unscaledTime + 5f;
                RefreshWeek(t);
            }

            // Only these values trigger a redraw. Progress is compared to three decimals and mood
            // is rounded, so small drifts do not redraw, and other displayed values update only
            // when one of these changes.
            var sig = $"{t.YourGoal}|{t.DaysLeft}|{t.HerProgress:0.000}|{t.HerStage}|{t.HerStuck}|{t.HerMood:0}|{t.RoundsTogether}";
            if (sig == lastSig) return;
            lastSig = sig;

            // 截止日倒计时
            int days = t.DaysLeft;
            // DaysLeft uses int.MinValue to mean there is no deadline, which hides the countdown
            // box.
            bool hasDate = days != int.MinValue;
            countBox.EnableInClassList("hidden", !hasDate);
            if (hasDate)
            {
                var dt = t.Deadline.Value;
                // A passed deadline shows "0" with "已截止". Exactly zero days shows "就是今天".
                daysBig.text = days >= 0 ? days.ToString() : "0";
                daysUnit.text = days == 0 ? "就是今天" : days > 0 ? "天" : "已截止";
                deadline.text = days >= 0 ? $"离 {dt.Month} 月 {dt.Day} 日" : $"{dt.Month} 月 {dt.Day} 日已经过了";
                // Once the deadline has passed, each redraw forces the outcome row open with a
                // title asking for the result.
                if (days < 0)
                {
                    outcomes.RemoveFromClassList("hidden");
                    outcomeTitle.text = "截止日过了，结果怎么样？";
                }
            }

            you.text = (t.Kind == GoalKind.Other ? "（没说）" : t.YourGoal) + "   · " + t.KindLabel(t.Kind);
            her.text = t.HerGoal;
            stuckTag.EnableInClassList("hidden", !t.HerStuck);
            // The bar width is clamped to 0–100%, but the percentage in the stage text below uses
            // the unclamped value.
            barFill.style.width = new Length(Mathf.Clamp01(t.HerProgress) * 100, LengthUnit.Percent);
            stage.text = $"进度 {Mathf.RoundToInt(t.HerProgress * 100)}% · 现在在 {t.HerStage}";
            float m = t.HerMood;
            // For example, a mood of 60 reads "还不错" and 34 reads "有点低落".
            mood.text = "心情：" + (m >= 75 ? "很好" : m >= 55 ? "还不错" : m >= 35 ? "有点累" : "有点低落");
            stats.text = $"一起专注 {t.RoundsTogether} 轮 · {t.MinutesTogether / 60f:0.0} 小时";
        }

        /// <summary>
        /// These three tables run in parallel, with six entries each in the same order, and Submit
        /// maps the segment index into Kinds.
        /// </summary>
        static readonly GoalKind[] Kinds = { GoalKind.Exam, GoalKind.Essay, GoalKind.Language, GoalKind.Skill, GoalKind.Fitness, GoalKind.Work };
        static readonly string[] KindLabels = { "备考", "写作", "语言", "技能", "健身", "工作" };
        static readonly string[] Examples =
        {
            "例如：12 月的考研",
            "例如：毕业论文",
            "例如：日语 N2",
            "例如：学画画",
            "例如：减重 5 公斤",
            "例如：新版本上线",
        };
        static readonly string[] Wd = { "日", "一", "二", "三", "四", "五", "六" };
    }

    /// <summary>
    /// 每个番茄钟结束后问一句：你完成了吗？
    /// </summary>
    public sealed class TogetherCards
    {
        /// <summary>
        /// The card holds two columns: an ask column with the three result buttons and a done
        /// column that shows both results.
        /// </summary>
        readonly VisualElement report;
        readonly VisualElement reportAsk;
        readonly VisualElement reportDone;
        readonly Label reportTitle;
        readonly Label reportDoneText;
        /// <summary>
        /// This is the unscaled time until which the results column stays visible after a report.
        /// </summary>
        float showDoneUntil;
        /// <summary>
        /// When this callback returns true, the card is hidden regardless of state.
        /// </summary>
        readonly System.Func<bool> blocked;

        public TogetherCards(VisualElement root, System.Func<bool> blocked, Action openPanel)
        {
            this.blocked = blocked;
            report = Ui.Box(root, "tg-card", "glass", "hidden");
            reportAsk = Ui.Box(report, "tg-card-col");
            reportTitle = Ui.Text(reportAsk, "这一轮你完成了吗？", "tg-card-title", "medium");
            Ui.Text(reportAsk, "老实说就好，她也会老实说她的。", "tg-card-sub");
            var reportRow = Ui.Box(reportAsk, "tg-card-row");
            Ui.TextButton(reportRow, "完成了", () => Report(RoundResult.Done), UiIcon.Kind.None, "primary-btn", "tg-card-btn");
            Ui.TextButton(reportRow, "做了一部分", () => Report(RoundResult.Partial), UiIcon.Kind.None, "secondary-btn", "tg-card-btn");
            Ui.TextButton(reportRow, "没完成", () => Report(RoundResult.Missed), UiIcon.Kind.None, "secondary-btn", "tg-card-btn");
            reportDone = Ui.Box(report, "tg-card-col", "hidden");
            reportDoneText = Ui.Text(reportDone, "", "tg-card-title", "medium");
        }

        static string Word(RoundResult r) => r switch
        {
            RoundResult.Missed => "没完成",
            RoundResult.Partial => "做了一部分",
            RoundResult.Done => "完成 ✓",
            _ => "—",
        };

        void Report(RoundResult r)
        {
            var t = Services.Get<ITogether>();
            if (t == null) return;
            // The result line is built from YourLastResult and HerLastResult read after Report, so
            // it shows whatever the service recorded for both sides.
            t.Report(r);
            reportDoneText.text = $"你：{Word(t.YourLastResult)}　　她：{Word(t.HerLastResult)}";
            showDoneUntil = Time.unscaledTime + 6f;
        }

        /// <summary>
        /// This is called with whether the panel is open. An open panel hides the card, though
        /// state such as the title is still updated.
        /// </summary>
        public void Refresh(bool panelOpen)
        {
            var t = Services.Get<ITogether>();
            bool b = blocked();
            bool ask = t != null && t.AwaitingReport;
            bool done = Time.unscaledTime < showDoneUntil;
            // ask already implies t is not null. A non-empty round task is put into the question,
            // otherwise the generic wording is used.
            if (ask && t.YourRoundTask != null && t.YourRoundTask.Length > 0)
                reportTitle.text = $"「{t.YourRoundTask}」完成了吗？";
            else
                reportTitle.text = "这一轮你完成了吗？";
            reportAsk.EnableInClassList("hidden", !ask);
            // The results column appears only when no report is pending and the 6 seconds have not
            // run out, so a new question replaces it at once.
            reportDone.EnableInClassList("hidden", ask || !done);
            // The card is hidden when blocked, when the panel is open, or when there is neither a
            // question nor a recent result to show.
            report.EnableInClassList("hidden", b || panelOpen || (!ask && !done));
        }
    }
}
