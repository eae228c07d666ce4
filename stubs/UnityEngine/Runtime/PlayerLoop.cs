// Stand-in for part of the Unity engine (not the engine): the frame loop that the Player and the tests drive.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The stand-in's frame loop. <see cref="RunInitializers"/> runs the [RuntimeInitializeOnLoadMethod]s;
    /// each <see cref="Frame"/>: Time advances, EarlyUpdate, Start for new behaviours, Update, coroutines,
    /// LateUpdate, deferred Destroy, PostLateUpdate, end-of-frame coroutines, then a requested Quit.
    /// Time follows the real clock unless <see cref="FixedStep"/> is set (tests): then every frame advances
    /// time, unscaledTime and realtimeSinceStartup by exactly that many seconds; Reset sets it back to 0.
    /// Awake and OnEnable run when a behaviour is added to an active object, so a scene object whose fields
    /// must be set before Awake is built inactive (SetActive(false)), wired, then activated.
    /// </summary>
    public static class PlayerLoop
    {
        internal static event Action EarlyUpdate, PostLateUpdate, Resetting;

        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static double lastClock;
        static int? quitRequest;

        /// <summary>Seconds each frame advances by; 0 (the default) follows the real clock.</summary>
        public static float FixedStep { get; set; }

        /// <summary>Set once Application.Quit went through (wantsToQuit agreed, OnApplicationQuit sent): the exit code.</summary>
        public static int? ExitCode { get; private set; }

        /// <summary>The URLs Application.OpenURL was asked to open, in order; none is ever opened.</summary>
        public static readonly List<string> OpenedUrls = new List<string>();

        /// <summary>For the Player (-platform NAME, -batchmode) and tests: what Application.platform and isBatchMode answer.</summary>
        public static void SetPlatform(RuntimePlatform platform, bool batchMode = false) => Application.Simulate(platform, batchMode);

        /// <summary>For the Player and tests: the screen size in pixels (1280x800 by default).</summary>
        public static void SetScreen(int width, int height) => Screen.Set(width, height);

        /// <summary>For the Player: makes a GameObject a prefab asset, outside the scene: never active, found by
        /// no search or raycast, its behaviours never run; Object.Instantiate makes live copies of it.</summary>
        public static GameObject AsPrefab(GameObject prefab)
        {
            if (prefab.activeInHierarchy) prefab.HierarchyActiveChanged(false);
            prefab.asset = true;
            return prefab;
        }

        internal static void Register(GameObject go) { lock (objects) objects.Add(go); }
        internal static void Unregister(GameObject go) { lock (objects) objects.Remove(go); }
        internal static void QueueDestroy(Object o) { lock (pendingDestroy) if (!pendingDestroy.Contains(o)) pendingDestroy.Add(o); }
        internal static void RequestQuit(int code) { quitRequest = code; }

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod]s of the assemblies, BeforeSplashScreen ones first.</summary>
        public static void RunInitializers(params Assembly[] assemblies)
        {
            var methods = new List<(RuntimeInitializeLoadType type, MethodInfo method)>();
            foreach (var assembly in assemblies)
                foreach (var type in assembly.GetTypes())
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is RuntimeInitializeOnLoadMethodAttribute a)
                            methods.Add((a.loadType, method));
            // Only BeforeSplashScreen is put first, and every other load type runs after it in the
            // order found. Unity runs SubsystemRegistration and AfterAssembliesLoaded before
            // BeforeSplashScreen, and BeforeSceneLoad before AfterSceneLoad.
            foreach (var (_, method) in methods.OrderBy(m => m.type == RuntimeInitializeLoadType.BeforeSplashScreen ? 0 : 1))
            {
                try { method.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }

        /// <summary>Runs frames, paced to Application.targetFrameRate (60 when unset), until Application.Quit; returns its code.</summary>
        public static int Run()
        {
            while (ExitCode == null)
            {
                double start = Time.clock.Elapsed.TotalSeconds;
                Frame();
                int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                double rest = 1.0 / rate - (Time.clock.Elapsed.TotalSeconds - start);
                if (rest > 0 && ExitCode == null) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
            foreach (var go in Snapshot()) Object.DestroyImmediate(go);
            return ExitCode.Value;
        }

        static GameObject[] Snapshot() { lock (objects) return objects.ToArray(); }

        static IEnumerable<MonoBehaviour> Behaviours()
        {
            foreach (var go in Snapshot())
                if (go.activeInHierarchy)
                    foreach (var c in go.components.ToArray())
                        if (c is MonoBehaviour b && !b.destroyed && b.enableSent && b.isActiveAndEnabled) yield return b;
        }

        public static void Frame()
        {
            double clock = Time.clock.Elapsed.TotalSeconds;
            Time.delta = Time.frames == 0 && FixedStep <= 0 ? 0f : FixedStep > 0 ? FixedStep : (float)(clock - lastClock);
            lastClock = clock;
            Time.now += Time.delta;
            Time.fixedClock += FixedStep;
            Time.frames++;
            EarlyUpdate?.Invoke();
            foreach (var b in Behaviours().ToArray()) if (!b.started && b.isActiveAndEnabled) b.RunStart();
            // No FixedUpdate is sent in any frame. Unity runs FixedUpdate before Update at the
            // fixed timestep.
            foreach (var b in Behaviours().ToArray()) if (b.started && b.isActiveAndEnabled) b.Send("Update");
            Coroutines(false);
            foreach (var b in Behaviours().ToArray()) if (b.started && b.isActiveAndEnabled) b.Send("LateUpdate");
            FlushDestroys();
            PostLateUpdate?.Invoke();
            Coroutines(true);
            FlushDestroys();
            if (quitRequest is int code) { quitRequest = null; Quit(code); }
        }

        static void Coroutines(bool endOfFrame)
        {
            foreach (var go in Snapshot())
                foreach (var c in go.components.ToArray())
                    if (c is MonoBehaviour b)
                        foreach (var co in b.coroutines.ToArray()) if (!b.destroyed) co.Tick(endOfFrame);
        }

        static void FlushDestroys()
        {
            Object[] due;
            lock (pendingDestroy) { due = pendingDestroy.ToArray(); pendingDestroy.Clear(); }
            foreach (var o in due) Object.DestroyImmediate(o);
        }

        static void Quit(int code)
        {
            if (!Application.QuitAllowed()) return;
            foreach (var b in AllBehaviours()) b.Send("OnApplicationQuit");
            PlayerPrefs.Save();   // the player writes its prefs on the way out
            ExitCode = code;
        }

        static List<MonoBehaviour> AllBehaviours() =>
            Snapshot().SelectMany(go => go.components).OfType<MonoBehaviour>().Where(b => !b.destroyed && b.awoken).ToList();

        /// <summary>For tests: destroys every object, lets each part clear its state, and restarts time and the application state.</summary>
        public static void Reset()
        {
            foreach (var go in Snapshot()) Object.DestroyImmediate(go);
            foreach (var o in Object.Live()) Object.DestroyImmediate(o);
            lock (pendingDestroy) pendingDestroy.Clear();
            lock (objects) objects.Clear();
            Resetting?.Invoke();
            Time.now = Time.delta = Time.fixedClock = 0f;
            Time.frames = 0;
            FixedStep = 0f;
            ExitCode = quitRequest = null;
            OpenedUrls.Clear();
            Application.Reset();
            Screen.Reset();
            Resources.Reset();
        }
    }
}
