/*
 * Holds the active theme index and parallel tables of display names, USS class names and fill
 * colours; Fill reads the colour for the clamped index, and Rest is a fixed colour independent of
 * the theme.
 */
using UnityEngine;

namespace Game.Presentation.UI
{
    /// <summary>
    /// 主题：当前索引决定填充色与对应的样式类。
    /// </summary>
    public static class UiTheme
    {
        public static readonly string[] Names = { "雾白", "暖杏", "雾蓝" };
        /// <summary>
        /// Same order as Names and fills; index 0 adds no style class.
        /// </summary>
        public static readonly string[] Classes = { "", "theme-warm", "theme-dusk" };

        private static readonly Color[] fills =
        {
            new Color(0.957f, 0.784f, 0.596f), // #F4C898
            new Color(0.933f, 0.698f, 0.463f), // #EEB276
            new Color(0.627f, 0.722f, 0.863f)  // #A0B8DC
        };

        /// <summary>
        /// Not range-checked here; only Fill clamps it.
        /// </summary>
        public static int Index = 0;

        /// <summary>
        /// Out-of-range indices are clamped, so 5 gives the last colour and -1 the first.
        /// </summary>
        public static Color Fill => fills[Mathf.Clamp(Index, 0, fills.Length - 1)];

        public static readonly Color Rest = new Color(0.620f, 0.840f, 0.660f);
    }
}
