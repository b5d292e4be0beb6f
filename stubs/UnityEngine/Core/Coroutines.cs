// Stand-in for Unity's coroutines, yield instructions, AsyncOperation and Invoke: run by the stand-in player's frames.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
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

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal string methodName;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool finished;
        internal int kind;          // what the routine waits for: see Coroutines
        internal int frame;         // the frame it yielded in
        internal double until;      // WaitForSeconds: scaled time to resume at
        internal object awaited;    // Coroutine or AsyncOperation
        internal Coroutine() { }
    }

    // A loading or other background job: done once Complete is called.
    public class AsyncOperation : YieldInstruction
    {
        bool done;
        float progressValue;
        Action<AsyncOperation> handlers;

        public virtual bool isDone => done;
        public virtual float progress => done ? 1f : progressValue;
        /// <summary>
        /// Unity uses this value to order pending loads, but this class only stores it.
        /// </summary>
        public int priority { get; set; }
        /// <summary>
        /// Unity holds a scene load at progress 0.9, not done, while this is false. Neither isDone
        /// nor progress in this class reads it.
        /// </summary>
        public bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value?.Invoke(this); else handlers += value; }
            remove { handlers -= value; }
        }

        internal void SetProgress(float p) => progressValue = p;
        internal void Complete()
        {
            if (done) return;
            done = true;
            var h = handlers;
            handlers = null;
            try { h?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    internal static class Coroutines
    {
        const int NextFrame = 0, Seconds = 1, EndOfFrame = 2, Fixed = 3, OnCoroutine = 4, OnAsync = 5;
        internal const int PhaseUpdate = 0, PhaseEndOfFrame = 1, PhaseFixed = 2;

        static readonly List<Coroutine> active = new List<Coroutine>();

        sealed class Pending { public MonoBehaviour owner; public string method; public double at; public float repeat; }
        static readonly List<Pending> invokes = new List<Pending>();

        internal static void Clear() { active.Clear(); invokes.Clear(); }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            var c = new Coroutine { owner = owner, routine = routine, methodName = methodName };
            c.stack.Push(routine);
            active.Add(c);
            Advance(c);
            return c;
        }

        internal static void Stop(MonoBehaviour owner, Func<Coroutine, bool> which)
        {
            foreach (var c in active.ToArray())
                if (c.owner == (object)owner && which(c)) Finish(c);
        }

        static void Finish(Coroutine c)
        {
            c.finished = true;
            active.Remove(c);
        }

        static void Advance(Coroutine c)
        {
            while (!c.finished)
            {
                var top = c.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, c.owner); Finish(c); return; }
                if (c.finished) return;
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                c.frame = Time.frameCount;
                switch (top.Current)
                {
                    case null: c.kind = NextFrame; return;
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    case Coroutine other: if (other.finished) continue; c.kind = OnCoroutine; c.awaited = other; return;
                    case AsyncOperation op: if (op.isDone) continue; c.kind = OnAsync; c.awaited = op; return;
                    case WaitForSeconds w: c.kind = Seconds; c.until = Time.timeAsDouble + w.seconds; return;
                    case WaitForEndOfFrame _: c.kind = EndOfFrame; return;
                    case WaitForFixedUpdate _: c.kind = Fixed; return;
                    default: c.kind = NextFrame; return;
                }
            }
        }

        static bool Ready(Coroutine c, int phase)
        {
            switch (c.kind)
            {
                case EndOfFrame: return phase == PhaseEndOfFrame;
                case Fixed: return phase == PhaseFixed;
                case NextFrame: return phase == PhaseUpdate && Time.frameCount > c.frame;
                case Seconds: return phase == PhaseUpdate && Time.timeAsDouble >= c.until;
                case OnCoroutine: return phase == PhaseUpdate && ((Coroutine)c.awaited).finished;
                case OnAsync: return phase == PhaseUpdate && ((AsyncOperation)c.awaited).isDone;
            }
            return false;
        }

        internal static void Tick(int phase)
        {
            foreach (var c in active.ToArray())
            {
                if (c.finished) continue;
                if (c.owner != null && (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy)) { Finish(c); continue; }
                if (Ready(c, phase)) Advance(c);
            }
            if (phase == PhaseUpdate) TickInvokes();
        }

        // ---- Invoke ----
        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat)
            => invokes.Add(new Pending { owner = owner, method = method, at = Time.timeAsDouble + Math.Max(0f, time), repeat = repeat });

        internal static void CancelInvoke(MonoBehaviour owner, string method)
            => invokes.RemoveAll(p => p.owner == (object)owner && (method == null || p.method == method));

        internal static bool IsInvoking(MonoBehaviour owner, string method)
            => invokes.Exists(p => p.owner == (object)owner && (method == null || p.method == method));

        static void TickInvokes()
        {
            foreach (var p in invokes.ToArray())
            {
                if (!invokes.Contains(p)) continue;
                if (p.owner.destroyed) { invokes.Remove(p); continue; }
                if (Time.timeAsDouble < p.at) continue;
                if (p.repeat > 0f) p.at += p.repeat; else invokes.Remove(p);
                if (!p.owner.isActiveAndEnabled && p.repeat > 0f) continue;
                if (!Lifecycle.CallByName(p.owner, p.method, null))
                    Debug.LogError($"Trying to Invoke method: {p.owner.GetType().Name}.{p.method} couldn't be called.");
            }
        }
    }
}
