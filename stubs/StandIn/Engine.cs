// Stand-in for the Unity engine's player loop (no Unity API): simulated time, the frame runner
// that the start and the tests share, the lifecycle calls found by name, coroutines, timers and
// scenes registered by name. Task continuations of the stand-ins run on the thread pool through
// Scheduler, one at a time between frames; each frame waits for them, so that a run is repeatable.
// The main thread's SynchronizationContext, as Unity's, runs what is posted to it in the next frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StandIn {
    public static class Engine {
        public static readonly object Sync = new object();
        public static readonly TaskScheduler Scheduler = new PoolScheduler();
        static readonly MainThreadContext mainThread = new MainThreadContext();
        public static int Frame { get; private set; }
        public static event Action Tick;

        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(float at, Action action)> timers = new List<(float, Action)>();
        static readonly Dictionary<string, Action> sceneBuilders = new Dictionary<string, Action>();
        internal static string activeScene = "";
        internal static AsyncOperation pendingLoad;
        static string pendingScene;
        static int pending;
        static int building;

        /// <summary>Takes a built object out of the scene: a prefab that Instantiate copies.</summary>
        public static void MakePrefab(GameObject go) {
            lock (Sync) {
                roots.Remove(go);
                go.isPrefab = true;
            }
        }

        public static void RegisterScene(string name, Action build) {
            sceneBuilders[name] = build;
        }

        /// <summary>Destroys every object and clears the loop, for a new start in the same process.</summary>
        public static void Reset() {
            lock (Sync) {
                foreach (var go in roots.ToArray())
                    UnityEngine.Object.Destroy(go);
                roots.Clear();
                coroutines.Clear();
                timers.Clear();
                sceneBuilders.Clear();
                Tick = null;
                mainThread.Take();
                SceneManager.ClearHandlers();
                pendingLoad = null;
                pendingScene = null;
                activeScene = "";
                Frame = 0;
                Time.time = 0;
                Application.Reset();
            }
        }

        /// <summary>Runs an action after the given simulated seconds (the start's animation events).</summary>
        public static void After(float seconds, Action action) {
            lock (Sync) timers.Add((Time.time + seconds, action));
        }

        public static void RunSeconds(float seconds) {
            RunFrames((int)Math.Ceiling(seconds / Time.deltaTime - 0.001f));
        }

        public static void RunFrames(int count) {
            for (int i = 0; i < count; i++)
                Do(Step);
        }

        /// <summary>Runs an action as the engine would on its main thread, then waits for the work it started.</summary>
        public static void Do(Action action) {
            var context = SynchronizationContext.Current;
            lock (Sync) {
                SynchronizationContext.SetSynchronizationContext(mainThread);
                try {
                    var task = new Task(() => Guard(action));
                    task.RunSynchronously(Scheduler);
                } finally {
                    SynchronizationContext.SetSynchronizationContext(context);
                }
            }
            WaitIdle();
        }

        /// <summary>Waits until the background work of the stand-ins and its continuations are done.</summary>
        public static void WaitIdle() {
            var until = DateTime.UtcNow.AddSeconds(20);
            while (Volatile.Read(ref pending) > 0 && DateTime.UtcNow < until)
                Thread.Sleep(1);
        }

        /// <summary>Runs work on the thread pool as a library would; its task's continuations are awaited each frame.</summary>
        public static Task<T> Background<T>(Func<T> work) {
            return Task.Factory.StartNew(work, CancellationToken.None, TaskCreationOptions.None, Scheduler);
        }

        static void Step() {
            Frame++;
            if (pendingScene != null) {
                var name = pendingScene;
                pendingScene = null;
                DoLoad(name);
            } else if (pendingLoad != null) {
                if (pendingLoad.progress < 0.9f) {
                    // Async loads advance a fixed 0.3 per frame here, not with real loading work:
                    // from 0 the progress goes 0.3, 0.6, 0.9 over three frames, clamped at 0.9.
                    // The scene is built on a later frame once allowSceneActivation is true; Unity
                    // also holds progress at 0.9 until then.
                    pendingLoad.progress = Math.Min(0.9f, pendingLoad.progress + 0.3f);
                } else if (pendingLoad.allowSceneActivation) {
                    var op = pendingLoad;
                    pendingLoad = null;
                    DoLoad(op.sceneName);
                    op.progress = 1f;
                    op.isDone = true;
                }
            }
            foreach (var b in Behaviours()) {
                if (!b.started && b.Live) {
                    b.started = true;
                    Call(b, "Start");
                }
            }
            foreach (var b in Behaviours()) {
                if (b.started && b.Live)
                    Call(b, "Update");
            }
            foreach (var c in coroutines.ToArray()) {
                if (!c.done && c.Ready())
                    Resume(c);
            }
            foreach (var (callback, state) in mainThread.Take())
                Guard(() => callback(state));
            foreach (var t in timers.Where(t => t.at <= Time.time).ToArray()) {
                timers.Remove(t);
                Guard(t.action);
            }
            Guard(() => Tick?.Invoke());
            coroutines.RemoveAll(c => c.done);
            // Simulated time moves only by Time.deltaTime at the end of each frame, so Time.time
            // does not follow the wall clock as it does in Unity.
            Time.time += Time.deltaTime;
        }

        static List<MonoBehaviour> Behaviours() {
            var list = new List<MonoBehaviour>();
            foreach (var root in roots.ToArray())
                Collect(root, list);
            return list;
        }

        static void Collect<T>(GameObject go, List<T> list) where T : Component {
            foreach (var c in go.components)
                if (c is T t)
                    list.Add(t);
            foreach (var child in go.transform.children)
                Collect(child.gameObject, list);
        }

        internal static void Guard(Action action) {
            try {
                action();
            } catch (Exception e) {
                Debug.LogException(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e);
            }
        }

        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Component c, string name) {
            MethodInfo m;
            lock (methods) {
                var key = (c.GetType(), name);
                if (!methods.TryGetValue(key, out m)) {
                    for (var t = c.GetType(); t != null && m == null; t = t.BaseType)
                        m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    methods[key] = m;
                }
            }
            if (m != null)
                Guard(() => m.Invoke(c, null));
        }

        // Activation: Awake and OnEnable when an object becomes active, OnDisable when it stops being so.
        internal static void HierarchyChanged(GameObject go) {
            if (building > 0 || go.transform.root.gameObject.isPrefab)
                return;
            var list = new List<Component>();
            Collect(go, list);
            foreach (var c in list) {
                if (c.destroyed || c.gameObject.destroyed)
                    continue;
                bool active = c.gameObject.activeInHierarchy;
                if (active && !c.enabledState) {
                    if (!c.awake) {
                        c.awake = true;
                        Call(c, "Awake");
                        if (c.destroyed || !c.gameObject.activeInHierarchy)
                            continue;
                    }
                    c.enabledState = true;
                    c.StandInEnable();
                    Call(c, "OnEnable");
                } else if (!active && c.enabledState) {
                    c.enabledState = false;
                    StopCoroutines(c as MonoBehaviour, null);
                    Call(c, "OnDisable");
                }
            }
        }

        // Coroutines
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine) {
            lock (Sync) {
                if (!owner.gameObject.activeInHierarchy) {
                    Debug.LogError("Coroutine couldn't be started because the game object '" + owner.gameObject.name + "' is inactive!");
                    return null;
                }
                var c = new Coroutine { owner = owner, routine = routine };
                coroutines.Add(c);
                Resume(c);
                return c;
            }
        }

        internal static void StopCoroutines(MonoBehaviour owner, Coroutine only) {
            if (owner == null)
                return;
            lock (Sync) {
                foreach (var c in coroutines)
                    if (c.owner == owner && (only == null || c == only))
                        c.done = true;
            }
        }

        static void Resume(Coroutine c) {
            bool more;
            try {
                more = c.routine.MoveNext();
            } catch (Exception e) {
                Debug.LogException(e);
                more = false;
            }
            if (!more) {
                c.done = true;
                return;
            }
            c.Wait(c.routine.Current);
        }

        // Scenes
        internal static void LoadNextFrame(string name) {
            lock (Sync) pendingScene = name;
        }

        static void DoLoad(string name) {
            if (!sceneBuilders.TryGetValue(name, out var build)) {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings");
                return;
            }
            foreach (var root in roots.ToArray())
                if (root.sceneName != "DontDestroyOnLoad")
                    UnityEngine.Object.Destroy(root);
            activeScene = name;
            var before = roots.ToList();
            building++;
            try {
                build();
            } finally {
                building--;
            }
            foreach (var root in roots.Except(before).ToArray())
                HierarchyChanged(root);
            SceneManager.RaiseLoaded(new Scene { name = name });
        }

        /// <summary>
        /// Only Post is overridden, so Send keeps the base behaviour of running the callback at
        /// once on the caller's thread, whereas Unity's context queues a Send from another thread
        /// for the main thread and waits for it.
        /// </summary>
        sealed class MainThreadContext : SynchronizationContext {
            readonly List<(SendOrPostCallback, object)> posted = new List<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback callback, object state) {
                lock (posted) posted.Add((callback, state));
            }

            internal (SendOrPostCallback, object)[] Take() {
                lock (posted) {
                    var all = posted.ToArray();
                    posted.Clear();
                    return all;
                }
            }
        }

        sealed class PoolScheduler : TaskScheduler {
            protected override void QueueTask(Task task) {
                Interlocked.Increment(ref pending);
                ThreadPool.UnsafeQueueUserWorkItem(_ => {
                    try {
                        lock (Sync) TryExecuteTask(task);
                    } finally {
                        Interlocked.Decrement(ref pending);
                    }
                }, null);
            }

            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) {
                return TryExecuteTask(task);
            }

            protected override IEnumerable<Task> GetScheduledTasks() {
                return null;
            }
        }
    }
}
