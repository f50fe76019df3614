// Stand-in for UnityEngine (not Unity's code): only what the project calls.
// PlayerPrefs in <persistentDataPath>/playerprefs.json, loaded lazily, written on Save() and at Shutdown.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static partial class PlayerPrefs
    {
        static Dictionary<string, object> values;
        static bool dirty;

        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                try
                {
                    if (File.Exists(FilePath))
                        foreach (var p in JObject.Parse(File.ReadAllText(FilePath)).Properties())
                            values[p.Name] = p.Value.Type == JTokenType.Integer ? (object)(int)p.Value
                                : p.Value.Type == JTokenType.Float ? (object)(float)p.Value : (string)p.Value;
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: unreadable " + FilePath + ": " + e.Message); }
                return values;
            }
        }

        static T Get<T>(string key, T defaultValue) => Values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;

        public static int GetInt(string key) => Get(key, 0);
        public static float GetFloat(string key) => Get(key, 0f);
        public static string GetString(string key) => Get(key, "");
        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static void Save()
        {
            if (!dirty || values == null) return;
            var o = new JObject();
            foreach (var p in values)
                o[p.Key] = p.Value is float f ? new JValue(double.Parse(f.ToString("R", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture)) : JToken.FromObject(p.Value);
            File.WriteAllText(FilePath, o.ToString(Formatting.Indented));
            dirty = false;
        }

        /// <summary>Drops the cache (Boot): the next call reads the file of the current data folder.</summary>
        internal static void Reset() { values = null; dirty = false; }
    }
}
