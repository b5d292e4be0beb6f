/*
 * Copies the steep, tall triangles of a road mesh into a solid, non-convex MeshCollider on a child
 * object, and gives that object a BarrierKill so contact with walls is lethal. Build first clears
 * any earlier child and mesh. It creates nothing for a missing or unreadable mesh, or when no
 * triangle qualifies. The component owns the generated object and mesh and releases both on
 * rebuild and on destroy.
 */
using System.Collections.Generic;
using TalbeRen.Boats;
using UnityEngine;
using UnityEngine.Rendering;

namespace TalbeRen.Track
{
    /// <summary>
    /// Builds an exact lethal collider from the steep wall triangles of the road
    /// mesh. No trigger padding or artificial kill volume is added. Geometry
    /// outside the wall mesh never kills.
    /// </summary>
    [DisallowMultipleComponent]
    public class WallKillField : MonoBehaviour
    {
        public MeshCollider WallCollider { get; private set; }

        public void Build(MeshFilter roadMf,
            float wallNormalMax, float cellSize, float padNative,
            float minWallSpan, bool killAtStart)
        {
            Clear();
            if (!roadMf || !roadMf.sharedMesh)
                return;

            var sourceMesh = roadMf.sharedMesh;
            if (!sourceMesh.isReadable)
            {
                Debug.LogWarning("[WallKillField] Source mesh is not readable; no approximate lethal volumes created.");
                return;
            }

            var verts = sourceMesh.vertices;
            var tris = sourceMesh.triangles;
            var wallTriangles = new List<int>();
            for (int i = 0; i < tris.Length; i += 3)
            {
                var a = verts[tris[i]];
                var b = verts[tris[i + 1]];
                var c = verts[tris[i + 2]];
                // The cross product is the unnormalized face normal, so n.y / nm is the cosine of
                // its angle to up: 1 for a flat floor, 0 for a vertical wall. With wallNormalMax
                // 0.3, only faces tilted more than about 72.5 degrees from horizontal are kept.
                // Near-zero normals mark degenerate triangles, which are skipped.
                var n = Vector3.Cross(b - a, c - a);
                float nm = n.magnitude;
                if (nm < 1e-6f || Mathf.Abs(n.y / nm) >= wallNormalMax)
                    continue;
                // Thin skirts whose vertical span is below minWallSpan are excluded.
                float triH = Mathf.Max(a.y, Mathf.Max(b.y, c.y)) - Mathf.Min(a.y, Mathf.Min(b.y, c.y));
                // For example, vertex heights 0, 0.2 and 0.5 give a span of 0.5, which is dropped
                // when minWallSpan is 0.6.
                if (triH < minWallSpan) continue;
                wallTriangles.Add(tris[i]);
                wallTriangles.Add(tris[i + 1]);
                wallTriangles.Add(tris[i + 2]);
            }

            if (wallTriangles.Count == 0)
                return;

            // Keep the exact source vertices. Only wall triangles are retained;
            // no road/thin/other topology is lethal and nothing is enlarged.
            ownedMesh = new Mesh
            {
                name = sourceMesh.name + "_ExactLethalWalls",
                indexFormat = IndexFormat.UInt32,
            };
            // The whole vertex array is reused so the original indices in wallTriangles stay valid
            // without remapping. UInt32 indices allow sources with more than 65535 vertices.
            ownedMesh.vertices = verts; // same count/space; unused vertices are ignored
            ownedMesh.SetTriangles(wallTriangles, 0);
            ownedMesh.RecalculateBounds();

            wall = new GameObject("ExactWallContact");
            // worldPositionStays false keeps the child at the road's local origin, so the source's
            // local-space vertices line up with the visible road.
            wall.transform.SetParent(roadMf.transform, false);
            WallCollider = wall.AddComponent<MeshCollider>();
            WallCollider.sharedMesh = ownedMesh;
            // Non-convex so the collider follows the concave wall shape exactly, and not a trigger
            // so boats physically hit it.
            WallCollider.convex = false;
            WallCollider.isTrigger = false;
            var kill = wall.AddComponent<BarrierKill>();
            kill.Configure(killAtStart, 2f, DeathCause.Wall);

            var mr = roadMf.GetComponent<MeshRenderer>();
            if (mr) mr.enabled = true;
            Debug.Log($"[WallKillField] Exact wall contact: {wallTriangles.Count / 3} source triangles; no padded KillCube triggers.");
        }

        GameObject wall;
        Mesh ownedMesh;

        void Clear()
        {
            if (wall)
            {
                // Deactivated first because Destroy during play only takes effect at the end of
                // the frame, and the old collider should stop taking contacts at once.
                wall.SetActive(false);
                Release(wall);
            }

            wall = null;
            WallCollider = null;
            if (ownedMesh)
                Release(ownedMesh);

            ownedMesh = null;
        }

        static void Release(Object item)
        {
            // Play mode uses deferred Destroy. Edit mode needs DestroyImmediate because Destroy is
            // not allowed there.
            if (Application.isPlaying)
                Destroy(item);
            else
                DestroyImmediate(item);
        }

        /// <summary>
        /// Frees the generated child and mesh with the component so they are not left behind.
        /// </summary>
        void OnDestroy() => Clear();
    }
}
