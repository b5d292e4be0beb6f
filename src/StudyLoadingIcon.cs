using UnityEngine;
using UnityEngine.UI;

/// <summary>Search indicator: a three-quarter ring that turns once a second.</summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class StudyLoadingIcon : MaskableGraphic
{
    void Update()
    {
        // Unscaled time keeps it turning while the game is paused.
        rectTransform.localRotation = Quaternion.Euler(0, 0, -360f * Mathf.Repeat(Time.unscaledTime, 1f));
    }
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        Rect r = rectTransform.rect;
        float outer = Mathf.Min(r.width, r.height) * .5f, inner = outer * .72f;
        const int steps = 24;
        for (int s = 0; s <= steps; s++)
        {
            // The tail fades out, so the direction of the turn reads at a glance.
            float a = Mathf.PI * 1.5f * s / steps; Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            Color c = color; c.a *= s / (float)steps;
            mesh.AddVert(r.center + d * inner, c, Vector2.zero); mesh.AddVert(r.center + d * outer, c, Vector2.zero);
        }
        for (int s = 0; s < steps; s++) { int i = s * 2; mesh.AddTriangle(i, i + 1, i + 3); mesh.AddTriangle(i, i + 3, i + 2); }
    }
}
