/*
 * Runs a bomb barrage schedule for a circular arena centred on this object. Every tick, OnTick
 * asks each cannon (ProcessCannon) which warnings and bombs are due, based on the shared time.
 * Cycle index and per-cannon salts fed to RandRange pick each cycle's fire moment and target.
 * UpdateActiveBombs then moves bombs in flight and explodes any that have landed.
 * UpdateActiveWarnings fades the ground decals and hands finished ones back to their pool. Awake
 * must have built the cannon layout and the three pools before the first tick, and the per-cannon
 * last-cycle arrays keep any cycle from spawning twice.
 */
using System.Collections.Generic;
using TalbeRen.Boats;
using UnityEngine;

namespace TalbeRen.Obstacles.Physics
{
    /// <summary>
    /// Topçu + bomba arenası. Toplar deterministik bir takvimle arenadaki rastgele noktalara bomba
    /// atar; iniş noktasının altında zemin uyarısı koyulaşır, iniş anında patlama VFX'i
    /// (MaterialPropertyBlock ile renklendirilir), kamera sarsıntısı ve menzildeki botlara radyal
    /// itki uygulanır. Bomba, uyarı ve patlama görselleri ObstaclePool ile havuzlanır.
    /// </summary>
    public sealed class BombArena : PhysicsObstacleBase
    {
        /// <summary>
        /// Positions are read once, in BuildCannonLayout during Awake; moving these transforms
        /// afterwards does not move the firing points at runtime.
        /// </summary>
        [Header("Toplar")]
        [Tooltip("Elle yerleştirilmiş top transform'ları (opsiyonel). Boşsa aşağıdaki sayı+yarıçapla otomatik, eşit aralıklı yerleştirilir.")]
        [SerializeField] Transform[] _cannonTransforms;

        [Header("Havuzlanan Prefab'lar")]
        [SerializeField] BombProjectile      _bombPrefab;
        [SerializeField] BombWarningDecal    _warningPrefab;
        [SerializeField] PooledVfx           _explosionVfxPrefab;

        [Header("Arena (merkez = bu GameObject'in konumu)")]
        [Tooltip("Hedeflerin seçildiği dairesel alanın yarıçapı (dünya birimi).")]
        [SerializeField, Min(1f)] float _arenaRadius = 15f;
        [Tooltip("Yalnız gizmo çizimi için — arenayı çokgen olarak önizler (3-32). Hedef seçimini ETKİLEMEZ, seçim her zaman tam dairededir.")]
        [SerializeField, Range(3, 32)] int _arenaGizmoSides = 24;
        [Tooltip("_cannonTransforms boşsa kaç top otomatik yerleştirilsin.")]
        [SerializeField, Min(1)] int _cannonCount = 4;
        [Tooltip("Otomatik yerleşimde topların arena merkezinden uzaklığı. <=0 ise _arenaRadius kullanılır.")]
        [SerializeField] float _cannonRingRadius = -1f;
        [Tooltip("Otomatik yerleşimde topların yerden yüksekliği.")]
        [SerializeField, Min(0f)] float _cannonHeight = 2.5f;

        [Header("Ateşleme Zamanlaması")]
        [Tooltip("Her topun ortalama ateşleme aralığı (sn). Toplar bu aralık içinde birbirinden faz-kaydırılmış başlar.")]
        [SerializeField, Min(1f)] float _fireInterval = 6f;
        [Tooltip("Ateşleme anına eklenen deterministik rastgele sapma (±sn) — takvimi öngörülemez kılar.")]
        [SerializeField, Min(0f)] float _fireJitter = 1.5f;

        [Header("Bomba Uçuşu")]
        [Tooltip("Bombanın iniş süresi (sn) — hem parabolün hem zemin-uyarısının ortak 'iniş anı'nı belirleyen ASIL zamanlayıcı.")]
        [SerializeField, Min(0.2f)] float _flightTime = 1.6f;
        [Tooltip("Parabol tepe yüksekliği (dünya birimi).")]
        [SerializeField, Min(0.1f)] float _bombArcHeight = 6f;
        [Tooltip("Bomba görselinin kendi ekseni etrafında dönüş hızı (derece/sn) — 'bomb speed' okunabilirlik ipucu, uçuş SÜRESİNİ etkilemez (bkz. BombProjectile.BeginFlight).")]
        [SerializeField, Min(0f)] float _bombSpinSpeed = 260f;

        [Header("Zemin Uyarısı")]
        [Tooltip("Bomba inmeden önce zemin uyarısının görünür/koyulaşır olduğu süre (sn) — iniş anında tam koyu/büyük olur.")]
        [SerializeField, Min(0.2f)] float _warningDuration = 2.2f;
        [Tooltip("Patlamadan sonra zeminin eski (görünmez) haline dönmesi için geçen süre (sn).")]
        [SerializeField, Min(0.1f)] float _groundRestoreDuration = 1f;
        [Tooltip("Uyarı dekalının yarıçapı (dünya birimi).")]
        [SerializeField, Min(0.2f)] float _warningRadius = 3f;

        [Header("Patlama")]
        [Tooltip("Fiziksel itkinin uygulandığı yarıçap — bu mesafenin dışındaki botlar etkilenmez.")]
        [SerializeField, Min(0.5f)] float _explosionRadius = 6f;
        [Tooltip("Merkezdeki yatay itki büyüklüğü (mesafeyle azalır — distanceFalloff=true).")]
        [SerializeField, Min(0f)] float _explosionHorizontalForce = 14f;
        [Tooltip("Dikey (yukarı) itki büyüklüğü (mesafeyle azalır).")]
        [SerializeField, Min(0f)] float _explosionUpwardForce = 6f;
        [Tooltip("Yatay itkinin yukarı doğru açısı (derece).")]
        [SerializeField, Range(0f, 90f)] float _explosionUpwardAngle = 35f;
        [Tooltip("Patlama VFX/ses'i BİR ÖRNEK için kamera sarsıntısı (0..1 trauma) — bkz. BoatCameraRig.Shake.")]
        [SerializeField, Range(0f, 1f)] float _explosionShakeTrauma = 0.45f;
        [Tooltip("Patlama sesinin oynatma seviyesi (0..1).")]
        [SerializeField, Range(0f, 1f)] float _explosionSfxVolume = 0.9f;
        [Tooltip("Patlama partikülünün rengi — MaterialPropertyBlock ile her patlamada VFX prefabının ParticleSystemRenderer'ına uygulanır (prefabın kendi materyal rengini BU alan geçersiz kılar).")]
        [SerializeField] Color _explosionTint = new Color(1f, 0.55f, 0.15f, 1f);

        [Header("Havuz Boyutları")]
        [SerializeField, Min(0)] int _bombPrewarm = 4;
        [SerializeField, Min(1)] int _bombCap = 12;
        [SerializeField, Min(0)] int _warningPrewarm = 4;
        [SerializeField, Min(1)] int _warningCap = 12;
        [SerializeField, Min(0)] int _explosionPrewarm = 4;
        [SerializeField, Min(1)] int _explosionCap = 12;

        /// <summary>
        /// Bookkeeping for one bomb in flight. The explosion is driven by LandTime and TargetPos,
        /// so it fires even when Visual is null.
        /// </summary>
        struct ActiveBomb
        {
            public BombProjectile Visual;
            public Vector3 TargetPos;
            public float LandTime;
        }

        /// <summary>
        /// Filled by BuildCannonLayout; OnTick does nothing while this is null or empty.
        /// </summary>
        Vector3[] _cannonPositions;
        /// <summary>
        /// Per cannon, the highest cycle index that already spawned its warning (or, below, its
        /// bomb); -1 means none yet. Because earlier cycles are revisited every tick, this keeps
        /// each cycle to one warning and one bomb.
        /// </summary>
        int[]     _lastWarnCycle;
        int[]     _lastBombCycle;

        ObstaclePool<BombProjectile>      _bombPool;
        ObstaclePool<BombWarningDecal>    _warningPool;
        ObstaclePool<PooledVfx>           _explosionPool;
        MaterialPropertyBlock             _explosionMpb;

        readonly List<ActiveBomb>       _activeBombs    = new List<ActiveBomb>(8);
        readonly List<BombWarningDecal> _activeWarnings = new List<BombWarningDecal>(8);
        /// <summary>
        /// Reused on every explosion as the output list for QueryHostBoats, so no list is allocated
        /// per blast.
        /// </summary>
        readonly List<NetworkBoat>      _boatBuffer     = new List<NetworkBoat>(16);

        /// <summary>
        /// The layout must exist before OnTick runs. Pools are parented under this transform and
        /// prewarmed up to their caps.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            BuildCannonLayout();
            _explosionMpb = new MaterialPropertyBlock();
            Transform root = transform;
            _bombPool      = new ObstaclePool<BombProjectile>(_bombPrefab, root, _bombPrewarm, _bombCap);
            _warningPool   = new ObstaclePool<BombWarningDecal>(_warningPrefab, root, _warningPrewarm, _warningCap);
            _explosionPool = new ObstaclePool<PooledVfx>(_explosionVfxPrefab, root, _explosionPrewarm, _explosionCap);
        }

        void BuildCannonLayout()
        {
            int cannonCount;
            // Hand-placed transforms win over automatic placement whenever the array has any
            // entries.
            if (_cannonTransforms != null && _cannonTransforms.Length > 0)
            {
                cannonCount = _cannonTransforms.Length;
                _cannonPositions = new Vector3[cannonCount];
                for (int i = 0; i < cannonCount; i++)
                {
                    Transform t = _cannonTransforms[i];
                    // A missing entry falls back to the arena centre instead of failing.
                    _cannonPositions[i] = t != null ? t.position : transform.position;
                }
            }
            else
            {
                cannonCount = Mathf.Max(1, _cannonCount);
                _cannonPositions = new Vector3[cannonCount];
                float ring = _cannonRingRadius > 0f ? _cannonRingRadius : _arenaRadius;
                Vector3 center = transform.position + Vector3.up * _cannonHeight;
                for (int i = 0; i < cannonCount; i++)
                {
                    // Cannons are spaced evenly on the ring starting at +X. With 4 cannons the
                    // angles are 0, 90, 180 and 270 degrees.
                    float a = (i / (float)cannonCount) * Mathf.PI * 2f;
                    _cannonPositions[i] = center + new Vector3(Mathf.Cos(a) * ring, 0f, Mathf.Sin(a) * ring);
                }
            }

            _lastWarnCycle = new int[cannonCount];
            _lastBombCycle = new int[cannonCount];
            // Starting at -1 makes cycle 0 count as new.
            for (int i = 0; i < cannonCount; i++) { _lastWarnCycle[i] = -1; _lastBombCycle[i] = -1; }
        }

        protected override void OnTick(int tick, float dt, float time)
        {
            if (_cannonPositions == null || _cannonPositions.Length == 0) return;

            for (int i = 0; i < _cannonPositions.Length; i++)
            {
                ProcessCannon(i, time);
            }

            // Cannons run first, so a bomb spawned this tick is moved at once, and it explodes in
            // the same tick if its landing time has already passed.
            UpdateActiveBombs(time);
            UpdateActiveWarnings(time);
        }

        // Her top kendi faz kaymasıyla döngüsel ateşler; döngü başına bir uyarı ve bir bomba üretilir.
        void ProcessCannon(int cannonIndex, float time)
        {
            // The interval never drops below 0.5 s, whatever the inspector holds.
            float interval  = Mathf.Max(0.5f, _fireInterval);
            int   cannonCount = _cannonPositions.Length;
            // Staggers the cannons across one interval. With interval 6 and 4 cannons the offsets
            // are 0, 1.5, 3 and 4.5 s.
            float offset    = cannonCount > 0 ? cannonIndex * (interval / cannonCount) : 0f;
            float localTime = time - offset;
            // A cannon stays silent until its phase offset has elapsed.
            if (localTime < 0f) return;

            int currentCycle = Mathf.FloorToInt(localTime / interval);
            // A warning or launch may fall after its own cycle has ended, so recent earlier cycles
            // are processed too, oldest first.
            int lagCycles = Mathf.CeilToInt(Mathf.Abs(_flightTime - _warningDuration) / interval) + 1;
            // With the defaults (flight 1.6, warning 2.2, interval 6), lagCycles = ceil(0.6 / 6) +
            // 1 = 2. The loop therefore revisits cycles current-2 through current.
            for (int cycleIndex = Mathf.Max(0, currentCycle - lagCycles); cycleIndex <= currentCycle; cycleIndex++)
            {
                float cycleStart = offset + cycleIndex * interval;
                // Each cycle draws its own jitter from its index and a cannon-specific salt, so
                // revisiting a cycle on later ticks gives the same fire moment.
                float rng = RandRange(cycleIndex, JitterSalt(cannonIndex), -_fireJitter, _fireJitter);
                float halfInterval = interval * 0.5f; // ateşleme anı için baz: aralığın ortası
                // The base is mid-cycle. With interval 6 and jitter 1.5 the fire moment lies 1.5
                // to 4.5 s into the cycle, and the clamp keeps it within 0.05 to 5.95 s.
                float fireMoment = cycleStart + Mathf.Clamp(halfInterval + rng, 0.05f, interval - 0.05f);
                if (time < fireMoment) continue;

                // Landing comes the longer of the two durations after firing, so whichever of
                // warning or launch starts first starts exactly at the fire moment. With the
                // defaults, the warning starts at fire, launch is 0.6 s later, and landing is 2.2
                // s after fire.
                float totalTime = Mathf.Max(_flightTime, _warningDuration);
                float landingTime = fireMoment + totalTime;
                float cycleLaunchTime = landingTime - _flightTime;
                float warnStart = landingTime - _warningDuration;
                // An earlier cycle whose bomb has already landed is over; it is not replayed.
                if (cycleIndex < currentCycle && time >= landingTime) continue;

                // The warning is spawned once per cycle, on the first tick at or after its start
                // time.
                if (_lastWarnCycle[cannonIndex] < cycleIndex && time >= warnStart)
                {
                    _lastWarnCycle[cannonIndex] = cycleIndex;
                    // The target is recomputed from the same cycle and cannon, so the warning and
                    // the bomb land on the same point without storing it.
                    Vector3 target = RandomArenaPoint(cycleIndex, cannonIndex);
                    SpawnWarning(target, warnStart, landingTime);
                }

                // Same one-shot rule as the warning. The bomb's own launch time is passed in, so a
                // late spawn starts part-way along its arc.
                if (_lastBombCycle[cannonIndex] < cycleIndex && time >= cycleLaunchTime)
                {
                    _lastBombCycle[cannonIndex] = cycleIndex;
                    Vector3 target = RandomArenaPoint(cycleIndex, cannonIndex);
                    SpawnBomb(_cannonPositions[cannonIndex], target, cycleLaunchTime, landingTime);
                }
            }
        }

        // Dairesel arenada TEKDÜZE (uniform) iç nokta — sqrt dönüşümü noktaları merkeze yığmaz.
        Vector3 RandomArenaPoint(int cycleIndex, int cannonIndex)
        {
            // Taking the square root of a uniform value spreads points evenly by area. For
            // example, t = 0.25 gives half the arena radius.
            float t = RandRange(cycleIndex, TargetRadiusSalt(cannonIndex), 0f, 1f);
            float tAngle = RandRange(cycleIndex, TargetAngleSalt(cannonIndex), 0f, 1f);
            float radius = _arenaRadius * Mathf.Sqrt(t);
            float angle = tAngle * Mathf.PI * 2f;
            // Targets lie at the height of the arena centre.
            return transform.position + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
        }

        // Deterministik RNG tuzları — her top ve her amaç (sapma/açı/yarıçap) için ayrı değer.
        static int JitterSalt(int cannonIndex)       => (cannonIndex * 100) + 1;
        /// <summary>
        /// The salts differ per cannon by steps of 100, with 1, 2 and 3 separating jitter, angle
        /// and radius.
        /// </summary>
        static int TargetAngleSalt(int cannonIndex)  => (cannonIndex * 100) + 2;
        static int TargetRadiusSalt(int cannonIndex) => (cannonIndex * 100) + 3;

        void SpawnBomb(Vector3 launchPos, Vector3 target, float launchTime, float landTime)
        {
            // When the pool yields null the bomb is still recorded, so it explodes on schedule
            // without a visual.
            BombProjectile vis = _bombPool.Get(launchPos, Quaternion.identity);
            if (vis != null)
            {
                vis.OwnerPool = _bombPool;
                vis.BeginFlight(launchPos, target, launchTime, landTime, _bombArcHeight, _bombSpinSpeed);
            }
            _activeBombs.Add(new ActiveBomb { Visual = vis, TargetPos = target, LandTime = landTime });
        }

        void SpawnWarning(Vector3 target, float warnStart, float landingTime)
        {
            // Her uyarı KENDİ havuzlanmış örneğini alır — aynı top farklı döngülerde farklı
            // hedeflere uyarı çizebilir.
            BombWarningDecal d = _warningPool.Get(target, Quaternion.identity);
            // A warning the pool cannot supply is simply skipped; nothing else depends on it.
            if (d == null) return;
            d.OwnerPool = _warningPool;
            // The decal stays up for the restore duration after landing before it reports
            // finished.
            d.Begin(target, warnStart, landingTime, landingTime + _groundRestoreDuration, _warningRadius);
            _activeWarnings.Add(d);
        }

        void UpdateActiveBombs(float time)
        {
            // Walks backwards so RemoveAt does not shift entries that are still to be visited.
            for (int i = _activeBombs.Count - 1; i >= 0; i--)
            {
                ActiveBomb b = _activeBombs[i];
                if (time >= b.LandTime)
                {
                    // The blast uses the stored target, not the visual's position, so it still
                    // happens when the visual is missing.
                    TriggerExplosion(b.TargetPos);
                    if (b.Visual != null) _bombPool.Return(b.Visual);
                    _activeBombs.RemoveAt(i);
                    continue;
                }
                if (b.Visual != null) b.Visual.Tick(time);
            }
        }

        void UpdateActiveWarnings(float time)
        {
            for (int i = _activeWarnings.Count - 1; i >= 0; i--)
            {
                BombWarningDecal d = _activeWarnings[i];
                // Tick returns true once the decal's restore window has ended. Null entries are
                // dropped without a pool return.
                if (d == null || d.Tick(time))
                {
                    if (d != null) _warningPool.Return(d);
                    _activeWarnings.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Cached once for all instances so the string lookup is not repeated on each explosion.
        /// </summary>
        static readonly int BaseColorPropId = Shader.PropertyToID("_BaseColor");

        void TriggerExplosion(Vector3 pos)
        {
            PooledVfx vfx = _explosionPool.Get(pos, Quaternion.identity);
            if (vfx != null)
            {
                vfx.OwnerPool = _explosionPool;
                ApplyExplosionTint(vfx);
                vfx.Play();
            }
            // Kamera sarsıntısı + patlama yarıçapındaki botlara radyal itki.
            CameraRig.BoatCameraRig.Shake(_explosionShakeTrauma);
            // The boats found are written into _boatBuffer, and only the first n entries are used.
            int n = QueryHostBoats(pos, _explosionRadius, _boatBuffer);
            for (int i = 0; i < n; i++)
            {
                // Force falls off with distance out to the explosion radius, as requested by
                // passing true.
                ApplyRadialImpulse(_boatBuffer[i], pos, _explosionHorizontalForce, _explosionUpwardForce,
                    _explosionUpwardAngle, true, _explosionRadius);
            }
        }

        void ApplyExplosionTint(PooledVfx vfx)
        {
            // MaterialPropertyBlock — prefab/sahne materyali/shader'ı DEĞİŞMEZ, sadece bu instance'a
            // çizimde uygulanan renk (shader'ın _BaseColor'ı) override edilir.
            ParticleSystemRenderer psr = vfx.GetComponentInChildren<ParticleSystemRenderer>(true);
            if (psr == null) return;
            // The existing block is read first, so properties already set on this renderer are
            // kept and only the colour is replaced. The single block is reused for every
            // explosion.
            psr.GetPropertyBlock(_explosionMpb);
            _explosionMpb.SetColor(BaseColorPropId, _explosionTint);
            psr.SetPropertyBlock(_explosionMpb);
        }

        void OnDrawGizmosSelected()
        {
            Vector3 center = transform.position;
            DrawArenaOutline(center);
            GizmoSphere(center, _explosionRadius, new Color(1f, 0.2f, 0.1f, 0.8f));

            // In play mode the runtime layout is drawn. In the editor it is recomputed from the
            // inspector values, because Awake has not run.
            Vector3[] positions = Application.isPlaying ? _cannonPositions : PreviewCannonPositions();
            if (positions == null) return;
            foreach (Vector3 p in positions)
            {
                GizmoSphere(p, 0.4f, Color.yellow);
                // Each arrow points from a cannon toward the arena centre.
                GizmoArrow(p, (center - p).normalized * 2f, Color.red);
            }
        }

        void DrawArenaOutline(Vector3 center)
        {
            int sides = Mathf.Max(3, _arenaGizmoSides);
            Color prev = Gizmos.color;
            Gizmos.color = new Color(1f, 0.6f, 0.1f, 0.6f);
            // Starts at +X. The last iteration (i == sides) returns to that point, which closes
            // the polygon.
            Vector3 prev2 = center + new Vector3(_arenaRadius, 0f, 0f);
            for (int i = 1; i <= sides; i++)
            {
                float a = (i / (float)sides) * Mathf.PI * 2f;
                Vector3 cur = center + new Vector3(Mathf.Cos(a) * _arenaRadius, 0f, Mathf.Sin(a) * _arenaRadius);
                Gizmos.DrawLine(prev2, cur);
                prev2 = cur;
            }
            Gizmos.color = prev;
        }

        /// <summary>
        /// Repeats BuildCannonLayout's placement without touching the cycle arrays or any runtime
        /// state.
        /// </summary>
        Vector3[] PreviewCannonPositions()
        {
            if (_cannonTransforms != null && _cannonTransforms.Length > 0)
            {
                var arr = new Vector3[_cannonTransforms.Length];
                for (int i = 0; i < arr.Length; i++)
                {
                    Transform t = _cannonTransforms[i];
                    arr[i] = t != null ? t.position : transform.position;
                }
                return arr;
            }
            int cannonCount = Mathf.Max(1, _cannonCount);
            var preview = new Vector3[cannonCount];
            float ring = _cannonRingRadius > 0f ? _cannonRingRadius : _arenaRadius;
            Vector3 center = transform.position + Vector3.up * _cannonHeight;
            for (int i = 0; i < cannonCount; i++)
            {
                float a = (i / (float)cannonCount) * Mathf.PI * 2f;
                preview[i] = center + new Vector3(Mathf.Cos(a) * ring, 0f, Mathf.Sin(a) * ring);
            }
            return preview;
        }
    }
}
