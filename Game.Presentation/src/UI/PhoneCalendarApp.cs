/*
 * Draws a month grid that starts on Monday, plus a list of what falls on the selected day. Refresh
 * builds a signature from the shown month, the selected day, today's day number, and the Planner,
 * WeatherService and Loc versions, and rebuilds only when that signature changes. The click
 * handlers change state and empty the signature; the rebuild happens on the next Refresh call.
 * While the page is open, the status bar is raised to the front, and closing puts it back at its
 * old index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Game.Contracts;
using Game.Core;

namespace Game.Presentation.UI
{
    /// <summary>
    /// 日历：月视图 + 那天的安排。
    /// 安排从哪儿来——
    ///   备忘（Planner，她写的、可完成可删）
    ///   目标的截止日（ITogether.Deadline，自动给出，不能改）
    ///   生日和节日（固定日期的节日写在这里，春节、中秋由 ICalendar 给出）
    ///   天气（WeatherService 查过、记住了的那几天）
    /// </summary>
    public sealed class PhoneCalendarApp
    {
        /// <summary>
        /// Refresh does nothing while this is false.
        /// </summary>
        public bool Open { get; private set; }

        readonly VisualElement root, statusBar, grid, dayList;
        readonly Label month, dayTitle;
        /// <summary>
        /// -1 means the status bar is in its own place; otherwise this holds its index in the
        /// parent from before BringToFront, so it can go back there.
        /// </summary>
        int statusIndex = -1;
        /// <summary>
        /// The last signature that was drawn. Setting it to empty forces the next Refresh to
        /// rebuild.
        /// </summary>
        string sig = "";
        // 是这个月还是今天？一个布尔不够——在那天切月之后就回不去了。
        DateTime shown = DateTime.Today, selected = DateTime.Today;
        /// <summary>
        /// Called with the selected day when the add-memo chip is pressed.
        /// </summary>
        readonly Action<DateTime> addMemo;

        public PhoneCalendarApp(VisualElement screen, VisualElement statusBar, Action<DateTime> addMemoOn)
        {
            this.statusBar = statusBar;
            addMemo = addMemoOn;

            root = Ui.Box(screen, "pf-root", "cal-root", "hidden");
            // Stops clicks on the page from reaching elements behind it.
            root.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            var head = Ui.Box(root, "pf-head");
            Ui.Button(head, () => Show(false), "pf-iconbtn").Add(
                new UiIcon(UiIcon.Kind.ChevronLeft, 2.6f) { Tint = new Color(0.13f, 0.11f, 0.13f) });
            Ui.Text(head, "日历", "pf-title");

            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("pf-scroll");
            root.Add(scroll);
            var col = scroll.contentContainer;

            var nav = Ui.Box(col, "cal-nav");
            // Month arrows move only the shown month; the selected day stays where it was.
            Ui.Button(nav, () => { shown = shown.AddMonths(-1); sig = ""; }, "cal-arrow")
                .Add(new UiIcon(UiIcon.Kind.ChevronLeft, 2.6f));
            month = Ui.Text(nav, "", "cal-month");
            Ui.Button(nav, () => { shown = shown.AddMonths(1); sig = ""; }, "cal-arrow")
                .Add(new UiIcon(UiIcon.Kind.ChevronRight, 2.6f));
            Ui.Text(Ui.Button(nav, () => { shown = DateTime.Today; selected = DateTime.Today; sig = ""; }, "cal-today"), "今天", "cal-today-text");

            var week = Ui.Box(col, "cal-week");
            // Header order must match the Monday-first offset used in Refresh.
            foreach (var d in new[] { "一", "二", "三", "四", "五", "六", "日" })
                Ui.Text(week, d, "cal-wd");
            grid = Ui.Box(col, "cal-grid");

            dayTitle = Ui.Text(col, "", "pf-section");
            dayList = Ui.Box(col, "pf-card", "cal-daylist");
        }

        public void Show(bool on)
        {
            Open = on;
            root.EnableInClassList("hidden", !on);
            if (statusBar != null && statusBar.parent != null)
            {
                // 时间表头搬到页里：页是暖底的，白叠在上面看不见
                if (on && statusIndex < 0) { statusIndex = statusBar.parent.IndexOf(statusBar); statusBar.BringToFront(); }
                else if (!on && statusIndex >= 0) { statusBar.parent.Insert(statusIndex, statusBar); statusIndex = -1; }
                statusBar.EnableInClassList("pf-status", on);
            }
            // Opening always returns to today and rebuilds at once, because the signature is
            // emptied before Refresh runs.
            if (on) { shown = DateTime.Today; selected = DateTime.Today; sig = ""; Refresh(); }
        }

        /// <summary>新写的备忘 / 改过了——内容变了但月份和日期没变</summary>
        public void Refresh()
        {
            // 关着的时候不碰：每月 42 格 + 天气 + 备忘，不花在看不见的东西上
            if (!Open) return;
            var pl = Planner.Instance;
            var wx = WeatherService.Instance;
            // Today's day number is part of the key, so the grid is redrawn after midnight and the
            // today highlight moves. Null services count as version 0.
            var sig2 = shown.ToString("yyyy-MM") + "|" + selected.ToString("yyyy-MM-dd")
                + "|" + DateTime.Today.Day + "|" + (pl != null ? pl.Version : 0) + "|" + (wx != null ? wx.Version : 0)
                + "|" + Loc.Version;
            if (sig2 == sig) return;
            sig = sig2;

            month.text = Loc.F("{0} 年 {1} 月", shown.Year, shown.Month);
            grid.Clear();
            var first = new DateTime(shown.Year, shown.Month, 1);
            // 周一起排
            var sinceMonday = (7 + (int)first.DayOfWeek - 1) % 7;
            var start = first.AddDays(-sinceMonday);
            // 42 cells is six rows of seven.
            for (int i = 0; i < 42; i++)
            {
                var d = start.AddDays(i);
                // From the sixth row on, drawing stops at the first day outside the month. A sixth
                // row that would start in the next month is never drawn, and any other sixth row
                // ends on the month's last day.
                if (i >= 35 && d.Month != shown.Month) break;   // 不留下一行全是下月
                var cell = Ui.Button(grid, () =>
                {
                    selected = d;
                    // 点选别的月份就顺着过去，不让上个月看着写这个月的事
                    if (d.Month != shown.Month) shown = d;
                    sig = "";
                }, "cal-cell");
                cell.EnableInClassList("other", d.Month != shown.Month);
                // Grid dates come from a midnight DateTime, so they compare equal to
                // DateTime.Today.
                cell.EnableInClassList("today", d == DateTime.Today);
                cell.EnableInClassList("sel", d == selected);
                cell.EnableInClassList("weekend", d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday);
                Ui.Text(cell, d.Day.ToString(), "cal-num", "no-loc");
                var tags = Tags(d);
                // A cell shows only the first tag; Tags adds them in the order goal, birthday,
                // holiday.
                if (tags.Count > 0) Ui.Text(cell, Loc.T(tags[0].name), "cal-tag", tags[0].cls);
                else if (wx != null && wx.On(d, out var wd) && d >= DateTime.Today)
                {
                    // 没事的那天放当天的天气
                    var g = new WeatherGlyph { OnLight = true };
                    g.AddToClassList("cal-glyph");
                    g.Set(WeatherService.Glyph(wd.code), true);
                    cell.Add(g);
                }
                int n = pl != null ? pl.On(d).Count : 0;
                if (n > 0)
                {
                    var dots = Ui.Box(cell, "cal-dots");
                    dots.pickingMode = PickingMode.Ignore;
                    // At most three dots, however many memos there are.
                    for (int k = 0; k < Mathf.Min(3, n); k++) Ui.Box(dots, "cal-dot");
                }
            }
            BuildDay(pl, wx);
        }

        void BuildDay(Planner pl, WeatherService wx)
        {
            dayTitle.text = PhoneMemoApp.DayName(selected);
            dayList.Clear();
            bool any = false;

            // The day list shows every tag, not just the first one.
            foreach (var t in Tags(selected)) { Line(dayList, Loc.T(t.name), t.cls); any = true; }

            if (wx != null && wx.On(selected, out var w))
            {
                var row = Ui.Box(dayList, "cal-line");
                var g = new WeatherGlyph { OnLight = true };
                g.AddToClassList("cal-line-glyph");
                g.Set(WeatherService.Glyph(w.code), true);
                row.Add(g);
                // Precipitation is added only from 0.5 upward. The place name is left out when it
                // is empty.
                Ui.Text(row, (wx.PlaceName.Length > 0 ? wx.PlaceName + " · " : "") + Loc.T(WeatherService.Label(w.code)) + " · " + wx.Deg(w.lo) + " ~ " + wx.Deg(w.hi) + (w.rain >= 0.5f ? " · " + Loc.F("降水 {0}", WeatherService.Mm(w.rain)) : ""), "cal-line-text", "no-loc");
                any = true;
            }

            if (pl != null)
            {
                foreach (var n in pl.On(selected))
                {
                    var row = Ui.Box(dayList, "cal-line", "cal-memo");
                    row.EnableInClassList("done", n.done);
                    Ui.Box(row, "cal-memo-dot");
                    Ui.Text(row, (string.IsNullOrEmpty(n.time) ? "" : n.time + "  ") + n.text, "cal-line-text", "no-loc");
                    any = true;
                }
            }

            // Shown only when there are no tags, no weather and no memos.
            if (!any) Ui.Text(dayList, "这天没什么安排。", "cal-empty");

            // The add chip is always the last row, even under the empty notice.
            Ui.Text(Ui.Button(dayList, () => addMemo?.Invoke(selected), "pf-chip", "pf-chip-main", "cal-add"), "在这天加备忘", "pf-chip-text");
        }

        static void Line(VisualElement parent, string text, string cls)
        {
            var row = Ui.Box(parent, "cal-line");
            Ui.Box(row, "cal-line-mark", cls);
            Ui.Text(row, text, "cal-line-text", "no-loc");
        }

        struct Tag { public string name, cls; }
        static List<Tag> Tags(DateTime d)
        {
            var list = new List<Tag>();
            var g = Services.Get<ITogether>();
            // The deadline is compared by date only, so its time of day does not matter.
            if (g is { HasGoal: true, Deadline: DateTime dl } && dl.Date == d.Date)
                list.Add(new Tag { name = "目标截止", cls = "cal-goal" });
            var cal = Services.Get<ICalendar>();
            // Matched by month and day alone, so the birthday repeats every year.
            if (cal is { Birthday: DateTime bd } && bd.Month == d.Month && bd.Day == d.Day)
                list.Add(new Tag { name = "你的生日", cls = "cal-bday" });
            var h = Holiday(d, cal);
            if (h != null) list.Add(new Tag { name = h, cls = "cal-holiday" });
            return list;
        }

        static string Holiday(DateTime d, ICalendar cal)
        {
            // Key is month*100+day: October 1 gives 1001. Fixed-date holidays are checked first,
            // so they win over a festival from ICalendar that falls on the same day.
            switch (d.Month * 100 + d.Day)
            {
                case 101: return "元旦";
                case 214: return "情人节";
                case 501: return "劳动节";
                case 1001: return "国庆";
                case 1031: return "万圣节";
                case 1224: return "平安夜";
                case 1225: return "圣诞";
                case 1231: return "跨年";
            }
            if (cal != null)
            {
                // Both ICalendar dates are looked up for the cell's own year. The eve is the day
                // before the Spring Festival, and the lantern day is 14 days after it.
                if (cal.SpringFestival(d.Year) is { } s)
                {
                    if (d == s.Date) return "春节";
                    if (d == s.Date.AddDays(-1)) return "除夕";
                    if (d == s.Date.AddDays(14)) return "元宵";
                }
                if (cal.MidAutumn(d.Year) is { } m && d == m.Date) return "中秋";
            }
            return null;
        }
    }
}
