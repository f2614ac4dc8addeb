// Part of a stand-in for the Unity engine (see README): the frame loop that the player drives,
// Time, Application and Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // The host side of the stand-in: what Unity's player does between the game's scripts.
    public static class Engine
    {
        internal static readonly List<Behaviour> Live = new List<Behaviour>();
        static readonly List<(float at, Action act)> timers = new List<(float, Action)>();
        static readonly List<Object> doomed = new List<Object>();
        static readonly System.Collections.Concurrent.ConcurrentDictionary<(Type, string), MethodInfo> methods = new System.Collections.Concurrent.ConcurrentDictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        internal static List<Behaviour> deferred;

        public static bool QuitRequested { get; internal set; }
        public static event Action FrameEnded;

        public static void SetPaths(string persistentDataPath, string dataPath = null)
        {
            Application.persistent = persistentDataPath;
            if (dataPath != null) Application.data = dataPath;
            PlayerPrefs.Reload();
        }

        internal static void Later(float seconds, Action act) => timers.Add((Time.time + seconds, act));
        internal static void QueueDestroy(Object o) { if (!doomed.Contains(o)) doomed.Add(o); }

        internal static object Message(Object target, string name)
        {
            var type = target.GetType();
            if (!methods.TryGetValue((type, name), out var m))
            {
                for (var t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, name)] = m;
            }
            if (m == null) return null;
            try
            {
                var r = m.Invoke(target, null);
                if (r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
                return r;
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); return null; }
        }

        static int Order(Behaviour b)
        {
            var t = b.GetType();
            if (!orders.TryGetValue(t, out int o))
                orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        // One frame of Unity's player loop: Start, the fixed steps that fit into the time passed, Update,
        // coroutines, LateUpdate, then the end of the frame.
        public static void Frame()
        {
            Time.Advance();
            var now = Live.Where(b => b.isActiveAndEnabled).OrderBy(Order).ToList();
            foreach (var b in now)
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Message(b, "Start"); }
            while (Time.FixedStep())
                foreach (var b in now) if (b.isActiveAndEnabled) Message(b, "FixedUpdate");
            foreach (var b in now) if (b.isActiveAndEnabled) Message(b, "Update");
            foreach (var b in now) if (b is MonoBehaviour mb && b.isActiveAndEnabled)
                    foreach (var co in mb.routines.ToArray()) if (!co.AtEndOfFrame) co.Step();
            foreach (var t in timers.Where(t => t.at <= Time.time).ToList()) { timers.Remove(t); t.act(); }
            foreach (var b in now) if (b.isActiveAndEnabled) Message(b, "LateUpdate");
            foreach (var b in now) if (b is MonoBehaviour mb && b.isActiveAndEnabled)
                    foreach (var co in mb.routines.ToArray()) if (co.AtEndOfFrame) co.Step();
            EndFrame();
        }

        static void EndFrame()
        {
            while (doomed.Count > 0)
            {
                var batch = doomed.ToArray();
                doomed.Clear();
                foreach (var o in batch) if (o) o.DestroyNow();
            }
            FrameEnded?.Invoke();
            SceneManager.LoadPending();
        }

        public static void LoadPendingScene() => SceneManager.LoadPending();

        internal static void Defer(Behaviour b) => deferred.Add(b);
        internal static void WakeDeferred()
        {
            var list = deferred;
            deferred = null;
            foreach (var b in list) if (b && b.gameObject.activeInHierarchy && !b.awoken) b.Wake();
        }

        public static void RunInitializers(Assembly game, RuntimeInitializeLoadType when)
        {
            foreach (var t in game.GetTypes())
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a == null || a.loadType != when || m.GetParameters().Length != 0) continue;
                    try { m.Invoke(null, null); }
                    catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
                }
        }
    }

    public static class Time
    {
        public const float Frame = 1f / 60f;
        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get => inFixedStep ? fixedDeltaTime : frameDelta; private set => frameDelta = value; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// Follows simulated frames, not the clock, unlike Unity, where this is real elapsed time.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static double realtimeSinceStartupAsDouble => unscaledTime;
        public static double timeAsDouble => time;
        public static float timeSinceLevelLoad => time - levelLoadedAt;
        public static int frameCount { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; private set; }
        /// <summary>
        /// Returns deltaTime unsmoothed; Unity's smoothDeltaTime is a smoothed value over recent
        /// frames.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        /// <summary>
        /// Stored but never read here, so it caps neither deltaTime nor the fixed steps run in one
        /// frame, as Unity's does.
        /// </summary>
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float captureDeltaTime { get; set; }
        public static int captureFramerate
        {
            get => captureDeltaTime > 0f ? Mathf.RoundToInt(1f / captureDeltaTime) : 0;
            set => captureDeltaTime = value > 0 ? 1f / value : 0f;
        }
        static float levelLoadedAt, frameDelta;
        static bool inFixedStep;

        /// <summary>
        /// Every frame advances by the fixed Frame of 1/60 s, or by captureDeltaTime when set,
        /// however much real time passed, while Unity measures the real time between frames; with
        /// timeScale 0.5, deltaTime here is 1/120.
        /// </summary>
        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = captureDeltaTime > 0f ? captureDeltaTime : Frame;
            deltaTime = unscaledDeltaTime * timeScale;
            unscaledTime += unscaledDeltaTime;
            time += deltaTime;
        }
        internal static void LevelLoaded() => levelLoadedAt = time;

        // The next fixed step, while one fits into the time passed; deltaTime reads the step inside it.
        internal static bool FixedStep()
        {
            inFixedStep = fixedDeltaTime > 0f && fixedTime + fixedDeltaTime <= time + 1e-5f;
            if (inFixedStep) fixedTime += fixedDeltaTime;
            return inFixedStep;
        }
    }

    public enum RuntimePlatform { LinuxPlayer = 13, WindowsPlayer = 2, OSXPlayer = 1 }
    public enum SystemLanguage { English = 10, Unknown = 43 }

    public static class Application
    {
        internal static string persistent = Environment.GetEnvironmentVariable("WATERTD_PERSISTENT_DATA")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WaterTD");
        internal static string data = Environment.GetEnvironmentVariable("WATERTD_DATA") ?? AppContext.BaseDirectory;

        public static string persistentDataPath { get { Directory.CreateDirectory(persistent); return persistent; } }
        public static string dataPath => data;
        public static string streamingAssetsPath => Path.Combine(data, "StreamingAssets");
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool isBatchMode => false;
        public static bool runInBackground { get; set; }
        /// <summary>
        /// Stored only; frames come as fast as Engine.Frame is called, while Unity paces frames to
        /// this rate.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;
        public static string version => "1.0";
        public static string productName => "WaterTD";
        public static string companyName => "WaterTD";
        public static string unityVersion => "6000.0 stand-in";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage => SystemLanguage.English;

        public static event Func<bool> wantsToQuit;
        public static event Action quitting;

        public static void Quit() => Quit(0);
        /// <summary>
        /// exitCode is ignored and nothing exits here, as the stub only sets Engine.QuitRequested,
        /// while a Unity player ends with this exit code.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null)
                foreach (Func<bool> ask in wantsToQuit.GetInvocationList())
                    if (!ask()) return;
            foreach (var b in Engine.Live.ToList()) if (b.isActiveAndEnabled) Engine.Message(b, "OnApplicationQuit");
            quitting?.Invoke();
            PlayerPrefs.Save();
            Engine.QuitRequested = true;
        }
        /// <summary>
        /// Only logs the address; Unity opens it with the system's default handler.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("[stand-in] open URL: " + url);
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static bool isDebugBuild => false;
        public static event Action<string, string, LogType> StandInLogged;
        static void Write(LogType type, string prefix, object message)
        {
            var text = prefix + message;
            Console.Out.WriteLine(text);
            StandInLogged?.Invoke(message?.ToString(), prefix, type);
        }
        public static void Log(object message) => Write(LogType.Log, "", message);
        /// <summary>
        /// The context object is dropped; Unity uses it to highlight that object when the message
        /// is picked in the Editor console.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, "Warning: ", message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, "Error: ", message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogException(Exception exception) => Write(LogType.Exception, "Exception: ", exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", ""); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, "Assertion failed: ", message); }
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float duration = 0f) { }
    }
}
