using UnityEngine;
using TalbeRen.Water;

namespace TalbeRen.Boats
{
    /// <summary>
    /// BOT PRUVASI DALGA (VFX): pruva yüzeye değerken havuzlanmış bir sıçrama efekti
    /// spawn eder (oluştur-unut, istemci-tarafı).
    ///
    /// DAVRANIŞ:
    ///   • HIZ → SIKLIK: ileri hız _minSpeed altındaysa dalga yok, hızlandıkça aralık kısalır.
    ///   • Pruva yüzeyden _maxContactDist'ten uzaksa (havada) ya da bot hızla
    ///     yükseliyorsa (zıplama) dalga yok.
    ///   • Teleport kareleri hız ölçümünde sayılmaz.
    ///
    /// KURULUM: _bowVfxPrefab boşsa bileşen pasif.
    /// </summary>
    [RequireComponent(typeof(NetworkBoat))]
    [DisallowMultipleComponent]
    public sealed class BoatBowWaveFx : MonoBehaviour
    {
        // ================= AYAR =================

        [Header("VFX")]
        [Tooltip("Pruvada doğan su/hit efekti (ör. AllIn1 Water Splash). Boşsa pasif.")]
        [SerializeField] private GameObject _bowVfxPrefab;
        [SerializeField] private float _vfxScale = 0.6f;
        [SerializeField, Min(0.2f)] private float _vfxLifetime = 1.2f;

        [Tooltip("VFX havuzu üst sınırı — bu kadar örnek yeniden kullanılır; dolunca Instantiate+Destroy'a düşer.")]
        [SerializeField, Min(1)] private int _poolMax = 16;

        [Header("Pruva Konumu (yerel)")]
        [Tooltip("Gövde alt yüzeyinin yerel Y'si (ride ile aynı: -0.5).")]
        [SerializeField] private float _hullBottomLocalY = -0.5f;
        [Tooltip("Pruvanın (ön) yerel Z'si — gövdenin ÖN ucu.")]
        [SerializeField] private float _bowForwardLocal = 0.5f;

        [Header("Hız → Sıklık")]
        [Tooltip("Bu ileri hızın (m/sn) altında dalga YOK.")]
        [SerializeField, Min(0f)] private float _minSpeed = 3f;
        [Tooltip("Bu hızda en sık spawn.")]
        [SerializeField, Min(0.1f)] private float _fullSpeed = 14f;
        [Tooltip("Tam hızda spawn aralığı (sn).")]
        [SerializeField, Min(0.03f)] private float _minInterval = 0.12f;
        [Tooltip("Min hızda spawn aralığı (sn).")]
        [SerializeField, Min(0.1f)] private float _maxInterval = 0.4f;

        [Header("Su Teması")]
        [SerializeField] private LayerMask _surfaceMask = ~0;
        [SerializeField, Min(0.5f)] private float _probeAbove = 2.0f;
        [Tooltip("Pruva yüzeyden bu kadar uzaktaysa (m) dalga YOK (havada).")]
        [SerializeField, Min(0.1f)] private float _maxContactDist = 1.2f;

        [Tooltip("Bot bu dikey hızdan (m/sn) hızlı YÜKSELİYORSA pruva dalgası YOK (zıplama patlamasını keser).")]
        [SerializeField, Min(0.1f)] private float _maxRiseSpeed = 2.5f;

        /// <summary>
        /// RaycastNonAlloc fills this shared buffer, so at most 8 hits per probe are considered.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[8];   // alokasyonsuz (alan)
        private Transform _t;
        private BuoyantBody _buoy;
        private Vector3 _lastPos;
        private float _speed;       // yumuşatılmış İLERİ hız (m/sn)
        private float _timer;
        private BoatVfxPool _pool;

        private void OnEnable()
        {
            _t = transform;
            _buoy = GetComponentInChildren<BuoyantBody>(true);   // suya-değme testinde yüzme verisi
            _lastPos = _t.position;
            _speed = 0f;
            _timer = 0f;
            // The pool is built once and kept across disable and enable, and only OnDestroy
            // disposes it. Without a prefab there is no pool, and LateUpdate does nothing.
            if (_bowVfxPrefab != null && _pool == null)
                _pool = new BoatVfxPool(_bowVfxPrefab, _poolMax, "BowWaveFxPool");
        }

        private void OnDestroy() => _pool?.Dispose();

        // Görsel yan iş: transform o karede yerleştikten sonra okunur (LateUpdate).
        private void LateUpdate()
        {
            if (_pool == null)
                return;
            // This runs before any early return, so it advances every frame even when no splash
            // spawns.
            _pool.Tick();
            // İleri hız — karedeki konum farkından ölçülür.
            //
            // TELEPORT GUARD: bir karede 8 m'den büyük sıçrama (sqrMagnitude > 64)
            // teleport sayılır; o karenin hız ölçümü 0 alınır, sahte yüksek hız oluşmaz.
            Vector3 cur = _t.position;
            Vector3 instVel = cur - _lastPos;
            _lastPos = cur;
            // A move of 8 m in one frame is 480 m/s at 60 fps, far above the speeds used here.
            bool teleported = instVel.sqrMagnitude > 64f;

            Vector3 fwd = _t.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f)
                fwd = Vector3.forward;       // dik bakışta varsayılan ileri
            else
                fwd.Normalize();

            Vector3 v = new Vector3(instVel.x, 0f, instVel.z);   // yatay yer değiştirme
            float rawSpeed = teleported ? 0f : Vector3.Dot(v, fwd) / Mathf.Max(Time.deltaTime, 0.0001f);
            // This is frame-rate independent smoothing: at 60 fps about 12.5% of the gap closes
            // each frame. Backward motion counts as 0.
            _speed = Mathf.Lerp(_speed, Mathf.Max(0f, rawSpeed), 1f - Mathf.Exp(-8f * Time.deltaTime));

            // The timer keeps counting down while the boat is slow or airborne, so the first
            // contact after a pause can splash at once.
            if (_timer > 0f)
                _timer -= Time.deltaTime;
            if (_speed < _minSpeed)
                return;

            // Pruva noktası (gövde altı, ön uç) ve yüzeyle teması.
            Vector3 bowApex = _t.TransformPoint(new Vector3(0f, _hullBottomLocalY, _bowForwardLocal));
            // With no surface found under the bow, there is no splash.
            if (!TrySurfaceY(bowApex, out float surfaceY))
                return;
            if (bowApex.y - surfaceY > _maxContactDist)
                return;                      // havada (zıplama apex'i) — dalga YOK
            // Bot hızla yükseliyorsa (zıplama) dalga YOK.
            float riseV = teleported ? 0f : (instVel.y / Mathf.Max(Time.deltaTime, 0.0001f));
            // riseV is the raw per-frame vertical speed, not smoothed, so a single upward frame
            // suppresses the splash.
            if (riseV > _maxRiseSpeed)
                return;
            // The interval restarts only when a splash actually spawns.
            if (_timer > 0f)
                return;

            // Hız→sıklık (rampa).
            float measured = Mathf.Clamp01(Mathf.InverseLerp(_minSpeed, _fullSpeed, _speed));
            // With the defaults, at 8.5 m/s measured is 0.5 and the next splash comes after 0.26
            // s. At 14 m/s and above, one comes every 0.12 s.
            _timer = Mathf.Lerp(_maxInterval, _minInterval, measured);

            // Spawn: pruvanın altında, yüzey yüksekliğinde, botun yatay ileri yönüne bakarak.
            var spawnPos = new Vector3(bowApex.x, surfaceY, bowApex.z);
            var rot = Quaternion.LookRotation(fwd, Vector3.up);
            _pool.Spawn(spawnPos, rot, _vfxScale, _vfxLifetime);
        }

        /// <summary>
        /// Pruva noktasının altındaki yüzeyin Y'sini bulur:
        /// (1) bot suda ve su kanalı varsa kanalın su yüksekliği;
        /// (2) yoksa _surfaceMask katmanlarına aşağı ışın — botun kendi colliderları
        /// hariç en yakın temas noktasının Y'si.
        /// </summary>
        private bool TrySurfaceY(Vector3 p, out float surfaceY)
        {
            // The ray below starts _probeAbove above the bow and reaches 0.5 m past
            // _maxContactDist under it; the defaults give 2 + 1.2 + 0.5 = 3.7 m.
            surfaceY = 0f;

            // (1) Yüzen bot + su kanalı → kanalın su yüksekliği.
            if (_buoy != null && _buoy.InWater && _buoy.Channel != null
                && _buoy.Channel.TryWaterHeight(p, out float wy))
            {
                surfaceY = wy;
                return true;
            }

            // (2) Aşağı ışın; botun kendi colliderları atlanır.
            int count = Physics.RaycastNonAlloc(p + Vector3.up * _probeAbove, Vector3.down,
                _hits, _probeAbove + _maxContactDist + 0.5f, _surfaceMask,
                QueryTriggerInteraction.Ignore);
            // Hits come back in no set order, so the closest one is picked by distance.
            float best = float.PositiveInfinity;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                var h = _hits[i];
                // IsChildOf is also true for _t itself, so the root's own colliders are skipped
                // too.
                if (h.collider == null || h.collider.transform.IsChildOf(_t))
                    continue;
                if (h.distance < best)
                {
                    best = h.distance;
                    surfaceY = h.point.y;
                    found = true;
                }
            }
            return found;
        }
    }
}
