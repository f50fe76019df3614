// Stand-in for UnityEngine (not Unity's code): only what the project calls.
// GameObject: components, activation (drives Awake/OnEnable/OnDisable), Find, tags, primitives.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly Transform tr;
        internal bool activeSelfValue = true;
        internal bool isAsset;        // part of a prefab loaded from Resources: no lifecycle, not in the scene
        string tagValue = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            isAsset = EngineHost.loadingAssets > 0;
            tr = new Transform();
            tr.go = this;
            this.components.Add(tr);
            if (!isAsset) { EngineHost.gameObjects.Add(this); EngineHost.roots.Add(this); EngineHost.components.Add(tr); }
            if (components != null) foreach (var t in components) AddComponent(t);
        }

        public Transform transform => tr;
        /// <summary>
        /// Any int is stored as the layer in this stub, unlike Unity, which reports an error for a
        /// layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, and null becomes Untagged; Unity throws
        /// when the tag is not defined in the project's tag list.
        /// </summary>
        public string tag { get => tagValue; set => tagValue = value ?? "Untagged"; }
        public bool CompareTag(string tag) => tagValue == tag;

        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (tr.parent == null || tr.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            if (was != activeInHierarchy) EngineHost.ActivationChanged(this, !was);
        }

        // ---- components ----------------------------------------------------------------------

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return tr;
            if (componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType)) return null;
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null)
            {
                Debug.LogWarning("Can't add component '" + componentType.Name + "' to " + name + " because it already has one");
                return null;
            }
            var c = AddComponentRaw(componentType);
            EngineHost.ComponentAdded(c);
            return c;
        }

        /// <summary>Creates and attaches the component (after its [RequireComponent]s) without lifecycle calls.</summary>
        internal Component AddComponentRaw(Type type)
        {
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && !req.IsAbstract && GetComponent(req) == null) AddComponent(req);
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (!isAsset) EngineHost.components.Add(c);
            return c;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => GetComponent(typeof(T)) is T t ? t : default;
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in tr.children.ToArray())
                foreach (var g in child.gameObject.SelfAndDescendants(includeInactive)) yield return g;
        }
        internal IEnumerable<GameObject> SelfAndAncestors(bool includeInactive)
        {
            for (var t = tr; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => SelfAndDescendants(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false) => SelfAndAncestors(includeInactive).SelectMany(g => g.components.OfType<T>()).FirstOrDefault();

        // ---- statics -------------------------------------------------------------------------

        /// <summary>An active object by name, or by path ("Outside/Earth_Placeholder", "/Root/Child").</summary>
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool rooted = name.StartsWith("/");
            var parts = name.Trim('/').Split('/');
            foreach (var g in EngineHost.gameObjects)
            {
                if (g.destroyed || !g.activeInHierarchy || g.name != parts[parts.Length - 1]) continue;
                var t = g.tr;
                int i = parts.Length - 2;
                for (; i >= 0; i--) { t = t.parent; if (t == null || t.name != parts[i]) break; }
                if (i < 0 && (!rooted || t.parent == null)) return g;
            }
            return null;
        }

        /// <summary>
        /// A GameObject with a MeshFilter (a mesh holding only the primitive's bounds), a MeshRenderer and a
        /// collider (where the stand-in has that collider type).
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var size = type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1, 2, 1)
                : type == PrimitiveType.Plane ? new Vector3(10, 0, 10) : type == PrimitiveType.Quad ? new Vector3(1, 1, 0) : Vector3.one;
            var mesh = new Mesh { name = type.ToString() };
            mesh.bounds = new Bounds(Vector3.zero, size);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            // A Cylinder gets a MeshCollider here, unlike Unity, whose cylinder primitive carries
            // a CapsuleCollider.
            string collider = type == PrimitiveType.Cube ? "BoxCollider" : type == PrimitiveType.Sphere ? "SphereCollider"
                : type == PrimitiveType.Capsule ? "CapsuleCollider" : "MeshCollider";
            var t = typeof(GameObject).Assembly.GetType("UnityEngine." + collider);
            if (t != null) go.AddComponent(t);
            return go;
        }
    }
}
