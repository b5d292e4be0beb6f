// Stand-in for DOTween (DG.Tweening): the shortcut tweens on transforms; each tween's target is the component it moves.
using System;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Core.PathCore;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        internal static TweenerCore<T1, T2, TOptions> Make<T1, T2, TOptions>(object target, DOGetter<T1> getter, DOSetter<T1> setter, T2 end, float duration,
            Func<T1, T2, float, T1> evaluate) where TOptions : struct
        {
            var t = DOTween.New(new TweenerCore<T1, T2, TOptions>(getter, setter, end, duration, evaluate));
            t.target = target;
            return t;
        }

        static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * t;

        /// <summary>
        /// The snapping argument is ignored in this stub, here and in DOLocalMove, DOAnchorPos and
        /// DOShakeAnchorPos, unlike DOTween, which rounds each value it sets to whole numbers when
        /// snapping is true.
        /// </summary>
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) =>
            Make<Vector3, Vector3, VectorOptions>(target, () => target.position, v => target.position = v, endValue, duration, Lerp);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) =>
            Make<Vector3, Vector3, VectorOptions>(target, () => target.localPosition, v => target.localPosition = v, endValue, duration, Lerp);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, Vector3 endValue, float duration) =>
            Make<Vector3, Vector3, VectorOptions>(target, () => target.localScale, v => target.localScale = v, endValue, duration, Lerp);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, float endValue, float duration) =>
            DOScale(target, new Vector3(endValue, endValue, endValue), duration);

        public static TweenerCore<Quaternion, Vector3, QuaternionOptions> DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast) =>
            Make<Quaternion, Vector3, QuaternionOptions>(target, () => target.rotation, q => target.rotation = q, endValue, duration, Rotation(mode, false));

        public static TweenerCore<Quaternion, Vector3, QuaternionOptions> DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast) =>
            Make<Quaternion, Vector3, QuaternionOptions>(target, () => target.localRotation, q => target.localRotation = q, endValue, duration, Rotation(mode, true));

        // Fast turns the short way per axis, FastBeyond360 turns through the full euler difference, the Add modes turn by the value about world or local axes.
        static Func<Quaternion, Vector3, float, Quaternion> Rotation(RotateMode mode, bool local)
        {
            switch (mode)
            {
                case RotateMode.WorldAxisAdd: return (s, v, t) => Quaternion.Euler(v * t) * s;
                case RotateMode.LocalAxisAdd: return (s, v, t) => s * Quaternion.Euler(v * t);
                case RotateMode.FastBeyond360: return (s, v, t) => Quaternion.Euler(s.eulerAngles + (v - s.eulerAngles) * t);
                default:
                    return (s, v, t) =>
                    {
                        Vector3 a = s.eulerAngles;
                        var d = new Vector3(Mathf.DeltaAngle(a.x, v.x), Mathf.DeltaAngle(a.y, v.y), Mathf.DeltaAngle(a.z, v.z));
                        return Quaternion.Euler(a + d * t);
                    };
            }
        }

        // Moves along the waypoints from where the transform is when the tween starts, at constant speed.
        public static TweenerCore<Vector3, Path, PathOptions> DOPath(this Transform target, Vector3[] path, float duration, PathType pathType = PathType.Linear,
            PathMode pathMode = PathMode.Full3D, int resolution = 10, Color? gizmoColor = null) =>
            PathTween(target, path, duration, pathType, false);

        public static TweenerCore<Vector3, Path, PathOptions> DOLocalPath(this Transform target, Vector3[] path, float duration, PathType pathType = PathType.Linear,
            PathMode pathMode = PathMode.Full3D, int resolution = 10, Color? gizmoColor = null) =>
            PathTween(target, path, duration, pathType, true);

        static TweenerCore<Vector3, Path, PathOptions> PathTween(Transform target, Vector3[] waypoints, float duration, PathType type, bool local)
        {
            // The pathMode, resolution and gizmoColor arguments never reach this point in the
            // stub. DOTween uses pathMode to constrain the look-at rotation (for example, top-down
            // 2D) and resolution to set how finely curved paths are sampled.
            var p = new Path(type, waypoints);
            var t = Make<Vector3, Path, PathOptions>(target,
                () => local ? target.localPosition : target.position,
                v =>
                {
                    if (local) target.localPosition = v; else target.position = v;
                    p.Orient(target, local);
                }, p, duration, (s, path, f) => path.Evaluate(f));
            t.easeType = Ease.Linear;
            t.startup = core => core.endValue.Build(core.startValue, core.plugOptions.isClosedPath);
            return t;
        }

        public static TweenerCore<Vector3, Path, PathOptions> SetOptions(this TweenerCore<Vector3, Path, PathOptions> t, bool closePath,
            AxisConstraint lockPosition = AxisConstraint.None, AxisConstraint lockRotation = AxisConstraint.None)
        {
            // The lockPosition and lockRotation arguments are ignored in this stub, unlike
            // DOTween, which holds the chosen axes fixed while the path tween runs.
            t.plugOptions.isClosedPath = closePath;
            return t;
        }

        // The transform turns to face a point lookAhead (fraction of the path) further on.
        public static TweenerCore<Vector3, Path, PathOptions> SetLookAt(this TweenerCore<Vector3, Path, PathOptions> t, float lookAhead,
            Vector3? forwardDirection = null, Vector3? up = null)
        {
            t.endValue.lookAhead = Math.Max(lookAhead, 0.0001f);
            t.endValue.forward = forwardDirection ?? Vector3.forward;
            t.endValue.up = up ?? Vector3.up;
            t.endValue.orient = true;
            return t;
        }

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false) =>
            Make<Vector2, Vector2, VectorOptions>(target, () => target.anchoredPosition, v => target.anchoredPosition = v, endValue, duration, (a, b, t) => a + (b - a) * t);

        // Shakes around the start position: a new random offset vibrato times a second, shrinking to nothing by the end when fadeOut.
        public static Tweener DOShakeAnchorPos(this RectTransform target, float duration, float strength = 100f, int vibrato = 10, float randomness = 90f,
            bool snapping = false, bool fadeOut = true)
        {
            int n = Math.Max(2, (int)(vibrato * duration));
            var offsets = new Vector2[n + 1];
            var rng = new System.Random();
            float angle = (float)(rng.NextDouble() * 360.0);
            for (int i = 1; i < n; i++)
            {
                angle += 180f + (float)((rng.NextDouble() * 2 - 1) * randomness);
                float s = fadeOut ? strength * (1f - (float)i / n) : strength;
                float rad = angle * Mathf.Deg2Rad;
                offsets[i] = new Vector2((float)Math.Cos(rad), (float)Math.Sin(rad)) * s;
            }
            var t = Make<Vector2, Vector2[], VectorOptions>(target, () => target.anchoredPosition, v => target.anchoredPosition = v, offsets, duration, (start, o, f) =>
            {
                float x = Mathf.Clamp01(f) * n;
                int i = Math.Min((int)x, n - 1);
                return start + o[i] + (o[i + 1] - o[i]) * (x - i);
            });
            t.easeType = Ease.Linear;
            return t;
        }

        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);
    }

    public enum AxisConstraint { None = 0, X = 2, Y = 4, Z = 8, W = 16 }
}

namespace DG.Tweening.Plugins.Core.PathCore
{
    // A path through waypoints, sampled into a polyline and read by distance along it.
    public class Path
    {
        readonly PathType _type;
        readonly Vector3[] _waypoints;
        Vector3[] _points;
        float[] _lengths;
        float _lastT;
        internal bool orient;
        internal float lookAhead;
        internal Vector3 forward, up;

        internal Path(PathType type, Vector3[] waypoints)
        {
            _type = type;
            _waypoints = waypoints ?? new Vector3[0];
        }

        internal void Build(Vector3 start, bool closed)
        {
            var nodes = new System.Collections.Generic.List<Vector3> { start };
            nodes.AddRange(_waypoints);
            if (closed) nodes.Add(start);
            var pts = new System.Collections.Generic.List<Vector3> { nodes[0] };
            for (int i = 0; i < nodes.Count - 1; i++)
            {
                // Every type but Linear, CubicBezier included, is sampled here as a Catmull-Rom
                // curve at a fixed ten points per segment. DOTween instead reads CubicBezier
                // waypoints as end points with control points.
                if (_type == PathType.Linear) { pts.Add(nodes[i + 1]); continue; }
                Vector3 p0 = i > 0 ? nodes[i - 1] : (closed ? nodes[nodes.Count - 2] : nodes[i]);
                Vector3 p3 = i + 2 < nodes.Count ? nodes[i + 2] : (closed && nodes.Count > 2 ? nodes[1] : nodes[i + 1]);
                for (int k = 1; k <= 10; k++) pts.Add(CatmullRom(p0, nodes[i], nodes[i + 1], p3, k / 10f));
            }
            _points = pts.ToArray();
            _lengths = new float[_points.Length];
            for (int i = 1; i < _points.Length; i++) _lengths[i] = _lengths[i - 1] + (_points[i] - _points[i - 1]).magnitude;
        }

        static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            return 0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (3f * p1 - p0 - 3f * p2 + p3) * t3);
        }

        internal Vector3 Evaluate(float t)
        {
            _lastT = t;
            return PointAt(t);
        }

        Vector3 PointAt(float t)
        {
            if (_points == null || _points.Length == 0) return Vector3.zero;
            float total = _lengths[_lengths.Length - 1];
            if (total <= 0f) return _points[0];
            float d = Mathf.Clamp01(t) * total;
            int i = 1;
            while (i < _lengths.Length - 1 && _lengths[i] < d) i++;
            float seg = _lengths[i] - _lengths[i - 1];
            float f = seg > 0f ? (d - _lengths[i - 1]) / seg : 0f;
            return _points[i - 1] + (_points[i] - _points[i - 1]) * f;
        }

        internal void Orient(Transform target, bool local)
        {
            if (!orient) return;
            Vector3 here = PointAt(_lastT);
            Vector3 dir = PointAt(_lastT + lookAhead) - here;
            if (dir.sqrMagnitude < 1e-10f) dir = here - PointAt(_lastT - lookAhead);
            if (dir.sqrMagnitude < 1e-10f) return;
            Quaternion rot = Quaternion.LookRotation(dir, up) * Quaternion.Inverse(Quaternion.LookRotation(forward, up));
            if (local) target.localRotation = rot; else target.rotation = rot;
        }
    }
}
