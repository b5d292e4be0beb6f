/*
 * Builds runtime water objects. Build turns z-range rectangles into quads, Ribbon stitches paired
 * bank points into a strip, and Surface takes ready triangles. All three pass through the
 * list-based Create, which makes the mesh, material and renderer, a child MeshCollider and a
 * padded trigger box, links them to StudyWaterVolume and WaterChannel, and can add a lowered bed.
 * Wall makes a coloured cube whose component only holds its material. OnDestroy frees whatever
 * meshes and materials an instance created.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Procedural ribbon water plane + invisible water-volume trigger covering a river course.
/// </summary>
public sealed class StudyCourseWater : MonoBehaviour
{
    /// <summary>
    /// The parent is set with the world pose kept, and then the world pose is set; the component is
    /// added only so that its OnDestroy destroys the runtime material.
    /// </summary>
    public static GameObject Wall(Transform parent, Vector3 position, Quaternion rotation, string label)
    {
        GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.name = label;
        wall.transform.SetParent(parent, true);
        wall.transform.SetPositionAndRotation(position, rotation);
        StudyCourseWater com = wall.AddComponent<StudyCourseWater>();
        com.bedMaterial = new Material(Shader.Find("Study/RecoveredSurface")) { color = new Color(0.39f, 0.43f, 0.31f) };
        wall.GetComponent<Renderer>().sharedMaterial = com.bedMaterial;
        return wall;
    }

    private Mesh mesh;
    private Mesh bed;
    private Material waterMaterial;
    private Material bedMaterial;

    public static void Build(Transform parent, (float z0, float z1, float x)[] segments)
    {
        if (!StudyLocalMode.Enabled) { return; }
        GameObject water = new GameObject("Agua do percurso procedural");
        // Components added while the object is inactive get no Awake or OnEnable until
        // SetActive(true), so they first run after Create has built the mesh and colliders.
        water.SetActive(false);
        water.transform.SetParent(parent, false);
        water.AddComponent<StudyCourseWater>().Create(segments);
        water.SetActive(true);
    }

    /// <summary>Builds water from a banked two-sided ribbon.</summary>
    public static void Ribbon(Transform parent, List<Vector3> left, List<Vector3> right)
    {
        GameObject water = new GameObject("Agua do rio do moinho");
        water.SetActive(false);
        water.transform.SetParent(parent, false);
        List<Vector3> vertices = new List<Vector3>();
        List<int> triangles = new List<int>();
        // Vertices interleave the banks, with left point k at 2k and right point k at 2k+1. From
        // the second pair on, two triangles join the previous pair to this one: for index 1, i is
        // 0, giving (0,2,3) and (0,3,1). right needs at least left.Count points.
        for (int index = 0; index < left.Count; index++)
        {
            vertices.Add(left[index]);
            vertices.Add(right[index]);
            if (index == 0) { continue; }
            int i = (index - 1) * 2;
            triangles.AddRange(new[] { i, i + 2, i + 3, i, i + 3, i + 1 });
        }
        StudyCourseWater component = water.AddComponent<StudyCourseWater>();
        // This uses a shallow depth and no bed. The colours set below replace Create's defaults,
        // and only ribbons get foam and flow stretch values.
        component.Create(vertices, triangles, 0.38f, false);
        component.waterMaterial.SetColor("_ShallowColor", new Color(0.035f, 0.61f, 0.76f, 1));
        component.waterMaterial.SetColor("_DeepColor", new Color(0.025f, 0.27f, 0.43f, 1));
        component.waterMaterial.SetFloat("_FoamAmount", 0.24f);
        component.waterMaterial.SetFloat("_FlowStretch", 3f);
        water.SetActive(true);
    }

    /// <summary>Builds a navigable water surface from authored polygons.</summary>
    public static void Surface(Transform parent, List<Vector3> vertices, List<int> triangles)
    {
        GameObject water = new GameObject("Agua navegavel da grande arena");
        water.SetActive(false);
        water.transform.SetParent(parent, false);
        water.AddComponent<StudyCourseWater>().Create(vertices, triangles, 1.5f);
        water.SetActive(true);
    }

    private void Create((float z0, float z1, float x)[] segments)
    {
        List<Vector3> v = new List<Vector3>();
        List<int> t = new List<int>();
        // Each segment becomes a separate flat rectangle at height 0.15, spanning -x..x and
        // z0..z1. For example, (0, 10, 3) gives corners (-3,0.15,0), (-3,0.15,10), (3,0.15,10) and
        // (3,0.15,0).
        foreach ((float z0, float z1, float x) in segments)
        {
            int i = v.Count;
            v.Add(new Vector3(-x, 0.15f, z0));
            v.Add(new Vector3(-x, 0.15f, z1));
            v.Add(new Vector3(x, 0.15f, z1));
            v.Add(new Vector3(x, 0.15f, z0));
            t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }
        Create(v, t, 1.5f);
    }

    private void Create(List<Vector3> v, List<int> t, float waterDepth = 1.5f, bool createBed = true)
    {
        List<Vector2> uv = new List<Vector2>();
        // UVs are local x and z scaled by 0.1, so the texture repeats every 10 units whatever the
        // triangle layout.
        foreach (Vector3 p in v) { uv.Add(new Vector2(p.x * 0.1f, p.z * 0.1f)); }
        mesh = new Mesh { name = "Superficie navegavel procedural" };
        mesh.SetVertices(v);
        mesh.SetTriangles(t, 0);
        mesh.SetUVs(0, uv);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        waterMaterial = new Material(Shader.Find("Study/RecoveredWater"));
        waterMaterial.SetColor("_ShallowColor", new Color(0.035f, 0.61f, 0.76f, 1f));
        waterMaterial.SetColor("_DeepColor", new Color(0.025f, 0.27f, 0.43f, 1f));
        MeshRenderer waterRenderer = gameObject.AddComponent<MeshRenderer>();
        waterRenderer.sharedMaterial = waterMaterial;
        GameObject surface = new GameObject("Superficie fisica da agua");
        surface.transform.SetParent(transform, false);
        surface.layer = 4;
        MeshCollider collider = surface.AddComponent<MeshCollider>();
        collider.sharedMesh = mesh;
        BoxCollider trigger = gameObject.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        // The trigger is lowered one unit and padded by 1 on x and z and by 8 on y. For a flat
        // surface it spans from 3 units above the plane to 5 below it.
        trigger.center = mesh.bounds.center - Vector3.up;
        trigger.size = new Vector3(mesh.bounds.size.x + 1f, mesh.bounds.size.y + 8f, mesh.bounds.size.z + 1f);
        StudyWaterVolume.Ensure(waterRenderer, waterDepth, null);
        TalbeRen.Water.WaterChannel channel = gameObject.AddComponent<TalbeRen.Water.WaterChannel>();
        channel.ConfigureRecoveredSurface(waterRenderer, collider, trigger,
            transform.TransformPoint(new Vector3(0f, 0.15f, 0f)).y);
        if (!createBed) { return; }
        // Instantiate gives a separate mesh, so lowering its vertices by waterDepth leaves the
        // surface mesh unchanged.
        bed = Instantiate(mesh);
        Vector3[] lowered = bed.vertices;
        for (int i = 0; i < lowered.Length; i++) { lowered[i].y -= waterDepth; }
        bed.vertices = lowered;
        bed.RecalculateBounds();
        GameObject floor = new GameObject("Leito do percurso");
        floor.transform.SetParent(transform, false);
        floor.AddComponent<MeshFilter>().sharedMesh = bed;
        bedMaterial = new Material(Shader.Find("Study/RecoveredSurface")) { color = new Color(0.16f, 0.24f, 0.12f) };
        floor.AddComponent<MeshRenderer>().sharedMaterial = bedMaterial;
    }

    private void OnDestroy()
    {
        // Runtime-made meshes and materials are not released with the GameObject, so each one this
        // instance created is destroyed here.
        if (mesh) { Destroy(mesh); }
        if (bed) { Destroy(bed); }
        if (waterMaterial) { Destroy(waterMaterial); }
        if (bedMaterial) { Destroy(bedMaterial); }
    }
}
