/*
 * Static table of ambient lines keyed by activity id, plus fixed line sets for focus sessions. For
 * and Pick choose one line uniformly with the caller's System.Random and return null when there is
 * nothing to say.
 */
using System;
using System.Collections.Generic;

namespace Game.Characters.Life
{
    /// <summary>她干一件事时可能说的话（环境气泡，自动、自然的）—— 按活动分，没按角色分，换角色话也对。
    /// 气泡颜色由 SpeechBubble 按说话角色的 speechColor 决定（Bind 之后自动生效）。</summary>
    public static class LifeLines
    {
        /// <summary>
        /// Keys are matched with the default ordinal, case-sensitive comparer, so an activity id
        /// must match exactly or For returns null.
        /// </summary>
        static readonly Dictionary<string, string[]> lines = new Dictionary<string, string[]>
        {
            { "WakeUp",       new[] { "唔……早上好。", "再睡五分钟……好吧，起来了。", "新的一天～" } },
            { "Stretch",      new[] { "伸个懒腰～", "坐太久了，活动一下。", "嗯——舒服。" } },
            { "ChangeClothes",new[] { "换身衣服。", "今天穿哪件呢？" } },
            { "Cook",         new[] { "做点好吃的吧。", "今天吃什么呢……", "开火啦。" } },
            { "Eat",          new[] { "开动了！", "好香～", "嗯，味道不错。" } },
            { "Window",       new[] { "外面的地球好漂亮。", "看看风景。", "云在慢慢移动呢。", "下面现在是白天吧。" } },
            { "PhoneBed",     new[] { "刷一会儿手机。", "看看有什么新消息。" } },
            { "PhoneCall",    new[] { "给家里打个电话。", "喂？是我～" } },
            { "Drink",        new[] { "喝口水。", "该补充水分了。" } },
            { "Study",        new[] { "开始写作业。", "这道题有点难……", "认真一点！" } },
            { "Computer",     new[] { "用一下电脑。", "整理一下资料。" } },
            { "Game",         new[] { "玩一会儿游戏！", "就玩一局……" } },
            { "Tidy",         new[] { "收拾一下房间。", "东西放回原位。" } },
            { "DeskNap",      new[] { "眯一会儿……", "有点困了。" } },
            { "FloorRelax",   new[] { "发会儿呆。", "什么都不想，放空一下。" } },
            { "Sing",         new[] { "啦啦啦～", "哼首歌吧。" } },
            { "Shopping",     new[] { "出门买点东西。", "冰箱快空了。" } },
            { "Sleep",        new[] { "晚安～", "今天也辛苦了。", "关灯睡觉。" } },
            { "Cheer",        new[] { "完成一轮！你好棒！", "辛苦啦～" } },
        };

        /// <summary>
        /// Fixed line sets not tied to an activity, chosen from with Pick.
        /// </summary>
        public static readonly string[] FocusStart = { "好，一起专注吧！", "我也来学习。", "加油，我陪着你。" };
        public static readonly string[] RoundDone = { "完成一轮！辛苦啦～", "做得好！休息一下吧。", "厉害！喝口水吧。" };
        public static readonly string[] BreakOver = { "休息结束，继续加油！", "再来一轮吧。" };
        public static readonly string[] Stopped = { "今天就到这里吧。", "辛苦了～" };

        /// <summary>
        /// Returns null for a null id, an unknown id or an empty array; rng.Next(n) gives an index
        /// from 0 to n-1, so "Window" with four lines picks index 0 to 3.
        /// </summary>
        public static string For(string activityId, Random rng)
        {
            return activityId != null && lines.TryGetValue(activityId, out var opts) && opts.Length > 0
                ? opts[rng.Next(opts.Length)] : null;
        }

        /// <summary>
        /// Returns null for an empty array; otherwise any entry is equally likely.
        /// </summary>
        public static string Pick(string[] opts, Random rng) { return opts.Length > 0 ? opts[rng.Next(opts.Length)] : null; }
    }
}
