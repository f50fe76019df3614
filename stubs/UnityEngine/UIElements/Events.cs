// Stand-in for UnityEngine.UIElements (not Unity's code): only what the project calls.
// Events: callback registration and dispatch (trickle-down from the root to the target, then
// bubble-up back to the root), focus, pointer capture, and the event types the project uses.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PropagationPhase { None = 0, TrickleDown = 1, AtTarget = 2, BubbleUp = 3, DefaultAction = 4 }
    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public partial interface IEventHandler
    {
        void SendEvent(EventBase e);
        void HandleEvent(EventBase evt);
    }

    public abstract partial class EventBase : IDisposable
    {
        private static long s_NextTypeId;
        internal static long RegisterEventType() => ++s_NextTypeId;

        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool bubbles { get; protected set; }
        public bool tricklesDown { get; protected set; }
        public bool isPropagationStopped { get; private set; }
        public bool dispatch { get; internal set; }

        public void StopPropagation() => isPropagationStopped = true;
        /// <summary>
        /// Dispose does nothing in this stub, unlike Unity, where disposing a pooled event returns
        /// it to the event pool.
        /// </summary>
        public virtual void Dispose() { }
    }

    public abstract partial class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        private static readonly long s_TypeId = RegisterEventType();
        /// <summary>
        /// Every call allocates a new event in this stub, unlike Unity, which takes events from a
        /// pool.
        /// </summary>
        public static T GetPooled() => new T();
    }

    /// <summary>Registration, dispatch and default handling shared by every element.</summary>
    public abstract partial class CallbackEventHandler : IEventHandler
    {
        private sealed partial class Reg
        {
            public Type type;
            public Delegate key;
            public TrickleDown phase;
            public Action<EventBase> call;
        }

        private List<Reg> m_Callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) throw new ArgumentException("callback parameter is null");
            if (Find(typeof(TEventType), callback, useTrickleDown) != null) return;
            Add(new Reg { type = typeof(TEventType), key = callback, phase = useTrickleDown, call = e => callback((TEventType)e) });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
            => m_Callbacks?.Remove(Find(typeof(TEventType), callback, useTrickleDown));

        private Reg Find(Type t, Delegate key, TrickleDown phase)
        {
            if (m_Callbacks == null) return null;
            foreach (Reg r in m_Callbacks)
                if (r.type == t && r.phase == phase && Equals(r.key, key)) return r;
            return null;
        }

        private void Add(Reg r)
        {
            (m_Callbacks ??= new List<Reg>()).Add(r);
            if (r.type == typeof(GeometryChangedEvent) && this is VisualElement ve) ve.m_WatchGeometry = true;
        }

        /// <summary>Runs this handler's callbacks of one phase for the event.</summary>
        internal void Invoke(EventBase e, TrickleDown phase)
        {
            if (m_Callbacks == null) return;
            Type t = e.GetType();
            foreach (Reg r in m_Callbacks.ToArray())
            {
                if (r.type == t && r.phase == phase) r.call(e);
            }
        }

        /// <summary>Dispatches at once: trickle-down root→target, at target, bubble-up target→root.</summary>
        public void SendEvent(EventBase e)
        {
            if (e == null) return;
            e.target ??= this;
            var path = new List<CallbackEventHandler>();
            // This stub dispatches even when the element is on no panel, walking whatever parent
            // chain exists, unlike Unity, where SendEvent goes through the element's panel and
            // does nothing without one.
            for (VisualElement v = (e.target as VisualElement)?.hierarchy.parent; v != null; v = v.hierarchy.parent) path.Add(v);
            var target = e.target as CallbackEventHandler ?? this;
            e.dispatch = true;
            try
            {
                if (e.tricklesDown)
                    for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--)
                    {
                        e.currentTarget = path[i];
                        e.propagationPhase = PropagationPhase.TrickleDown;
                        path[i].Invoke(e, TrickleDown.TrickleDown);
                    }
                if (!e.isPropagationStopped)
                {
                    e.currentTarget = target;
                    e.propagationPhase = PropagationPhase.AtTarget;
                    target.Invoke(e, TrickleDown.TrickleDown);
                    target.Invoke(e, TrickleDown.NoTrickleDown);
                }
                if (e.bubbles)
                    for (int i = 0; i < path.Count && !e.isPropagationStopped; i++)
                    {
                        e.currentTarget = path[i];
                        e.propagationPhase = PropagationPhase.BubbleUp;
                        path[i].Invoke(e, TrickleDown.NoTrickleDown);
                    }
                e.currentTarget = target;
                e.propagationPhase = PropagationPhase.DefaultAction;
                target.ExecuteDefaultAction(e);
            }
            finally
            {
                e.currentTarget = null;
                e.propagationPhase = PropagationPhase.None;
                e.dispatch = false;
            }
        }

        /// <summary>
        /// HandleEvent here runs a full dispatch from this handler, unlike Unity, where it only
        /// handles the event on this handler for its current phase.
        /// </summary>
        void IEventHandler.HandleEvent(EventBase evt) => SendEvent(evt);

        protected virtual void ExecuteDefaultAction(EventBase evt) { }
    }

    public abstract partial class Focusable : CallbackEventHandler
    {
        internal virtual bool DefaultFocusable => false;
        public virtual bool canGrabFocus => DefaultFocusable;
        public virtual FocusController focusController => null;

        public virtual void Focus()
        {
            if (canGrabFocus) focusController?.SwitchFocus(this);
        }

        public virtual void Blur()
        {
            FocusController fc = focusController;
            if (fc != null && fc.focusedElement == this) fc.SwitchFocus(null);
        }
    }

    public partial class FocusController
    {
        public Focusable focusedElement { get; private set; }

        /// <summary>FocusOut on the old element, FocusIn on the new one, then Blur and Focus.</summary>
        internal void SwitchFocus(Focusable next)
        {
            Focusable old = focusedElement;
            if (old == next) return;
            focusedElement = next;
            (old as VisualElement)?.StyleChanged();
            (next as VisualElement)?.StyleChanged();
            // This stub sends only FocusOutEvent and FocusInEvent, and they carry no related
            // target, unlike Unity, which also sends BlurEvent and FocusEvent.
            old?.SendEvent(FocusOutEvent.GetPooled(old));
            next?.SendEvent(FocusInEvent.GetPooled(next));
        }
    }

    /// <summary>Pointer capture is kept per pointer id; the host's pointer events go to their target.</summary>
    public static partial class PointerCaptureHelper
    {
        /// <summary>
        /// Capture here is one static table shared by all panels, and changing it sends no events,
        /// unlike Unity, which sends PointerCaptureOutEvent and PointerCaptureEvent when capture
        /// changes.
        /// </summary>
        private static readonly Dictionary<int, IEventHandler> s_Capture = new Dictionary<int, IEventHandler>();

        public static void CapturePointer(this IEventHandler handler, int pointerId) => s_Capture[pointerId] = handler;
        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) => s_Capture.TryGetValue(pointerId, out IEventHandler h) && h == handler;
        public static IEventHandler GetCapturingElement(this IPanel panel, int pointerId) => s_Capture.TryGetValue(pointerId, out IEventHandler h) ? h : null;

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (HasPointerCapture(handler, pointerId)) s_Capture.Remove(pointerId);
        }

        internal static void ReleaseAll(IEventHandler handler)
        {
            foreach (var kv in new List<KeyValuePair<int, IEventHandler>>(s_Capture))
                if (kv.Value == handler) s_Capture.Remove(kv.Key);
        }

        internal static void Reset() => s_Capture.Clear();
    }

    // -------------------------------------------------------------------- event types
    public abstract partial class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; set; }
        public int button { get; set; }
        /// <summary>Panel position.</summary>
        public Vector3 position { get; set; }
        /// <summary>Position relative to the current target's world bound.</summary>
        public Vector3 localPosition
        {
            get
            {
                // This stub only subtracts the world-bound origin, so scale and rotation on the
                // target are ignored, unlike Unity, which maps the position into the current
                // target's local space.
                if (!(currentTarget is VisualElement ve)) return position;
                Rect w = ve.worldBound;
                return new Vector3(position.x - w.x, position.y - w.y, position.z);
            }
        }
        public int clickCount { get; set; }
        public EventModifiers modifiers { get; set; }

        protected PointerEventBase() { bubbles = true; tricklesDown = true; }

        public static T GetPooled(Vector3 position, int button = 0, int clickCount = 1, int pointerId = 0, EventModifiers modifiers = EventModifiers.None)
        {
            T e = GetPooled();
            e.position = position; e.button = button; e.clickCount = clickCount; e.pointerId = pointerId; e.modifiers = modifiers;
            return e;
        }
    }

    public sealed partial class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed partial class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed partial class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed partial class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed partial class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public PointerLeaveEvent() { bubbles = false; tricklesDown = false; } }
    public sealed partial class ClickEvent : PointerEventBase<ClickEvent> { }

    public abstract partial class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }

        protected KeyboardEventBase() { bubbles = true; tricklesDown = true; }

        public static T GetPooled(char c, KeyCode keyCode, EventModifiers modifiers)
        {
            T e = GetPooled();
            e.character = c; e.keyCode = keyCode; e.modifiers = modifiers;
            return e;
        }
    }

    public sealed partial class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }

    public abstract partial class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        protected FocusEventBase() { tricklesDown = true; }

        public static T GetPooled(IEventHandler target)
        {
            T e = GetPooled();
            e.target = target;
            return e;
        }
    }

    public sealed partial class FocusOutEvent : FocusEventBase<FocusOutEvent> { public FocusOutEvent() { bubbles = true; } }
    public sealed partial class FocusInEvent : FocusEventBase<FocusInEvent> { public FocusInEvent() { bubbles = true; } }

    public partial class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        /// <summary>
        /// This stub has no previousValue, unlike Unity's ChangeEvent, which carries both the
        /// previous and the new value.
        /// </summary>
        public T newValue { get; protected set; }
        public ChangeEvent() { bubbles = true; tricklesDown = true; }

        public static ChangeEvent<T> GetPooled(T newValue)
        {
            ChangeEvent<T> e = GetPooled();
            e.newValue = newValue;
            return e;
        }
    }

    public sealed partial class GeometryChangedEvent : EventBase<GeometryChangedEvent> { }

    public sealed partial class AttachToPanelEvent : EventBase<AttachToPanelEvent> { }

    public sealed partial class DetachFromPanelEvent : EventBase<DetachFromPanelEvent> { }

    public partial interface INotifyValueChanged<T> { }

    public static partial class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler h)) return false;
            h.RegisterCallback(callback);
            return true;
        }
    }
}
