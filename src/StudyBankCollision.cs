using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Invisible bank walls for the generated landscape: the water surfaces' outer edges (welded by
/// position, and less the stretches where two surfaces meet along a line, so seams between
/// surfaces don't count) become vertical walls from 1 m below to 2.5 m above the water, in one
/// MeshCollider. Edges on an open bank are left out.
/// </summary>
public sealed class StudyBankCollision
{
    readonly List<Vector3> vertices = new List<Vector3>();
    readonly List<int> triangles = new List<int>();

    public void Add(Vector3[] surfaceVertices, int[] surfaceTriangles)
    {
        if (surfaceVertices == null || surfaceTriangles == null) return;
        int offset = vertices.Count;
        vertices.AddRange(surfaceVertices);
        foreach (int index in surfaceTriangles) triangles.Add(offset + index);
    }

    public GameObject Build(GameObject root, List<Mesh> owned, Func<Vector3, bool> openBank)
    {
        var walls = new StudyForest.Geometry(1);
        foreach (KeyValuePair<Vector3, Vector3> edge in Unshared(OuterEdges(vertices, triangles)))
        {
            Vector3 a = edge.Key, b = edge.Value;
            if (openBank != null && openBank((a + b) * .5f)) continue;
            Vector3 a0 = a + Vector3.down, b0 = b + Vector3.down, a1 = a + Vector3.up * 2.5f, b1 = b + Vector3.up * 2.5f;
            walls.Tri(a0, a1, b1, 0); walls.Tri(a0, b1, b0, 0);
        }
        Mesh mesh = walls.Mesh("Colisao das margens");
        owned?.Add(mesh);
        var holder = new GameObject("Colisao das margens");
        holder.transform.SetParent(root.transform, false);
        holder.AddComponent<MeshCollider>().sharedMesh = mesh;
        return holder;
    }

    /// <summary>
    /// The stretches of each edge that no edge running the other way along the same line (within
    /// 1 cm) covers: surfaces that meet without sharing corners, as river segments of different
    /// widths do, meet there.
    /// </summary>
    static IEnumerable<KeyValuePair<Vector3, Vector3>> Unshared(List<KeyValuePair<Vector3, Vector3>> edges)
    {
        foreach (KeyValuePair<Vector3, Vector3> edge in edges)
        {
            Vector3 a = edge.Key, d = (edge.Value - a).normalized;
            float length = Vector3.Distance(a, edge.Value), from = 0f;
            var covered = new List<Vector2>();
            foreach (KeyValuePair<Vector3, Vector3> other in edges)
            {
                Vector3 p = other.Key - a, q = other.Value - a;
                if (Vector3.Dot(q - p, d) >= 0f || (p - d * Vector3.Dot(p, d)).sqrMagnitude > 1e-4f
                    || (q - d * Vector3.Dot(q, d)).sqrMagnitude > 1e-4f) continue;
                covered.Add(new Vector2(Vector3.Dot(q, d), Vector3.Dot(p, d)));
            }
            covered.Sort((x, y) => x.x.CompareTo(y.x));
            foreach (Vector2 stretch in covered)
            {
                if (stretch.x > from + .01f && from < length)
                    yield return new KeyValuePair<Vector3, Vector3>(a + d * from, a + d * Mathf.Min(stretch.x, length));
                from = Mathf.Max(from, stretch.y);
            }
            if (from < length - .01f) yield return new KeyValuePair<Vector3, Vector3>(a + d * from, edge.Value);
        }
    }

    /// <summary>
    /// Edges used by one triangle only, in their triangle's winding. Corners closer than 1 cm are
    /// the same corner.
    /// </summary>
    public static List<KeyValuePair<Vector3, Vector3>> OuterEdges(IList<Vector3> points, IList<int> indices)
    {
        var welded = new Dictionary<Vector3Int, int>(); var corner = new int[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            Vector3Int key = Vector3Int.RoundToInt(points[i] * 100f);
            if (!welded.TryGetValue(key, out corner[i])) { corner[i] = i; welded.Add(key, i); }
        }
        var uses = new Dictionary<long, int>(); var first = new Dictionary<long, KeyValuePair<Vector3, Vector3>>();
        for (int t = 0; t + 2 < indices.Count; t += 3)
            for (int e = 0; e < 3; e++)
            {
                int a = corner[indices[t + e]], b = corner[indices[t + (e + 1) % 3]];
                if (a == b) continue;
                long key = (long)Mathf.Min(a, b) << 32 | (uint)Mathf.Max(a, b);
                uses.TryGetValue(key, out int count); uses[key] = count + 1;
                if (count == 0) first[key] = new KeyValuePair<Vector3, Vector3>(points[a], points[b]);
            }
        var result = new List<KeyValuePair<Vector3, Vector3>>();
        foreach (KeyValuePair<long, int> use in uses) if (use.Value == 1) result.Add(first[use.Key]);
        return result;
    }
}
