// Stand-in for UnityEngine (not Unity's code): only what the project calls.
// Yield instructions and the coroutine runner (resumed by EngineHost.Step).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartupAsDouble + waitTime;
                if (Time.realtimeSinceStartupAsDouble < until) return true;
                until = -1;
                return false;
            }
        }
        public override void Reset() { until = -1; }
    }

    public partial class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> completedHandlers;
        public bool isDone { get; private set; }
        /// <summary>Marks the operation done and raises completed (on the main thread).</summary>
        internal void Complete()
        {
            if (isDone) return;
            isDone = true;
            var h = completedHandlers; completedHandlers = null;
            try { h?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal readonly string methodName;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        // what it waits for
        object wait;
        int yieldFrame;
        double resumeAt;
        internal bool endOfFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            this.owner = owner; root = routine; this.methodName = methodName;
            stack.Push(routine);
        }

        internal void Stop() { done = true; stack.Clear(); }

        /// <summary>True when the coroutine may resume in this frame's coroutine pass.</summary>
        internal bool Ready()
        {
            if (done || endOfFrame) return false;
            if (Time.frameCount <= yieldFrame) return false;
            switch (wait)
            {
                case WaitForSeconds _: return Time.timeAsDouble >= resumeAt - 1e-9;
                case Coroutine c: return c.done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        /// <summary>Runs the routine up to its next yield (nested enumerators run in place).</summary>
        internal void Advance()
        {
            endOfFrame = false;
            while (!done)
            {
                if (!owner) { Stop(); return; }
                var top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0) { done = true; return; }
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                wait = y;
                yieldFrame = Time.frameCount;
                if (y is WaitForSeconds w) resumeAt = Time.timeAsDouble + w.seconds;
                if (y is WaitForEndOfFrame) { endOfFrame = true; yieldFrame = EngineHost.inEndOfFrame ? Time.frameCount : Time.frameCount - 1; }
                return;
            }
        }

        internal bool ReadyAtEndOfFrame() => !done && endOfFrame && Time.frameCount > yieldFrame;
    }
}
