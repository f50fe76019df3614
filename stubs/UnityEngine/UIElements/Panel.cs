// Stand-in for UnityEngine.UIElements (not Unity's code): only what the project calls.
// Runtime panels: UIDocument, PanelSettings, IPanel (Pick), RuntimePanelUtils, the scheduler
// (schedule.Execute ...) and the per-frame UI update (scheduled items, GeometryChangedEvent,
// generateVisualContent of dirty elements), run once a frame from the live UIDocuments' Update.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }

    public partial interface IPanel
    {
        FocusController focusController { get; }
        VisualElement Pick(Vector2 point);
    }

    /// <summary>One panel per PanelSettings; the documents' roots are children of its visualTree, in sortingOrder.</summary>
    internal sealed partial class RuntimePanel : IPanel
    {
        internal readonly PanelSettings settings;
        public VisualElement visualTree { get; }
        public FocusController focusController { get; } = new FocusController();

        internal RuntimePanel(PanelSettings settings)
        {
            this.settings = settings;
            visualTree = new VisualElement { name = settings.name + "-root", pickingMode = PickingMode.Ignore };
            visualTree.m_Panel = this;
        }

        /// <summary>Screen pixels per panel pixel.</summary>
        internal float Scale
        {
            get
            {
                PanelSettings s = settings;
                // ConstantPhysicalSize is handled here like ConstantPixelSize, using the scale
                // setting alone. Unity instead derives the scale for that mode from the screen DPI
                // relative to a reference DPI.
                if (s.scaleMode != PanelScaleMode.ScaleWithScreenSize) return s.scale > 0 ? s.scale : 1f;
                Vector2 screen = ScreenSize;
                if (s.referenceResolution.x <= 0 || s.referenceResolution.y <= 0 || screen.x <= 0 || screen.y <= 0) return 1f;
                float w = Mathf.Log(screen.x / s.referenceResolution.x, 2), h = Mathf.Log(screen.y / s.referenceResolution.y, 2);
                float l = s.screenMatchMode == PanelScreenMatchMode.Shrink ? Mathf.Min(w, h)
                        : s.screenMatchMode == PanelScreenMatchMode.Expand ? Mathf.Max(w, h) : Mathf.Lerp(w, h, s.match);
                return Mathf.Pow(2, l);
            }
        }

        private Vector2 ScreenSize => settings.targetTexture != null
            ? new Vector2(settings.targetTexture.width, settings.targetTexture.height)
            : new Vector2(Screen.width, Screen.height);

        internal Vector2 Size => ScreenSize / Scale;

        public VisualElement Pick(Vector2 point) => Pick(visualTree, point);

        /// <summary>The topmost displayed, visible element with PickingMode.Position under the point (children before parents, last child first).</summary>
        private static VisualElement Pick(VisualElement e, Vector2 p)
        {
            if (Uss.Display(e) == DisplayStyle.None) return null;
            for (int i = e.hierarchy.childCount - 1; i >= 0; i--)
            {
                VisualElement hit = Pick(e.hierarchy[i], p);
                if (hit != null) return hit;
            }
            return e.pickingMode == PickingMode.Position && Uss.Visibility(e) == Visibility.Visible && e.worldBound.Contains(p) ? e : null;
        }
    }

    public partial class PanelSettings : ScriptableObject
    {
        internal RuntimePanel m_Panel;
        internal Func<Vector2, Vector2> m_ScreenToPanel;

        public ThemeStyleSheet themeStyleSheet { get; set; }
        public RenderTexture targetTexture { get; set; }
        public PanelScaleMode scaleMode { get; set; } = PanelScaleMode.ConstantPhysicalSize;
        public float scale { get; set; } = 1f;
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
        public PanelScreenMatchMode screenMatchMode { get; set; }
        public float match { get; set; }
        public float sortingOrder { get; set; }
        public bool clearColor { get; set; }
        public Color colorClearValue { get; set; } = Color.clear;

        public void SetScreenToPanelSpaceFunction(Func<Vector2, Vector2> screenToPanelSpaceFunction) => m_ScreenToPanel = screenToPanelSpaceFunction;

        internal RuntimePanel Panel => m_Panel ??= new RuntimePanel(this);
    }

    /// <summary>Holds a tree shown in its PanelSettings' panel while enabled. The root is built on first use.</summary>
    public partial class UIDocument : MonoBehaviour
    {
        internal static readonly List<UIDocument> s_Live = new List<UIDocument>();

        private PanelSettings m_PanelSettings;
        private TemplateContainer m_Root;
        private RuntimePanel m_AttachedTo;
        /// <summary>
        /// Unity's UIDocument exposes sortingOrder with a setter. Here the field keeps its default
        /// of 0, so Attach places each new root after the leading document roots already at order
        /// 0.
        /// </summary>
        private float m_SortingOrder;

        public PanelSettings panelSettings
        {
            get => m_PanelSettings;
            set { Detach(); m_PanelSettings = value; if (isActiveAndEnabled) Attach(); }
        }

        public VisualElement rootVisualElement
        {
            get
            {
                return m_Root ??= new TemplateContainer { name = gameObject.name + "-container", pickingMode = PickingMode.Ignore };
            }
        }

        public IRuntimePanel runtimePanel => m_AttachedTo;

        private void OnEnable()
        {
            if (!s_Live.Contains(this)) s_Live.Add(this);
            Attach();
        }

        private void OnDisable()
        {
            Detach();
            s_Live.Remove(this);
        }

        private void Update() => UIRuntime.Tick();

        private void Attach()
        {
            if (m_PanelSettings == null || m_AttachedTo != null) return;
            RuntimePanel p = m_PanelSettings.Panel;
            VisualElement tree = p.visualTree;
            int at = 0;
            while (at < tree.hierarchy.childCount && UIRuntime.DocOf(tree.hierarchy[at])?.m_SortingOrder <= m_SortingOrder) at++;
            tree.hierarchy.Insert(at, rootVisualElement);
            m_AttachedTo = p;
        }

        private void Detach()
        {
            if (m_AttachedTo == null) return;
            m_Root?.RemoveFromHierarchy();
            m_AttachedTo = null;
        }

        internal TemplateContainer RootIfBuilt => m_Root;
    }

    public partial interface IRuntimePanel : IPanel { }

    internal sealed partial class RuntimePanel : IRuntimePanel { }

    public static partial class RuntimePanelUtils
    {
        /// <summary>Screen position to panel position: the panel's own function when set, else divided by the panel scale.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition)
        {
            if (!(panel is RuntimePanel rp)) return screenPosition;
            if (rp.settings.m_ScreenToPanel != null) return rp.settings.m_ScreenToPanel(screenPosition);
            return screenPosition / rp.Scale;
        }
    }

    // -------------------------------------------------------------------- scheduler
    public partial struct TimerState
    {
        public long start { get; set; }
        public long now { get; set; }
    }

    public partial interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public partial interface IVisualElementScheduledItem
    {
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
    }

    internal sealed partial class VisualElementScheduler : IVisualElementScheduler
    {
        private readonly VisualElement owner;
        public VisualElementScheduler(VisualElement owner) { this.owner = owner; }

        public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent)
        {
            var item = new ScheduledItem(owner, timerUpdateEvent);
            item.Resume();
            return item;
        }

        public IVisualElementScheduledItem Execute(Action updateEvent) => Execute(_ => updateEvent());
    }

    /// <summary>Runs (in game time, ms) once after its delay, or every interval until stopped; only while its element
    /// is in a panel (UIRuntime's list holds the active items of attached elements).</summary>
    internal sealed partial class ScheduledItem : IVisualElementScheduledItem
    {
        private readonly Action<TimerState> action;
        internal long startMs, delayMs, intervalMs, lastRunMs = -1;
        internal Func<bool> stop;

        public ScheduledItem(VisualElement element, Action<TimerState> action) { this.element = element; this.action = action; }

        public VisualElement element { get; }
        public bool isActive { get; private set; }

        public void Resume()
        {
            if (isActive) return;
            isActive = true;
            startMs = UIRuntime.NowMs;
            lastRunMs = -1;
            (element.m_Scheduled ??= new List<ScheduledItem>()).Add(this);
            if (element.panel != null) UIRuntime.s_Items.Add(this);
        }

        public void Pause()
        {
            if (!isActive) return;
            isActive = false;
            element.m_Scheduled.Remove(this);
            UIRuntime.s_Items.Remove(this);
        }

        public void ExecuteLater(long delayMs)
        {
            Resume();
            this.delayMs = delayMs;
            startMs = UIRuntime.NowMs;
            lastRunMs = -1;
        }

        public IVisualElementScheduledItem StartingIn(long delayMs) { this.delayMs = delayMs; return this; }
        public IVisualElementScheduledItem Every(long intervalMs) { this.intervalMs = intervalMs; return this; }
        public IVisualElementScheduledItem Until(Func<bool> stopCondition) { stop = stopCondition; return this; }

        internal void Run(long now)
        {
            if (stop != null && stop()) { Pause(); return; }
            long due = lastRunMs < 0 ? startMs + delayMs : lastRunMs + intervalMs;
            if (now < due) return;
            var state = new TimerState { start = lastRunMs < 0 ? startMs : lastRunMs, now = now };
            lastRunMs = now;
            if (intervalMs <= 0) Pause();
            action(state);
        }
    }

    /// <summary>The per-frame UI update and the registry of live documents.</summary>
    internal static partial class UIRuntime
    {
        internal static readonly List<ScheduledItem> s_Items = new List<ScheduledItem>();
        private static int s_LastFrame = -1;

        internal static long NowMs => (long)Math.Round(Time.unscaledTimeAsDouble * 1000.0);

        internal static UIDocument DocOf(VisualElement root)
        {
            foreach (UIDocument d in UIDocument.s_Live)
                if (d.RootIfBuilt == root) return d;
            return null;
        }

        /// <summary>The panels of the live documents, topmost (highest sortingOrder) first.</summary>
        internal static List<RuntimePanel> LivePanels()
        {
            var list = new List<RuntimePanel>();
            foreach (UIDocument d in UIDocument.s_Live)
                if (d && d.runtimePanel is RuntimePanel p && !list.Contains(p)) list.Add(p);
            list.Sort((a, b) => b.settings.sortingOrder.CompareTo(a.settings.sortingOrder));
            return list;
        }

        /// <summary>Once a frame: scheduled items, then geometry changes and repaints in each live panel.</summary>
        internal static void Tick()
        {
            if (s_LastFrame == Time.frameCount) return;
            s_LastFrame = Time.frameCount;
            long now = NowMs;
            foreach (ScheduledItem item in s_Items.ToArray())
                if (item.isActive && item.element.panel != null) item.Run(now);
            foreach (RuntimePanel p in LivePanels()) Update(p.visualTree);
        }

        private static void Update(VisualElement e)
        {
            if (Uss.Display(e) == DisplayStyle.None) return;
            if (e.m_WatchGeometry)
            {
                Rect r = e.layout;
                if (!e.m_LastLayout.HasValue || e.m_LastLayout.Value != r)
                {
                    e.m_LastLayout = r;
                    using (GeometryChangedEvent g = GeometryChangedEvent.GetPooled()) { g.target = e; e.SendEvent(g); }
                }
            }
            if (e.m_RepaintDirty && e.generateVisualContent != null)
            {
                e.m_RepaintDirty = false;
                try { e.generateVisualContent(new MeshGenerationContext()); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
            foreach (VisualElement c in e.hierarchy.Children()) Update(c);
        }

        /// <summary>Forgets documents, scheduled items and pointer captures (a new boot).</summary>
        internal static void Reset()
        {
            UIDocument.s_Live.Clear();
            s_Items.Clear();
            s_LastFrame = -1;
            PointerCaptureHelper.Reset();
        }
    }
}
