/*
 * Holds a character's daily schedule as editable asset data: needs that fall over time, hour
 * ranges that pick sleep, fixed routines or weighted free choices, plus text rules for urgent
 * actions, completion bonuses and focus/break cycles. BlockAt maps an hour to the first matching
 * range, FindNeed looks a need up by id, and Weighted turns the "name:weight|name" strings into
 * pairs for callers. FillDefaults overwrites every list and tunable field with a complete starting
 * plan.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Game.Characters.Life
{
    /// <summary>
    /// 「一天怎么安排」：几项需求会自己往下掉、每个时间段更想做什么、做完的收获、急需时先做什么、番茄钟——
    /// 全放在一个 .asset 里，不用改代码。
    ///
    /// 只写「从几点到几点」的时段和 0..24 的小时；可做的事（活动名）是游戏里有的，拼错就当没有。
    /// 需求档位用 start / 掉落速度。
    /// </summary>
    [CreateAssetMenu(menuName = "Game/Day Plan", fileName = "DayPlan")]
    public sealed class DayPlan : ScriptableObject
    {
        /// <summary>
        /// One need's tuning: its starting value, how much it drops per waking hour, and a
        /// multiplier for the rate while asleep.
        /// </summary>
        [System.Serializable]
        public class Need
        {
            public string id;
            public string label;
            [Tooltip("屏幕上显示的一个字")]
            public string shortLabel;
            [Tooltip("第一次开始时的值（0..100）")]
            public float start = 70f;
            [Tooltip("醒着时每小时掉多少")]
            public float decayPerHour = 5f;
            [Tooltip("睡觉时掉得慢一些（倍数）")]
            public float sleepFactor = 0.3f;
        }

        /// <summary>kind：sleep 睡觉 / routine 先按顺序做固定的事，做完再自由 / free 自由</summary>
        [System.Serializable]
        public class Block
        {
            public string label;
            [Tooltip("从几点（小时，可以带小数，例如 7.5 = 7:30）")]
            public float from;
            [Tooltip("到几点（比 from 小 = 跨过午夜）")]
            public float to;
            [Tooltip("sleep 睡觉 / routine 先按顺序做固定的事，做完再自由 / free 自由")]
            public string kind = "free";
            [Tooltip("固定流程：一行一个活动；「活动?0.5」= 这一天有一半的机会做")]
            [TextArea(2, 8)]
            public string routine = "";
            [Tooltip("自由时间可以挑的活动：「活动:权重」用 | 隔开，例如 Study:3|Computer:2|Drink")]
            [TextArea(1, 4)]
            public string choices = "";

            /// <summary>
            /// Ranges are half-open, with the end excluded. When from &gt; to the range wraps
            /// midnight, so for 23.5→7.5 the hour 2 matches but 7.5 does not. When from == to, the
            /// first branch can never be true, so the block is empty.
            /// </summary>
            public bool Contains(float hour)
                => from <= to ? (hour >= from && hour < to) : (hour >= from || hour < to);

            /// <summary>离这一段结束还剩多少小时（从现在的 hour 往后数）</summary>
            public float HoursLeft(float hour) => Mathf.Repeat(to - hour, 24f);
        }

        public List<Need> needs = new List<Need>();
        public List<Block> blocks = new List<Block>();

        [Header("需求回升")]
        [Tooltip("做一个活动时，它满足的需求每（游戏）分钟回升多少（最多按这个活动平时的时长算）")]
        public float gainPerMinute = 1.2f;
        [Tooltip("睡觉时精力每小时回升多少")]
        public float sleepEnergyPerHour = 14f;

        [Header("做完的收获")]
        [Tooltip("做完某件事额外加需求，一行一条：「活动: 需求+数值」，例如 ChangeClothes: hygiene+45")]
        [TextArea(1, 4)]
        public string bonus = "ChangeClothes: hygiene+45";

        [Header("补上没做完的")]
        [Tooltip("固定流程（三餐等）没做完：只补最近结束的那一段，而且结束不超过这么多小时")]
        public float carryHours = 3f;

        [Header("急需")]
        [Tooltip("需求太低时优先做的事，一行一条：「需求<阈值: 活动,活动」，例如 hunger<25: Cook,Eat")]
        [TextArea(2, 6)]
        public string urgent = "";

        [Header("番茄钟")]
        [Tooltip("专注时陪你做的事（用 | 隔开，每轮挑一个）")]
        public string focusActivities = "Study|Computer";
        [Tooltip("休息时做的事（活动:权重）")]
        public string breakActivities = "Stretch:2|Drink|Window|Sing|FloorRelax";
        [Tooltip("完成一轮专注后先做这个（为你鼓掌）")]
        public string cheerActivity = "Cheer";

        /// <summary>
        /// Scans in list order, so if ranges overlap the earlier block wins. Null entries are
        /// skipped, and null is returned when no block covers the hour.
        /// </summary>
        public Block BlockAt(float hour)
        {
            foreach (var b in blocks) if (b != null && b.Contains(hour)) return b;
            return null;
        }

        /// <summary>
        /// Matches the id exactly and case-sensitively, and returns the first match or null.
        /// </summary>
        public Need FindNeed(string id)
        {
            foreach (var n in needs) if (n != null && n.id == id) return n;
            return null;
        }

        /// <summary>把「活动A:3|活动B:2|活动C」拆成 (名字, 权重) 列表</summary>
        public static List<KeyValuePair<string, float>> Weighted(string s)
        {
            var list = new List<KeyValuePair<string, float>>();
            if (string.IsNullOrEmpty(s)) return list;
            // Commas and newlines also act as separators, so "A,B" and a multi-line list parse the
            // same way as "A|B".
            foreach (var part in s.Split(new[] { '|', '\n', ',' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                var p = part.Trim();
                if (p.Length == 0) continue;
                // Only the first colon counts, so for "Tidy:2" i = 4, which gives the name "Tidy"
                // and the weight 2.
                var i = p.IndexOf(':');
                float w = 1f;
                // The weight must parse with the invariant culture, which means "." is the decimal
                // point. If it does not parse, the whole text including the colon stays as the
                // name with weight 1, so "Stretch:x" becomes ("Stretch:x", 1). A leading colon (i
                // == 0) is treated the same way.
                if (i > 0 && float.TryParse(p.Substring(i + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var ww)) { w = ww; p = p.Substring(0, i); }
                // Trimming again removes spaces before the colon, so "Study :3" still yields
                // "Study".
                list.Add(new KeyValuePair<string, float>(p.Trim(), w));
            }
            return list;
        }

        /// <summary>
        /// Shorthand builder that keeps the default need table compact.
        /// </summary>
        static Need N(string id, string label, string s, float start, float decay, float sleep)
            => new Need { id = id, label = label, shortLabel = s, start = start, decayPerHour = decay, sleepFactor = sleep };

        /// <summary>
        /// Shorthand builder for a block row. Routine lines are separated by "\n".
        /// </summary>
        static Block B(string label, float from, float to, string kind, string routine, string choices)
            => new Block { label = label, from = from, to = to, kind = kind, routine = routine, choices = choices };

        /// <summary>
        /// 把需求、时间段、急需、回升、收获和番茄钟都设回默认值。
        /// </summary>
        public void FillDefaults()
        {
            // Replaces the list rather than merging, so any needs already edited in the asset are
            // discarded. Energy's sleep factor is 0, unlike all the others.
            needs = new List<Need>
            {
                // start = 刚开始时的值；decay = 醒着每小时掉多少；sleep = 睡着时掉得慢的倍数
                N("hunger", "饱腹", "饱", 70f, 7f, 0.4f),
                N("energy", "精力", "精", 80f, 5f, 0f),
                N("fun", "开心", "乐", 70f, 6f, 0.2f),
                N("focus", "学习的劲头", "学", 60f, 6f, 0.3f),
                N("hygiene", "清爽", "净", 80f, 3f, 0.5f),
                N("social", "想说话", "聊", 70f, 4f, 0.3f),
            };

            // These ranges tile the whole day with no gaps: the wrapped 23.5→7.5 block is followed
            // by blocks that each end where the next one starts, back to 23.5. So with these
            // defaults BlockAt finds a block for every hour in [0, 24).
            blocks = new List<Block>
            {
                B("睡觉", 23.5f, 7.5f, "sleep", "", ""),
                B("起床后", 7.5f, 9f, "routine", "Stretch\nChangeClothes\nCook\nEat", "Window|PhoneBed|Drink"),
                B("上午", 9f, 12f, "free", "", "Study:3|Computer:2|Drink|Stretch|Window|Tidy:2"),
                B("午饭", 12f, 13.25f, "routine", "Cook\nEat", "PhoneBed|Window|Tidy:2"),
                B("午休", 13.25f, 14f, "free", "", "DeskNap:2|FloorRelax|PhoneBed"),
                B("下午", 14f, 17.5f, "free", "", "Study:3|Computer:2|Drink|Stretch|Window|Sing|Tidy:2"),
                B("傍晚", 17.5f, 18.5f, "routine", "Shopping?0.5", "Window:2|PhoneCall|Sing|FloorRelax"),
                B("晚饭", 18.5f, 19.5f, "routine", "Cook\nEat", "PhoneBed|Tidy:2"),
                B("晚上", 19.5f, 22.75f, "free", "", "Game:2|PhoneBed:2|Computer|Sing|Window|FloorRelax|PhoneCall|Drink|Tidy:2"),
                B("睡前", 22.75f, 23.5f, "routine", "Tidy\nChangeClothes", "PhoneBed|Window"),
            };

            // 需求太低时先做的事
            urgent = "hunger<25: Cook,Eat\nenergy<15: DeskNap\nhygiene<20: ChangeClothes";

            // Resets to the same values as the field initializers, so a filled asset matches a
            // freshly created one.
            gainPerMinute = 1.2f;
            bonus = "ChangeClothes: hygiene+45";
            carryHours = 3f;
            sleepEnergyPerHour = 14f;

            focusActivities = "Study|Computer";
            breakActivities = "Stretch:2|Drink|Window|Sing|FloorRelax";
            cheerActivity = "Cheer";
        }
    }
}
