// Stand-in for UnityEngine.InputSystem (not Unity's code): only what the project calls.
// Key, mouse and touch state are fed by the host's "key", "mouse" and "click" commands (EngineHost.Execute).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Only these keys exist, and their numbers differ from the Input System's Key, where None is 0
    /// and Space is 1, so a key cast to int does not match the real enum.
    /// </summary>
    public enum Key
    {
        Space, Enter, Tab, LeftBracket, RightBracket,
        A, B, C, E, F, G, H, I, K, L, M, N, O, P, R, T, V, X, Y,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, LeftCtrl, Escape, LeftArrow, RightArrow, F1
    }

    public partial class Keyboard
    {
        static readonly Keyboard instance = new Keyboard();
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        public static Keyboard current => instance;

        public KeyControl this[Key key] { get { if (!keys.TryGetValue(key, out var k)) keys[key] = k = new KeyControl(); return k; } }
        internal void ResetState() => keys.Clear();

        public KeyControl aKey => this[Key.A]; public KeyControl bKey => this[Key.B]; public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F]; public KeyControl gKey => this[Key.G]; public KeyControl hKey => this[Key.H];
        public KeyControl iKey => this[Key.I]; public KeyControl kKey => this[Key.K]; public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M]; public KeyControl nKey => this[Key.N]; public KeyControl oKey => this[Key.O];
        public KeyControl rKey => this[Key.R]; public KeyControl tKey => this[Key.T]; public KeyControl vKey => this[Key.V];
        public KeyControl xKey => this[Key.X]; public KeyControl yKey => this[Key.Y]; public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2]; public KeyControl digit3Key => this[Key.Digit3]; public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl f1Key => this[Key.F1]; public KeyControl escapeKey => this[Key.Escape]; public KeyControl spaceKey => this[Key.Space];
        public KeyControl tabKey => this[Key.Tab]; public KeyControl leftArrowKey => this[Key.LeftArrow]; public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl leftBracketKey => this[Key.LeftBracket]; public KeyControl rightBracketKey => this[Key.RightBracket]; public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public ButtonControl shiftKey => new EitherControl(leftShiftKey, rightShiftKey);

        sealed class EitherControl : ButtonControl
        {
            readonly ButtonControl[] parts;
            public EitherControl(params ButtonControl[] parts) { this.parts = parts; }
            public override bool isPressed => Array.Exists(parts, p => p.isPressed);
            public override bool wasPressedThisFrame => Array.Exists(parts, p => p.wasPressedThisFrame);
        }
    }

    public partial class Mouse
    {
        static Mouse instance = new Mouse();
        public static Mouse current => instance;
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        internal static void ResetState() => instance = new Mouse();
    }

    /// <summary>The touch screen of Android and iPhone (null elsewhere): the host's pointer presses it.</summary>
    public partial class Touchscreen
    {
        static Touchscreen instance = new Touchscreen();
        public static Touchscreen current => Application.isMobilePlatform ? instance : null;
        public TouchControl primaryTouch { get; } = new TouchControl();
        internal static void ResetState() => instance = new Touchscreen();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class ButtonControl
    {
        internal bool down;
        internal int downFrame = -1;
        public virtual bool isPressed => down;
        public virtual bool wasPressedThisFrame => downFrame == Time.frameCount;
        internal void Set(bool pressed)
        {
            if (pressed == down) return;
            down = pressed;
            if (pressed) downFrame = Time.frameCount;
        }
    }
    public partial class KeyControl : ButtonControl { }
    public partial class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }
    public partial class TouchControl
    {
        public ButtonControl press { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
    }
}

namespace UnityEngine
{
    public enum KeyCode { Return = 13, KeypadEnter = 271 }
}
