// Stand-in for DOTween (DG.Tweening): tweens and sequences that advance on the player loop and really set their targets.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace DG.Tweening
{
    public abstract class Tween
    {
        public bool active { get; internal set; } = true;
        public object id;
        public object target;
        public float timeScale = 1f;
        /// <summary>
        /// Unlike DOTween's Tween, this stub has no onPause, onRewind or onWaypointChange
        /// callbacks.
        /// </summary>
        public TweenCallback onPlay, onUpdate, onStepComplete, onComplete, onKill;
        internal TweenCallback onStart;

        internal Ease easeType = Ease.OutQuad;
        internal float delay;
        internal int loops = 1;
        internal LoopType loopType = LoopType.Restart;
        internal UpdateType updateType = UpdateType.Normal;
        internal bool isIndependentUpdate;
        internal bool autoKill = true;
        internal bool isRelative;
        /// <summary>
        /// The tween reacts only when the linked object is destroyed, through TargetGone. This stub
        /// keeps no link behaviour, so disabling the linked GameObject never pauses, rewinds,
        /// completes or kills the tween. In DOTween, SetLink with a LinkBehaviour would do so.
        /// </summary>
        internal GameObject link;
        internal bool hasLink;
        internal float duration;
        internal Sequence sequenceParent;

        internal bool isPlaying = true;
        internal bool isComplete;
        internal bool started;
        internal float delayElapsed;
        internal float fullElapsed;
        internal int completedLoops;
        TaskCompletionSource<bool> _waiter;

        internal float FullDuration => loops < 0 ? float.PositiveInfinity : duration * loops;

        internal abstract void Startup();
        // Puts the target at the given position of the given loop.
        internal abstract void Apply(int loop, float position);

        // One frame's worth of time for a tween on its own (the delay first).
        internal void Advance(float dt)
        {
            if (!started && delayElapsed < delay)
            {
                delayElapsed += dt;
                if (delayElapsed < delay) return;
                dt = delayElapsed - delay;
            }
            Goto(fullElapsed + dt);
        }

        internal void Goto(float full)
        {
            if (!started)
            {
                started = true;
                Startup();
                Safe(onStart);
                Safe(onPlay);
            }
            bool done = loops >= 0 && full >= FullDuration;
            if (full < 0) full = 0;
            int loop;
            float pos;
            if (done) { full = FullDuration; loop = Math.Max(0, loops - 1); pos = duration; }
            else if (duration <= 0f) { loop = 0; pos = 0f; }
            else { loop = (int)(full / duration); pos = full - loop * duration; }
            int before = completedLoops;
            completedLoops = done ? loops : loop;
            fullElapsed = full;
            if (!done) isComplete = false;
            Apply(loop, pos);
            if (!active) return;
            Safe(onUpdate);
            for (int i = before; i < completedLoops && active; i++) Safe(onStepComplete);
            if (done && !isComplete && active)
            {
                isComplete = true;
                if (sequenceParent == null) isPlaying = false;
                Safe(onComplete);
                _waiter?.TrySetResult(true);
                if (autoKill && sequenceParent == null) Kill(false);
            }
        }

        internal void Kill(bool complete)
        {
            if (!active) return;
            if (complete && loops >= 0 && !isComplete) Goto(FullDuration);
            if (!active) return;
            active = false;
            isPlaying = false;
            TweenManager.Remove(this);
            OnKilled();
            Safe(onKill);
            _waiter?.TrySetResult(false);
        }

        internal virtual void OnKilled() { }

        // Ends when the tween completes or is killed.
        internal Task WaitForEnd()
        {
            if (!active || isComplete) return Task.CompletedTask;
            _waiter ??= new TaskCompletionSource<bool>();
            return _waiter.Task;
        }

        // A destroyed link or target ends the tween, as DOTween's safe mode does.
        internal bool TargetGone => (hasLink && link == null) || (target is UnityEngine.Object o && o == null);

        internal static void Safe(TweenCallback callback)
        {
            if (callback == null) return;
            try { callback(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal float EasedFraction(int loop, float pos)
        {
            float t = duration > 0f ? pos / duration : 1f;
            if (loopType == LoopType.Yoyo && loop % 2 == 1) t = 1f - t;
            float e = EaseCurves.Evaluate(easeType, t);
            if (loopType == LoopType.Incremental) e += loop;
            return e;
        }
    }

    public abstract class Tweener : Tween { }

    public sealed class Sequence : Tween
    {
        sealed class Child
        {
            public float at;
            public Tween tween;
            public TweenCallback callback;
            public float last = -1f;
        }

        readonly List<Child> _children = new List<Child>();
        float _lastInsert;

        internal Sequence() { easeType = Ease.Linear; }

        internal void Add(float at, Tween t, TweenCallback callback)
        {
            if (t != null)
            {
                TweenManager.Remove(t);
                t.sequenceParent = this;
                t.isPlaying = true;
                duration = Math.Max(duration, at + t.delay + (t.loops < 0 ? t.duration : t.FullDuration));
                if (t.loops < 0) t.loops = 1;
            }
            else
            {
                duration = Math.Max(duration, at);
                if (callback == null) return; // an interval only lengthens the sequence
            }
            _children.Add(new Child { at = at, tween = t, callback = callback });
            _lastInsert = at;
        }

        internal float LastInsert => _lastInsert;

        internal void Prepend(float interval)
        {
            foreach (var c in _children) c.at += interval;
            duration += interval;
        }

        internal override void Startup() { }

        internal override void Apply(int loop, float pos)
        {
            if (loopType == LoopType.Yoyo && loop % 2 == 1) pos = duration - pos;
            if (duration > 0f) pos = EaseCurves.Evaluate(easeType, pos / duration) * duration;
            foreach (var c in _children)
            {
                if (!active) return;
                float local = pos - c.at;
                if (c.callback != null)
                {
                    if (local >= 0f && c.last < 0f) Safe(c.callback);
                    c.last = local;
                    continue;
                }
                var t = c.tween;
                if (!t.active) continue;
                local -= t.delay;
                if (local < 0f)
                {
                    // The playhead went back before this child (a new loop): it returns to its start.
                    if (t.started && c.last > 0f) t.Goto(0f);
                    c.last = local;
                    continue;
                }
                c.last = local;
                t.Goto(Math.Min(local, t.FullDuration));
            }
        }

        internal override void OnKilled()
        {
            foreach (var c in _children)
                if (c.tween != null && c.tween.active) { c.tween.sequenceParent = null; c.tween.Kill(false); }
        }
    }

    internal static class TweenManager
    {
        static readonly List<Tween> s_tweens = new List<Tween>();

        static TweenManager()
        {
            StandInPlayer.OnUpdate += () => Run(UpdateType.Normal);
            StandInPlayer.OnLateUpdate += () => Run(UpdateType.Late);
            StandInPlayer.OnFixedUpdate += () => Run(UpdateType.Fixed);
            StandInPlayer.OnReset += () =>
            {
                foreach (var t in s_tweens) { t.active = false; t.isPlaying = false; }
                s_tweens.Clear();
            };
        }

        internal static T Add<T>(T t) where T : Tween { s_tweens.Add(t); return t; }
        internal static void Remove(Tween t) => s_tweens.Remove(t);
        internal static List<Tween> Active => s_tweens;

        static void Run(UpdateType type)
        {
            if (s_tweens.Count == 0) return;
            foreach (var t in s_tweens.ToArray())
            {
                if (!t.active || !t.isPlaying || t.updateType != type) continue;
                if (t.TargetGone) { t.Kill(false); continue; }
                float dt = type == UpdateType.Fixed ? Time.fixedDeltaTime
                    : t.isIndependentUpdate ? Time.unscaledDeltaTime : Time.deltaTime;
                try { t.Advance(dt * t.timeScale); }
                catch (Exception e) { Debug.LogException(e); t.Kill(false); }
            }
        }
    }
}

namespace DG.Tweening.Core
{
    // A tweener over one value read by a getter and written by a setter.
    public class TweenerCore<T1, T2, TPlugOptions> : Tweener where TPlugOptions : struct
    {
        public DOGetter<T1> getter;
        public DOSetter<T1> setter;
        public T1 startValue;
        public T2 endValue;
        public TPlugOptions plugOptions;
        internal Func<T1, T2, float, T1> evaluate;
        internal Action<TweenerCore<T1, T2, TPlugOptions>> startup;

        internal TweenerCore(DOGetter<T1> getter, DOSetter<T1> setter, T2 endValue, float duration, Func<T1, T2, float, T1> evaluate)
        {
            this.getter = getter;
            this.setter = setter;
            this.endValue = endValue;
            this.duration = duration;
            this.evaluate = evaluate;
        }

        internal override void Startup()
        {
            startValue = getter();
            startup?.Invoke(this);
        }

        internal override void Apply(int loop, float position) => setter(evaluate(startValue, endValue, EasedFraction(loop, position)));
    }
}
