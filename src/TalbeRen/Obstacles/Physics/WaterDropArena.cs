/*
 * Runs a fixed-tempo schedule of falling-object attacks inside a circular area centred on this
 * object. Each OnTick first checks whether time has entered a new attack cycle. If a slot is free,
 * it places a marker at a point drawn from the cycle index and stores the drop and landing times.
 * It then advances every active slot: it spawns the falling object when its drop time arrives, and
 * on landing it plays a splash and returns marker and object to their pools. Slots are fixed-size
 * structs that are copied out, changed and written back, and all three visual kinds come from
 * pools built in Awake.
 */
using System;
using UnityEngine;

namespace TalbeRen.Obstacles.Physics
{
    /// <summary>
    /// Yuvarlak arena alanı içinde deterministik olarak seçilen noktalarda kırmızı hedefler belirir; uyarı
    /// süresi dolunca hedefin üstünden havuzlanmış bir nesne düşer ve iniş anında tek bir su sıçraması
    /// (VFX) oynatılır.
    ///
    /// <para>Her <c>_attackInterval</c> saniyede bir yeni saldırı başlar; eşzamanlı saldırı sayısı
    /// <c>_maxSimultaneousTargets</c> slotla sınırlıdır — kapasite doluysa o döngünün saldırısı atlanır.
    /// Hedef noktası ve düşen prefab, döngü indeksinden türetilen tohumlu rastgele değerlerle seçilir.</para>
    ///
    /// <para>Hedef işaretleri, düşen nesneler ve sıçrama efektleri <see cref="ObstaclePool{T}"/> ile
    /// havuzlanır.</para>
    /// </summary>
    public sealed class WaterDropArena : PhysicsObstacleBase
    {
        // ---- Arena TANIM ----
        [Header("Arena (merkez = bu GameObject'in konumu)")]
        [Tooltip("Hedeflerin seçildiği dairesel alanın yarıçapı (dünya birimi).")]
        [SerializeField, Min(1f)] private float _arenaRadius = 15f;
        [Tooltip("Yalnız gizmo çizimi için — arenayı çokgen olarak önizler (3-32). Hedef seçimini ETKİLEMEZ, " +
                 "seçim her zaman tam dairededir.")]
        [SerializeField, Range(3, 32)] private int _arenaGizmoSides = 24;

        // ---- Zamanlama/tempo ----
        [Header("Hedef Zamanlaması")]
        [Tooltip("Aynı anda en fazla kaç kırmızı hedef/düşen nesne birlikte aktif olabilir (eşzamanlı slot sayısı).")]
        [SerializeField, Min(1)] private int _maxSimultaneousTargets = 3;
        /// <summary>
        /// A slot stays busy for warning plus fall time; with 2.5 s cycles, a 3 s warning and a 1 s
        /// fall, each attack lasts 4 s, so at most two overlap and three slots never skip.
        /// </summary>
        [Tooltip("Yeni bir saldırının (kırmızı hedef) başlama sıklığı (sn) — kapasite doluysa o döngünün " +
                 "saldırısı sessizce atlanır, takvim durmaz.")]
        [SerializeField, Min(0.2f)] private float _attackInterval = 2.5f;
        [Header("Uyarı (kırmızı hedef)")]
        [Tooltip("Kırmızı hedefin, nesne düşmeye başlamadan önce göründüğü süre (sn) — spec: 'yaklaşık üç " +
                 "saniye'.")]
        [SerializeField, Min(0.2f)] private float _warningDuration = 3f;
        [Tooltip("Kırmızı hedef dekalının yarıçapı (dünya birimi).")]
        [SerializeField, Min(0.2f)] private float _targetRadius = 2.5f;
        [Header("Düşüş")]
        [Tooltip("Düşen nesnenin başladığı yükseklik (hedef noktasının üstünde, dünya birimi).")]
        [SerializeField, Min(0.5f)] private float _dropHeight = 10f;
        [Tooltip("Düşüşün (dropHeight'tan zemine) süresi (sn).")]
        [SerializeField, Min(0.1f)] private float _fallDuration = 1f;

        /// <summary>
        /// Entries keep the same index order as the pool array built in Awake.
        /// </summary>
        [Tooltip("Gökten düşecek nesneler — HER SALDIRIDA aralarından biri deterministik seçilir (RandInt). Her " +
                 "eleman kök seviyesinde bir WaterDropObject bileşeni İÇERMELİDİR; içermeyen/null eleman " +
                 "sessizce atlanır (o slottaki havuz devre dışı kalır, hiçbir zaman fırlatmaz).")]
        [SerializeField] private GameObject[] _dropPrefabs;

        // ---- Su sıçraması ----
        [Header("Su Sıçraması (VFX + Ses — TEK etki, kuvvet/hasar/kamera sarsıntısı YOK)")]
        [Tooltip("Sıçrama sesinin oynatma seviyesi (0..1).")]
        [SerializeField, Range(0f, 1f)] private float _splashSfxVolume = 0.85f;
        [Tooltip("Sıçrama sesinin perdesi — projede özel bir 'splash' klibi YOK (bkz. WaterDropArena.TriggerSplash " +
                 "üst yorumu); mevcut ImpactThudClip'in perdesi hafif düşürülerek 'ıslak' bir his verilir.")]
        [SerializeField, Range(0.5f, 2f)] private float _splashSfxPitch = 0.9f;

        // ---- Havuzlanan kırmızı hedef/dekal marker prefab'ı ----
        [Header("Havuzlanan Prefab'lar")]
        [SerializeField] private WaterTarget _targetPrefab;

        // ---- Su sıçraması VFX prefab'ı ----
        [SerializeField] private PooledVfx _splashVfxPrefab;

        // ---- Havuz boyutları ----
        [Header("Havuz Boyutları")]
        [SerializeField, Min(0)] private int _targetPrewarm = 3;
        [SerializeField, Min(1)] private int _targetCap = 8;
        [SerializeField, Min(0)] private int _dropPrewarmPerPrefab = 2;
        [SerializeField, Min(1)] private int _dropCapPerPrefab = 6;
        [SerializeField, Min(0)] private int _splashPrewarm = 3;
        [SerializeField, Min(1)] private int _splashCap = 8;

        // Tohumlu rastgele değerler için ayrı tuzlar.
        private const int RadiusSalt = 1;
        /// <summary>
        /// Distinct salts give the radius, angle and prefab draws of one cycle different arguments
        /// to the same random helpers.
        /// </summary>
        private const int AngleSalt = 2;
        private const int PrefabSalt = 3;

        // Aktif hedef slotları.
        private TargetSlot[] _slots;
        /// <summary>
        /// Last cycle index handled; starting at -1 lets cycle 0 fire on the first tick.
        /// </summary>
        private int _lastCycleProcessed;

        // PERFORMANS
        private ObstaclePool<WaterTarget> _markerPool;
        /// <summary>
        /// One pool per entry of _dropPrefabs, in the same order.
        /// </summary>
        private ObstaclePool<WaterDropObject>[] _dropPools;
        private ObstaclePool<PooledVfx> _splashPool;

        /// <summary>
        /// Slot count and pools are fixed here; later changes to _maxSimultaneousTargets or the
        /// prefab list do not resize them.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            // At least one slot, so the guard in OnTick only trips if Awake has not run.
            _slots = new TargetSlot[Mathf.Max(1, _maxSimultaneousTargets)];
            _lastCycleProcessed = -1;

            Transform poolParent = transform;
            _markerPool = new ObstaclePool<WaterTarget>(_targetPrefab, poolParent, _targetPrewarm, _targetCap);
            _splashPool = new ObstaclePool<PooledVfx>(_splashVfxPrefab, poolParent, _splashPrewarm, _splashCap);

            int prefabCount = _dropPrefabs != null ? _dropPrefabs.Length : 0;
            _dropPools = new ObstaclePool<WaterDropObject>[prefabCount];
            for (int i = 0; i < prefabCount; i++)
            {
                GameObject prefab = _dropPrefabs[i];
                WaterDropObject dropComponent = prefab != null ? prefab.GetComponent<WaterDropObject>() : null;
                // A pool is created even for a null or component-less entry, so PrefabIndex still
                // maps directly to a pool.
                _dropPools[i] = new ObstaclePool<WaterDropObject>(dropComponent, poolParent, _dropPrewarmPerPrefab, _dropCapPerPrefab);
            }
        }

        protected override void OnTick(int tick, float dt, float time)
        {
            if (_slots == null || _slots.Length == 0) return;

            // Scheduling runs before the slot update, so a slot that lands in this same call is
            // not yet free for the new cycle's attack.
            ProcessAttackSchedule(time);
            UpdateSlots(time);
        }

        // ---- Zamanlama ----

        /// <summary>Yeni bir döngüye geçildiyse boş bir slota saldırı yerleştirir: hedef uyarısı döngü
        /// başında başlar, düşüş uyarı süresi sonunda başlar ve düşüş süresi sonunda iniş olur.</summary>
        private void ProcessAttackSchedule(float time)
        {
            float interval = Mathf.Max(0.2f, _attackInterval);
            // With a 2.5 s interval, time 7.3 gives cycle 2, whose attack starts at 5.0, drops at
            // 8.0 with a 3 s warning and lands at 9.0 with a 1 s fall.
            int currentCycle = Mathf.FloorToInt(time / interval);
            // Only the cycle current at this call is handled; cycles skipped between calls produce
            // no attack.
            if (currentCycle == _lastCycleProcessed) return;
            _lastCycleProcessed = currentCycle;

            int freeSlot = FindFreeSlot();
            if (freeSlot < 0) return; // Eşzamanlı kapasite dolu — bu döngünün saldırısı atlanır, takvim durmaz

            float attackStart = currentCycle * interval;
            float warning = Mathf.Max(0f, _warningDuration);
            // The 0.05 s floor keeps landing strictly after the drop starts.
            float fall = Mathf.Max(0.05f, _fallDuration);
            float dropStartTime = attackStart + warning;
            float landTime = dropStartTime + fall;

            Vector3 targetPos = RandomArenaPoint(currentCycle);
            // The marker is given the cycle's start time, not the current time, as its warning
            // start.
            WaterTarget marker = SpawnMarker(targetPos, attackStart, dropStartTime);

            int prefabCount = _dropPools != null ? _dropPools.Length : 0;
            // An empty prefab list leaves index 0, which SpawnDropVisual then rejects by returning
            // null.
            int prefabIndex = prefabCount > 0 ? RandInt(currentCycle, PrefabSalt, 0, prefabCount) : 0;

            _slots[freeSlot] = new TargetSlot
            {
                Active = true,
                DropSpawned = false,
                TargetPos = targetPos,
                DropStartTime = dropStartTime,
                LandTime = landTime,
                PrefabIndex = prefabIndex,
                Marker = marker,
                Visual = null,
            };
        }

        /// <summary>
        /// TargetSlot is a struct, so each entry is copied into a local, updated and written back;
        /// without the write-back, DropSpawned would reset and a new object would spawn on every
        /// call.
        /// </summary>
        private void UpdateSlots(float time)
        {
            for (int i = 0; i < _slots.Length; i++)
            {
                TargetSlot slot = _slots[i];
                if (!slot.Active) continue;

                slot.Marker?.Tick(time);

                // The drop spawns on the first call at or after its start time; a large time step
                // can spawn it and land it in the same call.
                if (!slot.DropSpawned && time >= slot.DropStartTime)
                {
                    slot.Visual = SpawnDropVisual(slot.TargetPos, slot.PrefabIndex, slot.DropStartTime, slot.LandTime);
                    slot.DropSpawned = true;
                }
                slot.Visual?.Tick(time);

                // The splash plays even when the marker or falling object could not be taken from
                // a pool.
                if (time >= slot.LandTime)
                {
                    TriggerSplash(slot.TargetPos);
                    if (slot.Marker != null) slot.Marker.OwnerPool?.Return(slot.Marker);
                    if (slot.Visual != null) slot.Visual.OwnerPool?.Return(slot.Visual);
                    // Resetting to default sets Active false and drops the references, freeing the
                    // slot for FindFreeSlot.
                    _slots[i] = default;
                }
                else
                {
                    _slots[i] = slot;
                }
            }
        }

        // ---- Hedefleme yardımcıları ----

        /// <summary>Arena dairesi içinde tek tip dağılımlı bir nokta (yarıçap karekökü düzeltmesi).</summary>
        private Vector3 RandomArenaPoint(int cycleIndex)
        {
            // u = 0.25 gives r = 0.5 × radius; the square root spreads points evenly by area
            // instead of crowding the centre.
            float u = RandRange(cycleIndex, RadiusSalt, 0f, 1f);
            float v = RandRange(cycleIndex, AngleSalt, 0f, 1f);
            float r = _arenaRadius * Mathf.Sqrt(u);
            float angle = v * Mathf.PI * 2f;

            // Offsets stay in the horizontal plane at this object's height.
            return transform.position + new Vector3(
                Mathf.Cos(angle) * r,
                0f,
                Mathf.Sin(angle) * r);
        }

        /// <summary>İlk boş slot indeksi — yoksa -1 (kapasite dolu).</summary>
        private int FindFreeSlot()
        {
            // The first free slot wins, so lower indices are reused first.
            for (int i = 0; i < _slots.Length; i++)
            {
                if (!_slots[i].Active) return i;
            }
            return -1;
        }

        // ---- Görsel (havuzlanmış) ----

        private WaterTarget SpawnMarker(Vector3 pos, float warnStart, float holdEnd)
        {
            WaterTarget marker = _markerPool.Get(pos, Quaternion.identity);
            // When the pool yields nothing, the slot still runs its schedule without a marker.
            if (marker == null) return null;
            marker.OwnerPool = _markerPool;
            marker.Begin(pos, warnStart, holdEnd, _targetRadius);
            return marker;
        }

        /// <summary>Seçilen prefab havuzundan bir nesne alır ve hedefin üstünden hedefe düşüşünü başlatır.</summary>
        private WaterDropObject SpawnDropVisual(Vector3 targetPos, int prefabIndex, float startTime, float landTime)
        {
            int prefabCount = _dropPools != null ? _dropPools.Length : 0;
            if (prefabCount == 0) return null;

            // The clamp keeps the index inside the pool array.
            var pool = _dropPools[Mathf.Clamp(prefabIndex, 0, prefabCount - 1)];
            if (pool == null) return null;

            // The start point is directly above the target, at least 0.1 units up.
            Vector3 startPos = targetPos + (Vector3.up * Mathf.Max(0.1f, _dropHeight));
            WaterDropObject visual = pool.Get(startPos, Quaternion.identity);
            if (visual == null) return null;
            // UpdateSlots later uses OwnerPool to know where to return the object.
            visual.OwnerPool = pool;
            visual.BeginFall(startPos, targetPos, startTime, landTime);
            return visual;
        }

        private void TriggerSplash(Vector3 pos)
        {
            // Unlike markers and drops, this class keeps no reference to the splash after Play.
            PooledVfx splash = _splashPool.Get(pos, Quaternion.identity);
            if (splash != null)
            {
                splash.OwnerPool = _splashPool;
                splash.Play();
            }
        }

        // ---- Gizmos ----

        private void OnDrawGizmosSelected()
        {
            // Draws a static preview only: the outline, one sample target at half radius forward,
            // and the drop arrow from drop height.
            Vector3 center = transform.position;

            // Arena dairesi.
            DrawArenaOutline(center);

            // Örnek hedef küresi + düşüş oku.
            Vector3 sample = center + Vector3.forward * (_arenaRadius * 0.5f);
            float fall = Mathf.Max(0.1f, _dropHeight);
            GizmoSphere(sample, Mathf.Max(0.1f, _targetRadius), new Color(1f, 0.1f, 0.05f, 0.85f));
            GizmoArrow(sample + (Vector3.up * fall), Vector3.down * fall, new Color(0.2f, 0.6f, 1f, 0.85f));
        }

        /// <summary>Arena dairesini <c>_arenaGizmoSides</c> kenarlı bir çokgen olarak çizer.</summary>
        private void DrawArenaOutline(Vector3 center)
        {
            // Starts at angle 0 and runs to i = sides, which comes back to the first point and
            // closes the polygon; 24 sides means 15° steps.
            int sides = Mathf.Max(3, _arenaGizmoSides);
            Color prev = Gizmos.color;
            Gizmos.color = new Color(0.1f, 0.5f, 1f, 0.6f);

            Vector3 prevPoint = center + new Vector3(_arenaRadius, 0f, 0f);
            for (int i = 1; i <= sides; i++)
            {
                float angle = (i / (float)sides) * Mathf.PI * 2f;
                Vector3 point = center + new Vector3(Mathf.Cos(angle) * _arenaRadius, 0f, Mathf.Sin(angle) * _arenaRadius);
                Gizmos.DrawLine(prevPoint, point);
                prevPoint = point;
            }

            Gizmos.color = prev;
        }

        // ---- Veri yapısı ----

        private struct TargetSlot
        {
            /// <summary>
            /// False marks a free slot, so default(TargetSlot) is free.
            /// </summary>
            public bool Active;
            /// <summary>
            /// Keeps the falling object from being spawned more than once.
            /// </summary>
            public bool DropSpawned;
            public Vector3 TargetPos;
            public float DropStartTime;
            public float LandTime;
            /// <summary>
            /// Index into _dropPools, chosen when the attack is scheduled.
            /// </summary>
            public int PrefabIndex;
            public WaterTarget Marker;
            public WaterDropObject Visual;
        }
    }
}
