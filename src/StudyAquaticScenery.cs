/*
 * Scatters lily pads, small aquatic plants and fish schools over the water channels when Build
 * runs, then redraws them with GPU instancing each frame. Build walks a jittered grid over each
 * channel's decoration bounds, and Plant accepts a spot only where the resting water surface is
 * flat and only slightly tilted. Each accepted instance is bound to the surface triangle under it,
 * so its material can follow the waves. Accepted plants are grouped into patches keyed by channel,
 * model and 32-unit cell, while each school stores a closed path traced by three fish. DrawFrame
 * reads these collections, turning each patch's pending list into an array on its first draw.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Stopwatch = System.Diagnostics.Stopwatch;
using Water = TalbeRen.Water;
using Track = TalbeRen.Track;
using Boats = TalbeRen.Boats;

/// <summary>
/// The large execution order makes LateUpdate run after scripts left at the default order of zero.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class StudyAquaticScenery : MonoBehaviour
{
    /// <summary>
    /// Squared (196) and compared with each school's bounds for culling, and also passed as the
    /// range of the per-fish sphere test.
    /// </summary>
    public const float FishViewDistance = 14f;
    private static MaterialPropertyBlock plantProperties;
    /// <summary>
    /// Caches each collider mesh's vertex and index arrays, because Mesh.vertices and
    /// Mesh.triangles return copies; Bind reads them once per mesh, and Build empties the cache
    /// when it finishes.
    /// </summary>
    private readonly Dictionary<Mesh, SurfaceData> surfaceData = new Dictionary<Mesh, SurfaceData>();
    /// <summary>
    /// Keys combine the channel instance id, the model source and the 32-unit cell of the instance;
    /// for example, an instance at x 70, z -5 falls in cell 2:-1.
    /// </summary>
    private readonly Dictionary<string, Patch> patches = new Dictionary<string, Patch>();
    private readonly List<School> schools = new List<School>();
    private readonly Plane[] planes = new Plane[6];
    /// <summary>
    /// Holds one matrix list per fish model; Build resizes it to fish.Length and DrawFrame refills
    /// it every frame.
    /// </summary>
    private List<Matrix4x4>[] fishMatrices = new[] { new List<Matrix4x4>(), new List<Matrix4x4>(), new List<Matrix4x4>() };
    /// <summary>
    /// Uses a fixed seed, so the first Build in a run draws the same sequence; later Builds
    /// continue that sequence rather than restarting it.
    /// </summary>
    private readonly System.Random random = new System.Random(72841);
    private StudyOriginalForest.Model[] fish;
    private int pads;
    private int plants;
    public int VisibleFish { get; private set; }
    /// <summary>
    /// Estimates 88 bytes per plant instance; fish are not counted.
    /// </summary>
    public long InstanceBytes => (pads + plants) * 88L;

    /// <summary>
    /// Every placement decision draws from the seeded generator, so changing the order of calls
    /// changes the whole layout.
    /// </summary>
    private float R(float a, float b) => Mathf.Lerp(a, b, (float)random.NextDouble());

    /// <summary>
    /// Subtracts the channel's wave offset at p from the visual height, so the placement tests
    /// measure the surface without wave displacement.
    /// </summary>
    private bool BaseHeight(Water.WaterChannel channel, Vector3 p, out float height)
    {
        if (!channel.TryVisualWaterHeight(p, out height)) return false;
        height -= channel.SurfaceWaveOffset(p);
        return true;
    }

    /// <summary>
    /// Casts a ray down from 1000 units above p over 2000 units to find the surface-collider
    /// triangle below it, and returns the triangle's world-space corners with p's barycentric
    /// weights in w; with no collider or no hit it returns the default value.
    /// </summary>
    private StudyAquaticWaterTriangle Bind(Water.WaterChannel channel, Vector3 p)
    {
        MeshCollider collider = channel.SurfaceCollider;
        if (!collider || !collider.Raycast(new Ray(p + Vector3.up * 1000f, Vector3.down), out RaycastHit hit, 2000f)) return default;
        Mesh mesh = collider.sharedMesh;
        if (!surfaceData.TryGetValue(mesh, out SurfaceData surface))
        {
            surface = new SurfaceData { vertices = mesh.vertices, triangles = mesh.triangles };
            surfaceData.Add(mesh, surface);
        }
        // triangleIndex counts whole triangles, so multiplying by three gives the first of its
        // three entries in the index array.
        int index = hit.triangleIndex * 3;
        Vector3 a = collider.transform.TransformPoint(surface.vertices[surface.triangles[index]]);
        Vector3 b = collider.transform.TransformPoint(surface.vertices[surface.triangles[index + 1]]);
        Vector3 c = collider.transform.TransformPoint(surface.vertices[surface.triangles[index + 2]]);
        Vector3 barycentric = hit.barycentricCoordinate;
        // Packing the weights into w lets WaveOffset, and the Patch vectors sent to the material,
        // evaluate the surface at p from the three corners alone.
        return new StudyAquaticWaterTriangle { a = new Vector4(a.x, a.y, a.z, barycentric.x), b = new Vector4(b.x, b.y, b.z, barycentric.y), c = new Vector4(c.x, c.y, c.z, barycentric.z) };
    }

    /// <summary>
    /// Tries to place one instance of the model at p, and returns false when any sample misses the
    /// water or the surface there is too steep or uneven. When leaf is true the tests are stricter
    /// and the instance sits slightly above the surface; otherwise it sinks slightly below.
    /// </summary>
    private bool Plant(StudyOriginalForest.Model model, Water.WaterChannel channel, Vector3 p, float size, bool leaf)
    {
        if (!BaseHeight(channel, p, out float center)) return false;
        p.y = center;
        // The sampling radius reaches just past the widest horizontal extent of the scaled mesh;
        // for example, extents of 0.5 at size 1.2 give 0.64.
        float extent = Mathf.Max(model.mesh.bounds.extents.x, model.mesh.bounds.extents.z) * size + 0.04f;
        if (!BaseHeight(channel, p + Vector3.right * extent, out float east) ||
            !BaseHeight(channel, p - Vector3.right * extent, out float west) ||
            !BaseHeight(channel, p + Vector3.forward * extent, out float north) ||
            !BaseHeight(channel, p - Vector3.forward * extent, out float south)) return false;
        // Central differences over the 2*extent span give the slopes in x and z; the plane y =
        // slopeX*x + slopeZ*z then has the normal (-slopeX, 1, -slopeZ).
        float slopeX = (east - west) / (extent * 2f);
        float slopeZ = (north - south) / (extent * 2f);
        Vector3 normal = new Vector3(-slopeX, 1f, -slopeZ).normalized;
        // Rejects the spot when the normalized up component is below 0.75, which is a tilt of
        // about 41 degrees.
        if (normal.y < 0.75f) return false;
        StudyAquaticWaterTriangle triangle = Bind(channel, p);
        // Eight rim samples must lie on the fitted plane within 0.008 when leaf is true, or 0.045
        // otherwise, catching bumps that the four cardinal samples missed.
        for (int index = 0; index < 8; index++)
        {
            float angle = index * Mathf.PI * 0.25f;
            Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * extent;
            Vector3 q = p + offset;
            if (!BaseHeight(channel, q, out float ground) || Mathf.Abs(ground - (center + offset.x * slopeX + offset.z * slopeZ)) > (leaf ? 0.008f : 0.045f)) return false;
            // When leaf is true, the wave extrapolated from the centre triangle to q must also
            // stay within 0.009 of the wave of the triangle actually under q, because each
            // instance keeps only the single centre binding.
            if (leaf && triangle.At(q).MaximumWaveDifference(Bind(channel, q), channel.VisualWaveParameters) > 0.009f) return false;
        }
        // Tilts the instance to the surface normal first, then applies a random yaw about its own
        // up axis, since the Euler term is multiplied on the right.
        Quaternion rotation = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0f, R(0f, 360f), 0f);
        // Raises the instance 0.02 when leaf is true or lowers it 0.03 otherwise, then moves it
        // down along the normal by the model's waterContact depth scaled by size.
        p += Vector3.up * (leaf ? 0.02f : -0.03f) - normal * (model.waterContact * size);
        string key = channel.GetInstanceID() + ":" + model.source + ":" + Mathf.FloorToInt(p.x / 32f) + ":" + Mathf.FloorToInt(p.z / 32f);
        if (!patches.TryGetValue(key, out Patch patch))
        {
            // baseOffset records the channel's level offset at build time; DrawFrame subtracts it
            // from the wave parameters' w.
            patch = new Patch { model = model, channel = channel, baseOffset = channel.LevelOffset, bounds = new Bounds(p, Vector3.one * 3f) };
            patches.Add(key, patch);
        }
        // pending and bindings are appended together, so index i in one matches index i in the
        // other; Patch.Add depends on this.
        patch.pending.Add(new StudySceneryInstance(p, rotation, Vector3.one * size));
        patch.bindings.Add(triangle);
        // Growing the bounds by a 3-unit box per instance keeps every instance inside the patch
        // bounds.
        patch.bounds.Encapsulate(new Bounds(p, Vector3.one * 3f));
        return true;
    }

    /// <summary>
    /// Adds a school whose path is a 32-point ellipse around center. It rejects the school when 72
    /// schools already exist, another school centre lies within 7 units, any path point misses the
    /// water, or the water heights along the path differ by more than 0.28.
    /// </summary>
    private bool SchoolAt(Water.WaterChannel channel, Vector3 center)
    {
        if (schools.Count >= 72) return false;
        float radius = R(1.2f, 2.1f);
        Vector3[] points = new Vector3[32];
        float minimum = float.MaxValue;
        float maximum = float.MinValue;
        foreach (School previous in schools)
        {
            Vector3 delta = previous.bounds.center - center;
            if (delta.sqrMagnitude < 49f) return false;
        }
        for (int index = 0; index < points.Length; index++)
        {
            float angle = index * Mathf.PI * 2f / points.Length;
            // The z radius is scaled by 0.72, so a radius of 2 spans 2 across x and 1.44 along z.
            Vector3 p = center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius * 0.72f);
            if (!channel.TryVisualWaterHeight(p, out float height)) return false;
            minimum = Mathf.Min(minimum, height);
            maximum = Mathf.Max(maximum, height);
            // Fish swim 0.22 below the sampled visual height.
            p.y = height - 0.22f;
            points[index] = p;
        }
        if (maximum - minimum > 0.28f) return false;
        // The bounds cover the path plus 1.5 units of margin on each side, and are used for
        // distance and frustum culling.
        Bounds bounds = new Bounds(center, Vector3.one * (radius * 2f + 3f));
        schools.Add(new School { path = points, bounds = bounds, model = random.Next(fish.Length), phase = R(0f, 32f), speed = R(0.8f, 1.5f), size = R(0.45f, 0.72f) });
        return true;
    }

    /// <summary>
    /// Rebuilds all scenery from the AquaticScenery catalog: category 0 models become pads,
    /// category 1 models leaf plants and category 2 models fish. It stops early when there is no
    /// catalog, no category-0 model or no fish model; fishMatrices is rebuilt before the last
    /// check, so DrawFrame's indexing always matches fish.
    /// </summary>
    public void Build()
    {
        // The block is static and shared by every instance of this component; DrawFrame overwrites
        // its values for each patch before drawing it.
        if (plantProperties == null) plantProperties = new MaterialPropertyBlock();
        StudyOriginalForestCatalog catalog = Resources.Load<StudyOriginalForestCatalog>("AquaticScenery");
        if (!catalog) { Debug.LogWarning("[StudyAquatic] Catalogo ausente"); return; }
        patches.Clear();
        schools.Clear();
        pads = 0;
        plants = 0;
        StudyOriginalForest.Model[] plant = Array.FindAll(catalog.models, m => m.category == 0);
        StudyOriginalForest.Model[] leaves = Array.FindAll(catalog.models, m => m.category == 1);
        fish = Array.FindAll(catalog.models, m => m.category == 2);
        fishMatrices = new List<Matrix4x4>[fish.Length];
        for (int index = 0; index < fishMatrices.Length; index++) fishMatrices[index] = new List<Matrix4x4>();
        if (plant.Length == 0 || fish.Length == 0) return;
        StudySceneryMeshMemory.Prepare(catalog.models);
        Track.RaceZone[] zones = FindObjectsByType<Track.RaceZone>(FindObjectsSortMode.None);
        foreach (Water.WaterChannel channel in Water.WaterSystem.Channels)
        {
            if (!channel) continue;
            Bounds b = channel.DecorationBounds;
            // Cells are 2.4 units apart, starting one unit inside the bounds; each centre is then
            // jittered by up to one unit on each axis.
            for (float z = b.min.z + 1f; z < b.max.z; z += 2.4f)
            for (float x = b.min.x + 1f; x < b.max.x; x += 2.4f)
            {
                float roll = R(0f, 1f);
                // A roll above 0.6 skips the cell, leaving about 60 percent; the same roll, when
                // below 0.035, also tries a school at the cell's water height.
                if (roll > 0.6f) continue;
                Vector3 center = new Vector3(x + R(-1f, 1f), b.center.y, z + R(-1f, 1f));
                if (!channel.TryVisualWaterHeight(center, out float height)) continue;
                center.y = height;
                if (roll < 0.035f && fish.Length > 0) SchoolAt(channel, center);
                bool visualSurface = true;
                bool room = false;
                // Every direction at 0.65 units must still be water, but at least one at 1.2 units
                // must leave it, so pads gather within about 1.2 units of an edge rather than in
                // open water.
                for (int ring = 0; ring < 8; ring++)
                {
                    float angle = ring * Mathf.PI * 0.25f;
                    Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    if (!channel.TryVisualWaterHeight(center + direction * 0.65f, out _)) visualSurface = false;
                    if (!channel.TryVisualWaterHeight(center + direction * 1.2f, out _)) room = true;
                }
                if (!visualSurface || !room) continue;
                bool clear = true;
                foreach (Track.RaceZone zone in zones)
                    if ((zone.transform.position - center).sqrMagnitude < 16f) clear = false;
                if (!clear) continue;
                // The pad count is capped at 900 across all channels, and the scale range 0.72 to
                // 1.3 feeds Plant's extent test.
                if (pads < 900 && Plant(plant[random.Next(plant.Length)], channel, center, R(0.72f, 1.3f), true)) pads++;
                // Whether or not the first pad fit, 30 percent of cells also try a smaller pad
                // within 0.65 units using the second category-0 model, or the first when there is
                // only one.
                if (pads < 900 && R(0f, 1f) < 0.3f)
                {
                    Vector3 nearby = center + new Vector3(R(-0.65f, 0.65f), 0f, R(-0.65f, 0.65f));
                    if (Plant(plant[1 % plant.Length], channel, nearby, R(0.4f, 0.65f), true)) pads++;
                }
                // Leaf plants use only the first category-1 model, are capped at 160, and are
                // tried in 18 percent of the cells that pass the checks above.
                if (leaves.Length != 0 && plants < 160 && R(0f, 1f) < 0.18f && Plant(leaves[0], channel, center, R(0.4f, 0.7f), false)) plants++;
            }
            // For each channel, every boat also tries 12 random points within 10 units as school
            // centres, still subject to SchoolAt's spacing and cap.
            foreach (Boats.NetworkBoat boat in Boats.NetworkBoat.All)
                for (int attempt = 0; attempt < 12; attempt++)
                {
                    Vector3 point = boat.transform.position + new Vector3(R(-10f, 10f), 0f, R(-10f, 10f));
                    if (!channel.TryVisualWaterHeight(point, out float sameHeight)) continue;
                    point.y = sameHeight;
                    SchoolAt(channel, point);
                }
        }
        surfaceData.Clear();
        // schools.Count*3 matches the three fish that DrawFrame draws per school.
        string result = string.Format("Vitorias-regias={0}; plantas aquaticas={1}; cardumes={2}; peixes={3}; modelos de peixe={4}; colisores=0; animacao somente perto da camera; limite=72 cardumes", pads, plants, schools.Count, schools.Count * 3, fish.Length);
        Debug.Log("[StudyAquatic] " + result);
    }

    private void LateUpdate()
    {
        // The finally block reports the timing even when DrawFrame throws.
        long start = Stopwatch.GetTimestamp();
        try { DrawFrame(); }
        finally { StudyPerformanceWork.Scenery(start); }
    }

    /// <summary>
    /// Draws each patch whose channel still exists, then the fish of schools that are within 14
    /// units of the camera and inside its frustum. Nothing is drawn without instancing support, a
    /// main camera, or a prior Build that set fish.
    /// </summary>
    private void DrawFrame()
    {
        if (!SystemInfo.supportsInstancing) return;
        Camera camera = Camera.main;
        if (!camera || fish == null) return;
        GeometryUtility.CalculateFrustumPlanes(camera, planes);
        StudySceneryBatch.Begin(camera);
        foreach (Patch patch in patches.Values)
            if (patch.channel)
            {
                // On its first draw, the patch moves its pending list into an array and drops the
                // list.
                if (patch.instances == null) { patch.instances = patch.pending.ToArray(); patch.pending = null; }
                Vector4 parameters = patch.channel.VisualWaveParameters;
                // Shifts w by the level offset recorded when the patch was built.
                parameters.w -= patch.baseOffset;
                plantProperties.SetVector("_WaterWaveParams", parameters);
                plantProperties.SetFloat("_WaterWaveTime", patch.channel.VisualWaveTime);
                StudySceneryBatch.Draw(patch.model, patch.instances, patch.bounds, 110f, 1, gameObject.layer, plantProperties, patch);
            }
        VisibleFish = 0;
        foreach (List<Matrix4x4> list in fishMatrices) list.Clear();
        foreach (School school in schools)
        {
            // SqrDistance measures to the nearest point of the bounds, so a camera inside the
            // bounds gives zero.
            if (school.bounds.SqrDistance(camera.transform.position) > FishViewDistance * FishViewDistance) continue;
            if (!GeometryUtility.TestPlanesAABB(planes, school.bounds)) continue;
            for (int index = 0; index < 3; index++)
            {
                // Progress runs over the path's 32 points and wraps; fish 1 and 2 are offset by
                // 3.8 and 7.6 points. For example, a progress of 31.5 lerps halfway from point 31
                // back to point 0.
                float progress = Mathf.Repeat(Time.time * school.speed + school.phase + index * 3.8f, school.path.Length);
                int current = (int)progress;
                int next = (current + 1) % school.path.Length;
                Vector3 position = Vector3.Lerp(school.path[current], school.path[next], progress - current);
                Vector3 direction = school.path[next] - school.path[current];
                if (!StudySceneryBatch.Sphere(position, school.size, FishViewDistance)) continue;
                VisibleFish++;
                // Scale shrinks by 9 percent per fish, giving 1, 0.91 and 0.82 times the school
                // size. At most 72×3 = 216 matrices reach any list, below DrawMeshInstanced's
                // limit of 1023.
                fishMatrices[school.model].Add(Matrix4x4.TRS(position, Quaternion.LookRotation(direction, Vector3.up), Vector3.one * school.size * (1f - index * 0.09f)));
            }
        }
        // Issues one instanced call per fish model that has visible fish, using submesh 0 and the
        // first material, with no shadows or light probes, for this camera only.
        for (int index = 0; index < fish.Length; index++)
            if (fishMatrices[index].Count > 0)
                Graphics.DrawMeshInstanced(fish[index].mesh, 0, fish[index].materials[0], fishMatrices[index], null, UnityEngine.Rendering.ShadowCastingMode.Off, false, gameObject.layer, camera, UnityEngine.Rendering.LightProbeUsage.Off);
    }

    /// <summary>
    /// Static scratch arrays of 1023 slots shared by all patches; their contents belong to
    /// whichever patch last wrote them through Add.
    /// </summary>
    private static readonly Vector4[] waterA = new Vector4[1023], waterB = new Vector4[1023], waterC = new Vector4[1023];

    /// <summary>
    /// Holds the instances of one model in one channel cell, together with the surface triangle
    /// each instance was bound to.
    /// </summary>
    private sealed class Patch : IStudyInstanceProperties
    {
        public StudyOriginalForest.Model model;
        public Bounds bounds;
        public Water.WaterChannel channel;
        public float baseOffset;
        public List<StudyAquaticWaterTriangle> bindings = new List<StudyAquaticWaterTriangle>();
        public List<StudySceneryInstance> pending = new List<StudySceneryInstance>();
        public StudySceneryInstance[] instances;
        /// <summary>
        /// Copies the binding of source instance sourceIndex into draw slot drawIndex, which must
        /// be below 1023.
        /// </summary>
        public void Add(int sourceIndex, int drawIndex)
        {
            StudyAquaticWaterTriangle binding = bindings[sourceIndex];
            waterA[drawIndex] = binding.a; waterB[drawIndex] = binding.b; waterC[drawIndex] = binding.c;
        }
        public void Apply(MaterialPropertyBlock properties)
        {
            properties.SetVectorArray("_WaterA", waterA); properties.SetVectorArray("_WaterB", waterB); properties.SetVectorArray("_WaterC", waterC);
        }
    }
    private sealed class SurfaceData { public Vector3[] vertices; public int[] triangles; }
    private sealed class School { public Vector3[] path; public Bounds bounds; public int model; public float phase, speed, size; }
}

/// <summary>
/// Three world-space surface corners, each carrying a barycentric weight in w.
/// </summary>
public struct StudyAquaticWaterTriangle
{
    public Vector4 a, b, c;
    /// <summary>
    /// Blends the channel's wave offsets at the three corners by their weights.
    /// </summary>
    public float WaveOffset(Water.WaterChannel channel) => channel.SurfaceWaveOffset(a) * a.w + channel.SurfaceWaveOffset(b) * b.w + channel.SurfaceWaveOffset(c) * c.w;

    /// <summary>
    /// Returns a copy with the weights recomputed for p in the XZ plane, keeping the same corners;
    /// for example, a (1,0), b (0,1) and c (0,0) as x,z with p (0.25,0.5) give a determinant of 1
    /// and weights 0.25, 0.5 and 0.25. Weights go negative when p lies outside the triangle, and
    /// near-zero-area triangles are returned unchanged.
    /// </summary>
    public StudyAquaticWaterTriangle At(Vector3 p)
    {
        StudyAquaticWaterTriangle result = this;
        float determinant = (a.x - c.x) * (b.z - c.z) - (a.z - c.z) * (b.x - c.x);
        if (Mathf.Abs(determinant) < 0.000001f) return result;
        result.a.w = ((p.x - c.x) * (b.z - c.z) - (p.z - c.z) * (b.x - c.x)) / determinant;
        result.b.w = ((a.x - c.x) * (p.z - c.z) - (a.z - c.z) * (p.x - c.x)) / determinant;
        result.c.w = 1f - result.a.w - result.b.w;
        return result;
    }

    /// <summary>
    /// For one direction and wavenumber, sums each corner's (cos, sin) of its phase weighted by its
    /// barycentric weight, giving the complex amplitude of a sine wave interpolated across the
    /// triangle.
    /// </summary>
    private static Vector2 Coefficients(StudyAquaticWaterTriangle triangle, Vector2 direction, float k)
    {
        Vector2 Term(Vector4 p)
        {
            float phase = (p.x * direction.x + p.z * direction.y) * k;
            return new Vector2(Mathf.Cos(phase), Mathf.Sin(phase)) * p.w;
        }
        return Term(triangle.a) + Term(triangle.b) + Term(triangle.c);
    }

    /// <summary>
    /// Compares the interpolated waves of two triangles along three fixed directions, summing the
    /// differences' magnitudes times parameters.x divided by three; the result is zero when
    /// parameters.x is not positive.
    /// </summary>
    public float MaximumWaveDifference(StudyAquaticWaterTriangle other, Vector4 parameters)
    {
        if (parameters.x <= 0f) return 0f;
        float difference = 0f;
        // Treats parameters.y as a wavelength floored at 0.5; for example, 4 gives k of about
        // 1.571.
        float k = Mathf.PI * 2f / Mathf.Max(0.5f, parameters.y);
        foreach (Vector2 direction in directions)
            difference += (Coefficients(this, direction, k) - Coefficients(other, direction, k)).magnitude * parameters.x / 3f;
        return difference;
    }

    private static readonly Vector2[] directions = { new Vector2(1f, 0.35f).normalized, new Vector2(-0.5f, 1f).normalized, new Vector2(0.7f, -0.6f).normalized };
}
