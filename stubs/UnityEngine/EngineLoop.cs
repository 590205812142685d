/*
 * Stand-in for the Unity engine's player loop, written for this plugin. The host (or a test) calls
 * EngineLoop.Tick once a frame: game time advances, Start runs before a behaviour's first Update,
 * Update runs on every active and enabled behaviour, coroutines resume (WaitForSeconds counts game
 * time), and objects passed to Destroy are removed at the end of the frame. Awake runs as soon as
 * a component is on an active scene object; OnDestroy when it is destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Drives frames by hand through Tick: game time advances, Start and Update run in
    /// DefaultExecutionOrder order, coroutines resume and queued Destroy calls are carried out.
    /// Unlike Unity's player loop, FixedUpdate, LateUpdate and OnEnable are never called.
    /// </summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal float m_resumeAt;
        internal bool m_done;
    }

    public static class EngineLoop
    {
        private static readonly object s_lock = new object();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<Object> s_destroyQueue = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>While set, every new GameObject is a prefab asset rather than a scene object.</summary>
        public static bool BuildingAssets { get; set; }

        /// <summary>Runs one frame of the given length in seconds.</summary>
        public static void Tick(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;

            var behaviours = new List<MonoBehaviour>();
            foreach (var go in GameObject.SceneObjects())
            {
                if (!go.activeInHierarchy) continue;
                foreach (var c in go.ComponentsSnapshot())
                    if (c is MonoBehaviour mb && mb.m_awoken) behaviours.Add(mb);
            }
            behaviours.Sort((a, b) => Order(a.GetType()).CompareTo(Order(b.GetType())));

            foreach (var mb in behaviours)
            {
                if (mb.m_started || Object.IsNull(mb) || !mb.isActiveAndEnabled) continue;
                mb.m_started = true;
                Invoke(mb, "Start");
            }
            foreach (var mb in behaviours)
            {
                if (!mb.m_started || Object.IsNull(mb) || !mb.isActiveAndEnabled) continue;
                Invoke(mb, "Update");
            }

            List<Coroutine> due;
            lock (s_lock) due = s_coroutines.Where(c => !c.m_done && c.m_resumeAt <= Time.time).ToList();
            foreach (var co in due)
            {
                if (Object.IsNull(co.m_owner) || !co.m_owner.gameObject.activeInHierarchy) { co.m_done = true; continue; }
                Advance(co);
            }
            lock (s_lock) s_coroutines.RemoveAll(c => c.m_done);

            FlushDestroyed();
        }

        /// <summary>Removes everything queued by Destroy.</summary>
        public static void FlushDestroyed()
        {
            List<Object> queue;
            lock (s_lock) { queue = new List<Object>(s_destroyQueue); s_destroyQueue.Clear(); }
            foreach (var o in queue) Object.DestroyNow(o);
        }

        internal static void QueueDestroy(Object o)
        {
            lock (s_lock) s_destroyQueue.Add(o);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_owner = owner };
            co.m_stack.Push(routine);
            Advance(co);
            if (!co.m_done) lock (s_lock) s_coroutines.Add(co);
            return co;
        }

        internal static void StopCoroutinesOf(MonoBehaviour owner)
        {
            lock (s_lock)
                foreach (var co in s_coroutines)
                    if (ReferenceEquals(co.m_owner, owner)) co.m_done = true;
        }

        internal static void StopCoroutinesOf(Component c)
        {
            if (c is MonoBehaviour mb) StopCoroutinesOf(mb);
        }

        private static void Advance(Coroutine co)
        {
            while (co.m_stack.Count > 0)
            {
                var top = co.m_stack.Peek();
                if (!top.MoveNext())
                {
                    co.m_stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds w:
                        co.m_resumeAt = Time.time + w.m_seconds;
                        return;
                    case IEnumerator nested:
                        co.m_stack.Push(nested);
                        continue;
                    // Anything else, a yielded Coroutine included, resumes next frame; Unity would
                    // wait for a yielded Coroutine to finish first.
                    default:
                        co.m_resumeAt = Time.time;
                        return;
                }
            }
            co.m_done = true;
        }

        private static int Order(Type t) => t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;

        /// <summary>Calls Awake on every component of an active scene hierarchy that has not had it.</summary>
        internal static void AwakeHierarchy(GameObject root)
        {
            if (root.isAsset || !root.activeInHierarchy) return;
            var pending = new List<Component>();
            foreach (var go in root.Walk(false))
                foreach (var c in go.ComponentsSnapshot())
                    if (!c.m_awoken) pending.Add(c);
            foreach (var c in pending.OrderBy(c => Order(c.GetType())))
                if (!Object.IsNull(c) && c.gameObject.activeInHierarchy) Awaken(c);
        }

        internal static void Awaken(Component c)
        {
            if (c.m_awoken) return;
            c.m_awoken = true;
            Invoke(c, "Awake");
        }

        /// <summary>Calls a parameterless lifecycle method, public or not, declared on the type or a base type.</summary>
        internal static void Invoke(Component c, string method)
        {
            var type = c.GetType();
            MethodInfo mi;
            lock (s_methods)
            {
                if (!s_methods.TryGetValue((type, method), out mi))
                {
                    for (var t = type; t != null && mi == null; t = t.BaseType)
                        mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    s_methods[(type, method)] = mi;
                }
            }
            if (mi == null) return;
            try
            {
                var result = mi.Invoke(c, null);
                if (result is IEnumerator routine && c is MonoBehaviour mb) StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        /// <summary>Destroys every scene object not kept with DontDestroyOnLoad, and resets game time.</summary>
        public static void ResetScene(bool keepPersistent = true)
        {
            foreach (var go in GameObject.SceneObjects())
            {
                if (go.transform.parent != null) continue;
                if (keepPersistent && go.m_dontDestroyOnLoad) continue;
                Object.DestroyNow(go);
            }
            lock (s_lock) s_coroutines.RemoveAll(c => Object.IsNull(c.m_owner));
        }
    }

    /// <summary>
    /// Writes plain lines to standard output, without the stack trace and log file that Unity's
    /// Debug keeps.
    /// </summary>
    public static class Debug
    {
        public static void Log(object message) => System.Console.Out.WriteLine(message);
        public static void LogWarning(object message) => System.Console.Out.WriteLine("Warning: " + message);
        public static void LogError(object message) => System.Console.Out.WriteLine("Error: " + message);
        public static void LogException(Exception e) => System.Console.Out.WriteLine("Exception: " + e);
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Builds a scene by name; the game registers its scenes here.</summary>
        public static readonly Dictionary<string, Action> Scenes = new Dictionary<string, Action>();

        /// <summary>
        /// Tears down and rebuilds at once, inside the call; Unity's LoadScene finishes loading
        /// only in the next frame.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            EngineLoop.ResetScene();
            if (Scenes.TryGetValue(sceneName, out var build)) build();
        }
    }
}
