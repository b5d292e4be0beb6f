// Stand-in for UnityEngine.Mesh: keeps its vertex arrays, sub-meshes and blend shapes, and really computes bounds and normals; nothing is uploaded or drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [Serializable]
    public struct BoneWeight
    {
        public float weight0, weight1, weight2;
        public int boneIndex0, boneIndex1, boneIndex2;
    }

    public sealed class Mesh : Object
    {
        [Serializable]
        internal class BlendShape { public string name; public float weight; public Vector3[] deltaVertices, deltaNormals, deltaTangents; }

        // Arrays and lists only, so that Instantiate copies them.
        [SerializeField] Vector3[] m_Vertices = new Vector3[0];
        [SerializeField] Vector3[] m_Normals = new Vector3[0];
        [SerializeField] Vector4[] m_Tangents = new Vector4[0];
        [SerializeField] Color[] m_Colors = new Color[0];
        [SerializeField] Vector4[][] m_UVs = new Vector4[8][];
        [SerializeField] List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        [SerializeField] BoneWeight[] m_BoneWeights = new BoneWeight[0];
        [SerializeField] Matrix4x4[] m_BindPoses = new Matrix4x4[0];
        [SerializeField] List<BlendShape> m_BlendShapes = new List<BlendShape>();
        [SerializeField] Bounds m_Bounds;
        [SerializeField] IndexFormat m_IndexFormat = IndexFormat.UInt16;
        [SerializeField] bool m_Readable = true;

        public Mesh() { }

        void CheckReadable() { if (!m_Readable) throw new InvalidOperationException($"Not allowed to access the mesh '{name}' when it is not readable."); }

        public bool isReadable => m_Readable;
        public IndexFormat indexFormat { get => m_IndexFormat; set => m_IndexFormat = value; }
        public int vertexCount => m_Vertices.Length;
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

        public Vector3[] vertices
        {
            get { CheckReadable(); return (Vector3[])m_Vertices.Clone(); }
            set
            {
                CheckReadable();
                var v = value ?? new Vector3[0];
                if (m_IndexFormat == IndexFormat.UInt16 && v.Length > 65535) { Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65000 vertices."); return; }
                m_Vertices = (Vector3[])v.Clone();
                // Unity recalculates the bounds when the vertices are assigned.
                RecalculateBounds();
            }
        }
        public Vector3[] normals { get { CheckReadable(); return (Vector3[])m_Normals.Clone(); } set { CheckReadable(); m_Normals = Sized(value); } }
        public Vector4[] tangents { get { CheckReadable(); return (Vector4[])m_Tangents.Clone(); } set { CheckReadable(); m_Tangents = Sized(value); } }
        public Color[] colors { get { CheckReadable(); return (Color[])m_Colors.Clone(); } set { CheckReadable(); m_Colors = Sized(value); } }
        public Color32[] colors32
        {
            get { CheckReadable(); var r = new Color32[m_Colors.Length]; for (int i = 0; i < r.Length; i++) r[i] = m_Colors[i]; return r; }
            set { CheckReadable(); var v = Sized(value); m_Colors = new Color[v.Length]; for (int i = 0; i < v.Length; i++) m_Colors[i] = v[i]; }
        }
        public Vector2[] uv { get => GetUV2(0); set => SetUV2(0, value); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_BoneWeights.Clone(); set => m_BoneWeights = Sized(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_BindPoses.Clone(); set => m_BindPoses = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0]; }

        // A per-vertex array must match the vertex count; an empty one clears the channel.
        T[] Sized<T>(T[] value)
        {
            if (value == null || value.Length == 0) return new T[0];
            if (value.Length != m_Vertices.Length) { Debug.LogError("Mesh: the supplied array needs to be the same size as the Mesh.vertices array."); return new T[0]; }
            return (T[])value.Clone();
        }

        Vector2[] GetUV2(int channel)
        {
            CheckReadable();
            var src = m_UVs[channel];
            if (src == null) return new Vector2[0];
            var r = new Vector2[src.Length];
            for (int i = 0; i < r.Length; i++) r[i] = new Vector2(src[i].x, src[i].y);
            return r;
        }
        void SetUV2(int channel, Vector2[] value)
        {
            CheckReadable();
            var v = Sized(value);
            var r = new Vector4[v.Length];
            for (int i = 0; i < v.Length; i++) r[i] = new Vector4(v[i].x, v[i].y, 0f, 0f);
            m_UVs[channel] = r.Length > 0 ? r : null;
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0) return;
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
            }
        }

        public int[] triangles
        {
            get
            {
                CheckReadable();
                var all = new List<int>();
                foreach (var sub in m_SubMeshes) all.AddRange(sub);
                return all.ToArray();
            }
            set
            {
                CheckReadable();
                subMeshCount = 1;
                SetTriangles(value ?? new int[0], 0, true);
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
        public void SetColors(Color32[] inColors) => colors32 = inColors;

        public void SetUVs(int channel, List<Vector2> uvs) => SetUV2(channel, uvs.ToArray());
        public void SetUVs(int channel, Vector2[] uvs) => SetUV2(channel, uvs);
        public void SetUVs(int channel, List<Vector3> uvs) { var v = new Vector4[uvs.Count]; for (int i = 0; i < v.Length; i++) v[i] = uvs[i]; SetUVs(channel, v); }
        public void SetUVs(int channel, List<Vector4> uvs) => SetUVs(channel, uvs.ToArray());
        public void SetUVs(int channel, Vector4[] uvs) { CheckReadable(); var v = Sized(uvs); m_UVs[channel] = v.Length > 0 ? v : null; }

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            CheckReadable();
            Sub(submesh);
            if (triangles.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
            var copy = new int[triangles.Length];
            for (int i = 0; i < copy.Length; i++)
            {
                copy[i] = triangles[i] + baseVertex;
                if (copy[i] < 0 || copy[i] >= m_Vertices.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
            }
            m_SubMeshes[submesh] = copy;
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds, int baseVertex = 0) => SetTriangles(triangles.ToArray(), submesh, calculateBounds, baseVertex);

        public int[] GetTriangles(int submesh) { CheckReadable(); return (int[])m_SubMeshes[Sub(submesh)].Clone(); }
        public void GetTriangles(List<int> result, int submesh) { result.Clear(); result.AddRange(GetTriangles(submesh)); }
        public uint GetIndexCount(int submesh) => (uint)m_SubMeshes[Sub(submesh)].Length;
        int Sub(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new IndexOutOfRangeException($"Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount ({m_SubMeshes.Count}).");
            return submesh;
        }

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored, so both overloads clear alike in this stub.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Tangents = new Vector4[0]; m_Colors = new Color[0];
            m_UVs = new Vector4[8][]; m_BoneWeights = new BoneWeight[0];
            for (int i = 0; i < m_SubMeshes.Count; i++) m_SubMeshes[i] = new int[0];
            m_BlendShapes.Clear();
            m_Bounds = default;
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (var v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed at each vertex, over the triangle sub-meshes.
        public void RecalculateNormals()
        {
            CheckReadable();
            var n = new Vector3[m_Vertices.Length];
            for (int s = 0; s < m_SubMeshes.Count; s++)
            {
                var t = m_SubMeshes[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = m_Vertices[t[i]], b = m_Vertices[t[i + 1]], c = m_Vertices[t[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    n[t[i]] += face; n[t[i + 1]] += face; n[t[i + 2]] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        // Tangents from the first UV channel, orthogonalised against the normals, w the handedness.

        public void MarkDynamic() { }
        /// <summary>
        /// In this stub this only makes the mesh unreadable, so later reads throw; Unity also sends
        /// the data to the GPU and frees the CPU copy.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) m_Readable = false; }

        public int blendShapeCount => m_BlendShapes.Count;
        public int GetBlendShapeIndex(string blendShapeName) => m_BlendShapes.FindIndex(b => b.name == blendShapeName);
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            // In this stub, a second frame for a shape name already present throws; Unity appends
            // it as a further frame of that shape, provided its frameWeight is above the last
            // one's.
            if (GetBlendShapeIndex(shapeName) >= 0) throw new ArgumentException($"Blend shape '{shapeName}' already exists.");
            if (deltaVertices == null || deltaVertices.Length != m_Vertices.Length) throw new ArgumentException("Blend shape deltas must have the same size as the vertex count.");
            m_BlendShapes.Add(new BlendShape { name = shapeName, weight = frameWeight, deltaVertices = (Vector3[])deltaVertices.Clone(), deltaNormals = (Vector3[])deltaNormals?.Clone(), deltaTangents = (Vector3[])deltaTangents?.Clone() });
        }

        // Appends each instance's mesh transformed by its matrix, as one sub-mesh or one per instance.

        internal void CopyFrom(Mesh src)
        {
            if (src == null) { Clear(); return; }
            m_Vertices = (Vector3[])src.m_Vertices.Clone(); m_Normals = (Vector3[])src.m_Normals.Clone();
            m_Tangents = (Vector4[])src.m_Tangents.Clone(); m_Colors = (Color[])src.m_Colors.Clone();
            m_UVs = new Vector4[8][];
            for (int i = 0; i < 8; i++) m_UVs[i] = (Vector4[])src.m_UVs[i]?.Clone();
            m_SubMeshes = new List<int[]>();
            foreach (var s in src.m_SubMeshes) m_SubMeshes.Add((int[])s.Clone());
            m_BoneWeights = (BoneWeight[])src.m_BoneWeights.Clone(); m_BindPoses = (Matrix4x4[])src.m_BindPoses.Clone();
            m_BlendShapes = new List<BlendShape>(src.m_BlendShapes);
            m_Bounds = src.m_Bounds; m_IndexFormat = src.m_IndexFormat;
        }
    }
}
