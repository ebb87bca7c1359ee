// Stand-in for the Unity player loop, clock, input, logging and application: a frame step that a caller
// runs (Start, FixedUpdate, Update, LateUpdate, then Canvas.willRenderCanvases) and a simulated clock it
// advances.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>The player loop. A host or a test calls Step to run one frame of simulated time.</summary>
    public static partial class Engine
    {
        public static void Step(float dt = 1f / 60f)
        {
            Time.Advance(dt);
            var live = new List<Behaviour>();
            foreach (GameObject go in GameObject.scene.ToArray())
                if (go.activeInHierarchy && go.Awoken)
                    foreach (Component c in go.components) if (c is Behaviour b) live.Add(b);
            foreach (Behaviour b in live)
                if (!b.started && Run(b)) { b.started = true; Behaviour.Send(b, "Start"); }
            // FixedUpdate runs exactly once per step, whatever dt and Time.fixedDeltaTime are.
            // Unity instead runs it as many times as whole fixed steps fit into the elapsed time,
            // which can be zero or several.
            foreach (Behaviour b in live) if (Run(b)) Behaviour.Send(b, "FixedUpdate");
            foreach (Behaviour b in live) if (Run(b)) Behaviour.Send(b, "Update");
            foreach (Behaviour b in live) if (Run(b)) Behaviour.Send(b, "LateUpdate");
            Canvas.SendWillRenderCanvases();
            Input.EndFrame();
        }

        /// <summary>Runs frames of dt seconds until the given simulated time has passed.</summary>
        public static void Run(float seconds, float dt = 0.1f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += dt) Step(dt);
        }

        static bool Run(Behaviour b) => !b.destroyed && b.enabled && b.gameObject != null && b.gameObject.activeInHierarchy;
    }

    public static partial class Time
    {
        public static float time, deltaTime, unscaledTime, unscaledDeltaTime, realtimeSinceStartup, fixedDeltaTime = 0.02f;
        public static float timeScale = 1f;
        public static int frameCount;
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            // deltaTime is dt times timeScale with no upper limit, unlike Unity, which caps it at
            // Time.maximumDeltaTime.
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public static partial class Application
    {
        public static string dataPath = "";
        public static RuntimePlatform platform = RuntimePlatform.LinuxPlayer;
        public static bool isPlaying = true;
        public static string version = "0.0.0";
        public static event Action quitting;
        /// <summary>Ends the session: the quitting event is raised as the engine does on exit.</summary>
        public static void Quit()
        {
            isPlaying = false;
            quitting?.Invoke();
        }
    }

    public static partial class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public static partial class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        /// <summary>The player presses a key; it counts as down until the end of the next frame.</summary>
        public static void Press(KeyCode k) { if (held.Add(k)) down.Add(k); }
        public static void Release(KeyCode k) => held.Remove(k);
        internal static void EndFrame() => down.Clear();
        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public interface ILogHandler
    {
        void LogFormat(LogType logType, Object context, string format, params object[] args);
        void LogException(Exception exception, Object context);
    }

    public interface ILogger : ILogHandler
    {
        ILogHandler logHandler { get; set; }
        void Log(LogType logType, object message);
    }

    public partial class Logger : ILogger
    {
        public Logger(ILogHandler handler) { logHandler = handler; }
        public ILogHandler logHandler { get; set; }
        public void Log(LogType logType, object message) => logHandler.LogFormat(logType, null, "{0}", message?.ToString());
        public void LogFormat(LogType logType, Object context, string format, params object[] args) => logHandler.LogFormat(logType, context, format, args);
        public void LogException(Exception exception, Object context) => logHandler.LogException(exception, context);
    }

    /// <summary>Unity's default handler: the player log, here the console.</summary>
    class ConsoleLogHandler : ILogHandler
    {
        public void LogFormat(LogType logType, Object context, string format, params object[] args) =>
            System.Console.WriteLine(args == null || args.Length == 0 ? format : string.Format(format, args));
        public void LogException(Exception exception, Object context) => System.Console.WriteLine(exception);
    }

    public static partial class Debug
    {
        public static ILogger unityLogger { get; } = new Logger(new ConsoleLogHandler());
        public static void Log(object message) => unityLogger.Log(LogType.Log, message);
        public static void LogWarning(object message) => unityLogger.Log(LogType.Warning, message);
        public static void LogError(object message) => unityLogger.Log(LogType.Error, message);
        public static void LogException(Exception e) => unityLogger.LogException(e, null);
        public static void LogException(Exception e, Object context) => unityLogger.LogException(e, context);
    }

    public static partial class Random
    {
        /// <summary>
        /// The fixed seed gives every run the same sequence, unlike Unity, which seeds its
        /// generator with a different value each time the application starts.
        /// </summary>
        static readonly System.Random rng = new System.Random(1);
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static float value => (float)rng.NextDouble();
    }

    public partial class TextAsset : Object
    {
        public TextAsset() { }
        public TextAsset(string text) { this.text = text; }
        public string text { get; set; } = "";
    }

    public partial class Sprite : Object { }
}
