/*
 * Emits a foam trail of particles under the hull while the boat moves across water. Each
 * LateUpdate measures horizontal speed from the position change since the previous frame, smooths
 * it, maps it to a 0..1 factor between the minimum and full speeds, and turns that into an
 * emission rate. The emitter is moved onto the water surface under the hull. Emission drops to
 * zero on a jump of more than 8 m in one frame, while respawning, below the minimum speed, when no
 * surface is found, or when the hull is too far above it. The particle system and its material are
 * built in code on first enable, and the soft texture is built once and shared by every instance.
 */
using TalbeRen.Water;
using UnityEngine;

namespace TalbeRen.Boats
{
    /// <summary>
    /// Tekne su üzerinde hareketliyken gövde altında akan soluk beyaz su köpüğü izi: hızla
    /// orantılı partikül emisyonu, dünya uzayında teknenin gerisinde kalıp yaşlanarak solar.
    ///
    /// Gövde havadaysa, tekne respawn'dayken ya da teleport anında iz durur. Su yüzeyi önce
    /// <see cref="BuoyantBody"/> kanalından, yoksa yüzey maskesine raycast ile bulunur.
    /// </summary>
    [RequireComponent(typeof(NetworkBoat))]
    [DisallowMultipleComponent]
    public sealed class BoatSurfaceDragFx : MonoBehaviour
    {
        [Header("Hız Tepkisi")]
        [Tooltip("Bu yatay hızın (m/sn) altında iz YOK.")]
        [SerializeField, Min(0f)] private float _minSpeed = 1.5f;

        [Tooltip("Bu hızda tam emisyon.")]
        [SerializeField, Min(0.1f)] private float _fullSpeed = 12f;

        [Tooltip("En yüksek partikül emisyonu (partikül/sn).")]
        [SerializeField, Min(1f)] private float _maxRate = 80f;

        /// <summary>
        /// Rate constant for exponential smoothing: each frame closes 1 - exp(-k·dt) of the gap, so
        /// at 8 and 60 fps about 12.5% of the gap per frame.
        /// </summary>
        [SerializeField, Min(0.05f)] private float _speedLerp = 8f;

        [Header("Yüzey Teması")]
        [Tooltip("Yüzey raycast maskesi — BoatPhysicsController._waterSurfaceMask ile aynı seç.")]
        [SerializeField] private LayerMask _surfaceMask = ~0;

        [Tooltip("Gövde alt yüzeyinin yerel Y'si (ride ile aynı: -0.5).")]
        [SerializeField] private float _hullBottomLocalY = -0.5f;

        [Tooltip("Raycast'in gövde altından yukarı başlama yüksekliği (m).")]
        [SerializeField, Min(0.2f)] private float _probeAbove = 1.5f;

        /// <summary>
        /// The fallback ray is probeAbove + this + 0.5 long, so with the defaults it runs 3.1 m
        /// from 1.5 m above the hull bottom, down to 1.6 m below it.
        /// </summary>
        [Tooltip("Gövde alt yüzeyi yüzeyden bu kadar uzaktaysa (m) 'temas yok' → iz durur (havada).")]
        [SerializeField, Min(0.1f)] private float _maxContactDist = 1.1f;

        [Header("Görünüm")]
        [SerializeField] private Color _color = new Color(0.86f, 0.86f, 0.8f, 0.7f);
        [SerializeField, Min(0.05f)] private float _startSize = 0.7f;
        [SerializeField, Min(0.2f)] private float _lifetime = 0.9f;

        private Transform _t;
        private NetworkBoat _boat;
        private BuoyantBody _buoy;
        private readonly RaycastHit[] _hits = new RaycastHit[8];

        private Vector3 _lastPos;
        private float _speed;
        private ParticleSystem _ps;
        private ParticleSystem.EmissionModule _emission;
        private Material _mat;
        /// <summary>
        /// Static, so every instance reuses the same texture and it is never destroyed by a
        /// component.
        /// </summary>
        private static Texture2D _softTex;

        private void OnEnable()
        {
            _t = transform;
            _boat = GetComponent<NetworkBoat>();
            _buoy = GetComponentInChildren<BuoyantBody>(true);
            // Resetting the last position keeps the first frame after enable from reading the
            // whole distance travelled while disabled as speed.
            _lastPos = _t.position;
            _speed = 0f;
            // The particle system survives disable and enable, so it is built only once per
            // component.
            if (_ps == null) BuildParticles();
            SetRate(0f);
        }

        private void OnDestroy()
        {
            if (_mat != null) Destroy(_mat);
        }

        // Gövde transform'u bu frame'in Update'inde yazılmış olsun diye LateUpdate'te çalışır.
        private void LateUpdate()
        {
            if (_ps == null) return;

            Vector3 p = _t.position;
            Vector3 d = p - _lastPos;
            _lastPos = p;

            // Teleport'ta sıçrayan hız yerine iz sönümlensin.
            bool teleported = d.sqrMagnitude > 64f;

            d.y = 0f;
            // The max guards against division by zero when deltaTime is zero.
            float rawSpeed = teleported ? 0f : d.magnitude / Mathf.Max(Time.deltaTime, 0.0001f);
            _speed = Mathf.Lerp(_speed, rawSpeed,
                1f - Mathf.Exp(-_speedLerp * Time.deltaTime));

            // With the defaults, a smoothed speed of 6.75 m/s gives t = 0.5, and any speed at or
            // below 1.5 m/s gives 0.
            float t = Mathf.InverseLerp(_minSpeed, _fullSpeed, _speed);

            // Respawn/teleport'ta ya da yavaşken kapalı.
            if (teleported || (_boat != null && _boat.IsRespawning) || t <= 0f)
            {
                SetRate(0f);
                return;
            }

            // Gövde altı yüzeyde mi? (havada zıplama sırasında da hız olabilir.)
            Vector3 hullBottom = _t.TransformPoint(new Vector3(0f, _hullBottomLocalY, 0f));
            if (!TrySurfaceY(hullBottom, out float surfaceY))
            {
                SetRate(0f);
                return;
            }

            // Only distance above the surface is limited; a hull bottom below the surface still
            // counts as contact.
            if (hullBottom.y - surfaceY > _maxContactDist)
            {
                SetRate(0f);
                return;                                // havada zıplarken iz yok
            }

            _ps.transform.position = new Vector3(hullBottom.x, surfaceY + 0.03f, hullBottom.z);
            // Once over the minimum speed the rate starts at 6, not zero; at t = 0.5 with the
            // default maximum it is 6 + 74 × 0.5 = 43 particles per second.
            SetRate(Mathf.Lerp(6f, _maxRate, Mathf.Clamp01(t)));
        }

        // Yüzey arama: BuoyantBody kanalı → flat raycast.
        private bool TrySurfaceY(Vector3 hullBottom, out float surfaceY)
        {
            surfaceY = 0f;

            // (1) ÖNCE BuoyantBody'nin su kanalı (tekne suda ve kanal atanmışsa).
            if (_buoy != null && _buoy.InWater && _buoy.Channel != null
                && _buoy.Channel.TryWaterHeight(hullBottom, out float chY))
            {
                surfaceY = chY;
                return true;
            }

            // (2) Fallback: yüzey maskesine aşağı doğru raycast.
            int count = Physics.RaycastNonAlloc(hullBottom + Vector3.up * _probeAbove,
                Vector3.down, _hits, _probeAbove + _maxContactDist + 0.5f,
                _surfaceMask, QueryTriggerInteraction.Ignore);
            float best = float.PositiveInfinity;
            bool hit = false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit h = _hits[i];
                // IsChildOf also matches the boat's own transform, so the hull's own colliders
                // never count as the surface.
                if (h.collider == null || h.collider.transform.IsChildOf(_t)) continue;
                // RaycastNonAlloc does not return hits in distance order, so the nearest hit is
                // chosen by hand.
                if (h.distance >= best) continue;
                best = h.distance;
                surfaceY = h.point.y;
                hit = true;
            }
            return hit;
        }

        private void SetRate(float rate)
        {
            if (_ps == null) return;
            // The emission module writes through to the particle system, so skipping an unchanged
            // rate avoids a write every frame.
            if (Mathf.Approximately(_emission.rateOverTime.constant, rate)) return;
            _emission.rateOverTime = rate;
        }

        // Partikül sistemi runtime'da kurulur; inspector'a bağımlılık yok.
        private void BuildParticles()
        {
            var go = new GameObject("SurfaceDragFX");
            go.transform.SetParent(_t, false);

            _ps = go.AddComponent<ParticleSystem>();
            // Emission is stopped and cleared while the modules are set up, then restarted by Play
            // at the end.
            _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = _ps.main;
            // World simulation space leaves emitted particles where they spawned, so the trail
            // stays behind the moving boat.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = _lifetime;
            main.startSize = _startSize;
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.8f);
            // A small negative gravity makes particles drift slightly upward instead of falling.
            main.gravityModifier = -0.05f;
            main.startColor = _color;
            main.maxParticles = 400;

            _emission = _ps.emission;
            _emission.enabled = true;
            _emission.rateOverTime = 0f;

            var shape = _ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.5f;

            // Yaşam döngüsü alfa: 0.7 → 0.4 → yumuşak fade-out (0).
            var col = _ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Colour keys stay white so the hue comes from the start colour, while alpha falls
            // from 0.7 to 0.4 by 40% of life and then to 0.
            grad.SetKeys(
                new[] 
                { 
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0.7f, 0f),
                    new GradientAlphaKey(0.4f, 0.4f),
                    new GradientAlphaKey(0f, 1f),
                });
            col.color = grad;

            var sol = _ps.sizeOverLifetime;
            sol.enabled = true;
            // Particles grow from half size to full size by 40% of their life, then to 1.3 times
            // by the end.
            sol.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(0.4f, 1f), new Keyframe(1f, 1.3f)));

            var pr = go.GetComponent<ParticleSystemRenderer>();
            // Horizontal billboards lie flat on the water rather than facing the camera.
            pr.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            pr.sortingFudge = -1.5f;

            var shader = Shader.Find("Sprites/Default");
            _mat = new Material(shader) { mainTexture = SoftTex() };
            pr.material = _mat;

            _ps.Play();
        }

        // Yumuşak kenarlı daire dokusu (64×64, merkeze uzaklığa göre alfa).
        private static Texture2D SoftTex()
        {
            if (_softTex != null) return _softTex;
            const int S = 64;
            var t = new Texture2D(S, S, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[S * S];
            // The centre at 31.5 makes the falloff symmetric over pixel centres. A pixel 16 px
            // from it has d = 0.5, and squaring 1 - d gives alpha 0.25, stored as 63.
            var c = new Vector2(S / 2f - 0.5f, S / 2f - 0.5f);
            float radius = S / 2f;
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), c) / radius;
                    float a = Mathf.Clamp01(1f - d);
                    a *= a;
                    px[y * S + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            }
            t.SetPixels32(px);
            t.Apply();
            _softTex = t;
            return t;
        }
    }
}
