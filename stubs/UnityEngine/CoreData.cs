// Stand-in for the Unity engine (not Unity): PlayerPrefs kept in a JSON file, and JsonUtility over System.Text.Json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    /// <summary>
    /// Unity's PlayerPrefs also offers DeleteAll, which this stub does not have.
    /// </summary>
    public static class PlayerPrefs
    {
        private sealed class Store
        {
            public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
        }

        private static Store store;

        // A new play reads the file of its own data folder.
        internal static void StandInNewPlay()
        {
            store = null;
        }

        private static string FilePath
        {
            get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); }
        }

        private static Store Data
        {
            get
            {
                if (store == null)
                {
                    try
                    {
                        store = File.Exists(FilePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath), Options) : null;
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning("PlayerPrefs file unreadable, starting empty: " + e.Message);
                    }
                    store ??= new Store();
                }
                return store;
            }
        }

        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            WriteIndented = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        };

        private static void Forget(string key)
        {
            Data.ints.Remove(key);
            Data.floats.Remove(key);
            Data.strings.Remove(key);
        }

        public static void SetInt(string key, int value)
        {
            Forget(key);
            Data.ints[key] = value;
            // Every SetInt, SetFloat, SetString and DeleteKey here rewrites the whole file at
            // once. Unity keeps changes in memory until Save is called or the application quits.
            Save();
        }

        public static void SetFloat(string key, float value)
        {
            Forget(key);
            Data.floats[key] = value;
            Save();
        }

        public static void SetString(string key, string value)
        {
            Forget(key);
            Data.strings[key] = value ?? "";
            Save();
        }

        public static int GetInt(string key)
        {
            return GetInt(key, 0);
        }

        public static int GetInt(string key, int defaultValue)
        {
            return Data.ints.TryGetValue(key, out int v) ? v : defaultValue;
        }

        public static float GetFloat(string key)
        {
            return GetFloat(key, 0f);
        }

        public static float GetFloat(string key, float defaultValue)
        {
            return Data.floats.TryGetValue(key, out float v) ? v : defaultValue;
        }

        public static string GetString(string key)
        {
            return GetString(key, "");
        }

        public static string GetString(string key, string defaultValue)
        {
            return Data.strings.TryGetValue(key, out string v) ? v : defaultValue;
        }

        public static bool HasKey(string key)
        {
            return Data.ints.ContainsKey(key) || Data.floats.ContainsKey(key) || Data.strings.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            Forget(key);
            Save();
        }

        public static void Save()
        {
            string path = FilePath;
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Data, Options));
            File.Move(tmp, path, true);
        }
    }

    public static class JsonUtility
    {
        // Fields only, as the engine does: public ones and [SerializeField] private ones, not [NonSerialized], not properties.
        private static void FieldsOnly(JsonTypeInfo info)
        {
            // Arrays, lists and dictionaries keep System.Text.Json's own handling here, so a
            // dictionary field is written as a JSON object. Unity's JsonUtility skips dictionary
            // fields and does not support a bare array as the top-level value.
            if (info.Kind != JsonTypeInfoKind.Object)
            {
                return;
            }
            info.Properties.Clear();
            for (Type t = info.Type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Compiler-generated backing fields are always skipped, so an auto-property
                    // marked [field: SerializeField] is not written, although Unity serializes it.
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || f.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute)))
                    {
                        continue;
                    }
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField)))
                    {
                        continue;
                    }
                    FieldInfo field = f;
                    JsonPropertyInfo p = info.CreateJsonPropertyInfo(field.FieldType, field.Name);
                    p.Get = obj => field.GetValue(obj);
                    p.Set = (obj, value) => field.SetValue(obj, value);
                    info.Properties.Add(p);
                }
            }
            if (info.CreateObject == null && !info.Type.IsValueType && !info.Type.IsAbstract)
            {
                Type type = info.Type;
                info.CreateObject = () => Activator.CreateInstance(type, true);
            }
        }

        private static readonly JsonSerializerOptions Compact = Make(false);
        private static readonly JsonSerializerOptions Pretty = Make(true);

        private static JsonSerializerOptions Make(bool indented)
        {
            DefaultJsonTypeInfoResolver resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(FieldsOnly);
            return new JsonSerializerOptions
            {
                WriteIndented = indented,
                IncludeFields = true,
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
                TypeInfoResolver = resolver
            };
        }

        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return "";
            }
            return JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? Pretty : Compact);
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return default;
            }
            return JsonSerializer.Deserialize<T>(json, Compact);
        }
    }
}
