/*
 * A switch whose state is mirrored by the "on" class. A click flips it and raises Changed with the
 * new state; setting Value directly does not raise Changed.
 */
using System;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    /// <summary>Soft switch; the knob slides between off (left) and on (right).</summary>
    public sealed class GToggle : VisualElement
    {
        private bool on;

        public event Action<bool> Changed;

        public bool Value
        {
            get => on;
            set
            {
                on = value;
                EnableInClassList("on", on);
            }
        }

        public GToggle(bool v = false)
        {
            AddToClassList("gtoggle");
            AddToClassList("btn");
            Ui.Box(this, "gtoggle-knob");
            Value = v;
            // The click stops here so parent elements do not also react to it.
            RegisterCallback<ClickEvent>(e =>
            {
                Value = !on;
                Changed?.Invoke(on);
                e.StopPropagation();
            });
        }
    }
}
