// Stand-in for UnityEngine.MeshCollider: ray casts against the shared mesh's triangles (front faces, like Unity's default; a box tree
// baked with the mesh keeps them quick), bounds and closest points from the mesh's box;
// in the physics step it meets triggers as that box, and without a rigidbody hands the triangles near a body's shape to its contacts.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Cast and Near read the baked arrays and the box tree, while bounds, OrientedBox and
    /// ClosestPointOnShape read the mesh's own bounds on every call; the tree is built on first use
    /// after an assignment, and its leaves index triangles through order.
    /// </summary>
    public class MeshCollider : Collider
    {
        [SerializeField] Mesh m_Mesh;
        [SerializeField] bool m_Convex;
        // Like Unity, the collider keeps the shape it baked when the mesh was assigned; later edits need a new assignment.
        Vector3[] bakedVertices;
        int[] bakedTriangles;
        bool baked;

        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; baked = false; } }
        /// <summary>
        /// The convex flag is stored, but Cast and Near here never read it, so a convex collider is
        /// still hit triangle by triangle; Unity instead collides a convex MeshCollider as the
        /// convex hull of its mesh.
        /// </summary>
        public bool convex { get => m_Convex; set => m_Convex = value; }

        void Bake()
        {
            if (baked) return;
            baked = true;
            bakedVertices = null; bakedTriangles = null;
            if (m_Mesh == null || !m_Mesh.isReadable) return;
            bakedVertices = m_Mesh.vertices;
            bakedTriangles = m_Mesh.triangles;
            BuildTree();
        }

        public override Bounds bounds
        {
            get
            {
                if (m_Mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = m_Mesh.bounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                Vector3 lo = local.min, hi = local.max;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)));
                return b;
            }
        }

        internal override void OrientedBox(out Vector3 center, out Quaternion rotation, out Vector3 half)
        {
            Bounds local = m_Mesh != null ? m_Mesh.bounds : new Bounds();
            Vector3 s = transform.lossyScale;
            center = transform.TransformPoint(local.center); rotation = transform.rotation;
            half = new Vector3(Math.Abs(local.extents.x * s.x), Math.Abs(local.extents.y * s.y), Math.Abs(local.extents.z * s.z));
        }

        // The point of the mesh's box (in the collider's frame) nearest to the position.
        internal override Vector3 ClosestPointOnShape(Vector3 position)
        {
            if (m_Mesh == null) return position;
            Vector3 local = transform.InverseTransformPoint(position);
            return transform.TransformPoint(m_Mesh.bounds.ClosestPoint(local));
        }

        // Möller-Trumbore in the mesh's own frame (an affine map keeps the ray's parameter, so t is the world distance),
        // visiting only the triangles whose boxes the ray meets; a swept sphere is cast as its centre ray; a mesh that
        // can't be read answers with its box.
        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (m_Mesh == null) return false;
            if (!bounds.IntersectRay(new Ray(origin, direction), out float enter) || enter > maxDistance) return false;
            Bake();
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(origin), d = toLocal.MultiplyVector(direction);
            Vector3[] v = bakedVertices;
            int[] tris = bakedTriangles;
            if (v == null || tris == null)
            {
                hit = MakeHit(origin, direction, enter, -direction, 0f);
                return true;
            }
            float best = maxDistance, bu = 0f, bv = 0f;
            int bestTri = -1;
            var stack = new Stack<int>();
            if (nodes.Count > 0) stack.Push(0);
            while (stack.Count > 0)
            {
                Node node = nodes[stack.Pop()];
                if (!Slab(node.min, node.max, o, d, best)) continue;
                if (node.count == 0) { stack.Push(node.first); stack.Push(node.first + 1); continue; }
                for (int i = node.first; i < node.first + node.count; i++)
                {
                    int t = order[i] * 3;
                    Vector3 a = v[tris[t]], e1 = v[tris[t + 1]] - a, e2 = v[tris[t + 2]] - a;
                    if (Vector3.Dot(Vector3.Cross(e1, e2), d) >= 0f) continue;
                    Vector3 p = Vector3.Cross(d, e2);
                    float det = Vector3.Dot(e1, p);
                    if (Math.Abs(det) < 1e-12f) continue;
                    float inv = 1f / det;
                    Vector3 s = o - a;
                    float u = Vector3.Dot(s, p) * inv;
                    if (u < 0f || u > 1f) continue;
                    Vector3 q = Vector3.Cross(s, e1);
                    float vv = Vector3.Dot(d, q) * inv;
                    if (vv < 0f || u + vv > 1f) continue;
                    float dist = Vector3.Dot(e2, q) * inv;
                    if (dist < 0f || dist > best) continue;
                    best = dist; bestTri = t / 3; bu = u; bv = vv;
                }
            }
            if (bestTri < 0) return false;
            Vector3 ta = v[tris[bestTri * 3]], n = Vector3.Cross(v[tris[bestTri * 3 + 1]] - ta, v[tris[bestTri * 3 + 2]] - ta);
            // Normals go to world space through the inverse transpose.
            var nw = new Vector3(
                toLocal.m00 * n.x + toLocal.m10 * n.y + toLocal.m20 * n.z,
                toLocal.m01 * n.x + toLocal.m11 * n.y + toLocal.m21 * n.z,
                toLocal.m02 * n.x + toLocal.m12 * n.y + toLocal.m22 * n.z);
            hit = MakeHit(origin, direction, best, nw.normalized, 0f);
            hit.triangleIndex = bestTri;
            hit.barycentricCoordinate = new Vector3(1f - bu - bv, bu, bv);
            return true;
        }

        // The world corners of the triangles whose boxes meet the area (three points a triangle), found through the box tree.
        internal List<Vector3> Near(Bounds area)
        {
            var found = new List<Vector3>();
            if (m_Mesh == null) return found;
            Bake();
            if (bakedVertices == null || bakedTriangles == null || nodes.Count == 0) return found;
            Matrix4x4 toLocal = transform.worldToLocalMatrix, toWorld = transform.localToWorldMatrix;
            var local = new Bounds(toLocal.MultiplyPoint3x4(area.center), Vector3.zero);
            Vector3 lo = area.min, hi = area.max;
            for (int i = 0; i < 8; i++)
                local.Encapsulate(toLocal.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)));
            var stack = new Stack<int>();
            stack.Push(0);
            while (stack.Count > 0)
            {
                Node node = nodes[stack.Pop()];
                if (!local.Intersects(new Bounds((node.min + node.max) * 0.5f, node.max - node.min))) continue;
                if (node.count == 0) { stack.Push(node.first); stack.Push(node.first + 1); continue; }
                for (int i = node.first; i < node.first + node.count; i++)
                {
                    int t = order[i] * 3;
                    Vector3 a = bakedVertices[bakedTriangles[t]], b = bakedVertices[bakedTriangles[t + 1]], c = bakedVertices[bakedTriangles[t + 2]];
                    Vector3 min = Vector3.Min(a, Vector3.Min(b, c)), max = Vector3.Max(a, Vector3.Max(b, c));
                    if (!local.Intersects(new Bounds((min + max) * 0.5f, max - min))) continue;
                    found.Add(toWorld.MultiplyPoint3x4(a)); found.Add(toWorld.MultiplyPoint3x4(b)); found.Add(toWorld.MultiplyPoint3x4(c));
                }
            }
            return found;
        }

        // A box of triangles: a leaf holds order[first .. first + count), an inner node's children are nodes[first] and nodes[first + 1].
        struct Node { public Vector3 min, max; public int first, count; }
        readonly List<Node> nodes = new List<Node>();
        int[] order;

        // Splits the triangles at the middle of their centres' box, along its longest side.
        void BuildTree()
        {
            nodes.Clear();
            int n = bakedTriangles.Length / 3;
            order = new int[n];
            var centre = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                order[i] = i;
                centre[i] = (bakedVertices[bakedTriangles[i * 3]] + bakedVertices[bakedTriangles[i * 3 + 1]] + bakedVertices[bakedTriangles[i * 3 + 2]]) / 3f;
            }
            if (n == 0) return;
            nodes.Add(default);
            var work = new Stack<(int node, int first, int count)>();
            work.Push((0, 0, n));
            while (work.Count > 0)
            {
                var (index, first, count) = work.Pop();
                Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity, cmin = min, cmax = max;
                for (int i = first; i < first + count; i++)
                {
                    int t = order[i] * 3;
                    for (int k = 0; k < 3; k++) { min = Vector3.Min(min, bakedVertices[bakedTriangles[t + k]]); max = Vector3.Max(max, bakedVertices[bakedTriangles[t + k]]); }
                    cmin = Vector3.Min(cmin, centre[order[i]]); cmax = Vector3.Max(cmax, centre[order[i]]);
                }
                Vector3 size = cmax - cmin;
                int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
                float middle = (cmin[axis] + cmax[axis]) * 0.5f;
                int split = first;
                for (int i = first; i < first + count; i++)
                    if (centre[order[i]][axis] < middle) { int swap = order[i]; order[i] = order[split]; order[split++] = swap; }
                if (count <= 8 || split == first || split == first + count)
                {
                    nodes[index] = new Node { min = min, max = max, first = first, count = count };
                    continue;
                }
                int children = nodes.Count;
                nodes.Add(default); nodes.Add(default);
                nodes[index] = new Node { min = min, max = max, first = children, count = 0 };
                work.Push((children, first, split - first));
                work.Push((children + 1, split, first + count - split));
            }
        }

        static bool Slab(Vector3 min, Vector3 max, Vector3 o, Vector3 d, float reach)
        {
            float near = 0f, far = reach;
            for (int k = 0; k < 3; k++)
            {
                if (Math.Abs(d[k]) < 1e-12f)
                {
                    if (o[k] < min[k] || o[k] > max[k]) return false;
                    continue;
                }
                float t1 = (min[k] - o[k]) / d[k], t2 = (max[k] - o[k]) / d[k];
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                near = Math.Max(near, t1); far = Math.Min(far, t2);
                if (near > far) return false;
            }
            return true;
        }
    }
}
