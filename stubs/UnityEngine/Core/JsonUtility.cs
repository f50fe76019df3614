// Stand-in for UnityEngine (not Unity's code): only what the project calls.
// JsonUtility over Newtonsoft.Json, following Unity's serialization rules (see Serial).
using System;
#pragma warning disable SYSLIB0050 // [Serializable] / [NonSerialized] are read as Unity reads them
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sw = new StringWriter(CultureInfo.InvariantCulture);
            using (var w = new JsonTextWriter(sw) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
            {
                var t = obj.GetType();
                if (t.IsPrimitive || obj is string || t.IsEnum || obj is IEnumerable) { w.WriteStartObject(); w.WriteEndObject(); }
                else Serial.WriteObject(w, obj, 0);
            }
            return sw.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + "'.");
            var obj = Activator.CreateInstance(type, true);
            Serial.Populate(obj, Parse(json), 0, null);
            Serial.FillNulls(obj, 0);
            return obj;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrWhiteSpace(json)) return;
            Serial.Populate(objectToOverwrite, Parse(json), 0, null);
            Serial.FillNulls(objectToOverwrite, 0);
        }

        internal static JObject Parse(string json)
        {
            try
            {
                using (var r = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
                {
                    var tok = JToken.ReadFrom(r);
                    if (tok is JObject o) return o;
                }
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            throw new ArgumentException("JSON must represent an object type.");
        }
    }

    /// <summary>
    /// Unity's serialization rules: public or [SerializeField] instance fields (not static, const, readonly or
    /// [NonSerialized]) whose type is a primitive, string, enum, UnityEngine.Object, a [Serializable] class/struct
    /// or a Unity value type, or a List/array of those. Properties, dictionaries and interfaces are skipped.
    /// Base class fields come first; nesting stops at depth 10.
    /// </summary>
    internal static class Serial
    {
        const int MaxDepth = 10;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly Assembly engine = typeof(Object).Assembly;

        internal static FieldInfo[] Fields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out var cached)) return cached;
                var chain = new List<Type>();
                for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
                var list = new List<FieldInfo>();
                foreach (var t in chain)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsLiteral || (f.Attributes & FieldAttributes.NotSerialized) != 0) continue;
                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                        if (IsSerializable(f.FieldType, true)) list.Add(f);
                    }
                return fieldCache[type] = list.ToArray();
            }
        }

        internal static bool IsSerializable(Type t, bool allowCollection)
        {
            if (t.IsPrimitive) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (t == typeof(string) || t.IsEnum || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && IsSerializable(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return allowCollection && IsSerializable(t.GetGenericArguments()[0], false);
            if (t.IsAbstract || t.IsInterface || t.IsPointer || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.Assembly == typeof(object).Assembly) return false;            // DateTime, Guid, Nullable...
            if (t.Assembly == engine && t.IsValueType) return true;               // Vector3, Color, Rect...
            return (t.Attributes & TypeAttributes.Serializable) != 0 && !t.IsGenericTypeDefinition;
        }

        /// <summary>A Unity value type without serializable fields (e.g. Rect: x, y, width, height) goes by its settable number properties.</summary>
        static PropertyInfo[] ValueProps(Type t)
        {
            if (t.Assembly != engine || !t.IsValueType || Fields(t).Length > 0) return null;
            var props = t.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.PropertyType.IsPrimitive).ToArray();
            var rect = props.Where(p => p.Name == "x" || p.Name == "y" || p.Name == "width" || p.Name == "height").ToArray();
            return rect.Length == 4 ? rect : props;
        }

        // ---- writing -------------------------------------------------------------------------

        internal static void WriteObject(JsonWriter w, object obj, int depth)
        {
            w.WriteStartObject();
            if (depth <= MaxDepth)
            {
                var props = ValueProps(obj.GetType());
                if (props != null)
                    foreach (var p in props) { w.WritePropertyName(p.Name); WriteValue(w, p.GetValue(obj), p.PropertyType, depth + 1); }
                else
                    foreach (var f in Fields(obj.GetType())) { w.WritePropertyName(f.Name); WriteValue(w, f.GetValue(obj), f.FieldType, depth + 1); }
            }
            w.WriteEndObject();
        }

        static void WriteValue(JsonWriter w, object v, Type t, int depth)
        {
            if (t == typeof(string)) { w.WriteValue((string)v ?? ""); return; }
            if (t.IsEnum) { w.WriteValue(Convert.ToInt64(v, CultureInfo.InvariantCulture)); return; }
            if (t == typeof(float)) { w.WriteValue((float)v); return; }
            if (t == typeof(double)) { w.WriteValue((double)v); return; }
            if (t == typeof(bool)) { w.WriteValue((bool)v); return; }
            if (t == typeof(char)) { w.WriteValue((int)(char)v); return; }
            if (t == typeof(ulong)) { w.WriteValue((ulong)v); return; }
            if (t.IsPrimitive) { w.WriteValue(Convert.ToInt64(v, CultureInfo.InvariantCulture)); return; }
            if (typeof(Object).IsAssignableFrom(t))
            {
                w.WriteStartObject(); w.WritePropertyName("instanceID");
                w.WriteValue(v is Object o && o ? o.GetInstanceID() : 0); w.WriteEndObject(); return;
            }
            if (t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var e = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                w.WriteStartArray();
                if (v != null) foreach (var x in (IEnumerable)v) WriteValue(w, x, e, depth);
                w.WriteEndArray();
                return;
            }
            if (v == null) v = depth <= MaxDepth ? Activator.CreateInstance(t, true) : null;
            if (v == null) { w.WriteStartObject(); w.WriteEndObject(); return; }
            WriteObject(w, v, depth);
        }

        // ---- reading -------------------------------------------------------------------------

        /// <summary>Resolves a reference to another asset: its Resources path (or null if unknown).</summary>
        internal delegate Object AssetResolver(string path, Type type);

        internal static void Populate(object obj, JObject jo, int depth, AssetResolver resolve)
        {
            if (depth > MaxDepth) return;
            var t = obj.GetType();
            var props = ValueProps(t);
            if (props != null)
            {
                foreach (var p in props)
                    if (jo.TryGetValue(p.Name, out var tok)) { var v = Read(tok, p.PropertyType, p.GetValue(obj), depth + 1, resolve, out bool ok); if (ok) p.SetValue(obj, v); }
                return;
            }
            foreach (var f in Fields(t))
            {
                if (!jo.TryGetValue(f.Name, out var tok)) continue;
                var value = Read(tok, f.FieldType, f.GetValue(obj), depth + 1, resolve, out bool ok);
                if (ok) f.SetValue(obj, value);
            }
        }

        /// <summary>Reads a value of type t; ok is false when the token doesn't fit (the field keeps its value).</summary>
        static object Read(JToken tok, Type t, object existing, int depth, AssetResolver resolve, out bool ok)
        {
            ok = true;
            try
            {
                if (t == typeof(string))
                    return tok.Type == JTokenType.Null ? null : tok is JValue sv ? Convert.ToString(sv.Value, CultureInfo.InvariantCulture) : tok.ToString(Formatting.None);
                if (t.IsEnum)
                    return tok.Type == JTokenType.String ? Enum.Parse(t, (string)tok, true) : Enum.ToObject(t, tok.Value<long>());
                if (t.IsPrimitive)
                {
                    if (t == typeof(bool) && tok.Type != JTokenType.Boolean) return Convert.ToDouble(((JValue)tok).Value, CultureInfo.InvariantCulture) != 0;
                    if (t == typeof(char)) return (char)tok.Value<long>();
                    return Convert.ChangeType(((JValue)tok).Value, t, CultureInfo.InvariantCulture);
                }
                if (typeof(Object).IsAssignableFrom(t))
                {
                    if (tok.Type == JTokenType.String && resolve != null) return resolve((string)tok, t);
                    if (tok is JObject ro && ro.TryGetValue("instanceID", out var id)) return EngineHost.FindByInstanceId(id.Value<int>());
                    return null;
                }
                if (t.IsArray)
                {
                    if (!(tok is JArray ja)) { ok = false; return null; }
                    var e = t.GetElementType();
                    var arr = Array.CreateInstance(e, ja.Count);
                    for (int i = 0; i < ja.Count; i++) arr.SetValue(Read(ja[i], e, null, depth, resolve, out _), i);
                    return arr;
                }
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                {
                    if (!(tok is JArray ja)) { ok = false; return null; }
                    var e = t.GetGenericArguments()[0];
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (var x in ja) list.Add(Read(x, e, null, depth, resolve, out _));
                    return list;
                }
                if (!(tok is JObject jo)) { ok = false; return existing; }
                var obj = existing ?? Activator.CreateInstance(t, true);
                Populate(obj, jo, depth, resolve);
                return obj;
            }
            catch (Exception) { ok = false; return existing; }
        }

        /// <summary>Unity never leaves a serialized string, list, array or [Serializable] class field null.</summary>
        internal static void FillNulls(object obj, int depth)
        {
            if (obj == null || depth >= MaxDepth) return;
            foreach (var f in Fields(obj.GetType()))
            {
                var t = f.FieldType;
                if (t.IsPrimitive || t.IsEnum || typeof(Object).IsAssignableFrom(t)) continue;
                var v = f.GetValue(obj);
                if (v == null)
                {
                    if (t == typeof(string)) v = "";
                    else if (t.IsArray) v = Array.CreateInstance(t.GetElementType(), 0);
                    else v = Activator.CreateInstance(t, true);
                    if (!t.IsValueType) f.SetValue(obj, v);
                }
                if (t == typeof(string) || t.Assembly == engine) continue;
                if (v is IList items)
                {
                    for (int i = 0; i < items.Count; i++)
                        if (items[i] != null && !(items[i] is string) && !(items[i] is Object) && !items[i].GetType().IsPrimitive && !items[i].GetType().IsEnum) FillNulls(items[i], depth + 1);
                }
                else if (!t.IsValueType) FillNulls(v, depth + 1);
                else if (Fields(t).Length > 0) { FillNulls(v, depth + 1); f.SetValue(obj, v); }
            }
        }
    }
}
