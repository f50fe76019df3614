namespace Game.Contracts
{
    // 到访通知：Entity 抵达房间时飞进一张卡、常驻最近。
    // 内容与走入同一剧情；已读走确认弹窗。
    public struct MessageArrived
    {
        public string id;
        public string from;     // 「Entity」
        public string body;
        /// <summary>
        /// kind is a plain string, so a new value needs no contract change, but the compiler will
        /// not catch a misspelt one.
        /// </summary>
        public string kind;     // morning · night · sofa · bedwitness
    }

    // 回赠贴纸：属通知层而非备忘，与 Memo system 正交，分成独立事件类型。
    public struct MessageReplied
    {
        public string id;       // 贴纸 msg id
        public string label;    // ≤4 字，如「加油」
        public string ask;      // 她一句轻问（≤20 字）
        public bool warm;
    }

    public struct DiaryView
    {
        public string day;
        public string title;
        public string text;
        public string photo;
    }
}
