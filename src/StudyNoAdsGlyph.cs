/*
 * Builds a prohibition sign over a play button entirely from generated triangles, with no image. A
 * dark-framed light box holds a blue play triangle, and a red ring and a red diagonal bar are
 * drawn over it. Every point is given in units of the rect's shorter side around its centre, so
 * the sign stays square and centred in any rect.
 */
using UnityEngine;
using UnityEngine.UI;

// Símbolo sem fragmentos PNG: o anel vermelho, a barra diagonal e o botão preenchem o mesmo retângulo.
[RequireComponent(typeof(CanvasRenderer))]
public sealed class StudyNoAdsGlyph : MaskableGraphic
{
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        var ink = new Color(0.025f, 0.10f, 0.22f);
        var paper = new Color(0.96f, 0.99f, 1f);
        var red = new Color(1f, 0.24f, 0.23f);
        // Each dark shape is added before the coloured shape it frames, so the later, narrower
        // shape covers its middle and leaves a dark outline.
        Box(mesh, new Vector2(-.38f, -.27f), new Vector2(.38f, .27f), ink);
        Box(mesh, new Vector2(-.33f, -.22f), new Vector2(.33f, .22f), paper);
        Quad(mesh, new[] { new Vector2(-.08f, -.13f), new Vector2(-.08f, .13f), new Vector2(.16f, 0f) }, new Color(.03f, .40f, .75f));
        Ring(mesh, .45f, .13f, ink);
        Ring(mesh, .45f, .085f, red);
        Stroke(mesh, new Vector2(-.33f, -.33f), new Vector2(.33f, .33f), .16f, ink);
        Stroke(mesh, new Vector2(-.33f, -.33f), new Vector2(.33f, .33f), .095f, red);
    }

    Vector2 Scale(Vector2 p)
    {
        // Example: a 200x100 rect gives side 100, so the point (.45, 0) lands 45 units right of
        // the rect's centre.
        float side = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height);
        return rectTransform.rect.center + p * side;
    }

    void Quad(VertexHelper mesh, Vector2[] points, Color tint)
    {
        int first = mesh.currentVertCount;
        foreach (var point in points) mesh.AddVert(Scale(point), tint, Vector2.zero);
        // Fans triangles out from the first vertex, which suits convex outlines: three points give
        // one triangle and a box gives two.
        for (int i = 1; i < points.Length - 1; i++) mesh.AddTriangle(first, first + i, first + i + 1);
    }

    void Box(VertexHelper mesh, Vector2 min, Vector2 max, Color tint)
    {
        Quad(mesh, new[] { min, new Vector2(min.x, max.y), max, new Vector2(max.x, min.y) }, tint);
    }

    void Ring(VertexHelper mesh, float radius, float width, Color tint)
    {
        const int Slices = 64;
        for (int i = 0; i < Slices; i++)
        {
            float a0 = i * Mathf.PI * 2 / Slices, a1 = (i + 1) * Mathf.PI * 2 / Slices;
            var d0 = new Vector2(Mathf.Cos(a0), Mathf.Sin(a0));
            var d1 = new Vector2(Mathf.Cos(a1), Mathf.Sin(a1));
            // Each of the 64 slices is a quad between radius minus half the width and radius plus
            // half the width.
            Quad(mesh, new[] { d0 * (radius - width * .5f), d0 * (radius + width * .5f), d1 * (radius + width * .5f), d1 * (radius - width * .5f) }, tint);
        }
    }

    void Stroke(VertexHelper mesh, Vector2 a, Vector2 b, float width, Color tint)
    {
        // The perpendicular to a→b is scaled to half the width, so the bar is the full width thick
        // and centred on the line.
        var normal = new Vector2(-(b - a).y, (b - a).x).normalized * width * .5f;
        Quad(mesh, new[] { a - normal, a + normal, b + normal, b - normal }, tint);
    }
}
