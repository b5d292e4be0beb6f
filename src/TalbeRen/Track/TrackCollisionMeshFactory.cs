/*
 * Wraps prepared vertex and triangle lists into named collision meshes, recomputing bounds after
 * the triangles are set.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TalbeRen.Track
{
    internal static class TrackCollisionMeshFactory
    {
        public static Mesh CreateRoad(string name, Mesh source, Vector3[] vertices, List<int> triangles)
        {
            // The road mesh keeps the source mesh's index format, and the vertices are assigned
            // before SetTriangles so the indices can be checked against them.
            var mesh = new Mesh { name = name + "_Road", indexFormat = source.indexFormat, vertices = vertices };
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        public static Mesh CreateBarrier(string name, Vector3[] vertices, List<int> triangles)
        {
            var mesh = new Mesh
            {
                name = name + "_Barrier",
                indexFormat = IndexFormat.UInt32,
                vertices = vertices,
            };
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
