/*
 * Payload structs sent when the date, the account, the destination or the credit balance changes,
 * when the assistant finishes an action, or when the character says a line.
 */
using System;

namespace Game.Contracts
{
    public struct DateChanged
    {
        public DateTime date;
        public DateTime previous;
    }
    public struct AccountChanged { public bool signedIn; }   // 帐号就绪 / 变更

    public struct DestinationChanged
    {
        public string id;
        public bool arrived;   // false：出发（身后在淡出），true：抵达
    }

    public struct CreditsChanged
    {
        public int balance;   // 常驻本机记录
        public int delta;     // 可正可负：急送旅行为 -10
        public string reason; // 如 "在一起 186 天 · 纪念奖励"（账单）
    }
    /// <summary>
    /// Unlike the event structs, this one is marked Serializable, so Unity serialisation such as
    /// JsonUtility can write it as a history row.
    /// </summary>
    [System.Serializable] public struct CreditEntry { public string time; public int amount; public int balance; public string reason; }

    public struct AssistantActed { public string action; public string value; public bool ok; }  // 按需 AI 刚做完一件事

    public struct CharacterSaid
    {
        public string text;
        public float seconds;
    }
}
