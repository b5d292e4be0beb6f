// Stand-in for UnityEngine.GeometryUtility: frustum planes from a camera or a projection matrix and the planes-versus-box test.
namespace UnityEngine
{
    public static class GeometryUtility
    {
        // Planes in Unity's order (left, right, down, up, near, far), normals pointing into the frustum.
        public static void CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix, Plane[] planes)
        {
            Vector4 r0 = worldToProjectionMatrix.GetRow(0), r1 = worldToProjectionMatrix.GetRow(1);
            Vector4 r2 = worldToProjectionMatrix.GetRow(2), r3 = worldToProjectionMatrix.GetRow(3);
            Vector4[] eq = { r3 + r0, r3 - r0, r3 + r1, r3 - r1, r3 + r2, r3 - r2 };
            for (int i = 0; i < 6; i++)
            {
                var n = new Vector3(eq[i].x, eq[i].y, eq[i].z);
                float len = n.magnitude;
                planes[i] = len > 0f ? new Plane(n / len, eq[i].w / len) : new Plane(Vector3.up, 0f);
            }
        }

        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
            => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);

        public static Plane[] CalculateFrustumPlanes(Camera camera)
            => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix);

        public static Plane[] CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix)
        {
            var planes = new Plane[6];
            CalculateFrustumPlanes(worldToProjectionMatrix, planes);
            return planes;
        }

        // False as soon as the box lies wholly behind one plane.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 lo = bounds.min, hi = bounds.max;
            foreach (var p in planes)
            {
                Vector3 n = p.normal;
                var far = new Vector3(n.x >= 0f ? hi.x : lo.x, n.y >= 0f ? hi.y : lo.y, n.z >= 0f ? hi.z : lo.z);
                if (p.GetDistanceToPoint(far) < 0f) return false;
            }
            return true;
        }
    }
}
