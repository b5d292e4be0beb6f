using TalbeRen.Water;
using UnityEngine;

namespace TalbeRen.Boats
{
    /// <summary>
    /// Tekne gövdesinin alt yüzeyi su yüzeyini yeterli iniş hızıyla AŞAĞI doğru geçtiği anda
    /// tek-atım bir su-patlaması (splash prefab) doğurur.
    ///
    /// Su yüzeyi:
    ///   1) <see cref="BuoyantBody"/> suda ve kanalı varsa kanalın `TryWaterHeight`'ı.
    ///   2) Yedek: su yüzeyi maskesine aşağı doğru Physics.RaycastNonAlloc.
    ///
    /// Tetik: `_wasAbove` durumu + eşik geçişi (`> 0` ↔ `<= 0`); dikey hız gövde altının
    /// kareler arası Y farkından hesaplanır.
    /// </summary>
    [DisallowMultipleComponent]
    public class BoatSplashFx : MonoBehaviour
    {
        // ═══════════════════════════ ALGILAMA ════════════════════════════════

        [Tooltip("Gövde alt yüzeyinin yerel Y'si — BoatPhysicsController ride mantığıyla AYNI (-0.5).")]
        [SerializeField] private float _hullBottomLocalY = -0.5f;

        /// <summary>
        /// Hits on the boat's own colliders are skipped below, so this mask may include the hull.
        /// </summary>
        [Tooltip("Su yüzeyi layer maskesi — BoatPhysicsController._waterSurfaceMask ile aynı seç.")]
        [SerializeField] private LayerMask _waterSurfaceMask = ~0;

        [Tooltip("Splash bu dikey İNİŞ hızının (m/sn) üstünde tetiklenir. Küçük = daha kolay splash.")]
        [SerializeField, Min(0.1f)] private float _minImpactSpeed = 2.5f;

        [Tooltip("Ardışık splash'ler arası minimum süre (sn) — spam engeli.")]
        [SerializeField, Min(0.05f)] private float _cooldown = 0.3f;

        // ═══════════════════════════ GÖRSEL ══════════════════════════════════

        [Tooltip("Su yüzeyini geçince doğan tek-atım splash prefab'i (ör. AllIn1 Water Splash). Boşsa pasif.")]
        [SerializeField] private GameObject _splashPrefab;

        [Tooltip("Doğan splash bu süre sonra silinir (sn).")]
        [SerializeField, Min(0.2f)] private float _splashLifetime = 2f;

        [Tooltip("Yüzey aramasının gövde altından yukarı başlama yüksekliği (m).")]
        [SerializeField, Min(0.5f)] private float _probeAbove = 2f;

        [Tooltip("Splash havuzu üst sınırı — bu kadar örnek yeniden kullanılır; dolunca Instantiate+Destroy'a düşer.")]
        [SerializeField, Min(1)] private int _poolMax = 16;

        // ═══════════════════════════ RUNTIME ═════════════════════════════════

        private readonly RaycastHit[] _hits = new RaycastHit[8];
        /// <summary>
        /// Optional. Without it, or while it is out of water or has no channel, the surface comes
        /// from the raycast.
        /// </summary>
        private BuoyantBody _buoy;
        private float _lastHullY;
        /// <summary>
        /// False until one frame has stored a hull height, so the very first frame measures no
        /// speed and cannot splash.
        /// </summary>
        private bool _hasLast;
        private bool _wasAbove = true;
        private float _cooldownLeft;
        private BoatVfxPool _pool;

        private void OnEnable()
        {
            _buoy = GetComponentInChildren<BuoyantBody>(true);

            // With no prefab there is no pool, and LateUpdate then does nothing. The null check
            // keeps one pool across disable and enable.
            if (_splashPrefab != null && _pool == null)
            {
                _pool = new BoatVfxPool(_splashPrefab, _poolMax, "SplashFxPool");
            }
        }

        private void OnDestroy()
        {
            _pool?.Dispose();
        }

        // Gövde transform'u bu frame'in Update'inde yazılmış olsun diye LateUpdate'te çalışır.
        private void LateUpdate()
        {
            if (_pool == null) return;
            _pool.Tick();

            Vector3 hullBottom = transform.TransformPoint(new Vector3(0f, _hullBottomLocalY, 0f));

            // Dikey hız (inişse negatif).
            float vy = 0f;
            // This needs a previous sample and a nonzero frame time. Otherwise vy stays 0, which
            // never passes the threshold because _minImpactSpeed is at least 0.1.
            if (_hasLast && Time.deltaTime > 1e-5f)
            {
                vy = (hullBottom.y - _lastHullY) / Time.deltaTime;
            }
            _lastHullY = hullBottom.y;
            _hasLast = true;

            // The cooldown counts down every frame, even while no surface is found.
            if (_cooldownLeft > 0f) _cooldownLeft -= Time.deltaTime;

            // ── Su yüzeyi: önce BuoyantBody kanalı → yoksa flat deniz fallback raycast. ──

            float surfaceY = 0f;
            bool hasHit = false;

            if (_buoy != null && _buoy.InWater && _buoy.Channel != null && _buoy.Channel.TryWaterHeight(hullBottom, out float chY))
            {
                surfaceY = chY;
                hasHit = true;
            }
            else
            {
                // Yedek: flat deniz.
                int count = Physics.RaycastNonAlloc(hullBottom + Vector3.up * _probeAbove, Vector3.down, _hits,
                    _probeAbove + 4f, _waterSurfaceMask, QueryTriggerInteraction.Ignore);
                // The ray starts _probeAbove over the hull bottom and reaches 4 m below it, so
                // with the default 2 it is 6 m long. Hits come back unsorted, so the nearest is
                // picked by distance.
                float best = float.PositiveInfinity;
                for (int i = 0; i < count; i++)
                {
                    RaycastHit h = _hits[i];
                    if (h.collider == null || h.collider.transform.IsChildOf(transform)) continue;
                    if (h.distance >= best) continue;
                    best = h.distance;
                    surfaceY = h.point.y;
                    hasHit = true;
                }
            }

            if (!hasHit)
            {
                _wasAbove = true;                      // su yok → sıfırla; dönünce tetiklenmesin
                return;
            }

            // A hull bottom exactly at the surface counts as submerged. A splash needs all four:
            // above last frame, at or below now, vy <= -2.5 at the default, and the cooldown
            // expired.
            bool isAbove = hullBottom.y > surfaceY;

            // Tek-atım splash: gövde alt yüzeyi suyu AŞAĞI doğru geçti (eşik: >minImpactSpeed).
            if (_wasAbove && !isAbove && vy <= -_minImpactSpeed && _cooldownLeft <= 0f)
            {
                // The splash goes on the surface under the hull, not at hull depth. Scale 0 keeps
                // the prefab's own scale.
                Vector3 splashPos = new Vector3(hullBottom.x, surfaceY, hullBottom.z);
                _pool.Spawn(splashPos, Quaternion.identity, 0f, _splashLifetime);
                _cooldownLeft = _cooldown;
            }

            // This is updated even when nothing spawns, so a slow entry cannot splash later while
            // the hull stays under water.
            _wasAbove = isAbove;
        }
    }
}
