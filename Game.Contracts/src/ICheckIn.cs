/*
 * Contract for a single check-in prompt: while Asking is true, callers show Title, Sub and
 * Options, then pass the chosen button's index to Answer.
 */
namespace Game.Contracts
{
    /// 补记昨日：云端整理出的一句开放提问 + 三个按钮。
    /// 取消、关机或离日界时静默放弃；每条目都没有场景也可答，弹窗不绑定云端组件。
    public interface ICheckIn
    {
        bool Asking { get; }
        string Title { get; }
        string Sub { get; }       // 正文："9月12日没有日记。最近重几件事？"
        string[] Options { get; } // 三个按钮的文案
        int Version { get; }      // 换了一句之后 +1（供需要的实现重画）
        void Answer(int i);
    }
}
