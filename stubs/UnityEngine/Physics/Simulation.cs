// Stand-in for the engine's physics step (not a Unity API; Physics.Simulate runs it): integrates the bodies, then finds the
// pairs that touch, where at least one collider has a rigidbody. A trigger overlapping another collider gives
// OnTriggerEnter/Stay/Exit; two solid shapes (box, sphere, capsule) with a body that is not kinematic are pushed apart, the
// approaching velocity along the contact normal taken out (no friction, no bounce), and give OnCollisionEnter/Stay/Exit. A mesh
// collider without a rigidbody is solid for such a body's shape: each of its triangles (near the shape, through the mesh's box
// tree) that the shape overlaps pushes it off along the triangle's front normal; a shape whose centre is behind a triangle
// passes it, as in Unity.
// Messages go to both colliders' objects and their bodies' objects (disabled scripts too); a pair gets its exit when
// both colliders are still in the world and no longer touch, not when one is switched off or destroyed, as in Unity.
// Layer and pair ignores hold for both.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Simulation
    {
        sealed class Contact
        {
            public Vector3 point, normal, relativeVelocity, impulse;
        }

        struct Entry
        {
            public Collider collider;
            public Rigidbody body;
            public Bounds bounds;
        }

        static readonly Contact TriggerPair = new Contact();
        // The pairs that touched at the last step (collider with the lower instance id first).
        static Dictionary<(Collider, Collider), Contact> touching = new Dictionary<(Collider, Collider), Contact>();

        internal static void Reset() => touching.Clear();

        internal static void Step(float dt)
        {
            foreach (var body in Physics.Bodies()) body.Integrate(dt);

            var entries = new List<Entry>();
            foreach (var c in Physics.Candidates(Physics.AllLayers, QueryTriggerInteraction.Collide))
                entries.Add(new Entry { collider = c, body = c.attachedRigidbody, bounds = c.bounds });
            var now = new Dictionary<(Collider, Collider), Contact>();
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].body == null) continue;
                for (int j = 0; j < entries.Count; j++)
                {
                    Entry a = entries[i], b = entries[j];
                    if (i == j || (b.body != null && j < i) || a.body == b.body || !a.bounds.Intersects(b.bounds)) continue;
                    if (Physics.Ignored(a.collider, b.collider)) continue;
                    Contact contact = a.collider.isTrigger || b.collider.isTrigger ? (Overlap(a.collider, b.collider) ? TriggerPair : null) : Touch(a, b);
                    if (contact == null) continue;
                    bool swap = a.collider.GetInstanceID() > b.collider.GetInstanceID();
                    if (swap && contact != TriggerPair)
                        contact = new Contact { point = contact.point, normal = -contact.normal, relativeVelocity = -contact.relativeVelocity, impulse = -contact.impulse };
                    now[swap ? (b.collider, a.collider) : (a.collider, b.collider)] = contact;
                }
            }

            var before = touching;
            touching = now;
            foreach (var pair in now)
                Send(pair.Key.Item1, pair.Key.Item2, pair.Value, before.ContainsKey(pair.Key) ? "Stay" : "Enter");
            foreach (var pair in before)
                if (!now.ContainsKey(pair.Key) && pair.Key.Item1.InWorld && pair.Key.Item2.InWorld)
                    Send(pair.Key.Item1, pair.Key.Item2, pair.Value == TriggerPair ? TriggerPair : null, "Exit");
        }

        // Solid shapes with a body that moves: pushed apart by their inverse masses, the closing speed taken out.
        static Contact Touch(Entry a, Entry b)
        {
            var mesh = b.body == null ? b.collider as MeshCollider : null;
            if (!a.collider.Solid || !b.collider.Solid && mesh == null) return null;
            Rigidbody ra = a.body != null && a.body.Dynamic ? a.body : null, rb = b.body != null && b.body.Dynamic ? b.body : null;
            if (ra == null && rb == null) return null;
            if (mesh != null) return Touch(a, b, ra, mesh);
            if (!Penetration(a.collider, b.collider, out var n, out float depth, out var point)) return null;
            return Push(a, b, ra, rb, n, depth, point);
        }

        // A body's shape against a static mesh: each triangle it overlaps pushes it out in turn. The contact is the deepest
        // triangle's, with the velocity the body came in with and the impulses summed.
        static Contact Touch(Entry a, Entry b, Rigidbody ra, MeshCollider mesh)
        {
            Contact deepest = null;
            float most = 0f;
            Vector3 velocity = ra.linearVelocity, impulse = Vector3.zero;
            List<Vector3> near = mesh.Near(a.bounds);
            for (int t = 0; t < near.Count; t += 3)
            {
                if (!Penetration(a.collider, near[t], near[t + 1], near[t + 2], out var n, out float depth, out var point)) continue;
                Contact contact = Push(a, b, ra, null, n, depth, point);
                impulse += contact.impulse;
                if (depth > most) { most = depth; deepest = contact; }
            }
            if (deepest != null) { deepest.relativeVelocity = velocity; deepest.impulse = impulse; }
            return deepest;
        }

        static Contact Push(Entry a, Entry b, Rigidbody ra, Rigidbody rb, Vector3 n, float depth, Vector3 point)
        {
            float ia = ra != null ? 1f / ra.mass : 0f, ib = rb != null ? 1f / rb.mass : 0f;
            Vector3 va = a.body != null ? a.body.linearVelocity : Vector3.zero, vb = b.body != null ? b.body.linearVelocity : Vector3.zero;
            Vector3 relative = va - vb;
            float closing = Vector3.Dot(relative, n), j = closing < 0f ? -closing / (ia + ib) : 0f;
            if (ra != null)
            {
                ra.transform.position += ra.FreeMotion(n * (depth * ia / (ia + ib)));
                ra.linearVelocity = va + ra.FreeMotion(n * (j * ia));
            }
            if (rb != null)
            {
                rb.transform.position -= rb.FreeMotion(n * (depth * ib / (ia + ib)));
                rb.linearVelocity = vb - rb.FreeMotion(n * (j * ib));
            }
            return new Contact { point = point, normal = n, relativeVelocity = relative, impulse = n * j };
        }

        static void Send(Collider a, Collider b, Contact contact, string phase)
        {
            bool trigger = contact == TriggerPair;
            Deliver(a, (trigger ? "OnTrigger" : "OnCollision") + phase, trigger ? b : (object)Collision(a, b, contact, 1f));
            Deliver(b, (trigger ? "OnTrigger" : "OnCollision") + phase, trigger ? a : (object)Collision(b, a, contact, -1f));
        }

        static Collision Collision(Collider self, Collider other, Contact contact, float sign)
        {
            var collision = new Collision { collider = other };
            if (contact == null) return collision;
            collision.relativeVelocity = contact.relativeVelocity * sign;
            collision.impulse = contact.impulse * sign;
            collision.m_Contacts = new[] { new ContactPoint { m_This = self, m_Other = other, point = contact.point, normal = contact.normal * sign } };
            return collision;
        }

        static void Deliver(Collider c, string message, object argument)
        {
            if (!c || c.gameObject == null || !c.gameObject.activeInHierarchy) return;
            c.gameObject.SendMessage(message, argument, SendMessageOptions.DontRequireReceiver);
            Rigidbody body = c.attachedRigidbody;
            if (body != null && body.gameObject != c.gameObject) body.gameObject.SendMessage(message, argument, SendMessageOptions.DontRequireReceiver);
        }

        // ---- shapes ----

        static bool Overlap(Collider a, Collider b)
        {
            if (a.Solid && b.Solid) return Penetration(a, b, out _, out _, out _);
            a.OrientedBox(out var ca, out var qa, out var ha);
            b.OrientedBox(out var cb, out var qb, out var hb);
            return Boxes(ca, qa, ha, cb, qb, hb, out _, out _);
        }

        // How far a must move along n (pointing from b to a) to leave b, and a point of the contact.
        static bool Penetration(Collider a, Collider b, out Vector3 n, out float depth, out Vector3 point)
        {
            bool roundA = a.Round(out var a0, out var a1, out var ar), roundB = b.Round(out var b0, out var b1, out var br);
            if (roundA && roundB)
            {
                Vector3 p = (a0 + a1) * 0.5f, q = b0;
                for (int i = 0; i < 8; i++) { q = Collider.OnSegment(p, b0, b1); p = Collider.OnSegment(q, a0, a1); }
                bool hit = Apart(p - q, ar + br, a, b, out n, out depth);
                point = q + n * br;
                return hit;
            }
            if (roundA) return RoundInBox(a0, a1, ar, b, out n, out depth, out point);
            if (roundB)
            {
                bool hit = RoundInBox(b0, b1, br, a, out n, out depth, out point);
                n = -n;
                return hit;
            }
            a.OrientedBox(out var ca, out var qa, out var ha);
            b.OrientedBox(out var cb, out var qb, out var hb);
            point = default;
            if (!Boxes(ca, qa, ha, cb, qb, hb, out n, out depth)) return false;
            Vector3 onB = b.ClosestPointOnShape(ca), onA = a.ClosestPointOnShape(onB);
            point = (onA + onB) * 0.5f;
            return true;
        }

        // A shape against one triangle: whether they overlap (separating axes for a box, the closest points for a round shape), and
        // how far the shape must move along the triangle's front normal to leave its plane. A shape whose centre is behind the
        // triangle passes it (one-sided, as Unity's mesh colliders are).
        static bool Penetration(Collider a, Vector3 t0, Vector3 t1, Vector3 t2, out Vector3 n, out float depth, out Vector3 point)
        {
            n = Vector3.Cross(t1 - t0, t2 - t0);
            depth = 0f; point = default;
            if (n.sqrMagnitude < 1e-12f) return false;
            n.Normalize();
            Vector3 centre;
            float reach;
            if (a.Round(out var p0, out var p1, out float r))
            {
                Vector3 p = (p0 + p1) * 0.5f, q = t0;
                for (int i = 0; i < 8; i++) { q = OnTriangle(p, t0, t1, t2); p = Collider.OnSegment(q, p0, p1); }
                if ((p - q).sqrMagnitude >= r * r) return false;
                centre = (p0 + p1) * 0.5f;
                reach = r + Math.Abs(Vector3.Dot(p1 - p0, n)) * 0.5f;
                point = q;
            }
            else
            {
                a.OrientedBox(out centre, out var rot, out var half);
                Vector3[] A = { rot * Vector3.right, rot * Vector3.up, rot * Vector3.forward }, E = { t1 - t0, t2 - t1, t0 - t2 };
                bool Separates(Vector3 axis)
                {
                    if (axis.sqrMagnitude < 1e-10f) return false;
                    float extent = 0f;
                    for (int k = 0; k < 3; k++) extent += half[k] * Math.Abs(Vector3.Dot(A[k], axis));
                    float d0 = Vector3.Dot(t0 - centre, axis), d1 = Vector3.Dot(t1 - centre, axis), d2 = Vector3.Dot(t2 - centre, axis);
                    return Math.Min(d0, Math.Min(d1, d2)) > extent || Math.Max(d0, Math.Max(d1, d2)) < -extent;
                }
                if (Separates(n)) return false;
                for (int k = 0; k < 3; k++) if (Separates(A[k])) return false;
                for (int k = 0; k < 3; k++)
                    for (int m = 0; m < 3; m++)
                        if (Separates(Vector3.Cross(A[k], E[m]))) return false;
                reach = 0f;
                for (int k = 0; k < 3; k++) reach += half[k] * Math.Abs(Vector3.Dot(A[k], n));
                point = OnTriangle(centre, t0, t1, t2);
            }
            float side = Vector3.Dot(centre - t0, n);
            depth = reach - side;
            return side >= 0f && depth > 0f;
        }

        // The point of the triangle nearest to p: its projection on the plane when that falls inside, else the nearest on an edge.
        static Vector3 OnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 n = Vector3.Cross(b - a, c - a), q = p - n * (Vector3.Dot(p - a, n) / n.sqrMagnitude);
            if (Vector3.Dot(Vector3.Cross(b - a, q - a), n) >= 0f && Vector3.Dot(Vector3.Cross(c - b, q - b), n) >= 0f
                && Vector3.Dot(Vector3.Cross(a - c, q - c), n) >= 0f) return q;
            Vector3 best = Collider.OnSegment(p, a, b), bc = Collider.OnSegment(p, b, c), ca = Collider.OnSegment(p, c, a);
            if ((bc - p).sqrMagnitude < (best - p).sqrMagnitude) best = bc;
            if ((ca - p).sqrMagnitude < (best - p).sqrMagnitude) best = ca;
            return best;
        }

        static bool Apart(Vector3 d, float reach, Collider a, Collider b, out Vector3 n, out float depth)
        {
            float distance = d.magnitude;
            n = distance > 1e-5f ? d / distance : (a.bounds.center - b.bounds.center).normalized;
            if (n == Vector3.zero) n = Vector3.up;
            depth = reach - distance;
            return depth > 0f;
        }

        // A sphere or capsule against a box: the closest points of the core and the box, or the nearest face when the core is inside.
        static bool RoundInBox(Vector3 p0, Vector3 p1, float r, Collider box, out Vector3 n, out float depth, out Vector3 point)
        {
            Vector3 p = (p0 + p1) * 0.5f, q = box.ClosestPointOnShape(p);
            for (int i = 0; i < 8; i++) { p = Collider.OnSegment(q, p0, p1); q = box.ClosestPointOnShape(p); }
            point = q;
            if ((p - q).sqrMagnitude > 1e-10f) return Apart(p - q, r, box, box, out n, out depth);
            box.OrientedBox(out var c, out var rot, out var half);
            Vector3 local = Quaternion.Inverse(rot) * (p - c);
            int axis = 0;
            for (int k = 1; k < 3; k++) if (half[k] - Math.Abs(local[k]) < half[axis] - Math.Abs(local[axis])) axis = k;
            Vector3 dir = Vector3.zero;
            dir[axis] = local[axis] < 0f ? -1f : 1f;
            n = rot * dir;
            depth = half[axis] - Math.Abs(local[axis]) + r;
            return true;
        }

        // Separating axes of two oriented boxes; n is the axis of least overlap, pointing from b to a.
        static bool Boxes(Vector3 ca, Quaternion qa, Vector3 ha, Vector3 cb, Quaternion qb, Vector3 hb, out Vector3 n, out float depth)
        {
            Vector3[] A = { qa * Vector3.right, qa * Vector3.up, qa * Vector3.forward }, B = { qb * Vector3.right, qb * Vector3.up, qb * Vector3.forward };
            Vector3 d = ca - cb, bestAxis = Vector3.up;
            float best = float.PositiveInfinity, bestScore = float.PositiveInfinity;
            bool Test(Vector3 axis, float bias)
            {
                if (axis.sqrMagnitude < 1e-8f) return true;
                axis.Normalize();
                float pa = 0f, pb = 0f;
                for (int k = 0; k < 3; k++) { pa += ha[k] * Math.Abs(Vector3.Dot(A[k], axis)); pb += hb[k] * Math.Abs(Vector3.Dot(B[k], axis)); }
                float along = Vector3.Dot(d, axis), overlap = pa + pb - Math.Abs(along);
                if (overlap < 0f) return false;
                if (overlap * bias < bestScore) { bestScore = overlap * bias; best = overlap; bestAxis = along < 0f ? -axis : axis; }
                return true;
            }
            n = Vector3.up; depth = 0f;
            for (int k = 0; k < 3; k++) if (!Test(A[k], 1f) || !Test(B[k], 1f)) return false;
            for (int k = 0; k < 3; k++)
                for (int m = 0; m < 3; m++)
                    if (!Test(Vector3.Cross(A[k], B[m]), 1.05f)) return false;
            n = bestAxis; depth = best;
            return true;
        }
    }
}
