/*
 * Static factories for building UI Toolkit trees. Each helper creates an element, adds the given
 * classes, attaches it to the parent when the parent is not null, and returns it. Button,
 * TextButton and Row are built from Box, Text and Icon.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    /// <summary>Construction helpers for UIElements trees.</summary>
    public static class Ui
    {
        public static VisualElement Box(VisualElement parent, params string[] classes)
        {
            VisualElement e = new VisualElement();
            foreach (string c in classes) e.AddToClassList(c);
            parent?.Add(e);
            return e;
        }

        public static Label Text(VisualElement parent, string text, params string[] classes)
        {
            // Labels ignore picks so clicks land on the button or container holding them.
            Label l = new Label(text) { pickingMode = PickingMode.Ignore };
            foreach (string c in classes) l.AddToClassList(c);
            parent?.Add(l);
            return l;
        }

        public static UiIcon Icon(VisualElement parent, UiIcon.Kind k, string cls = null, float stroke = 1.9f)
        {
            UiIcon i = new UiIcon(k, stroke);
            if (cls != null) i.AddToClassList(cls);
            parent?.Add(i);
            return i;
        }

        public static VisualElement Button(VisualElement parent, Action onClick, params string[] classes)
        {
            VisualElement b = Box(parent, classes);
            b.AddToClassList("btn");
            // Stopping propagation keeps a click on a nested button from also firing an enclosing
            // button.
            b.RegisterCallback<ClickEvent>(e => { onClick?.Invoke(); e.StopPropagation(); });
            return b;
        }

        public static VisualElement TextButton(VisualElement parent, string text, Action onClick,
            UiIcon.Kind icon = UiIcon.Kind.None, params string[] classes)
        {
            VisualElement b = Button(parent, onClick, classes);
            b.AddToClassList("text-btn");
            if (icon != UiIcon.Kind.None) Icon(b, icon, "text-btn-icon", 1.9f);
            Text(b, text, "text-btn-label");
            return b;
        }

        public static VisualElement Row(VisualElement parent, string label, string cls = "row")
        {
            VisualElement r = Box(parent, cls);
            // A null label gives a bare row container.
            if (label != null) Text(r, label, "row-label");
            return r;
        }

        /// <summary>
        /// Formats a fractional hour as 24-hour HH:MM; NaN gives an empty string. 25.5 wraps to
        /// 1.5, which is 90 minutes, giving "01:30". -0.25 wraps to 23.75, giving "23:45".
        /// </summary>
        public static string Hhmm(float hour)
        {
            if (float.IsNaN(hour)) return "";
            hour = Mathf.Repeat(hour, 24f);
            // The small epsilon stops values a float rounding step below a whole minute, such as
            // 19.99999, from flooring to the minute before.
            int m = Mathf.FloorToInt(hour * 60f + 0.0001f);
            return $"{m / 60:00}:{m % 60:00}";
        }
    }
}
