// Stand-in for UnityEngine (not Unity's code): only what the project calls.
// Engine types the UI Toolkit stand-in needs and nobody else declares (Background.sprite, event modifiers).
using System;

namespace UnityEngine
{
    [Flags]
    public enum EventModifiers { None = 0 }

    /// <summary>Plain: only what a UI background reads (is there a sprite).</summary>
    public partial class Sprite : Object { }
}
