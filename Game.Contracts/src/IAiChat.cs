using System;

namespace Game.Contracts
{
    // Entity 的对话能力（可插拔：本地关键词引擎 / 后端代理到 DeepSeek）。
    // 后端不换「谁说话」——回复仍走 CharacterRoot 的说话气泡与声线。
    public interface IAiChat
    {
        bool Available { get; }             // 当前是否可用（云端需 endpoint + playerId + subscribed）
        bool Waiting { get; }               // 上一条正在等回复
        string Notice { get; }              // 最近一次失败的原因（供 UI 显示 / 触发回退）
        bool Subscribed { get; }            // Store 或设备本地订阅包是否已授权云端对话
        bool Paywall { get; }               // 当前应引导订阅（试玩额度用尽 / 正在拉取权益）
        void RefreshSubscription();         // Play 重装或应用重启后恢复
        string PlayerId { get; }            // 本设备的稳定随机标识（UI 复制给制作者）
        /// <summary>
        /// Returns nothing. Progress shows in Waiting and failures in Notice, and the reply itself
        /// comes out through the character's speech bubble.
        /// </summary>
        void Send(string text);             // 玩家这一句
        void Typing();                      // 开口打字的一瞬（可能顺带生成一条时机提醒）
        void Report(string reply, string prompt, string reason, string persona, System.Action<bool> done);  // 上报一条回复（反哺人格）
    }
}
