using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Licensed scenery props (trees, rocks, shrubs) from the "OriginalForest" catalog, planted as
/// instances and drawn in batches; no GameObject or collider per prop. A missing catalog plants
/// nothing.
/// </summary>
public sealed class StudyOriginalForest : MonoBehaviour
{
    [System.Serializable]
    public sealed class Model
    {
        public string source; public int category; public Mesh mesh; public Material[] materials;
        /// <summary>How deep the model sits in the water, as a share of its size.</summary>
        public float waterContact;
    }
    /// <summary>Catalog categories; a prop kind passed to Add is its category.</summary>
    public static class Category { public const int Trees = 0, Rocks = 1, Shrubs = 2; }

    sealed class Group { public Model model; public readonly List<StudySceneryInstance> list = new List<StudySceneryInstance>(); public StudySceneryInstance[] instances; public Bounds bounds; }
    Model[][] families = new Model[3][];
    readonly Dictionary<Model, Group> groups = new Dictionary<Model, Group>();
    public int Trees { get; private set; }
    public int Planted { get; private set; }

    public void Initialize()
    {
        StudyOriginalForestCatalog catalog = Resources.Load<StudyOriginalForestCatalog>("OriginalForest");
        Model[] models = catalog && catalog.models != null ? catalog.models : new Model[0];
        for (int kind = 0; kind < families.Length; kind++)
            families[kind] = System.Array.FindAll(models, m => m != null && m.mesh && m.category == kind);
    }

    /// <summary>
    /// Plants one prop of the kind, the model picked by the seed. With a ground probe above zero the
    /// prop is dropped onto this object's MeshCollider from that height; a miss plants nothing.
    /// </summary>
    public void Add(int kind, int seed, Vector3 position, float size, float yawDegrees, float groundProbe)
    {
        if (kind < 0 || kind >= families.Length || families[kind] == null || families[kind].Length == 0) return;
        Model model = families[kind][Mathf.Abs(seed) % families[kind].Length];
        if (groundProbe > 0)
        {
            MeshCollider support = GetComponent<MeshCollider>();
            if (!support || !support.Raycast(new Ray(position + Vector3.up * groundProbe, Vector3.down), out RaycastHit hit, groundProbe * 2)) return;
            position.y = hit.point.y;
        }
        if (!groups.TryGetValue(model, out Group group)) { group = new Group { model = model, bounds = new Bounds(position, Vector3.zero) }; groups.Add(model, group); }
        group.list.Add(new StudySceneryInstance(position, Quaternion.Euler(0, yawDegrees, 0), Vector3.one * size));
        Bounds b = model.mesh.bounds;
        group.bounds.Encapsulate(new Bounds(position + b.center * size, b.size * size * 1.5f));
        group.instances = null;
        Planted++;
        if (kind == Category.Trees) Trees++;
    }

    /// <summary>Moves every planted prop onto the support below it; props off the support stay.</summary>
    public void Ground(MeshCollider support)
    {
        if (!support) return;
        foreach (Group group in groups.Values)
            for (int i = 0; i < group.list.Count; i++)
            {
                StudySceneryInstance item = group.list[i];
                if (!support.Raycast(new Ray(item.position + Vector3.up * 60, Vector3.down), out RaycastHit hit, 200)) continue;
                item.position.y = hit.point.y; group.list[i] = item; group.instances = null;
            }
    }

    void LateUpdate()
    {
        long start = System.Diagnostics.Stopwatch.GetTimestamp();
        try
        {
            if (groups.Count == 0 || !SystemInfo.supportsInstancing || !StudySceneryBatch.Begin(Camera.main)) return;
            foreach (Group group in groups.Values)
            {
                if (group.instances == null) group.instances = group.list.ToArray();
                StudySceneryBatch.Draw(group.model, group.instances, group.bounds, 260f, 1, gameObject.layer, null, null);
            }
        }
        finally { StudyPerformanceWork.Scenery(start); }
    }
}
