// Stand-in for UnityEngine.MeshCollider: ray casts against the shared mesh's triangles (front faces, like Unity's default), bounds and closest points from the mesh's box.
using System;

namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        [SerializeField] Mesh m_Mesh;
        [SerializeField] bool m_Convex;
        // Like Unity, the collider keeps the shape it baked when the mesh was assigned; later edits need a new assignment.
        Vector3[] bakedVertices;
        int[] bakedTriangles;
        bool baked;

        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; baked = false; } }
        public bool convex { get => m_Convex; set => m_Convex = value; }

        void Bake()
        {
            if (baked) return;
            baked = true;
            bakedVertices = null; bakedTriangles = null;
            if (m_Mesh == null || !m_Mesh.isReadable) return;
            bakedVertices = m_Mesh.vertices;
            bakedTriangles = m_Mesh.triangles;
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

        // The point of the mesh's box (in the collider's frame) nearest to the position.
        internal override Vector3 ClosestPointOnShape(Vector3 position)
        {
            if (m_Mesh == null) return position;
            Vector3 local = transform.InverseTransformPoint(position);
            return transform.TransformPoint(m_Mesh.bounds.ClosestPoint(local));
        }

        // Möller-Trumbore in the mesh's own frame (an affine map keeps the ray's parameter, so t is the world distance);
        // a swept sphere is cast as its centre ray; a mesh that can't be read answers with its box.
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
            float best = maxDistance;
            int bestTri = -1;
            float bu = 0f, bv = 0f;
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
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
    }
}
