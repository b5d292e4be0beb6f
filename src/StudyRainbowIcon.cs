using UnityEngine;
using UnityEngine.UI;

/// <summary>Code-owned rainbow emblem: concentric half-ring bands in the rainbow effect's colours.</summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class StudyRainbowIcon : MaskableGraphic
{
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        Rect r = rectTransform.rect;
        // The arc stands on the bottom edge; the outer radius fits both the width and the height.
        Vector2 centre = new Vector2(r.center.x, r.yMin);
        float outer = Mathf.Min(r.width * .5f, r.height), band = outer * .1f;
        const int bands = 6, steps = 16;
        for (int b = 0; b < bands; b++)
        {
            Color c = StudyGasCosmetics.SampleColor(StudyGasCosmetics.Rainbow, b / (float)bands); c.a *= color.a;
            float r0 = outer - (b + 1) * band, r1 = outer - b * band;
            int start = mesh.currentVertCount;
            for (int s = 0; s <= steps; s++)
            {
                float a = Mathf.PI * s / steps; Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                mesh.AddVert(centre + d * r0, c, Vector2.zero); mesh.AddVert(centre + d * r1, c, Vector2.zero);
            }
            for (int s = 0; s < steps; s++)
            {
                int i = start + s * 2;
                mesh.AddTriangle(i, i + 1, i + 3); mesh.AddTriangle(i, i + 3, i + 2);
            }
        }
    }
}
