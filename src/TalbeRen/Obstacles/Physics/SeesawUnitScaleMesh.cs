/*
 * Produces copies of meshes with a per-axis scale baked into their vertices, normals and tangents,
 * so objects can keep unit transform scale. Apply reuses the caller's copy when it was made from
 * the same base mesh, or else replaces it with a fresh copy. Vertices are always recomputed from
 * the base, so repeated calls never compound the scale. Callers hold each copy through a ref
 * field, and Release destroys it and nulls that field.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TalbeRen.Obstacles.Physics
{
    internal static class SeesawUnitScaleMesh
    {
        /// <summary>
        /// The floor on each axis keeps the inverse scale used for normals finite.
        /// </summary>
        private const float MinScale = 0.0001f;
        private const float UnitTolerance = 0.00001f;
        /// <summary>
        /// Maps each live copy to the base mesh it was cloned from; Release removes the entry.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> SourceOf = new Dictionary<Mesh, Mesh>();

        public static Mesh Apply(Mesh baseMesh, ref Mesh generatedMesh, Vector3 requestedScale, string generatedName)
        {
            if (baseMesh == null)
            {
                Release(ref generatedMesh);
                return null;
            }

            Vector3 scale = ClampScale(requestedScale);
            // In edit mode a unit scale needs no copy, so the base mesh itself is returned; in
            // play mode a copy is always made.
            if (!Application.isPlaying && ApproximatelyOne(scale))
            {
                Release(ref generatedMesh);
                return baseMesh;
            }

            EnsureGeneratedMesh(baseMesh, ref generatedMesh, generatedName);
            ApplyVertices(baseMesh, generatedMesh, scale);
            ApplyNormals(baseMesh, generatedMesh, scale);
            ApplyTangents(baseMesh, generatedMesh, scale);
            generatedMesh.RecalculateBounds();
            return generatedMesh;
        }

        public static void Release(ref Mesh generatedMesh)
        {
            if (generatedMesh == null) return;
            SourceOf.Remove(generatedMesh);
            // Destroy is deferred and works only in play mode; edit mode needs DestroyImmediate.
            if (Application.isPlaying)
                Object.Destroy(generatedMesh);
            else
                Object.DestroyImmediate(generatedMesh);
            generatedMesh = null;
        }

        public static void ReleaseAll(Mesh[] generatedMeshes)
        {
            if (generatedMeshes == null) return;
            for (int i = 0; i < generatedMeshes.Length; i++)
                Release(ref generatedMeshes[i]);
        }

        private static void EnsureGeneratedMesh(Mesh baseMesh, ref Mesh generatedMesh, string generatedName)
        {
            // A copy is kept only when the map records it as cloned from this same base; otherwise
            // it is released and cloned again.
            if (generatedMesh != null && SourceOf.TryGetValue(generatedMesh, out Mesh source) && source == baseMesh) return;
            Release(ref generatedMesh);
            generatedMesh = Object.Instantiate(baseMesh);
            SourceOf[generatedMesh] = baseMesh;
            generatedMesh.name = generatedName;
            // The copy stays out of the hierarchy and is never saved with the scene, so only
            // Release can free it.
            generatedMesh.hideFlags = HideFlags.HideAndDontSave;
            generatedMesh.MarkDynamic();
        }

        private static void ApplyVertices(Mesh source, Mesh destination, Vector3 scale)
        {
            var vertices = source.vertices;
            for (int i = 0; i < vertices.Length; i++)
                vertices[i] = Vector3.Scale(vertices[i], scale);
            destination.vertices = vertices;
        }

        private static void ApplyNormals(Mesh source, Mesh destination, Vector3 scale)
        {
            var normals = source.normals;
            // Normals are skipped when their count does not match the vertex count, for example
            // when the mesh has none.
            if (normals.Length != source.vertexCount) return;

            // Normals take the inverse scale, then are renormalized: with scale (2, 1, 2), the
            // normal (1, 1, 0) becomes (0.5, 1, 0) before normalizing, so it leans toward the
            // stretched-away axis less.
            Vector3 inverseScale = Inverse(scale);
            for (int i = 0; i < normals.Length; i++)
                normals[i] = Vector3.Scale(normals[i], inverseScale).normalized;
            destination.normals = normals;
        }

        private static void ApplyTangents(Mesh source, Mesh destination, Vector3 scale)
        {
            var tangents = source.tangents;
            if (tangents.Length != source.vertexCount) return;

            for (int i = 0; i < tangents.Length; i++)
            {
                Vector3 tangent = new Vector3(tangents[i].x, tangents[i].y, tangents[i].z);
                // Tangents lie along the surface, so they take the scale itself; w, the handedness
                // sign, is carried over unchanged.
                tangent = Vector3.Scale(tangent, scale).normalized;
                tangents[i] = new Vector4(tangent.x, tangent.y, tangent.z, tangents[i].w);
            }
            destination.tangents = tangents;
        }

        private static Vector3 ClampScale(Vector3 value)
        {
            return new Vector3(Mathf.Max(MinScale, value.x), Mathf.Max(MinScale, value.y), Mathf.Max(MinScale, value.z));
        }

        private static Vector3 Inverse(Vector3 value)
        {
            return new Vector3(1f / value.x, 1f / value.y, 1f / value.z);
        }

        private static bool ApproximatelyOne(Vector3 value)
        {
            return Mathf.Abs(value.x - 1f) <= UnitTolerance &&
                   Mathf.Abs(value.y - 1f) <= UnitTolerance &&
                   Mathf.Abs(value.z - 1f) <= UnitTolerance;
        }
    }
}
