/*
 * Builds cliff and support geometry around the long open edges of the water surface mesh on map 7.
 * Capture welds the mesh's triangle edges into world-space boundary rims and drops any rim that
 * has the wall collider right behind it. It then groups the rest by shared endpoints, keeps only
 * long groups and buckets them into a 16m grid. Nearest answers every later query from that grid:
 * GroundHeight and Carve sink the terrain toward each rim, and Build adds rock skirts, footings
 * and fall triggers under root. StudyRiverCliffFall respawns any boat that drops into one of those
 * triggers.
 */
using System.Collections.Generic;
using TalbeRen.Boats;
using TalbeRen.Networking;
using TalbeRen.Track;
using TalbeRen.Water;
using UnityEngine;

/// <summary>
/// Turns the Study River's original, unsupported open rims into cliff
/// surfaces that descend far below the water. Only connected open edges
/// with a total length of at least 35m are changed; holes and short end
/// caps stay open for boats.
/// </summary>
public sealed class StudyRiverCliffs
{
    /// <summary>
    /// Depth below a rim's height that carved terrain is pulled toward.
    /// </summary>
    public const float Drop = 10f;
    /// <summary>
    /// Horizontal radius in metres within which a rim affects terrain; it is also the padding used
    /// when filling the bins.
    /// </summary>
    public const float Reach = 18f;
    /// <summary>
    /// Rims from groups at least 35m long, in group order; bins hold indices into this list.
    /// </summary>
    public readonly List<Rim> Rims = new List<Rim>();
    /// <summary>
    /// Every boundary edge of the surface, whether or not the wall backs it; Build adds a skirt
    /// only where one sits next to a gorge.
    /// </summary>
    private readonly List<Rim> supportRims = new List<Rim>();
    /// <summary>
    /// Maps a 16m XZ cell to the indices of every rim whose box, padded by Reach, overlaps that
    /// cell.
    /// </summary>
    private readonly Dictionary<Vector2Int, List<int>> bins = new Dictionary<Vector2Int, List<int>>();

    public struct Rim
    {
        /// <summary>
        /// outward is horizontal and points away from the triangle that owns the edge, out of the
        /// water surface.
        /// </summary>
        public Vector3 a, b, outward;
        public int group;
        public Vector3 Center => (a + b) * .5f;
    }

    private struct Edge
    {
        /// <summary>
        /// inside is the triangle's third vertex, used only to decide which way is outward.
        /// </summary>
        public Vector3 a, b, inside;
        /// <summary>
        /// Number of triangles using this edge; 1 marks an open boundary.
        /// </summary>
        public int count;
    }

    public int Groups { get; private set; }
    public int CarvedVertices { get; private set; }

    /// <summary>
    /// Rounds to centimetres so that vertices duplicated across triangles, such as split seams,
    /// weld to one key.
    /// </summary>
    private static Vector3Int Key(Vector3 p) =>
        new Vector3Int(Mathf.RoundToInt(p.x * 100f), Mathf.RoundToInt(p.y * 100f), Mathf.RoundToInt(p.z * 100f));
    /// <summary>
    /// Cells are 16m wide; Reach is larger than that, so a rim is usually registered in several
    /// cells.
    /// </summary>
    private static Vector2Int Bin(Vector3 p) =>
        new Vector2Int(Mathf.FloorToInt(p.x / 16f), Mathf.FloorToInt(p.z / 16f));

    /// <summary>
    /// Returns null when the map, level, wall collider, named water channel or a readable surface
    /// mesh is missing, or when no rim group is long enough.
    /// </summary>
    public static StudyRiverCliffs Capture()
    {
        var race = RaceState.Instance;
        if (!race || race.MapId != 7)
            return null;
        var definition = Object.FindFirstObjectByType<LevelDefinition>();
        if (!definition)
            return null;
        var wall = System.Linq.Enumerable.FirstOrDefault(
            definition.GetComponentsInChildren<MeshCollider>(true),
            c => c.sharedMesh && c.sharedMesh.name == "GM_3D_Demo_WallCol");
        var source = System.Linq.Enumerable.FirstOrDefault(
            definition.GetComponentsInChildren<WaterChannel>(true),
            c => c.WaterSurface && c.WaterSurface.name == "Water");
        if (!wall || !source || !source.SurfaceCollider ||
            !source.SurfaceCollider.sharedMesh.isReadable)
            return null;

        var surface = source.SurfaceCollider;
        var vertices = surface.sharedMesh.vertices;
        // Vertices move to world space so rims, raycasts and later queries all share one frame.
        for (int i = 0; i < vertices.Length; i++)
            vertices[i] = surface.transform.TransformPoint(vertices[i]);
        var triangles = surface.sharedMesh.triangles;
        var edges = new Dictionary<(Vector3Int, Vector3Int), Edge>();
        for (int i = 0; i < triangles.Length; i += 3)
        {
            Vector3 p0 = vertices[triangles[i]], p1 = vertices[triangles[i + 1]], p2 =
                vertices[triangles[i + 2]];
            Vector3 normal = Vector3.Cross(p1 - p0, p2 - p0);
            // Triangles whose normal is near horizontal or facing down are skipped, so the walls
            // of the water mesh add no edges.
            if (normal.normalized.y < .15f) continue; // water wall, not bank
            var points = new[] { p0, p1, p2 };
            for (int e = 0; e < 3; e++)
            {
                var a = points[e]; var b = points[(e + 1) % 3];
                var ka = Key(a); var kb = Key(b);
                // Endpoint keys are ordered by x, then y, then z, so both triangles that share an
                // edge produce the same key whatever their winding.
                var key = ka.x != kb.x ? (ka.x < kb.x ? (ka, kb) : (kb, ka))
                    : ka.y != kb.y ? (ka.y < kb.y ? (ka, kb) : (kb, ka))
                    : (ka.z < kb.z ? (ka, kb) : (kb, ka));
                if (edges.TryGetValue(key, out Edge edge))
                {
                    edge.count++;
                    edges[key] = edge;
                }
                else edges.Add(key, new Edge { a = a, b = b, inside = points[(e + 2) % 3], count = 1 });
            }
        }

        // Make sure the wall collider is up to date before raycasting it.
        Physics.SyncTransforms();

        var all = new List<Rim>();
        var index = new Dictionary<Vector3Int, List<int>>();
        foreach (var edge in edges.Values)
        {
            // Edges used by two triangles are interior and are ignored.
            if (edge.count != 1) continue;
            var mid = (edge.a + edge.b) * .5f;
            var across = Vector3.Cross(edge.b - edge.a, Vector3.up);
            var outward = across.normalized;
            // After this flip outward points into the triangle; the stored rim outward is its
            // negation.
            if (Vector3.Dot(outward, edge.inside - mid) < 0f) outward = -outward;
            // Casts from 0.35m inside the surface and 0.3m above it back across the edge; if the
            // wall is hit within 2m, the rim is already backed and gets no cliff.
            if (wall.Raycast(new Ray(mid + outward * .35f + Vector3.up * .3f, -outward),
                out _, 2f))
                continue; // retained support
            int rim = all.Count;
            all.Add(new Rim { a = edge.a, b = edge.b, outward = -outward });
            foreach (var p in new[] { edge.a, edge.b })
            {
                var key = Key(p);
                if (!index.TryGetValue(key, out var list)) index.Add(key, list = new List<int>());
                // Each endpoint key lists the rims touching it, which is what the grouping pass
                // walks.
                list.Add(rim);
            }
        }
        var result = new StudyRiverCliffs();
        foreach (var edge in edges.Values)
        {
            if (edge.count != 1)
                continue;
            var across = Vector3.Cross(edge.b - edge.a, Vector3.up);
            Vector3 outward = across.normalized;
            if (Vector3.Dot(outward, edge.inside - (edge.a + edge.b) * .5f) < 0f)
                outward = -outward;
            result.supportRims.Add(new Rim { a = edge.a, b = edge.b, outward = -outward });
        }

        var seen = new HashSet<int>();
        // Breadth-first walk over rims linked by shared endpoint keys; the seen check on dequeue
        // stops a rim that was queued twice from being counted twice.
        for (int start = 0; start < all.Count; start++)
        {
            if (seen.Contains(start)) continue;
            var queue = new Queue<int>();
            var group = new List<int>();
            queue.Enqueue(start);
            float length = 0f;
            while (queue.Count > 0)
            {
                int i = queue.Dequeue();
                if (!seen.Add(i)) continue;
                var rim = all[i];
                group.Add(i);
                length += Vector3.Distance(rim.a, rim.b);
                foreach (var p in new[] { rim.a, rim.b })
                    foreach (int next in index[Key(p)])
                        if (!seen.Contains(next)) queue.Enqueue(next);
            }
            // A group shorter than 35m in total is never added, and it takes no group number.
            if (length < 35f) continue; // small holes/caps remain open
            foreach (int i in group)
            {
                // Group numbers stay contiguous because only groups that are kept use
                // result.Groups.
                var rim = all[i]; rim.group = result.Groups;
                result.Rims.Add(rim);
            }
            result.Groups++;
        }
        if (result.Rims.Count == 0) return null;

        for (int i = 0; i < result.Rims.Count; i++)
        {
            var rim = result.Rims[i];
            // Example: a rim from x=0 to x=4 spans x=-18..22 after padding, that is cells -2..1,
            // so four columns are filled.
            var min = Bin(Vector3.Min(rim.a, rim.b) - new Vector3(Reach, 0, Reach));
            var max = Bin(Vector3.Max(rim.a, rim.b) + new Vector3(Reach, 0, Reach));
            for (int z = min.y; z <= max.y; z++)
                for (int x = min.x; x <= max.x; x++)
                {
                    var key = new Vector2Int(x, z);
                    if (!result.bins.TryGetValue(key, out var list))
                        result.bins.Add(key, list = new List<int>());
                    list.Add(i);
                }
        }
        var volume = source.WaterSurface.GetComponent<StudyWaterVolume>();
        if (volume) volume.SetDepth(.38f);
        Debug.Log("[StudyRiverCliffs] original unsupported rims=" + result.Rims.Count +
                  "; long open groups=" + result.Groups +
                  "; small rock holes and short end caps preserved");
        return result;
    }

    /// <summary>
    /// Projects p onto each candidate rim in the XZ plane only, with t clamped to the segment. Rims
    /// where p lies more than 0.15m behind the outward direction are skipped, and the nearest
    /// remaining horizontal distance wins. level is the rim's height at that projected point.
    /// </summary>
    private bool Nearest(Vector3 p, out Rim best, out float distance, out float level)
    {
        best = default; distance = float.PositiveInfinity; level = 0f;
        // Only p's own cell is read; the Reach padding in the bins makes that enough.
        if (!bins.TryGetValue(Bin(p), out var list)) return false;
        foreach (int i in list)
        {
            var r = Rims[i];
            var d = r.b - r.a; var horizontal = new Vector2(d.x, d.z);
            float t = Mathf.Clamp01(Vector2.Dot(new Vector2(p.x - r.a.x, p.z - r.a.z),
                horizontal) / Mathf.Max(.00001f, horizontal.sqrMagnitude));
            var point = Vector3.Lerp(r.a, r.b, t);
            float horizontalDistance = new Vector2(p.x - point.x, p.z - point.z).magnitude;
            if (horizontalDistance >= distance ||
                Vector3.Dot(p - point, r.outward) < -.15f) continue;
            best = r; distance = horizontalDistance; level = point.y;
        }
        return distance < Reach;
    }

    /// <summary>
    /// True only within 0.12m horizontally of a rim and within 1m of its height.
    /// </summary>
    public bool OpenBank(Vector3 p) =>
        Nearest(p, out var rim, out float d, out float level) && d < .12f &&
        Mathf.Abs(p.y - level) < 1f;

    public bool InGorge(Vector3 p)
    {
        return Nearest(p, out _, out _, out _);
    }

    public float GroundHeight(Vector3 p)
    {
        // No collider raycast: only the nearby rim is considered.
        if (!Nearest(p, out var rim, out float distance, out float level))
            return p.y;
        // amount is 1 up to 2m from the rim and eases to 0 at Reach; for example, at 10m
        // InverseLerp gives 0.5, SmoothStep keeps 0.5, and with p.y=0 and level=0 the result is
        // Lerp(0,-10,0.5) = -5.
        float amount = 1f - Mathf.SmoothStep(0f, 1f,
            Mathf.InverseLerp(2f, Reach, distance));
        // Min means the result never rises above p.y.
        return Mathf.Lerp(p.y, Mathf.Min(p.y, level - Drop), amount);
    }

    /// <summary>
    /// ground, wet and waterLevels are parallel arrays indexed per vertex. Wet vertices are
    /// skipped, and so are rims more than 3m from the vertex's water level, so rims on another
    /// level leave the vertex alone. The counter also rises when Min leaves a vertex unchanged.
    /// </summary>
    public void Carve(Vector3[] ground, bool[] wet, float[] waterLevels)
    {
        for (int i = 0; i < ground.Length; i++)
        {
            Vector3 p = ground[i];
            if (wet[i]) continue;
            if (!Nearest(p, out var rim, out float distance, out float level))
                continue;
            if (Mathf.Abs(waterLevels[i] - level) > 3f) continue;
            float amount = 1f - Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(2f, Reach, distance));
            p.y = Mathf.Lerp(p.y, Mathf.Min(p.y, level - Drop), amount);
            ground[i] = p;
            CarvedVertices++;
        }
    }

    public void Build(GameObject root, Vector3[] ground, int nx, int nz, float x0, float z0,
        float step, List<Mesh> meshes, List<Material> materials)
    {
        float Height(Vector3 p)
        {
            // The clamp to n-1.001 keeps ix+1 and iz+1 inside the grid; for example x0=0, step=2,
            // p.x=5 gives gx=2.5, ix=2 and a blend of 0.5.
            float gx = Mathf.Clamp((p.x - x0) / step, 0f, nx - 1.001f);
            float gz = Mathf.Clamp((p.z - z0) / step, 0f, nz - 1.001f);
            int ix = (int)gx, iz = (int)gz;
            int i = iz * nx + ix;
            p.y = Mathf.Lerp(
                Mathf.Lerp(ground[i].y, ground[i + 1].y, gx - ix),
                Mathf.Lerp(ground[i + nx].y, ground[i + nx + 1].y, gx - ix), gz - iz);
            // The bilinear height is passed through GroundHeight again, so the carving also
            // applies between grid points.
            return GroundHeight(p);
        }

        var rock = new StudyForest.Geometry(1);
        var dropFooting = new StudyCliffFooting(
            root.GetComponent<MeshFilter>().sharedMesh.bounds.min.y);
        var dropTriggers = new Dictionary<(int x, int z, int level), Bounds>();
        foreach (var rim in supportRims)
        {
            // Only build supports next to a carved gorge.
            if (!InGorge(rim.Center + rim.outward * .4f))
                continue;
            const float sink = .38f;
            // Net result: 0.2m below the edge and 0.04m back toward the water.
            Vector3 a = rim.a - Vector3.up * sink - rim.outward * .04f
                + Vector3.up * .18f;
            Vector3 b = rim.b - Vector3.up * sink - rim.outward * .04f
                + Vector3.up * .18f;
            // Use the adjacent terrain as the lower level.
            Vector3 c = new Vector3(a.x, Height(a + rim.outward * .2f), a.z);
            Vector3 d = new Vector3(b.x, Height(b + rim.outward * .2f), b.z);
            dropFooting.Add(c, d, rim.outward);
            // The sign test picks the vertex order so that each quad faces the same way relative
            // to rim.outward, whatever direction a and b run.
            if (Vector3.Dot(Vector3.Cross(c - a, b - a), rim.outward) > 0f)
            {
                rock.Tri(a, c, b, 0); rock.Tri(b, c, d, 0);
            }
            else
            {
                rock.Tri(a, b, c, 0); rock.Tri(b, d, c, 0);
            }
        }
        foreach (var rim in Rims)
        {
            Vector3 below = rim.Center + rim.outward * 6f;
            var bin = Bin(below);
            // Rims whose point 6m outward shares a 16m cell and a 3m height band merge into one
            // trigger box.
            var key = (bin.x, bin.y, Mathf.RoundToInt(below.y / 3f));
            // The box covers the rim and 12m outward, all 8m below it, and Expand then adds 3m to
            // its size on each axis.
            var bounds = new Bounds(rim.a - Vector3.up * 8f, Vector3.zero);
            bounds.Encapsulate(rim.b - Vector3.up * 8f);
            bounds.Encapsulate(rim.a + rim.outward * 12f - Vector3.up * 8f);
            bounds.Encapsulate(rim.b + rim.outward * 12f - Vector3.up * 8f);
            bounds.Expand(new Vector3(3f, 3f, 3f));
            if (dropTriggers.TryGetValue(key, out Bounds existing))
            {
                existing.Encapsulate(bounds);
                dropTriggers[key] = existing;
            }
            else dropTriggers.Add(key, bounds);
        }

        // Reuse the texture of one original medium rock from the catalog.
        var original = System.Array.Find(
            Resources.Load<StudyOriginalForestCatalog>("OriginalForest").models,
            m => m.category == 1 && m.source.Contains("Rock_Medium"));
        void Geometry(string name, Mesh mesh, Material material)
        {
            meshes.Add(mesh);
            var obj = new GameObject(name);
            obj.transform.SetParent(root.transform, false);
            obj.AddComponent<MeshFilter>().sharedMesh = mesh;
            obj.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
        var material = new Material(Shader.Find("Study/RecoveredSurface"))
        { name = "Rocha dos penhascos do rio",
          color = new Color(.78f, .83f, .78f) };
        // With no matching catalog rock the material keeps its colour and no texture.
        if (original != null)
            material.mainTexture = original.materials[0].mainTexture;
        materials.Add(material);
        var cliffs = rock.Mesh("Rocha continua sob as aberturas originais");
        var uvs = new Vector2[cliffs.vertexCount];
        var v = cliffs.vertices;
        for (int i = 0; i < v.Length; i++)
            uvs[i] = new Vector2((v[i].x + v[i].z) * .16f, v[i].y * .16f);
        cliffs.uv = uvs;
        Geometry("Penhascos nas aberturas originais do rio", cliffs, material);
        // Footing spans were added during the skirt loop, so they are built only now that every
        // span is known.
        dropFooting.Build(root.transform, material, meshes, true);

        foreach (var bounds in dropTriggers.Values)
        {
            var trigger = new GameObject("Queda do rio - retorno ao checkpoint");
            trigger.transform.SetParent(root.transform, false);
            trigger.transform.position = bounds.center;
            var collider = trigger.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            collider.size = bounds.size;
            trigger.AddComponent<StudyRiverCliffFall>();
        }
    }
}

/// <summary>
/// Returns a networked boat to a safe pose at its current checkpoint once it has fallen into a
/// cliff trigger.
/// </summary>
public sealed class StudyRiverCliffFall : MonoBehaviour
{
    private void OnTriggerEnter(Collider other) => Recover(other);
    /// <summary>
    /// The stay callback catches a boat that was already inside the box when it first met the
    /// conditions, for example when it stops being invulnerable.
    /// </summary>
    private void OnTriggerStay(Collider other) => Recover(other);
    private void Recover(Collider other)
    {
        var boat = other.GetComponentInParent<NetworkBoat>();
        // Only the server instance acts, and invulnerable boats are left alone.
        if (!boat || !boat.IsServerInitialized || boat.IsInvulnerable)
            return;
        // Ignore contact while the boat is still near the water level.
        if (WaterSystem.TrySampleWater(boat.transform.position,
            out float level, out _) &&
            boat.transform.position.y >= level - 2f)
            return;
        var track = RaceTrack.Instance;
        // If the track has no safe pose for the checkpoint, nothing happens and the trigger tries
        // again on the next stay.
        if (!track || !track.TryGetSafeRespawnPose(
            boat.CurrentCheckpointId, 1.5f, out Vector3 position,
            out Quaternion rotation))
            return;
        boat.RespawnAt(position, rotation, 2f, DeathCause.Obstacle);
    }
}
