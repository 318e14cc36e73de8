// Stand-in for Unity's PlayerPrefs (kept in one JSON file, whose path the environment variable
// PLAYERPREFS_FILE names) and JsonUtility (public and [SerializeField] fields of [Serializable] types,
// lists and nested classes included; fields missing from the JSON keep their initial values).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        /// <summary>
        /// Unity keeps prefs in the platform's own store and also writes them when the application
        /// quits; this stub writes its JSON file only when Save is called.
        /// </summary>
        static Dictionary<string, string> values;
        static string loadedFrom;

        static string FilePath => Environment.GetEnvironmentVariable("PLAYERPREFS_FILE") is string p && p.Length > 0
            ? p : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".stackup.playerprefs.json");

        static Dictionary<string, string> Values
        {
            get
            {
                string path = FilePath;
                // The file is read again whenever PLAYERPREFS_FILE names a different path, which
                // Unity's PlayerPrefs has no counterpart for; values set but not saved are dropped
                // at that point.
                if (values != null && loadedFrom == path) return values;
                loadedFrom = path;
                values = File.Exists(path)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>()
                    : new Dictionary<string, string>();
                return values;
            }
        }

        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetString(string key, string value) => Values[key] = value;
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void Save()
        {
            var v = Values;
            var dir = Path.GetDirectoryName(loadedFrom);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(loadedFrom, JsonSerializer.Serialize(v, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            }));
        }
    }

    public static class JsonUtility
    {
        static IEnumerable<FieldInfo> Fields(Type t)
        {
            // Unlike Unity, which skips fields whose type lacks [Serializable], this stub writes
            // and reads such fields like any other.
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.IsNotSerialized && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null)) yield return f;
        }

        public static string ToJson(object obj)
        {
            using var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream)) Write(w, obj, obj.GetType());
            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }

        static void Write(Utf8JsonWriter w, object v, Type t)
        {
            if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t.IsEnum) w.WriteNumberValue(Convert.ToInt64(v));
            else if (t == typeof(float)) w.WriteNumberValue((float)v);
            else if (t == typeof(double)) w.WriteNumberValue((double)v);
            else if (t.IsPrimitive) w.WriteNumberValue(Convert.ToInt64(v));
            else if (typeof(IList).IsAssignableFrom(t))
            {
                var element = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                w.WriteStartArray();
                if (v != null) foreach (var e in (IList)v) Write(w, e, element);
                w.WriteEndArray();
            }
            else
            {
                if (v == null) v = Activator.CreateInstance(t, true);
                w.WriteStartObject();
                foreach (var f in Fields(t)) { w.WritePropertyName(f.Name); Write(w, f.GetValue(v), f.FieldType); }
                w.WriteEndObject();
            }
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            using var doc = JsonDocument.Parse(json);
            return (T)Read(doc.RootElement, typeof(T), null);
        }

        static object Read(JsonElement e, Type t, object into)
        {
            if (t == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : e.ToString();
            if (t == typeof(bool)) return e.ValueKind == JsonValueKind.True;
            if (t.IsEnum) return Enum.ToObject(t, e.GetInt64());
            if (t.IsPrimitive) return Convert.ChangeType(e.GetDouble(), t, CultureInfo.InvariantCulture);
            if (typeof(IList).IsAssignableFrom(t))
            {
                var element = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var items = new List<object>();
                foreach (var item in e.EnumerateArray()) items.Add(Read(item, element, null));
                if (t.IsArray)
                {
                    var a = Array.CreateInstance(element, items.Count);
                    for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i);
                    return a;
                }
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in items) list.Add(item);
                return list;
            }
            if (e.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON object expected for " + t.Name);
            var obj = into ?? Activator.CreateInstance(t, true);
            foreach (var f in Fields(t))
                if (e.TryGetProperty(f.Name, out var value)) f.SetValue(obj, Read(value, f.FieldType, null));
            return obj;
        }
    }
}
