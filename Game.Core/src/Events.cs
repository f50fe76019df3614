using System;
using System.Collections.Generic;

namespace Game.Core
{
    /// <summary>
    /// 模块之间的事件总线。载荷都是 struct，处理器是 <c>void OnX(T e)</c>。
    /// Publish works on the delegate as it was when it started, so a handler may unsubscribe
    /// itself (or another) while being called.
    /// </summary>
    public static class Events
    {
        static readonly Dictionary<Type, Delegate> handlers = new Dictionary<Type, Delegate>();

        // Subscribers of the last play session are dropped, like every other static here.
        static Events() { Lifetime.OnReset += handlers.Clear; }

        public static void Subscribe<T>(Action<T> handler)
        {
            handlers.TryGetValue(typeof(T), out var d);
            handlers[typeof(T)] = Delegate.Combine(d, handler);
        }

        public static void Unsubscribe<T>(Action<T> handler)
        {
            if (!handlers.TryGetValue(typeof(T), out var d)) return;
            d = Delegate.Remove(d, handler);
            if (d == null) handlers.Remove(typeof(T));
            else handlers[typeof(T)] = d;
        }

        public static void Publish<T>(T e)
        {
            if (handlers.TryGetValue(typeof(T), out var d)) ((Action<T>)d)(e);
        }
    }
}
