/*
 * Parallel arrays pair sticker ids with labels by index, so both must keep the same order and
 * length; an unknown or null id gets an empty label.
 */
namespace Game.Contracts
{
    // 贴纸：晚安不想只是一行字；暖一点又不必肉麻。
    public static class Stickers
    {
        public static readonly string[] Ids = { "jiayou", "heart", "hug", "yay", "night", "tea", "pat", "ok" };
        public static readonly string[] Labels = { "加油", "比心", "抱抱", "好耶！", "晚安", "喝杯茶", "摸摸头", "收到" };
        public static string Label(string id)
        {
            int i = System.Array.IndexOf(Ids, id);
            return i < 0 ? "" : Labels[i];
        }
    }
}
