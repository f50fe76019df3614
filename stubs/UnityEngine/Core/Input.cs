// Stand-in for UnityEngine.InputSystem and UnityEngine.Input (not Unity's code): only what the project calls.
// Key and mouse state are fed by the host's "key" and "mouse" commands (EngineHost.Execute).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus,
        NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6,
        Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public abstract partial class InputDevice { public bool added => true; }

    public partial class Keyboard : InputDevice
    {
        static readonly Keyboard instance = new Keyboard();
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        public static Keyboard current => instance;

        public KeyControl this[Key key] { get { if (!keys.TryGetValue(key, out var k)) keys[key] = k = new KeyControl(key); return k; } }
        internal void ResetState() => keys.Clear();

        public KeyControl aKey => this[Key.A]; public KeyControl bKey => this[Key.B]; public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D]; public KeyControl eKey => this[Key.E]; public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G]; public KeyControl hKey => this[Key.H]; public KeyControl iKey => this[Key.I];
        public KeyControl jKey => this[Key.J]; public KeyControl kKey => this[Key.K]; public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M]; public KeyControl nKey => this[Key.N]; public KeyControl oKey => this[Key.O];
        public KeyControl pKey => this[Key.P]; public KeyControl qKey => this[Key.Q]; public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S]; public KeyControl tKey => this[Key.T]; public KeyControl uKey => this[Key.U];
        public KeyControl vKey => this[Key.V]; public KeyControl wKey => this[Key.W]; public KeyControl xKey => this[Key.X];
        public KeyControl yKey => this[Key.Y]; public KeyControl zKey => this[Key.Z];
        public KeyControl digit0Key => this[Key.Digit0]; public KeyControl digit1Key => this[Key.Digit1]; public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3]; public KeyControl digit4Key => this[Key.Digit4]; public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6]; public KeyControl digit7Key => this[Key.Digit7]; public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl f1Key => this[Key.F1]; public KeyControl f2Key => this[Key.F2]; public KeyControl f3Key => this[Key.F3];
        public KeyControl f4Key => this[Key.F4]; public KeyControl f5Key => this[Key.F5]; public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7]; public KeyControl f8Key => this[Key.F8]; public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10]; public KeyControl f11Key => this[Key.F11]; public KeyControl f12Key => this[Key.F12];
        public KeyControl escapeKey => this[Key.Escape]; public KeyControl spaceKey => this[Key.Space]; public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab]; public KeyControl backspaceKey => this[Key.Backspace]; public KeyControl deleteKey => this[Key.Delete];
        public KeyControl leftArrowKey => this[Key.LeftArrow]; public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow]; public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftBracketKey => this[Key.LeftBracket]; public KeyControl rightBracketKey => this[Key.RightBracket];
        public KeyControl minusKey => this[Key.Minus]; public KeyControl equalsKey => this[Key.Equals];
        public KeyControl leftShiftKey => this[Key.LeftShift]; public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl]; public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftAltKey => this[Key.LeftAlt]; public KeyControl rightAltKey => this[Key.RightAlt];
        public ButtonControl shiftKey => new EitherControl(leftShiftKey, rightShiftKey);
        public ButtonControl ctrlKey => new EitherControl(leftCtrlKey, rightCtrlKey);
        public ButtonControl altKey => new EitherControl(leftAltKey, rightAltKey);
        public ButtonControl anyKey => new EitherControl(new List<KeyControl>(keys.Values).ToArray());

        sealed class EitherControl : ButtonControl
        {
            readonly ButtonControl[] parts;
            public EitherControl(params ButtonControl[] parts) { this.parts = parts; }
            public override bool isPressed => Array.Exists(parts, p => p.isPressed);
            public override bool wasPressedThisFrame => Array.Exists(parts, p => p.wasPressedThisFrame);
            public override bool wasReleasedThisFrame => Array.Exists(parts, p => p.wasReleasedThisFrame);
        }
    }

    public partial class Mouse : InputDevice
    {
        static Mouse instance = new Mouse();
        public static Mouse current => instance;
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        internal static void ResetState() => instance = new Mouse();
    }

    /// <summary>No touch screen in the stand-in: current is null.</summary>
    public partial class Touchscreen : InputDevice
    {
        public static Touchscreen current => null;
        public TouchControl primaryTouch { get; } = new TouchControl();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class ButtonControl
    {
        internal bool down;
        internal int downFrame = -1, upFrame = -1;
        public virtual bool isPressed => down;
        public virtual bool wasPressedThisFrame => downFrame == Time.frameCount;
        public virtual bool wasReleasedThisFrame => upFrame == Time.frameCount;
        public float ReadValue() => isPressed ? 1f : 0f;
        internal void Set(bool pressed)
        {
            if (pressed == down) return;
            down = pressed;
            if (pressed) downFrame = Time.frameCount; else upFrame = Time.frameCount;
        }
    }
    public partial class KeyControl : ButtonControl
    {
        public Key keyCode { get; }
        public KeyControl(Key key) { keyCode = key; }
    }
    public partial class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
        public float x => value.x;
        public float y => value.y;
    }
    public partial class TouchControl
    {
        public ButtonControl press { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
    }
}

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    /// <summary>The old input manager, reading the same state as InputSystem's Keyboard and Mouse.</summary>
    public static partial class Input
    {
        static readonly Dictionary<KeyCode, Key> map = new Dictionary<KeyCode, Key>
        {
            { KeyCode.Return, Key.Enter }, { KeyCode.KeypadEnter, Key.NumpadEnter }, { KeyCode.Escape, Key.Escape },
            { KeyCode.Space, Key.Space }, { KeyCode.Tab, Key.Tab }, { KeyCode.Backspace, Key.Backspace }, { KeyCode.Delete, Key.Delete },
            { KeyCode.LeftShift, Key.LeftShift }, { KeyCode.RightShift, Key.RightShift }, { KeyCode.LeftControl, Key.LeftCtrl },
            { KeyCode.RightControl, Key.RightCtrl }, { KeyCode.LeftAlt, Key.LeftAlt }, { KeyCode.RightAlt, Key.RightAlt },
            { KeyCode.UpArrow, Key.UpArrow }, { KeyCode.DownArrow, Key.DownArrow }, { KeyCode.LeftArrow, Key.LeftArrow }, { KeyCode.RightArrow, Key.RightArrow },
        };

        static ButtonControl Control(KeyCode k)
        {
            var m = Mouse.current;
            if (k == KeyCode.Mouse0) return m.leftButton;
            if (k == KeyCode.Mouse1) return m.rightButton;
            if (k == KeyCode.Mouse2) return m.middleButton;
            if (k >= KeyCode.A && k <= KeyCode.Z) return Keyboard.current[Key.A + (k - KeyCode.A)];
            if (k >= KeyCode.Alpha1 && k <= KeyCode.Alpha9) return Keyboard.current[Key.Digit1 + (k - KeyCode.Alpha1)];
            if (k == KeyCode.Alpha0) return Keyboard.current[Key.Digit0];
            if (k >= KeyCode.F1 && k <= KeyCode.F12) return Keyboard.current[Key.F1 + (k - KeyCode.F1)];
            return map.TryGetValue(k, out var key) ? Keyboard.current[key] : new ButtonControl();
        }

        public static bool GetKey(KeyCode key) => Control(key).isPressed;
        public static bool GetKeyDown(KeyCode key) => Control(key).wasPressedThisFrame;
        public static bool GetKeyUp(KeyCode key) => Control(key).wasReleasedThisFrame;
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition => Mouse.current.position.ReadValue();
        public static Vector2 mouseScrollDelta => Mouse.current.scroll.ReadValue();
        public static bool anyKeyDown => Keyboard.current.anyKey.wasPressedThisFrame || Mouse.current.leftButton.wasPressedThisFrame;
        public static bool anyKey => Keyboard.current.anyKey.isPressed || Mouse.current.leftButton.isPressed;
        public static int touchCount => 0;
        public static float GetAxis(string axisName) => 0f;
        public static float GetAxisRaw(string axisName) => 0f;
    }
}
