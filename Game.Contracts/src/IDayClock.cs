namespace Game.Contracts
{
    // 1 real minute = 1 in-game day（DayClock system 实现）。
    // Hour: 0–24·本地自然时间；Day 只作相位积分（昼夜连续），不再是日界来源。
    public interface IDayClock
    {
        float Hour { get; }             // 本地时分 0–24（约 1 现实秒 = 1 游戏分钟）
        int Day { get; }                // 游戏内天序号；经校征换算后与现实日期对齐
        float Scale { get; }            // 相位倍率：1 = 昼夜跟在时针上；不改日历、成绩与冷却
        bool SyncedToRealTime { get; }  // false：该调过时针了（仍只是本地时分）
        void SetScale(float scale);     // 快进；开 App 时即恢复上次的倍率
        /// <summary>
        /// hour is on the same 0–24 scale as Hour, for example 18.5 for half past six in the
        /// evening.
        /// </summary>
        void JumpTo(float hour);        // 按下按钮立刻换昼夜
        void SyncToRealTime();          // 现实时分 ≡ Hour（光影校准）
    }
}
