// Stand-in for Unity Splines: Bezier splines of knots, evaluated for real (position and tangent by length fraction) in the container's space.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.Splines
{
    [Serializable]
    public struct BezierKnot
    {
        public Vector3 Position;
        public Vector3 TangentIn;
        public Vector3 TangentOut;
        public Quaternion Rotation;

        public BezierKnot(Vector3 position) : this(position, Vector3.zero, Vector3.zero, Quaternion.identity) { }

        public BezierKnot(Vector3 position, Vector3 tangentIn, Vector3 tangentOut, Quaternion rotation)
        {
            Position = position;
            TangentIn = tangentIn;
            TangentOut = tangentOut;
            Rotation = rotation;
        }
    }

    [Serializable]
    public class Spline : IEnumerable<BezierKnot>
    {
        const int Samples = 32;
        [SerializeField] List<BezierKnot> m_Knots = new List<BezierKnot>();
        [SerializeField] bool m_Closed;
        float[] _cumulative; // length at the end of each curve

        public Spline() { }
        public Spline(IEnumerable<BezierKnot> knots, bool closed = false) { m_Knots.AddRange(knots); m_Closed = closed; }

        public int Count => m_Knots.Count;
        public bool Closed { get => m_Closed; set { m_Closed = value; _cumulative = null; } }
        public BezierKnot this[int index] { get => m_Knots[index]; set { m_Knots[index] = value; _cumulative = null; } }
        /// <summary>
        /// Adding, setting or clearing knots here only drops the cached lengths; Unity's Spline
        /// also raises its change events for these edits, and this stub has none.
        /// </summary>
        public void Add(BezierKnot knot) { m_Knots.Add(knot); _cumulative = null; }
        public void Clear() { m_Knots.Clear(); _cumulative = null; }
        public IEnumerator<BezierKnot> GetEnumerator() => m_Knots.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => m_Knots.GetEnumerator();

        int CurveCount => m_Knots.Count < 2 ? 0 : (m_Closed ? m_Knots.Count : m_Knots.Count - 1);

        // The cubic Bezier from knot i to the next: tangents are in each knot's rotated space.
        void Controls(int i, out Vector3 p0, out Vector3 p1, out Vector3 p2, out Vector3 p3)
        {
            BezierKnot a = m_Knots[i], b = m_Knots[(i + 1) % m_Knots.Count];
            p0 = a.Position;
            p1 = a.Position + a.Rotation * a.TangentOut;
            p2 = b.Position + b.Rotation * b.TangentIn;
            p3 = b.Position;
        }

        Vector3 CurvePoint(int i, float t)
        {
            Controls(i, out var p0, out var p1, out var p2, out var p3);
            float u = 1f - t;
            return u * u * u * p0 + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * p3;
        }

        Vector3 CurveDerivative(int i, float t)
        {
            Controls(i, out var p0, out var p1, out var p2, out var p3);
            float u = 1f - t;
            return 3f * u * u * (p1 - p0) + 6f * u * t * (p2 - p1) + 3f * t * t * (p3 - p2);
        }

        float CurveLength(int i)
        {
            float len = 0f;
            Vector3 prev = CurvePoint(i, 0f);
            for (int k = 1; k <= Samples; k++)
            {
                Vector3 cur = CurvePoint(i, (float)k / Samples);
                len += (cur - prev).magnitude;
                prev = cur;
            }
            return len;
        }

        public float GetLength()
        {
            Cache();
            return _cumulative.Length == 0 ? 0f : _cumulative[_cumulative.Length - 1];
        }

        void Cache()
        {
            if (_cumulative != null && _cumulative.Length == CurveCount) return;
            _cumulative = new float[CurveCount];
            float sum = 0f;
            for (int i = 0; i < _cumulative.Length; i++) { sum += CurveLength(i); _cumulative[i] = sum; }
        }

        // Maps a fraction of the spline's length to a curve and the parameter within it.
        void Locate(float t, out int curve, out float local)
        {
            Cache();
            curve = 0;
            local = 0f;
            if (_cumulative.Length == 0) return;
            float total = _cumulative[_cumulative.Length - 1];
            float d = Mathf.Clamp01(t) * total;
            while (curve < _cumulative.Length - 1 && _cumulative[curve] < d) curve++;
            float start = curve == 0 ? 0f : _cumulative[curve - 1];
            float len = _cumulative[curve] - start;
            float want = len > 0f ? d - start : 0f;
            // Walks the curve's samples to the wanted distance.
            Vector3 prev = CurvePoint(curve, 0f);
            float acc = 0f;
            for (int k = 1; k <= Samples; k++)
            {
                float s = (float)k / Samples;
                Vector3 cur = CurvePoint(curve, s);
                float step = (cur - prev).magnitude;
                if (acc + step >= want)
                {
                    local = (k - 1 + (step > 0f ? (want - acc) / step : 0f)) / Samples;
                    return;
                }
                acc += step;
                prev = cur;
            }
            local = 1f;
        }

        public Vector3 EvaluatePosition(float t)
        {
            if (m_Knots.Count == 0) return Vector3.zero;
            if (m_Knots.Count == 1) return m_Knots[0].Position;
            Locate(t, out int c, out float l);
            return CurvePoint(c, l);
        }

        public Vector3 EvaluateTangent(float t)
        {
            if (m_Knots.Count < 2) return Vector3.zero;
            Locate(t, out int c, out float l);
            return CurveDerivative(c, l);
        }
    }

    public class SplineContainer : MonoBehaviour
    {
        [SerializeField] Spline m_Spline = new Spline();

        public Spline Spline { get => m_Spline; set => m_Spline = value; }
        /// <summary>
        /// Unlike Unity, whose container can hold several splines, this stub always gives a new
        /// one-element list holding only its single spline.
        /// </summary>
        public IReadOnlyList<Spline> Splines => new[] { m_Spline };

        // World-space position at a fraction t of the spline's length.
        public Vector3 EvaluatePosition(float t) => transform.TransformPoint(m_Spline.EvaluatePosition(t));
        public Vector3 EvaluateTangent(float t) => transform.TransformDirection(m_Spline.EvaluateTangent(t));
    }
}
