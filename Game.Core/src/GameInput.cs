using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Game.Core
{
    /// <summary>
    /// 按“动作”读输入，不让各模块自己认键。键位（帮助文字里写的）：
    /// L 灯 · B 我在忙 · M 小窗 · F1 帮助 · H 隐藏界面 · Esc 收起 · P 呼机 · C 下一个机位 · Shift+C 自动切换。
    /// While a text field has focus no key action fires, so typing b or m changes no mode.
    /// </summary>
    public static class GameInput
    {
        /// <summary>输入框获得焦点时由界面设为 true。</summary>
        public static bool TextInputActive { get; set; }

        // Trigger: the action fires at the next Pressed, within two frames.
        static readonly Dictionary<string, int> triggered = new Dictionary<string, int>();

        /// <summary>这一帧该动作是否触发。</summary>
        public static bool Pressed(string action)
        {
            if (triggered.TryGetValue(action, out var frame))
            {
                triggered.Remove(action);
                if (Time.frameCount - frame <= 1) return true;
            }
            if (TextInputActive) return false;
            var kb = Keyboard.current;
            if (kb == null) return false;
            bool shift = kb.shiftKey.isPressed;
            switch (action)
            {
                case "lights.toggle": return kb[Key.L].wasPressedThisFrame;
                case "mode.busy": return kb[Key.B].wasPressedThisFrame;
                case "mode.mini": return kb[Key.M].wasPressedThisFrame;
                case "hud.help": return kb[Key.F1].wasPressedThisFrame;
                case "hud.clean": return kb[Key.H].wasPressedThisFrame;
                case "ui.close": return kb[Key.Escape].wasPressedThisFrame;
                case "ui.phone": return kb[Key.P].wasPressedThisFrame;
                case "camera.next": return !shift && kb[Key.C].wasPressedThisFrame;
                case "camera.auto": return shift && kb[Key.C].wasPressedThisFrame;
                default: return false;
            }
        }

        /// <summary>界面按钮代按一次键（房间灯、我在忙）。</summary>
        public static void Trigger(string action) => triggered[action] = Time.frameCount;

        /// <summary>这一帧点了一下屏幕（触屏；mouse 为 true 时鼠标左键也算）。</summary>
        public static bool Tapped(bool mouse = true)
        {
            var touch = Touchscreen.current;
            if (touch != null && touch.primaryTouch.press.wasPressedThisFrame) return true;
            return mouse && Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame;
        }

        /// <summary>某个界面窗口正按住指针（如拖滑条）。</summary>
        public static bool PointerCaptured
        {
            get
            {
                foreach (var doc in Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
                {
                    var panel = doc ? doc.rootVisualElement?.panel : null;
                    if (panel != null && panel.GetCapturingElement(PointerId.mousePointerId) != null) return true;
                }
                return false;
            }
        }

        internal static void Reset()
        {
            TextInputActive = false;
            triggered.Clear();
        }
    }
}
