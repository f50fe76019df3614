using System.Collections.Generic;
using UnityEngine;

namespace Game.Core
{
    /// <summary>
    /// 界面要显示的状态（只存数据，画由 HudView / GameHudView 来）。
    /// Keys start with "NN " so the sorted order is the display order; a null text removes the line.
    /// </summary>
    public static class Hud
    {
        static readonly SortedDictionary<string, string> lines = new SortedDictionary<string, string>(System.StringComparer.Ordinal);
        static readonly SortedDictionary<string, string> help = new SortedDictionary<string, string>(System.StringComparer.Ordinal);

        /// <summary>状态行（调试用），按 key 排序。</summary>
        public static IEnumerable<KeyValuePair<string, string>> Lines => lines;
        /// <summary>F1 的按键提示，按 key 排序。</summary>
        public static IEnumerable<KeyValuePair<string, string>> Help => help;

        public static string ToastText { get; private set; }
        /// <summary>Time.unscaledTime until which the toast shows.</summary>
        public static float ToastUntil { get; private set; }

        /// <summary>隐藏整个界面（H）。</summary>
        public static bool Clean { get; set; }
        /// <summary>显示帮助（F1）。</summary>
        public static bool ShowHelp { get; set; }
        /// <summary>跃迁闪白 0..1。</summary>
        public static float Flash { get; set; }

        public static void SetLine(string key, string text) => Set(lines, key, text);
        public static void SetHelp(string key, string text) => Set(help, key, text);

        static void Set(SortedDictionary<string, string> map, string key, string text)
        {
            if (text == null) map.Remove(key);
            else map[key] = text;
        }

        /// <summary>弹一句提示。忙碌模式下不弹。</summary>
        public static void Toast(string text, float seconds = 2.5f)
        {
            if (Modes.Busy) return;
            ToastAlways(text, seconds);
        }

        /// <summary>弹一句提示，忙碌模式也弹（模式切换本身的反馈）。</summary>
        public static void ToastAlways(string text, float seconds = 2.5f)
        {
            ToastText = text;
            ToastUntil = Time.unscaledTime + seconds;
        }

        internal static void Reset()
        {
            lines.Clear();
            help.Clear();
            ToastText = null;
            ToastUntil = 0f;
            Clean = ShowHelp = false;
            Flash = 0f;
        }
    }
}
