using TalbeRen.Water;
using UnityEngine;

/// <summary>
/// Gives a water surface a body: its outer edges drop as walls to the set depth under the surface,
/// in a child drawn with the water volume material, so the water doesn't look paper thin from the
/// side.
/// </summary>
public sealed class StudyWaterVolume : MonoBehaviour
{
    public float Depth { get; private set; }
    WaterChannel owner;
    GameObject body; Mesh mesh;

    public static StudyWaterVolume Ensure(Renderer surface, float depth, WaterChannel owner)
    {
        if (!surface) return null;
        StudyWaterVolume volume = surface.GetComponent<StudyWaterVolume>();
        if (!volume) volume = surface.gameObject.AddComponent<StudyWaterVolume>();
        volume.owner = owner;
        volume.SetDepth(depth);
        return volume;
    }

    public void SetDepth(float depth)
    {
        Depth = Mathf.Max(0f, depth);
        MeshFilter filter = GetComponent<MeshFilter>();
        if (!filter || !filter.sharedMesh || !filter.sharedMesh.isReadable) return;
        var walls = new StudyForest.Geometry(1);
        Vector3 down = transform.InverseTransformVector(Vector3.down * Depth);
        foreach (var edge in StudyBankCollision.OuterEdges(filter.sharedMesh.vertices, filter.sharedMesh.triangles))
        {
            Vector3 a = edge.Key, b = edge.Value;
            walls.Tri(a, b, b + down, 0); walls.Tri(a, b + down, a + down, 0);
        }
        if (mesh) Destroy(mesh);
        mesh = walls.Mesh("Volume de agua");
        if (!body)
        {
            body = new GameObject("Volume de agua");
            body.transform.SetParent(transform, false);
            body.AddComponent<MeshFilter>();
            Material material = new Material(Shader.Find("Study/WaterVolume"));
            StudyWaterAppearance.Apply(material);
            body.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
        body.GetComponent<MeshFilter>().sharedMesh = mesh;
    }

    void OnDestroy() { if (mesh) Destroy(mesh); }
}
