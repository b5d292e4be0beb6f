/*
 * Fills its rect with a horizontal gradient in one dark blue that fades from nearly opaque on the
 * left to almost clear on the right.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasRenderer))]
public sealed class StudyMenuBackdrop : MaskableGraphic
{
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        Rect r = rectTransform.rect;
        // Four vertical edges at 0, 29, 56 and 100 percent of the width make three quads, and
        // vertex colours interpolate across each one.
        float[] steps = { 0f, .29f, .56f, 1f };
        float[] alpha = { .98f, .94f, .38f, .08f };
        for (int i = 0; i < 4; i++)
        {
            float x = Mathf.Lerp(r.xMin, r.xMax, steps[i]);
            Color color = new Color(.025f, .100f, .140f, alpha[i]);
            mesh.AddVert(new Vector2(x, r.yMin), color, Vector2.zero);
            mesh.AddVert(new Vector2(x, r.yMax), color, Vector2.zero);
            if (i > 0)
            {
                // Each column adds a bottom and then a top vertex, so for i = 1 vertices 0,1 and
                // 2,3 form the left and right edges covered by the two triangles.
                int a = (i - 1) * 2;
                mesh.AddTriangle(a, a + 1, a + 3);
                mesh.AddTriangle(a + 3, a + 2, a);
            }
        }
    }
}
