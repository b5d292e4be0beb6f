/*
 * Generates a terrain mesh and scenery around the scene's water meshes, and tears it all down
 * again on request. Start polls for a scene that needs a landscape. BuildAsync allows only one
 * build at a time and cancels stale runs through a generation counter. BuildSteps samples the
 * water surfaces into a grid, spreads distance and height out onto dry land, and shapes, smooths
 * and meshes that grid. It then hides, replaces or re-grounds existing renderers. Every mesh and
 * material it creates goes into the owned lists, so that ClearLandscape can destroy them.
 */
using System.Collections;
using System.Collections.Generic;
using TalbeRen.Networking;
using TalbeRen.Obstacles;
using TalbeRen.Track;
using TalbeRen.Water;
using UnityEngine;
using System;
using UnityEngine.SceneManagement;

/// <summary>
/// Builds the open meadow from the recovered river map.
/// </summary>
public sealed class StudyMeadow : MonoBehaviour
{
    /// <summary>
    /// Recaptured at each build step run before the grid is sized; null is allowed, and every use
    /// below checks for it.
    /// </summary>
    public StudyRiverCliffs ForestCliffs { get; private set; }
    /// <summary>
    /// Meshes created by this component or handed to helpers; ClearLandscape destroys and empties
    /// this list.
    /// </summary>
    readonly List<Mesh> ownedMeshes = new List<Mesh>();
    readonly List<Material> ownedMaterials = new List<Material>();
    /// <summary>
    /// The root object's name doubles as the marker that a landscape exists; Start, BuildSteps and
    /// ClearLandscape all look it up with GameObject.Find.
    /// </summary>
    const string RootName = "Lagoa e campo de grama";
    bool building;
    /// <summary>
    /// Incremented by ClearLandscape; builds compare against the value they captured and stop when
    /// it has changed.
    /// </summary>
    int buildGeneration;

    void Awake()
    {
        StudyMapLoading.Begin();
    }

    /// <summary>
    /// Polls every quarter second forever. A build starts only in the "PuffTest" scene, when no
    /// root exists and at least one water channel is registered.
    /// </summary>
    IEnumerator Start()
    {
        while (true)
        {
            if (SceneManager.GetActiveScene().name == "PuffTest"
                && !GameObject.Find(RootName) && WaterSystem.Channels.Count > 0)
            {
                // If ClearLandscape runs during the build, the generation changes and loading is
                // not reported complete.
                int version = buildGeneration;
                yield return BuildAsync();
                if (version == buildGeneration) StudyMapLoading.Complete();
            }
            yield return new WaitForSeconds(.25f);
        }
    }

    public void Build()
    {
        // Runs the whole build to completion through StudyLoadBudget.Complete; it does nothing
        // while another build is in progress.
        if (!building) StudyLoadBudget.Complete(BuildAsync());
    }

    /// <summary>
    /// Waits for any running build to finish, then gives up if the landscape was cleared meanwhile
    /// or this component was destroyed. The guard predicate stops the steps part-way for the same
    /// reasons.
    /// </summary>
    public IEnumerator BuildAsync()
    {
        int version = buildGeneration;
        while (building) yield return null;
        if (version != buildGeneration || !this) yield break;
        building = true;
        // The finally block clears the flag even when the guard abandons the steps, so later
        // builds are not blocked forever.
        try { yield return StudyLoadBudget.Guard(BuildSteps(), () => this && version == buildGeneration); }
        finally { building = false; }
    }

    IEnumerator BuildSteps()
    {

        StudyLoadBudget budget = new StudyLoadBudget();
        // A root left by an earlier build, or by the timed-map early exit, prevents a second
        // landscape.
        if (GameObject.Find(RootName)) yield break;
        StudyPerformanceWork.BeginLoading();
        System.Diagnostics.Stopwatch buildTimer = System.Diagnostics.Stopwatch.StartNew();

        List<Surface> surfaces = new List<Surface>();
        Bounds extent = default;
        bool first = true;
        // Only renderers using the water shader, at least 2 units wide in both X and Z, with a
        // readable mesh, are sampled. Their vertices are converted to world space, and the union
        // of their bounds is the extent that the grid covers.
        foreach (MeshRenderer renderer in FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
        {
            bool water = false;
            foreach (Material material in renderer.sharedMaterials)
                if (material && material.shader && material.shader.name == "Study/RecoveredWater") water = true;
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            if (!water || !filter || !filter.sharedMesh || renderer.bounds.size.x < 2f || renderer.bounds.size.z < 2f)
                continue;
            Mesh original = filter.sharedMesh;
            if (!original.isReadable) continue;
            Vector3[] points;
            try { points = original.vertices; } catch { continue; }
            for (int index = 0; index < points.Length; index++) points[index] = filter.transform.TransformPoint(points[index]);
            surfaces.Add(new Surface { vertices = points, triangles = original.triangles });
            if (first) { extent = renderer.bounds; first = false; } else extent.Encapsulate(renderer.bounds);
        }
        if (surfaces.Count == 0) yield break;

        ForestCliffs = StudyRiverCliffs.Capture();
        bool desert = RaceState.Instance && RaceState.Instance.MapId == 6;
        bool river = RaceState.Instance && RaceState.Instance.MapId == 1;
        float margin = river ? 150f : (desert ? 110f : 130f);
        // The grid spacing keeps the longer padded side near 500 cells, with a floor of 1.
        // Example: a 600x300 extent with margin 130 gives 860/500 = 1.72, so nx = ceil(860/1.72)+1
        // = 501 and nz = ceil(560/1.72)+1 = 327. The river map always uses spacing 1.
        float step = Mathf.Max(1f, Mathf.Max(extent.size.x + margin * 2f, extent.size.z + margin * 2f) / 500f);
        if (river) step = 1f;
        float x0 = extent.min.x - margin;
        float z0 = extent.min.z - margin;
        int nx = Mathf.CeilToInt((extent.size.x + margin * 2f) / step) + 1;
        int nz = Mathf.CeilToInt((extent.size.z + margin * 2f) / step) + 1;
        int count = nx * nz;
        bool[] wet = new bool[count];
        float[] height = new float[count];
        int[] distance = new int[count];
        // Heights start at negative infinity so the first triangle covering a sample sets it via
        // Max; distance starts at int.MaxValue, which Spread reads as unvisited.
        for (int i = 0; i < count; i++) { height[i] = float.NegativeInfinity; distance[i] = int.MaxValue; }

        foreach (Surface surface in surfaces)
        {
            for (int index = 0; index < surface.triangles.Length; index += 3)
            {
                // The budget is checked only every 256 triangles, to keep the check cheap; when it
                // has run out, the coroutine yields a frame.
                if ((index & 255) == 0 && budget.Expired) { budget.Pause(); yield return null; budget.Reset(); }
                Vector3 a = surface.vertices[surface.triangles[index]];
                Vector3 b = surface.vertices[surface.triangles[index + 1]];
                Vector3 c = surface.vertices[surface.triangles[index + 2]];
                // This is the barycentric denominator in the XZ plane. Triangles that are nearly
                // vertical or degenerate in plan view are skipped, which avoids dividing by almost
                // zero.
                float denominator = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                if (Mathf.Abs(denominator) < .0001f) continue;
                // The triangle's XZ bounding box is converted to grid indices and clamped to the
                // grid, so only nearby samples are tested.
                int minX = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(a.x, Mathf.Min(b.x, c.x)) - x0) / step), 0, nx - 1);
                int maxX = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(a.x, Mathf.Max(b.x, c.x)) - x0) / step), 0, nx - 1);
                int minZ = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(a.z, Mathf.Min(b.z, c.z)) - z0) / step), 0, nz - 1);
                int maxZ = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(a.z, Mathf.Max(b.z, c.z)) - z0) / step), 0, nz - 1);
                for (int row = minZ; row <= maxZ; row++)
                {
                    for (int column = minX; column <= maxX; column++)
                    {
                        float x = x0 + column * step, z = z0 + row * step;
                        float w1 = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / denominator;
                        float w2 = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / denominator;
                        float w3 = 1f - w1 - w2;
                        // The small negative tolerance lets samples lying exactly on a shared edge
                        // count as inside, which avoids gaps between adjacent triangles.
                        if (w1 < -.001f || w2 < -.001f || w3 < -.001f) continue;
                        int i = row * nx + column;
                        wet[i] = true;
                        // Where surfaces overlap, a sample keeps the highest interpolated water
                        // height.
                        height[i] = Mathf.Max(height[i], w1 * a.y + w2 * b.y + w3 * c.y);
                    }
                }
            }
        }

        Queue<int> queue = new Queue<int>();
        int waterSamples = 0;
        // Every wet sample seeds a breadth-first search at distance 0.
        for (int i = 0; i < count; i++) if (wet[i]) { queue.Enqueue(i); distance[i] = 0; waterSamples++; }
        if (waterSamples == 0) yield break;
        int spreadProcessed = 0;
        // This is a multi-source breadth-first flood over the four grid neighbours. Each dry cell
        // ends up with its step count to the nearest water and inherits that water's height.
        // Because the grid is connected and has at least one seed, every cell gets a finite
        // distance.
        while (queue.Count > 0)
        {
            if ((spreadProcessed++ & 255) == 0 && budget.Expired) { budget.Pause(); yield return null; budget.Reset(); }
            int i = queue.Dequeue();
            int ix = i % nx, iz = i / nx;
            if (ix > 0) Spread(i, i - 1, height, distance, queue);
            if (ix < nx - 1) Spread(i, i + 1, height, distance, queue);
            if (iz > 0) Spread(i, i - nx, height, distance, queue);
            if (iz < nz - 1) Spread(i, i + nx, height, distance, queue);
        }

        budget.Pause();
        StudyWaterRoute route = null;
        // The route is built from the same grid before any terrain shaping, so it sees raw water
        // heights and wet flags.
        yield return StudyWaterRoute.BuildAsync(
            nx, nz, x0, z0, step, wet, height, value => route = value);
        StudyWaterRoute.Current = route;
        budget.Reset();
        StudyWaterRoute.Current.RestoreStageOneCourse();
        // On the timed map in mode 1, only the route is needed. An empty root is created so that
        // Start and later builds treat the landscape as already present.
        if (RaceState.Instance && RaceState.Instance.MapId == StudyMapCatalog.TimedMap
            && RaceState.Instance.ModeId == 1)
        {
            SceneManager.MoveGameObjectToScene(new GameObject(RootName), SceneManager.GetActiveScene());
            yield break;
        }

        StudyForest forest = new StudyForest(nx, nz, x0, z0, step, height, distance);
        Vector3[] verticesOut = new Vector3[count];
        Vector2[] uv = new Vector2[count];
        for (int row = 0; row < nz; row++)
        {
            for (int column = 0; column < nx; column++)
            {
                if ((column & 127) == 0 && budget.Expired) { budget.Pause(); yield return null; budget.Reset(); }
                int i = row * nx + column;
                float x = x0 + column * step, z = z0 + row * step;
                // The noise amplitude is scaled by a smoothstep of world distance to water, going
                // from 0 at the shore to full strength 25 units away. Example: 10 cells at spacing
                // 1 gives 0.4, and smoothstep gives 0.352. The river and desert branches replace
                // this value with their own shapes and fade distances.
                float landform = (Mathf.PerlinNoise(x * .018f + 20f, z * .018f + 20f) - .35f) * 9f *
                                 Mathf.SmoothStep(0f, 1f, distance[i] * step / 25f);
                if (river)
                    landform = (.5f + Mathf.PerlinNoise(
                        x * .025f + 20f, z * .025f + 20f) * 4f)
                        * Mathf.SmoothStep(0f, 1f, distance[i] * step / 26f);
                if (desert)
                {
                    float dune = .5f + .5f * Mathf.Sin(x * .045f + z * .027f
                        + Mathf.PerlinNoise(x * .012f, z * .012f) * 4f);
                    landform = (1.2f + dune * dune * 6f
                        + Mathf.PerlinNoise(x * .023f + 53f, z * .023f + 71f) * 4f)
                        * Mathf.SmoothStep(0f, 1f, distance[i] * step / 22f);
                }
                // The meadow blend fades over the first 5 units from water. It lifts dry ground
                // from 0.1 above the inherited water height at the shore to 0.22 plus the landform
                // value inland.
                float meadowBlend = Mathf.SmoothStep(0, 1, distance[i] * step / 5f);
                float landHeight = Mathf.Lerp(.1f, .22f + landform, meadowBlend);
                // Wet samples all have distance 0 after the flood, so they sit 0.16 below the
                // sampled water height.
                float bed = distance[i] == 0 ? .16f : 1.6f;
                verticesOut[i] = new Vector3(x, height[i] + (wet[i] ? -bed : landHeight), z);
                uv[i] = new Vector2(x * .15f, z * .15f);
            }
        }
        // Give broad meadow hills a few low-pass passes. This removes tiny stair
        // steps without moving the river bed or shoreline.
        float[] smoothedHeights = new float[count];
        // There are twelve Jacobi-style passes. Each pass reads the previous heights from
        // verticesOut and writes into smoothedHeights, so the order in which cells are visited
        // within a pass does not matter. Each qualifying cell moves 65% of the way toward the
        // average of its four neighbours.
        for (int smoothingPass = 0; smoothingPass < 12; smoothingPass++)
        {
            if (budget.Expired) { budget.Pause(); yield return null; budget.Reset(); }
            for (int i = 0; i < count; i++) smoothedHeights[i] = verticesOut[i].y;
            for (int row = 1; row < nz - 1; row++)
                for (int column = 1; column < nx - 1; column++)
                {
                    if ((column & 127) == 0 && budget.Expired)
                    { budget.Pause(); yield return null; budget.Reset(); }
                    int i = row * nx + column;
                    // Cells fewer than 4 steps from water, and the outer border rows and columns,
                    // are never smoothed. This keeps the shoreline and bed heights exactly as
                    // generated.
                    if (distance[i] < 4) continue;
                    float average = (verticesOut[i - 1].y + verticesOut[i + 1].y
                        + verticesOut[i - nx].y + verticesOut[i + nx].y) * .25f;
                    smoothedHeights[i] = Mathf.Lerp(verticesOut[i].y, average, .65f);
                }
            for (int i = 0; i < count; i++) verticesOut[i].y = smoothedHeights[i];
        }
        // Only natural lagoons get pockets; desert retaining walls stay flat.
        if (!desert)
            forest.CarvePonds(verticesOut, wet);
        if (ForestCliffs != null)
            ForestCliffs.Carve(verticesOut, wet, height);
        List<int> grass = new List<int>();
        List<int> mud = new List<int>();
        // Each grid quad is split into two triangles. Only triangles with at least one dry corner
        // are emitted, so open water leaves a hole in the terrain.
        for (int z = 0; z < nz - 1; z++)
        {
            for (int x = 0; x < nx - 1; x++)
            {
                if ((x & 127) == 0 && budget.Expired) { budget.Pause(); yield return null; budget.Reset(); }
                int a = z * nx + x, b = a + 1, c = a + nx, d = c + 1;
                AddTriangle(a, c, b, wet, grass, mud);
                AddTriangle(b, c, d, wet, grass, mud);
            }
        }
        Mesh shore = null;
        Mesh terrain = null;
        // Ordinary lake maps get StudyExactBanks, which builds the terrain and a separate shore
        // mesh from the water triangles themselves. Desert and river maps use the plain grid mesh,
        // and their shore stays null.
        if (!desert && !river)
        {
            StudyExactBanks banks = new StudyExactBanks(step * 2f);
            if (ForestCliffs != null)
            {
                banks.OpenBank = ForestCliffs.InGorge;
                banks.OpenShore = ForestCliffs.OpenBank;
                banks.OpenBankHeight = ForestCliffs.GroundHeight;
            }
            foreach (Surface surface in surfaces)
                banks.Add(surface.vertices, surface.triangles);
            yield return banks.BuildAsync(
                verticesOut, wet, nx, nz, value => terrain = value);
            shore = banks.ShoreMesh;
            budget.Reset();
        }
        else
        {
            // A 32-bit index buffer is needed because grids routinely exceed 65,535 vertices; the
            // 501x327 example has 163,827.
            terrain = new Mesh { name = "Campo ao redor da lagoa", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            terrain.vertices = verticesOut;
            terrain.uv = uv;
            terrain.subMeshCount = 2;
            terrain.SetTriangles(grass, 0);
            terrain.SetTriangles(mud, 1);
            terrain.RecalculateNormals();
            terrain.RecalculateBounds();
        }
        ownedMeshes.Add(terrain);
        budget.Pause();
        yield return null;
        budget.Reset();
        GameObject root = new GameObject(RootName);
        SceneManager.MoveGameObjectToScene(root, SceneManager.GetActiveScene());
        root.AddComponent<MeshFilter>().sharedMesh = terrain;
        Material meadowMaterial = new Material(Shader.Find(
            desert ? "Study/DesertSand" : river ? "Study/MeadowGrass" : "Study/ExactMeadow"));
        if (desert) meadowMaterial.color = new Color(.4f, .29f, .15f);
        ownedMaterials.Add(meadowMaterial);
        Material hiddenMeshMaterial = new Material(Shader.Find("Study/RecoveredSurface"));
        hiddenMeshMaterial.color = new Color(.25f, .23f, .12f);
        ownedMaterials.Add(hiddenMeshMaterial);
        root.AddComponent<MeshRenderer>().sharedMaterials =
            new[] { meadowMaterial, hiddenMeshMaterial };
        StudyShoreBank.Attach(root, shore, ownedMeshes, ownedMaterials);
        StudyCameraTerrain.Register(root, verticesOut, wet, height, nx, nz, x0, z0, step);
        StudyTerrainShell.Build(root, verticesOut, nx, nz, ownedMeshes, ownedMaterials);
        int cliffs = 0;
        // Large existing renderers are hidden when they reach more than 5 units below the water or
        // spread height at the grid cell nearest their centre and span more than 8 units
        // horizontally. Water, kill barriers, toxic zones, one named main mesh and anything under
        // the root are exempt.
        foreach (MeshRenderer renderer in FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
        {
            if (renderer.transform.IsChildOf(root.transform) || !renderer.enabled) continue;
            if (renderer.bounds.size.y < 9f || renderer.GetComponentInParent<StudyWaterVolume>()
                    || renderer.GetComponentInChildren<BarrierKill>(true)
                    || renderer.GetComponentInParent<StudyToxicZoneVisual>()) continue;
            bool ownedWater = false;
            foreach (Material material in renderer.sharedMaterials)
                if (material && material.shader && material.shader.name == "Study/RecoveredWater")
                    ownedWater = true;
            if (ownedWater || renderer.name == "GM_3D_St1_Main") continue;
            Bounds b = renderer.bounds;
            int cx = Mathf.Clamp(Mathf.RoundToInt((b.center.x - x0) / step), 0, nx - 1);
            int cz = Mathf.Clamp(Mathf.RoundToInt((b.center.z - z0) / step), 0, nz - 1);
            if (b.min.y < height[cz * nx + cx] - 5f && Mathf.Max(b.size.x, b.size.z) > 8f)
                { renderer.enabled = false; cliffs++; }
        }
        // Hide the original vegetation outside the generated landscape.
        foreach (MeshRenderer renderer in FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
        {
            if (renderer.transform.IsChildOf(root.transform)) continue;
            if (StudyLicensedScenery.IsLegacyVegetation(renderer))
                renderer.enabled = false;
        }
        // This collider gives the later grass, prop-grounding, grounding and checkpoint steps a
        // surface to raycast against. It is removed again before the mesh is split into chunks.
        MeshCollider scenicSupport = root.AddComponent<MeshCollider>();
        scenicSupport.sharedMesh = terrain;
        budget.Pause();
        yield return null;
        budget.Reset();
        {
            StudyBankCollision bankWalls = new StudyBankCollision();
            // The scoped block builds bank collision from the original water triangles rather than
            // from the smoothed grid.
            foreach (Surface surface in surfaces) bankWalls.Add(surface.vertices, surface.triangles);
            bankWalls.Build(root, ownedMeshes,
                ForestCliffs != null ? ForestCliffs.OpenBank : null);
        }

        ForestCliffs?.Build(
            root, verticesOut, nx, nz, x0, z0, step, ownedMeshes, ownedMaterials);

        string forestReport = "";
        if (desert)
            forestReport = new StudyDesertScenery(nx, nz, x0, z0, step, distance)
                .Populate(root, verticesOut, ownedMeshes, ownedMaterials);
        else
            yield return forest.PopulateAsync(root, verticesOut, ownedMeshes, ownedMaterials, value => forestReport = value, null);
        budget.Reset();
        if (!desert)
            yield return root.AddComponent<StudyGrassPatches>().BuildAsync(
                scenicSupport, terrain.bounds,
                ForestCliffs != null ? ForestCliffs.InGorge : null);
        budget.Reset();

        // Bring the recovered rocks and clutter down with the new terrain
        // instead of leaving isolated meshes floating above the generated forest.
        int groundedProps = 0, unsupportedProps = 0;
        foreach (MeshRenderer renderer in FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
        {
            if (!renderer.enabled || renderer.transform.IsChildOf(root.transform)) continue;
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            string meshName = filter && filter.sharedMesh ? filter.sharedMesh.name : "";
            // Small plane-based props, other than those whose shader name contains "Current", are
            // hidden outright instead of being grounded.
            bool tinyProp = (meshName.StartsWith("Plane") || renderer.name.StartsWith("Plane"))
                && renderer.sharedMaterial && !renderer.sharedMaterial.shader.name.Contains("Current")
                && renderer.bounds.size.y > .15f && renderer.bounds.size.y < 5f
                && renderer.bounds.size.x < 6f && renderer.bounds.size.z < 6f;
            if (!meshName.StartsWith("GM_3D_Obstacle_Rock") && !tinyProp) continue;
            if (renderer.GetComponentInParent<ImportedObstacleAnimation>()) continue;
            // Rocks that are animated obstacles or have physics bodies are left where they are.
            if (!tinyProp && renderer.GetComponentInParent<Rigidbody>()) continue;
            Vector3 probe = renderer.bounds.center;
            if (tinyProp)
            {
                renderer.enabled = false;
                unsupportedProps++;
                continue;
            }
            // Rocks over water are not moved. The others are raycast straight down from 1000 units
            // above, over a 2000-unit range, and hidden if the ray misses or the hit surface is
            // steeper than a normal Y of 0.7.
            if (WaterSystem.TrySampleWater(probe, out _, out _)) continue;
            if (!scenicSupport.Raycast(
                new Ray(probe + Vector3.up * 1000f, Vector3.down), out RaycastHit hit, 2000f)
                || hit.normal.y <= .7f)
            {
                renderer.enabled = false;
                unsupportedProps++;
                continue;
            }
            // The shift places the rock's lowest point 0.1 below the hit. Example: hit at 3 with
            // bounds bottom at 5 moves the rock down by 2.1.
            renderer.transform.position += Vector3.up * (hit.point.y - renderer.bounds.min.y - .1f);
            groundedProps++;
        }
        Debug.Log("[StudyScenery] grounded props=" + groundedProps
            + "; unsupported props hidden=" + unsupportedProps);

        if (StudyLicensedScenery.Available)
        {
            int replacedRocks = 0;
            foreach (MeshRenderer renderer in FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                if (!renderer.enabled || renderer.transform.IsChildOf(root.transform)
                    || renderer.name.StartsWith("Pedra CC0")) continue;
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (!filter || !filter.sharedMesh) continue;
                if (filter.sharedMesh.name.StartsWith("GM_3D_Obstacle_Rock")
                    || renderer.name.StartsWith("GM_3D_Obstacle_Rock"))
                {
                    // The running counter is passed to each replacement, so every rock receives a
                    // distinct index.
                    StudyLicensedScenery.ReplaceRock(renderer, replacedRocks++);
                }
            }
            Debug.Log("[StudyLicensedScenery] old rock visuals replaced=" + replacedRocks
                + "; original tree/plant renderers disabled; CC0 catalog active");
        }

        budget.Pause();
        yield return null;
        budget.Reset();

        StudySceneryGrounding.Apply(root, scenicSupport, ownedMeshes);
        StudyCheckpointVisuals.Build(root, scenicSupport);
        root.AddComponent<StudyAquaticScenery>().Build();
        // The collider is disabled before Destroy because Destroy takes effect only at the end of
        // the frame.
        scenicSupport.enabled = false;
        Destroy(scenicSupport);
        yield return StudyStaticVisualChunks.BuildAsync(
            root.GetComponent<MeshRenderer>(), ownedMeshes);
        budget.Reset();
        budget.Finish();
        Debug.Log($"[StudyMapLoad] Landscape complete in {buildTimer.ElapsedMilliseconds} ms; map={RaceState.Instance?.MapId}");

        Debug.Log($"[StudyMeadow] Meadow created: {nx}x{nz}; water={waterSamples}; cliff renderers hidden={cliffs}; {forestReport}; water bounds={extent}");
    }

    /// <summary>
    /// The first visit wins; breadth-first order makes that visit the shortest four-neighbour path,
    /// and height is copied from the cell it came from.
    /// </summary>
    static void Spread(int from, int to, float[] height, int[] distance, Queue<int> queue)
    {
        if (distance[to] != int.MaxValue) return;
        distance[to] = distance[from] + 1;
        height[to] = height[from];
        queue.Enqueue(to);
    }

    /// <summary>
    /// The mud list is never added to here, so the second submesh stays empty.
    /// </summary>
    static void AddTriangle(int a, int b, int c, bool[] wet, List<int> grass, List<int> mud)
    {
        // A beach dry on one side makes a mixed triangle and stays with the grass.
        if (wet[a] && wet[b] && wet[c]) return;
        grass.Add(a); grass.Add(b); grass.Add(c);
    }

    public void ClearLandscape()
    {
        // Bumping the generation stops in-flight builds at their next guard check and keeps Start
        // from reporting completion.
        buildGeneration++;
        GameObject root = GameObject.Find(RootName);
        // Deactivating the root first hides it at once, and GameObject.Find no longer returns it,
        // so a new build may begin before the deferred Destroy has run.
        if (root) { StudyCameraTerrain.Clear(root); root.SetActive(false); Destroy(root); }
        foreach (Mesh mesh in ownedMeshes) if (mesh) Destroy(mesh);
        foreach (Material material in ownedMaterials) if (material) Destroy(material);
        ownedMeshes.Clear();
        ownedMaterials.Clear();
        StudyWaterRoute.Current = null;
    }

    /// <summary>
    /// Clearing on destroy releases every owned mesh and material and resets the shared water
    /// route.
    /// </summary>
    void OnDestroy() => ClearLandscape();

    /// <summary>
    /// Holds one water mesh's vertices, already converted to world space, together with its
    /// triangle index array.
    /// </summary>
    struct Surface { public Vector3[] vertices; public int[] triangles; }
}
