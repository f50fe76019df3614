using System;
using System.Collections.Generic;

namespace Game.Core
{
    /// <summary>
    /// 取共享服务的唯一入口。
    ///
    /// 为什么要有这一层："这个服务现在存不存在"必须有一个
    /// 统一答案——否则每个模块各写一套 null 判定，行为随启动顺序飘。
    /// 调用方约定：每次要用再取，不缓存。
    /// 不做 DI 容器 —— 作用域是"进程单例 + 可选场景服务"。
    /// 跟随 <see cref="Lifetime"/> 的复位清表。
    /// </summary>
    public static class Services
    {
        static readonly Dictionary<Type, object> map = new Dictionary<Type, object>();

        /// <summary>注册服务。同类型注册两次以后注册的为准（场景切换时可从新场景再注册一次）。</summary>
        public static void Register<T>(T service) where T : class
        {
            // A null argument is ignored, so it cannot replace a live service.
            if (service != null) map[typeof(T)] = service;
        }

        /// <summary>注销。只注销自己注册的那一个 —— 避免场景 B 写完注册、场景 A 迟到的注销把它删掉。</summary>
        public static void Unregister<T>(T service) where T : class
        {
            // The comparison is by reference. A different instance of the same type leaves the
            // entry alone.
            if (map.TryGetValue(typeof(T), out var cur) && cur == service) map.Remove(typeof(T));
        }

        /// <summary>取服务；不存在返回 null。服务是 Unity 組件时"Destroy 了但没反注册"也按不存在处理（原生对象死了我们的字典里引用还在）。</summary>
        public static T Get<T>() where T : class
        {
            if (!map.TryGetValue(typeof(T), out var v)) return null;
            // Unity's overloaded == reports a destroyed object as null. The stale entry is dropped
            // on read.
            if (v is UnityEngine.Object uo && uo == null) { map.Remove(typeof(T)); return null; }
            return v as T;
        }

        public static bool TryGet<T>(out T service) where T : class
        {
            service = Get<T>();
            return service != null;
        }

        internal static void Clear() => map.Clear();
    }

    /// <summary>
    /// 场景内活物的自注册表。使用方自己调 <see cref="All"/> 或 <see cref="First"/>，
    /// 不用在场景里扫对象。
    /// 约定：OnEnable 里 Add、OnDisable 里 Remove。
    /// 跟随 <see cref="Lifetime.OnReset"/> 清表。
    /// </summary>
    public static class Registry<T> where T : class
    {
        static readonly List<T> items = new List<T>();

        /// <summary>
        /// This runs once for each closed T. Reset never clears OnReset, so this subscription lasts
        /// across play starts without a domain reload.
        /// </summary>
        static Registry() => Lifetime.OnReset += () => items.Clear();

        /// <summary>
        /// Duplicates are rejected, so a second OnEnable without an OnDisable does not list the
        /// item twice.
        /// </summary>
        public static void Add(T item) { if (item != null && !items.Contains(item)) items.Add(item); }
        public static void Remove(T item) => items.Remove(item);

        /// <summary>当前登记的全部活物；死引用（已销毁的 Unity 对象）先剔掉。</summary>
        public static IReadOnlyList<T> All { get { Prune(); return items; } }

        /// <summary>最先登记的那一个；没有返回 null。</summary>
        public static T First { get { Prune(); return items.Count > 0 ? items[0] : null; } }

        static void Prune()
        {
            // Walking backwards keeps RemoveAt from skipping the next element.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                if (items[i] != null && !(items[i] is UnityEngine.Object uo && uo == null))
                    continue;
                items.RemoveAt(i);
            }
        }
    }
}
