/*
 * Generates an arena's shoreline and four islands from a variant number, tests whether points lie
 * in water, picks team spawn points and triangulates the water region into a mesh. Outlines is the
 * shared source: Spawn and BuildWater each rebuild it from the variant, and Water treats the first
 * loop as the outer boundary and the others as holes. BuildWater cuts the region into vertical
 * strips at every outline x and fills each strip between paired edge crossings. It then splits
 * triangles so that vertices on shared strip borders join up, and hands the mesh to
 * StudyCourseWater.Surface.
 */
using System.Collections.Generic;
using UnityEngine;

public static class StudyArenaLayout
{
    /// <summary>
    /// Equals 145 + 18 + 13 + 9, the largest radius the outer loop's formula can reach.
    /// </summary>
    public const float InitialGasRadius = 185f;

    /// <summary>
    /// An outline edge that crosses a strip, where mid is the edge's z at the strip's middle x.
    /// </summary>
    private struct Crossing
    {
        public Vector3 a, b;
        public float mid;
        /// <summary>
        /// Extends the edge's line to any x; it is unclamped so both strip borders get a z even
        /// when the edge ends inside the strip.
        /// </summary>
        public float At(float x) => Mathf.LerpUnclamped(a.z, b.z, (x - a.x) / (b.x - a.x));
    }

    /// <summary>
    /// Returns five closed loops at height 0.15. Loop 0 is the outer shore: 192 points around
    /// radius 145, varied by three harmonics whose phases depend on variant, with z scaled by 0.83.
    /// Loops 1 to 4 are 48-point island ellipses with a 10 percent wobble that ignore variant.
    /// </summary>
    public static List<Vector3>[] Outlines(int variant)
    {
        List<Vector3>[] loops = new List<Vector3>[5];
        loops[0] = new List<Vector3>();
        for (int i = 0; i < 192; i++)
        {
            float angle = i * Mathf.PI * 2f / 192f;
            float radius = 145f + 18f * Mathf.Sin(angle * 2f + 0.4f + variant) + 13f * Mathf.Sin(angle * 3f + variant * 0.7f) + 9f * Mathf.Cos(angle * 5f - 0.3f);
            loops[0].Add(new Vector3(Mathf.Cos(angle) * radius, 0.15f, Mathf.Sin(angle) * radius * 0.83f));
        }
        Vector3[] centers = { new Vector3(-45f, 0f, 32f), new Vector3(44f, 0f, -36f), new Vector3(62f, 0f, 47f), new Vector3(-25f, 0f, -55f) };
        Vector2[] radii = { new Vector2(17f, 12f), new Vector2(14f, 10f), new Vector2(10f, 14f), new Vector2(11f, 8f) };
        for (int island = 0; island < 4; island++)
        {
            loops[island + 1] = new List<Vector3>();
            for (int i = 0; i < 48; i++)
            {
                float angle = i * Mathf.PI * 2f / 48f;
                float wobble = 1f + 0.1f * Mathf.Sin(angle * 3f + island);
                loops[island + 1].Add(centers[island] + new Vector3(Mathf.Cos(angle) * radii[island].x * wobble, 0.15f, Mathf.Sin(angle) * radii[island].y * wobble));
            }
        }
        return loops;
    }

    /// <summary>
    /// Uses an even-odd ray cast along +x in the XZ plane and ignores y; the straddle test also
    /// skips horizontal edges before the division.
    /// </summary>
    public static bool Inside(List<Vector3> polygon, Vector3 p)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            Vector3 a = polygon[i], b = polygon[j];
            if ((a.z > p.z) != (b.z > p.z) && p.x < (b.x - a.x) * (p.z - a.z) / (b.z - a.z) + a.x) inside = !inside;
        }
        return inside;
    }

    public static bool Water(List<Vector3>[] loops, Vector3 p)
    {
        if (!Inside(loops[0], p)) return false;
        for (int i = 1; i < loops.Length; i++) if (Inside(loops[i], p)) return false;
        return true;
    }

    /// <summary>
    /// Tries points on a ray whose angle divides the circle by ArenaTeams plus 0.12 radians, at
    /// radii from 93 down to 57 in steps of 4 (ten tries), with z scaled by 0.82. It returns the
    /// first point whose eight neighbours 5 units away are all water, or the origin when none
    /// qualifies.
    /// </summary>
    public static Vector3 Spawn(int team, int variant)
    {
        List<Vector3>[] loops = Outlines(variant);
        float angle = team * Mathf.PI * 2f / StudyGameModes.ArenaTeams + 0.12f;
        for (float radius = 93f; radius >= 55f; radius -= 4f)
        {
            Vector3 point = new Vector3(Mathf.Cos(angle) * radius, 1.5f, Mathf.Sin(angle) * radius * 0.82f);
            bool clear = true;
            for (int i = 0; i < 8 && clear; i++)
            {
                float around = i * Mathf.PI / 4f;
                clear = Water(loops, point + new Vector3(Mathf.Cos(around), 0f, Mathf.Sin(around)) * 5f);
            }
            if (clear) return point;
        }
        return new Vector3(0f, 1.5f, 0f);
    }

    public static void BuildWater(Transform root, int variant)
    {
        List<Vector3>[] loops = Outlines(variant);
        List<float> columns = new List<float>();
        foreach (List<Vector3> loop in loops) foreach (Vector3 p in loop) columns.Add(p.x);
        columns.Sort();
        // Merges columns closer than 0.0001 so that no strip has zero width.
        for (int i = columns.Count - 1; i > 0; i--) if (columns[i] - columns[i - 1] < 0.0001f) columns.RemoveAt(i);
        List<Vector3> vertices = new List<Vector3>();
        List<int> triangles = new List<int>();
        Dictionary<Vector2Int, int> table = new Dictionary<Vector2Int, int>();
        // Welds vertices whose x and z match after rounding to thousandths.
        System.Func<float, float, int> vertex = (x, z) => {
            Vector2Int key = new Vector2Int(Mathf.RoundToInt(x * 1000f), Mathf.RoundToInt(z * 1000f));
            int found;
            if (table.TryGetValue(key, out found)) return found;
            found = vertices.Count;
            table.Add(key, found);
            vertices.Add(new Vector3(x, 0.15f, z));
            return found;
        };
        for (int index = 0; index < columns.Count - 1; index++)
        {
            float left = columns[index], right = columns[index + 1];
            float middle = (left + right) * 0.5f;
            List<Crossing> crossings = new List<Crossing>();
            foreach (List<Vector3> loop in loops)
                for (int point = 0; point < loop.Count; point++)
                {
                    Vector3 a = loop[point], b = loop[(point + 1) % loop.Count];
                    // Keeps only edges that cross the strip's middle line; once sorted by z,
                    // consecutive pairs bound water under the even-odd rule, because the islands
                    // lie inside the outer loop.
                    if ((a.x < middle) == (b.x < middle)) continue;
                    crossings.Add(new Crossing { a = a, b = b, mid = Mathf.LerpUnclamped(a.z, b.z, (middle - a.x) / (b.x - a.x)) });
                }
            crossings.Sort((a, b) => a.mid.CompareTo(b.mid));
            for (int pair = 0; pair + 1 < crossings.Count; pair += 2)
            {
                Crossing low = crossings[pair], high = crossings[pair + 1];
                int a = vertex(left, low.At(left)), b = vertex(left, high.At(left));
                int c = vertex(right, high.At(right)), d = vertex(right, low.At(right));
                // Each water span becomes a quad a-b-c-d running from left-low through left-high
                // and right-high to right-low; when welded corners pinch it, the degenerate
                // triangle is dropped.
                if (a != b && b != c && a != c) triangles.AddRange(new[] { a, b, c });
                if (a != c && c != d && a != d) triangles.AddRange(new[] { a, c, d });
            }
        }
        // Groups vertex indices by rounded x and sorts each group by z, so every column lists its
        // vertices in ascending z.
        Dictionary<int, List<int>> columnsByX = new Dictionary<int, List<int>>();
        for (int index = 0; index < vertices.Count; index++)
        {
            int key = Mathf.RoundToInt(vertices[index].x * 1000f);
            List<int> found;
            if (!columnsByX.TryGetValue(key, out found)) { found = new List<int>(); columnsByX.Add(key, found); }
            found.Add(index);
        }
        foreach (List<int> found in columnsByX.Values) found.Sort((a, b) => vertices[a].z.CompareTo(vertices[b].z));
        List<int> repaired = new List<int>();
        // A strip border can hold vertices from the neighbouring strip inside a triangle's
        // vertical edge, so the first such edge is split at them and fanned from the opposite
        // corner, making both sides share edges. Reversing the column keeps the fan in the edge's
        // original direction and so preserves the winding.
        for (int index = 0; index < triangles.Count; index += 3)
        {
            int[] triangle = { triangles[index], triangles[index + 1], triangles[index + 2] };
            bool continued = false;
            for (int edge = 0; edge < 3; edge++)
            {
                int first = triangle[edge], second = triangle[(edge + 1) % 3], other = triangle[(edge + 2) % 3];
                if (Mathf.Abs(vertices[first].x - vertices[second].x) > 0.0001f) continue;
                List<int> column = new List<int>();
                float low = Mathf.Min(vertices[first].z, vertices[second].z), high = Mathf.Max(vertices[first].z, vertices[second].z);
                foreach (int candidate in columnsByX[Mathf.RoundToInt(vertices[first].x * 1000f)])
                    if (vertices[candidate].z >= low - 0.0001f && vertices[candidate].z <= high + 0.0001f) column.Add(candidate);
                if (vertices[first].z > vertices[second].z) column.Reverse();
                for (int step = 0; step < column.Count - 1; step++) repaired.AddRange(new[] { column[step], column[step + 1], other });
                continued = true;
                break;
            }
            if (!continued) repaired.AddRange(triangle);
        }
        StudyCourseWater.Surface(root, vertices, repaired);
    }
}
