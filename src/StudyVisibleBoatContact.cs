using UnityEngine;

/// <summary>
/// Contact against the hull the players see rather than the physics collider: a pin tip's sweep
/// from its previous to its current point touches the boat when it crosses a hull triangle or ends
/// inside the hull, tested in the hull's local space at a given pose.
/// </summary>
public sealed class StudyVisibleBoatContact
{
    readonly MeshFilter hull; readonly Vector3[] vertices; readonly int[] triangles; readonly Bounds bounds;

    public StudyVisibleBoatContact(MeshFilter visibleHull)
    {
        hull = visibleHull;
        Mesh mesh = hull ? hull.sharedMesh : null;
        if (mesh && mesh.isReadable) { vertices = mesh.vertices; triangles = mesh.triangles; bounds = mesh.bounds; }
        else { vertices = new Vector3[0]; triangles = new int[0]; }
    }

    public Matrix4x4 WorldToLocal => hull ? hull.transform.worldToLocalMatrix : Matrix4x4.identity;

    public bool Touches(Vector3 previousTip, Vector3 tip, Matrix4x4 pose)
    {
        if (triangles.Length == 0) return false;
        Vector3 from = pose.MultiplyPoint3x4(previousTip), to = pose.MultiplyPoint3x4(tip);
        Bounds sweep = new Bounds(from, Vector3.zero); sweep.Encapsulate(to);
        if (!sweep.Intersects(bounds)) return false;
        Vector3 step = to - from;
        int crossings = 0;
        for (int t = 0; t + 2 < triangles.Length; t += 3)
        {
            Vector3 a = vertices[triangles[t]], b = vertices[triangles[t + 1]], c = vertices[triangles[t + 2]];
            if (Hit(from, step, a, b, c, out float along) && along <= 1f) return true;
            // A ray from the tip along +x crosses a closed hull an odd number of times when the tip is inside.
            if (Hit(to, Vector3.right, a, b, c, out _)) crossings++;
        }
        return (crossings & 1) == 1;
    }

    /// <summary>Ray and triangle (Möller-Trumbore): the hit's distance along the ray in units of direction.</summary>
    static bool Hit(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c, out float along)
    {
        along = 0;
        Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(direction, e2);
        float det = Vector3.Dot(e1, p);
        if (Mathf.Abs(det) < 1e-9f) return false;
        Vector3 s = origin - a; float u = Vector3.Dot(s, p) / det;
        if (u < 0 || u > 1) return false;
        Vector3 q = Vector3.Cross(s, e1); float v = Vector3.Dot(direction, q) / det;
        if (v < 0 || u + v > 1) return false;
        along = Vector3.Dot(e2, q) / det;
        return along >= 0;
    }
}
