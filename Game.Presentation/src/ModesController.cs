/*
 * Turns the Modes flags into real effects. Each frame, Update compares the wanted busy, low-power
 * and mini-window states with what was last applied, and calls ApplyLow or ApplyMini only when one
 * changes. Both apply methods save the settings they overwrite into fields and put them back when
 * switched off and on disable; low power is also restored on quit. OnGUI adds a busy badge and, in
 * the mini window, an exit button. WinTop does the Windows positioning for the mini window.
 */
using System.Collections.Generic;
using Game.Contracts;
using Game.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Game.Presentation
{
    /// <summary>场景模式。
    ///
    /// 【我在忙】B：开了以后她不发消息、不弹提示，消息先攒着；结束时弹一条提示。
    ///
    /// 【低功耗】：降渲染比例 + 阴影距离减半 + 关 MSAA / 抗锯齿 + 关体积效果 + 30fps。
    ///
    /// 【小窗】M：480×270 的窗口，置顶钉在屏幕右下角，界面全部隐藏。</summary>
    public sealed class ModesController : MonoBehaviour
    {
        GameSettings settings;

        private void Awake()
        {
            // Modes state is loaded here, before this component's Start reads it.
            Modes.Load();
            settings = GetComponent<GameSettings>();
        }

        private void Start()
        {
            // Starting from the loaded busy state means no toast fires on the first frame.
            wasBusy = Modes.Busy;
            if (Modes.Low)
                ApplyLow(true);
            Hud.SetHelp("14 模式", "B：我在忙 开 / 关   M：小窗 开 / 关");
        }

        bool lowApplied;
        bool miniApplied;
        bool wasBusy;
        void OnDisable()
        {
            if (lowApplied)
                ApplyLow(false);
            if (miniApplied)
                ApplyMini(false);
        }

        void OnApplicationQuit()
        {
            if (lowApplied)
                ApplyLow(false);
        }

        private void Update()
        {
            // 番茄钟是否在专注阶段
            var tomato = Services.Get<IPomodoro>();
            // Refreshed every frame from the pomodoro phase, and false when no pomodoro service
            // exists.
            Modes.Focusing = tomato != null && tomato.Phase == PomodoroPhase.Focus;

            // The key toggles BusyManual. The toast below reacts to Busy by comparing it with its
            // value from the previous frame.
            if (GameInput.Pressed("mode.busy"))
                Modes.SetBusy(!Modes.BusyManual);
            if (GameInput.Pressed("mode.mini") && !GameHudView.IsWeb)
                Modes.SetMini(!Modes.Mini);
            if (Modes.Busy != wasBusy)
            {
                wasBusy = Modes.Busy;
                Hud.ToastAlways(Modes.Busy ? "我在忙：她不发消息、不弹提示，消息先攒着" : "「我在忙」结束了", 3);
            }
            // The wanted state lives in Modes and the applied state lives in these fields, so a
            // change from any source is picked up here within a frame.
            if (Modes.Low != lowApplied)
                ApplyLow(Modes.Low);
            // While the mini window is applied, Clean is reasserted every frame, so toggling it
            // elsewhere doesn't last.
            if (Modes.Mini != miniApplied)
                ApplyMini(Modes.Mini);
            // 小窗里不要别的 HUD。
            if (miniApplied)
                Hud.Clean = true;
        }

        void ApplyLow(bool on)
        {
            if (on == lowApplied)
                return; // 只在变化时跑
            lowApplied = on;
            if (!on)
            {
                // 恢复（原来存的值）
                if (urp)
                {
                    urp.renderScale = scale0;
                    urp.shadowDistance = shadow0;
                    urp.msaaSampleCount = msaa0;
                }
                foreach (var kv in aa0)
                    if (kv.Key)
                        kv.Key.antialiasing = kv.Value;
                aa0.Clear();
                foreach (var fxr in fx)
                    if (fxr)
                        fxr.enabled = true;
                fx.Clear();
                if (settings)
                    Application.targetFrameRate = GameSettings.ForegroundRate(settings.fps);
            }
            else
            {
                urp = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
                if (urp)
                {
                    scale0 = urp.renderScale;
                    shadow0 = urp.shadowDistance;
                    msaa0 = urp.msaaSampleCount;
                    // Min keeps a lower existing scale: 1.0 drops to 0.7, but 0.5 stays 0.5. A
                    // shadow distance of 50 becomes 25, and an MSAA count of 1 turns MSAA off.
                    urp.renderScale = Mathf.Min(scale0, 0.7f);
                    urp.shadowDistance = shadow0 * 0.5f;
                    urp.msaaSampleCount = 1;
                }
                // 关掉每个相机的抗锯齿（记下原来的设置）。
                aa0.Clear();
                foreach (var cam in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (cam.TryGetComponent<UniversalAdditionalCameraData>(out var d))
                    {
                        // Entries are keyed by camera data, so restoring sets each camera back to
                        // its own mode and skips any camera destroyed since.
                        aa0[d] = d.antialiasing;
                        d.antialiasing = AntialiasingMode.None;
                    }

                // 体积效果（光锥 + 灰尘）：按材质名找出来关掉
                fx.Clear();
                foreach (var r in FindObjectsByType<Renderer>(FindObjectsSortMode.None))
                {
                    var m = r.sharedMaterial;
                    // Only renderers that were enabled are disabled and recorded, so switching off
                    // re-enables just those.
                    if (m && ((m.name.StartsWith("Room_Volumetric") || m.name.StartsWith("Room_Dust")) && r.enabled))
                    {
                        r.enabled = false;
                        fx.Add(r);
                    }
                }

                Application.targetFrameRate = 30;
            }
            if (settings)
                settings.ApplyLive();
        }

        void ApplyMini(bool on)
        {
            if (on == miniApplied)
                return;
            miniApplied = on;

            if (on)
            {
                // The previous Clean value is saved so that leaving the mini window restores the
                // HUD as it was.
                cleanBefore = Hud.Clean;
                Hud.Clean = true;
                var director = FindFirstObjectByType<CameraDirector>();
                if (director)
                    director.SetAuto(true); // 小窗里不要手动换机位
                // In the editor only the HUD and camera change; the window size and position are
                // left alone.
                if (!Application.isEditor)
                {
                    w0 = Screen.width;
                    h0 = Screen.height;
                    mode0 = Screen.fullScreenMode;
                    Screen.SetResolution(miniSize.x, miniSize.y, FullScreenMode.Windowed);
                    // 先让 Unity 恢复窗口化，再落位（直接落位会跟它的内部窗口位置赛跑）。
                    Invoke(nameof(PinWindow), 0.3f);
                }
                Hud.ToastAlways("小窗：按 M 或点右上角回来", 3);
            }
            else
            {
                Hud.Clean = cleanBefore;
                if (!Application.isEditor)
                {
                    WinTop.Unpin();
                    if (settings)
                        settings.ApplyDisplay(); // 回到你偏好的大小
                    else
                        Screen.SetResolution(w0, h0, mode0);
                }
            }
        }

        /// <summary>
        /// Invoked 0.3 s after SetResolution. It keeps the size Unity set and only moves the
        /// window.
        /// </summary>
        void PinWindow() => WinTop.PinBottomRight(miniSize.x, miniSize.y);
        public Vector2Int miniSize = new(480, 270); // 16:9 的小窗：屏幕右下角常驻

        // —— OnGUI：忙碌徽标 + 小窗退出按钮。切到别的窗口时不响应按钮。
        GUIStyle chip, btn;

        void OnGUI()
        {
            if (chip == null)
            {
                chip = new GUIStyle(GUI.skin.box) { fontSize = 13, alignment = TextAnchor.MiddleCenter };
                chip.normal.textColor = new Color(1, 1, 1, 0.85f);
                btn = new GUIStyle(GUI.skin.button) { fontSize = 13 };
            }
            if (miniApplied)
            {
                // 退出按钮只在鼠标在窗口里时出现。
                Vector2 mp = Event.current.mousePosition; // 左上角原点的窗口坐标
                // Mouse coordinates are GUI coordinates with the origin at the top-left, so values
                // outside 0 to the screen size mean the pointer is outside the window.
                bool insideWindow = mp.x >= 0 && mp.y >= 0 && mp.x <= Screen.width && mp.y <= Screen.height;
                if (insideWindow && Application.isFocused && GUI.Button(new Rect(Screen.width - 92, 8, 84, 26), "退出小窗", btn))
                    Modes.SetMini(false);
                if (Modes.Busy)
                    GUI.Box(new Rect(8, 8, 64, 22), "我在忙", chip);
                return;
            }
            // Outside the mini window the badge respects Clean, while inside it the badge shows
            // regardless.
            if (Modes.Busy && !Hud.Clean)
                GUI.Box(new Rect(12, 12, 72, 24), "我在忙", chip);
        }

        // 低功耗 / 小窗进入前的值，退出时恢复
        bool cleanBefore;
        UniversalRenderPipelineAsset urp;
        float scale0, shadow0;
        int msaa0;
        int w0, h0;
        FullScreenMode mode0;
        readonly Dictionary<UniversalAdditionalCameraData, AntialiasingMode> aa0 = new();
        readonly List<Renderer> fx = new();
    }

    // 小窗置顶 / 定位（user32，只有这个文件用）。
    internal static class WinTop
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern System.IntPtr GetActiveWindow();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetWindowPos(System.IntPtr hWnd, System.IntPtr after, int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// These are the Win32 insert-after handles HWND_TOPMOST and HWND_NOTOPMOST, and the SWP
        /// flags that keep the size, keep the position and show the window.
        /// </summary>
        static readonly System.IntPtr TopMost = new(-1), NoTopMost = new(-2);
        const uint NoSize = 0x0001, NoMove = 0x0002, ShowWindow = 0x0040;

        public static void PinBottomRight(int w, int h)
        {
            var hwnd = GetActiveWindow();
            if (hwnd == System.IntPtr.Zero)
                return;
            var res = Screen.currentResolution; // 当前桌面分辨率
            // Example: on a 1920×1080 desktop, a 480×270 window lands at (1416, 738), which is 24
            // px from the right edge and 72 px from the bottom edge.
            SetWindowPos(hwnd, TopMost, res.width - w - 24, res.height - h - 72, 0, 0, NoSize | ShowWindow);
        }

        public static void Unpin()
        {
            var hwnd = GetActiveWindow();
            if (hwnd == System.IntPtr.Zero)
                return;
            // Drops the always-on-top state without moving or resizing the window.
            SetWindowPos(hwnd, NoTopMost, 0, 0, 0, 0, NoSize | NoMove | ShowWindow);
        }
    }
}
