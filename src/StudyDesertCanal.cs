/*
 * Splits one track mesh in a level into dry ground and a new water channel, for three known levels
 * and only when study local mode is on. Prepare picks the source mesh name, the report name and
 * two height limits from the level's name prefix, then attaches this component and runs Build
 * once. Build sorts the source triangles by height and slope, cuts the high ones into a dry mesh
 * that replaces the original on the renderer and on matching colliders, and builds water, a
 * trigger box and a lowered sand bed from the low flat ones. Every mesh and material it creates is
 * recorded so OnDestroy can release it.
 */
using System.Collections.Generic;
using System.IO;
using TalbeRen.Track;
using TalbeRen.Water;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Opt-in layout adjustment for the Level1, RaceScene and Parkur levels.
/// The track mesh's raised triangles stay as dry sand and borders and replace the original
/// mesh colliders. Its low, flat triangles become navigable water over a sunken sand bed.
/// </summary>
public sealed class StudyDesertCanal : MonoBehaviour
{
    /// <summary>
    /// Meshes and materials created by Build, kept so OnDestroy can destroy them.
    /// </summary>
    private readonly List<Mesh> meshes = new List<Mesh>();
    private readonly List<Material> materials = new List<Material>();
    private string meshName = "LEVEL1";
    private string reportName = "deserto";
    /// <summary>
    /// Local-space height limit: a triangle whose highest vertex is above this stays in the dry
    /// mesh.
    /// </summary>
    private float roadMax = 0.1f;
    private float localWaterY = 0.12f;

    public static void Prepare(LevelDefinition level)
    {
        // The component check stops a second Prepare on the same level from building a second
        // channel; levels with other names get no component.
        if (!StudyLocalMode.Enabled || level.GetComponent<StudyDesertCanal>()) return;
        string sourceMesh, report;
        float road, water;
        if (level.name.StartsWith("Level_Level1"))
        { sourceMesh = "LEVEL1"; report = "deserto"; road = .1f; water = .12f; }
        else if (level.name.StartsWith("Level_RaceScene"))
        { sourceMesh = "Race_Scene"; report = "circuito"; road = .3f; water = .2f; }
        else if (level.name.StartsWith("Level_Parkur"))
        { sourceMesh = "Map"; report = "parkur"; road = .5f; water = .12f; }
        else return;
        var component = level.gameObject.AddComponent<StudyDesertCanal>();
        component.meshName = sourceMesh; component.reportName = report;
        component.roadMax = road; component.localWaterY = water;
        component.Build();
    }

    private void Build()
    {
        MeshFilter source = null;
        foreach (var filter in GetComponentsInChildren<MeshFilter>())
            if (filter.sharedMesh && filter.sharedMesh.name == meshName) { source = filter; break; }
        if (!source) return;

        Mesh original = source.sharedMesh;
        Vector3[] v = original.vertices;
        int[] triangles = original.triangles;
        var road = new List<int>();
        var water = new List<int>();
        var vertices = new List<Vector3>();
        var uvs = new List<Vector2>();
        var remap = new Dictionary<int, int>();
        // The local offset is turned into a world height because water vertices are stored in
        // world space.
        float waterY = source.transform.TransformPoint(new Vector3(0f, localWaterY, 0f)).y;

        for (int t = 0; t < triangles.Length; t += 3)
        {
            int a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
            Vector3 n = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
            // The cross product's length is twice the triangle area, so near-zero results
            // (degenerate triangles) are rejected. n.y ≥ 0.8·|n| keeps only upward faces tilted at
            // most about 37° from vertical up; downward faces have negative n.y and fail.
            bool flat = n.sqrMagnitude >= .000000001f && n.y >= n.magnitude * .8f;
            float maxY = Mathf.Max(v[a].y, Mathf.Max(v[b].y, v[c].y));
            // Low triangles that are not flat go into neither list, so they vanish from both the
            // dry mesh and the water.
            if (maxY > roadMax) road.AddRange(new[] { a, b, c });
            else if (flat)
            {
                foreach (int old in new[] { a, b, c })
                {
                    // remap makes each source vertex copy once, so shared edges stay welded: two
                    // low flat triangles sharing an edge give 6 indices but 4 vertices.
                    if (!remap.TryGetValue(old, out int index))
                    {
                        index = vertices.Count; remap.Add(old, index);
                        Vector3 point = source.transform.TransformPoint(v[old]);
                        point.y = waterY; vertices.Add(point);
                        // UVs come from world X and Z scaled by 0.1, so the water texture repeats
                        // every 10 world units regardless of the source mesh's UVs.
                        uvs.Add(new Vector2(point.x * .1f, point.z * .1f));
                    }
                    water.Add(index);
                }
            }
        }
        if (water.Count == 0) return;

        Mesh dryMesh = Object.Instantiate(original); dryMesh.name = "Areia e bordas do canal";
        // Collapsing to one submesh drops every other submesh of the copy; only the raised
        // triangles remain.
        dryMesh.subMeshCount = 1; dryMesh.SetTriangles(road, 0); dryMesh.RecalculateBounds();
        meshes.Add(dryMesh); source.sharedMesh = dryMesh;

        var renderer = source.GetComponent<MeshRenderer>();
        if (renderer && renderer.sharedMaterial)
        {
            var material = new Material(renderer.sharedMaterial);
            if (reportName == "deserto")
            {
                material.color = new Color(.72f, .64f, .51f);
            }
            else
            {
                material.shader = Shader.Find("Study/RecoveredSurface"); material.mainTexture = null;
                material.color = reportName == "circuito" ? new Color(.42f, .48f, .38f) : new Color(.52f, .43f, .29f);
            }
            materials.Add(material); renderer.sharedMaterial = material;
        }
        int replacedColliders = 0;
        foreach (var collider in GetComponentsInChildren<MeshCollider>())
            if (collider.sharedMesh == original) { collider.sharedMesh = dryMesh; replacedColliders++; }

        // 32-bit indices let the water mesh exceed 65,535 vertices.
        var waterMesh = new Mesh { name = "Agua navegavel do deserto", indexFormat = IndexFormat.UInt32 };
        waterMesh.SetVertices(vertices); waterMesh.SetUVs(0, uvs); waterMesh.SetTriangles(water, 0);
        waterMesh.RecalculateNormals(); waterMesh.RecalculateBounds();
        meshes.Add(waterMesh);

        var waterObject = new GameObject("Canal de agua recuperado - " + reportName);
        // The object stays inactive while it is assembled, so Awake and OnEnable of its components
        // run only at the final SetActive, after colliders, renderer, channel and bed are all set.
        waterObject.SetActive(false);
        // A new GameObject starts at the world origin, and keeping world position preserves that,
        // so the world-space water vertices appear where they were computed.
        waterObject.transform.SetParent(transform, true);
        waterObject.AddComponent<MeshFilter>().sharedMesh = waterMesh;
        var waterMaterial = new Material(Shader.Find("Study/RecoveredWater"));
        waterMaterial.SetColor("_ShallowColor", new Color(.035f, .49f, .53f, .86f));
        waterMaterial.SetColor("_DeepColor", new Color(.01f, .21f, .29f, .94f));
        materials.Add(waterMaterial);
        var waterRenderer = waterObject.AddComponent<MeshRenderer>();
        waterRenderer.sharedMaterial = waterMaterial; waterRenderer.shadowCastingMode = ShadowCastingMode.Off;

        var surface = new GameObject("Superficie fisica da agua");
        surface.transform.SetParent(waterObject.transform, false);
        surface.layer = 4;
        var waterCollider = surface.AddComponent<MeshCollider>(); waterCollider.sharedMesh = waterMesh;

        var hazard = waterObject.AddComponent<BoxCollider>();
        hazard.isTrigger = true;
        var bounds = waterMesh.bounds;
        hazard.center = new Vector3(bounds.center.x, waterY - 1f, bounds.center.z);
        // The trigger spans from 5 units below to 3 above the surface and reaches 0.5 beyond the
        // water bounds on each side in X and Z.
        hazard.size = new Vector3(bounds.size.x + 1f, 8f, bounds.size.z + 1f);
        waterObject.AddComponent<WaterChannel>().ConfigureRecoveredSurface(waterRenderer, waterCollider, hazard, waterY);

        Mesh floor = Object.Instantiate(waterMesh); floor.name = "Leito submerso de areia";
        Vector3[] floorVertices = floor.vertices;
        // The bed is the water shape lowered 1.5 units; no collider is added for it.
        for (int i = 0; i < floorVertices.Length; i++) floorVertices[i].y -= 1.5f;
        floor.vertices = floorVertices; floor.RecalculateBounds(); meshes.Add(floor);
        var sand = new GameObject("Fundo do canal"); sand.transform.SetParent(waterObject.transform, false);
        sand.AddComponent<MeshFilter>().sharedMesh = floor;
        var sandMaterial = new Material(Shader.Find("Study/RecoveredSurface")) { color = new Color(.43f, .31f, .15f) };
        materials.Add(sandMaterial);
        sand.AddComponent<MeshRenderer>().sharedMaterial = sandMaterial;
        waterObject.SetActive(true);

        File.WriteAllText(Path.Combine(Application.dataPath, "../../relatorios/canal-" + reportName + ".txt"),
            "Agua: " + (water.Count / 3) + " triangulos; altura=" + waterY + "; limites=" + waterMesh.bounds +
            "\nColisores de pista seca substituidos=" + replacedColliders +
            "\nBordas e obstaculos originais preservados; leito sem colisor.\n");
        Debug.Log("[StudyDesertCanal] Agua fisica e visual criada sobre o percurso recuperado.");
    }

    private void OnDestroy()
    {
        // This includes the dry mesh now assigned to the source filter and colliders.
        foreach (var mesh in meshes) if (mesh) Destroy(mesh);
        foreach (var material in materials) if (material) Destroy(material);
    }
}
