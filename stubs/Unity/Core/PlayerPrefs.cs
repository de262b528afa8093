// Stand-in for the Unity engine: PlayerPrefs kept in a JSON file in persistentDataPath.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Keeps prefs as JSON in a file under persistentDataPath, where Unity uses the platform's own
    /// store. The file is read on first access, and an unreadable file gives an empty set. Nothing
    /// reaches disk until Save, which writes a temporary file and moves it over the old one.
    /// </summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, JToken> store;
        static readonly object gate = new object();
        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");
        static Dictionary<string, JToken> S
        {
            get
            {
                if (store != null) return store;
                try { store = File.Exists(FilePath) ? JsonConvert.DeserializeObject<Dictionary<string, JToken>>(File.ReadAllText(FilePath)) : null; }
                catch (JsonException) { store = null; }
                return store ??= new Dictionary<string, JToken>();
            }
        }
        internal static void ResetCache() { lock (gate) store = null; }

        public static void SetInt(string key, int value) { lock (gate) S[key] = value; }
        public static void SetFloat(string key, float value) { lock (gate) S[key] = value; }
        public static void SetString(string key, string value) { lock (gate) S[key] = value ?? ""; }
        public static int GetInt(string key, int defaultValue = 0) { lock (gate) return S.TryGetValue(key, out var v) && v.Type == JTokenType.Integer ? (int)v : defaultValue; }
        public static float GetFloat(string key, float defaultValue = 0f) { lock (gate) return S.TryGetValue(key, out var v) && v.Type == JTokenType.Float ? (float)v : defaultValue; }
        public static string GetString(string key, string defaultValue = "") { lock (gate) return S.TryGetValue(key, out var v) && v.Type == JTokenType.String ? (string)v : defaultValue; }
        public static bool HasKey(string key) { lock (gate) return S.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (gate) S.Remove(key); }
        public static void Save()
        {
            lock (gate)
            {
                Directory.CreateDirectory(Application.persistentDataPath);
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(S, Formatting.Indented));
                File.Move(tmp, FilePath, true);
            }
        }
    }
}
