// Stands in for Unity's Application (the Android player), PlayerPrefs (a JSON file under persistentDataPath),
// Resources (text files under Assets/), Debug (stderr), Social, and WWW.EscapeURL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using UnityEngine.SocialPlatforms;

namespace UnityEngine
{
    public enum RuntimePlatform { Android }

    public static class Application
    {
        public static bool isEditor => false;
        public static bool isMobilePlatform => true;
        public static RuntimePlatform platform => RuntimePlatform.Android;
        /// <summary>
        /// A fixed value here; Unity returns the application identifier set in the player settings.
        /// </summary>
        public static string identifier => "com.example.factorygame";

        /// <summary>
        /// Comes from PERSISTENT_DATA_PATH or a temp folder and is created on every read; Unity
        /// gives the app's own data folder on the device.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path)) path = Path.Combine(Path.GetTempPath(), "game-persistent-data");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string dataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("GAME_ASSETS_PATH");
                if (!string.IsNullOrEmpty(path)) return path;
                return FindAssets(Directory.GetCurrentDirectory()) ?? FindAssets(AppContext.BaseDirectory) ?? Path.Combine(Directory.GetCurrentDirectory(), "Assets");
            }
        }

        static string FindAssets(string dir)
        {
            for (var d = new DirectoryInfo(dir); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "Assets"))) return Path.Combine(d.FullName, "Assets");
            return null;
        }

        public static void OpenURL(string url)
        {
            Console.WriteLine("OpenURL: " + url);
        }

        /// <summary>
        /// Unlike Unity, which ends the app, this only sends OnApplicationQuit once, and the
        /// process keeps running.
        /// </summary>
        public static void Quit()
        {
            if (Engine.QuitRequested) return;
            Engine.QuitRequested = true;
            Console.WriteLine("Application.Quit");
            Engine.SendQuit();
        }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;
        static string loadedFrom;

        static string File => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, object> Values
        {
            get
            {
                string file = File;
                if (values == null || loadedFrom != file)
                {
                    loadedFrom = file;
                    values = System.IO.File.Exists(file)
                        ? JsonConvert.DeserializeObject<Dictionary<string, object>>(System.IO.File.ReadAllText(file)) ?? new Dictionary<string, object>()
                        : new Dictionary<string, object>();
                }
                return values;
            }
        }

        internal static void Reload() { values = null; }

        static void Set(string key, object value)
        {
            Values[key] = value;
            Save();
        }

        /// <summary>
        /// Every change rewrites the whole file at once; Unity keeps changes in memory until
        /// PlayerPrefs.Save or quit.
        /// </summary>
        static void Save() => System.IO.File.WriteAllText(File, JsonConvert.SerializeObject(Values, Formatting.Indented));
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) { if (Values.Remove(key)) Save(); }

        public static void SetString(string key, string value) => Set(key, value);
        public static void SetInt(string key, int value) => Set(key, (long)value);
        public static void SetFloat(string key, float value) => Set(key, (double)value);

        public static string GetString(string key) => Values.TryGetValue(key, out object v) && v is string s ? s : "";
        public static int GetInt(string key) => Values.TryGetValue(key, out object v) && v is long l ? (int)l : 0;
        public static float GetFloat(string key) => Values.TryGetValue(key, out object v) && (v is double || v is long) ? Convert.ToSingle(v) : 0f;
    }

    public static class Resources
    {
        // Looks for "<path>.<any extension>" under Assets/Resources, then Assets; null when there is no such file.
        public static T Load<T>(string path) where T : Object
        {
            // Also searches Assets itself, whereas Unity loads only from Resources folders; a
            // Sprite comes back empty.
            string file = new[] { Path.Combine(Application.dataPath, "Resources"), Application.dataPath }
                .Select(root => Path.Combine(root, path))
                .SelectMany(p => Directory.Exists(Path.GetDirectoryName(p)) ? Directory.GetFiles(Path.GetDirectoryName(p), Path.GetFileName(p) + ".*") : new string[0])
                .FirstOrDefault();
            if (file == null) return null;
            Object result = null;
            if (typeof(T).IsAssignableFrom(typeof(TextAsset))) result = new TextAsset(System.IO.File.ReadAllText(file));
            else if (typeof(T) == typeof(Sprite)) result = new Sprite();
            if (result != null) result.name = Path.GetFileName(path);
            return (T)result;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine("[Log] " + message);
        public static void LogWarning(object message) => Console.Error.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[Error] " + message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
    }

    public static class Social
    {
        // Set by whoever signs a player in (the sign-in stand-in); nobody is signed in at first.
        public static ILocalUser localUser { get; set; } = new LocalUser();
        // Host API: the last score reported per leaderboard.
        public static readonly Dictionary<string, long> ReportedScores = new Dictionary<string, long>();

        // Host API: the last progress reported per achievement.
        public static readonly Dictionary<string, double> ReportedProgress = new Dictionary<string, double>();

        /// <summary>
        /// Records the value and always reports success; Unity passes the report to the active
        /// social platform.
        /// </summary>
        public static void ReportProgress(string achievementID, double progress, Action<bool> callback)
        {
            ReportedProgress[achievementID] = progress;
            callback?.Invoke(true);
        }

        public static void ReportScore(long score, string board, Action<bool> callback)
        {
            ReportedScores[board] = score;
            callback?.Invoke(true);
        }
    }

    public class WWW
    {
        public static string EscapeURL(string s, Encoding e) =>
            string.Concat(e.GetBytes(s).Select(b => char.IsAsciiLetterOrDigit((char)b) || "-_.*".IndexOf((char)b) >= 0 ? ((char)b).ToString() : b == (byte)' ' ? "+" : "%" + b.ToString("x2")));
    }
}

namespace UnityEngine.SocialPlatforms
{
    public interface ILocalUser
    {
        bool authenticated { get; }
    }

    public class LocalUser : ILocalUser
    {
        public bool authenticated { get; set; }
    }
}
