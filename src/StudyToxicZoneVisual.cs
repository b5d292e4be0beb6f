using UnityEngine;

/// <summary>
/// The rumble's gas wall: an open cylinder of toxic haze standing on the safe-zone ring, built once
/// at radius 1 and scaled to the zone as it shrinks.
/// </summary>
public sealed class StudyToxicZoneVisual : MonoBehaviour
{
    const int Segments = 96; const float Height = 9f;
    Mesh wall;

    public void Initialize()
    {
        var ring = new StudyForest.Geometry(1);
        for (int i = 0; i < Segments; i++)
        {
            float a0 = i * Mathf.PI * 2 / Segments, a1 = (i + 1) * Mathf.PI * 2 / Segments;
            Vector3 p0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0)), p1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1));
            ring.Tri(p0, p0 + Vector3.up, p1 + Vector3.up, 0); ring.Tri(p0, p1 + Vector3.up, p1, 0);
        }
        wall = ring.Mesh("Parede de gas");
        gameObject.AddComponent<MeshFilter>().sharedMesh = wall;
        gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Study/ToxicGas")) { color = new Color(.55f, .95f, .1f, .35f) };
    }

    public void SetZone(Vector3 center, float radius)
    {
        transform.position = new Vector3(center.x, center.y - 1f, center.z);
        transform.localScale = new Vector3(radius, Height, radius);
    }

    void OnDestroy() { if (wall) Destroy(wall); }
}
