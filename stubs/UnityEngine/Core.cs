// Stand-in for the Unity engine: Time, Debug (logs raise Application.logMessageReceived), Application, Resources, PlayerPrefs, Screen, Cursor, SystemInfo.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's static engine services with in-process state. The clocks advance only
    /// through BeginFrame, and every log goes through Debug.Emit to Application's log events.
    /// Paths, platform data and settings are fixed values or plain fields, and preferences and
    /// resources live in memory or behind a settable loader.
    /// </summary>
    public static class Time
    {
        static float s_DeltaTime = 0.02f;
        public static float time { get; private set; }
        public static double timeAsDouble => time;
        public static float deltaTime => Runtime.s_InFixed ? fixedDeltaTime : s_DeltaTime;
        public static float unscaledTime { get; private set; }
        public static double unscaledTimeAsDouble => unscaledTime;
        public static float unscaledDeltaTime { get; private set; } = 0.02f;
        /// <summary>
        /// Unlike Unity, which smooths the value over frames, this equals deltaTime.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float fixedTime { get; private set; }
        /// <summary>
        /// Returns the scaled fixedTime, so it differs from Unity whenever timeScale is not 1.
        /// </summary>
        public static float fixedUnscaledTime => fixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        public static float timeSinceLevelLoad => time - s_LevelLoadTime;
        internal static float s_LevelLoadTime;
        public static bool inFixedTimeStep => Runtime.s_InFixed;
        public static int captureFramerate { get; set; }

        internal static void BeginFrame(float dt)
        {
            // dt is not capped by maximumDeltaTime, unlike Unity. fixedTime is set equal to time
            // each frame instead of advancing in fixedDeltaTime steps. realtimeSinceStartup
            // advances only by frame dt, not by the wall clock.
            if (dt < 0f) dt = 0f;
            unscaledDeltaTime = dt;
            s_DeltaTime = dt * timeScale;
            time += s_DeltaTime;
            fixedTime = time;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            frameCount++;
        }
        internal static void Reset()
        {
            // The clocks run on, as the engine's do for the life of the process: a part's "next time" from
            // an earlier boot must not hold it back after a re-boot.
            s_LevelLoadTime = time;
            s_DeltaTime = 0.02f; unscaledDeltaTime = 0.02f; timeScale = 1f; fixedDeltaTime = 0.02f;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public interface ILogHandler
    {
        void LogFormat(LogType logType, Object context, string format, params object[] args);
        void LogException(Exception exception, Object context);
    }
    public interface ILogger : ILogHandler
    {
        bool logEnabled { get; set; }
        void Log(object message);
        void Log(LogType logType, object message);
    }
    /// <summary>
    /// logHandler and filterLogType are never consulted, unlike Unity, where a Logger forwards to
    /// its handler and filters by type. Every call routes to Debug.
    /// </summary>
    public class Logger : ILogger
    {
        public Logger(ILogHandler logHandler) { this.logHandler = logHandler; }
        public ILogHandler logHandler { get; set; }
        public bool logEnabled { get; set; } = true;
        public LogType filterLogType { get; set; } = LogType.Log;
        public void Log(object message) => Debug.Log(message);
        public void Log(LogType logType, object message) => Debug.Emit(logType, message?.ToString() ?? "Null");
        public void Log(string tag, object message) => Debug.Log(tag + ": " + message);
        public void LogWarning(string tag, object message) => Debug.LogWarning(tag + ": " + message);
        public void LogError(string tag, object message) => Debug.LogError(tag + ": " + message);
        public void LogFormat(LogType logType, Object context, string format, params object[] args) => Debug.Emit(logType, string.Format(format, args));
        public void LogException(Exception exception, Object context) => Debug.LogException(exception, context);
    }

    public static class Debug
    {
        public static ILogger unityLogger { get; } = new Logger(null);
        public static bool isDebugBuild => true;
        internal static void Emit(LogType type, string message, string stack = "")
        {
            if (!unityLogger.logEnabled) return;
            Application.RaiseLog(message, stack ?? "", type);
        }
        static string S(object m) => m == null ? "Null" : m is Object o && !o ? "null" : m.ToString();
        public static void Log(object message) => Emit(LogType.Log, S(message));
        public static void Log(object message, Object context) => Emit(LogType.Log, S(message));
        public static void LogFormat(string format, params object[] args) => Emit(LogType.Log, string.Format(format, args));
        public static void LogFormat(Object context, string format, params object[] args) => Emit(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Emit(LogType.Warning, S(message));
        public static void LogWarning(object message, Object context) => Emit(LogType.Warning, S(message));
        public static void LogWarningFormat(string format, params object[] args) => Emit(LogType.Warning, string.Format(format, args));
        public static void LogWarningFormat(Object context, string format, params object[] args) => Emit(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Emit(LogType.Error, S(message));
        public static void LogError(object message, Object context) => Emit(LogType.Error, S(message));
        public static void LogErrorFormat(string format, params object[] args) => Emit(LogType.Error, string.Format(format, args));
        public static void LogErrorFormat(Object context, string format, params object[] args) => Emit(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context) => Emit(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace);
        public static void LogAssertion(object message) => Emit(LogType.Assert, S(message));
        public static void Assert(bool condition) { if (!condition) Emit(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Emit(LogType.Assert, S(message)); }
        public static void Assert(bool condition, string message) { if (!condition) Emit(LogType.Assert, message); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest) { }
        public static void Break() { }
        public static void ClearDeveloperConsole() { }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum SystemLanguage { English = 10, Unknown = 43 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        /// <summary>
        /// As field-like events, wantsToQuit and focusChanged can be raised only inside
        /// Application, and no code here raises them. Unity asks wantsToQuit before quitting and
        /// reports focus changes.
        /// </summary>
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;
        internal static bool s_Quitting;
        static string s_DataPath;
        static string s_PersistentDataPath;

        internal static void RaiseLog(string condition, string stack, LogType type)
        {
            logMessageReceived?.Invoke(condition, stack, type);
            logMessageReceivedThreaded?.Invoke(condition, stack, type);
        }
        internal static void RaiseQuitting() => quitting?.Invoke();

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool isBatchMode => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform => Environment.OSVersion.Platform == PlatformID.Win32NT ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static string version => "1.0";
        public static string unityVersion => "6000.0.0f1";
        public static string productName => "Game";
        public static string companyName => "Company";
        public static string identifier => "com.company.game";
        public static string dataPath { get => s_DataPath ?? (s_DataPath = Path.Combine(AppContext.BaseDirectory, "Game_Data")); set => s_DataPath = value; }
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string persistentDataPath
        {
            get => s_PersistentDataPath ?? (s_PersistentDataPath = Path.Combine(Path.GetTempPath(), "unity-standin-persistent"));
            set => s_PersistentDataPath = value;
        }
        public static string temporaryCachePath => Path.GetTempPath();
        public static void Quit() => Quit(0);
        /// <summary>
        /// exitCode is ignored.
        /// </summary>
        public static void Quit(int exitCode) { if (!s_Quitting) Runtime.Quit(); }
        /// <summary>
        /// Does nothing, unlike Unity, which opens the URL.
        /// </summary>
        public static void OpenURL(string url) { }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Runtime.AllObjects(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Runtime.AllObjects(type).ToArray();
        public static Func<string, Type, Object> loader;
        public static Object Load(string path) => Load(path, typeof(Object));
        /// <summary>
        /// With no loader set, every load gives null. Unity reads from Resources folders.
        /// </summary>
        public static Object Load(string path, Type systemTypeInstance) => loader?.Invoke(path, systemTypeInstance);
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        /// <summary>
        /// Returns at most the single asset Load finds, and LoadAsync loads synchronously.
        /// </summary>
        public static T[] LoadAll<T>(string path) where T : Object { var o = Load<T>(path); return o != null ? new[] { o } : new T[0]; }
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => new ResourceRequest { m_Asset = Load<T>(path) };
        public static void UnloadAsset(Object assetToUnload) { }
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
        /// <summary>
        /// Returns a new empty instance rather than a built-in asset.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live only in this dictionary, so unlike Unity they are lost when the process
        /// ends, and Save does nothing.
        /// </summary>
        static readonly Dictionary<string, object> s_Values = new Dictionary<string, object>();
        public static void SetInt(string key, int value) => s_Values[key] = value;
        public static void SetFloat(string key, float value) => s_Values[key] = value;
        public static void SetString(string key, string value) => s_Values[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => s_Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0) => s_Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => s_Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => s_Values.ContainsKey(key);
        public static void DeleteKey(string key) => s_Values.Remove(key);
        public static void DeleteAll() => s_Values.Clear();
        public static void Save() { }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public struct Resolution { public int width, height; public int refreshRate; }
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; }
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; fullScreen = fullscreen; }
    }
    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier => "standin-device";
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int processorCount => Environment.ProcessorCount;
        public static int systemMemorySize => 8192;
        public static string graphicsDeviceName => "None";
    }
    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
        public static int GetQualityLevel() => 0;
        /// <summary>
        /// The level is ignored, and GetQualityLevel always returns 0.
        /// </summary>
        public static void SetQualityLevel(int index) { }
    }
}
