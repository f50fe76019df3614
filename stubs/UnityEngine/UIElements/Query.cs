// Stand-in for UnityEngine.UIElements (not Unity's code): only what the project calls.
// Q / Query: depth-first search of an element and its hierarchy descendants by type, name and classes.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public static partial class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className).First();
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement => e.Query<T>(name, className).First();
        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className);
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => new UQueryBuilder<T>(e, name, className == null ? null : new[] { className });
    }

    /// <summary>A query over the root and its descendants (tree order) of type T with the given name and classes.</summary>
    public partial struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement root;
        private readonly string name;
        private readonly List<string> classes;

        internal UQueryBuilder(VisualElement root, string name, string[] classes)
        {
            this.root = root;
            this.name = name;
            this.classes = new List<string>();
            if (classes != null) foreach (string c in classes) if (c != null) this.classes.Add(c);
        }

        public List<T> ToList() { var list = new List<T>(); Collect(root, list, false); return list; }
        public T First() { var list = new List<T>(); Collect(root, list, true); return list.Count > 0 ? list[0] : null; }
        public void ForEach(Action<T> funcCall) { foreach (T t in ToList()) funcCall(t); }

        private bool Collect(VisualElement e, List<T> into, bool firstOnly)
        {
            if (e == null) return false;
            if (e is T t && (name == null || e.name == name) && classes.TrueForAll(e.ClassListContains))
            {
                into.Add(t);
                if (firstOnly) return true;
            }
            foreach (VisualElement c in e.m_Children)
                if (Collect(c, into, firstOnly)) return true;
            return false;
        }
    }
}
