// Stand-in for UnityEngine (not Unity's code): only what the project calls.
// Object: identity, the "== null" of a destroyed object, Destroy, Instantiate (deep copy), FindObjects*.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61
    }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public partial class Object
    {
        int instanceId = ++EngineHost.nextInstanceId;
        string objectName;
        internal bool destroyed;

        public HideFlags hideFlags { get; set; }
        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => objectName ?? "";
        internal virtual void SetName(string value) => objectName = value;

        public int GetInstanceID() => instanceId;
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null, yNull = y is null;
            if (xNull && yNull) return true;
            if (yNull) return x.destroyed;
            if (xNull) return y.destroyed;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !(exists is null) && !exists.destroyed;

        // ---- Destroy -------------------------------------------------------------------------

        /// <summary>Destroyed at the end of the frame (or after t seconds of game time).</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj is null || obj.destroyed) return;
            EngineHost.destroyQueue.Add((obj, Time.timeAsDouble + Math.Max(0f, t)));
        }
        /// <summary>
        /// allowDestroyingAssets is ignored here, so an asset is destroyed just like a scene
        /// object; Unity refuses to destroy an asset unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => EngineHost.DestroyNow(obj);
        /// <summary>The one scene is never unloaded, so everything already stays.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        // ---- Instantiate ---------------------------------------------------------------------

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                var srcGo = original as GameObject ?? ((Component)original).gameObject;
                var map = new Dictionary<object, object>();
                var copy = CloneHierarchy(srcGo, map);
                copy.name = srcGo.name + "(Clone)";
                var t = copy.transform;
                if (parent != null) t.SetParent(parent, worldStays && pos == null);
                if (pos != null) { t.rotation = rot.Value; t.position = pos.Value; }
                foreach (var pair in map)
                    if (pair.Key is Component src && !(src is Transform))
                        CopyFields(src, pair.Value, map);
                copy.SetActive(srcGo.activeSelf);   // the copy was built inactive: this runs Awake/OnEnable
                return original is GameObject ? copy : (Object)map[original];
            }
            if (original is ScriptableObject so)
            {
                var c = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                CopyFields(so, c, new Dictionary<object, object>());
                c.name = so.name + "(Clone)";
                c.Created();
                return c;
            }
            // Other assets (Mesh, Material, Texture...): a member-wise copy with its own collections.
            var o = (Object)original.MemberwiseClone();
            o.destroyed = false;
            o.instanceId = ++EngineHost.nextInstanceId;
            o.objectName = original.name + "(Clone)";
            for (var ty = o.GetType(); ty != typeof(Object); ty = ty.BaseType)
                foreach (var f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly) f.SetValue(o, CopyCollection(f.GetValue(o)));
            return o;
        }

        static object CopyCollection(object v)
        {
            if (v is Array a) return a.Clone();
            if (v is IEnumerable && !(v is string) && v.GetType().IsGenericType)
                try { return Activator.CreateInstance(v.GetType(), v); } catch { }
            return v;
        }

        static GameObject CloneHierarchy(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name);
            go.SetActive(false);
            go.layer = src.layer; go.tag = src.tag; go.hideFlags = src.hideFlags;
            map[src] = go; map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform) continue;
                var copy = go.AddComponentRaw(c.GetType());
                map[c] = copy;
                if (c is Behaviour b) ((Behaviour)copy).enabledValue = b.enabledValue;
            }
            foreach (Transform child in src.transform)
            {
                var cgo = CloneHierarchy(child.gameObject, map);
                bool active = child.gameObject.activeSelf;
                cgo.transform.SetParent(go.transform, false);
                cgo.activeSelfValue = active;
            }
            return go;
        }

        /// <summary>
        /// Copies the serialized fields (Unity's rules; for the stand-in's own types every field, as their state is
        /// what Unity keeps natively). References inside the copied hierarchy point at the copies.
        /// </summary>
        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            var t = src.GetType();
            var fields = new List<FieldInfo>();
            if (t.Assembly != typeof(Object).Assembly) fields.AddRange(Serial.Fields(t));
            else
                for (var x = t; x != typeof(MonoBehaviour) && x != typeof(Behaviour) && x != typeof(Component)
                     && x != typeof(ScriptableObject) && x != typeof(Object); x = x.BaseType)
                    fields.AddRange(x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => !f.IsInitOnly));
            foreach (var f in fields)
                f.SetValue(dst, CopyValue(f.GetValue(src), f.FieldType, map, 0));
        }

        static object CopyValue(object v, Type type, Dictionary<object, object> map, int depth)
        {
            if (v == null || v is string || v is Delegate || type.IsPrimitive || type.IsEnum) return v is Delegate ? null : v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var vt = v.GetType();
            if (v is Array a)
            {
                var e = vt.GetElementType();
                var r = Array.CreateInstance(e, a.Length);
                for (int i = 0; i < a.Length; i++) r.SetValue(CopyValue(a.GetValue(i), e, map, depth), i);
                return r;
            }
            if (v is IList list && vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                var e = vt.GetGenericArguments()[0];
                var r = (IList)Activator.CreateInstance(vt);
                foreach (var x in list) r.Add(CopyValue(x, e, map, depth));
                return r;
            }
            if (depth >= 10 || vt.Assembly == typeof(Object).Assembly || !Serial.IsSerializable(vt, false)) return CopyCollection(v);
            var copy = Activator.CreateInstance(vt, true);
            foreach (var f in Serial.Fields(vt))
                f.SetValue(copy, CopyValue(f.GetValue(v), f.FieldType, map, depth + 1));
            return copy;
        }

        // ---- Find ----------------------------------------------------------------------------

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindAll(typeof(T), false).Cast<T>().ToArray();
        /// <summary>
        /// Every overload here ignores sortMode: the results always come in the order of
        /// EngineHost's lists, which the summary on FindAll gives as creation order. With None,
        /// Unity gives no set order.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include).Cast<T>().ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => (T)FindAll(typeof(T), false).FirstOrDefault();

        /// <summary>Live scene objects of a type, in creation order (== instance id order).</summary>
        static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            if (typeof(GameObject).IsAssignableFrom(type))
                return EngineHost.gameObjects.Where(g => !g.destroyed && (includeInactive || g.activeInHierarchy)).ToList();
            if (typeof(ScriptableObject).IsAssignableFrom(type))
                return EngineHost.scriptableObjects.Where(s => !s.destroyed && type.IsInstanceOfType(s)).ToList();
            return EngineHost.components.Where(c => !c.destroyed && type.IsInstanceOfType(c) && (includeInactive || c.gameObject.activeInHierarchy)).ToList();
        }
    }
}
