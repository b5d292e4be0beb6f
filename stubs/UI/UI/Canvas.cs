// Stand-in for the canvas parts of UnityEngine and UnityEngine.UI: Canvas, CanvasGroup, CanvasRenderer, CanvasScaler and GraphicRaycaster keep their settings; Canvas.ForceUpdateCanvases rebuilds the dirty graphics at once.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }

        // The outermost canvas this one sits in.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        /// <summary>
        /// Only the queued graphic rebuilds run here, unlike Unity's ForceUpdateCanvases, which
        /// also runs the layout rebuilds first.
        /// </summary>
        public static void ForceUpdateCanvases() { UI.CanvasUpdateQueue.Flush(); }
    }

    [DisallowMultipleComponent]
    public sealed class CanvasRenderer : Component
    {
        private Color _color = Color.white;
        private Mesh _mesh;

        private Material _material;
        private Texture _texture;

        public void SetColor(Color color) { _color = color; }
        public Color GetColor() { return _color; }
        public void SetAlpha(float alpha) { _color.a = alpha; }
        public void SetMaterial(Material m, Texture t) { _material = m; _texture = t; }
        // The mesh the graphic on this object was last rebuilt into.
        public void SetMesh(Mesh mesh) { _mesh = mesh; }
        public void Clear() { _mesh = null; }
    }

    [DisallowMultipleComponent]
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    [DisallowMultipleComponent]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        /// <summary>
        /// The scale settings are only stored and nothing scales the canvas in this stub, unlike
        /// Unity, where they set the canvas scale factor.
        /// </summary>
        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
    }
}
