// Stand-in for the Unity engine: the frame loop the host drives, coroutines, time, the application and the console log.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// The host's handle on the stand-in. Objects made before the first Step form the scene and
    /// wake on that Step; afterwards they wake as they are made or activated, as in the engine.
    /// Each Step runs Start, Update, coroutines and end-of-frame coroutines once.
    /// </summary>
    public static class Engine
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<(float at, Action action)> timers = new List<(float, Action)>();

        public static bool Running { get; private set; }

        internal static void Add(GameObject g) { lock (objects) objects.Add(g); }
        internal static void Remove(GameObject g) { lock (objects) objects.Remove(g); }
        internal static List<GameObject> Objects() { lock (objects) return objects.ToList(); }
        internal static void At(float time, Action action) => timers.Add((time, action));

        private static readonly MainThreadContext context = new MainThreadContext();

        public static void Step(float deltaTime = 1 / 60f)
        {
            // As in the engine, awaits in scripts come back to the thread that runs frames, and an
            // exception escaping an async void method is logged rather than ending the program.
            SynchronizationContext.SetSynchronizationContext(context);
            context.Run();
            if (!Running)
            {
                Running = true;
                foreach (var c in Objects().SelectMany(g => g.components.ToList())) c.Wake();
            }
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (var t in timers.Where(t => t.at <= Time.time).ToList()) { timers.Remove(t); t.action(); }
            var live = Objects().Where(g => g.activeInHierarchy).SelectMany(g => g.components.ToList()).Where(c => c.enabledNow).ToList();
            foreach (var c in live.Where(c => !c.started)) { c.started = true; c.Call("Start"); }
            foreach (var c in live.Where(c => !c.destroyed && c.enabledNow)) c.Call("Update");
            foreach (var m in live.OfType<MonoBehaviour>()) m.StepCoroutines(false);
            foreach (var m in live.OfType<MonoBehaviour>()) m.StepCoroutines(true);
        }

        /// <summary>Empties the scene and the clock, as loading a new scene does.</summary>
        public static void Reset()
        {
            foreach (var g in Objects()) g.DestroyNow();
            timers.Clear();
            Running = false;
            Time.time = 0;
        }
    }

    internal sealed class MainThreadContext : SynchronizationContext
    {
        private readonly Queue<(SendOrPostCallback, object)> posted = new Queue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state) { lock (posted) posted.Enqueue((d, state)); }

        internal void Run()
        {
            while (true)
            {
                (SendOrPostCallback d, object state) next;
                lock (posted) { if (posted.Count == 0) return; next = posted.Dequeue(); }
                try { next.d(next.state); } catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>Waits on the same stepped clock as WaitForSeconds: the host sets the pace.</summary>
    public class WaitForSecondsRealtime : WaitForSeconds
    {
        public WaitForSecondsRealtime(float seconds) : base(seconds) { }
    }

    public class WaitForEndOfFrame : YieldInstruction { }

    public class WaitUntil : YieldInstruction
    {
        internal readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
    }

    public class AsyncOperation : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object waitingOn;
        private float resumeAt;

        internal Coroutine(IEnumerator routine) { stack.Push(routine); }
        internal bool Done => stack.Count == 0;
        internal bool AtEndOfFrame => waitingOn is WaitForEndOfFrame;

        internal void Step()
        {
            if (waitingOn is WaitForSeconds && Time.time < resumeAt) return;
            if (waitingOn is WaitUntil w && !w.predicate()) return;
            if (waitingOn is Coroutine c && !c.Done) return;
            waitingOn = null;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                // As in the engine, an exception ends the coroutine and is logged.
                bool moved;
                try { moved = top.MoveNext(); } catch (Exception e) { Debug.LogException(e); stack.Clear(); return; }
                if (!moved) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case WaitForSeconds s: resumeAt = Time.time + s.seconds; break;
                    case WaitUntil u when u.predicate(): continue;
                }
                waitingOn = top.Current;
                return;
            }
        }
    }

    public enum RuntimePlatform { LinuxPlayer, WindowsPlayer }
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum StackTraceLogType { None, ScriptOnly, Full }

    public static class Application
    {
        /// <summary>Where the wizard keeps its files: the UNITY_PERSISTENT_DATA_PATH setting, else ./data.</summary>
        public static string persistentDataPath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                path = Path.GetFullPath(string.IsNullOrEmpty(path) ? "data" : path);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string version => typeof(Application).Assembly.GetName().Version.ToString(3);
        public static string productName => "Calibration";
        public static RuntimePlatform platform => Environment.OSVersion.Platform == PlatformID.Unix ? RuntimePlatform.LinuxPlayer : RuntimePlatform.WindowsPlayer;
        public static event Action quitting;

        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) { }

        /// <summary>No browser here: the address is only logged.</summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);

        public static void Quit() => quitting?.Invoke();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
    }

    public static class Resources
    {
        /// <summary>Assets are not rebuilt: a settings asset loads with its fields' defaults, anything else is missing.</summary>
        public static T Load<T>(string path) where T : Object =>
            typeof(ScriptableObject).IsAssignableFrom(typeof(T)) ? (T)Activator.CreateInstance(typeof(T)) : null;
    }
}
