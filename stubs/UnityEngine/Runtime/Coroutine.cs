// Stand-in for part of the Unity engine (not the engine): coroutines and the instructions they yield.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
    }

    /// <summary>A running coroutine: a stack of enumerators, a yielded IEnumerator runs as a sub-coroutine.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waiting;
        float waitUntil;
        int yieldFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        /// <summary>True when the coroutine waits for the end of the frame.</summary>
        internal bool AtEndOfFrame => waiting is WaitForEndOfFrame;

        /// <summary>Resumes if what it waits for is over; endOfFrame picks the phase after PostLateUpdate.</summary>
        internal void Tick(bool endOfFrame)
        {
            if (done || AtEndOfFrame != endOfFrame || !endOfFrame && Time.frameCount <= yieldFrame) return;
            if (waiting is WaitForSeconds && Time.time < waitUntil) return;
            if (waiting is WaitForSecondsRealtime real && Time.realtimeSinceStartup < real.until) return;
            Step();
        }

        /// <summary>Runs the enumerators until one yields something to wait for.</summary>
        internal void Step()
        {
            waiting = null;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (System.Exception e) { Debug.LogException(e); break; }
                if (owner.destroyed || done) return;
                if (!more) { stack.Pop(); continue; }
                var current = top.Current;
                if (current is IEnumerator nested) { stack.Push(nested); continue; }
                waiting = current;
                yieldFrame = Time.frameCount;
                if (current is WaitForSeconds wait) waitUntil = Time.time + wait.seconds;
                return;
            }
            done = true;
            owner.coroutines.Remove(this);
        }
    }
}
