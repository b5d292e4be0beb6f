/*
 * Splits a large static renderer's mesh into 32-unit XZ cells of its local space, creating one
 * child object and mesh per occupied cell before disabling the original renderer. Work runs as a
 * coroutine that pauses whenever the StudyLoadBudget expires, and Build hands it to
 * StudyLoadBudget.Complete. The added component counts chunks, triangles and freed bytes, and each
 * created mesh goes into the caller's list.
 */
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using System;
using System.Collections;
using System.Collections.Generic;

public sealed class StudyStaticVisualChunks : MonoBehaviour
{
    public int ChunkCount { get; private set; }
    public int Triangles { get; private set; }
    public long CpuBytesFreed { get; private set; }

    public static void Build(MeshRenderer source, List<Mesh> owned)
    {
        StudyLoadBudget.Complete(BuildAsync(source, owned));
    }

    public static IEnumerator BuildAsync(MeshRenderer source, List<Mesh> owned)
    {
        var budget = new StudyLoadBudget();
        MeshFilter filter = source.GetComponent<MeshFilter>();
        // Meshes under 12,000 vertices or not CPU-readable are left untouched and get no
        // component.
        if (!filter || !filter.sharedMesh || filter.sharedMesh.vertexCount < 12000) { yield break; }
        Mesh mesh = filter.sharedMesh;
        if (!mesh.isReadable) { yield break; } // a chunk cannot be split without CPU data
        Vector3[] positions = mesh.vertices, normals = mesh.normals;
        Color[] colors = mesh.colors;
        Vector2[] uv = mesh.uv;
        var groups = new Dictionary<Vector2Int, Builder>();

        for (int sub = 0; sub < mesh.subMeshCount; sub++)
        {
            int[] tris = mesh.GetTriangles(sub);
            for (int i = 0; i < tris.Length; i += 3)
            {
                // Because i advances by 3, (i & 255) == 0 holds at every 768th index, so the
                // budget is checked once per 256 triangles.
                if ((i & 255) == 0 && budget.Expired) { budget.Pause(); yield return null; budget.Reset(); }
                Vector3 c = (positions[tris[i]] + positions[tris[i + 1]] + positions[tris[i + 2]]) / 3f;
                // 32 m cells keep the number of nearly empty chunk objects low.
                var key = new Vector2Int(Mathf.FloorToInt(c.x / 32f), Mathf.FloorToInt(c.z / 32f));
                if (!groups.TryGetValue(key, out Builder b)) { b = new Builder(mesh.subMeshCount); groups.Add(key, b); }
                b.triangles[sub].Add(b.Vertex(tris[i])); b.triangles[sub].Add(b.Vertex(tris[i + 1])); b.triangles[sub].Add(b.Vertex(tris[i + 2]));
            }
        }

        // The component is added before the loop so its counters accumulate as chunks are made.
        var owner = source.gameObject.AddComponent<StudyStaticVisualChunks>();
        foreach (KeyValuePair<Vector2Int, Builder> pair in groups)
        {
            if (budget.Expired) { budget.Pause(); yield return null; budget.Reset(); }
            Builder b = pair.Value; int n = b.sourceIds.Count;
            Vector3[] p = new Vector3[n], nn = new Vector3[n]; Color[] cc = new Color[n]; Vector2[] uu = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                int s = b.sourceIds[i]; p[i] = positions[s];
                // Attributes that are absent or short in the source leave default values in the
                // chunk.
                if (normals.Length > s) { nn[i] = normals[s]; } if (colors.Length > s) { cc[i] = colors[s]; } if (uv.Length > s) { uu[i] = uv[s]; }
            }
            var chunk = new Mesh { name = "Terreno visivel " + pair.Key, indexFormat = IndexFormat.UInt32 };
            chunk.vertices = p; chunk.normals = nn; if (colors.Length > 0) { chunk.colors = cc; } if (uv.Length > 0) { chunk.uv = uu; }
            chunk.subMeshCount = mesh.subMeshCount;
            for (int sub = 0; sub < mesh.subMeshCount; sub++) { chunk.SetTriangles(b.triangles[sub], sub, false); owner.Triangles += b.triangles[sub].Count / 3; }
            // Passing true drops the chunk's CPU copy, so chunks are no longer readable
            // afterwards.
            chunk.RecalculateBounds(); chunk.UploadMeshData(true); owned.Add(chunk);
            var go = new GameObject(chunk.name); go.transform.SetParent(source.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = chunk; var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterials = source.sharedMaterials; r.shadowCastingMode = source.shadowCastingMode; r.receiveShadows = source.receiveShadows; owner.ChunkCount++;
        }
        source.enabled = false;
        MeshCollider collider = source.GetComponent<MeshCollider>();
        // The source keeps its CPU data while an enabled MeshCollider is present; otherwise the
        // data is released and the measured drop, clamped at 0, is stored.
        if (!collider || !collider.enabled)
        {
            long before = Profiler.GetRuntimeMemorySizeLong(mesh);
            mesh.UploadMeshData(true);
            owner.CpuBytesFreed = Math.Max(0, before - Profiler.GetRuntimeMemorySizeLong(mesh));
        }
        budget.Finish();
    }

    /// <summary>
    /// Maps source vertex indices to compact per-chunk indices, with one triangle list per submesh.
    /// </summary>
    private sealed class Builder
    {
        public readonly List<int>[] triangles;
        public readonly Dictionary<int, int> lookup = new Dictionary<int, int>();
        public readonly List<int> sourceIds = new List<int>();
        public Builder(int count)
        {
            triangles = new List<int>[count];
            for (int i = 0; i < count; i++) { triangles[i] = new List<int>(); }
        }

        public int Vertex(int source)
        {
            // Repeated source indices reuse their earlier local index, and new ones are appended
            // in first-use order.
            if (lookup.TryGetValue(source, out int vertex)) { return vertex; }
            vertex = sourceIds.Count; lookup.Add(source, vertex); sourceIds.Add(source); return vertex;
        }
    }
}
