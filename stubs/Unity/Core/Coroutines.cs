// Stand-in for the Unity engine: coroutines and the yield instructions the game uses.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1f; return false;
            }
        }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> p; public WaitUntil(Func<bool> p) { this.p = p; } public override bool keepWaiting => !p(); }
    public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> p; public WaitWhile(Func<bool> p) { this.p = p; } public override bool keepWaiting => p(); }

    public class AsyncOperation : YieldInstruction
    {
        bool _done;
        public bool isDone => _done;
        public float progress { get; protected set; }
        /// <summary>
        /// This stub only stores allowSceneActivation, and Finish completes the operation whatever
        /// its value. Unity instead holds a scene load at progress 0.9, with isDone false, while
        /// the flag is false. Progress here also stays at its set value and jumps straight to 1 on
        /// finishing, where Unity reports intermediate progress.
        /// </summary>
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        event Action<AsyncOperation> _completed;
        public event Action<AsyncOperation> completed { add { if (_done) value(this); else _completed += value; } remove => _completed -= value; }
        // Finishing is posted to the frame loop, so completion is seen on the main thread.
        protected internal void Finish() { PlayerHost.Post(() => { progress = 1f; _done = true; _completed?.Invoke(this); }); }
        internal void FinishNow() { progress = 1f; _done = true; _completed?.Invoke(this); }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal string method;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal float resumeAt;
        internal int resumeFrame;
        internal bool done;

        // True when the coroutine may run now; endOfFrame tells which phase asks.
        internal bool Ready(bool endOfFrame)
        {
            switch (wait)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case Coroutine c: return !endOfFrame && c.done;
                case WaitForSeconds _: return !endOfFrame && Time.time >= resumeAt;
                case AsyncOperation op: return !endOfFrame && op.isDone;
                case CustomYieldInstruction y: return !endOfFrame && !y.keepWaiting;
                default: return !endOfFrame && Time.frameCount >= resumeFrame;
            }
        }

        internal void Step()
        {
            while (!done)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, owner); done = true; break; }
                if (!more) { stack.Pop(); if (stack.Count == 0) done = true; wait = null; resumeFrame = 0; continue; }
                var cur = top.Current;
                if (cur is IEnumerator e2 && !(cur is CustomYieldInstruction)) { stack.Push(e2); continue; }
                wait = cur;
                if (cur is WaitForSeconds ws) resumeAt = Time.time + ws.seconds;
                resumeFrame = Time.frameCount + 1;
                break;
            }
        }
    }
}
