// Stand-in for UnityEngine.UI: graphics keep their colour, material and raycast flag; a dirty graphic is rebuilt at the end of the frame (or in Canvas.ForceUpdateCanvases), running its OnPopulateMesh into a VertexHelper whose result the CanvasRenderer keeps. Nothing is drawn.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }

    // The queue of graphics waiting for their rebuild; flushed after LateUpdate and by Canvas.ForceUpdateCanvases.
    internal static class CanvasUpdateQueue
    {
        private static readonly List<Graphic> _dirty = new List<Graphic>();
        private static bool _hooked;

        public static void Add(Graphic g)
        {
            if (!_hooked)
            {
                _hooked = true;
                StandInPlayer.OnLateUpdate += Flush;
                StandInPlayer.OnReset += Clear;
            }
            if (!_dirty.Contains(g)) _dirty.Add(g);
        }

        public static void Flush()
        {
            // Rebuilding may mark more graphics dirty; they wait for the next flush.
            var batch = _dirty.ToArray();
            _dirty.Clear();
            foreach (var g in batch)
            {
                if (g != null && g.IsActive()) g.Rebuild(CanvasUpdate.PreRender);
            }
        }

        private static void Clear()
        {
            _dirty.Clear();
            StandInPlayer.OnLateUpdate -= Flush;
            StandInPlayer.OnReset -= Clear;
            _hooked = false;
        }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        private static Material _defaultMaterial;
        private static readonly VertexHelper _vertexHelper = new VertexHelper();

        [SerializeField] protected Material m_Material;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;
        private bool _verticesDirty;
        private bool _materialDirty;
        private RectTransform _rectTransform;
        private CanvasRenderer _canvasRenderer;
        private Mesh _mesh;

        private static Material defaultGraphicMaterial
        {
            get { if (_defaultMaterial == null) _defaultMaterial = new Material(Shader.Find("UI/Default")); return _defaultMaterial; }
        }

        public virtual Color color
        {
            get { return m_Color; }
            set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); }
        }

        public virtual bool raycastTarget { get { return m_RaycastTarget; } set { m_RaycastTarget = value; } }

        public virtual Material material
        {
            get { return m_Material != null ? m_Material : defaultGraphicMaterial; }
            set { if (m_Material == value) return; m_Material = value; SetMaterialDirty(); }
        }

        public virtual Texture mainTexture { get { return Texture2D.whiteTexture; } }

        public RectTransform rectTransform
        {
            get { return _rectTransform != null ? _rectTransform : (_rectTransform = GetComponent<RectTransform>()); }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (_canvasRenderer == null)
                {
                    _canvasRenderer = GetComponent<CanvasRenderer>();
                    if (_canvasRenderer == null) _canvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                }
                return _canvasRenderer;
            }
        }

        public virtual void SetAllDirty()
        {
            SetVerticesDirty();
            SetMaterialDirty();
        }

        public virtual void SetVerticesDirty()
        {
            if (!IsActive()) return;
            _verticesDirty = true;
            CanvasUpdateQueue.Add(this);
        }

        public virtual void SetMaterialDirty()
        {
            if (!IsActive()) return;
            _materialDirty = true;
            CanvasUpdateQueue.Add(this);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }

        protected override void OnDisable()
        {
            if (_canvasRenderer != null) _canvasRenderer.Clear();
            base.OnDisable();
        }

        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update != CanvasUpdate.PreRender) return;
            if (_verticesDirty) { UpdateGeometry(); _verticesDirty = false; }
            if (_materialDirty) { UpdateMaterial(); _materialDirty = false; }
        }

        protected virtual void UpdateMaterial()
        {
            canvasRenderer.SetMaterial(material, mainTexture);
        }

        // Runs OnPopulateMesh and hands the result to the CanvasRenderer.
        protected virtual void UpdateGeometry()
        {
            // No IMeshModifier components run on the mesh here, unlike Unity, which lets effects
            // such as Shadow or Outline change it before it is handed to the CanvasRenderer.
            var rect = rectTransform;
            if (rect != null && rect.rect.width >= 0 && rect.rect.height >= 0)
                OnPopulateMesh(_vertexHelper);
            else
                _vertexHelper.Clear();
            if (_mesh == null) _mesh = new Mesh();
            _vertexHelper.FillMesh(_mesh);
            canvasRenderer.SetMesh(_mesh);
        }

        // The default mesh: one quad over the pixel-adjusted rect in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>
        /// The rect is returned as it is, unlike Unity, which snaps it to pixels when the canvas is
        /// pixel perfect.
        /// </summary>
        public Rect GetPixelAdjustedRect()
        {
            return rectTransform != null ? rectTransform.rect : default(Rect);
        }

        public virtual void SetNativeSize() { }

        /// <summary>
        /// The colour is set at once, and duration, ignoreTimeScale and useAlpha are ignored,
        /// unlike Unity, which tweens toward the colour and keeps the current alpha when useAlpha
        /// is false.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            canvasRenderer.SetColor(targetColor);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }
}
