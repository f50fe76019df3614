/*
 * A row of clickable segments built from labels and optional icons, with a separator between
 * neighbours. Only the selected segment has the "on" class. Clicks raise Changed when the
 * selection moves, while setting Index programmatically never does.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    /// <summary>Segmented control: a ceramic pill with one raised (clay) glaze at a time.</summary>
    public sealed class GSegmented : VisualElement
    {
        public event Action<int> Changed;

        private readonly List<VisualElement> items = new List<VisualElement>();
        /// <summary>
        /// Starts at -1 so the constructor's Select(0) counts as a change, though it does not
        /// notify.
        /// </summary>
        private int index = -1;

        public GSegmented(string[] labels, UiIcon.Kind[] icons = null, string cls = null)
        {
            AddToClassList("gseg");
            if (cls != null) AddToClassList(cls);
            for (int i = 0; i < labels.Length; i++)
            {
                int idx = i;
                VisualElement item = Ui.Box(this, "gseg-item", "btn");
                // The icons array may be shorter than labels; missing or None entries just get no
                // icon.
                if (icons != null && i < icons.Length && icons[i] != UiIcon.Kind.None)
                    Ui.Icon(item, icons[i], "gseg-icon");
                Ui.Text(item, labels[i], "gseg-label");
                item.RegisterCallback<ClickEvent>(e => { Select(idx, true); e.StopPropagation(); });
                items.Add(item);
                if (i < labels.Length - 1) Ui.Box(this, "gseg-sep");
            }
            Select(0, false);
        }

        public int Index
        {
            get => index;
            set => Select(value, false);
        }

        public void Select(int i, bool notify)
        {
            // Out-of-range picks are ignored and keep the old selection. With no labels, Index
            // stays -1.
            if (i < 0 || i >= items.Count) return;
            bool changed = i != index;
            index = i;
            for (int k = 0; k < items.Count; k++) items[k].EnableInClassList("on", k == i);
            if (notify && changed) Changed?.Invoke(i);
        }
    }
}
