// Stand-in for UnityEngine.Collider and the primitive colliders: shapes in world space answering ray casts, closest points and bounds;
// boxes, spheres and capsules also take part in the physics step's contacts (Simulation.cs).
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        [SerializeField] bool m_Enabled = true, m_IsTrigger;
        [SerializeField] PhysicsMaterial m_Material;
        [SerializeField] float m_ContactOffset = 0.01f;
        bool materialInstanced;

        public Collider() { Physics.Register(this); }

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        public PhysicsMaterial sharedMaterial { get => m_Material; set { m_Material = value; materialInstanced = false; } }

        // Like Unity: the first read makes this collider's own copy of the shared material.
        public PhysicsMaterial material
        {
            get
            {
                if (!materialInstanced)
                {
                    m_Material = m_Material != null ? Instantiate(m_Material) : new PhysicsMaterial();
                    materialInstanced = true;
                }
                return m_Material;
            }
            set => sharedMaterial = value;
        }

        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>(true) : null;

        /// <summary>
        /// In Unity the bounds are an empty box when the collider is disabled or its GameObject is
        /// inactive; here this getter and every override below ignore m_Enabled and activity and
        /// always report the shape's extent.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
        public Vector3 ClosestPoint(Vector3 position) => ClosestPointOnShape(position);
        internal virtual Vector3 ClosestPointOnShape(Vector3 position) => ClosestPointOnBounds(position);

        // Boxes, spheres and capsules touch in the physics step (and meet a static mesh collider's triangles there); other
        // shapes answer queries and triggers only.
        internal virtual bool Solid => false;
        // The shape as an oriented box in world units (trigger overlaps of other shapes, a body's inertia).
        internal virtual void OrientedBox(out Vector3 center, out Quaternion rotation, out Vector3 half)
        {
            Bounds b = bounds;
            center = b.center; rotation = Quaternion.identity; half = b.extents;
        }
        // Spheres and capsules: their core segment and radius in world space.
        internal virtual bool Round(out Vector3 p0, out Vector3 p1, out float radius)
        {
            p0 = p1 = default; radius = 0f;
            return false;
        }

        internal static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            float t = len > 0f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / len) : 0f;
            return a + ab * t;
        }

        internal bool InWorld => this && m_Enabled && gameObject != null && gameObject.activeInHierarchy;

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!InWorld || ray.direction.sqrMagnitude == 0f) return false;
            return Cast(ray.origin, ray.direction, 0f, maxDistance, out hitInfo);
        }

        // A ray (radius 0) or a sphere swept along the normalized direction; origins inside the shape give no hit, as in Unity.
        internal virtual bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            return false;
        }

        internal RaycastHit MakeHit(Vector3 origin, Vector3 direction, float distance, Vector3 normal, float radius)
        {
            var hit = new RaycastHit { distance = distance, normal = normal, point = origin + direction * distance - normal * radius, triangleIndex = -1 };
            hit.m_Collider = this;
            return hit;
        }

        // Sphere tracing against a shape's distance function (used for round shapes).
        internal bool Trace(Vector3 origin, Vector3 direction, float maxDistance, Func<Vector3, float> distance, out float t)
        {
            t = 0f;
            if (distance(origin) <= 0f) return false;
            for (int i = 0; i < 256; i++)
            {
                float d = distance(origin + direction * t);
                // A hit is taken once the traced point is within 1e-4 of the surface, so the
                // distance stops just short of it; if 256 steps pass without getting that close,
                // no hit is reported. Unity's casts against a capsule find the exact hit instead.
                if (d < 1e-4f) return true;
                t += d;
                if (t > maxDistance) return false;
            }
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_Center, m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }

        Vector3 WorldCenter => transform.TransformPoint(m_Center);
        Vector3 WorldHalf
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return new Vector3(Math.Abs(m_Size.x * s.x), Math.Abs(m_Size.y * s.y), Math.Abs(m_Size.z * s.z)) * 0.5f;
            }
        }

        public override Bounds bounds
        {
            get
            {
                Quaternion r = transform.rotation;
                Vector3 h = WorldHalf, ax = r * new Vector3(h.x, 0f, 0f), ay = r * new Vector3(0f, h.y, 0f), az = r * new Vector3(0f, 0f, h.z);
                Vector3 e = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
                return new Bounds(WorldCenter, e * 2f);
            }
        }

        internal override bool Solid => true;
        internal override void OrientedBox(out Vector3 center, out Quaternion rotation, out Vector3 half)
        {
            center = WorldCenter; rotation = transform.rotation; half = WorldHalf;
        }

        internal override Vector3 ClosestPointOnShape(Vector3 position)
        {
            Quaternion r = transform.rotation;
            Vector3 c = WorldCenter, h = WorldHalf;
            Vector3 p = Quaternion.Inverse(r) * (position - c);
            p = new Vector3(Mathf.Clamp(p.x, -h.x, h.x), Mathf.Clamp(p.y, -h.y, h.y), Mathf.Clamp(p.z, -h.z, h.z));
            return c + r * p;
        }

        // Slab test in the box's frame; a swept sphere sees the box grown by its radius.
        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Quaternion r = transform.rotation, inv = Quaternion.Inverse(r);
            // Unity's sphere sweep meets the box grown by a rounded margin at its edges and
            // corners. This grown box keeps square edges and corners, so near an edge or corner a
            // hit can come where Unity finds none, or sooner than Unity's, with a face normal and
            // a point off the box.
            Vector3 h = WorldHalf + new Vector3(radius, radius, radius);
            Vector3 o = inv * (origin - WorldCenter), d = inv * direction;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < -h[i] || o[i] > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                if (t1 > tmin) { tmin = t1; axis = i; }
                if (t2 < tmax) tmax = t2;
            }
            if (axis < 0 || tmin < 0f || tmin > tmax || tmin > maxDistance) return false;
            Vector3 n = Vector3.zero;
            n[axis] = d[axis] > 0f ? -1f : 1f;
            hit = MakeHit(origin, direction, tmin, r * n, radius);
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] float m_Radius = 0.5f;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }

        Vector3 WorldCenter => transform.TransformPoint(m_Center);
        float WorldRadius
        {
            get { Vector3 s = transform.lossyScale; return m_Radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); }
        }

        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (WorldRadius * 2f));

        internal override bool Solid => true;
        internal override bool Round(out Vector3 p0, out Vector3 p1, out float radius)
        {
            p0 = p1 = WorldCenter; radius = WorldRadius;
            return true;
        }
        internal override void OrientedBox(out Vector3 center, out Quaternion rotation, out Vector3 half)
        {
            center = WorldCenter; rotation = transform.rotation; half = Vector3.one * WorldRadius;
        }

        internal override Vector3 ClosestPointOnShape(Vector3 position)
        {
            Vector3 c = WorldCenter, to = position - c;
            float r = WorldRadius;
            return to.sqrMagnitude <= r * r ? position : c + to.normalized * r;
        }

        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 c = WorldCenter, oc = origin - c;
            float r = WorldRadius + radius;
            float b = Vector3.Dot(oc, direction), cc = oc.sqrMagnitude - r * r;
            if (cc <= 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            float t = -b - (float)Math.Sqrt(disc);
            if (t < 0f || t > maxDistance) return false;
            hit = MakeHit(origin, direction, t, (origin + direction * t - c).normalized, radius);
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] float m_Radius = 0.5f, m_Height = 2f;
        [SerializeField] int m_Direction = 1;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public int direction { get => m_Direction; set => m_Direction = value; }

        // The capsule's core segment and radius in world space.
        void World(out Vector3 p0, out Vector3 p1, out float r)
        {
            Vector3 s = transform.lossyScale, axis = Vector3.zero;
            axis[m_Direction] = 1f;
            float along = Math.Abs(s[m_Direction]);
            float across = Math.Max(Math.Abs(s[(m_Direction + 1) % 3]), Math.Abs(s[(m_Direction + 2) % 3]));
            r = m_Radius * across;
            float half = Math.Max(0f, m_Height * along * 0.5f - r);
            Vector3 c = transform.TransformPoint(m_Center), w = transform.rotation * axis;
            p0 = c - w * half; p1 = c + w * half;
        }

        internal override bool Solid => true;
        internal override bool Round(out Vector3 p0, out Vector3 p1, out float radius)
        {
            World(out p0, out p1, out radius);
            return true;
        }
        internal override void OrientedBox(out Vector3 center, out Quaternion rotation, out Vector3 half)
        {
            World(out var p0, out var p1, out var r);
            center = (p0 + p1) * 0.5f; rotation = transform.rotation;
            half = Vector3.one * r;
            half[m_Direction] = (p1 - p0).magnitude * 0.5f + r;
        }

        public override Bounds bounds
        {
            get
            {
                World(out var p0, out var p1, out var r);
                var b = new Bounds(p0, Vector3.one * (r * 2f));
                b.Encapsulate(new Bounds(p1, Vector3.one * (r * 2f)));
                return b;
            }
        }

        internal override Vector3 ClosestPointOnShape(Vector3 position)
        {
            World(out var p0, out var p1, out var r);
            Vector3 s = OnSegment(position, p0, p1), to = position - s;
            return to.sqrMagnitude <= r * r ? position : s + to.normalized * r;
        }

        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            World(out var p0, out var p1, out var r);
            r += radius;
            if (!Trace(origin, direction, maxDistance, p => (p - OnSegment(p, p0, p1)).magnitude - r, out float t)) return false;
            Vector3 at = origin + direction * t;
            hit = MakeHit(origin, direction, t, (at - OnSegment(at, p0, p1)).normalized, radius);
            return true;
        }
    }
}
