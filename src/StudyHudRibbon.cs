/*
 * Builds the vertex mesh for a UI graphic in one of three looks chosen by its flags. RoundStyle
 * draws stacked discs with an optional check mark; MenuStyle draws layered rounded boxes, or a
 * single gradient box when FlatStyle is set; the default draws three slanted hexagon layers. The
 * graphic's color feeds the top layer, while shadows and borders use fixed tones. Each helper
 * appends a centre vertex plus a ring and fans triangles from vh.currentVertCount, so shapes stack
 * in call order, with later ones drawn over earlier ones.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasRenderer))]
public sealed class StudyHudRibbon : MaskableGraphic
{
    /// <summary>
    /// The flags are read only during OnPopulateMesh, so changing them needs a mesh rebuild such as
    /// SetVerticesDirty before it shows.
    /// </summary>
    public bool MenuStyle, RoundStyle, Selected, Swatch, SubtleStyle, FlatStyle, BlueSelection, PreviewOnly;

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        Rect r = GetPixelAdjustedRect();
        if (RoundStyle)
        {
            float outer = Mathf.Min(r.width, r.height) * .5f;
            // The outer ring is gold when Selected and dark otherwise; each following disc is 2 px
            // smaller, leaving 2 px rings visible.
            Disc(vh, r.center, outer, Selected ? new Color(1f, .82f, .16f) : new Color(.02f, .08f, .16f));
            Disc(vh, r.center, outer - 2f, new Color(.16f, .31f, .46f));
            GradientDisc(vh, r.center, outer - 4f, color);
            // PreviewOnly suppresses the check mark even when selected.
            if (Selected && !PreviewOnly)
            {
                Vector2 c = r.center;
                if (Swatch)
                {
                    // Swatch moves a small badge to the lower right, 0.65×outer along each axis
                    // (about 0.92×outer from the centre), so it overlaps the rim.
                    c += new Vector2(outer * .65f, -outer * .65f);
                    Disc(vh, c, 13f, new Color(.02f, .08f, .16f));
                    Disc(vh, c, 11f, new Color(1f, .82f, .16f));
                    Line(vh, c + new Vector2(-5, 0), c + new Vector2(-1, -4));
                    Line(vh, c + new Vector2(-1, -4), c + new Vector2(6, 5));
                }
                else
                {
                    // Without Swatch, a larger check mark is centred on the disc.
                    Line(vh, c + new Vector2(-10, 0), c + new Vector2(-2, -8));
                    Line(vh, c + new Vector2(-2, -8), c + new Vector2(13, 11));
                }
            }
        }
        else if (MenuStyle)
        {
            if (FlatStyle)
            {
                RoundedBox(vh, r, color, true);
                return;
            }
            // Layers: a shadow box shifted 4 px down, a dark rim, a border inset 2 px, then the
            // gradient face inset 4 px.
            RoundedBox(vh, new Rect(r.x, r.y - 4f, r.width, r.height), new Color(.01f, .035f, .075f, color.a), false);
            RoundedBox(vh, r, new Color(.01f, .05f, .105f, color.a), false);
            // The border is blue or gold when Selected; otherwise it is pale yellow for warm
            // colors (r > .8, b < .5), or else dark or bright blue depending on SubtleStyle.
            RoundedBox(vh, new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f), Selected ? (BlueSelection ? new Color(.12f, .72f, 1f, color.a) : new Color(1f, .82f, .16f, color.a)) : (color.r > .8f && color.b < .5f ? new Color(1f, .95f, .48f, color.a) : (SubtleStyle ? new Color(.075f, .24f, .42f, color.a) : new Color(.10f, .54f, .85f, color.a))), false);
            RoundedBox(vh, new Rect(r.x + 4f, r.y + 4f, r.width - 8f, r.height - 8f), color, true);
        }
        else
        {
            // Default look: a shadow 5 px lower at 80% alpha, a dark plate, then the colored face
            // inset 3 px.
            Fill(vh, new Rect(r.x, r.y - 5f, r.width, r.height), new Color(.015f, .07f, .10f, color.a * .8f));
            Fill(vh, r, new Color(.025f, .12f, .15f, color.a));
            Fill(vh, new Rect(r.x + 3f, r.y + 3f, r.width - 6f, r.height - 6f), color);
        }
    }
    private static void RoundedBox(VertexHelper vh, Rect r, Color tint, bool gradient = false)
    {
        // The corner radius is at most 12 and at most 23% of the shorter side; for example, a box
        // 40 px tall gets 9.2.
        float backRadius = Mathf.Min(12f, Mathf.Min(r.width, r.height) * .23f);
        int center = vh.currentVertCount;
        vh.AddVert(r.center, tint, Vector2.zero);
        // Corners run top-right, bottom-right, bottom-left, top-left, each a 90° arc in seven 15°
        // steps, giving 28 rim vertices swept clockwise; the modulo closes the fan back to the
        // first one.
        for (int corner = 0; corner < 4; corner++)
        {
            float cx = corner < 2 ? r.xMax - backRadius : r.xMin + backRadius;
            float cy = corner == 0 || corner == 3 ? r.yMax - backRadius : r.yMin + backRadius;
            for (int step = 0; step <= 6; step++)
            {
                float a = (90 - corner * 90 - step * 15) * Mathf.Deg2Rad;
                Vector2 p = new Vector2(cx + Mathf.Cos(a) * backRadius, cy + Mathf.Sin(a) * backRadius);
                Color c = tint;
                if (gradient)
                {
                    float t = Mathf.InverseLerp(r.yMin, r.yMax, p.y);
                    // The vertical gradient gives warm tints a fixed amber-to-yellow ramp; other
                    // tints go from about 82–90% at the bottom to 107–112% (capped at 1) at the
                    // top. The centre vertex keeps the plain tint.
                    c = tint.r > .8f && tint.g > .5f && tint.b < .5f ? Color.Lerp(new Color(1, .69f, .035f, tint.a), new Color(1, .88f, .2f, tint.a), t) : Color.Lerp(new Color(tint.r * .82f, tint.g * .86f, tint.b * .9f, tint.a), new Color(Mathf.Min(1, tint.r * 1.07f), Mathf.Min(1, tint.g * 1.09f), Mathf.Min(1, tint.b * 1.12f), tint.a), t);
                    // Very dark tints are replaced by a navy ramp that is 70% vertical and 30%
                    // horizontal, lighter toward the left edge.
                    if (tint.r < .08f && tint.b < .4f)
                    {
                        c = Color.Lerp(new Color(.012f, .065f, .14f, tint.a), new Color(.025f, .16f, .33f, tint.a), Mathf.Clamp01(t * .7f + Mathf.InverseLerp(r.xMax, r.xMin, p.x) * .3f));
                    }
                }
                vh.AddVert(p, c, Vector2.zero);
            }
        }
        for (int i = 0; i < 28; i++)
            vh.AddTriangle(center, center + 1 + ((i + 1) % 28), center + 1 + i);
    }
    private static void GradientDisc(VertexHelper vh, Vector2 center, float radius, Color tint)
    {
        int c = vh.currentVertCount;
        vh.AddVert(center, tint, Vector2.zero);
        // 48 segments of 7.5°; shade is sin(angle), so the rim runs from 75% of the tint at the
        // bottom to 122% at the top.
        for (int i = 0; i < 48; i++)
        {
            float a = i * Mathf.PI / 24, shade = Mathf.Sin(a);
            Color shaded = Color.Lerp(new Color(tint.r * .75f, tint.g * .75f, tint.b * .75f, tint.a), new Color(Mathf.Min(1, tint.r * 1.22f), Mathf.Min(1, tint.g * 1.22f), Mathf.Min(1, tint.b * 1.22f), tint.a), (shade + 1f) * .5f);
            vh.AddVert(center + new Vector2(Mathf.Cos(a), shade) * radius, shaded, Vector2.zero);
        }
        for (int i = 0; i < 48; i++) vh.AddTriangle(c, c + 1 + i, c + 1 + ((i + 1) % 48));
    }
    private static void Disc(VertexHelper vh, Vector2 center, float radius, Color tint)
    {
        int c = vh.currentVertCount;
        vh.AddVert(center, tint, Vector2.zero);
        // A flat disc of 32 segments in a single color.
        for (int i = 0; i < 32; i++)
        {
            float a = i * Mathf.PI / 16;
            vh.AddVert(center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius, tint, Vector2.zero);
        }
        for (int i = 0; i < 32; i++) vh.AddTriangle(c, c + 1 + ((i + 1) % 32), c + 1 + i);
    }
    private static void Line(VertexHelper v, Vector2 a, Vector2 b)
    {
        // Each end is offset 2.5 px along the perpendicular, giving a quad 5 px wide in a fixed
        // dark color.
        Vector2 d = new Vector2(-(b - a).y, (b - a).x).normalized * 2.5f;
        int c = v.currentVertCount;
        Color x = new Color(.02f, .07f, .15f);
        v.AddVert(a - d, x, Vector2.zero); v.AddVert(a + d, x, Vector2.zero); v.AddVert(b + d, x, Vector2.zero); v.AddVert(b - d, x, Vector2.zero);
        v.AddTriangle(c, c + 1, c + 2); v.AddTriangle(c + 2, c + 3, c);
    }
    /// <summary>
    /// An axis-aligned quad split into two triangles along the min-to-max diagonal.
    /// </summary>
    private static void Box(VertexHelper v, Rect r, Color t)
    {
        int c = v.currentVertCount;
        v.AddVert(new Vector2(r.xMin, r.yMin), t, Vector2.zero); v.AddVert(new Vector2(r.xMin, r.yMax), t, Vector2.zero);
        v.AddVert(new Vector2(r.xMax, r.yMax), t, Vector2.zero); v.AddVert(new Vector2(r.xMax, r.yMin), t, Vector2.zero);
        v.AddTriangle(c, c + 1, c + 2); v.AddTriangle(c + 2, c + 3, c);
    }
    private static void Fill(VertexHelper v, Rect rect, Color tint)
    {
        // Slant is at most 18, 20% of the width and 24% of the height, and shears the left and
        // right edges; the other two corners get fixed 7 px chamfers. For example, a 200×50 rect
        // gives a slant of 12.
        float slant = Mathf.Min(18f, Mathf.Min(rect.width * .20f, rect.height * .24f));
        Vector2[] points =
        {
            new Vector2(rect.x + slant, rect.y), new Vector2(rect.xMax - 7f, rect.y),
            new Vector2(rect.xMax, rect.y + 7f), new Vector2(rect.xMax - slant, rect.yMax),
            new Vector2(rect.x + 7f, rect.yMax), new Vector2(rect.x, rect.yMax - 7f)
        };
        int c = v.currentVertCount;
        // The centre vertex carries UV (0.5, 0.5), and the rim vertices use zero.
        v.AddVert(rect.center, tint, Vector2.one * .5f);
        foreach (Vector2 p in points) v.AddVert(p, tint, Vector2.zero);
        for (int i = 0; i < points.Length; i++) v.AddTriangle(c, c + 1 + ((i + 1) % points.Length), c + 1 + i);
    }
}
