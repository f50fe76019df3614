/*
 * Shows one day's schedule as a timeline list: today's live schedule when the day offset is 0,
 * otherwise a past day read from the life status history. The date arrows change the offset
 * through Shift. Refresh is throttled to once per second of unscaled time and rebuilds rows only
 * when a signature of the items and the current clock minute changes. Build marks the in-progress
 * row as currentRow, and ScrollToCurrent brings that row into view when following is on. Opened
 * and Shift clear the signature and throttle so the next Refresh rebuilds at once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Game.Contracts;
using Game.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    /// <summary>「今日日程」——她今天的安排。由活的作息系统在每天开始时排出来，随着时间推进一行行变灰、下一行亮起；
    /// 玩家可以翻翻过去几天，也可以看看她接下来要做什么。自动跟随当前时间滚动到正在做的那件事；日历标出每一天。</summary>
    public sealed class SchedulePanel : Panel
    {
        private readonly ScrollView list;
        private readonly Label sub, dateLabel;
        private readonly GToggle follow;
        private VisualElement currentRow;
        /// <summary>
        /// Unscaled-time deadline before which Refresh returns early; setting it to zero lets the
        /// next call through immediately.
        /// </summary>
        private float nextRefresh;
        private int dayOffset;                 // 0=今天，1=昨天，2=前天…… 往前翻看（历史可回溯到开局，每天一份）
        private readonly List<ScheduleItem> items = new();
        /// <summary>
        /// Last signature that was built; Opened and Shift clear it, and since a new signature
        /// always starts with the offset and a slash, the next Refresh never matches and always
        /// rebuilds.
        /// </summary>
        private string signature = "";

        public SchedulePanel(Action close) : base("今日日程", "panel-schedule", close)
        {
            var head = Root.Q(null, "panel-head");
            sub = Ui.Text(Root, "", "panel-sub");
            // 日期换一行，别挤在标题右边（刘海屏的右缺口会把它切掉）——翻看历史得能点到、看得清
            var dateNav = Ui.Box(head, "date-nav");
            // The left arrow goes one day further into the past (offset +1), and the right arrow
            // steps back toward today (offset -1).
            Ui.Button(dateNav, () => Shift(+1), "date-arrow").Add(new UiIcon(UiIcon.Kind.ChevronLeft));
            Ui.Box(dateNav, "date-sep");
            dateLabel = Ui.Text(dateNav, "", "date-label");
            Ui.Box(dateNav, "date-sep");
            Ui.Button(dateNav, () => Shift(-1), "date-arrow").Add(new UiIcon(UiIcon.Kind.ChevronRight));
            // The nav is created inside head and then moved to child index 1, so it sits after
            // head's first child instead of at the end.
            head.Remove(dateNav);
            head.Insert(1, dateNav);
            list = new ScrollView(ScrollViewMode.Vertical) { horizontalScrollerVisibility = ScrollerVisibility.Hidden, verticalScrollerVisibility = ScrollerVisibility.Hidden };
            list.AddToClassList("schedule-list");
            Root.Add(list);
            var foot = Ui.Box(Root, "schedule-foot");
            Ui.Icon(foot, UiIcon.Kind.Info, "foot-icon");
            Ui.Text(foot, "日程会根据需求自动调整", "foot-note");
            Ui.Box(foot, "foot-sep");
            Ui.Text(foot, "跟随当前活动", "foot-label");
            // Follow preference is persisted under this key and defaults to on (1) when nothing
            // has been stored.
            follow = new GToggle(Persistence.GetInt("ui.schedule.follow", 1) == 1);
            foot.Add(follow);
            // Switching follow on scrolls to the current row right away instead of waiting for the
            // next rebuild.
            follow.Changed += v => { Persistence.SetInt("ui.schedule.follow", v ? 1 : 0); if (v) ScrollToCurrent(); };
        }

        /// <summary>
        /// Each opening returns to today and zeroes the signature and throttle so the list is
        /// rebuilt and scrolled immediately.
        /// </summary>
        public override void Opened() { dayOffset = 0; signature = ""; nextRefresh = 0; Refresh(); ScrollToCurrent(); }

        /// <summary>往前/往后翻一天，最早翻到开局，不能翻到明天。</summary>
        private void Shift(int d)
        {
            var life = Services.Get<Game.Contracts.ILifeStatus>();
            // Offsets 0..max are allowed, and max is 0 without a life service; for example, with
            // HistoryCount 3, offset 4 is rejected with a toast.
            int max = life?.HistoryCount ?? 0;
            int n = dayOffset + d;
            // A negative offset would mean tomorrow, which is refused.
            if (n < 0) { Hud.Toast("明天的日程到时候自动安排", 2.5f); return; }
            if (n > max) { Hud.Toast(max == 0 ? "还没有之前的记录（每天的日程会自动记下来）" : "更早的没有记录了", 2.5f); return; }
            dayOffset = n; signature = ""; nextRefresh = 0;
            // Past days reset the scroll to the top, and today jumps to the in-progress row.
            Refresh(); if (dayOffset == 0) ScrollToCurrent(); else list.scrollOffset = Vector2.zero;
        }

        public override void Refresh()
        {
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 1f;
            var clock = Services.Get<IDayClock>();
            var life = Services.Get<ILifeStatus>();
            var titleEl = Root.Q<Label>(null, "panel-title");
            items.Clear();
            if (dayOffset == 0)
            {
                titleEl.text = "今日日程";
                if (clock != null) { sub.text = $"第 {clock.Day + 1} 天 · 自动安排"; dateLabel.text = clock.SyncedToRealTime ? $"{DateTime.Now.Month} 月 {DateTime.Now.Day} 日" : $"第 {clock.Day + 1} 天"; }
                life?.GetSchedule(items);
            }
            else
            {
                titleEl.text = "那天的日程";
                // Offset 0 is the live schedule, so history is indexed from offset minus one:
                // yesterday (offset 1) reads history entry 0. The returned text becomes the date
                // label, or an empty string when there is no service.
                string d = life?.GetHistory(dayOffset - 1, items) ?? "";
                dateLabel.text = d;
                sub.text = $"{d} · 做过 {items.Count} 件事";
            }
            var sb = new StringBuilder();
            // Each item contributes its label, state and start minute, so any change in these
            // triggers a rebuild.
            foreach (var it in items) sb.Append(it.label).Append(it.state).Append(Mathf.RoundToInt(it.from * 60)).Append('|');
            // Adding the floored clock minute changes the signature once per in-game minute, so
            // the "now" time is redrawn; for example, Hour 13.5 gives 810.
            var sig = dayOffset + "/" + sb + (clock != null ? Mathf.FloorToInt(clock.Hour * 60).ToString() : ""); // 按分钟更新当前行
            if (sig == signature) return;
            signature = sig;
            Build(clock);
            // The scroll is scheduled 30 ms later instead of running directly after Build
            // re-creates the rows.
            if (follow.Value && dayOffset == 0) list.schedule.Execute(ScrollToCurrent).StartingIn(30);
        }

        private void Build(IDayClock clock)
        {
            list.Clear();
            // Cleared so ScrollToCurrent never targets a row from the previous build; it stays
            // null when no item is in progress.
            currentRow = null;
            if (items.Count == 0) { Ui.Text(list, dayOffset == 0 ? "她还没开始今天的安排" : "那天没有记录", "empty-note"); return; }
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                var row = Ui.Box(list, "sched-row");
                // State 0 is done, 1 is in progress, and 2 or more is upcoming; states above 2 get
                // the later style but no tag.
                row.EnableInClassList("now", it.state == 1);
                row.EnableInClassList("later", it.state >= 2);
                // 左侧时间轴：竖线 + 圆点
                var rail = Ui.Box(row, "sched-rail");
                // The first and last rails are marked so the ends of the timeline can be styled
                // differently.
                if (i == 0) rail.AddToClassList("first");
                if (i == items.Count - 1) rail.AddToClassList("last");
                Ui.Box(rail, "sched-line");
                Ui.Box(rail, "sched-dot");
                // The "now" marker and currentRow are set only when a clock exists, so without one
                // nothing is scrolled into view.
                if (it.state == 1 && clock != null)
                {
                    var now = Ui.Box(row, "sched-now");
                    Ui.Text(now, "现在", "sched-now-label");
                    Ui.Text(now, Ui.Hhmm(clock.Hour), "sched-now-time");
                    currentRow = row;
                }
                // A NaN end time shows only the start time instead of a range.
                Ui.Text(row, float.IsNaN(it.to) ? Ui.Hhmm(it.from) : $"{Ui.Hhmm(it.from)} - {Ui.Hhmm(it.to)}", "sched-time");
                Ui.Icon(row, IconFor(it.id, it.label), "sched-icon");
                Ui.Text(row, it.label, "sched-label");
                string tag = it.state == 0 ? "已完成" : it.state == 1 ? "进行中" : it.state == 2 ? "接下来" : null;
                if (tag != null)
                {
                    var g = Ui.Box(row, "sched-tag"); g.EnableInClassList("now", it.state == 1);
                    Ui.Text(g, tag, "sched-tag-label");
                }
            }
        }

        private void ScrollToCurrent()
        {
            if (currentRow != null && currentRow.panel != null) list.ScrollTo(currentRow);
        }

        /// <summary>日程条目 id 与名字 → 图标。按关键词依次匹配，都不中就用时钟图标。</summary>
        public static UiIcon.Kind IconFor(string id, string label)
        {
            // Id and label are joined so a keyword can match in either one.
            string s = id + "|" + label;
            // Checks run in order and the first match wins; an eating item becomes Pot only if it
            // also contains "Cook" or "做", so "吃饭" gives Food.
            if (Has(s, "Eat", "Cook", "饭", "餐", "吃")) return s.Contains("Cook") || s.Contains("做") ? UiIcon.Kind.Pot : UiIcon.Kind.Food;
            if (Has(s, "Sleep", "Wake", "Nap", "睡", "午休")) return UiIcon.Kind.Bed;
            if (Has(s, "Study", "Read", "读", "学", "作业")) return UiIcon.Kind.Book;
            if (Has(s, "Window", "风景", "窗", "傍晚")) return UiIcon.Kind.Mountain;
            if (Has(s, "Computer", "电脑")) return UiIcon.Kind.Monitor;
            // Time-of-day words like "晚上" map to Gamepad, and because this check comes before
            // Phone, "晚上打电话" gets Gamepad.
            if (Has(s, "Game", "游戏", "上午", "下午", "晚上", "自由")) return UiIcon.Kind.Gamepad;
            if (Has(s, "Phone", "手机", "电话")) return UiIcon.Kind.Phone;
            if (Has(s, "Drink", "喝")) return UiIcon.Kind.Coffee;
            if (Has(s, "Sing", "唱")) return UiIcon.Kind.Music;
            if (Has(s, "Shopping", "买", "出门")) return UiIcon.Kind.Walk;
            if (Has(s, "Tidy", "Clothes", "收拾", "换", "起床", "睡前")) return UiIcon.Kind.Sparkle;
            if (Has(s, "Stretch", "Relax", "伸展", "鼓掌", "Cheer")) return UiIcon.Kind.Smile;
            return UiIcon.Kind.Clock;
        }

        /// <summary>
        /// A plain substring test using string.Contains, which is ordinal and case-sensitive.
        /// </summary>
        private static bool Has(string s, params string[] keys) { foreach (var k in keys) if (s.Contains(k)) return true; return false; }
    }
}
