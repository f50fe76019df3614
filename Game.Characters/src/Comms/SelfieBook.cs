/*
 * Holds fixed text for a selfie message: two caption pools, and for each mood three reply choices
 * with matching reaction rows that are looked up by the index of the chosen reply.
 */
namespace Game.Characters.Comms
{
    /// <summary>
    /// Rusk 发自拍时的台词库：一句配文、三个回应选项、以及按选中的回应给出的回复。
    /// </summary>
    public static class SelfieBook
    {
        /// <summary>
        /// Caption pool for the cute mood, with six entries.
        /// </summary>
        public static readonly string[] Cute =
        {
            "刚刚自拍了一张，给你看～",
            "今天的我，打几分？",
            "窗边的光好好看，就拍了。",
            "拍了好几张，这张最满意。",
            "（举着相机找了半天角度）……好了！",
            "这身衣服今天第一次穿，怎么样？",
        };

        /// <summary>
        /// Holds three reply choices; index i selects row i of CuteReacts, so the two arrays must
        /// keep the same order and count.
        /// </summary>
        public static readonly string[] CuteReplies =
        {
            "超可爱",
            "一百分",
            "再来一张",
        };

        /// <summary>同时点评「三个回应」——选哪个 Rusk 就按哪个说。和回应选项同序。</summary>
        public static readonly string[][] CuteReacts =
        {
            new[] { "嘿嘿……被夸了。", "知道啦知道啦～（其实很开心）", "那我把它设成今天的头像。" },
            new[] { "一百分！那我要奖励。", "满分的话……下次还拍给你。", "你给分好宽松哦。" },
            new[] { "贪心。……好吧，下次。", "再来一张要等我心情好的时候。", "那你也要给我拍一张。" },
        };

        /// <summary>
        /// Caption pool for the flirty mood, with seven entries.
        /// </summary>
        public static readonly string[] Flirty =
        {
            "这张……只给你看哦。",
            "猜猜我拍的时候在想谁？",
            "好看吗？说实话。",
            "嘘——偷偷拍的，不许给别人看。",
            "今晚的我，有没有一点点不一样？",
            "镜头离得好近……你那边也是这么近吗？",
            "拍了一张有点害羞的，删掉之前先发给你。",
        };

        public static readonly string[] FlirtyReplies =
        {
            "心跳漏了一拍",
            "好看到犯规",
            "想见你",
        };

        /// <summary>
        /// Row i answers FlirtyReplies[i], and each row holds three alternative reactions, so this
        /// array must follow the order of the replies.
        /// </summary>
        public static readonly string[][] FlirtyReacts =
        {
            new[] { "……那就好。我也是。", "真的？那我没白拍。", "漏掉的那一拍，记在我账上。" },
            new[] { "犯规的是你的嘴。", "那……罚你今天早点睡、梦里见。", "哼哼，我知道。" },
            new[] { "我也想。……等补给船再快一点。", "那就多陪我专注一轮，就当见面了。", "……我在窗边，你抬头看看。" },
        };
    }
}
