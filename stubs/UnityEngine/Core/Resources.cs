// Stand-in for UnityEngine (not Unity's code): only what the project calls.
// Resources: files under <AppFolder>/Resources/, results cached per file. TextAsset from text files,
// ScriptableObjects/prefabs from .json (JsonUtility's form plus "$type"); other file kinds through Readers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public partial class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text
        {
            get
            {
                int skip = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(data, skip, data.Length - skip);
            }
        }
        public byte[] bytes => data;
        public override string ToString() => text;
    }

    public static partial class Resources
    {
        /// <summary>
        /// Stand-in hook: readers for other file kinds by extension (".png", ".wav", ".uss"...), each making an
        /// Object from a file path. Stand-in parts fill it from a [RuntimeInitializeOnLoadMethod] (not reset by Boot).
        /// </summary>
        public static readonly Dictionary<string, Func<string, Object>> Readers = new Dictionary<string, Func<string, Object>>(StringComparer.OrdinalIgnoreCase);

        static readonly string[] textExtensions = { ".txt", ".json", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".fnt", ".md" };
        internal static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

        static string Root => Path.Combine(EngineHost.Settings.AppFolder, "Resources");

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path)) return null;
            path = path.Replace('\\', '/').Trim('/');
            var dir = Path.Combine(Root, Path.GetDirectoryName(path) ?? "");
            var baseName = Path.GetFileName(path);
            if (!Directory.Exists(dir)) return null;
            foreach (var file in Directory.GetFiles(dir, baseName + ".*").OrderBy(f => f, StringComparer.Ordinal))
            {
                if (Path.GetFileNameWithoutExtension(file) != baseName) continue;
                var obj = LoadFile(file, systemTypeInstance);
                if (obj && systemTypeInstance.IsInstanceOfType(obj)) return obj;
            }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            var dir = Path.Combine(Root, (path ?? "").Replace('\\', '/').Trim('/'));
            if (!Directory.Exists(dir)) return new Object[0];
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => LoadFile(f, systemTypeInstance)).Where(o => o && systemTypeInstance.IsInstanceOfType(o)).ToArray();
        }


        static Object LoadFile(string file, Type type)
        {
            var ext = Path.GetExtension(file);
            bool asset = ext.Equals(".json", StringComparison.OrdinalIgnoreCase) && type != typeof(TextAsset);
            if (asset && type == typeof(Object)) asset = File.ReadAllText(file).Contains("\"$type\"");
            bool text = !asset && textExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase);
            if (!asset && !text && !Readers.ContainsKey(ext)) return null;
            string key = file + (asset ? "|asset" : "");
            if (cache.TryGetValue(key, out var hit) && hit) return hit;
            Object obj;
            try
            {
                if (asset) obj = AssetFile.Load(file, type, o => cache[key] = o);
                else if (text) obj = new TextAsset(File.ReadAllBytes(file));
                else obj = Readers[ext](file);
            }
            catch (Exception e) { Debug.LogError("Resources: can't load " + file + ": " + e.Message); return null; }
            if (obj) { obj.name = Path.GetFileNameWithoutExtension(file); cache[key] = obj; }
            return obj;
        }
    }

    /// <summary>
    /// ScriptableObject / prefab assets stored as JSON: the object's serialized fields, "$type" where needed,
    /// other assets referenced by their Resources path. A prefab: {"$type":"GameObject","name":..,"position":[x,y,z],
    /// "rotation":[x,y,z] (euler), "scale":[x,y,z],"active":true,"components":[{"$type":..,fields}],"children":[..]}.
    /// </summary>
    internal static class AssetFile
    {
        static readonly Serial.AssetResolver resolve = (path, type) => Resources.Load(path, type);

        internal static Object Load(string file, Type requested, Action<Object> early)
        {
            var jo = JsonUtility.Parse(File.ReadAllText(file));
            var typeName = (string)jo["$type"];
            var type = typeName == null ? requested : typeName == "GameObject" ? typeof(GameObject) : EngineHost.FindType(typeName);
            if (type == null) throw new ArgumentException("unknown type " + typeName);
            if (type == typeof(GameObject))
            {
                EngineHost.loadingAssets++;
                try { return Prefab(jo, null); } finally { EngineHost.loadingAssets--; }
            }
            if (type.IsAbstract || !typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("not an asset type: " + type);
            var obj = (Object)Activator.CreateInstance(type, true);
            obj.name = Path.GetFileNameWithoutExtension(file);
            early(obj);
            Serial.Populate(obj, jo, 0, resolve);
            Serial.FillNulls(obj, 0);
            if (obj is ScriptableObject so) so.Created();
            return obj;
        }

        static Vector3 Vec(JToken t, Vector3 fallback)
            => t is JArray a && a.Count >= 3 ? new Vector3((float)a[0], (float)a[1], (float)a[2]) : fallback;

        static GameObject Prefab(JObject jo, Transform parent)
        {
            var go = new GameObject((string)jo["name"] ?? "GameObject");
            var t = go.transform;
            if (parent != null) t.SetParent(parent, false);
            t.localPosition = Vec(jo["position"], Vector3.zero);
            t.localRotation = jo["rotation"] is JArray r && r.Count == 4 ? new Quaternion((float)r[0], (float)r[1], (float)r[2], (float)r[3]) : Quaternion.Euler(Vec(jo["rotation"], Vector3.zero));
            t.localScale = Vec(jo["scale"], Vector3.one);
            if (jo["layer"] != null) go.layer = (int)jo["layer"];
            if (jo["tag"] != null) go.tag = (string)jo["tag"];
            go.activeSelfValue = jo["active"] == null || (bool)jo["active"];
            if (jo["components"] is JArray comps)
                foreach (JObject c in comps)
                {
                    var type = EngineHost.FindType((string)c["$type"]) ?? throw new ArgumentException("unknown component type " + c["$type"]);
                    // A second entry of a type already on the object fills that same component
                    // instead of adding another, whereas a Unity prefab can hold several
                    // components of one type.
                    var comp = type == typeof(Transform) ? t : go.GetComponent(type) ?? go.AddComponent(type);
                    if (comp == null) continue;
                    if (c["enabled"] != null && comp is Behaviour b) b.enabledValue = (bool)c["enabled"];
                    Serial.Populate(comp, c, 0, resolve);
                    Serial.FillNulls(comp, 0);
                }
            if (jo["children"] is JArray kids)
                foreach (JObject k in kids) Prefab(k, t);
            return go;
        }
    }
}
