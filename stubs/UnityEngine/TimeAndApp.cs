// Stand-in for UnityEngine.Time, Screen, Application, Debug, PlayerPrefs, JsonUtility (Unity engine), written for this project's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>Game time: a fixed 1/60 s per frame, not wall time.</summary>
    public static class Time
    {
        static double s_time;
        public static int frameCount { get; private set; }
        public static float time => (float)s_time;
        /// <summary>
        /// In Unity this is wall-clock time since startup. Here it equals Time.time, the frame
        /// count divided by the frame rate.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_time;
        public static float deltaTime => 1f / Engine.FrameRate;
        /// <summary>
        /// There is no time scale here, so this always equals deltaTime. In Unity, deltaTime
        /// follows Time.timeScale and this does not.
        /// </summary>
        public static float unscaledDeltaTime => 1f / Engine.FrameRate;
        internal static void BeginFrame() { frameCount++; s_time = frameCount / (double)Engine.FrameRate; }
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    /// <summary>The fixed 1920x1080 screen.</summary>
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
    }

    public static class Application
    {
        public static string companyName => "DefaultCompany";
        public static string productName => "Tactics";
        public static bool isPlaying => true;
        /// <summary>
        /// Always true in this stub, whereas Unity reports whether the player window actually has
        /// focus.
        /// </summary>
        public static bool isFocused => true;
        /// <summary>~/.config/unity3d/&lt;company&gt;/&lt;product&gt; as the Linux player has it (XDG_CONFIG_HOME respected); created on first use.</summary>
        public static string persistentDataPath
        {
            get
            {
                var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(config))
                    config = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                var p = Path.Combine(config, "unity3d", companyName, productName);
                Directory.CreateDirectory(p);
                return p;
            }
        }
    }

    /// <summary>Log output goes to standard error.</summary>
    public static class Debug
    {
        static readonly object s_lock = new object();
        static void Write(string level, object message, Object context)
        {
            var ctx = context is null ? "" : $" [{context}]";
            lock (s_lock) Console.Error.WriteLine(level == null ? $"{message}{ctx}" : $"{level}: {message}{ctx}");
        }
        public static void Log(object message) => Write(null, message, null);
        public static void LogWarning(object message) => Write("Warning", message, null);
        public static void LogError(object message) => Write("Error", message, null);
        public static void LogError(object message, Object context) => Write("Error", message, context);
        public static void LogException(Exception exception) => Write("Exception", exception, null);
    }

    /// <summary>Key/value preferences kept as JSON in Application.persistentDataPath/prefs.json.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> s_data;
        static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.json");
        static Dictionary<string, object> Data
        {
            get
            {
                if (s_data != null) return s_data;
                s_data = new Dictionary<string, object>();
                try
                {
                    if (File.Exists(FilePath))
                    {
                        var raw = JsonConvert.DeserializeObject<Dictionary<string, Newtonsoft.Json.Linq.JToken>>(File.ReadAllText(FilePath));
                        foreach (var kv in raw ?? new Dictionary<string, Newtonsoft.Json.Linq.JToken>())
                            s_data[kv.Key] = kv.Value.Type switch
                            {
                                Newtonsoft.Json.Linq.JTokenType.Integer => (object)kv.Value.ToObject<int>(),
                                Newtonsoft.Json.Linq.JTokenType.Float => kv.Value.ToObject<float>(),
                                _ => kv.Value.ToObject<string>(),
                            };
                    }
                }
                catch (Exception e) { Debug.LogWarning($"PlayerPrefs: could not read {FilePath}: {e.Message}"); }
                return s_data;
            }
        }
        public static float GetFloat(string key, float defaultValue = 0f) => Data.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        /// <summary>
        /// Each SetFloat writes the whole file at once. Unity keeps changes in memory until Save is
        /// called or the application quits.
        /// </summary>
        public static void SetFloat(string key, float value) { Data[key] = value; Save(); }
        public static void Save()
        {
            if (s_data == null) return;
            try { File.WriteAllText(FilePath, JsonConvert.SerializeObject(s_data, Formatting.Indented)); }
            catch (Exception e) { Debug.LogWarning($"PlayerPrefs: could not write {FilePath}: {e.Message}"); }
        }
    }

    /// <summary>Unity's JSON utility: public and [SerializeField] fields of [Serializable] types.</summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) => obj == null ? "" : UnitySerialization.ToJson(obj, prettyPrint);
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            var target = Activator.CreateInstance(type, nonPublic: true);
            UnitySerialization.Populate(target, Newtonsoft.Json.Linq.JObject.Parse(json), null);
            return target;
        }
    }
}
