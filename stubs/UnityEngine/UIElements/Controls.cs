// Stand-in for UnityEngine.UIElements (not Unity's code): only what the project calls.
// Controls: TextElement, Label, Button (+ Clickable), BaseField/TextField, ScrollView/Scroller.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public partial interface ITextSelection
    {
        bool isSelectable { get; set; }
    }

    internal sealed partial class TextSelection : ITextSelection
    {
        public bool isSelectable { get; set; }
    }

    public partial class TextElement : BindableElement
    {
        private string m_Text = string.Empty;
        private readonly TextSelection m_Selection = new TextSelection();

        public TextElement() { AddToClassList("unity-text-element"); }

        public virtual string text
        {
            get => m_Text;
            set => m_Text = value ?? string.Empty;
        }

        public ITextSelection selection => m_Selection;
    }

    public partial class Label : TextElement
    {
        public Label() : this(string.Empty) { }
        public Label(string text) { AddToClassList("unity-label"); this.text = text; }
    }

    /// <summary>Fires clicked on a pointer up that follows a pointer down on its target (or a child).</summary>
    public partial class Clickable
    {
        private VisualElement m_Target;
        private bool m_Active;

        public event Action clicked;

        public Clickable(Action handler) { clicked += handler; }

        public VisualElement target
        {
            get => m_Target;
            set
            {
                if (m_Target != null)
                {
                    m_Target.UnregisterCallback<PointerDownEvent>(OnDown);
                    m_Target.UnregisterCallback<PointerUpEvent>(OnUp);
                    m_Target.UnregisterCallback<PointerCancelEvent>(OnCancel);
                }
                m_Target = value;
                if (m_Target != null)
                {
                    m_Target.RegisterCallback<PointerDownEvent>(OnDown);
                    m_Target.RegisterCallback<PointerUpEvent>(OnUp);
                    m_Target.RegisterCallback<PointerCancelEvent>(OnCancel);
                }
            }
        }

        private void OnDown(PointerDownEvent e)
        {
            if (e.button != 0 || !m_Target.enabledInHierarchy) return;
            m_Active = true;
            e.StopPropagation();
        }

        /// <summary>
        /// On release this stub does no hit test, so clicked fires even when the pointer comes up
        /// off the target. Unity's Clickable invokes only when the release point is still over the
        /// target.
        /// </summary>
        private void OnUp(PointerUpEvent e)
        {
            if (!m_Active || e.button != 0) return;
            m_Active = false;
            if (!m_Target.enabledInHierarchy) return;
            clicked?.Invoke();
            e.StopPropagation();
        }

        private void OnCancel(PointerCancelEvent e) => m_Active = false;
    }

    public partial class Button : TextElement
    {
        private Clickable m_Clickable;

        public Button() : this((Action)null) { }

        public Button(Action clickEvent)
        {
            AddToClassList("unity-button");
            clickable = new Clickable(clickEvent);
        }

        public Clickable clickable
        {
            get => m_Clickable;
            set
            {
                if (m_Clickable != null) m_Clickable.target = null;
                m_Clickable = value;
                if (m_Clickable != null) m_Clickable.target = this;
            }
        }

        internal override bool DefaultFocusable => true;
    }

    public abstract partial class BaseField<TValueType> : BindableElement, INotifyValueChanged<TValueType>
    {
        protected TValueType m_Value;
        private string m_Label;

        protected BaseField(string label)
        {
            AddToClassList("unity-base-field");
            labelElement = new Label { pickingMode = PickingMode.Ignore };
            labelElement.AddToClassList("unity-base-field__label");
            this.label = label;
        }

        public Label labelElement { get; }

        /// <summary>The label element sits in the hierarchy only while a label is set.</summary>
        public string label
        {
            get => m_Label;
            set
            {
                m_Label = value;
                labelElement.text = value;
                if (value != null && labelElement.hierarchy.parent != this) hierarchy.Insert(0, labelElement);
                else if (value == null && labelElement.hierarchy.parent == this) hierarchy.Remove(labelElement);
            }
        }

        /// <summary>A change sends ChangeEvent while the field is in a panel.</summary>
        public virtual TValueType value
        {
            get => m_Value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(m_Value, value)) return;
                if (panel == null) { SetValueWithoutNotify(value); return; }
                using ChangeEvent<TValueType> e = ChangeEvent<TValueType>.GetPooled(value);
                e.target = this;
                SetValueWithoutNotify(value);
                SendEvent(e);
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => m_Value = newValue;

        internal override bool DefaultFocusable => true;
    }

    public partial interface ITextEdition
    {
        string placeholder { get; set; }
    }

    public abstract partial class TextInputBaseField<TValueType> : BaseField<TValueType>, ITextEdition
    {
        protected TextInputBaseField(string label) : base(label) { AddToClassList("unity-base-text-field"); }

        public int maxLength { get; set; } = -1;
        public bool isPasswordField { get; set; }
        public char maskChar { get; set; } = '*';
        public ITextEdition textEdition => this;

        internal string m_Placeholder;
        internal bool m_Multiline;
        string ITextEdition.placeholder { get => m_Placeholder; set => m_Placeholder = value; }
    }

    public partial class TextField : TextInputBaseField<string>
    {
        public TextField() : this(null) { }
        public TextField(string label) : base(label) { AddToClassList("unity-text-field"); m_Value = string.Empty; }

        public bool multiline { get => m_Multiline; set => m_Multiline = value; }
        public override string value { get => base.value; set => base.value = value ?? string.Empty; }
    }

    public enum ScrollViewMode { Vertical, Horizontal }
    public enum ScrollerVisibility { Hidden = 2 }

    public partial class Scroller : VisualElement
    {
        private float m_High;
        internal Func<float> m_HighSource;

        public Scroller() { AddToClassList("unity-scroller"); }

        public float highValue { get => m_HighSource?.Invoke() ?? m_High; set => m_High = value; }
        public float value { get; set; }
    }

    /// <summary>Children go into contentContainer (inside contentViewport). Offsets are clamped to what overflows.</summary>
    public partial class ScrollView : VisualElement
    {
        private Vector2 m_Offset;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList("unity-scroll-view");
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.AddToClassList("unity-scroll-view__content-viewport");
            m_Content = new VisualElement { name = "unity-content-container" };
            m_Content.AddToClassList("unity-scroll-view__content-container");
            contentViewport.hierarchy.Add(m_Content);
            hierarchy.Add(contentViewport);
            horizontalScroller = new Scroller();
            verticalScroller = new Scroller();
            horizontalScroller.m_HighSource = () => Mathf.Max(0f, m_Content.layout.width - contentViewport.layout.width);
            verticalScroller.m_HighSource = () => Mathf.Max(0f, m_Content.layout.height - contentViewport.layout.height);
            mode = scrollViewMode;
        }

        private readonly VisualElement m_Content;
        public override VisualElement contentContainer => m_Content;
        public VisualElement contentViewport { get; }
        public Scroller horizontalScroller { get; }
        public Scroller verticalScroller { get; }
        /// <summary>
        /// The mode is only stored here. In Unity, setting it also changes the scroll view's
        /// classes and layout for the chosen direction.
        /// </summary>
        public ScrollViewMode mode { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }

        public Vector2 scrollOffset
        {
            get => m_Offset;
            set
            {
                m_Offset = new Vector2(Mathf.Clamp(value.x, 0f, horizontalScroller.highValue), Mathf.Clamp(value.y, 0f, verticalScroller.highValue));
                horizontalScroller.value = m_Offset.x;
                verticalScroller.value = m_Offset.y;
            }
        }

        /// <summary>Scrolls so that the child's top/left edge is at the viewport's.</summary>
        public void ScrollTo(VisualElement child)
        {
            if (child == null || !m_Content.Contains(child)) throw new ArgumentException("Cannot scroll to a VisualElement that's not a child of the ScrollView content-container.");
            Rect c = child.worldBound, o = m_Content.worldBound;
            // This stub always scrolls, even when the child is already fully in view. Unity's
            // ScrollTo leaves a fully visible child in place and otherwise scrolls only as far as
            // is needed to bring it into view.
            scrollOffset = new Vector2(c.x - o.x, c.y - o.y);
        }
    }
}
