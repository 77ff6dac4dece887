// Stand-in of the engine's (Unity's) player loop, which the host and the tests call: Time, Awake on
// creation, Start before the first Update, Update on active behaviours, coroutines,
// deferred Destroy and OnDestroy. Also Debug and Random.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> SceneObjects = new List<GameObject>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> PendingDestroy = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs one frame of the given length.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.frameCount++;
            var behaviours = SceneObjects.ToArray().Where(g => !Object.IsNull(g) && g.activeInHierarchy)
                .SelectMany(g => g.m_components.OfType<Behaviour>()).ToArray();
            foreach (var b in behaviours) if (Live(b) && !b.m_started) { b.m_started = true; Call(b, "Start"); }
            foreach (var b in behaviours) if (Live(b)) Call(b, "Update");
            foreach (var c in Coroutines.ToArray()) c.Step();
            Coroutines.RemoveAll(c => c.m_done);
            Input.EndFrame();
            foreach (var p in PendingDestroy.ToArray())
                if (p.at <= Time.time) { PendingDestroy.Remove(p); p.obj.DestroyNow(); }
        }

        /// <summary>Runs frames for the given seconds.</summary>
        public static void Run(float seconds, float deltaTime = 0.1f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += deltaTime) Frame(deltaTime);
        }

        private static bool Live(Behaviour b) => !Object.IsNull(b) && b.enabled && b.gameObject.activeInHierarchy && b.m_awoken;

        /// <summary>Destroys every object of the scene but those kept by DontDestroyOnLoad (the end of a world).</summary>
        public static void Clear()
        {
            foreach (var go in SceneObjects.ToArray()) if (!Object.IsNull(go) && go.transform.parent == null && !go.m_persistent) go.DestroyNow();
            PendingDestroy.Clear();
        }

        internal static void QueueDestroy(Object obj, float delay) => PendingDestroy.Add((obj, Time.time + delay));

        internal static MethodInfo Find(Type type, string name)
        {
            lock (Methods)
            {
                if (Methods.TryGetValue((type, name), out var m)) return m;
                for (var t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return Methods[(type, name)] = m;
            }
        }

        /// <summary>Calls a message method such as Awake or Update; an exception is logged, as the engine does.</summary>
        internal static void Call(Component c, string name)
        {
            var m = Find(c.GetType(), name);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Awaken(Component c)
        {
            if (!(c is Behaviour b) || b.m_awoken) return;
            b.m_awoken = true;
            Call(b, "Awake");
        }

        internal static void CallOnDestroy(Behaviour b)
        {
            if (b.m_awoken && !b.m_destroyed) Call(b, "OnDestroy");
        }

        internal static void OnActiveChanged(GameObject go, bool wasActive)
        {
            if (!wasActive && go.activeInHierarchy) ActivateTree(go);
        }

        /// <summary>Awake for every behaviour that has not woken yet in an active hierarchy.</summary>
        internal static void ActivateTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.m_components.ToArray()) Awaken(c);
            foreach (var child in go.transform.m_children.ToArray()) ActivateTree(child.gameObject);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        /// <summary>Where the engine's log lines go; the console by default.</summary>
        public static Action<string> Sink = Console.WriteLine;
        public static void Log(object message) => Sink($"[Unity] {message}");
        public static void LogWarning(object message) => Sink($"[Unity:Warning] {message}");
        public static void LogError(object message) => Sink($"[Unity:Error] {message}");
        public static void LogException(Exception e) => Sink($"[Unity:Exception] {e}");
    }

    public static class Random
    {
        /// <summary>
        /// The fixed seed gives the same sequence on every run. Unity seeds its generator
        /// differently at each start.
        /// </summary>
        private static System.Random s_random = new System.Random(1);
        /// <summary>
        /// NextDouble stays below 1, so value and the float Range never reach their top. Unity's
        /// Random.value and float Range include both ends.
        /// </summary>
        public static float value => (float)s_random.NextDouble();
        public static float Range(float min, float max) => min + (float)s_random.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : s_random.Next(min, max);
        public static Vector2 insideUnitCircle { get { double a = s_random.NextDouble() * Math.PI * 2, r = Math.Sqrt(s_random.NextDouble()); return new Vector2((float)(Math.Cos(a) * r), (float)(Math.Sin(a) * r)); } }
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
    }
}
