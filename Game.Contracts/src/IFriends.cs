/*
 * Plain data rows for private chat: Friend holds one contact with an unread count and a preview of
 * the last message, and ChatLine holds one message with its timestamp.
 */
namespace Game.Contracts
{
    // 私聊：好友与会话中的一行。
    public sealed class Friend
    {
        public string id, nick, code, tagline, last;
        public bool ai, lastMine;
        public long lastTs;   // 会话最后一条的时刻
        public int unread;
        public int avatar;    // 头像编号 0–7：纯装饰，同一套不同色，不传人像
    }

    public sealed class ChatLine
    {
        public long id, ts;
        public bool mine;
        public string text;
    }
}
