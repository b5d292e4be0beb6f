// Stand-in for DOTween (DG.Tweening): the DOTween entry points, the tween settings and the tween controls.
using System;
using System.Threading.Tasks;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTween
    {
        public static Ease defaultEaseType = Ease.OutQuad;
        public static bool defaultAutoKill = true;
        public static LoopType defaultLoopType = LoopType.Restart;

        internal static T New<T>(T t) where T : Tween
        {
            t.easeType = t is Sequence ? Ease.Linear : defaultEaseType;
            t.autoKill = defaultAutoKill;
            t.loopType = defaultLoopType;
            return TweenManager.Add(t);
        }

        public static Sequence Sequence() => New(new Sequence());

        public static TweenerCore<float, float, FloatOptions> To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration) =>
            New(new TweenerCore<float, float, FloatOptions>(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t));

        public static TweenerCore<int, int, NoOptions> To(DOGetter<int> getter, DOSetter<int> setter, int endValue, float duration) =>
            New(new TweenerCore<int, int, NoOptions>(getter, setter, endValue, duration, (a, b, t) => (int)Math.Round(a + (b - a) * t)));

        public static TweenerCore<Vector2, Vector2, VectorOptions> To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration) =>
            New(new TweenerCore<Vector2, Vector2, VectorOptions>(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t));

        public static TweenerCore<Vector3, Vector3, VectorOptions> To(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration) =>
            New(new TweenerCore<Vector3, Vector3, VectorOptions>(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t));

        public static TweenerCore<Color, Color, ColorOptions> To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration) =>
            New(new TweenerCore<Color, Color, ColorOptions>(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t));

        // Kills the tweens whose id or target is the given object; returns how many.
        public static int Kill(object targetOrId, bool complete = false)
        {
            int n = 0;
            foreach (var t in TweenManager.Active.ToArray())
            {
                if (!t.active || !(Equals(t.id, targetOrId) || Equals(t.target, targetOrId))) continue;
                t.Kill(complete);
                n++;
            }
            return n;
        }

        public static bool IsTweening(object targetOrId, bool alsoCheckIfIsPlaying = false)
        {
            foreach (var t in TweenManager.Active)
                if (t.active && (Equals(t.id, targetOrId) || Equals(t.target, targetOrId)) && (!alsoCheckIfIsPlaying || t.isPlaying))
                    return true;
            return false;
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.easeType = ease; return t; }
        public static T SetDelay<T>(this T t, float delay) where T : Tween { t.delay = delay; return t; }
        public static T SetId<T>(this T t, object id) where T : Tween { t.id = id; return t; }
        public static T SetTarget<T>(this T t, object target) where T : Tween { t.target = target; return t; }
        public static T SetAutoKill<T>(this T t, bool autoKillOnCompletion = true) where T : Tween { t.autoKill = autoKillOnCompletion; return t; }
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { t.isIndependentUpdate = isIndependentUpdate; return t; }
        public static T SetUpdate<T>(this T t, UpdateType updateType, bool isIndependentUpdate = false) where T : Tween
        {
            t.updateType = updateType;
            t.isIndependentUpdate = isIndependentUpdate;
            return t;
        }

        public static T SetLoops<T>(this T t, int loops, LoopType loopType = LoopType.Restart) where T : Tween
        {
            t.loops = loops == 0 ? 1 : loops < 0 ? -1 : loops;
            t.loopType = loopType;
            return t;
        }

        // The tween is killed once the linked GameObject is destroyed.
        public static T SetLink<T>(this T t, GameObject gameObject, LinkBehaviour behaviour = LinkBehaviour.KillOnDestroy) where T : Tween
        {
            // The behaviour argument is ignored in this stub, unlike DOTween, which applies the
            // chosen LinkBehaviour, such as pausing, rewinding, completing or killing the tween
            // when the GameObject is disabled or destroyed.
            t.link = gameObject;
            t.hasLink = gameObject is object;
            return t;
        }

        public static T OnStart<T>(this T t, TweenCallback action) where T : Tween { t.onStart = action; return t; }
        public static T OnPlay<T>(this T t, TweenCallback action) where T : Tween { t.onPlay = action; return t; }
        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween { t.onUpdate = action; return t; }
        public static T OnStepComplete<T>(this T t, TweenCallback action) where T : Tween { t.onStepComplete = action; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
        public static T OnKill<T>(this T t, TweenCallback action) where T : Tween { t.onKill = action; return t; }

        public static Sequence Append(this Sequence s, Tween t) { s.Add(s.duration, t, null); return s; }
        public static Sequence Join(this Sequence s, Tween t) { s.Add(s.LastInsert, t, null); return s; }
        public static Sequence Insert(this Sequence s, float atPosition, Tween t) { s.Add(atPosition, t, null); return s; }
        public static Sequence AppendInterval(this Sequence s, float interval) { s.Add(s.duration + interval, null, null); return s; }
    }

    public static class TweenExtensions
    {
        public static bool IsActive(this Tween t) => t != null && t.active;
        public static bool IsPlaying(this Tween t) => t != null && t.active && t.isPlaying;
        public static bool IsComplete(this Tween t) => t != null && t.active && t.isComplete;
        public static float Duration(this Tween t, bool includeLoops = true) => includeLoops ? t.FullDuration : t.duration;
        public static float Elapsed(this Tween t, bool includeLoops = true) =>
            includeLoops ? t.fullElapsed : t.fullElapsed - t.duration * Math.Min(t.completedLoops, Math.Max(0, t.loops - 1));

        public static void Kill(this Tween t, bool complete = false)
        {
            if (t == null || t.sequenceParent != null) return;
            t.Kill(complete);
        }

        public static void Complete(this Tween t)
        {
            if (t == null || !t.active || t.sequenceParent != null || t.loops < 0) return;
            t.Goto(t.FullDuration);
        }

        public static T Play<T>(this T t) where T : Tween
        {
            if (t != null && t.active && !t.isPlaying && !t.isComplete) { t.isPlaying = true; Tween.Safe(t.onPlay); }
            return t;
        }

        public static T Pause<T>(this T t) where T : Tween
        {
            if (t != null && t.active && t.isPlaying) { t.isPlaying = false; }
            return t;
        }

        public static void Restart(this Tween t, bool includeDelay = true)
        {
            if (t == null || !t.active) return;
            t.delayElapsed = includeDelay ? 0f : t.delay;
            t.completedLoops = 0;
            t.isComplete = false;
            if (t.started) t.Goto(0f);
            t.fullElapsed = 0f;
            t.isPlaying = true;
        }

        // A task that ends when the tween completes or is killed.
        public static Task AsyncWaitForCompletion(this Tween t) => t == null ? Task.CompletedTask : t.WaitForEnd();
    }
}

namespace DG.Tweening.Plugins.Options
{
    public struct NoOptions { }
}
