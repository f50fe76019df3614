/*
 * Draws an IMGUI overlay of status lines and help taken from Hud. In legacy mode it also draws a
 * pomodoro panel with controls, a help hint and a toast. Update flips Hud's help and clean flags
 * from input. OnGUI rebuilds the styles when the screen height changes, then lays items out top to
 * bottom with a running y offset. All sizes scale with the window height and never drop below the
 * 1080p size.
 */
using Game.Contracts;
using Game.Core;
using UnityEngine;

namespace Game.Presentation
{
    /// <summary>最小化调试界面：左上一排状态行 + 番茄钟计时面板 + 可开关的帮助。
    /// 先用 IMGUI（OnGUI）——灰盒阶段够用，换正式界面时整个替换这个组件就行，
    /// 它只读 <see cref="Hud"/> / <see cref="Services"/> 里的服务，不碰别的代码。</summary>
    public sealed class HudView : MonoBehaviour
    {
        [Tooltip("一直显示左上角的调试状态行（关掉 = 只在 F1 时显示）")]
        public bool showLines = true;

        [Tooltip("画旧的番茄钟面板 / 提示 / F1 提示（没有正式界面时）")]
        public bool legacyWidgets = true;

        GUIStyle line, big, small, toast, panel, button;
        float scale = 1;

        private void Update()
        {
            if (GameInput.Pressed("hud.help"))
                Hud.ShowHelp = !Hud.ShowHelp;
            if (GameInput.Pressed("hud.clean"))
                Hud.Clean = !Hud.Clean;
        }

        void Styles()
        {
            // 窗口越高字越大（1080p ≈ 原来的大小）：这个值每帧都在变（比如最大化窗口）
            // 所以每帧检查，变了才重建。
            scale = Mathf.Max(1f, Screen.height / 1080f);
            // Styles are rebuilt only when the rounded line size changes. For example, going from
            // 1080 to 1440 pixels high changes scale from 1 to about 1.33 and the font size from
            // 15 to 20.
            if (line != null && Mathf.Approximately(line.fontSize, Mathf.RoundToInt(15 * scale)))
                return;
            line = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(15 * scale), richText = true };
            line.normal.textColor = new Color(1, 1, 1, 0.92f);
            small = new GUIStyle(line) { fontSize = Mathf.RoundToInt(14 * scale), alignment = TextAnchor.MiddleCenter };
            big = new GUIStyle(line) { fontSize = Mathf.RoundToInt(40 * scale), alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            toast = new GUIStyle(line) { fontSize = Mathf.RoundToInt(20 * scale), alignment = TextAnchor.MiddleCenter };
            panel = new GUIStyle(GUI.skin.box);
            button = new GUIStyle(GUI.skin.button) { fontSize = Mathf.RoundToInt(15 * scale) };
        }

        void OnGUI()
        {
            // Clean hides everything this component draws, including the pomodoro panel and
            // toasts.
            if (Hud.Clean)
                return;
            Styles();
            // Legacy mode starts at the top-left corner. Otherwise the lines start a quarter of
            // the way across and 16% of the way down the screen.
            float x = legacyWidgets ? 12 * scale : Screen.width * 0.25f;
            float y = legacyWidgets ? 10 * scale : Screen.height * 0.16f;
            // Status lines appear when the always-on setting is true or whenever help is open.
            if (showLines || Hud.ShowHelp)
                foreach (var kv in Hud.Lines)
                {
                    Shadowed(new Rect(x, y, Screen.width * 0.6f, 22 * scale), kv.Value, line);
                    y += 20 * scale;
                }
            if (Hud.ShowHelp)
                // 帮助（F1）：运行时按键提示——全部来自 Hud.Help（各模块 SetHelp 登记）。
            {
                y += 10 * scale;
                foreach (var kv in Hud.Help)
                {
                    Shadowed(new Rect(x, y, Screen.width * 0.7f, 22 * scale), kv.Value, line);
                    y += 20 * scale;
                }
            }
            else if (legacyWidgets)
                Shadowed(new Rect(12 * scale, Screen.height - 30 * scale, 400 * scale, 22 * scale), "F1 帮助", line);
            if (!legacyWidgets)
                return;
            Pomodoro();
            // The toast uses unscaled time, so it still expires when game time is paused or
            // slowed.
            if (Time.unscaledTime < Hud.ToastUntil && !string.IsNullOrEmpty(Hud.ToastText))
                Shadowed(new Rect(0, Screen.height * 0.82f, Screen.width, 40 * scale), Hud.ToastText, toast);
        }

        /// <summary>右上角的番茄钟面板：阶段 · 倒计时 · 今天完成了几个 · 开始 / 暂停 / 跳过 / 停止。</summary>
        void Pomodoro()
        {
            // Without a registered IPomodoro service, no panel is drawn.
            var p = Services.Get<IPomodoro>();
            if (p == null)
                return;
            float w = 260 * scale, h = 150 * scale;
            var r = new Rect(Screen.width - w - 16 * scale, 16 * scale, w, h);
            GUI.Box(r, GUIContent.none, panel);
            string head = p.Phase == PomodoroPhase.Idle ? "番茄钟"
                : p.Phase == PomodoroPhase.Focus ? "专注中"
                : p.Phase == PomodoroPhase.LongBreak ? "长休息" : "休息一下";
            if (p.Paused)
                head += "（暂停）";
            GUI.Label(new Rect(r.x, r.y + 6 * scale, w, 22 * scale), head, small);
            // Remaining seconds round up; for example, 61.2 becomes 62 and shows as 01:02.
            int sec = Mathf.CeilToInt(p.Phase == PomodoroPhase.Idle ? 0 : p.Remaining);
            GUI.Label(new Rect(r.x, r.y + 26 * scale, w, 50 * scale),
                p.Phase == PomodoroPhase.Idle ? "--:--" : $"{sec / 60:00}:{sec % 60:00}", big);
            GUI.Label(new Rect(r.x, r.y + 78 * scale, w, 20 * scale), $"今天完成 {p.Completed} 个", small);
            // The three buttons share the width minus 30, which leaves a 10-unit margin on each
            // side and 5-unit gaps between buttons, all scaled.
            float bw = (w - 30 * scale) / 3;
            float by = r.y + h - 40 * scale, bh = 30 * scale;
            // Idle shows a single full-width start button and returns before the other three are
            // drawn.
            if (p.Phase == PomodoroPhase.Idle)
            {
                if (GUI.Button(new Rect(r.x + 10 * scale, by, w - 20 * scale, bh), "开始专注", button))
                    p.StartFocus();
                return;
            }
            if (GUI.Button(new Rect(r.x + 10 * scale, by, bw, bh), p.Paused ? "继续" : "暂停", button))
            {
                if (p.Paused)
                    p.Resume();
                else
                    p.Pause();
            }
            if (GUI.Button(new Rect(r.x + 15 * scale + bw, by, bw, bh), "跳过", button))
                p.Skip();
            if (GUI.Button(new Rect(r.x + 20 * scale + bw * 2, by, bw, bh), "停止", button))
                p.Stop();
        }

        /// <summary>
        /// Draws a dark copy one pixel down and to the right, then the text on top. The style's
        /// colour is put back in between because the style objects are shared.
        /// </summary>
        static void Shadowed(Rect r, string text, GUIStyle style)
        {
            var c = style.normal.textColor;
            style.normal.textColor = new Color(0, 0, 0, 0.7f);
            GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), text, style);
            style.normal.textColor = c;
            GUI.Label(r, text, style);
        }
    }
}
