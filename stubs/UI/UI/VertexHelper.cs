// Stand-in for UnityEngine.UI: VertexHelper and UIVertex, the vertex and index lists a graphic fills in OnPopulateMesh.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    [Serializable]
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;
        public Vector4 uv1;
        public Vector4 uv2;
        public Vector4 uv3;

        public static UIVertex simpleVert = new UIVertex
        {
            position = Vector3.zero,
            normal = Vector3.back,
            tangent = new Vector4(1f, 0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255),
        };
    }

    public class VertexHelper : IDisposable
    {
        private readonly List<Vector3> _positions = new List<Vector3>();
        private readonly List<Color32> _colors = new List<Color32>();
        private readonly List<Vector4> _uv0 = new List<Vector4>();
        private readonly List<Vector4> _uv1 = new List<Vector4>();
        private readonly List<Vector4> _uv2 = new List<Vector4>();
        private readonly List<Vector4> _uv3 = new List<Vector4>();
        private readonly List<Vector3> _normals = new List<Vector3>();
        private readonly List<Vector4> _tangents = new List<Vector4>();
        private readonly List<int> _indices = new List<int>();

        public int currentVertCount { get { return _positions.Count; } }

        public void Clear()
        {
            _positions.Clear(); _colors.Clear(); _uv0.Clear(); _uv1.Clear(); _uv2.Clear(); _uv3.Clear();
            _normals.Clear(); _tangents.Clear(); _indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector4 uv2, Vector4 uv3, Vector3 normal, Vector4 tangent)
        {
            _positions.Add(position);
            _colors.Add(color);
            _uv0.Add(uv0); _uv1.Add(uv1); _uv2.Add(uv2); _uv3.Add(uv3);
            _normals.Add(normal);
            _tangents.Add(tangent);
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            AddVert(position, color, uv0, Vector4.zero, Vector4.zero, Vector4.zero, UIVertex.simpleVert.normal, UIVertex.simpleVert.tangent);
        }

        public void AddVert(UIVertex v)
        {
            AddVert(v.position, v.color, v.uv0, v.uv1, v.uv2, v.uv3, v.normal, v.tangent);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            _indices.Add(idx0); _indices.Add(idx1); _indices.Add(idx2);
        }

        // Four vertices as two triangles (0,1,2) and (2,3,0).

        public void FillMesh(Mesh mesh)
        {
            mesh.Clear();
            if (_positions.Count >= 65000) throw new ArgumentException("Mesh can not have more than 65000 vertices");
            mesh.SetVertices(_positions);
            mesh.SetColors(_colors);
            mesh.SetUVs(0, _uv0);
            mesh.SetUVs(1, _uv1);
            mesh.SetUVs(2, _uv2);
            mesh.SetUVs(3, _uv3);
            mesh.SetNormals(_normals);
            mesh.SetTangents(_tangents);
            mesh.SetTriangles(_indices, 0);
            mesh.RecalculateBounds();
        }

        public void Dispose() { Clear(); }
    }
}
