/*
 * Collects upward-facing triangles, finds their open outline edges and extrudes a shaped bank
 * strip along that outline. Add may be called several times before Build, which emits one
 * two-submesh mesh with its material and object under root and appends both to the caller's lists.
 * Edges and normals are matched through centimetre-rounded position keys, so nearly coincident
 * points from separate meshes still join.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;

// Keeps each dry/wet boundary as visual planes, without adding collisions.
public sealed class StudyShoreline
{
    /// <summary>
    /// Keys hold the two endpoint keys in ordinal order, so an edge met in either direction maps to
    /// one entry.
    /// </summary>
    private readonly Dictionary<string, Edge> edges = new Dictionary<string, Edge>();

    private struct Edge
    {
        public Vector3 a;
        public Vector3 b;
        public Vector3 outward;
        public int count;
    }

    private static string Key(Vector3 p)
    {
        // Example: (1.234, 0, 2.0) gives "123:0:200"; points rounding to the same centimetre share
        // a key.
        return Mathf.RoundToInt(p.x * 100f) + ":" + Mathf.RoundToInt(p.y * 100f) + ":" + Mathf.RoundToInt(p.z * 100f);
    }

    public void Add(Vector3[] vertices, int[] triangles)
    {
        for (int i = 0; i < triangles.Length; i += 3)
        {
            Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
            // Triangles whose unit normal has y below 0.15 add no edges; the sign of y depends on
            // the winding order.
            if (Vector3.Cross(b - a, c - a).normalized.y < 0.15f) { continue; }
            AddEdge(a, b, c);
            AddEdge(b, c, a);
            AddEdge(c, a, b);
        }
    }

    private void AddEdge(Vector3 a, Vector3 b, Vector3 inside)
    {
        string ka = Key(a), kb = Key(b), key = string.CompareOrdinal(ka, kb) < 0 ? ka + "/" + kb : kb + "/" + ka;
        // A repeat only raises the count; the first triangle's endpoints and outward direction are
        // kept.
        if (edges.TryGetValue(key, out Edge edge)) { edge.count++; edges[key] = edge; return; }
        // This is horizontal and perpendicular to the edge, and it is flipped when it points
        // toward the third vertex so it faces away from the triangle.
        Vector3 outward = Vector3.Cross(b - a, Vector3.up).normalized;
        if (Vector3.Dot(outward, inside - (a + b) * 0.5f) > 0f) { outward = -outward; }
        edges[key] = new Edge { a = a, b = b, outward = outward, count = 1 };
    }

    public void Build(GameObject root, List<Mesh> owned, List<Material> materials)
    {
        var normal = new Dictionary<string, Vector3>();
        var border = new List<Edge>();
        foreach (Edge edge in edges.Values)
        {
            // Edges with a count above one are interior; edges longer than 25 units are also
            // dropped.
            if (edge.count != 1 || Vector3.Distance(edge.a, edge.b) > 25f) { continue; }
            border.Add(edge);
            foreach (Vector3 p in new[] { edge.a, edge.b })
            {
                // Sums the outward directions of the border edges meeting at each endpoint, so
                // neighbouring segments extrude along one shared direction there.
                string key = Key(p); normal.TryGetValue(key, out Vector3 v); normal[key] = v + edge.outward;
            }
        }

        var colors = new List<Color>(); var vertices = new List<Vector3>();
        var dryTriangles = new List<int>(); var wetTriangles = new List<int>();
        foreach (Edge edge in border)
        {
            // Each endpoint adds six profile vertices: a's are row..row+5 and b's are
            // row+6..row+11.
            int row = vertices.Count;
            foreach (Vector3 wetPoint in new[] { edge.a, edge.b })
            {
                Vector3 n = normal[Key(wetPoint)].normalized;
                float variation = Mathf.PerlinNoise(wetPoint.x * 0.16f + 70f, wetPoint.z * 0.16f + 70f);
                // Perlin noise in 0..1 sets the width between 0.95 and 1.35; for example, 0.5
                // gives width 1.15 and inset 0.13.
                float width = Mathf.Lerp(0.95f, 1.35f, variation);
                Vector3 dryPoint = wetPoint + n * width;
                float height = wetPoint.y + 0.25f;
                // Without a terrain sample the top sits 0.25 above the water point.
                if (StudyCameraTerrain.TryHeight(dryPoint, out float terrainY)) { height = terrainY; }
                float shoreInset = 0.10f + variation * 0.06f;
                vertices.Add(wetPoint - Vector3.up * 2.40f);       // side face down to the riverbed
                vertices.Add(wetPoint - Vector3.up * 0.055f);      // under the water
                vertices.Add(wetPoint + n * shoreInset + Vector3.up * 0.025f); // level with the water
                vertices.Add(wetPoint + n * width * 0.35f + Vector3.up * 0.045f);
                vertices.Add(wetPoint + n * width * 0.70f + Vector3.up * (Mathf.Clamp(height - wetPoint.y, -0.30f, 0.40f) * 0.70f - 0.06f));
                vertices.Add(dryPoint + Vector3.up * (height - wetPoint.y - 0.22f)); // low slab, not a wall
                foreach (float value in new[] { 0f, 0f, .35f, 1f, 1f, 1f })
                {
                    colors.Add(new Color(value, 0f, 0f, 1f));
                }
            }

            for (int face = 0; face < 5; face++)
            {
                var target = face < 3 ? dryTriangles : wetTriangles;
                // Face f joins profile points f and f+1 at end a (c, d) with the same points at
                // end b (g, h). Faces 0–2 go to submesh 0 and faces 3–4 go to submesh 1.
                int c = row + face, d = c + 1, g = d + 5, h = g + 1;
                // The two lowest faces are always kept, while higher quads keep each triangle only
                // when its cross product points up.
                if (face < 2 || Vector3.Cross(vertices[d] - vertices[c], vertices[g] - vertices[c]).y > 0f) { target.AddRange(new[] { c, d, g }); }
                if (face < 2 || Vector3.Cross(vertices[h] - vertices[d], vertices[g] - vertices[d]).y > 0f) { target.AddRange(new[] { d, h, g }); }
            }
        }

        Mesh bank = new Mesh { name = "Margens continuas de terra e grama", indexFormat = IndexFormat.UInt32 };
        bank.SetVertices(vertices); bank.SetColors(colors); bank.subMeshCount = 2;
        bank.SetTriangles(dryTriangles, 0); bank.SetTriangles(wetTriangles, 1); bank.RecalculateNormals();
        var smooth = new Dictionary<string, Vector3>();
        for (int i = 0; i < vertices.Count; i++)
        {
            // RecalculateNormals splits normals where segments meet, so summing them per rounded
            // position and normalizing gives one shared normal there.
            string key = Key(vertices[i]); smooth.TryGetValue(key, out Vector3 v); smooth[key] = v + bank.normals[i];
        }
        // The normals getter returns a copy, so the array is edited and then assigned back.
        var shaped = bank.normals;
        for (int i = 0; i < vertices.Count; i++) { shaped[i] = smooth[Key(vertices[i])].normalized; }
        bank.normals = shaped;
        bank.RecalculateBounds(); owned.Add(bank);
        Material bankMaterial = new Material(Shader.Find("Study/SoftRiverbank")) { name = "Margem suave de grama e terra" };
        materials.Add(bankMaterial);
        GameObject bankObject = new GameObject("Margens naturais do canal");
        bankObject.transform.SetParent(root.transform, false);
        bankObject.AddComponent<MeshFilter>().sharedMesh = bank;
        bankObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { bankMaterial, bankMaterial };
        Debug.Log("[StudyShoreline] Natural bank segments=" + border.Count + "; vertices=" + vertices.Count + "; no gold pipes; upper faces only");
    }
}
