using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Rounded avatar frame. With Border it draws a ring along the edge; without, a filled rounded
/// square that serves as the photo's mask.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class StudyAvatarFrameGraphic : MaskableGraphic
{
    public bool Border = true;
    public float Radius = 10;
    const float Thickness = 4;

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        Rect r = rectTransform.rect;
        float radius = Mathf.Clamp(Radius, 0, Mathf.Min(r.width, r.height) * .5f);
        Vector2[] outer = Outline(r, radius);
        if (!Border)
        {
            mesh.AddVert(r.center, color, Vector2.zero);
            foreach (Vector2 p in outer) mesh.AddVert(p, color, Vector2.zero);
            for (int i = 0; i < outer.Length; i++) mesh.AddTriangle(0, 1 + i, 1 + (i + 1) % outer.Length);
            return;
        }
        // The inner edge is the same outline shrunk by the thickness, so the ring keeps its width.
        Rect inside = new Rect(r.x + Thickness, r.y + Thickness, r.width - Thickness * 2, r.height - Thickness * 2);
        Vector2[] inner = Outline(inside, Mathf.Max(0, radius - Thickness));
        for (int i = 0; i < outer.Length; i++) { mesh.AddVert(outer[i], color, Vector2.zero); mesh.AddVert(inner[i], color, Vector2.zero); }
        for (int i = 0; i < outer.Length; i++)
        {
            int a = i * 2, b = (i + 1) % outer.Length * 2;
            mesh.AddTriangle(a, a + 1, b + 1); mesh.AddTriangle(a, b + 1, b);
        }
    }

    /// <summary>Eight points per corner, anticlockwise from the bottom-right corner.</summary>
    static Vector2[] Outline(Rect r, float radius)
    {
        const int steps = 8;
        var points = new Vector2[steps * 4];
        Vector2[] centres = { new Vector2(r.xMax - radius, r.yMin + radius), new Vector2(r.xMax - radius, r.yMax - radius),
            new Vector2(r.xMin + radius, r.yMax - radius), new Vector2(r.xMin + radius, r.yMin + radius) };
        for (int corner = 0; corner < 4; corner++)
            for (int s = 0; s < steps; s++)
            {
                float a = (corner - 1) * Mathf.PI * .5f + Mathf.PI * .5f * s / (steps - 1);
                points[corner * steps + s] = centres[corner] + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius;
            }
        return points;
    }
}
