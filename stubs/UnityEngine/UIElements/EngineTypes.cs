// Stand-in for UnityEngine (not Unity's code): only what the project calls.
// Engine types the UI Toolkit stand-in needs and nobody else declares (Background.sprite, event modifiers).
using System;

namespace UnityEngine
{
    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    /// <summary>Plain: only what a UI background reads (is there a sprite).</summary>
    public partial class Sprite : Object { }
}
