// Stand-in for UnityEngine renderers, mesh filters and lights: they keep their materials, property blocks and settings and report world bounds from their meshes; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}

namespace UnityEngine
{

    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];
        [SerializeField] bool m_ReceiveShadows = true;
        [SerializeField] ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        MaterialPropertyBlock block;
        readonly Dictionary<int, MaterialPropertyBlock> materialBlocks = new Dictionary<int, MaterialPropertyBlock>();
        bool ownsInstances;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        // Nothing is culled by a camera here: an enabled renderer in the active hierarchy counts as visible.
        public bool isVisible => m_Enabled && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }
        public bool receiveShadows { get => m_ReceiveShadows; set => m_ReceiveShadows = value; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public bool forceRenderingOff { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public Transform probeAnchor { get; set; }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; }

        // The first use of `material`/`materials` gives this renderer its own copies of the shared materials, as in Unity.
        public Material material
        {
            get { Instance(); return sharedMaterial; }
            set { sharedMaterial = value; ownsInstances = true; }
        }
        public Material[] materials
        {
            get { Instance(); return sharedMaterials; }
            set { sharedMaterials = value; ownsInstances = true; }
        }

        void Instance()
        {
            if (ownsInstances) return;
            ownsInstances = true;
            for (int i = 0; i < m_Materials.Length; i++)
                if (m_Materials[i] != null) m_Materials[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = Copy(properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => materialBlocks[materialIndex] = Copy(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest) => Fill(dest, block);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => Fill(dest, materialBlocks.TryGetValue(materialIndex, out var b) ? b : null);

        static MaterialPropertyBlock Copy(MaterialPropertyBlock src)
        {
            if (src == null) return null;
            var b = new MaterialPropertyBlock();
            b.Sheet.CopyFrom(src.Sheet);
            return b;
        }
        static void Fill(MaterialPropertyBlock dest, MaterialPropertyBlock src)
        {
            if (src == null) dest.Clear(); else dest.Sheet.CopyFrom(src.Sheet);
        }

        // The local box this renderer draws: the mesh's bounds where it has one.
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
        internal virtual Transform BoundsSpace => transform;

        public Bounds bounds => ToWorld(LocalBounds, BoundsSpace);

        internal static Bounds ToWorld(Bounds local, Transform space)
        {
            if (space == null) return local;
            Vector3 c = local.center, e = local.extents;
            var b = new Bounds(space.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(space.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds
        {
            get
            {
                var f = GetComponent<MeshFilter>();
                return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : base.LocalBounds;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Mesh m_Mesh;
        [SerializeField] Transform[] m_Bones = new Transform[0];
        [SerializeField] Transform m_RootBone;
        [SerializeField] float[] m_BlendShapeWeights = new float[0];

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = value != null ? (Transform[])value.Clone() : new Transform[0]; }
        public Transform rootBone { get => m_RootBone; set => m_RootBone = value; }

        internal override Bounds LocalBounds => m_Mesh != null ? m_Mesh.bounds : base.LocalBounds;
        internal override Transform BoundsSpace => m_RootBone != null ? m_RootBone : transform;

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0) return;
            if (index >= m_BlendShapeWeights.Length) Array.Resize(ref m_BlendShapeWeights, index + 1);
            m_BlendShapeWeights[index] = value;
        }

        // With no skinning solver the baked pose is the bind pose: a copy of the shared mesh.
    }

    public class SpriteRenderer : Renderer
    {
        [SerializeField] Sprite m_Sprite;
        [SerializeField] Color m_Color = Color.white;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Color color { get => m_Color; set => m_Color = value; }
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] m_Positions = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];

        internal override Bounds LocalBounds
        {
            get
            {
                // The box covers only the listed positions; Unity's line bounds also take in the
                // line's width, which plays no part here.
                if (m_Positions.Length == 0) return base.LocalBounds;
                var b = new Bounds(m_Positions[0], Vector3.zero);
                foreach (var p in m_Positions) b.Encapsulate(p);
                return b;
            }
        }
        internal override Transform BoundsSpace => useWorldSpace ? null : transform;
    }

    public class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;
        bool ownsMesh;

        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; ownsMesh = false; } }

        // The first use of `mesh` gives this filter its own copy of the shared mesh, as in Unity.
        public Mesh mesh
        {
            get
            {
                if (!ownsMesh)
                {
                    ownsMesh = true;
                    if (m_Mesh != null) { var copy = new Mesh(); copy.CopyFrom(m_Mesh); copy.name = m_Mesh.name + " Instance"; m_Mesh = copy; }
                    else m_Mesh = new Mesh();
                }
                return m_Mesh;
            }
            set { m_Mesh = value; ownsMesh = true; }
        }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }

    public class Light : Behaviour
    {
        [SerializeField] LightType m_Type = LightType.Point;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] float m_Intensity = 1f, m_Range = 10f;
        public LightType type { get => m_Type; set => m_Type = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public float intensity { get => m_Intensity; set => m_Intensity = value; }
        public float range { get => m_Range; set => m_Range = value; }
    }
}
