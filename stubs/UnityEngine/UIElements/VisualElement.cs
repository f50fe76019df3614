// Stand-in for UnityEngine.UIElements (not Unity's code): only what the project calls.
// The element tree (logical and hierarchy children, panel attach/detach), USS classes, names,
// enabled state, inline style, resolved style and a plain layout (sizes as given in styles).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public partial class VisualElement : Focusable
    {
        /// <summary>Bumped when a sheet's rules change: every element's matched rules are out of date.</summary>
        internal static int s_MatchVersion;
        internal static void MatchChanged() => s_MatchVersion++;

        /// <summary>Something USS matching depends on changed here (classes, name, place in the tree, sheets, states):
        /// the matched rules of this element and its descendants are out of date.</summary>
        internal void StyleChanged()
        {
            m_Computed = null;
            foreach (VisualElement c in m_Children) c.StyleChanged();
        }

        private string m_Name;
        private readonly List<string> m_Classes = new List<string>();
        internal readonly List<VisualElement> m_Children = new List<VisualElement>();
        internal VisualElement m_HierarchyParent, m_LogicalParent;
        internal IPanel m_Panel;
        private bool m_EnabledSelf = true;
        internal readonly InlineStyle m_Style = new InlineStyle();
        internal List<StyleSheet> m_StyleSheets;
        private Action<MeshGenerationContext> m_GenerateVisualContent;
        internal bool m_RepaintDirty;
        internal bool m_WatchGeometry;
        internal Rect? m_LastLayout;
        internal List<ScheduledItem> m_Scheduled;

        public object userData { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }

        public string name
        {
            get => m_Name;
            set { if (m_Name == value) return; m_Name = value; StyleChanged(); }
        }

        // ---------------------------------------------------------------- tree
        public Hierarchy hierarchy => new Hierarchy(this);
        public virtual VisualElement contentContainer => this;
        /// <summary>The logical parent: the element whose Add put this here (the ScrollView, not its content container).</summary>
        public VisualElement parent => m_LogicalParent;
        public IPanel panel => m_Panel;

        public void Add(VisualElement child)
        {
            VisualElement cc = contentContainer;
            if (cc == this) hierarchy.Add(child);
            else cc?.Add(child);
            if (child != null) child.m_LogicalParent = this;
        }

        public void Insert(int index, VisualElement element)
        {
            VisualElement cc = contentContainer;
            if (cc == this) hierarchy.Insert(index, element);
            else cc?.Insert(index, element);
            if (element != null) element.m_LogicalParent = this;
        }

        public void Remove(VisualElement element)
        {
            VisualElement cc = contentContainer;
            if (cc == this) hierarchy.Remove(element); else cc?.Remove(element);
        }

        public void Clear()
        {
            VisualElement cc = contentContainer;
            if (cc == this) hierarchy.Clear(); else cc?.Clear();
        }

        public VisualElement this[int index] => contentContainer == this ? m_Children[index] : contentContainer[index];
        public int IndexOf(VisualElement element) => contentContainer == this ? m_Children.IndexOf(element) : contentContainer?.IndexOf(element) ?? -1;

        public IEnumerable<VisualElement> Children()
        {
            VisualElement cc = contentContainer;
            return (cc == this ? m_Children : cc?.m_Children ?? new List<VisualElement>()).ToArray();
        }

        /// <summary>True when child is this element or one of its descendants.</summary>
        public bool Contains(VisualElement child)
        {
            for (VisualElement e = child; e != null; e = e.m_HierarchyParent)
                if (e == this) return true;
            return false;
        }

        public void RemoveFromHierarchy() => m_HierarchyParent?.hierarchy.Remove(this);

        public void BringToFront()
        {
            VisualElement p = m_HierarchyParent;
            if (p == null) return;
            p.m_Children.Remove(this);
            p.m_Children.Add(this);
        }

        /// <summary>Sets the panel on this subtree, sending DetachFromPanel / AttachToPanel events.</summary>
        internal void SetPanel(IPanel p)
        {
            IPanel old = m_Panel;
            if (old == p) return;
            if (old != null)
            {
                FocusController fc = old.focusController;
                if (fc != null && fc.focusedElement == this) fc.SwitchFocus(null);
                PointerCaptureHelper.ReleaseAll(this);
                using (DetachFromPanelEvent e = DetachFromPanelEvent.GetPooled()) { e.target = this; SendEvent(e); }
            }
            m_Panel = p;
            m_LastLayout = null;
            if (m_Scheduled != null)
                foreach (ScheduledItem item in m_Scheduled)
                    if (p == null) UIRuntime.s_Items.Remove(item);
                    else if (old == null) UIRuntime.s_Items.Add(item);
            if (p != null)
            {
                if (m_GenerateVisualContent != null) m_RepaintDirty = true;
                using (AttachToPanelEvent e = AttachToPanelEvent.GetPooled()) { e.target = this; SendEvent(e); }
            }
            foreach (VisualElement c in m_Children.ToArray()) c.SetPanel(p);
        }

        public partial struct Hierarchy
        {
            private readonly VisualElement owner;
            internal Hierarchy(VisualElement owner) { this.owner = owner; }

            public VisualElement parent => owner.m_HierarchyParent;
            public int childCount => owner.m_Children.Count;
            public VisualElement this[int index] => owner.m_Children[index];
            public IEnumerable<VisualElement> Children() => owner.m_Children.ToArray();
            public void Add(VisualElement child) => Insert(owner.m_Children.Count - (child?.m_HierarchyParent == owner ? 1 : 0), child);

            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentNullException(nameof(child));
                if (child == owner || child.Contains(owner)) throw new ArgumentException("Cannot insert an element into itself");
                if (child.m_HierarchyParent == owner)
                {
                    owner.m_Children.Remove(child);
                    owner.m_Children.Insert(Math.Min(index, owner.m_Children.Count), child);
                    return;
                }
                child.RemoveFromHierarchy();
                owner.m_Children.Insert(index, child);
                child.m_HierarchyParent = owner;
                child.m_LogicalParent = owner;
                child.StyleChanged();
                child.SetPanel(owner.m_Panel);
            }

            public void Remove(VisualElement child)
            {
                if (child == null) throw new ArgumentNullException(nameof(child));
                if (child.m_HierarchyParent != owner) throw new ArgumentException("This VisualElement is not my child");
                RemoveAt(owner.m_Children.IndexOf(child));
            }

            public void RemoveAt(int index)
            {
                VisualElement child = owner.m_Children[index];
                owner.m_Children.RemoveAt(index);
                child.m_HierarchyParent = null;
                child.m_LogicalParent = null;
                child.StyleChanged();
                child.SetPanel(null);
            }

            public void Clear()
            {
                while (owner.m_Children.Count > 0) RemoveAt(owner.m_Children.Count - 1);
            }
        }

        // ---------------------------------------------------------------- classes
        public void AddToClassList(string className)
        {
            if (string.IsNullOrEmpty(className) || m_Classes.Contains(className)) return;
            m_Classes.Add(className);
            StyleChanged();
        }

        public void RemoveFromClassList(string className)
        {
            if (m_Classes.Remove(className)) StyleChanged();
        }

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className); else RemoveFromClassList(className);
        }

        public void ToggleInClassList(string className) => EnableInClassList(className, !ClassListContains(className));
        public bool ClassListContains(string cls) => m_Classes.Contains(cls);
        public IEnumerable<string> GetClasses() => m_Classes.ToArray();

        // ---------------------------------------------------------------- state
        public bool enabledInHierarchy => m_EnabledSelf && (m_HierarchyParent == null || m_HierarchyParent.enabledInHierarchy);

        public void SetEnabled(bool value)
        {
            if (m_EnabledSelf == value) return;
            m_EnabledSelf = value;
            StyleChanged();
        }

        public override bool canGrabFocus => base.canGrabFocus && m_Panel != null && enabledInHierarchy && Uss.IsShown(this);
        public override FocusController focusController => m_Panel?.focusController;

        // ---------------------------------------------------------------- style
        public IStyle style => m_Style;
        public IResolvedStyle resolvedStyle => new ResolvedStyle(this);
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);

        /// <summary>Absolutely positioned with all four offsets 0.</summary>
        public void StretchToParentSize()
        {
            style.position = Position.Absolute;
            style.left = 0; style.top = 0; style.right = 0; style.bottom = 0;
        }

        // ---------------------------------------------------------------- layout (plain)
        /// <summary>Position from left/top and size from width/height (px, or % of the parent); 0 where not given.</summary>
        public Rect layout => Uss.Layout(this);
        /// <summary>
        /// Unity's contentRect leaves out padding and borders. This stub returns the whole layout
        /// size at origin 0,0.
        /// </summary>
        public Rect contentRect { get { Rect l = layout; return new Rect(0, 0, l.width, l.height); } }
        /// <summary>
        /// Unity builds worldBound through each ancestor's world transform, so translate, rotate
        /// and scale count there. This stub only adds up the layout x and y of the hierarchy
        /// parents: a child at (5, 5) in a parent at (10, 20) under a root at (0, 0) gives (15,
        /// 25).
        /// </summary>
        public Rect worldBound
        {
            get
            {
                Rect l = layout;
                if (m_HierarchyParent == null) return l;
                Rect p = m_HierarchyParent.worldBound;
                return new Rect(p.x + l.x, p.y + l.y, l.width, l.height);
            }
        }

        // ---------------------------------------------------------------- drawing (plain)
        public Action<MeshGenerationContext> generateVisualContent
        {
            get => m_GenerateVisualContent;
            set { m_GenerateVisualContent = value; MarkDirtyRepaint(); }
        }

        public void MarkDirtyRepaint() => m_RepaintDirty = true;

        // ---------------------------------------------------------------- scheduling
        public IVisualElementScheduler schedule => new VisualElementScheduler(this);
    }

    /// <summary>The style sheets attached to one element (they apply to it and its descendants).</summary>
    public partial struct VisualElementStyleSheetSet
    {
        private readonly VisualElement owner;
        internal VisualElementStyleSheetSet(VisualElement owner) { this.owner = owner; }
        private List<StyleSheet> List => owner.m_StyleSheets ??= new List<StyleSheet>();

        /// <summary>
        /// Unity's VisualElementStyleSheetSet also has Remove, Clear, a count and an indexer. This
        /// stub offers only Add and Contains.
        /// </summary>
        public void Add(StyleSheet styleSheet)
        {
            if (styleSheet == null) throw new ArgumentNullException(nameof(styleSheet));
            if (List.Contains(styleSheet)) return;
            List.Add(styleSheet);
            owner.StyleChanged();
        }

        public bool Contains(StyleSheet styleSheet) => owner.m_StyleSheets != null && owner.m_StyleSheets.Contains(styleSheet);
    }

    public partial class BindableElement : VisualElement { }

    /// <summary>The root of a cloned tree; a UIDocument's rootVisualElement is one.</summary>
    public partial class TemplateContainer : BindableElement
    {
    }
}
