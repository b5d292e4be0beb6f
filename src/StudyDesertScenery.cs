/*
 * Decorates a desert level laid out on a regular height grid, keeping items away from the road
 * through a per-cell distance array counted in grid steps. Populate takes one of two paths: if
 * licensed scenery is available it places instances through a StudyOriginalForest on a 10-unit
 * lattice; otherwise it builds cacti, rocks, palms, grass and sandstone formations procedurally
 * into 40-unit sector batches, each turned into one mesh that shares six colored materials. A
 * fixed random seed makes the layout repeatable for the same inputs, and the random state and
 * batches are kept across calls on one instance.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class StudyDesertScenery
{
    private readonly int nx, nz;
    private readonly float x0, z0, step;
    /// <summary>
    /// Row-major per-cell distance from the road in grid steps, indexed the same way as the ground
    /// vertices.
    /// </summary>
    private readonly int[] distance;
    /// <summary>
    /// Uniform value in [a, b).
    /// </summary>
    private float R(float a, float b) { return a + (float)random.NextDouble() * (b - a); }

    private readonly System.Random random = new System.Random(62073);
    private readonly Dictionary<Vector2Int, StudyForest.Geometry> batches = new Dictionary<Vector2Int, StudyForest.Geometry>();

    public StudyDesertScenery(int nx, int nz, float x0, float z0, float step, int[] distance)
    {
        this.nx = nx; this.nz = nz; this.x0 = x0; this.z0 = z0; this.step = step; this.distance = distance;
    }

    private int Index(float x, float z)
    {
        // Nearest grid cell, clamped to the grid: with x0 = 0 and step = 2, x = 5.2 gives 2.6,
        // rounded to column 3.
        return Mathf.Clamp(Mathf.RoundToInt((z - z0) / step), 0, nz - 1) * nx +
               Mathf.Clamp(Mathf.RoundToInt((x - x0) / step), 0, nx - 1);
    }

    private float Ground(Vector3[] v, float x, float z)
    {
        // Clamping to nx − 1.001 keeps ix + 1 inside the row, so the bilinear blend never reads
        // past the grid's last column or row.
        float gx = Mathf.Clamp((x - x0) / step, 0f, nx - 1.001f);
        float gz = Mathf.Clamp((z - z0) / step, 0f, nz - 1.001f);
        int ix = (int)gx, iz = (int)gz, i = iz * nx + ix;
        return Mathf.Lerp(Mathf.Lerp(v[i].y, v[i + 1].y, gx - ix),
                          Mathf.Lerp(v[i + nx].y, v[i + nx + 1].y, gx - ix), gz - iz);
    }

    private StudyForest.Geometry Batch(float x, float z)
    {
        // FloorToInt keeps negative coordinates in their own sector: x = −5 falls in column −1,
        // not 0.
        var key = new Vector2Int(Mathf.FloorToInt(x / 40f), Mathf.FloorToInt(z / 40f));
        StudyForest.Geometry g;
        if (!batches.TryGetValue(key, out g)) { g = new StudyForest.Geometry(6); batches.Add(key, g); }
        return g;
    }

    public string Populate(GameObject root, Vector3[] ground, List<Mesh> owned, List<Material> materials)
    {
        if (StudyLicensedScenery.Available)
        {
            var licensedDesert = root.AddComponent<StudyOriginalForest>();
            licensedDesert.Initialize();
            int desertInstances = 0;
            // Keep placements at least seven metres from the channel.
            for (float z = z0 + 8f; z < z0 + (nz - 1) * step - 8f; z += 10f)
                for (float x = x0 + 8f; x < x0 + (nx - 1) * step - 8f; x += 10f)
                {
                    float px = x + R(-3f, 3f), pz = z + R(-3f, 3f);
                    // Distance in cells times step gives metres: 3 cells at step 2 is 6, which is
                    // skipped.
                    if (distance[Index(px, pz)] * step < 7f) continue;
                    // Kind 0 is picked with chance 2 in 10; otherwise kinds 1 and 2 are equally
                    // likely.
                    int kind = random.Next(10) < 2 ? 0 : (random.Next(2) == 0 ? 1 : 2);
                    licensedDesert.Add(kind, random.Next(10000),
                        new Vector3(px, Ground(ground, px, pz), pz),
                        kind == 0 ? R(4f, 7f) : R(.5f, 2f), R(0f, 360f), 0f);
                    desertInstances++;
                }
            return "Desert CC0 scenery placements=" + desertInstances;
        }

        var colors = new[]
        {
            new Color(.50f,.31f,.15f), new Color(.68f,.43f,.24f), new Color(.17f,.32f,.13f),
            new Color(.33f,.21f,.10f), new Color(.24f,.40f,.14f), new Color(.48f,.39f,.17f)
        };
        var shared = new Material[colors.Length];
        for (int i = 0; i < shared.Length; i++)
        {
            shared[i] = new Material(Shader.Find("Study/RecoveredSurface"))
            { name = "Desert scenery " + i, color = colors[i] };
            materials.Add(shared[i]);
        }
        int cacti = 0, rocks = 0, palms = 0, grass = 0, sandstone = 0;
        // The 9-unit lattice starts and ends 8 units inside the grid, and the ±3 jitter still
        // leaves every point at least 5 units from the edge.
        for (float z = z0 + 8f; z < z0 + (nz - 1) * step - 8f; z += 9f)
            for (float x = x0 + 8f; x < x0 + (nx - 1) * step - 8f; x += 9f)
            {
                float px = x + R(-3f, 3f), pz = z + R(-3f, 3f);
                float radialMeters = distance[Index(px, pz)] * step;
                // Keep scenery off the road body; no detail object has a collider.
                if (radialMeters < 4.5f) continue;
                var o = new Vector3(px, Ground(ground, px, pz) - .07f, pz);
                var g = Batch(px, pz);
                float choice = R(0f, 1f);
                // Branch order sets the odds. Within 16 m a roll below 0.24 gives a palm; beyond
                // 16 m that roll falls through to a cactus, since the cactus needs more than 7 m.
                // For example, 20 m and 0.1 gives a cactus, while 6 m and 0.26 gives rocks. Rolls
                // of 0.88 and above add nothing here.
                if (radialMeters < 16f && choice < .24f) { Palm(g, o, R(4.5f, 7f)); palms++; }
                else if (choice < .29f && radialMeters > 7f) { Cactus(g, o, R(1.7f, 3.8f)); cacti++; }
                else if (choice < .64f)
                {
                    float r = R(.55f, 1.8f);
                    g.Blob(o + Vector3.up * r * .45f, new Vector3(r, r * .8f, r * .75f), random.Next(2));
                    g.Blob(o + new Vector3(r * .8f, .15f, -r * .4f), new Vector3(r * .45f, r * .4f, r * .55f), 0);
                    rocks++;
                }
                else if (choice < .88f)
                {
                    for (int i = 0; i < 5; i++)
                        g.Cone(o + new Vector3(R(-.4f, .4f), 0f, R(-.4f, .4f)), .09f, R(.4f, .85f), 0f, 5, 4);
                    grass++;
                }
                // This is an independent second roll, so a sandstone formation can share a spot
                // with any other item.
                if (radialMeters > 24f && R(0f, 1f) < .027f)
                {
                    float h = R(6f, 12f), r = R(3f, 5f);
                    g.Cone(o, r, h * .65f, r * .82f, 0, 7);
                    g.Cone(o + Vector3.up * h * .65f, r * .9f, h * .35f, r * .66f, 1, 7);
                    var top = o + Vector3.up * h;
                    // A seven-triangle fan closes the top at radius r·0.66, the last radius given
                    // to the upper cone.
                    for (int i = 0; i < 7; i++)
                    {
                        float a = i * 2f * Mathf.PI / 7f, a2 = (i + 1) * 2f * Mathf.PI / 7f;
                        g.Tri(top, top + new Vector3(Mathf.Cos(a2), 0f, Mathf.Sin(a2)) * r * .66f,
                              top + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r * .66f, 1);
                    }
                    sandstone++;
                }
            }
        foreach (var pair in batches)
        {
            // Each sector's mesh goes into the caller's owned list, and the six shared materials
            // were added to its materials list earlier.
            var mesh = pair.Value.Mesh("Desert sector " + pair.Key);
            owned.Add(mesh);
            var go = new GameObject(mesh.name); go.transform.SetParent(root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = shared;
        }
        return "Desert cacti=" + cacti + "; rock clusters=" + rocks + "; oasis palms=" + palms +
            "; dry grass=" + grass + "; sandstone formations=" + sandstone +
            "; batches=" + batches.Count + "; decoration colliders=0";
    }

    private void Cactus(StudyForest.Geometry g, Vector3 p, float h)
    {
        // Trunk radius is 12% of the height; for h = 3 that is 0.36.
        float r = h * .12f;
        g.Cone(p, r, h, r * .85f, 2, 8);
        g.Blob(p + Vector3.up * h, new Vector3(r * .85f, r * .7f, r * .85f), 2);
        // sign takes only −1 and +1, giving one arm on each side along X, each at its own random
        // height between 37% and 65% of h.
        for (int sign = -1; sign <= 1; sign += 2)
        {
            float y = h * R(.37f, .65f), length = h * .28f;
            g.Blob(p + new Vector3(sign * length * .5f, y, 0f), new Vector3(length * .65f, r * .85f, r * .8f), 2);
            g.Cone(p + new Vector3(sign * length, y, 0f), r * .8f, h * .3f, r * .7f, 2, 7);
            g.Blob(p + new Vector3(sign * length, y + h * .3f, 0f), Vector3.one * r * .7f, 2);
        }
    }

    private void Palm(StudyForest.Geometry g, Vector3 p, float h)
    {
        g.Cone(p, .25f, h, .15f, 3, 7);
        var crown = p + Vector3.up * h;
        g.Blob(crown, Vector3.one * .4f, 4);
        // Eight fronds at π/4 steps, each jittered by up to ±0.12 rad; each frond rises to a
        // middle point 1.6 out, then droops to a tip 3.2 out and 0.65 below the crown.
        for (int i = 0; i < 8; i++)
        {
            float angle = i * Mathf.PI * .25f + R(-.12f, .12f);
            var out_ = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            var side = Vector3.Cross(Vector3.up, out_) * .48f;
            var middle = crown + out_ * 1.6f + Vector3.up * .35f;
            var tip = crown + out_ * 3.2f - Vector3.up * .65f;
            // Two triangles join the crown to the frond's middle and two join the middle to the
            // tip, with the frond 0.96 wide at the middle.
            g.Tri(crown, middle + side, middle, 4); g.Tri(crown, middle, middle - side, 4);
            g.Tri(middle + side, tip, middle, 4); g.Tri(middle, tip, middle - side, 4);
        }
    }
}
