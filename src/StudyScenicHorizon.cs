using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Distant hills around a terrain grid: from the grid's border a band runs 350 m outward, rising to
/// a rolling crest, so the world doesn't end at the edge of the map.
/// </summary>
public static class StudyScenicHorizon
{
    const float Reach = 350f;

    public static GameObject Build(GameObject terrain, Vector3[] vertices, int nx, int nz)
    {
        if (!terrain || vertices == null || nx < 2 || nz < 2) return null;
        List<int> ring = StudyTerrainShell.Border(nx, nz);
        Vector3 center = (vertices[0] + vertices[vertices.Length - 1]) * .5f;
        float top = float.NegativeInfinity;
        foreach (int i in ring) top = Mathf.Max(top, vertices[i].y);
        var hills = new StudyForest.Geometry(1);
        Vector3 Crest(Vector3 edge)
        {
            Vector3 outward = edge - center; outward.y = 0; outward = outward.normalized;
            float angle = Mathf.Atan2(outward.z, outward.x);
            // Two waves along the ring give a crest between 25 and 75 m above the highest border point.
            float rise = 50f + 15f * Mathf.Sin(angle * 5f) + 10f * Mathf.Sin(angle * 11f + 1.3f);
            Vector3 crest = edge + outward * Reach; crest.y = top + rise;
            return crest;
        }
        for (int i = 0; i < ring.Count; i++)
        {
            Vector3 a = vertices[ring[i]], b = vertices[ring[(i + 1) % ring.Count]];
            Vector3 ca = Crest(a), cb = Crest(b);
            hills.Tri(a, ca, cb, 0); hills.Tri(a, cb, b, 0);
        }
        var horizon = new GameObject("Horizonte");
        horizon.transform.SetParent(terrain.transform, false);
        horizon.AddComponent<MeshFilter>().sharedMesh = hills.Mesh("Horizonte");
        horizon.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Study/CartoonNature")) { color = new Color(.2f, .36f, .18f) };
        return horizon;
    }
}
