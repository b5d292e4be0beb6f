using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Closes the sides of a terrain grid: a skirt from every border point down to 30 m below the
/// lowest ground, so no gap shows under the edge of the landscape.
/// </summary>
public static class StudyTerrainShell
{
    /// <summary>Border points of an nx × nz row-major grid, once round.</summary>
    public static List<int> Border(int nx, int nz)
    {
        var ring = new List<int>();
        for (int x = 0; x < nx - 1; x++) ring.Add(x);
        for (int z = 0; z < nz - 1; z++) ring.Add(z * nx + nx - 1);
        for (int x = nx - 1; x > 0; x--) ring.Add((nz - 1) * nx + x);
        for (int z = nz - 1; z > 0; z--) ring.Add(z * nx);
        return ring;
    }

    public static GameObject Build(GameObject root, Vector3[] vertices, int nx, int nz, List<Mesh> owned, List<Material> materials)
    {
        if (vertices == null || nx < 2 || nz < 2) return null;
        float bottom = float.PositiveInfinity;
        foreach (Vector3 v in vertices) bottom = Mathf.Min(bottom, v.y);
        bottom -= 30f;
        List<int> ring = Border(nx, nz);
        var skirt = new StudyForest.Geometry(1);
        for (int i = 0; i < ring.Count; i++)
        {
            Vector3 a = vertices[ring[i]], b = vertices[ring[(i + 1) % ring.Count]];
            Vector3 a0 = new Vector3(a.x, bottom, a.z), b0 = new Vector3(b.x, bottom, b.z);
            skirt.Tri(a, b0, b, 0); skirt.Tri(a, a0, b0, 0);
        }
        Mesh mesh = skirt.Mesh("Casca do terreno");
        Material material = new Material(Shader.Find("Study/RecoveredSurface")) { color = new Color(.25f, .2f, .12f) };
        owned?.Add(mesh); materials?.Add(material);
        var shell = new GameObject("Casca do terreno");
        shell.transform.SetParent(root.transform, false);
        shell.AddComponent<MeshFilter>().sharedMesh = mesh;
        shell.AddComponent<MeshRenderer>().sharedMaterial = material;
        return shell;
    }
}
