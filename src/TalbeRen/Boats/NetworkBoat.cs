/*
 * Runs one networked racing boat. The server writes every synced value (checkpoint, lap, deaths,
 * size, skin, crew capacity, status flags, timers, and the impact and death sequences) through
 * guarded API methods and its own tick. Each peer then turns changes in those values into visuals,
 * sound and haptics by comparing them every frame with cached copies in TimeManager_OnUpdate.
 * Deaths and impacts are sent as incrementing sequence counters plus a position, so each increment
 * replays one effect even when the payload values repeat. Death hides the boat and freezes it
 * kinematically until a tick-timed or immediate CompleteRespawn teleports it with invulnerability.
 * The hull collider is built once from a mesh aligned to the visual model's authored pose, and
 * only the visual model is animated for water bobbing and impact wobble.
 */
using System;
using System.Collections.Generic;
using FishNet.Component.Transforming;
using FishNet.Managing.Timing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using FishNet.Utility.Template;
using UnityEngine;
using ObveRa.Audio;
using ObveRa.Core;
using ObveRa.Particles;
using TalbeRen.Net;
using TalbeRen.Networking;
using TalbeRen.Obstacles;
using TalbeRen.Systems;
using TalbeRen.Cosmetics;
using TalbeRen.Players;
using TalbeRen.Juice;
using TalbeRen.CameraRig;
using TalbeRen.Audio;
using TalbeRen.Visuals;

namespace TalbeRen.Boats
{
    /// <summary>
    /// Rigidbody is required because physics, freezing on death and Teleport all go through the
    /// lazily cached Rigidbody property.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    [DisallowMultipleComponent]
    public class NetworkBoat : TickNetworkBehaviour
    {
        #region Static Registry

        /// <summary>
        /// Holds every boat from OnStartNetwork until OnStopNetwork. Destroyed entries can linger
        /// here until FindByIndex prunes them.
        /// </summary>
        public static readonly List<NetworkBoat> All = new List<NetworkBoat>();

        /// <summary>
        /// Clears the list when the subsystem registers, so boats from a previous play session are
        /// not carried over when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetAllRegistry() { All.Clear(); }

        public static NetworkBoat FindByIndex(int boatIndex)
        {
            // Walks backwards so that RemoveAt on a destroyed (Unity-null) entry does not skip the
            // next element. Returns the first live match counted from the end, or null.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                var boat = All[i];
                if (boat == null) All.RemoveAt(i);
                else if (boat.BoatIndex == boatIndex) return boat;
            }
            return null;
        }

        #endregion

        [SerializeField] private BoatDefinition _definition;

        [Header("Görsel Model (Ship)")]
        [Tooltip("Gövde modeli. Fizik ayrı düşük-poligon hull collider'dadır; bu referans görsel ve authored poz kaynağıdır.")]
        [SerializeField] private Transform _visual;
        /// <summary>
        /// BuildHullCollider uses this mesh only when _visual is also assigned. Otherwise it takes
        /// the sharedMesh of the first MeshFilter under _visual.
        /// </summary>
        [Tooltip("Opsiyonel: hull collider için GÖRSELDEN AYRI mesh. Boşsa görsel mesh kullanılır (eski davranış). Dolu ise görsel serbestçe değiştirilebilir, collider bu mesh'ten kurulur. Bu mesh de Read/Write açık olmalı; convex'e çevrileceği için LOW-POLY öner. Görselle AYNI yerel uzayda (aynı modelden) export edilmeli ki hizalı otursun.")]
        [SerializeField] private Mesh _hullColliderMesh;
        [Tooltip("Açık: kök BoxCollider yerine gövde meshinden CONVEX collider kurulur (bot şekline uygun, performanslı). Ship mesh Read/Write açık olmalı.")]
        [SerializeField] private bool _buildHullCollider = true;

        [Header("Mürettebat kapasitesi (oyuncu çıkınca bot küçülür)")]
        [Tooltip("Görsel gövdenin MeshFilter'ı — kapasite değişince mesh'i değişir.")]
        [SerializeField] private MeshFilter _hullFilter;
        [Tooltip("Kapasiteye göre görsel gövde mesh'leri: [0]=2 kişilik, [1]=3, [2]=4. Boşsa mesh değişmez.")]
        [SerializeField] private Mesh[] _capacityMeshes;
        /// <summary>
        /// ApplyCrewCapacity applies this rotation to _hullFilter's transform whenever the index is
        /// in range, even when no mesh exists at that index.
        /// </summary>
        [Tooltip("Kapasiteye göre gövde mesh'inin yerel rotasyonu (Euler), _capacityMeshes ile aynı sıra. 2 kişilik mesh FBX'ten 90° X döndürülmüş gelir; 3/4 kişilik dik durur (Boat_ThreeP/FourP bunu identity'ye override eder).")]
        [SerializeField] private Vector3[] _capacityHullEuler = { new Vector3(90f,0f,0f), Vector3.zero, Vector3.zero };

        [Header("Su Görsel Esnemesi")]
        [Tooltip("Yalnız görsel modelde çalışır; collider ve ağ fiziğini bozmaz.")]
        [SerializeField, Min(0f)] private float _waterVisualBob = 0.035f;
        [SerializeField, Min(0f)] private float _waterVisualPitch = 0.55f;
        [SerializeField, Min(0f)] private float _waterVisualRoll = 0.9f;
        /// <summary>
        /// The model's local Y shrinks by this fraction while X and Z widen by half of it, so the
        /// hull bulges as it squashes.
        /// </summary>
        [SerializeField, Range(0f, 0.05f)] private float _waterVisualSquash = 0.012f;
        /// <summary>
        /// Frequency is in radians per second of Time.time. Lerp is the exponential smoothing rate
        /// toward the target pose.
        /// </summary>
        [SerializeField, Min(0.1f)] private float _waterVisualFrequency = 1.4f;
        [SerializeField, Min(0.1f)] private float _waterVisualLerp = 8f;

        [Header("Çarpışma Sallanması (yalnız görsel)")]
        [SerializeField, Min(0.1f)] private float _softImpactThreshold = 1.1f;
        [SerializeField, Min(0f)] private float _softImpactKick = 2.2f;
        [SerializeField, Min(0.1f)] private float _softSpring = 24f;
        [SerializeField, Min(0f)] private float _softDamping = 7f;
        [SerializeField, Range(0f, 12f)] private float _softMaxTilt = 9f;
        [SerializeField, Range(0f, 0.4f)] private float _softImpactHoldSeconds = 0.04f;
        [SerializeField, Min(0.1f)] private float _softImpactRecoverSeconds = 0.4f;

        [Tooltip("Opsiyonel: ölüm patlaması VFX'i (ör. AllIn1 Toon Explosion). Atanırsa prosedürel patlama yerine bu tek-atım efekt DÜNYA'da (kopuk) doğar; boşsa eski koddan-üretilen patlama.")]
        [SerializeField] private GameObject _explosionVfxPrefab;

        public MeshFilter VisibleHull => _hullFilter;

        [Header("Death sounds (3D, per cause)")]
        [Tooltip("Empty = falls back to CommonSound.BoatCrash.")]
        [SerializeField] private SoundData _wallDeathSound;
        [Tooltip("Empty = falls back to CommonSound.BoatCrash.")]
        [SerializeField] private SoundData _obstacleDeathSound;
        [Tooltip("Empty = falls back to CommonSound.BoatCrash.")]
        [SerializeField] private SoundData _voidDeathSound;

        /// <summary>
        /// Set on every branch of BuildHullCollider, so the collider setup runs at most once per
        /// component even if OnStartNetwork fires again.
        /// </summary>
        private bool _hullBuilt;
        /// <summary>
        /// The ~HullCollider holder. It is assigned only when a convex hull was built, so
        /// SyncVisualAndHullPose leaves the fallback box alone.
        /// </summary>
        private Transform _hullTransform;

        public DeathCause DeathReason => LastDeathCause;

        #region Synced State (svars)
        /// <summary>
        /// Within this class, writes happen only on server paths (IsServerInitialized checks,
        /// OnStartServer, OnCollisionEnter, and CompleteRespawn called from them). Each SyncVar is
        /// built with a zero send rate.
        /// </summary>
        public readonly SyncVar<int> _svCurrentCheckpointId = new SyncVar<int>(new SyncTypeSettings(0f));
        public readonly SyncVar<int> _svDeaths = new SyncVar<int>(new SyncTypeSettings(0f));
        public readonly SyncVar<int> _svCrewCapacity = new SyncVar<int>(new SyncTypeSettings(0f));
        public readonly SyncVar<BoatStatusFlags> _svActiveStatusFlags = new SyncVar<BoatStatusFlags>(new SyncTypeSettings(0f));
        /// <summary>
        /// An impact is described by three values. The sequence increments once per qualifying
        /// collision, so peers notice a new hit even when its direction and point equal the
        /// previous one. The local vector is a boat-space direction scaled by strength from 0.35 to
        /// 1.
        /// </summary>
        public readonly SyncVar<int> _svVisualImpactSequence = new SyncVar<int>(new SyncTypeSettings(0f));
        public readonly SyncVar<Vector3> _svVisualImpactLocal = new SyncVar<Vector3>(new SyncTypeSettings(0f));
        public readonly SyncVar<Vector3> _svVisualImpactPosition = new SyncVar<Vector3>(new SyncTypeSettings(0f));
        /// <summary>
        /// Each increment makes every peer play the explosion and death sound once at
        /// _svDeathPosition, which is recorded before the boat is moved.
        /// </summary>
        public readonly SyncVar<int> _svDeathSequence = new SyncVar<int>(new SyncTypeSettings(0f));
        public readonly SyncVar<Vector3> _svDeathPosition = new SyncVar<Vector3>(new SyncTypeSettings(0f));
        public readonly SyncVar<int> StudyEliminatorBoat = new SyncVar<int>(new SyncTypeSettings(0f));

        public readonly SyncVar<DeathCause> _svLastDeathCause = new SyncVar<DeathCause>(new SyncTypeSettings(0f));
        /// <summary>
        /// True while a dead boat waits for its delayed respawn and again during post-respawn
        /// invulnerability. SweepExpiredStatus clears it once the Invulnerable flag is gone.
        /// </summary>
        public readonly SyncVar<bool> _svIsRespawning = new SyncVar<bool>(new SyncTypeSettings(0f));

        [Tooltip("Seconds a dead boat waits, hidden and frozen at the death spot, before it respawns. The camera follows the boat, so it lingers on the explosion meanwhile. 0 = respawn instantly.")]
        [SerializeField, Min(0f)] private float _respawnDelaySec = 1.5f;

        // Death visual state
        public readonly SyncVar<bool> _svIsDead = new SyncVar<bool>(new SyncTypeSettings(0f));
        /// <summary>
        /// These lists hold exactly the renderers and colliders that ApplyDeadState switched off.
        /// Restoring re-enables only those, so components that were already disabled stay off.
        /// </summary>
        readonly List<Renderer> _deadHiddenRenderers = new List<Renderer>();
        readonly List<Collider> _deadDisabledColliders = new List<Collider>();
        /// <summary>
        /// A value of 0 means not finished. SetFinished writes it only once.
        /// </summary>
        public readonly SyncVar<int> _svFinishRank = new SyncVar<int>(new SyncTypeSettings(0f));

        // Customization sync
        public readonly SyncVar<int> _svSizeId = new SyncVar<int>(new SyncTypeSettings(0f));
        public readonly SyncVar<int> _svSkinId = new SyncVar<int>(new SyncTypeSettings(0f));
        public readonly SyncVar<int> _svBoatIndex = new SyncVar<int>(new SyncTypeSettings(0f));
        public readonly SyncVar<int> _svOwnerTeam = new SyncVar<int>(new SyncTypeSettings(0f));
        // Item/effect sync
        public readonly SyncVar<int> _svLap = new SyncVar<int>(new SyncTypeSettings(0f));
        public readonly SyncVar<int> _svHeldItem = new SyncVar<int>(new SyncTypeSettings(0f));
        public readonly SyncVar<TickTimer> _svInkTimer = new SyncVar<TickTimer>(new SyncTypeSettings(0f));
        public readonly SyncVar<TickTimer> _svMiniTimer = new SyncVar<TickTimer>(new SyncTypeSettings(0f));
        public readonly SyncVar<int> _svPreMiniSizeId = new SyncVar<int>(new SyncTypeSettings(0f));
        public readonly SyncVar<TickTimer> _svSpeedBoostTimer = new SyncVar<TickTimer>(new SyncTypeSettings(0f));
        /// <summary>
        /// Per-slot expiry timers, kept only on the server and never synced. They are indexed by
        /// BoatStatusSlot and sized by BoatStatusSlot.Count. When a slot expires,
        /// SweepExpiredStatus removes the flag that SlotToFlag maps to that slot.
        /// </summary>
        readonly TickTimer[] StatusEndTicks = new TickTimer[(int)BoatStatusSlot.Count];

        /// <summary>
        /// The authored local pose of _visual, captured once by SyncVisualAndHullPose. The water
        /// animation always offsets from this pose rather than from the current, already animated
        /// one.
        /// </summary>
        Vector3 _visualBaseScale = Vector3.one;
        Quaternion _visualBaseRotation = Quaternion.identity;
        private Vector3 _visualBasePosition;
        bool _visualBaseCaptured;
        #endregion

        #region Synced Properties
        public int CurrentCheckpointId { get => _svCurrentCheckpointId.Value; private set => _svCurrentCheckpointId.Value = value; }
        public int Deaths { get => _svDeaths.Value; private set => _svDeaths.Value = value; }
        public int CrewCapacity { get => _svCrewCapacity.Value; private set => _svCrewCapacity.Value = value; }
        public BoatStatusFlags ActiveStatusFlags { get => _svActiveStatusFlags.Value; private set => _svActiveStatusFlags.Value = value; }
        private int VisualImpactSequence { get => _svVisualImpactSequence.Value; set => _svVisualImpactSequence.Value = value; }
        private Vector3 VisualImpactLocal { get => _svVisualImpactLocal.Value; set => _svVisualImpactLocal.Value = value; }
        private Vector3 VisualImpactPosition { get => _svVisualImpactPosition.Value; set => _svVisualImpactPosition.Value = value; }
        public int ImpactSequence => VisualImpactSequence;
        public Vector3 ImpactLocalDirection => VisualImpactLocal;
        private int DeathSequence { get => _svDeathSequence.Value; set => _svDeathSequence.Value = value; }
        private Vector3 DeathPosition { get => _svDeathPosition.Value; set => _svDeathPosition.Value = value; }
        private DeathCause LastDeathCause { get => _svLastDeathCause.Value; set => _svLastDeathCause.Value = value; }
        public bool IsRespawning { get => _svIsRespawning.Value; private set => _svIsRespawning.Value = value; }
        public bool IsDead { get => _svIsDead.Value; private set => _svIsDead.Value = value; }
        public int FinishRank { get => _svFinishRank.Value; private set => _svFinishRank.Value = value; }

        // Customization sync
        public int SizeId { get => _svSizeId.Value; private set => _svSizeId.Value = value; }
        public int SkinId { get => _svSkinId.Value; private set => _svSkinId.Value = value; }
        public int BoatIndex { get => _svBoatIndex.Value; set => _svBoatIndex.Value = value; }
        public int OwnerTeam { get => _svOwnerTeam.Value; set => _svOwnerTeam.Value = value; }
        // Item/effect sync
        public int Lap { get => _svLap.Value; private set => _svLap.Value = value; }
        public int HeldItem { get => _svHeldItem.Value; private set => _svHeldItem.Value = value; }
        public TickTimer InkTimer { get => _svInkTimer.Value; private set => _svInkTimer.Value = value; }
        public TickTimer MiniTimer { get => _svMiniTimer.Value; private set => _svMiniTimer.Value = value; }
        public int PreMiniSizeId { get => _svPreMiniSizeId.Value; private set => _svPreMiniSizeId.Value = value; }
        public TickTimer SpeedBoostTimer { get => _svSpeedBoostTimer.Value; private set => _svSpeedBoostTimer.Value = value; }

        public BoatDefinition Definition => _definition;
        /// <summary>
        /// Uses Unity's null check, so a destroyed cached Rigidbody is fetched again with
        /// GetComponent.
        /// </summary>
        public Rigidbody Rigidbody => _rb != null ? _rb : (_rb = GetComponent<Rigidbody>());
        /// <summary>
        /// Counting death as invulnerable makes ApplyInk, ApplyMini and ApplyStatus ignore dead
        /// boats.
        /// </summary>
        public bool IsInvulnerable => IsDead || HasStatus(BoatStatusFlags.Invulnerable);
        #endregion

        /// <summary>
        /// The last impact sequence this peer replayed. ApplySyncedVisuals seeds it so that a
        /// joining peer does not replay an old hit.
        /// </summary>
        private int _lastImpactSequence;
        /// <summary>
        /// A two-dimensional spring: x becomes a pitch angle and y a roll angle. The envelope
        /// temporarily raises the visual lerp speed after a hit.
        /// </summary>
        private Vector3 _softWobble;
        private Vector3 _softWobbleVelocity;
        private float _softImpactEnvelope;
        private float _softImpactHoldRemaining;

        // Client: respawn/ölüm algılamak için son SyncVar değerleri
        private int _lastCheckpointId;
        private int _lastDeathSequence;
        private TickTimer _lastSpeedBoostTimer;
        private BoatStatusFlags _lastStatusFlags;

        /// <summary>
        /// Limits the random heading and the seat reshuffle in CompleteRespawn to once every
        /// RandomizeCooldownSec seconds.
        /// </summary>
        private TickTimer RandomizeCooldown;
        private const float RandomizeCooldownSec = 3f;
        /// <summary>
        /// RespawnAt stores the respawn arguments here for a delayed death. TimeManager_OnTick
        /// passes them to CompleteRespawn once the timer expires.
        /// </summary>
        private TickTimer _pendingRespawnTimer;
        private Vector3 _pendingRespawnPosition;
        private Quaternion _pendingRespawnRotation;
        private float _pendingRespawnInvuln;
        /// <summary>
        /// The kinematic state from before the death freeze. It is restored in CompleteRespawn, and
        /// in OnStopNetwork if the boat is still dead.
        /// </summary>
        private bool _wasKinematicBeforeDeath;
        /// <summary>
        /// Local record of whether renderers and colliders are currently hidden on this peer. It is
        /// independent of the synced IsDead.
        /// </summary>
        private bool _deadStateApplied;
        private bool _deadUnhidePending;
        /// <summary>
        /// After IsDead turns false, hidden parts return once the boat is more than 2 units
        /// (squared distance 4) from DeathPosition or 0.5 s of unscaled time has passed.
        /// </summary>
        private float _deadUnhideDeadline;
        private const float DeadUnhideTimeout = 0.5f;
        private const float DeadUnhideMoveSqr = 4f;
        private int BoostPadSfxSequence;

        private Rigidbody _rb;
        private NetworkTransform _netTransform;
        private TimeManager _physicsTm;

        /// <summary>
        /// After a respawn, velocities are zeroed after each of the next two physics simulations,
        /// so contacts resolved at the spawn point cannot push the boat away.
        /// </summary>
        const int RespawnVelocityLockSimulations = 2;
        int _respawnVelocityLockRemaining;

        /// <summary>
        /// Died fires on every peer from TimeManager_OnUpdate when the death sequence changes.
        /// OnCheckpointRecorded and OnDeathRecorded fire on the server inside PassCheckpoint and
        /// RespawnAt.
        /// </summary>
        public event Action<Vector3, DeathCause> Died;
        public event Action<NetworkBoat> OnCheckpointRecorded;
        public event Action<NetworkBoat> OnDeathRecorded;

        /// <summary>
        /// Server only. It flags the NetworkTransform for a teleport before moving, then sets both
        /// the Rigidbody and the transform so that physics and rendering agree at once.
        /// </summary>
        public void Teleport(Vector3 position, Quaternion rotation)
        {
            if (!IsServerInitialized) return;
            if (_netTransform == null) _netTransform = GetComponent<NetworkTransform>();
            if (_netTransform != null) _netTransform.Teleport();
            Rigidbody.position = position;
            Rigidbody.rotation = rotation;
            transform.SetPositionAndRotation(position, rotation);
        }

        #region Fish.NET Events

        /// <summary>
        /// Runs on server and client. Base constraints are captured before ApplyRotationLocks edits
        /// them. SyncVisualAndHullPose must run before BuildHullCollider because it captures the
        /// base pose the holder copies. ApplySyncedVisuals then seeds every cache.
        /// </summary>
        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            if (!All.Contains(this)) All.Add(this);
            if (Rigidbody != null) _baseConstraints = Rigidbody.constraints;
            _softWobble = _softWobbleVelocity = Vector3.zero;
            _softImpactEnvelope = _softImpactHoldRemaining = 0f;
            if (_visual != null) _visualBaseRotation = _visual.localRotation;
            SyncVisualAndHullPose();
            BuildHullCollider();
            ApplySyncedVisuals();
        }

        /// <summary>
        /// Resets all synced state to a fresh race. PreMiniSizeId is set after SizeId so it copies
        /// the default size. The closing ApplySyncedVisuals realigns the caches with these reset
        /// values, so OnUpdate does not react to the reset itself.
        /// </summary>
        public override void OnStartServer()
        {
            base.OnStartServer();
            if (Rigidbody != null)
                Rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
            CurrentCheckpointId = 0;
            ActiveStatusFlags = BoatStatusFlags.None;
            VisualImpactSequence = 0;
            VisualImpactLocal = Vector3.zero;
            VisualImpactPosition = transform.position;
            DeathSequence = 0;
            Deaths = 0;
            DeathPosition = transform.position;
            IsRespawning = false;
            IsDead = false;
            _pendingRespawnTimer = TickTimer.None;
            FinishRank = 0;
            SizeId = BoatSizes.Default;
            for (int i = 0; i < StatusEndTicks.Length; i++) StatusEndTicks[i] = TickTimer.None;
            Lap = 0;
            HeldItem = 0;
            InkTimer = TickTimer.None;
            MiniTimer = TickTimer.None;
            PreMiniSizeId = SizeId;
            SpeedBoostTimer = TickTimer.None;
            BoostPadSfxSequence = 0;
            RandomizeCooldown = TickTimer.None;
            _respawnVelocityLockRemaining = 0;
            _physicsTm = base.TimeManager;
            // Subscribes to the post-physics hook that enforces the respawn velocity lock.
            // OnStopServer removes the handler.
            _physicsTm.OnPostPhysicsSimulation += HandlePostPhysics;
            ApplySyncedVisuals();
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            if (_physicsTm != null)
            {
                _physicsTm.OnPostPhysicsSimulation -= HandlePostPhysics;
                _physicsTm = null;
            }
        }

        /// <summary>
        /// Applies the current size, skin and capacity, then copies every watched SyncVar into its
        /// cache. TimeManager_OnUpdate reacts only to later changes, so a peer that joins after a
        /// death does not replay its explosion.
        /// </summary>
        void ApplySyncedVisuals()
        {
            ApplySize();
            ApplySkin();
            ApplyCrewCapacity();
            _lastSizeId = SizeId;
            _lastSkinId = SkinId;
            _lastCrewCapacity = CrewCapacity;
            _lastCheckpointId = CurrentCheckpointId;
            _lastDeathSequence = DeathSequence;
            _lastSpeedBoostTimer = SpeedBoostTimer;
            _lastStatusFlags = ActiveStatusFlags;
            _lastImpactSequence = VisualImpactSequence;
        }

        void HandlePostPhysics(float delta)
        {
            OnAfterPhysicsSimulate();
        }

        /// <summary>
        /// The unsigned cast rejects both negative slots and slots past the end in a single
        /// comparison.
        /// </summary>
        void SetStatusEnd(int slot, TickTimer timer)
        {
            if ((uint)slot < (uint)StatusEndTicks.Length) StatusEndTicks[slot] = timer;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            ApplySyncedVisuals();
        }

        /// <summary>
        /// Restores anything hidden on this peer and returns a dead boat's Rigidbody to its earlier
        /// kinematic state on the server. It also unparents crew, then unregisters the boat from
        /// All.
        /// </summary>
        public override void OnStopNetwork()
        {
            base.OnStopNetwork();
            if (_deadStateApplied) ApplyDeadState(false);
            if (IsServerInitialized && IsDead && Rigidbody != null)
                Rigidbody.isKinematic = _wasKinematicBeforeDeath;
            // Tekne despawn olurken child mürettebatı parent'tan ayır.
            var crew = GetComponentsInChildren<PiratePlayer>(true);
            for (int i = 0; i < crew.Length; i++)
                if (crew[i] != null && crew[i].transform.parent != null)
                    crew[i].transform.SetParent(null, true);
            All.Remove(this);
        }

        /// <summary>
        /// Counts the lock down before zeroing the velocities. For example, CompleteRespawn sets 2,
        /// the next two simulations zero both velocities, and the third leaves the boat alone.
        /// Kinematic bodies are skipped.
        /// </summary>
        void OnAfterPhysicsSimulate()
        {
            if (_respawnVelocityLockRemaining <= 0) return;
            _respawnVelocityLockRemaining--;
            var rb = Rigidbody;
            if (rb == null || rb.isKinematic) return;
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }

        /// <summary>
        /// Server only. While the boat is dead, the tick only checks the respawn timer. When alive,
        /// it applies rotation locks, sweeps expired statuses, and then ends an expired mini effect
        /// by restoring PreMiniSizeId.
        /// </summary>
        protected override void TimeManager_OnTick()
        {
            if (!IsServerInitialized) return;
            // Dead: yalnız respawn sayacı; kinematik fizik dokunması yok
            if (IsDead)
            {
                if (_pendingRespawnTimer.Expired(TimeManager))
                    CompleteRespawn(_pendingRespawnPosition, _pendingRespawnRotation, _pendingRespawnInvuln);
                return;
            }
            RaceState race = RaceState.Instance;
            ApplyRotationLocks(race);
            SweepExpiredStatus();

            // Mini timer expire → otomatik normale dön
            if (MiniTimer.Expired(TimeManager))
            {
                MiniTimer = TickTimer.None;
                SetSize(PreMiniSizeId);
            }
        }

        /// <summary>
        /// Starts from the captured base constraints with all three rotation freezes removed, then
        /// re-adds X and Y as RaceState requests, so Z rotation is left free here. The constraints
        /// are written and angular velocity cleared only when the result differs.
        /// </summary>
        void ApplyRotationLocks(RaceState race)
        {
            if (race == null || Rigidbody == null) return;
            var constraints = _baseConstraints & ~RigidbodyConstraints.FreezeRotation;
            if (race.LockRotX) constraints |= RigidbodyConstraints.FreezeRotationX;
            if (race.LockRotY) constraints |= RigidbodyConstraints.FreezeRotationY;
            var rb = Rigidbody;
            if (rb.constraints != constraints)
            {
                rb.constraints = constraints;
                rb.angularVelocity = Vector3.zero;
            }
        }
        #endregion

        #region Customization API (server)
        /// <summary>
        /// The size is clamped to a valid index and applied on the server at once. Other peers
        /// apply it when TimeManager_OnUpdate sees SizeId change.
        /// </summary>
        public void SetSize(int sizeId)
        {
            if (!IsServerInitialized) return;
            SizeId = Mathf.Clamp(sizeId, 0, BoatSizes.Count - 1);
            ApplySize();
        }

        /// <summary>
        /// Study local mode forces skin 0. No ApplySkin call is made here; every peer, the server
        /// included, recolours in TimeManager_OnUpdate.
        /// </summary>
        public void SetSkin(int skinId)
        {
            if (!IsServerInitialized) return;
            SkinId = StudyLocalMode.Enabled ? 0 : CosmeticCatalog.Clamp(CosmeticSlot.BoatSkin, skinId);
        }

        /// <summary>
        /// Tints every renderer under _visual, inactive ones included, except particle and line
        /// renderers.
        /// </summary>
        void ApplySkin()
        {
            if (_visual == null) return;
            Color col = CosmeticCatalog.BoatSkinColor(SkinId);
            var renderers = _visual.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                // Partikül efektleri (smoke/firefly vb.) tekne rengine BOYANMAZ — yalnızca gövde.
                if (renderers[r] is ParticleSystemRenderer || renderers[r] is LineRenderer) continue;
                RendererColorUtility.SetColor(renderers[r], col);
            }
        }

        /// <summary>
        /// Scales the root uniformly by the size's diameter, with a floor of 0.01 so the scale
        /// never collapses to zero. Every peer records the base mass, but only the server writes
        /// Rigidbody.mass. The hull holder is re-posed afterwards.
        /// </summary>
        void ApplySize()
        {
            var def = BoatSizes.Get(SizeId);
            transform.localScale = Vector3.one * Mathf.Max(0.01f, def.Diameter);
            _baseMass = def.Mass;
            if (Rigidbody != null && IsServerInitialized) Rigidbody.mass = def.Mass;
            SyncVisualAndHullPose();
        }

        /// <summary>
        /// Captures the authored pose only on the first call, before any water animation runs. The
        /// hull holder is reset to that pose so the collider never follows the bobbing model.
        /// </summary>
        void SyncVisualAndHullPose()
        {
            if (_visual == null) return;
            if (!_visualBaseCaptured)
            {
                _visualBaseScale = _visual.localScale;
                _visualBasePosition = _visual.localPosition;
                _visualBaseRotation = _visual.localRotation;
                _visualBaseCaptured = true;
            }
            if (_hullTransform != null)
            {
                _hullTransform.localScale = _visualBaseScale;
                _hullTransform.localPosition = _visualBasePosition;
                _hullTransform.localRotation = _visualBaseRotation;
            }
        }
        #endregion

        #region Hull Collider
        /// <summary>
        /// Gövde meshinden CONVEX MeshCollider kur (bot şekline uyar). Visual model null/boş ise
        /// veya mesh okunamıyorsa eski kutu davranışı korunur (legacy fallback).
        /// </summary>
        void BuildHullCollider()
        {
            if (_hullBuilt) return;
            bool hasVisual = _visual != null;
            // Collider ayrı düşük-poli mesh olabilir; boşsa görsel mesh kullanılır.
            Mesh mesh = (_hullColliderMesh != null && hasVisual) ? _hullColliderMesh : (hasVisual ? _visual.GetComponentInChildren<MeshFilter>(true)?.sharedMesh : null);
            bool readable = mesh != null && mesh.isReadable;

            // A convex hull is built only when it is enabled, the mesh is readable, and _visual
            // exists. Otherwise the code keeps an existing MeshCollider or falls back to a box.
            if (_buildHullCollider && readable && hasVisual)
            {
                _hullBuilt = true;
                // The holder copies the captured base pose rather than the live _visual pose,
                // because ApplyWaterVisual moves _visual every frame.
                var holder = new GameObject("~HullCollider");
                holder.transform.SetParent(transform, false);
                holder.transform.localPosition = _visualBasePosition;
                holder.transform.localRotation = _visualBaseRotation;
                holder.transform.localScale = _visualBaseScale;
                _hullTransform = holder.transform;
                Transform hullParent = holder.transform;
                // Gövde mesh'i görsel kökte değil bir child'daysa collider o child'ın yerel pozuna oturur.
                var visualMesh = _visual.GetComponentInChildren<MeshFilter>(true);
                // The first MeshFilter found is used for placement even when _hullColliderMesh is
                // set, so the collider mesh must share that filter's local space.
                if (visualMesh != null && visualMesh.transform != _visual)
                {
                    var meshHolder = new GameObject("~HullMesh");
                    meshHolder.transform.SetParent(holder.transform, false);
                    meshHolder.transform.localPosition = visualMesh.transform.localPosition;
                    meshHolder.transform.localRotation = visualMesh.transform.localRotation;
                    meshHolder.transform.localScale = visualMesh.transform.localScale;
                    hullParent = meshHolder.transform;
                }
                var col = hullParent.gameObject.AddComponent<MeshCollider>();
                col.sharedMesh = mesh;
                // Unity requires convex mesh colliders on non-kinematic rigidbodies.
                col.convex = true;

                // Keeps the root box's physics material, then destroys the box so that only the
                // hull collides. Without a material, it creates one with 0.15 friction and 0.1
                // bounciness.
                var oldBox = GetComponent<BoxCollider>();
                PhysicsMaterial hullMat = oldBox != null ? oldBox.sharedMaterial : null;
                if (oldBox != null) Destroy(oldBox);
                if (hullMat == null)
                {
                    hullMat = new PhysicsMaterial { dynamicFriction = 0.15f, staticFriction = 0.15f, bounciness = 0.1f };
                }
                col.sharedMaterial = hullMat;
            }
            else if (GetComponentInChildren<MeshCollider>(true) != null)
            {
                // Hull'da zaten bir mesh collider varsa üstüne kutu EKLENMEZ (çift collider).
                _hullBuilt = true;
            }
            else
            {
                // Fallback (visual yoksa veya mesh okunamıyorsa): eski sabit kutu.
                var fallbackBox = GetComponent<BoxCollider>();
                if (fallbackBox == null) fallbackBox = gameObject.AddComponent<BoxCollider>();
                fallbackBox.isTrigger = false;
                fallbackBox.size = new Vector3(2.24f, 0.54f, 2.24f);
                fallbackBox.center = new Vector3(0f, -0.59f, 0f);
                if (fallbackBox.sharedMaterial == null)
                {
                    var mat = new PhysicsMaterial
                    {
                        dynamicFriction = 0.15f, staticFriction = 0.15f, bounciness = 0.1f
                    };
                    fallbackBox.sharedMaterial = mat;
                }
                // Warnings are logged only when a hull was requested but could not be built.
                if (_buildHullCollider && !hasVisual)
                    Debug.LogWarning("[NetworkBoat] _visual boş → BoxCollider fallback kullanılıyor. _visual referansını kontrol edin.", this);
                else if (_buildHullCollider && mesh != null && !readable)
                    Debug.LogWarning("[NetworkBoat] Hull mesh Read/Write KAPALI → basit BoxCollider kullanılıyor. FBX importer'da 'Read/Write Enabled' açılmalı; convex hull çarpışmaz.", this);
                _hullBuilt = true;
            }
        }
        #endregion

        #region Visuals (both)
        /// <summary>
        /// Runs every frame on every peer from TimeManager_OnUpdate. It first replays any new
        /// impact, then eases _visual toward a pose made of wave motion, velocity lean and spring
        /// wobble.
        /// </summary>
        private void ApplyWaterVisual()
        {
            if (_lastImpactSequence != VisualImpactSequence)
            {
                _lastImpactSequence = VisualImpactSequence;
                Vector3 local = VisualImpactLocal;
                // The sent magnitude is the strength. For example, a local vector of (0,0,0.8)
                // gives strength 0.8 and a normalized direction of (0,0,1).
                float strength = Mathf.Clamp01(local.magnitude);
                if (strength > 0.001f)
                {
                    // Camera shake and haptics apply only to this peer's own boat. The collision
                    // particle plays for every boat.
                    if (IsLocalBoat)
                    {
                        BoatCameraRig.Shake(Mathf.Lerp(0.25f, 0.7f, strength));
                        HapticManager.Impact(Mathf.Lerp(0.2f, 0.7f, strength));
                    }
                    ParticleManager.PlayAt(CommonParticle.CollisionParticle, VisualImpactPosition);
                    // Geçici görsel sallanma — yalnız model-local; birikmez
                    if (_visual != null)
                    {
                        Vector3 normalized = local / strength;
                        // Takes the maximum instead of adding, so repeated hits keep the envelope
                        // at or below 1. Each hit restarts the hold.
                        _softImpactEnvelope = Mathf.Max(_softImpactEnvelope, strength);
                        _softImpactHoldRemaining = _softImpactHoldSeconds;
                        // Gövdenin sağ/ön/yukarı eksenlerine göre hareket açıları: çarpma
                        // yönüne karşı kısa bir kamçılanma; raycast/collider/server etkilenmez
                        Vector3 tilt = new Vector3(-normalized.z, normalized.x, 0f) * strength;
                        _softWobble += tilt * 0.1f;
                        _softWobbleVelocity += tilt * _softImpactKick;
                    }
                }
            }
            // Without a visual model, the impact feedback above still runs but no pose is
            // animated.
            if (_visual == null) return;
            UpdateSoftBody();
            // The BoatIndex offset puts boats out of phase with one another. For example, index 2
            // shifts the phase by 3.462 radians.
            float phase = Time.time * _waterVisualFrequency + BoatIndex * 1.731f;
            float rise = Mathf.Sin(phase);
            float surge = Mathf.Sin(phase * 0.83f + 1.2f);
            Vector3 velocity = Rigidbody != null ? Rigidbody.linearVelocity : Vector3.zero;
            // Local velocity leans the hull: forward speed pitches it and sideways speed rolls it.
            // At 10 forward, the pitch term is -0.35°, and the result is clamped to
            // ±_waterVisualPitch.
            Vector3 localVelocity = transform.InverseTransformDirection(velocity);
            float bobOffset = rise * _waterVisualBob + Mathf.Clamp(velocity.y * 0.008f, -0.025f, 0.025f);
            float pitch = Mathf.Clamp(-localVelocity.z * 0.035f + surge * _waterVisualPitch, -_waterVisualPitch, _waterVisualPitch);
            float roll = Mathf.Clamp(localVelocity.x * 0.035f + rise * _waterVisualRoll, -_waterVisualRoll, _waterVisualRoll);
            float squash = Mathf.Clamp(rise * _waterVisualSquash - velocity.y * 0.002f, -_waterVisualSquash, _waterVisualSquash);
            // Each wobble axis is clamped to ±1 and then scaled to degrees. A wobble x of -0.5
            // with a 9° limit gives -4.5° of extra pitch.
            float wobbleAngleX = Mathf.Clamp(_softWobble.x, -1f, 1f) * _softMaxTilt;
            float wobbleAngleZ = Mathf.Clamp(_softWobble.y, -1f, 1f) * _softMaxTilt;
            Vector3 targetPosition = _visualBasePosition + Vector3.up * bobOffset;
            Quaternion targetRotation = _visualBaseRotation * Quaternion.Euler(pitch + wobbleAngleX, 0f, roll + wobbleAngleZ);
            Vector3 targetScale = Vector3.Scale(_visualBaseScale, new Vector3(1f + squash * 0.5f, 1f - squash, 1f + squash * 0.5f));
            // Hits speed the follow-up rate. The term 1 − exp(−k·dt) keeps the smoothing
            // independent of frame rate. For example, k = 8 at 60 fps gives t ≈ 0.125 per frame.
            float lerpSpeed = _waterVisualLerp + _softImpactEnvelope * 8f;
            float t = 1f - Mathf.Exp(-lerpSpeed * Time.deltaTime);
            _visual.localPosition = Vector3.Lerp(_visual.localPosition, targetPosition, t);
            _visual.localRotation = Quaternion.Slerp(_visual.localRotation, targetRotation, t);
            _visual.localScale = Vector3.Lerp(_visual.localScale, targetScale, t);
        }
        #endregion

        #region Server-Side API (checkpoint/item/effects)
        /// <summary>
        /// Clears only the checkpoint and lap. Deaths, size and statuses are unchanged.
        /// </summary>
        public void ResetProgress()
        {
            if (!IsServerInitialized) return;
            CurrentCheckpointId = 0;
            Lap = 0;
        }

        /// <summary>
        /// Unlike SetCheckpoint, this can move the checkpoint backwards. Negative values become 0.
        /// </summary>
        public void RestoreCheckpoint(int checkpointId)
        {
            if (IsServerInitialized) CurrentCheckpointId = Mathf.Max(0, checkpointId);
        }

        public void RestoreDeaths(int deaths)
        {
            if (IsServerInitialized) Deaths = Mathf.Max(0, deaths);
        }

        public void SetCrewCapacity(int capacity)
        {
            if (!IsServerInitialized) return;
            // The capacity is limited to 2–4 because the capacity meshes and rotations are indexed
            // from capacity − 2.
            CrewCapacity = Mathf.Clamp(capacity, 2, 4);
        }

        void ApplyCrewCapacity()
        {
            // A capacity of 0 means it has not been set yet (the OnStartServer default leaves it
            // at 0), so the hull keeps its authored mesh.
            if (_hullFilter == null || _capacityMeshes == null || CrewCapacity <= 0) return;
            int index = Mathf.Clamp(CrewCapacity, 2, 4) - 2;
            if (index < _capacityMeshes.Length && _capacityMeshes[index] != null)
            {
                Mesh mesh = _capacityMeshes[index];
                var race = RaceState.Instance;
                // In study local mode on rumble or competition maps, a team-coloured hull replaces
                // the base mesh if StudyArenaTeamColors returns one.
                if (StudyLocalMode.Enabled && race && (race.IsRumble || StudyMapCatalog.Competition(race)))
                {
                    Mesh teamHull = StudyArenaTeamColors.Hull(CrewCapacity, mesh);
                    if (teamHull) mesh = teamHull;
                }
                _hullFilter.sharedMesh = mesh;
            }
            if (_capacityHullEuler != null && index < _capacityHullEuler.Length)
                _hullFilter.transform.localRotation = Quaternion.Euler(_capacityHullEuler[index]);
        }

        /// <summary>
        /// Moves forward only. A lower or equal id is ignored.
        /// </summary>
        public void SetCheckpoint(int checkpointId)
        {
            if (IsServerInitialized && checkpointId > CurrentCheckpointId)
                CurrentCheckpointId = checkpointId;
        }

        /// <summary>
        /// In non-looping mode, any higher id advances progress; sprint maps instead demand exactly
        /// the next id. In looping mode, only the next id in modular order counts. Only the
        /// non-looping branch raises OnCheckpointRecorded.
        /// </summary>
        public void PassCheckpoint(int checkpointId, int checkpointCount, bool looping)
        {
            var race = RaceState.Instance;
            // On competition maps, checkpoints are ignored before the race allows movement and
            // after a winner exists.
            if (StudyMapCatalog.Competition(race) && (!race.CanMove || race.HasWinner)) return;
            if (!IsServerInitialized) return;
            if (!looping)
            {
                if (checkpointId > CurrentCheckpointId && (!StudyMapCatalog.Sprint(race) || checkpointId == CurrentCheckpointId + 1))
                {
                    CurrentCheckpointId = checkpointId;
                    OnCheckpointRecorded?.Invoke(this);
                }
                return;
            }
            // Guards the modulo below against division by zero.
            if (checkpointCount <= 0) return;
            // For example, with 5 checkpoints and the current id at 4, the next is 0. Passing
            // checkpoint 0 then starts a new lap.
            int next = (CurrentCheckpointId + 1) % checkpointCount;
            if (checkpointId == next)
            {
                CurrentCheckpointId = checkpointId;
                if (checkpointId == 0) Lap++;
            }
        }

        public void SetHeldItem(int item)
        {
            // Held items are limited to the ids 0 through 6.
            if (IsServerInitialized) HeldItem = Mathf.Clamp(item, 0, 6);
        }
        #endregion

        #region Item/Effect API (server)
        public void ApplyInk(float seconds)
        {
            if (!IsServerInitialized || IsInvulnerable) return;
            // A new ink application replaces the running timer instead of extending it.
            InkTimer = TickTimer.CreateFromSeconds(TimeManager, seconds);
        }

        /// <summary>Küçültme: süre boyunca küçük boyut, sonra normale döner.</summary>
        public void ApplyMini(float seconds, int miniSizeId)
        {
            if (!IsServerInitialized || IsInvulnerable) return;
            // A running mini is never restarted, so PreMiniSizeId keeps the size from before the
            // first shrink.
            if (MiniTimer.IsRunning) return; // Mevcut küçültme bitmeden yenisi başlamaz
            PreMiniSizeId = SizeId;
            MiniTimer = TickTimer.CreateFromSeconds(TimeManager, seconds);
            SetSize(Mathf.Clamp(miniSizeId, 0, BoatSizes.Count - 1));
        }

        /// <summary>Boost şeridi: speed-boost timer'ını yeniden başlatır.</summary>
        public void ApplySpeedBoost(float seconds)
        {
            if (!IsServerInitialized) return;
            // Not blocked by invulnerability. Each call creates a new timer value, which peers
            // notice in TimeManager_OnUpdate to trigger shake and haptics.
            SpeedBoostTimer = TickTimer.CreateFromSeconds(TimeManager, seconds);
        }

        public void PokeBoostPadSfx()
        {
            if (!IsServerInitialized) return;
            BoostPadSfxSequence++;
        }

        /// <summary>Slot-scoped effect: same slot replaces itself; different slots blend additively.</summary>
        public void ApplyStatus(BoatStatusSlot slot, BoatStatusFlags flag, float seconds)
        {
            if (!IsServerInitialized || (uint)slot >= (uint)StatusEndTicks.Length) return;
            // Immortal active — other statuses can't override the buff
            if (IsInvulnerable && flag != BoatStatusFlags.Invulnerable) return;
            // Bayraklar OR'lanır; aynı slot timer'ını yeniler.
            ActiveStatusFlags |= flag;
            // On expiry, SweepExpiredStatus removes SlotToFlag(slot), not the flag passed here.
            SetStatusEnd((int)slot, TickTimer.CreateFromSeconds(TimeManager, seconds));
        }

        /// <summary>Pickup CollectPad: applies effect to boat (catalog) on server side.</summary>
        public void ApplyPickupEffect(PickupEffectType type)
        {
            if (!IsServerInitialized) return;
            PickupDef def = PickupCatalog.Get(type);
            // Speed boost uses its own synced timer rather than a status slot.
            if (type == PickupEffectType.SpeedBoost)
            {
                ApplySpeedBoost(def.Seconds);
                return;
            }
            // A slot of BoatStatusSlot.Count marks a pickup with no status effect.
            if (def.Slot == BoatStatusSlot.Count) return;
            ApplyStatus(def.Slot, def.Flag, def.Seconds);
        }

        public bool HasStatus(BoatStatusFlags flag)
        {
            // Returns true if any bit of the given mask is set.
            return (ActiveStatusFlags & flag) != 0;
        }

        /// <summary>Bitiş çizgisi: sunucu sıralamayı bir kez yazar ve tekneyi durdurur.</summary>
        public void SetFinished(int rank)
        {
            // The first rank wins, and later calls are ignored. The boat is stopped but is not
            // frozen kinematically.
            if (!IsServerInitialized || FinishRank != 0) return;
            FinishRank = rank;
            if (Rigidbody) { Rigidbody.linearVelocity = Vector3.zero; Rigidbody.angularVelocity = Vector3.zero; }
        }

        /// <summary>Sunucu: tekneyi öldürür ve gecikmeli (ya da anında) respawn'a alır.</summary>
        public void RespawnAt(Vector3 position, Quaternion rotation, float invulnSeconds, DeathCause cause)
        {
            if (!IsServerInitialized) return;
            // A test session that blocks this cause repositions the boat without recording a
            // death.
            if (cause != DeathCause.None && StudyTestSession.BlocksDeath(cause)) { CompleteRespawn(position, rotation, invulnSeconds); return; }
            // StudyMapInspection.Protect can consume the call entirely, leaving the boat where it
            // is.
            if (StudyMapInspection.Protect(this, cause, position, rotation)) return;
            // A cause of None is a plain reposition through CompleteRespawn, without any death
            // effects.
            if (cause == DeathCause.None) { CompleteRespawn(position, rotation, invulnSeconds); return; }
            if (IsDead) return; // Ölüyken ikinci ölüm yok sayılır
            // The death fields are written before any move, so every peer explodes at the real
            // death spot.
            DeathPosition = transform.position; // patlama görsel: ölüm anındaki pos
            LastDeathCause = cause;
            DeathSequence++; // trigger: tüm client'lar ölüm FX'ini oynatır
            Deaths++;
            OnDeathRecorded?.Invoke(this);
            // Rumble: otomatik respawn yok; tekne ölü kalır.
            if (RaceState.Instance && RaceState.Instance.IsRumble)
            {
                IsDead = true;
                IsRespawning = false;
                _pendingRespawnTimer = TickTimer.None;
                if (Rigidbody)
                {
                    Rigidbody.linearVelocity = Vector3.zero;
                    Rigidbody.angularVelocity = Vector3.zero;
                    _wasKinematicBeforeDeath = Rigidbody.isKinematic;
                    Rigidbody.isKinematic = true;
                }
                ResetCrewGas();
                ApplyDeadState(true);
                return;
            }
            // With a zero delay, the death is still recorded and played, but IsDead is never set.
            if (_respawnDelaySec <= 0f) { CompleteRespawn(position, rotation, invulnSeconds); return; }
            IsDead = true;
            IsRespawning = true;
            _pendingRespawnPosition = position;
            _pendingRespawnRotation = rotation;
            _pendingRespawnInvuln = invulnSeconds;
            // TimeManager_OnTick watches this timer while IsDead is true.
            _pendingRespawnTimer = TickTimer.CreateFromSeconds(TimeManager, _respawnDelaySec);
            // Ölü bekleme: tekne ölüm noktasında dondurulur
            var rb = Rigidbody;
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            _wasKinematicBeforeDeath = rb.isKinematic;
            rb.isKinematic = true;
            // Ölüm anındaki gazı hemen bitir
            ResetCrewGas();
            ApplyDeadState(true);
        }

        /// <summary>
        /// Server side only. It clears the dead state, teleports, zeroes velocities and arms the
        /// post-physics lock, resets statuses and timers, starts invulnerability, undoes mini,
        /// resets crew gas, unhides the boat, and finally notifies observers and the seat system.
        /// </summary>
        void CompleteRespawn(Vector3 position, Quaternion rotation, float invulnSeconds)
        {
            bool wasDead = IsDead;
            if (wasDead)
            {
                IsDead = false;
                _pendingRespawnTimer = TickTimer.None;
                // This runs only for a dead boat, so a plain reposition keeps its kinematic
                // setting.
                Rigidbody.isKinematic = _wasKinematicBeforeDeath;
            }

            // Cooldown dolduysa rastgele yön ve koltuk karıştırma
            bool doReorder = RandomizeCooldown.ExpiredOrNotRunning(TimeManager);
            // When the cooldown allows it, the given rotation is replaced by a random yaw, and the
            // same flag tells ReshuffleBoatSeats to reorder seats.
            if (doReorder)
            {
                RandomizeCooldown = TickTimer.CreateFromSeconds(TimeManager, RandomizeCooldownSec);
                rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            }
            Teleport(position, rotation);
            Rigidbody.linearVelocity = Vector3.zero;
            Rigidbody.angularVelocity = Vector3.zero;
            _respawnVelocityLockRemaining = RespawnVelocityLockSimulations;

            // Full state reset + post-respawn invulnerability (flash during)
            ActiveStatusFlags = BoatStatusFlags.None;
            for (int i = 0; i < StatusEndTicks.Length; i++) SetStatusEnd(i, TickTimer.None);
            // IsRespawning stays true until SweepExpiredStatus sees the Invulnerable flag expire.
            IsRespawning = true; // IsInvulnerable → flash during
            ActiveStatusFlags |= BoatStatusFlags.Invulnerable;
            SetStatusEnd((int)BoatStatusSlot.Invulnerable, TickTimer.CreateFromSeconds(TimeManager, invulnSeconds));
            SpeedBoostTimer = TickTimer.None;
            InkTimer = TickTimer.None;
            if (MiniTimer.IsRunning)
            {
                // Ölümde mini çöküyordu, burada normal boyuta dön
                MiniTimer = TickTimer.None;
                SetSize(PreMiniSizeId);
            }

            ResetCrewGas();
            if (wasDead)
                ApplyDeadState(false);

            // Sent on an unreliable channel, so a peer may miss this purely visual event.
            RpcRespawnedFx();
            if (_raceLauncherCache == null)
                SystemExtensions.TryGetSystem<RaceLauncherSystem, ObveRa.TalbeRen.CoreSystemHandler>(this, out _raceLauncherCache);
            if (_raceLauncherCache != null)
                _raceLauncherCache.ReshuffleBoatSeats(BoatIndex, doReorder);
        }

        /// <summary>
        /// Matches crew by BoatIndex across PiratePlayer.Active instead of by hierarchy.
        /// </summary>
        void ResetCrewGas()
        {
            // Server authoritative gaz reset: respawn olan tekneye bağlı TÜM mürettebatın gazı sıfırlanır.
            var crew = PiratePlayer.Active;
            for (int i = 0; i < crew.Count; i++)
            {
                var p = crew[i];
                if (p != null && p.BoatIndex == BoatIndex && p.Gas != null)
                    p.Gas.ResetForRespawn();
            }
        }

        /// <summary>
        /// Only components active in the hierarchy are collected, and only those actually switched
        /// off are kept, so restoring leaves other disabled parts off. Entries destroyed meanwhile
        /// are skipped on restore.
        /// </summary>
        void ApplyDeadState(bool dead)
        {
            _deadStateApplied = dead;
            _deadUnhidePending = false;
            if (dead)
            {
                // Hide all visuals + disable all colliders so the wreck doesn't interfere.
                GetComponentsInChildren<Renderer>(false, _deadHiddenRenderers);
                for (int i = _deadHiddenRenderers.Count - 1; i >= 0; i--)
                    if (_deadHiddenRenderers[i].enabled) _deadHiddenRenderers[i].enabled = false;
                    else _deadHiddenRenderers.RemoveAt(i);

                GetComponentsInChildren<Collider>(false, _deadDisabledColliders);
                for (int i = _deadDisabledColliders.Count - 1; i >= 0; i--)
                    if (_deadDisabledColliders[i].enabled) _deadDisabledColliders[i].enabled = false;
                    else _deadDisabledColliders.RemoveAt(i);
            }
            else
            {
                for (int i = 0; i < _deadHiddenRenderers.Count; i++)
                    if (_deadHiddenRenderers[i] != null) _deadHiddenRenderers[i].enabled = true;
                for (int i = 0; i < _deadDisabledColliders.Count; i++)
                    if (_deadDisabledColliders[i] != null) _deadDisabledColliders[i].enabled = true;
                _deadHiddenRenderers.Clear();
                _deadDisabledColliders.Clear();
            }
        }

        /// <summary>
        /// Runs every frame on every peer and mirrors the synced IsDead into local hiding. After
        /// revival, parts return only once the boat has left the death spot or the timeout passes,
        /// which keeps the wreck from reappearing at the death spot before the respawn position
        /// arrives.
        /// </summary>
        void UpdateDeadState()
        {
            if (IsDead)
            {
                if (!_deadStateApplied) ApplyDeadState(true);
                _deadUnhidePending = false;
                return;
            }
            if (_deadStateApplied)
            {
                if (!_deadUnhidePending)
                {
                    _deadUnhidePending = true;
                    _deadUnhideDeadline = Time.unscaledTime + DeadUnhideTimeout;
                }
                // Tekne ölüm noktasından uzaklaşınca ya da zaman aşımında yeniden göster.
                if ((transform.position - DeathPosition).sqrMagnitude > DeadUnhideMoveSqr || Time.unscaledTime >= _deadUnhideDeadline)
                    ApplyDeadState(false);
            }
        }
        #endregion

        #region Server Tick helpers
        /// <summary>
        /// Collects the expired slots' flags into a local copy and writes the SyncVar only if
        /// something changed, so an idle tick marks nothing dirty.
        /// </summary>
        void SweepExpiredStatus()
        {
            var flags = ActiveStatusFlags;
            for (int i = 0; i < StatusEndTicks.Length; i++)
            {
                if (StatusEndTicks[i].Expired(TimeManager))
                {
                    SetStatusEnd(i, TickTimer.None);
                    flags &= ~SlotToFlag((BoatStatusSlot)i);
                }
            }
            if (flags != ActiveStatusFlags) ActiveStatusFlags = flags;
            // Respawn invulnerability bitti
            if (IsRespawning && !HasStatus(BoatStatusFlags.Invulnerable))
                IsRespawning = false;
        }

        /// <summary>
        /// Slots without a mapping give None, so their expiry removes no flag.
        /// </summary>
        static BoatStatusFlags SlotToFlag(BoatStatusSlot slot)
        {
            switch (slot)
            {
                case BoatStatusSlot.Slow:        return BoatStatusFlags.Slow;
                case BoatStatusSlot.ForcedGas:   return BoatStatusFlags.ForcedGas;
                case BoatStatusSlot.Electric:    return BoatStatusFlags.Electric;
                case BoatStatusSlot.Knockback:   return BoatStatusFlags.Knockback;
                case BoatStatusSlot.Invulnerable: return BoatStatusFlags.Invulnerable;
                case BoatStatusSlot.GasBoost:    return BoatStatusFlags.GasBoost;
                case BoatStatusSlot.GasNerf:     return BoatStatusFlags.GasNerf;
                case BoatStatusSlot.MassHeavy:   return BoatStatusFlags.MassHeavy;
                case BoatStatusSlot.MassLight:   return BoatStatusFlags.MassLight;
                case BoatStatusSlot.Plank:       return BoatStatusFlags.Plank;
                default:                          return BoatStatusFlags.None;
            }
        }
        #endregion

        // RPC to all clients: server already completed respawn reset, clients only model visual respawn.
        public event Action RespawnedVisual;
        public event Action StatusFlagsChanged;

        /// <summary>
        /// Runs on observers after the server has already finished the respawn reset. It only
        /// raises RespawnedVisual.
        /// </summary>
        [ObserversRpc]
        void RpcRespawnedFx(Channel channel = Channel.Unreliable)
        {
            RespawnedVisual?.Invoke();
        }

        /// <summary>Server: tekneye yakın client'lara bariyer çarpma sesini gönderir (Obstacles).</summary>
        public void PlayBounceSfx(Vector3 obstaclePosition)
        {
            if (!IsServerInitialized) return;
            RpcBounceSfx(obstaclePosition);
        }

        /// <summary>
        /// Each observer plays the obstacle sound near the given point through BounceObstacle.
        /// </summary>
        [ObserversRpc]
        void RpcBounceSfx(Vector3 obstaclePosition, Channel channel = Channel.Unreliable)
        {
            BounceObstacle.PlaySfxNear(obstaclePosition);
        }

        #region RealTime-Logic Sync (client)
        /// <summary>
        /// Starting at -1 guarantees a mismatch, but ApplySyncedVisuals overwrites these at start
        /// so no spurious apply happens.
        /// </summary>
        private int _lastSizeId = -1;
        private int _lastCrewCapacity = -1;
        private int _lastSkinId = -1;

        /// <summary>
        /// Dead-state hiding runs first, then each watched SyncVar is compared with its cache, and
        /// each change acts once. The water visual runs last so it sees the current size.
        /// </summary>
        protected override void TimeManager_OnUpdate()
        {
            UpdateDeadState();
            if (ActiveStatusFlags != _lastStatusFlags)
            {
                _lastStatusFlags = ActiveStatusFlags;
                StatusFlagsChanged?.Invoke();
            }
            if (SizeId != _lastSizeId)
            {
                _lastSizeId = SizeId;
                ApplySize();
            }
            if (CrewCapacity != _lastCrewCapacity)
            {
                _lastCrewCapacity = CrewCapacity;
                ApplyCrewCapacity();
            }
            if (SkinId != _lastSkinId)
            {
                _lastSkinId = SkinId;
                ApplySkin();
            }
            if (CurrentCheckpointId != _lastCheckpointId)
            {
                _lastCheckpointId = CurrentCheckpointId;
                // Only the local boat plays the checkpoint sound, and only for changes after the
                // cache was seeded.
                if (IsLocalBoat) AudioManager.PlaySound(CommonSound.Checkpoint);
            }
            if (SpeedBoostTimer != _lastSpeedBoostTimer)
            {
                _lastSpeedBoostTimer = SpeedBoostTimer;
                // The feedback fires only when the new timer is running, not when it is cleared to
                // None.
                if (SpeedBoostTimer.IsRunning && IsLocalBoat)
                {
                    HapticManager.Medium();
                    BoatCameraRig.Shake(0.4f);
                }
            }
            if (DeathSequence != _lastDeathSequence)
            {
                _lastDeathSequence = DeathSequence;
                // The explosion is tinted with the boat's skin colour and uses the optional prefab
                // when one is assigned.
                BoatExplosionFx.Play(DeathPosition, CosmeticCatalog.BoatSkinColor(SkinId), _explosionVfxPrefab);
                SoundData deathSound = DeathSoundFor(LastDeathCause);
                if (deathSound != null) Sfx3D.Play(deathSound, DeathPosition, 1f);
                else Sfx3D.Play(CommonSound.BoatCrash, DeathPosition, 1f);
                if (IsLocalBoat)
                {
                    BoatCameraRig.Shake(0.9f);
                    HapticManager.Heavy();
                }
                Died?.Invoke(DeathPosition, LastDeathCause);
            }
            ApplyWaterVisual();
        }

        /// <summary>
        /// Obstacle and Needle share one sound. Any other cause returns null, and the caller then
        /// plays CommonSound.BoatCrash.
        /// </summary>
        SoundData DeathSoundFor(DeathCause cause)
        {
            switch (cause)
            {
                case DeathCause.Wall: return _wallDeathSound;
                case DeathCause.Obstacle:
                case DeathCause.Needle: return _obstacleDeathSound;
                case DeathCause.Void: return _voidDeathSound;
                default: return null;
            }
        }

        void OnCollisionEnter(Collision collision)
        {
            // Server only. Peers receive the result through the impact SyncVars.
            if (!IsServerInitialized || collision == null) return;
            float impactSpeed = collision.relativeVelocity.magnitude;
            if (impactSpeed < _softImpactThreshold) return;
            // The impulse gives the hit direction. When the impulse is near zero, the negative
            // relative velocity is used instead, and the hit is dropped if both are zero.
            Vector3 normal = collision.impulse;
            if (normal.sqrMagnitude < 0.0001f) normal = -collision.relativeVelocity;
            if (normal.sqrMagnitude < 0.0001f) return;
            // For example, with a threshold of 1.1 and a speed of 4.1, InverseLerp gives 0.5 and
            // the final strength is 0.675. Any hit that passes the threshold gets at least 0.35.
            float strength = Mathf.InverseLerp(_softImpactThreshold, _softImpactThreshold + 6f, impactSpeed);
            strength = Mathf.Lerp(0.35f, 1f, strength);
            VisualImpactLocal = transform.InverseTransformDirection(normal.normalized) * strength;
            // Takes the first contact point as the position for the particle effect.
            VisualImpactPosition = collision.GetContact(0).point;
            VisualImpactSequence++;
        }

        /// <summary>Visual-only secondary spring; cannot alter collider bounds, rigidbody, or network transform state.</summary>
        void UpdateSoftBody()
        {
            // Caps the step at 0.05 s so a long frame cannot make the spring overshoot.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 0f) return;
            // The envelope holds for the hold time, then drops at a rate of 1 / recoverSeconds per
            // second. For example, 0.4 s takes an envelope of 1 to 0 in 0.4 s.
            if (_softImpactHoldRemaining > 0f)
                _softImpactHoldRemaining = Mathf.Max(0f, _softImpactHoldRemaining - dt);
            else
                _softImpactEnvelope = Mathf.MoveTowards(_softImpactEnvelope, 0f,
                    dt / Mathf.Max(0.1f, _softImpactRecoverSeconds));
            // Semi-implicit Euler: the velocity is updated first, then the position uses the new
            // velocity.
            Vector3 acceleration = -_softWobble * _softSpring - _softWobbleVelocity * _softDamping;
            _softWobbleVelocity += acceleration * dt;
            _softWobble += _softWobbleVelocity * dt;
            _softWobble = Vector3.ClampMagnitude(_softWobble, 1f);
            _softWobbleVelocity = Vector3.ClampMagnitude(_softWobbleVelocity, 10f);
            // Snaps tiny residual motion to exact zero once the envelope has ended.
            if (_softImpactEnvelope <= 0f && _softWobble.sqrMagnitude < 0.000001f
                && _softWobbleVelocity.sqrMagnitude < 0.000001f)
            {
                _softWobble = Vector3.zero;
                _softWobbleVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Requests both tick and update callbacks, which drive TimeManager_OnTick and
        /// TimeManager_OnUpdate.
        /// </summary>
        public override void Awake() { this.SetTickCallbacks(TickCallback.Tick | TickCallback.Update); }

        public bool IsLocalBoat
        {
            get
            {
                // The system lookup is cached after the first success. Until then, every access
                // retries the lookup.
                if (_raceLauncherCache == null)
                    SystemExtensions.TryGetSystem<RaceLauncherSystem, ObveRa.TalbeRen.CoreSystemHandler>(this, out _raceLauncherCache);
                return _raceLauncherCache != null && _raceLauncherCache.LocalBoat == this;
            }
        }

        private RaceLauncherSystem _raceLauncherCache;
        private RigidbodyConstraints _baseConstraints;
        private float _baseMass;

        public float AttachmentRadius => BoatSizes.Get(SizeId).AttachRadius * BoatCrewGizmo.RadiusMul;

        public float MaxSpeed => BoatSizes.Get(SizeId).MaxSpeed;

        /// <summary>
        /// True while the speed boost timer runs and has not yet expired.
        /// </summary>
        public bool IsSpeedBoosted => !SpeedBoostTimer.ExpiredOrNotRunning(TimeManager);
        public float BaseMass => _baseMass;
        #endregion
    }
}
