// Stand-in for UnityEngine.PlayerPrefs: int/float/string values kept in a JSON file under persistentDataPath.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Values are read from the JSON file once for each persistentDataPath and kept in memory, and
    /// they reach disk only when Save is called. A file that fails to parse is logged rather than
    /// thrown, and whatever was read before the failure stays. Unity instead keeps preferences in a
    /// platform store such as the registry or a plist.
    /// </summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;
        static string loadedFrom;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        internal static void Forget() { values = null; loadedFrom = null; }

        static Dictionary<string, object> Values
        {
            get
            {
                var file = FilePath;
                if (values != null && loadedFrom == file) return values;
                values = new Dictionary<string, object>();
                loadedFrom = file;
                if (File.Exists(file))
                {
                    try
                    {
                        foreach (var p in JObject.Parse(File.ReadAllText(file)).Properties())
                            values[p.Name] = p.Value.Type == JTokenType.Integer ? (object)p.Value.Value<int>()
                                : p.Value.Type == JTokenType.Float ? (object)p.Value.Value<float>() : p.Value.Value<string>();
                    }
                    catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not read saved preferences: " + e.Message); }
                }
                return values;
            }
        }

        public static void SetInt(string key, int value) => Values[key] = value;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static void SetString(string key, string value) => Values[key] = value ?? "";
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) => Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);

        public static void Save()
        {
            if (values == null) return;
            var o = new JObject();
            foreach (var p in values)
                o[p.Key] = p.Value is int i ? new JValue(i) : p.Value is float f ? new JValue(f) : new JValue((string)p.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(loadedFrom));
            File.WriteAllText(loadedFrom, o.ToString(Formatting.Indented));
        }
    }
}
