/*
 * A horizontal slider holding a value in 0..1. Pressing captures the pointer and jumps to the
 * pressed spot; moves keep updating while dragging; release raises Released with the final value.
 * Changed fires only for drags that move the value, while the Value setter is silent.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    /// <summary>Custom slider: watercolor track with a glass knob that rides on it.</summary>
    public sealed class GSlider : VisualElement
    {
        private readonly VisualElement fill;
        private readonly VisualElement knob;
        private float value;
        private bool dragging;

        public event Action<float> Changed;
        public event Action<float> Released;

        public float Value
        {
            get => value;
            set => SetValue(value, false);
        }

        public GSlider(float v = 0f)
        {
            AddToClassList("gslider");
            VisualElement track = Ui.Box(this, "gslider-track");
            fill = Ui.Box(track, "gslider-fill");
            knob = Ui.Box(this, "gslider-knob");
            pickingMode = PickingMode.Position;

            RegisterCallback<PointerDownEvent>(e =>
            {
                dragging = true;
                this.CapturePointer(e.pointerId);
                Drag(e.localPosition.x);
                e.StopPropagation();
            });
            RegisterCallback<PointerMoveEvent>(e => { if (dragging) Drag(e.localPosition.x); });
            RegisterCallback<PointerUpEvent>(e =>
            {
                if (!dragging) return;
                dragging = false;
                this.ReleasePointer(e.pointerId);
                Released?.Invoke(value);
            });
            RegisterCallback<GeometryChangedEvent>(_ => Layout());
            SetValue(v, false);
        }

        private void Drag(float x)
        {
            // The track is inset 8 px on each side. For example, width 216 gives usable 200, so x
            // = 108 maps to 0.5. The 1 px floor avoids dividing by zero before layout.
            float usable = Mathf.Max(1f, layout.width - 16f);
            SetValue(Mathf.Clamp01((x - 8f) / usable), true);
        }

        private void SetValue(float v, bool notify)
        {
            v = Mathf.Clamp01(v);
            // Approximately avoids raising Changed for tiny float differences.
            bool d = !Mathf.Approximately(v, value);
            value = v;
            Layout();
            if (notify && d) Changed?.Invoke(value);
        }

        private void Layout()
        {
            // Re-run on geometry change because the knob position depends on width. The fill uses
            // a percentage and needs no width. The knob is placed 9 px left of its value point on
            // the track.
            float usable = Mathf.Max(0f, layout.width - 16f);
            fill.style.width = Length.Percent(value * 100f);
            knob.style.left = 8f + usable * value - 9f;
        }
    }
}
