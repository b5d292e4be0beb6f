/*
 * Captures wake particles on a single layer into a square render texture, using a downward
 * orthographic camera centred on an anchor point. OnEnable builds the texture and camera. It then
 * either relies on the water surface's own material, when that material has a _RippleRT property,
 * or creates a fallback overlay quad just above the water with the RippleOverlay shader. Every
 * frame, LateUpdate pushes the texture to the overlay and water renderers through property blocks,
 * together with the area's center and size for the water. OnDisable tears down the camera, overlay
 * and texture, and re-enabling builds them again.
 */
using UnityEngine;

namespace TalbeRen.Water
{
    /// <summary>
    /// Su üzerindeki iz parçacıklarını ortografik bir kamerayla kayan bir RenderTexture'a çizer.
    /// Su malzemesi "_RippleRT" destekliyorsa doku property block ile suya verilir; desteklemiyorsa
    /// su yüzeyinin hemen üstüne bir overlay quad yerleştirilir.
    /// </summary>
    [RequireComponent(typeof(WaterChannel))]
    public sealed class WaterRippleCam : MonoBehaviour
    {
        private static readonly int RippleRTProp = Shader.PropertyToID("_RippleRT");
        private static readonly int RippleCenterProp = Shader.PropertyToID("_RippleCenter");
        private static readonly int RippleWorldSizeProp = Shader.PropertyToID("_RippleWorldSize");

        [Tooltip("İzin göründüğü kare alan (m) — botların asıl dolaştığı bölgeyi kapsayacak kadar seç.")]
        [SerializeField, Min(5f)] private float _areaSize = 60f;
        /// <summary>
        /// Width and height of the square texture; at 512 with a 60 m area, each texel covers about
        /// 0.12 m.
        /// </summary>
        [SerializeField] private int _rtResolution = 512;
        [Tooltip("Sadece bu katmandaki parçacıklar kameraya görünür (BoatRippleTrail ile aynı olmalı).")]
        [SerializeField] private string _rippleLayerName = "RippleFX";
        [Tooltip("Boş bırakılırsa bu objenin transform'u kullanılır — DÜZ/dikdörtgen bir kanalda bu genelde doğrudur. Kıvrımlı/eğimli bir kanalda (WaterChannel._surfaceCollider dolu) bu objenin transform'u suyun DIŞINDA olabilir (bu tam olarak yaşanan bir hataydı) — botların asıl yüzdüğü noktaya taşınmış ayrı bir child Transform ver.")]
        [SerializeField] private Transform _areaAnchor;

        private Vector3 AnchorPos => _areaAnchor != null ? _areaAnchor.position : transform.position;
        private WaterChannel _channel;
        private Camera _cam;
        private RenderTexture _rt;
        private GameObject _overlayGo;
        private MeshRenderer _overlayMr;
        private Material _overlayMat;
        private MaterialPropertyBlock _overlayMpb;
        private MaterialPropertyBlock _waterMpb;

        private void OnEnable()
        {
            _channel = GetComponent<WaterChannel>();

            int layer = LayerMask.NameToLayer(_rippleLayerName);
            // Without the layer there is nothing to cull to, so the component disables itself
            // before allocating anything.
            if (layer < 0)
            {
                Debug.LogWarning($"WaterRippleCam ({name}): '{_rippleLayerName}' katmanı Project Settings > Tags and Layers'ta yok — iz devre dışı kaldı.");
                enabled = false;
                return;
            }

            _rt = new RenderTexture(_rtResolution, _rtResolution, 16, RenderTextureFormat.ARGB32) { name = $"RippleRT_{name}" };
            // Clamp keeps samples beyond one edge of the area from picking up the pattern of the
            // opposite side.
            _rt.wrapMode = TextureWrapMode.Clamp;

            Vector3 anchor = AnchorPos;
            // The camera hovers 40 m above the water level; with a far clip of 80 m, it sees from
            // just below itself down to 40 m under the surface.
            float camY = _channel.WaterY + _channel.LevelOffset + 40f;
            var camObj = new GameObject($"RippleCam_{name}");
            camObj.transform.SetParent(transform, false);
            camObj.transform.position = new Vector3(anchor.x, camY, anchor.z);
            // Pitching 90° around X points the camera straight down.
            camObj.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            _cam = camObj.AddComponent<Camera>();
            _cam.orthographic = true;
            // Orthographic size is half the visible height, so an area of 60 gives 30 and a 60 ×
            // 60 m view.
            _cam.orthographicSize = _areaSize * 0.5f;
            _cam.nearClipPlane = 0.1f;
            _cam.farClipPlane = 80f;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            // Cleared to black every frame, so only particles on the ripple layer leave non-black
            // texels.
            _cam.backgroundColor = Color.black;
            _cam.cullingMask = 1 << layer;
            _cam.targetTexture = _rt;
            _cam.useOcclusionCulling = false;
            _cam.allowHDR = false;
            _cam.allowMSAA = false;

            if (_channel.WaterSurface != null
                && _channel.WaterSurface.sharedMaterial != null
                && _channel.WaterSurface.sharedMaterial.HasProperty("_RippleRT"))
            {
                // The water material samples the texture itself, so no overlay is built;
                // LateUpdate still feeds the water renderer.
                return;
            }

            Shader overlayShader = Shader.Find("TalbeRen/RippleOverlay");
            if (overlayShader == null)
            {
                Debug.LogWarning($"WaterRippleCam ({name}): 'TalbeRen/RippleOverlay' shader'ı bulunamadı — iz görünmeyecek (üretiliyor ama çizilmiyor).");
                // The camera keeps rendering into the texture even though no overlay displays it.
                return;
            }
            _overlayMat = new Material(overlayShader) { name = $"RippleOverlayMat_{name}" };
            _overlayMat.SetColor("_Color", _color);
            _overlayMat.SetFloat("_Intensity", _intensity);

            _overlayGo = new GameObject($"RippleOverlay_{name}");
            _overlayGo.transform.SetParent(transform, false);
            // The quad spans the same area as the camera view, so its 0..1 UVs line up with the
            // texture.
            _overlayGo.AddComponent<MeshFilter>().sharedMesh = BuildQuad(_areaSize);
            _overlayMr = _overlayGo.AddComponent<MeshRenderer>();
            _overlayMr.sharedMaterial = _overlayMat;
            _overlayMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _overlayMr.receiveShadows = false;
            // Placed 0.05 m above the water level at the anchor's X and Z, so the overlay lies on
            // the surface without sharing its depth.
            _overlayGo.transform.position = new Vector3(
                anchor.x,
                _channel.WaterY + _channel.LevelOffset + 0.05f,
                anchor.z);
        }

        private void LateUpdate()
        {
            if(_rt == null)
                return;

            if (_overlayMr != null)
            {
                _overlayMpb ??= new MaterialPropertyBlock();
                _overlayMpb.SetTexture(RippleRTProp, _rt);
                _overlayMr.SetPropertyBlock(_overlayMpb);
            }

            Renderer waterRenderer = _channel.WaterSurface;
            if (waterRenderer != null)
            {
                _waterMpb ??= new MaterialPropertyBlock();
                // Reading the existing block first preserves other overrides already on the water
                // renderer.
                waterRenderer.GetPropertyBlock(_waterMpb);

                _waterMpb.SetTexture(RippleRTProp, _rt);

                Vector3 a = AnchorPos;
                // The center's x and y carry world X and Z, matching the camera's top-down
                // footprint.
                _waterMpb.SetVector(RippleCenterProp, new Vector4(a.x, a.z, 0f, 0f));
                _waterMpb.SetVector(RippleWorldSizeProp, new Vector4(_areaSize, _areaSize, 0f, 0f));

                waterRenderer.SetPropertyBlock(_waterMpb);
            }
        }

        private static Mesh BuildQuad(float size)
        {
            float h = size * 0.5f;
            var mesh = new Mesh { name = "RippleOverlayMesh" };
            mesh.vertices = new[] {
                new Vector3(-h, 0f, -h),
                new Vector3( h, 0f, -h),
                new Vector3( h, 0f,  h),
                new Vector3(-h, 0f,  h),
            };
            mesh.uv = new[] {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f),
            };
            // Both triangles wind clockwise when seen from above, so the quad's front face points
            // up.
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            mesh.RecalculateBounds();
            return mesh;
        }

        private void OnDisable()
        {
            if (_cam != null)
                Destroy(_cam.gameObject);
            if (_overlayGo != null)
                Destroy(_overlayGo);
            if (_overlayMat != null)
                Destroy(_overlayMat);
            if (_rt != null)
            {
                _rt.Release();
                _rt = null;
            }
        }

        /// <summary>
        /// Tint and strength for the overlay material, applied only when OnEnable builds it.
        /// </summary>
        [SerializeField] private Color _color = Color.white;
        [SerializeField, Min(0f)] private float _intensity = 1f;
    }
}
