/*
 * Cuts a foam surface into patches that lie on each overlapping water channel's top surface. Build
 * gathers foam triangles in world space, either from the source mesh or from the fallback box's
 * centre plane. It then clips each of them in XZ against every upward-facing triangle of each
 * channel's surface. The pieces are lifted onto the surface height and stored in owner space,
 * giving one Patch mesh per channel. Extra UV sets carry each piece's source-triangle corners and
 * barycentric weights.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TalbeRen.Water;

/// <summary>Clips the original foam surface to the water channels' surfaces.</summary>
public static class StudyCurrentSurface
{
    public const float Lift = .018f;

    private struct Vertex
    {
        public Vector3 p; public Vector2 uv;
        public Vertex(Vector3 p, Vector2 uv) { this.p = p; this.uv = uv; }
    }
    private struct Face
    {
        public Vertex a, b, c; public Vector3 min, max;
        public Face(Vertex a, Vertex b, Vertex c)
        {
            this.a = a; this.b = b; this.c = c;
            min = Vector3.Min(a.p, Vector3.Min(b.p, c.p)); max = Vector3.Max(a.p, Vector3.Max(b.p, c.p));
        }
    }
    /// <summary>
    /// This is a two-dimensional cross product in the XZ plane. Its sign tells which side of a line
    /// a point lies on, and its size is twice the triangle area.
    /// </summary>
    private static float Cross(Vector3 a, Vector3 b) { return a.x * b.z - a.z * b.x; }

    /// <summary>
    /// One Sutherland–Hodgman pass keeps the part of the polygon where Cross(b - a, p - a) * sign
    /// is not negative. It adds an interpolated vertex, position and UV, wherever an edge crosses
    /// the line; for example, before 2 and after -1 give t = 2/3.
    /// </summary>
    private static void Clip(List<Vertex> input, List<Vertex> output, Vector3 a, Vector3 b, float sign)
    {
        output.Clear();
        if (input.Count == 0) { return; }
        Vertex previous = input[input.Count - 1];
        float before = Cross(b - a, previous.p - a) * sign;
        foreach (Vertex current in input)
        {
            float after = Cross(b - a, current.p - a) * sign;
            if (before >= 0 != after >= 0)
            {
                float t = before / (before - after);
                output.Add(new Vertex(Vector3.LerpUnclamped(previous.p, current.p, t), Vector2.LerpUnclamped(previous.uv, current.uv, t)));
            }
            if (after >= 0f) { output.Add(current); }
            previous = current; before = after;
        }
    }

    public sealed class Patch { public Mesh mesh; public WaterChannel channel; }

    /// <summary>Builds one clipped foam patch per water channel that overlaps the source surface.</summary>
    public static List<Patch> Build(MeshFilter source, BoxCollider fallback, Transform owner)
    {
        Vertex V(float rx, float rz)
        {
            // Maps rx and rz in 0..1 onto the box's plane through its center, using the same
            // values as UVs.
            return new Vertex(fallback.transform.TransformPoint(fallback.center + new Vector3((rx - .5f) * fallback.size.x, 0f, (rz - .5f) * fallback.size.z)), new Vector2(rx, rz));
        }
        List<Face> foam = new List<Face>();
        if (source && source.sharedMesh)
        {
            Mesh sourceMesh = source.sharedMesh; Vector3[] vertices = sourceMesh.vertices; Vector2[] uvs = sourceMesh.uv; int[] triangles = sourceMesh.triangles;
            for (int i = 0; i < vertices.Length; i++) { vertices[i] = source.transform.TransformPoint(vertices[i]); }
            for (int i = 0; i < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                foam.Add(new Face(new Vertex(vertices[a], uvs[a]), new Vertex(vertices[b], uvs[b]), new Vertex(vertices[c], uvs[c])));
            }
        }
        else if (fallback)
        {
            Vertex a0 = V(0, 0), b0 = V(1, 0), c0 = V(0, 1), d0 = V(1, 1);
            foam.Add(new Face(a0, b0, c0)); foam.Add(new Face(b0, d0, c0));
        }

        List<Patch> patches = new List<Patch>();
        if (foam.Count == 0) { return patches; }
        // The overall XZ extent of the foam lets channels and surface triangles that cannot
        // overlap it be skipped.
        Vector3 min = foam[0].min, max = foam[0].max;
        foreach (Face face in foam) { min = Vector3.Min(min, face.min); max = Vector3.Max(max, face.max); }
        // These two buffers are swapped between the three Clip passes; clipping a triangle by
        // three lines leaves at most six vertices.
        List<Vertex> input = new List<Vertex>(8), output = new List<Vertex>(8);
        foreach (WaterChannel channel in WaterSystem.Channels)
        {
            if (!channel) { continue; }
            MeshCollider hull = channel.SurfaceCollider;
            // A hull whose mesh is missing or unreadable is skipped, because its vertices and
            // triangles are read below.
            if (hull && !(hull.sharedMesh && hull.sharedMesh.isReadable)) { continue; }
            Bounds reach = channel.DecorationBounds;
            if (reach.max.x < min.x || reach.min.x > max.x || reach.max.z < min.z || reach.min.z > max.z) { continue; }
            Vector3[] triangleVertices; int[] indices;
            bool visual = channel.TryCopyVisualSurface(out triangleVertices, out indices);
            // Surface triangles come from the channel's visual copy, otherwise from the
            // world-space hull mesh, otherwise from a flat quad at WaterY covering the decoration
            // bounds.
            if (!visual && hull)
            {
                triangleVertices = hull.sharedMesh.vertices;
                for (int v = 0; v < triangleVertices.Length; v++) { triangleVertices[v] = hull.transform.TransformPoint(triangleVertices[v]); }
                indices = hull.sharedMesh.triangles;
            }
            else if (!visual)
            {
                float surface = channel.WaterY;
                triangleVertices = new Vector3[]
                {
                    new Vector3(reach.min.x, surface, reach.min.z), new Vector3(reach.max.x, surface, reach.min.z),
                    new Vector3(reach.min.x, surface, reach.max.z), new Vector3(reach.max.x, surface, reach.max.z)
                };
                indices = new[] { 0, 2, 1, 1, 2, 3 };
            }
            List<Vector3> vertices = new List<Vector3>(); List<Vector2> uv0 = new List<Vector2>(); List<int> triangles = new List<int>();
            List<Vector4> clipAb = new List<Vector4>(), clipBc = new List<Vector4>(), clipCa = new List<Vector4>();
            for (int i = 0; i < indices.Length; i += 3)
            {
                Vector3 a = triangleVertices[indices[i]], b = triangleVertices[indices[i + 1]], c = triangleVertices[indices[i + 2]];
                // Only triangles whose winding-derived normal lies within 60 degrees of up are
                // kept.
                if (Vector3.Cross(b - a, c - a).normalized.y < .5f) { continue; }
                Vector3 localMin = Vector3.Min(a, Vector3.Min(b, c)), localMax = Vector3.Max(a, Vector3.Max(b, c));
                if (localMax.x < min.x || localMin.x > max.x || localMax.z < min.z || localMin.z > max.z) { continue; }
                float denominator = Cross(b - a, c - a);
                // Triangles that are degenerate in XZ are skipped, because denominator divides
                // every barycentric weight.
                if (Mathf.Abs(denominator) < .000001f) { continue; }
                foreach (Face footprint in foam)
                {
                    if (localMax.x < footprint.min.x || localMin.x > footprint.max.x || localMax.z < footprint.min.z || localMin.z > footprint.max.z) { continue; }
                    input.Clear(); input.Add(footprint.a); input.Add(footprint.b); input.Add(footprint.c);
                    // Scaling by the winding sign makes the inside the non-negative side for
                    // either winding, so the three passes leave only the overlap.
                    float sign = Mathf.Sign(denominator);
                    Clip(input, output, a, b, sign); Clip(output, input, b, c, sign); Clip(input, output, c, a, sign);
                    if (output.Count < 3) { continue; }
                    Vector3 center = Vector3.zero;
                    foreach (Vertex v in output) { center += v.p; }
                    center /= output.Count;
                    // Barycentric weights are taken in XZ. For a=(0,0), b=(1,0), c=(0,1) and a
                    // centre at (0.25,0.5), beta is 0.25 and gamma is 0.5. Pieces whose centre
                    // lies more than 2.1 units from the surface height there are dropped.
                    float beta = Cross(center - a, c - a) / denominator, gamma = Cross(b - a, center - a) / denominator;
                    float sourceY = a.y * (1f - beta - gamma) + b.y * beta + c.y * gamma;
                    if (Mathf.Abs(center.y - sourceY) > 2.1f) { continue; }
                    int offset = vertices.Count;
                    foreach (Vertex point in output)
                    {
                        float gb = Cross(point.p - a, c - a) / denominator, gc = Cross(b - a, point.p - a) / denominator, ga = 1f - gb - gc;
                        // Each vertex keeps its XZ position and takes the surface height at that
                        // point. UV1 to UV3 store each corner's XZ together with its weight.
                        Vector3 returned = point.p; returned.y = a.y * ga + b.y * gb + c.y * gc;
                        returned.y += Lift;
                        vertices.Add(owner.InverseTransformPoint(returned)); uv0.Add(point.uv);
                        clipAb.Add(new Vector4(a.x, a.z, ga, 0)); clipBc.Add(new Vector4(b.x, b.z, gb, 0)); clipCa.Add(new Vector4(c.x, c.z, gc, 0));
                    }
                    // The clipped polygon is convex, so it is fan-triangulated from vertex 0,
                    // skipping near-zero-area slivers.
                    for (int k = 1; k < output.Count - 1; k++)
                    {
                        if (Mathf.Abs(Cross(output[k].p - output[0].p, output[k + 1].p - output[0].p)) < .000001f) { continue; }
                        triangles.Add(offset); triangles.Add(offset + k); triangles.Add(offset + k + 1);
                    }
                }
            }
            if (triangles.Count == 0) { continue; }
            Mesh mesh = new Mesh { name = "Espuma original recortada pela agua", indexFormat = vertices.Count > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
            mesh.SetVertices(vertices); mesh.SetUVs(0, uv0); mesh.SetUVs(1, clipAb); mesh.SetUVs(2, clipBc); mesh.SetUVs(3, clipCa); mesh.SetTriangles(triangles, 0);
            // Bounds are padded on every axis by twice WaveAmplitude plus 0.3, so they still
            // enclose the patch when it is displaced by up to that much.
            mesh.RecalculateBounds(); Bounds bounds = mesh.bounds; bounds.Expand(Vector3.one * (channel.WaveAmplitude * 2f + .3f)); mesh.bounds = bounds;
            patches.Add(new Patch { mesh = mesh, channel = channel });
        }
        return patches;
    }
}
