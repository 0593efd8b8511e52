// Stand-in for the Unity engine (UnityEngine.dll): PlayerPrefs, kept in playerprefs.json under
// Application.persistentDataPath. Changes reach the file at Save (the player also saves when it quits).
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, object> s_Values;
        static string s_Path;

        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        static Dictionary<string, object> Values
        {
            get
            {
                string path = FilePath;
                if (s_Values == null || s_Path != path)
                {
                    s_Path = path;
                    s_Values = File.Exists(path)
                        ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(path)) ?? new Dictionary<string, object>()
                        : new Dictionary<string, object>();
                }
                return s_Values;
            }
        }

        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out object value) && value is string text ? text : defaultValue;

        public static void SetString(string key, string value) => Values[key] = value ?? string.Empty;

        /// <summary>Numbers read back from the file are longs; an int key holds a whole number.</summary>
        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out object value) && value is int or long ? System.Convert.ToInt32(value) : defaultValue;

        public static void SetInt(string key, int value) => Values[key] = value;

        public static float GetFloat(string key, float defaultValue) => Values.TryGetValue(key, out object value) && value is float or double ? System.Convert.ToSingle(value) : defaultValue;

        public static void SetFloat(string key, float value) => Values[key] = value;

        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static void DeleteKey(string key) => Values.Remove(key);

        /// <summary>Writes the preferences read from the current data folder; those of a folder left since are not written.</summary>
        public static void Save()
        {
            if (s_Values != null && s_Path == FilePath)
            {
                File.WriteAllText(s_Path, JsonConvert.SerializeObject(s_Values, Formatting.Indented));
            }
        }
    }
}
