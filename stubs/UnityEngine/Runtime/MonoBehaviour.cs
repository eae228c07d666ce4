// Stand-in for part of the Unity engine (not the engine): MonoBehaviour messages and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Runs a behaviour's lifecycle by reflection: Awake is sent once, and OnEnable only while the
    /// behaviour is enabled and not yet sent. OnDisable clears coroutines only when the object has
    /// left the active hierarchy. Destruction sends OnDestroy only after Awake ran. Message methods
    /// are looked up on the behaviour's own classes by name and argument count, and each lookup is
    /// cached, a miss included.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, enableSent, started;
        internal List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>Awake once, then OnEnable when enabled (the object is active in the hierarchy).</summary>
        internal void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                Send("Awake");
                if (destroyed || !owner.activeInHierarchy) return;
            }
            if (enabled && !enableSent)
            {
                enableSent = true;
                Send("OnEnable");
            }
        }

        internal void Deactivate()
        {
            if (!enableSent) return;
            enableSent = false;
            Send("OnDisable");
            if (!owner.activeInHierarchy) coroutines.Clear();
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            Deactivate();
            coroutines.Clear();
            if (awoken) Send("OnDestroy");
            base.DestroyNow();
        }

        internal override Component CopyComponent()
        {
            var copy = (MonoBehaviour)base.CopyComponent();
            copy.awoken = copy.enableSent = copy.started = false;
            copy.coroutines = new List<Coroutine>();
            return copy;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (owner == null || !owner.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        static readonly Dictionary<(Type, string, int), MethodInfo> messages = new Dictionary<(Type, string, int), MethodInfo>();

        /// <summary>Finds a message method by name on the behaviour's own classes, any visibility.</summary>
        internal static MethodInfo Message(Type type, string message, int argc)
        {
            lock (messages)
            {
                if (messages.TryGetValue((type, message, argc), out var found)) return found;
                for (var t = type; found == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.Name == message && m.GetParameters().Length == argc) { found = m; break; }
                return messages[(type, message, argc)] = found;
            }
        }

        /// <summary>Sends a message if the behaviour has it; an exception is logged as Unity does.</summary>
        internal object Send(string message, params object[] args)
        {
            var method = Message(GetType(), message, args.Length);
            if (method == null) return null;
            try { return method.Invoke(this, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        /// <summary>Start before the first Update; an IEnumerator Start runs as a coroutine.</summary>
        internal void RunStart()
        {
            started = true;
            if (Send("Start") is IEnumerator routine && !destroyed && owner.activeInHierarchy) StartCoroutine(routine);
        }
    }
}
