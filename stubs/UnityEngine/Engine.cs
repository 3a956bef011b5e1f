// Stand-in for the Unity player loop (Unity engine): the host API UnityEngine.StandIn.Engine, object registry, life cycle, destroy queue, scene loads.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    /// <summary>The host's handle on the engine: start-up, the frame loop, scenes and prefabs.</summary>
    public static class Engine
    {
        // ---------------- host API ----------------
        /// <summary>Frames per second of game time (Time.deltaTime = 1/FrameRate).</summary>
        public const int FrameRate = 60;
        public static string[] Args { get; private set; } = new string[0];
        /// <summary>Raised each frame after the synchronization context is drained, before Start/Update.</summary>
        public static event Action EarlyUpdate;
        /// <summary>Raised each frame after LateUpdate, before the OnGUI pass.</summary>
        public static event Action LateTick;
        /// <summary>Builds a scene's objects by name; called by scene loads.</summary>
        public static Action<string> SceneBuilder;
        public static string ResourcesRoot = Path.Combine(AppContext.BaseDirectory, "Resources");
        public static string UiRoot = Path.Combine(AppContext.BaseDirectory, "UI");

        static MainThreadContext s_context;
        internal static int MainThreadId = -1;

        /// <summary>Installs the main-thread SynchronizationContext and remembers the command-line arguments.</summary>
        public static void Boot(string[] args)
        {
            Args = args ?? new string[0];
            MainThreadId = Thread.CurrentThread.ManagedThreadId;
            s_context = new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(s_context);
        }

        /// <summary>Runs the static [RuntimeInitializeOnLoadMethod] methods of the given load type found in the assemblies.</summary>
        public static void RunInitializeMethods(RuntimeInitializeLoadType when, params Assembly[] assemblies)
        {
            // Unlike the Unity player, which runs [RuntimeInitializeOnLoadMethod] methods by
            // itself at start-up, none of them runs here until the host calls this for a load
            // type. From an assembly with a type that fails to load, the types that did load are
            // still searched, and a method that takes parameters is passed over.
            foreach (var asm in assemblies)
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types.Where(x => !x.ContainsGenericParameters))
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a == null || a.loadType != when || m.GetParameters().Length != 0) continue;
                        try { m.Invoke(null, null); }
                        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    }
            }
        }

        /// <summary>Runs Step() FrameRate*seconds times.</summary>
        public static void Run(double seconds)
        {
            int n = (int)Math.Round(seconds * FrameRate);
            for (int i = 0; i < n; i++) Step();
        }

        /// <summary>
        /// When true (default) a frame takes at least 1/FrameRate s of wall time, so work that runs in wall time
        /// (database tasks, Task.Delay, worker threads) keeps the pace it has in the Unity player. Game time is the same either way.
        /// </summary>
        public static bool RealTimePacing = true;
        static readonly System.Diagnostics.Stopwatch s_wall = System.Diagnostics.Stopwatch.StartNew();
        static double s_nextFrameWall;

        /// <summary>One frame of the player loop.</summary>
        public static void Step()
        {
            if (RealTimePacing)
            {
                double now = s_wall.Elapsed.TotalSeconds;
                if (now < s_nextFrameWall) Thread.Sleep(TimeSpan.FromSeconds(s_nextFrameWall - now));
                s_nextFrameWall = Math.Max(now, s_nextFrameWall) + 1.0 / FrameRate;
            }
            Time.BeginFrame();
            s_context?.Drain();
            Guard(EarlyUpdate);
            RunStarts();
            ForEachLive("Update", true);
            RunInvokes();
            RunCoroutines();
            RunAwaitables();
            ForEachLive("LateUpdate", false);
            Guard(LateTick);
            GUI.FrameText.Clear();
            // Unity calls OnGUI several times a frame, with a layout pass, a repaint and one call
            // per input event. This calls it once a frame, just after GUI.FrameText is cleared, so
            // the screen shows only the text drawn this frame.
            ForEachLive("OnGUI", false);
            ProcessDestroys();
            ProcessSceneLoad();
        }

        /// <summary>Loads a scene now (the host's first scene): destroys the scene objects not kept by DontDestroyOnLoad, then calls SceneBuilder.</summary>
        public static void LoadScene(string sceneName)
        {
            // Unlike SceneManager.LoadScene in Unity, whose load completes in the next frame, this
            // call destroys the root objects not kept by DontDestroyOnLoad (sending OnDisable and
            // OnDestroy) and runs SceneBuilder before it returns. A load requested during a frame
            // reaches here through ProcessSceneLoad at the end of Step.
            foreach (var go in s_gameObjects.ToArray())
                if (go.IsLive && go._transform._parent == null && !go._dontDestroyOnLoad) DestroyNow(go);
            SceneManager.SetActive(sceneName);
            SceneBuilder?.Invoke(sceneName);
        }

        // ---------------- prefabs ----------------
        static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);

        /// <summary>A GameObject that is an asset: outside the scene, no life cycle for it or its children.</summary>
        public static GameObject CreatePrefab(string name)
        {
            var go = new GameObject(name);
            go._isAsset = true;
            return go;
        }
        /// <summary>Makes a prefab findable by its name (Resources.Load and object fields of Resources JSON).</summary>
        public static void RegisterPrefab(GameObject prefab) => s_prefabs[prefab.name] = prefab;
        internal static GameObject FindPrefab(string path)
        {
            if (path == null) return null;
            if (s_prefabs.TryGetValue(path, out var p)) return p;
            var last = path.Replace('\\', '/').Split('/').Last();
            return s_prefabs.TryGetValue(last, out p) ? p : null;
        }

        // ---------------- registry ----------------
        static readonly List<GameObject> s_gameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();   // awoken, ordered by (order, seq)
        static long s_seq;

        internal static void Register(GameObject go) => s_gameObjects.Add(go);
        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (var go in s_gameObjects.ToArray())
            {
                if (!go.IsLive || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go._components.ToArray())
                    if (!c._destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        // ---------------- messages ----------------
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo FindMessage(Type type, string name)
        {
            lock (s_methods)
            {
                if (s_methods.TryGetValue((type, name), out var mi)) return mi;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
                {
                    mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (mi != null) break;
                }
                s_methods[(type, name)] = mi;
                return mi;
            }
        }
        /// <summary>Calls a parameterless message method (any visibility) if the object has one; exceptions are logged.</summary>
        internal static object SendMessageTo(object target, string name)
        {
            var mi = FindMessage(target.GetType(), name);
            if (mi == null) return null;
            try { return mi.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }
        static void Guard(Action a)
        {
            if (a == null) return;
            foreach (Action h in a.GetInvocationList())
                try { h(); } catch (Exception e) { Debug.LogException(e); }
        }

        // ---------------- life cycle ----------------
        internal static void OnComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                mb._order = mb.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                if (c._gameObject.IsLive && c._gameObject.activeInHierarchy) AwakeAndEnable(mb);
            }
        }

        static void AwakeAndEnable(MonoBehaviour mb)
        {
            if (mb._destroyed) return;
            if (!mb._awoken)
            {
                mb._awoken = true;
                mb._seq = ++s_seq;
                InsertSorted(mb);
                SendMessageTo(mb, "Awake");
                if (mb._destroyed || !mb._gameObject.activeInHierarchy) return;
            }
            if (mb._enabled && !mb._onEnableCalled)
            {
                mb._onEnableCalled = true;
                SendMessageTo(mb, "OnEnable");
            }
        }
        static void InsertSorted(MonoBehaviour mb)
        {
            int i = s_behaviours.Count;
            while (i > 0 && (s_behaviours[i - 1]._order > mb._order)) i--;
            s_behaviours.Insert(i, mb);
        }

        static List<MonoBehaviour> BehavioursIn(GameObject root, bool activeOnly)
        {
            var list = new List<MonoBehaviour>();
            void Walk(GameObject g)
            {
                if (g._destroyed || (activeOnly && !g._activeSelf)) return;
                foreach (var c in g._components) if (c is MonoBehaviour m && !m._destroyed) list.Add(m);
                foreach (var ch in g._transform._children.ToArray()) Walk(ch._gameObject);
            }
            Walk(root);
            return list;
        }

        /// <summary>Awake/OnEnable for every behaviour that has just become active in the scene.</summary>
        internal static void ActivateHierarchy(GameObject root)
        {
            if (!root.IsLive || !root.activeInHierarchy) return;
            foreach (var mb in BehavioursIn(root, true))
                if (mb._gameObject.activeInHierarchy) AwakeAndEnable(mb);
        }

        /// <summary>OnDisable for every enabled behaviour under root; their coroutines stop.</summary>
        internal static void DeactivateHierarchy(GameObject root)
        {
            foreach (var mb in BehavioursIn(root, false))
            {
                StopAllCoroutines(mb);
                if (mb._onEnableCalled)
                {
                    mb._onEnableCalled = false;
                    SendMessageTo(mb, "OnDisable");
                }
            }
        }

        internal static void OnEnabledChanged(MonoBehaviour mb)
        {
            var go = mb._gameObject;
            if (go == null || !go.IsLive || !go.activeInHierarchy || !mb._awoken) return;
            if (mb._enabled && !mb._onEnableCalled) { mb._onEnableCalled = true; SendMessageTo(mb, "OnEnable"); }
            else if (!mb._enabled && mb._onEnableCalled) { mb._onEnableCalled = false; SendMessageTo(mb, "OnDisable"); }
        }

        static void RunStarts()
        {
            foreach (var mb in s_behaviours.ToArray())
                if (!mb._started && mb.isActiveAndEnabled) CallStart(mb);
        }
        static void CallStart(MonoBehaviour mb)
        {
            mb._started = true;
            var r = SendMessageTo(mb, "Start");
            if (r is IEnumerator e && !mb._destroyed && mb._gameObject.activeInHierarchy) StartCoroutine(mb, e);
        }

        static void ForEachLive(string message, bool startFirst)
        {
            foreach (var mb in s_behaviours.ToArray())
            {
                if (mb._destroyed || !mb.isActiveAndEnabled) continue;
                if (!mb._started) { if (!startFirst) continue; CallStart(mb); if (!mb.isActiveAndEnabled) continue; }
                if (FindMessage(mb.GetType(), message) != null) SendMessageTo(mb, message);
            }
        }

        // ---------------- destruction ----------------
        static readonly List<(Object obj, float due)> s_pendingDestroy = new List<(Object, float)>();

        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (obj is GameObject go) go._pendingDestroy = true;
            s_pendingDestroy.Add((obj, Time.time + Math.Max(0f, t)));
        }

        static void ProcessDestroys()
        {
            for (int guard = 0; guard < 100; guard++)
            {
                var due = s_pendingDestroy.Where(p => p.due <= Time.time + 1e-6f).ToList();
                if (due.Count == 0) return;
                s_pendingDestroy.RemoveAll(p => p.due <= Time.time + 1e-6f);
                foreach (var p in due) DestroyNow(p.obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.IsLive && go.activeInHierarchy) DeactivateHierarchy(go);
                    foreach (var mb in BehavioursIn(go, false))
                        if (mb._awoken && go.IsLive) SendMessageTo(mb, "OnDestroy");
                    go._transform._parent?._children.Remove(go._transform);
                    go._transform._parent = null;
                    MarkDestroyed(go);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    if (c is MonoBehaviour m)
                    {
                        StopAllCoroutines(m);
                        CancelInvoke(m, null);
                        if (m._onEnableCalled) { m._onEnableCalled = false; SendMessageTo(m, "OnDisable"); }
                        if (m._awoken) SendMessageTo(m, "OnDestroy");
                        s_behaviours.Remove(m);
                    }
                    c._gameObject?._components.Remove(c);
                    c._destroyed = true;
                    break;
                case ScriptableObject so:
                    SendMessageTo(so, "OnDisable");
                    SendMessageTo(so, "OnDestroy");
                    so._destroyed = true;
                    break;
                default:
                    obj._destroyed = true;
                    break;
            }
        }

        static void MarkDestroyed(GameObject go)
        {
            foreach (var ch in go._transform._children.ToArray()) MarkDestroyed(ch._gameObject);
            foreach (var c in go._components)
            {
                if (c is MonoBehaviour m) { StopAllCoroutines(m); CancelInvoke(m, null); s_behaviours.Remove(m); }
                c._destroyed = true;
            }
            go._destroyed = true;
            s_gameObjects.Remove(go);
        }

        // ---------------- scenes ----------------
        static string s_pendingScene;
        internal static void RequestSceneLoad(string name) => s_pendingScene = name;
        static void ProcessSceneLoad()
        {
            if (s_pendingScene == null) return;
            var name = s_pendingScene;
            s_pendingScene = null;
            LoadScene(name);
        }

        // ---------------- coroutines ----------------
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            s_coroutines.Add(co);
            co.Advance();
            if (co._done) s_coroutines.Remove(co);
            return co;
        }
        internal static void StopCoroutine(Coroutine co) { co._done = true; co._stack.Clear(); s_coroutines.Remove(co); }
        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var co in s_coroutines.ToArray())
                if (ReferenceEquals(co._owner, owner)) StopCoroutine(co);
        }
        static void RunCoroutines()
        {
            foreach (var co in s_coroutines.ToArray())
            {
                if (co._done) { s_coroutines.Remove(co); continue; }
                if (co._owner._destroyed || !co._owner._gameObject.activeInHierarchy) { StopCoroutine(co); continue; }
                if (!co.ReadyToResume()) continue;
                co.Advance();
                if (co._done) s_coroutines.Remove(co);
            }
        }

        // ---------------- Invoke ----------------
        sealed class PendingInvoke { public MonoBehaviour Owner; public string Method; public float Due; public float Repeat; }
        static readonly List<PendingInvoke> s_invokes = new List<PendingInvoke>();

        internal static void ScheduleInvoke(MonoBehaviour owner, string method, float delay, float repeat)
        {
            if (FindMessage(owner.GetType(), method) == null)
            {
                Debug.LogError($"Trying to Invoke method: {owner.GetType().Name}.{method} couldn't be called.");
                return;
            }
            s_invokes.Add(new PendingInvoke { Owner = owner, Method = method, Due = Time.time + Math.Max(0f, delay), Repeat = repeat });
        }
        internal static void CancelInvoke(MonoBehaviour owner, string method) =>
            s_invokes.RemoveAll(p => ReferenceEquals(p.Owner, owner) && (method == null || p.Method == method));
        static void RunInvokes()
        {
            foreach (var p in s_invokes.ToArray())
            {
                if (p.Owner._destroyed) { s_invokes.Remove(p); continue; }
                if (p.Due > Time.time + 1e-6f || !s_invokes.Contains(p)) continue;
                if (!p.Owner._gameObject.activeInHierarchy) continue;
                if (p.Repeat > 0) p.Due += p.Repeat; else s_invokes.Remove(p);
                SendMessageTo(p.Owner, p.Method);
            }
        }

        // ---------------- Awaitable ----------------
        static readonly List<Awaitable> s_awaitables = new List<Awaitable>();
        internal static void AddAwaitable(Awaitable a) => s_awaitables.Add(a);
        static void RunAwaitables()
        {
            foreach (var a in s_awaitables.ToArray())
                if (a.IsDue()) { s_awaitables.Remove(a); a.Complete(); }
        }

        /// <summary>Single-threaded context: posts from any thread queue up and run on the main thread each frame.</summary>
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread.ManagedThreadId == MainThreadId) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Exception error = null;
                _queue.Enqueue((s => { try { d(s); } catch (Exception e) { error = e; } finally { done.Set(); } }, state));
                done.Wait();
                if (error != null) throw error;
            }
            public override SynchronizationContext CreateCopy() => this;
            /// <summary>Runs what was queued before this call; work queued while draining waits for the next frame.</summary>
            public void Drain()
            {
                int n = _queue.Count;
                for (int i = 0; i < n && _queue.TryDequeue(out var item); i++)
                {
                    try { item.Item1(item.Item2); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}
