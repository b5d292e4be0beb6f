/*
 * Spawns pooled rocks on a schedule derived from tick time and removes them again. Each tick,
 * OnTick first expires rocks older than their lifetime and then checks whether the current cycle's
 * trigger time has passed. Each cycle gets at most one spawn attempt. Every per-rock choice
 * (prefab, spawn pose, scale, mass, launch force, trigger offset) comes from RandRange or RandInt,
 * fed with the cycle index and a field-specific salt. A rock leaves either by timing out in
 * UpdateActiveRocks or through OnRockReachedFinish, and both paths return it to the pool recorded
 * when it spawned.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TalbeRen.Obstacles.Physics
{
    /// <summary>
    /// Kaya rampası engeli: tick'e bağlı deterministik bir takvimle havuzlanmış kaya
    /// prefab'larından kaya doğurur, her kayaya tick-tohumlu ölçek, kütle ve başlangıç
    /// itkisi verir. HİÇBİR <c>Random</c> KULLANMAZ — tüm seçimler deterministik karma
    /// üzerinden yapılır. Kayalar bitiş alanına (<see cref="RockFinishZone"/>) ulaşınca
    /// ya da ömürleri dolunca havuza döner.
    /// </summary>
    public sealed class RockRamp : PhysicsObstacleBase
    {
        // ---------------------------------------------------------------------
        // Authored data (inspector-tunable per ramp instance)
        // ---------------------------------------------------------------------

        [Header("Havuzlanan Kaya Prefab'ları")]
        [Tooltip("Bu rampaya özel kaya prefab'ları (Rock component'i taşımalı) — "
               + "her rampa FARKLI prefab'lar atayabilir. Her doğuşta aralarından tick-tohumlu "
               + "rastgele biri seçilir.")]
        [SerializeField] private GameObject[] _rockPrefabs;

        [Header("Spawn Noktaları (öncelikli) veya Alan (boşsa)")]
        [Tooltip("Elle yerleştirilmiş doğuş noktaları (rampanın üst ucu). Doluysa HER doğuşta "
               + "aralarından tick-tohumlu rastgele biri seçilir; boşsa aşağıdaki spawn ALANI "
               + "kullanılır.")]
        [SerializeField] private Transform[] _spawnPoints;
        /// <summary>
        /// This is the full extent, not a half-size: RandomAreaPoint halves it per axis, so the
        /// default (4, 0.5, 2) gives offsets within ±2 on X, ±0.25 on Y and ±1 on Z around the
        /// center.
        /// </summary>
        [Tooltip("Spawn ALANI'nın dünya-birimi boyutu (X/Y/Z yarım-genişlik × 2) — içinde "
               + "deterministik rastgele bir nokta seçilir. Sadece _spawnPoints boşken etkilidir.")]
        [SerializeField] private Vector3 _spawnAreaSize = new Vector3(4f, 0.5f, 2f);
        [Tooltip("Spawn ALANI'nın merkezi (opsiyonel) — atanmazsa bu GameObject'in kendi konumu "
               + "kullanılır. Sadece _spawnPoints boşken etkilidir.")]
        [SerializeField] private Transform _spawnAreaCenterOverride;

        /// <summary>
        /// Awake normalizes this once; a vector with sqrMagnitude at or below 0.0001 falls back to
        /// Vector3.forward. The default (0, -0.35, 1) has length of about 1.06 and normalizes to
        /// roughly (0, -0.33, 0.94).
        /// </summary>
        [Header("Rampa Yönü")]
        [Tooltip("Kayaların başlangıç itkisinin uygulandığı yön (dünya-uzayı, otomatik "
               + "normalize edilir) — rampanın 'aşağı' eğimini temsil eder.")]
        [SerializeField] private Vector3 _rampDirection = new Vector3(0f, -0.35f, 1f);

        /// <summary>
        /// ProcessSpawnSchedule still clamps this to at least 0.1 at runtime, because values set
        /// from code bypass the inspector minimum.
        /// </summary>
        [Header("Doğuş Zamanlaması (frequency)")]
        [Tooltip("Ortalama doğuş aralığı (sn).")]
        [Min(0.2f)]
        [SerializeField] private float _spawnInterval = 2.5f;
        /// <summary>
        /// Jitter shifts the trigger away from the cycle midpoint, and the result is clamped to
        /// stay 0.05 s inside the cycle. With interval 2.5 and jitter 0.6, the trigger falls
        /// between 0.65 and 1.85 s into the cycle. A jitter larger than half the interval only pins
        /// the trigger to those edges.
        /// </summary>
        [Tooltip("Doğuş anına eklenen deterministik rastgele sapma (±sn) — takvimi öngörülemez "
               + "kılar.")]
        [Min(0f)]
        [SerializeField] private float _spawnIntervalJitter = 0.6f;

        /// <summary>
        /// Scale, mass and launch force each use their own salt, so within one cycle they vary
        /// independently of each other.
        /// </summary>
        [Header("Kaya Rastgeleliği")]
        [Tooltip("Kayanın tekdüze ölçeği (boyut) — min/max arası tick-tohumlu rastgele.")]
        [Min(0.05f)]
        [SerializeField] private float _rockScaleMin = 0.6f;
        [Min(0.05f)]
        [SerializeField] private float _rockScaleMax = 1.6f;
        [Tooltip("Kayanın kütlesi (kg) — min/max arası tick-tohumlu rastgele.")]
        [Min(0.1f)]
        [SerializeField] private float _rockMassMin = 8f;
        [Min(0.1f)]
        [SerializeField] private float _rockMassMax = 40f;
        [Tooltip("Doğuşta rampa yönünde uygulanan başlangıç itki büyüklüğü — min/max arası "
               + "tick-tohumlu rastgele.")]
        [Min(0f)]
        [SerializeField] private float _launchForceMin = 4f;
        [Min(0f)]
        [SerializeField] private float _launchForceMax = 14f;

        /// <summary>
        /// When this limit is reached, the cycle is still consumed: _lastSpawnCycle is set before
        /// TrySpawnRock, so the skipped cycle is not retried on later ticks.
        /// </summary>
        [Header("Sınırlar ve Temizlik")]
        [Tooltip("Ekranda AYNI ANDA bulunabilecek maksimum kaya sayısı — dolu iken yeni doğuş "
               + "döngüsü sessizce atlanır (bkz. sınıf-üstü not).")]
        [Min(1)]
        [SerializeField] private int _maxConcurrentRocks = 6;
        /// <summary>
        /// Measured from SpawnTime in the tick time passed to OnTick, not in wall-clock time.
        /// </summary>
        [Tooltip("Bir kayanın doğuştan itibaren ne kadar sonra (bitiş alanına ulaşmasa bile) "
               + "havuza döneceği (sn).")]
        [Min(0.5f)]
        [SerializeField] private float _rockLifetimeSeconds = 12f;

        /// <summary>
        /// Every prefab gets its own pool built with these same two values, so the ramp's total
        /// pooled rocks grow with the number of prefabs.
        /// </summary>
        [Header("Havuz Boyutları (her _rockPrefabs elemanı için ayrı ayrı uygulanır)")]
        [Min(0)]
        [SerializeField] private int _rockPrewarm = 3;
        [Min(1)]
        [SerializeField] private int _rockCap = 10;

        // ---------------------------------------------------------------------
        // Runtime state
        // ---------------------------------------------------------------------

        /// <summary>Her _rockPrefabs elemanının Rock bileşeni (aynı indeks).</summary>
        private Rock[] _rockComponents;

        /// <summary>Her _rockPrefabs elemanı için ayrı havuz (aynı indeks).</summary>
        private ObstaclePool<Rock>[] _rockPools;

        /// <summary>
        /// En son doğuş denemesi yapılan döngü indeksi — her döngüde en fazla bir deneme yapılır.
        /// Eşzamanlı kaya limiti bu indekse değil, <c>_activeRocks</c> sayısına göre uygulanır.
        /// </summary>
        private int _lastSpawnCycle = -1;

        /// <summary>Sahnede (takip listesinde) şu an CANLI olan kayalar.</summary>
        private readonly List<ActiveRock> _activeRocks = new List<ActiveRock>(16);

        /// <summary>
        /// <c>Awake</c>'te normalize edilmiş <c>_rampDirection</c>.
        /// </summary>
        private Vector3 _rampDirectionNormalized;

        // Her rastgele alan için ayrı, sabit bir tohum tuzlaması — alanlar aynı döngü
        // indeksinden birbirinden bağımsız değerler alır.
        private const int JitterSalt = 1;
        private const int PrefabSalt = 2;
        private const int SpawnPointSalt = 3;
        private const int ScaleSalt = 4;
        private const int MassSalt = 5;
        private const int ForceSalt = 6;
        private const int AreaXSalt = 7;
        private const int AreaYSalt = 8;
        private const int AreaZSalt = 9;

        protected override void Awake()
        {
            // The base setup runs before the pools are built.
            base.Awake();
            _rampDirectionNormalized = _rampDirection.sqrMagnitude > 0.0001f
                ? _rampDirection.normalized
                : Vector3.forward;

            // A null prefab array gives zero-length arrays, and ProcessSpawnSchedule then returns
            // before doing anything.
            int templateCount = _rockPrefabs != null ? _rockPrefabs.Length : 0;
            _rockComponents = new Rock[templateCount];
            _rockPools = new ObstaclePool<Rock>[templateCount];
            Transform host = transform;
            for (int i = 0; i < templateCount; i++)
            {
                GameObject prefab = _rockPrefabs[i];
                // The slot stays aligned with _rockPrefabs even when an entry is null or has no
                // Rock, so a chosen prefab index maps straight to its pool.
                Rock template = prefab != null ? prefab.GetComponent<Rock>() : null;
                _rockComponents[i] = template;
                _rockPools[i] = new ObstaclePool<Rock>(template, host, _rockPrewarm, _rockCap);
            }
        }

        // ---------------------------------------------------------------------
        // Tick — deterministic spawn cadence, active-rock tracking, lifetime timeout
        // ---------------------------------------------------------------------

        protected override void OnTick(int tick, float dt, float time)
        {
            // Expiring first lets rocks freed this tick count toward the concurrency limit in the
            // same tick's spawn check.
            UpdateActiveRocks(time);
            ProcessSpawnSchedule(time);
        }

        private void ProcessSpawnSchedule(float time)
        {
            int templateCount = _rockPrefabs != null ? _rockPrefabs.Length : 0;
            if (templateCount == 0)
            {
                return; // havuz yok
            }

            float interval = Mathf.Max(0.1f, _spawnInterval);
            // For example, at time 7.3 with interval 2.5 this gives cycle 2, which starts at 5.0.
            int cycleIndex = Mathf.FloorToInt(time / interval);
            float cycleStart = cycleIndex * interval;

            // Döngü indeksinden deterministik sapma.
            float jitter = RandRange(cycleIndex, JitterSalt, -_spawnIntervalJitter, _spawnIntervalJitter);
            // Continuing the example, the trigger is 5.0 + clamp(1.25 + jitter, 0.05, 2.45); a
            // jitter of 0.4 gives 6.65. The jitter depends only on the cycle index, so it stays
            // the same on every tick of that cycle.
            float triggerTime = cycleStart + Mathf.Clamp(interval * 0.5f + jitter, 0.05f, interval - 0.05f);

            if (time < triggerTime)
            {
                return;
            }
            // Once cycle 2 has fired, every later tick in cycle 2 returns here. If a single tick
            // jumps past a whole cycle, that cycle never gets an attempt.
            if (cycleIndex == _lastSpawnCycle)
            {
                return; // bu döngü için ZATEN bir giriş denendi — tek doğuş döngüsü başına en fazla bir deneme.
            }
            // This is recorded before the attempt, so a failed spawn (limit reached, null pool,
            // empty pool) still uses up the cycle.
            _lastSpawnCycle = cycleIndex;

            TrySpawnRock(cycleIndex, time);
        }

        private void TrySpawnRock(int cycleIndex, float time)
        {
            // Limit, şu an takip edilen aktif kaya sayısına göre uygulanır.
            if (_activeRocks.Count >= Mathf.Max(1, _maxConcurrentRocks))
            {
                return;
            }

            // Deterministik prefab seçimi.
            int templateIndex = RandInt(cycleIndex, PrefabSalt, 0, _rockPrefabs.Length);
            ObstaclePool<Rock> pool = _rockPools[templateIndex];
            if (pool == null)
            {
                return;
            }

            // The pose is resolved before Get so the pooled rock appears already at its spawn
            // point.
            ResolveSpawnTransform(cycleIndex, out Vector3 position, out Quaternion rotation);

            Rock rock = pool.Get(position, rotation);
            // When the pool hands back nothing, the attempt ends without tracking anything.
            if (rock == null)
            {
                return;
            }

            float scale = RandRange(cycleIndex, ScaleSalt, _rockScaleMin, _rockScaleMax);
            float mass = RandRange(cycleIndex, MassSalt, _rockMassMin, _rockMassMax);
            float force = RandRange(cycleIndex, ForceSalt, _launchForceMin, _launchForceMax);
            Vector3 initialImpulse = _rampDirectionNormalized * force;

            // The impulse is in world space along the normalized ramp direction. The pool is
            // stored together with the rock so that both exit paths return it to the pool it came
            // from.
            rock.Configure(scale, mass, initialImpulse);
            _activeRocks.Add(new ActiveRock
            {
                Instance = rock,
                Pool = pool,
                SpawnTime = time,
            });
        }

        private void ResolveSpawnTransform(int cycleIndex, out Vector3 pos, out Quaternion rot)
        {
            int pointCount = _spawnPoints != null ? _spawnPoints.Length : 0;
            if (pointCount > 0)
            {
                // The index uses its own salt, so the choice of spawn point does not follow the
                // choice of prefab.
                int index = RandInt(cycleIndex, SpawnPointSalt, 0, pointCount);
                Transform point = _spawnPoints[index];
                // A null entry falls back to the random area point rather than trying another
                // listed point.
                if (point != null)
                {
                    pos = point.position;
                    rot = point.rotation;
                    return;
                }
            }

            pos = RandomAreaPoint(cycleIndex);
            // Area spawns always use identity rotation, unlike spawn points, which pass on their
            // own rotation.
            rot = Quaternion.identity;
        }

        private Vector3 RandomAreaPoint(int cycleIndex)
        {
            Vector3 center = _spawnAreaCenterOverride != null
                ? _spawnAreaCenterOverride.position
                : transform.position;
            Vector3 half = _spawnAreaSize * 0.5f;
            float x = RandRange(cycleIndex, AreaXSalt, -half.x, half.x);
            float y = RandRange(cycleIndex, AreaYSalt, -half.y, half.y);
            float z = RandRange(cycleIndex, AreaZSalt, -half.z, half.z);
            return center + new Vector3(x, y, z);
        }

        private void UpdateActiveRocks(float time)
        {
            // The loop runs backwards so RemoveAt does not shift entries that have not been
            // visited yet.
            for (int i = _activeRocks.Count - 1; i >= 0; i--)
            {
                ActiveRock active = _activeRocks[i];
                // Unity's equality treats a destroyed instance as null, so such entries are
                // dropped without being returned to a pool.
                if (active.Instance == null)
                {
                    _activeRocks.RemoveAt(i);
                    continue;
                }

                // For example, a rock spawned at 3.0 with a 12 s lifetime is returned on the first
                // tick where time is 15.0 or more.
                if (time >= active.SpawnTime + _rockLifetimeSeconds)
                {
                    // Bitiş alanında yakalanmadan ömrü doldu — havuza iade.
                    active.Pool.Return(active.Instance);
                    _activeRocks.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Bitiş alt-alanı tetiklendiğinde <see cref="RockFinishZone"/> tarafından çağrılır.
        /// Kaya takip listesindeyse onu kendi havuzuna iade eder ve kaydını siler.
        /// </summary>
        public void OnRockReachedFinish(Rock rock)
        {
            if (rock == null)
            {
                return;
            }

            // A linear search; a rock that is not in the list (already timed out, or not spawned
            // by this ramp) falls through and is ignored, so this method cannot return it a second
            // time.
            for (int i = 0; i < _activeRocks.Count; i++)
            {
                if (_activeRocks[i].Instance != rock)
                {
                    continue;
                }

                _activeRocks[i].Pool.Return(rock);
                _activeRocks.RemoveAt(i);
                return;
            }
        }

        // ---------------------------------------------------------------------
        // Editor gizmoları
        // ---------------------------------------------------------------------

        private void OnDrawGizmosSelected()
        {
            // Spawn points take precedence here just as they do in ResolveSpawnTransform, so the
            // gizmo shows whichever mode is active.
            if (_spawnPoints != null && _spawnPoints.Length > 0)
            {
                foreach (Transform point in _spawnPoints)
                {
                    if (point == null)
                    {
                        continue;
                    }
                    GizmoSphere(point.position, 0.4f, Color.yellow);
                    GizmoArrow(point.position, RampDirNormalizedForGizmo() * 2f, new Color(0.2f, 0.6f, 1f, 0.9f));
                }
            }
            else
            {
                Vector3 center = _spawnAreaCenterOverride != null
                    ? _spawnAreaCenterOverride.position
                    : transform.position;
                Color prev = Gizmos.color;
                Gizmos.color = new Color(0.2f, 1f, 0.4f, 0.5f);
                // Drawn at the full _spawnAreaSize, which matches the halved offsets used in
                // RandomAreaPoint.
                Gizmos.DrawWireCube(center, _spawnAreaSize);
                Gizmos.color = prev;
            }

            GizmoArrow(transform.position, RampDirNormalizedForGizmo() * 3f, new Color(1f, 0.4f, 0.1f, 1f));
        }

        /// <summary>
        /// This repeats the normalization from Awake because gizmos can draw in edit mode, where
        /// Awake has not run.
        /// </summary>
        private Vector3 RampDirNormalizedForGizmo()
        {
            return _rampDirection.sqrMagnitude > 0.0001f ? _rampDirection.normalized : Vector3.forward;
        }

        // ---------------------------------------------------------------------
        // Runtime bookkeeping
        // ---------------------------------------------------------------------

        private struct ActiveRock
        {
            /// <summary>Kayanın sahnedeki örneği.</summary>
            public Rock Instance;
            /// <summary>
            /// The pool that produced Instance; returns always go back here.
            /// </summary>
            public ObstaclePool<Rock> Pool;
            /// <summary>
            /// Tick time at spawn, compared against _rockLifetimeSeconds in UpdateActiveRocks.
            /// </summary>
            public float SpawnTime;
        }
    }
}
