// Stand-in for the Unity engine: the frame loop the headless Player and the tests drive.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerHost
    {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static bool sortNeeded;
        static int seq;
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        class Invocation { public MonoBehaviour mb; public string method; public Action action; public float at, rate; }
        static readonly List<Invocation> invokes = new List<Invocation>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        static bool quitSent;

        public static bool QuitRequested { get; private set; }
        public static int ExitCode { get; private set; }
        internal static void RequestQuit(int code) { if (!QuitRequested) ExitCode = code; QuitRequested = true; }

        public static void RunRuntimeInit(RuntimeInitializeLoadType t, params Assembly[] asms)
        {
            foreach (var a in asms)
                foreach (var type in a.GetTypes())
                    foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var at = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (at == null || at.loadType != t || m.GetParameters().Length > 0 || m.ContainsGenericParameters) continue;
                        try { m.Invoke(null, null); }
                        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    }
        }

        // One frame: time step, Start, Update, Invoke, coroutines, LateUpdate, end of frame, Destroy.
        internal static FrameTiming lastTiming;
        // Hooks for the other parts of the stand-in: after the time step (input), and after LateUpdate (canvases, rendering).
        internal static event Action EarlyFrame, LateFrame;
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        public static void Frame(float dt)
        {
            long t0 = clock.ElapsedTicks;
            LowLevel.PlayerLoop.Run(typeof(PlayerLoop.TimeUpdate));
            Time.Step(dt);
            LowLevel.PlayerLoop.Run(typeof(PlayerLoop.Initialization));
            LowLevel.PlayerLoop.Run(typeof(PlayerLoop.EarlyUpdate));
            while (posted.TryDequeue(out var a)) Run(a);
            if (EarlyFrame != null) Run(EarlyFrame);
            // Frame calls no FixedUpdate method on any MonoBehaviour, whereas Unity calls it zero
            // or more times per frame in steps of Time.fixedDeltaTime.
            LowLevel.PlayerLoop.Run(typeof(PlayerLoop.FixedUpdate));
            LowLevel.PlayerLoop.Run(typeof(PlayerLoop.PreUpdate));
            behaviours.RemoveAll(b => b.destroyed);
            if (sortNeeded) { var s = behaviours.OrderBy(b => b.order).ThenBy(b => b.seq).ToList(); behaviours.Clear(); behaviours.AddRange(s); sortNeeded = false; }
            var list = behaviours.ToArray();
            foreach (var b in list)
                if (!b.started && !b.destroyed && b.isActiveAndEnabled)
                {
                    b.started = true;
                    if (b.Call("Start") is IEnumerator e) b.StartCoroutine(e);
                }
            LowLevel.PlayerLoop.Run(typeof(PlayerLoop.Update));
            foreach (var b in list) if (b.started && !b.destroyed && b.isActiveAndEnabled && b.Has("Update")) b.Call("Update");
            foreach (var inv in invokes.ToArray())
            {
                if (Time.time < inv.at || !invokes.Contains(inv)) continue;
                if (inv.rate > 0f) inv.at += Math.Max(inv.rate, 1e-4f); else invokes.Remove(inv);
                if (inv.action != null) Run(inv.action);
                else if (!inv.mb.destroyed) inv.mb.Call(inv.method);
            }
            RunCoroutines(false);
            LowLevel.PlayerLoop.Run(typeof(PlayerLoop.PreLateUpdate));
            foreach (var b in list) if (b.started && !b.destroyed && b.isActiveAndEnabled && b.Has("LateUpdate")) b.Call("LateUpdate");
            if (LateFrame != null) Run(LateFrame);
            LowLevel.PlayerLoop.Run(typeof(PlayerLoop.PostLateUpdate));
            RunCoroutines(true);
            FlushDestroy();
            if (QuitRequested && !quitSent) { quitSent = true; Broadcast("OnApplicationQuit"); }
            double ms = (clock.ElapsedTicks - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            lastTiming = new FrameTiming { frameStartTimestamp = (ulong)t0, cpuFrameTime = ms, cpuMainThreadFrameTime = ms };
        }

        static void Run(Action a) { try { a(); } catch (Exception e) { Debug.LogException(e); } }
        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var c in coroutines.ToArray())
                if (!c.done && c.Ready(endOfFrame)) c.Step();
            coroutines.RemoveAll(c => c.done);
        }
        internal static void FlushDestroy()
        {
            while (pendingDestroy.Count > 0)
            {
                var l = pendingDestroy.ToArray(); pendingDestroy.Clear();
                foreach (var o in l) Object.DestroyImmediate(o);
            }
        }

        // Sends a message (OnApplicationQuit, OnApplicationPause, OnApplicationFocus, ...) to every live MonoBehaviour.
        public static void Broadcast(string message, object arg = null)
        {
            foreach (var b in behaviours.ToArray()) if (!b.destroyed && b.awoken && b.Has(message)) b.Call(message, arg);
        }

        // The statics of the game and the engine as a new process finds them: Statics takes their values once, before the
        // first run, Reset puts them back. A collection keeps its object (the JIT folds static readonly fields into code) and
        // gets its first contents back; PlayerHost's own state is Reset's.
        static List<(FieldInfo f, object v, object items)> firstStatics;
        public static void Statics(params Assembly[] game)
        {
            var types = game.Append(typeof(PlayerHost).Assembly).SelectMany(a => a.GetTypes()).Where(t => !t.ContainsGenericParameters && t != typeof(PlayerHost)).ToList();
            foreach (var t in types) System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(t.TypeHandle);
            firstStatics = types.SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => !f.IsLiteral).Select(f => f.GetValue(null) is var v && v is Array a ? (f, v, a.Clone()) : (f, v, Collection(v) != null ? ((IEnumerable)v).Cast<object>().ToArray() : null)).ToList();
        }
        static Type Collection(object v) { var c = v?.GetType().GetInterface("ICollection`1"); return c != null && !(bool)c.GetProperty("IsReadOnly").GetValue(v) ? c : null; }

        public static void Reset()
        {
            foreach (var go in GameObject.all.ToArray()) if (go.transform.parent_ == null) Object.DestroyImmediate(go);
            foreach (var go in GameObject.all.ToArray()) Object.DestroyImmediate(go);
            foreach (var so in ScriptableObject.all.ToArray()) Object.DestroyImmediate(so);
            foreach (var (f, v, items) in firstStatics ?? new List<(FieldInfo, object, object)>())
            {
                if (!f.IsInitOnly) f.SetValue(null, v);
                if (v is Array a) Array.Copy((Array)items, a, a.Length);
                else if (items != null) { var c = Collection(v); c.GetMethod("Clear").Invoke(v, null); foreach (var x in (object[])items) c.GetMethod("Add").Invoke(v, new[] { x }); }
            }
            behaviours.Clear(); coroutines.Clear(); invokes.Clear(); pendingDestroy.Clear();
            while (posted.TryDequeue(out _)) { }
            QuitRequested = false; ExitCode = 0; quitSent = false;
            Time.Reset();
            PlayerPrefs.ResetCache();
            LowLevel.PlayerLoop.Reset();
            SceneManagement.SceneManager.Reset();
            var input = UnityEngine.InputSystem.InputSystem.list;  // fresh devices: no key state from the last run
            input.Clear(); input.Add(new UnityEngine.InputSystem.Keyboard()); input.Add(new UnityEngine.InputSystem.Mouse());
        }

        public static IEnumerable<GameObject> AllObjects() => GameObject.all.Where(g => !g.destroyed).ToArray();

        // Runs an action on the frame loop (from any thread).
        public static void Post(Action a) => posted.Enqueue(a);

        internal static void Register(MonoBehaviour mb)
        {
            var o = mb.GetType().GetCustomAttribute<DefaultExecutionOrder>(true);
            mb.order = o?.order ?? 0; mb.seq = ++seq;
            behaviours.Add(mb); sortNeeded = true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.destroyed || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.gameObject.rawName}' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner, root = routine, method = routine.GetType().Name.Split('>')[0].TrimStart('<') };
            c.stack.Push(routine);
            coroutines.Add(c);
            c.Step();
            return c;
        }
        internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> which)
        {
            foreach (var c in coroutines) if (c.owner == (object)owner && !c.done && which(c)) c.done = true;
        }

        internal static void AddInvoke(MonoBehaviour mb, string method, float time, float rate) => invokes.Add(new Invocation { mb = mb, method = method, at = Time.time + time, rate = rate });
        internal static void Later(float time, Action a) => invokes.Add(new Invocation { action = a, at = Time.time + time, rate = -1f });
        internal static void CancelInvoke(MonoBehaviour mb, string method) => invokes.RemoveAll(i => i.mb == (object)mb && (method == null || i.method == method));
        internal static bool IsInvoking(MonoBehaviour mb, string method) => invokes.Any(i => i.mb == (object)mb && (method == null || i.method == method));
    }

    public static class Time
    {
        public static float time { get; private set; }
        /// <summary>
        /// Widened from the float time, so it carries no more precision than time does, unlike
        /// Unity, which keeps this value as a separate double.
        /// </summary>
        public static double timeAsDouble => time;
        public static float deltaTime { get; private set; }
        public static float smoothDeltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static double unscaledTimeAsDouble => unscaledTime;
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Advances only by the dt passed to Frame, not by the wall clock as in Unity, so it stands
        /// still between frames and ignores time spent inside a frame.
        /// </summary>
        public static float realtimeSinceStartup { get; private set; }
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        /// <summary>
        /// Stored for callers to read, but in this stub nothing steps by it.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int captureFramerate { get; set; }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;

        internal static void Step(float dt)
        {
            if (captureFramerate > 0) dt = 1f / captureFramerate;
            frameCount++;
            unscaledDeltaTime = dt; unscaledTime += dt; realtimeSinceStartup += dt;
            deltaTime = Math.Min(dt, maximumDeltaTime) * timeScale;
            time += deltaTime;
            smoothDeltaTime = frameCount == 1 ? deltaTime : smoothDeltaTime + (deltaTime - smoothDeltaTime) * 0.2f;
        }
        internal static void Reset() { time = deltaTime = smoothDeltaTime = unscaledTime = unscaledDeltaTime = realtimeSinceStartup = 0f; frameCount = 0; timeScale = 1f; captureFramerate = 0; }
    }
}
