/*
 * A trigger showing the selected option's text. A click fills one shared overlay element with a
 * list of options placed under the trigger. Picking an item updates the index, empties and hides
 * the overlay, then raises Changed. Layer must be assigned before any dropdown can open, and
 * because every instance shares it, opening one list replaces any list already shown.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    /// <summary>Dropdown trigger; the list opens on the shared UI layer with back-blur behind it.</summary>
    public sealed class GDropdown : VisualElement
    {
        private readonly Label label;
        private string[] options;
        private int index;

        /// <summary>
        /// Shared by every instance; while it is null, Open and Close do nothing.
        /// </summary>
        public static VisualElement Layer;

        public event Action<int> Changed;

        public int Index
        {
            get => index;
            set
            {
                // Clamped into range, so 9 with five options becomes 4. With no options it becomes
                // 0 and the label is emptied.
                index = Mathf.Clamp(value, 0, Mathf.Max(0, options.Length - 1));
                label.text = options.Length > 0 ? options[index] : "";
            }
        }

        public string[] Options
        {
            get => options;
            set
            {
                options = value ?? new string[0];
                // Re-assigning Index clamps the old selection against the new list and refreshes
                // the label.
                Index = index;
            }
        }

        public GDropdown(string[] opts, int selected = 0, UiIcon.Kind icon = UiIcon.Kind.None)
        {
            AddToClassList("gdrop");
            AddToClassList("btn");
            if (icon != UiIcon.Kind.None) Ui.Icon(this, icon, "gdrop-lead");
            label = Ui.Text(this, "", "gdrop-label");
            Ui.Icon(this, UiIcon.Kind.ChevronDown, "gdrop-chevron");
            options = opts ?? new string[0];
            Index = selected;
            RegisterCallback<ClickEvent>(e => { Open(); e.StopPropagation(); });
        }

        private void Open()
        {
            if (Layer == null || options.Length == 0) return;
            Layer.Clear();
            Layer.RemoveFromClassList("hidden");

            // Both world rects convert the trigger's position into Layer-local coordinates. The
            // list sits 6 px below the trigger at the same width.
            Rect r = worldBound;
            Rect origin = Layer.worldBound;
            VisualElement list = Ui.Box(Layer, "gdrop-list", "glass-panel");
            list.style.left = r.x - origin.x;
            list.style.top = r.yMax - origin.y + 6f;
            list.style.width = r.width;

            for (int i = 0; i < options.Length; i++)
            {
                // Copied so each click handler keeps its own index instead of the loop's final
                // value.
                int idx = i;
                VisualElement item = Ui.Button(list, () =>
                {
                    // Index is updated and the layer closed before Changed fires, so handlers see
                    // the new value.
                    Index = idx;
                    Close();
                    Changed?.Invoke(idx);
                }, "gdrop-item");
                item.EnableInClassList("on", i == index);
                Ui.Text(item, options[i], "gdrop-item-label");
            }
        }

        public static void Close()
        {
            if (Layer == null) return;
            Layer.Clear();
            Layer.AddToClassList("hidden");
        }
    }
}
