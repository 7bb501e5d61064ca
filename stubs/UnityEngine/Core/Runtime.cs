// Stand-in for Unity's Time, Debug, Application, PlayerPrefs, Screen, Cursor and SystemInfo: headless.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble { get; private set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static double unscaledTimeAsDouble { get; private set; }
        public static float deltaTime => inFixedTimeStep ? fixedDeltaTime : unscaledDeltaTime * timeScale;
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static bool inFixedTimeStep { get; internal set; }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
        internal static float targetFrameTime => Application.targetFrameRate > 0 ? 1f / Application.targetFrameRate : 1f / 60f;

        internal static void Reset() { timeAsDouble = 0; unscaledTimeAsDouble = 0; frameCount = 0; clock.Restart(); }
        /// <summary>
        /// _dt is used as given and maximumDeltaTime is never read, so deltaTime and time can grow
        /// by more than 0.333 s in one frame; Unity caps deltaTime at maximumDeltaTime.
        /// </summary>
        internal static void Advance(float _dt)
        {
            unscaledDeltaTime = _dt;
            unscaledTimeAsDouble += _dt;
            timeAsDouble += _dt * timeScale;
            frameCount++;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static bool isDebugBuild => false;
        public static event Action<string, string, LogType> logged;

        static void Write(LogType _type, object _message)
        {
            string text = _message?.ToString() ?? "Null";
            logged?.Invoke(text, Environment.StackTrace, _type);
            string prefix = _type switch { LogType.Warning => "[warning] ", LogType.Error => "[error] ", LogType.Exception => "[exception] ", LogType.Assert => "[assert] ", _ => "" };
            // The console shows rich text as Unity's does: colour tags are rendered, not printed.
            Console.Error.WriteLine(prefix + System.Text.RegularExpressions.Regex.Replace(text, "</?color(=[^>]*)?>", ""));
        }

        public static void Log(object _message) => Write(LogType.Log, _message);
        /// <summary>
        /// The _context overloads drop the object, while Unity uses it to link the console message
        /// to that object.
        /// </summary>
        public static void Log(object _message, Object _context) => Write(LogType.Log, _message);
        public static void LogWarning(object _message) => Write(LogType.Warning, _message);
        public static void LogWarning(object _message, Object _context) => Write(LogType.Warning, _message);
        public static void LogError(object _message) => Write(LogType.Error, _message);
        public static void LogError(object _message, Object _context) => Write(LogType.Error, _message);
        public static void LogException(Exception _e) => Write(LogType.Exception, _e);
        public static void LogException(Exception _e, Object _context) => Write(LogType.Exception, _e);
        public static void Assert(bool _condition) { if (!_condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool _condition, object _message) { if (!_condition) Write(LogType.Assert, _message); }
        /// <summary>
        /// The Draw methods do nothing here, while Unity draws these lines in the editor's Scene
        /// view, for _duration seconds in the overloads that take it.
        /// </summary>
        public static void DrawLine(Vector3 _a, Vector3 _b) { }
        public static void DrawLine(Vector3 _a, Vector3 _b, Color _c, float _duration = 0f) { }
        public static void DrawRay(Vector3 _a, Vector3 _d) { }
        public static void DrawRay(Vector3 _a, Vector3 _d, Color _c, float _duration = 0f) { }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16, LinuxServer = 43 }

    public static class Application
    {
        /// <summary>The folder that persistent data and PlayerPrefs live in; UNITY_PERSISTENT_DATA moves it.</summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA");
                // Without the variable, the folder sits under .NET's LocalApplicationData, so on
                // Linux it is not the Unity player's folder under the user's config directory
                // (unity3d/company/product).
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), companyName, productName);
                Directory.CreateDirectory(path);
                return path;
            }
        }
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string version { get; set; } = "1.0.0";
        public static string productName { get; set; } = "Chronicle";
        public static string companyName { get; set; } = "Chronicle";
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused { get; set; } = true;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;

        public static event Func<bool> wantsToQuit;
        public static event Action quitting;
        public static event Action<bool> focusChanged;
        /// <summary>Stand-in: every address the game opens, in order (no browser here).</summary>
        public static readonly List<string> openedUrls = new();

        public static void OpenURL(string _url) { openedUrls.Add(_url); Debug.Log("OpenURL: " + _url); }

        public static void Quit() => Quit(0);
        public static void Quit(int _exitCode)
        {
            if (Headless.quitRequested) return;
            if (wantsToQuit != null)
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                    if (!f()) return;
            Headless.Broadcast("OnApplicationQuit");
            quitting?.Invoke();
            exitCode = _exitCode;
            Headless.quitRequested = true;
        }
        public static int exitCode { get; private set; }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;
        /// <summary>
        /// Prefs are kept as a JSON file in persistentDataPath, while Unity's Linux player keeps
        /// them in a prefs file of its own under the user's config directory.
        /// </summary>
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                if (File.Exists(FilePath))
                    foreach (var kv in JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)))
                        values[kv.Key] = kv.Value is long l ? (object)(int)l : kv.Value is double d ? (float)d : kv.Value;
                return values;
            }
        }

        public static void SetInt(string _key, int _value) => Values[_key] = _value;
        public static void SetFloat(string _key, float _value) => Values[_key] = _value;
        public static void SetString(string _key, string _value) => Values[_key] = _value;
        public static int GetInt(string _key, int _default = 0) => Values.TryGetValue(_key, out object v) && v is int i ? i : _default;
        public static float GetFloat(string _key, float _default = 0f) => Values.TryGetValue(_key, out object v) && v is float f ? f : _default;
        public static string GetString(string _key, string _default = "") => Values.TryGetValue(_key, out object v) && v is string s ? s : _default;
        public static bool HasKey(string _key) => Values.ContainsKey(_key);
        public static void Save() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values, Formatting.Indented));
        /// <summary>Stand-in: forget what is in memory, so the next read comes from the file (a restart).</summary>
        public static void Reload() => values = null;

        static PlayerPrefs() { Application.quitting += () => { if (values != null) Save(); }; }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class SystemInfo
    {
        public static string deviceName => Environment.MachineName;
    }
}

namespace UnityEngine
{
    /// <summary>Key codes with Unity's numbers, for the keys the game names.</summary>
    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, KeypadEnter = 271 }
}

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string _message) : base(_message) { }
    }
}
