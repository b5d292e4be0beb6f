// Stand-in for UnityEngine.Camera: keeps its settings and does the real projection between world, viewport and screen from its transform and the screen size; nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        [SerializeField] float m_FieldOfView = 60f, m_NearClip = 0.3f, m_FarClip = 1000f, m_OrthographicSize = 5f, m_Depth;
        [SerializeField] bool m_Orthographic;
        [SerializeField] Rect m_Rect = new Rect(0f, 0f, 1f, 1f);
        [SerializeField] CameraClearFlags m_ClearFlags = CameraClearFlags.Skybox;
        [SerializeField] Color m_BackgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        [SerializeField] int m_CullingMask = -1;
        [SerializeField] RenderTexture m_TargetTexture;
        float? m_Aspect;

        public float fieldOfView { get => m_FieldOfView; set => m_FieldOfView = value; }
        public float nearClipPlane { get => m_NearClip; set => m_NearClip = value; }
        public float farClipPlane { get => m_FarClip; set => m_FarClip = value; }
        public bool orthographic { get => m_Orthographic; set => m_Orthographic = value; }
        public float orthographicSize { get => m_OrthographicSize; set => m_OrthographicSize = value; }
        public float depth { get => m_Depth; set => m_Depth = value; }
        public Rect rect { get => m_Rect; set => m_Rect = value; }
        public CameraClearFlags clearFlags { get => m_ClearFlags; set => m_ClearFlags = value; }
        public Color backgroundColor { get => m_BackgroundColor; set => m_BackgroundColor = value; }
        public int cullingMask { get => m_CullingMask; set => m_CullingMask = value; }
        public RenderTexture targetTexture { get => m_TargetTexture; set => m_TargetTexture = value; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;

        public float aspect { get => m_Aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => m_Aspect = value; }

        // The pixel area this camera draws into: its normalised rect over the target texture or the screen.
        public Rect pixelRect
        {
            get
            {
                float w = m_TargetTexture != null ? m_TargetTexture.width : Screen.width, h = m_TargetTexture != null ? m_TargetTexture.height : Screen.height;
                return new Rect(m_Rect.x * w, m_Rect.y * h, m_Rect.width * w, m_Rect.height * h);
            }
        }
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;

        // The main camera: the first enabled camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (var c in allCameras) if (c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID)) if (c.isActiveAndEnabled) list.Add(c);
                list.Sort((a, b) => a.m_Depth.CompareTo(b.m_Depth));
                return list.ToArray();
            }
        }

        // With no renderer, a render call draws nothing into the target.
        public void Render() { }

        public Matrix4x4 worldToCameraMatrix => cameraToWorldMatrix.inverse;
        public Matrix4x4 cameraToWorldMatrix => Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1f, 1f, -1f));
        /// <summary>
        /// This stub only computes the matrix from the camera's settings and has no setter, while
        /// Unity also accepts an assigned custom projection and uses it until ResetProjectionMatrix
        /// is called.
        /// </summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                float n = m_NearClip, f = m_FarClip;
                var m = new Matrix4x4();
                if (m_Orthographic)
                {
                    float h = m_OrthographicSize, w = h * aspect;
                    m.m00 = 1f / w; m.m11 = 1f / h; m.m22 = -2f / (f - n); m.m23 = -(f + n) / (f - n); m.m33 = 1f;
                }
                else
                {
                    float cot = 1f / Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);
                    m.m00 = cot / aspect; m.m11 = cot; m.m22 = -(f + n) / (f - n); m.m23 = -2f * f * n / (f - n); m.m32 = -1f;
                }
                return m;
            }
        }

        float HalfHeightAt(float distance) => m_Orthographic ? m_OrthographicSize : distance * Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);

        // Viewport: (0,0) bottom left to (1,1) top right of the camera's rect; z is the distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
            float z = local.z;
            float hh = m_Orthographic ? m_OrthographicSize : (Mathf.Abs(z) < 1e-7f ? 1e-7f : z) * Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);
            float hw = hh * aspect;
            return new Vector3(0.5f + 0.5f * local.x / hw, 0.5f + 0.5f * local.y / hh, z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            var r = pixelRect;
            return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
        }

        // The ray starts on the near plane and runs away from the camera through the point.
    }
}
