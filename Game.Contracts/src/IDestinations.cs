namespace Game.Contracts
{
    // 世界互联。这是「离线钱包转账」的客户端形态：
    // Entity 旅行正式花掉 OdinCoin；AI 只规划下一站。现实账变目前只经 Debug/编辑器接口注入。
    public interface IDestinations
    {
        int Count { get; }
        int Current { get; }
        /// <summary>
        /// Id, Label, Blurb, Cost and Visited take an index from 0 to Count - 1, the same index Go
        /// and Plan take.
        /// </summary>
        string Id(int i);
        string Label(int i);
        string Blurb(int i);            // 墙上的介绍（≤30 汉字）
        int Cost(int i);                // 全价；常驻入住记录与实际扣费可按秋夜凭证减半
        bool Visited(int i);
        int Planned { get; }            // AI 自动规划的下一站；-1 未登记
        bool Warping { get; }           // 飞行中（Entity 整次移动期间为 true，缺席旅行的标本下同）
        /// <summary>
        /// Check for false before assuming payment or departure took place.
        /// </summary>
        bool Go(int i);                 // 支付并开始旅行
        bool Plan(int i);               // AI 规划下一站；不扣费、不移动
        void CancelPlan();
        void DebugDepartNow();          // 编辑器 / Debug 接口；不是玩家日常入口
    }
}
