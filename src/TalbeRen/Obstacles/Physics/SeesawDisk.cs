/*
 * Runs a networked balancing disk that tilts on X and Z about a fixed anchor body, with yaw and
 * translation locked by its ConfigurableJoint. The server writes the size and tuning values into
 * SyncVars, taking them from inspector defaults at start, then from Configure or SetTuning. Every
 * peer polls those values in the Update callback and rebuilds its runtime meshes and joint
 * settings whenever they differ from the last-applied cache. Only the server steps the simulation
 * guards in the Tick callback: it resets on NaN or runaway spin, clamps total tilt, and nudges a
 * disk that has settled while still tilted. FishNet calls OnStartNetwork before OnStartServer and
 * OnStartClient, so the components and the spawn pose are cached before any apply step uses them.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Utility.Template;

namespace TalbeRen.Obstacles.Physics
{
    /// <summary>
    /// Seesaw (denge tahtası) dairesel platformu — kinematik sabit bir direğe ConfigurableJoint ile bağlı,
    /// yalnızca X/Z ekseninde eğilen, Y (yaw) ekseni kilitli bir disk. Üzerine binen botların ağırlığıyla
    /// eğilir, açısal yay onu seviyeye geri çeker.
    ///
    /// Görsel/collider ölçekleri UnitScale_1 (1×1×1) baked kaynak ağlardan
    /// <see cref="SeesawUnitScaleMesh"/> ile runtime mesh olarak türetilir — Transform.localScale
    /// asla kullanılmaz.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    [RequireComponent(typeof(ConfigurableJoint))]
    [DisallowMultipleComponent]
    public sealed class SeesawDisk : TickNetworkBehaviour
    {
        [Header("Aktiflik")]
        [Tooltip("Kapalıyken disk KİNEMATİK dondurulur (host yazar, NetworkTransform replike eder) — tepki vermez, seviyede durur.")]
        [SerializeField] private bool _startActive = true;

        [Header("Disk Geometrisi (varsayılan — SeesawSpawner.Configure() spawn sonrası ezebilir)")]
        [Tooltip("Disk yarıçapı (m). Görsel mesh + convex collider ölçeği buradan türer.")]
        [SerializeField, Min(0.5f)] private float _defaultDiskRadius = 4f;
        [Tooltip("Disk kalınlığı (m).")]
        [SerializeField, Min(0.05f)] private float _defaultDiskThickness = 0.4f;
        [Tooltip("Rigidbody mass (kg) — only the host simulates the disk, so this is not synced. VARSAYILAN 180kg BİLEREK: en ağır bot bile (BoatSizes XL ≈ 90kg) diskin YARISI kadar — disk botlardan HAFİF olursa tek bot bindiğinde bile aşırı/anlık savrulur (deneyle doğrulandı: 40kg disk + 200kg/2.5m düşme testinde limit aşıldı).")]
        [SerializeField, Min(0.1f)] private float _defaultMass = 180f;

        [Header("Eklem — Eğim (X/Z ekseni, yay geri-döndürür)")]
        [Tooltip("Maksimum eğim açısı (°) — ConfigurableJoint'in angularX/Z limitine yazılır. Bunun ÖTESİNE ASLA eğilmez.")]
        [SerializeField, Range(1f, 45f)] private float _defaultMaxTiltAngleDeg = 18f;
        [Tooltip("Eğimi seviyeye geri çeken açısal yay kuvveti (JointDrive.positionSpring — 'spring force').")]
        [SerializeField, Min(0f)] private float _defaultTiltSpringForce = 900f;
        [Tooltip("Eğim salınımını söndüren açısal damper (JointDrive.positionDamper — 'damping') — jitter/aşırı-sallanma önler. VARSAYILAN 60'TAN 350'YE YÜKSELTİLDİ: deneyle doğrulandı — 60 ile yük kalktıktan 8+ sn SONRA BİLE disk sönmeyen bir salınımla titreşiyordu. 350, diskin dönme eylemsizliği (180kg, 4m yarıçap) için kritik sönümlemenin altında ama makul ölçüde güçlü — çok daha yüksek değerler (test edildi: 1100) solver'ı GEREĞİNDEN FAZLA sertleştirip beklenmedik büyük-açı kararsızlığına yol açtı.")]
        [SerializeField, Min(0f)] private float _defaultTiltDamping = 350f;
        [Tooltip("Geri-dönüş sürücüsünün üretebileceği MAKSİMUM tork (JointDrive.maximumForce — 'return-to-centre speed'): yüksek değer hızlı/güçlü toparlanma, düşük değer yumuşak toparlanma. Aynı zamanda ani darbede patlamayı önleyen bir TAVAN.")]
        [SerializeField, Min(1f)] private float _defaultReturnToCenterForce = 3000f;

        [Header("Dönme Direnci (Yaw/Spin — Y ekseni HER ZAMAN kilitli)")]
        [Tooltip("Rigidbody.angularDamping — TÜM eksenlerdeki açısal hızı genel olarak söndürür (tilt salınımı dahil, 'rotation resistance'). Yaw zaten daima Locked; bu alan EK genel direnç/anti-jitter.")]
        [SerializeField, Min(0f)] private float _defaultRotationResistance = 5f;

        [Header("Anti-Jitter / Solver")]
        [SerializeField, Min(1f)] private float _maxAngularVelocity = 6f;
        [SerializeField, Range(1, 20)] private int _solverIterations = 10;
        [SerializeField, Range(1, 20)] private int _solverVelocityIterations = 10;

        [Tooltip("Collision KALINLIĞI (m) — GÖRSELDEN BAĞIMSIZ. TÜNELLEME FIX: ince görsel diske (0.4m) hızlı/ağır bot delip geçiyordu; collision KALIN yapılır (fazlası AŞAĞI iner, üst yüzey görselle hizalı) → penetrasyon dolacak hacim var, bot durur. Direkle çakışmayı SeesawSpawner Physics.IgnoreCollision önler.")]
        [SerializeField, Min(0.5f)] private float _collisionThickness = 2f;

        /// <summary>
        /// The source meshes are authored at this radius and thickness, so each scale factor is a
        /// ratio to them; for example, radius 6 gives an X/Z scale of 6 / 4 = 1.5.
        /// </summary>
        private const float BakedDiskRadius = 4f;
        private const float BakedDiskThickness = 0.4f;

        [Header("Geometri Referansları (bütün Transform scale değerleri 1,1,1)")]
        [SerializeField] private Transform _collisionGeometry;
        [SerializeField] private MeshFilter _collisionMeshFilter;
        [SerializeField] private MeshCollider _collisionCollider;
        [SerializeField] private Mesh _collisionBaseMesh;
        [SerializeField] private Transform _visualRoot;
        [SerializeField] private MeshFilter[] _visualMeshFilters;
        [SerializeField] private Mesh[] _visualBaseMeshes;

        /// <summary>
        /// These meshes belong to this component. They are passed by ref to
        /// SeesawUnitScaleMesh.Apply, which may reuse or replace them, and they are released in
        /// OnDestroy.
        /// </summary>
        private Mesh _runtimeCollisionMesh;
        private Mesh[] _runtimeVisualMeshes;

        [Header("Direk Ankraji (dahili)")]
        [Tooltip("~JointAnchor çocuğu — KİNEMATİK, ağa hiç girmeyen sabit-direk referans gövdesi. ConfigurableJoint buna bağlanır (connectedBody=null/dünya-uzayı YERİNE — deneyle doğrulandı: connectedBody=null aşırı sert kısıt kombinasyonuyla [Locked öteleme + Locked yaw + Limited tilt + yüksek spring/damper] sayısal olarak KARARSIZ, açısal hız kontrolsüzce büyüyordu. Gerçek bir kinematik Rigidbody'ye bağlamak PhysX'in çok daha iyi desteklediği/test ettiği bir yoldur.")]
        [SerializeField] private Rigidbody _anchorRb;

        private ConfigurableJoint _joint;
        private Rigidbody _rb;
        private Vector3 _spawnPosition;
        private Quaternion _spawnRotation;

        /// <summary>
        /// NaN compares unequal to every float, so until the apply methods first write these
        /// fields, every Update poll reports a change and forces an apply.
        /// </summary>
        private float _appliedRadius = float.NaN, _appliedThickness = float.NaN;
        private float _appliedTilt = float.NaN, _appliedSpring = float.NaN, _appliedDamping = float.NaN, _appliedReturn = float.NaN, _appliedResistance = float.NaN;

        // ── Replicated state ─────────────────────────────────────
        public readonly SyncVar<float> _svDiskRadius = new SyncVar<float>(new SyncTypeSettings(0f));
        public readonly SyncVar<float> _svDiskThickness = new SyncVar<float>(new SyncTypeSettings(0f));
        public readonly SyncVar<float> _svMaxTiltAngleDeg = new SyncVar<float>(new SyncTypeSettings(0f));
        public readonly SyncVar<float> _svTiltSpringForce = new SyncVar<float>(new SyncTypeSettings(0f));
        public readonly SyncVar<float> _svTiltDamping = new SyncVar<float>(new SyncTypeSettings(0f));
        public readonly SyncVar<float> _svReturnToCenterForce = new SyncVar<float>(new SyncTypeSettings(0f));
        public readonly SyncVar<float> _svRotationResistance = new SyncVar<float>(new SyncTypeSettings(0f));
        public readonly SyncVar<bool> _svIsActive = new SyncVar<bool>(new SyncTypeSettings(0f));

        /// <summary>
        /// The setters are private and write straight into the SyncVars, so only server-side calls
        /// change them. A value of 0, which is the SyncVar default before any server write arrives,
        /// is treated as unset by the apply methods, and they fall back to the inspector defaults.
        /// </summary>
        public float DiskRadius { get => _svDiskRadius.Value; private set => _svDiskRadius.Value = value; }
        public float DiskThickness { get => _svDiskThickness.Value; private set => _svDiskThickness.Value = value; }
        public float MaxTiltAngleDeg { get => _svMaxTiltAngleDeg.Value; private set => _svMaxTiltAngleDeg.Value = value; }
        public float TiltSpringForce { get => _svTiltSpringForce.Value; private set => _svTiltSpringForce.Value = value; }
        public float TiltDamping { get => _svTiltDamping.Value; private set => _svTiltDamping.Value = value; }
        public float ReturnToCenterForce { get => _svReturnToCenterForce.Value; private set => _svReturnToCenterForce.Value = value; }
        public float RotationResistance { get => _svRotationResistance.Value; private set => _svRotationResistance.Value = value; }
        public bool IsActive { get => _svIsActive.Value; private set => _svIsActive.Value = value; }

        /// <summary>
        /// Returns the assigned MeshCollider as it is, which may be null if none was wired in the
        /// inspector.
        /// </summary>
        public Collider CollisionCollider => _collisionCollider;

        public override void Awake()
        {
            // Both overrides below depend on these flags: Tick drives TimeManager_OnTick (server
            // guards) and Update drives TimeManager_OnUpdate (SyncVar polling).
            SetTickCallbacks(TickCallback.Tick | TickCallback.Update);
        }

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            _joint = GetComponent<ConfigurableJoint>();
            _rb = GetComponent<Rigidbody>();

            // Direk ankrajı her zaman kinematik ve yerçekimsiz kalır.
            if (_anchorRb != null) { _anchorRb.isKinematic = true; _anchorRb.useGravity = false; }

            // The pose is captured again on each network start. It serves as the level reference
            // for tilt measurement, as the reset target, and as the world anchor when no _anchorRb
            // is set.
            _spawnPosition = transform.position;
            _spawnRotation = transform.rotation;
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // The server seeds every replicated value from the inspector defaults; Configure may
            // overwrite them right after this.
            DiskRadius = _defaultDiskRadius;
            DiskThickness = _defaultDiskThickness;
            MaxTiltAngleDeg = _defaultMaxTiltAngleDeg;
            TiltSpringForce = _defaultTiltSpringForce;
            TiltDamping = _defaultTiltDamping;
            ReturnToCenterForce = _defaultReturnToCenterForce;
            RotationResistance = _defaultRotationResistance;
            IsActive = _startActive;
            // Mass is set only on the server's Rigidbody and is not replicated.
            if (_rb != null) _rb.mass = _defaultMass;
            ApplyGeometryAndJoint();
            // This runs after ApplyGeometryAndJoint, so a disk that starts inactive is already
            // fully configured when it is frozen.
            if (_rb != null) _rb.isKinematic = !IsActive;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // A host already applied everything in OnStartServer. A pure client applies whatever
            // SyncVar values it holds now, with 0 falling back to defaults, and later arrivals are
            // picked up by the Update poll.
            if (!IsServerInitialized) ApplyGeometryAndJoint();
        }

        protected override void TimeManager_OnUpdate()
        {
            if (!IsSpawned) return;
            // This is an exact float comparison against the cache, so any replicated change,
            // however small, triggers a rebuild.
            bool geomChanged = DiskRadius != _appliedRadius || DiskThickness != _appliedThickness;
            bool tuneChanged = MaxTiltAngleDeg != _appliedTilt || TiltSpringForce != _appliedSpring || TiltDamping != _appliedDamping || ReturnToCenterForce != _appliedReturn || RotationResistance != _appliedResistance;
            // ApplyGeometryAndJoint also calls ApplyJointTuning, so returning avoids applying the
            // tuning twice in the same frame.
            if (geomChanged) { ApplyGeometryAndJoint(); return; }
            if (tuneChanged) ApplyJointTuning();
        }

        /// <summary>Host-only, called once right after pool spawn — sets the replicated geometry/tuning.</summary>
        public void Configure(float diskRadius, float diskThickness, float mass, float maxTiltAngleDeg,
                              float tiltSpringForce, float tiltDamping, float returnToCenterForce, float rotationResistance)
        {
            // On clients the call does nothing. The clamps match the inspector Min and Range
            // bounds; for example, a radius of 0.2 becomes 0.5 and a tilt of 60 becomes 45.
            if (!IsServerInitialized) return;
            DiskRadius = Mathf.Max(0.5f, diskRadius);
            DiskThickness = Mathf.Max(0.05f, diskThickness);
            MaxTiltAngleDeg = Mathf.Clamp(maxTiltAngleDeg, 1f, 45f);
            TiltSpringForce = Mathf.Max(0f, tiltSpringForce);
            TiltDamping = Mathf.Max(0f, tiltDamping);
            ReturnToCenterForce = Mathf.Max(1f, returnToCenterForce);
            RotationResistance = Mathf.Max(0f, rotationResistance);
            if (_rb != null) _rb.mass = Mathf.Max(0.1f, mass);
            // The change is applied at once on the host rather than on the next poll. Because the
            // cache is updated inside, the poll then sees no difference.
            ApplyGeometryAndJoint();
        }

        /// <summary>Host-only runtime tuning tweak — no respawn needed.</summary>
        public void SetTuning(float maxTiltDeg, float spring, float damping, float returnForce)
        {
            // Only the four joint values change here; rotation resistance, mass and geometry keep
            // their current values.
            if (!IsServerInitialized) return;
            MaxTiltAngleDeg = Mathf.Clamp(maxTiltDeg, 1f, 45f);
            TiltSpringForce = Mathf.Max(0f, spring);
            TiltDamping = Mathf.Max(0f, damping);
            ReturnToCenterForce = Mathf.Max(1f, returnForce);
            ApplyJointTuning();
        }

        /// <summary>Host-only aktiflik anahtarı — yeniden spawn/despawn gerekmez: kapalıyken rigidbody kinematik
        /// dondurulur ve spawn pozuna döndürülür (tepki yok, seviyede durur); NetworkObject sahnede kalır.</summary>
        public void SetActive(bool on)
        {
            // Repeating the current state returns early, so the disk is not snapped back to its
            // spawn pose again.
            if (!IsServerInitialized || IsActive == on) return;
            IsActive = on;
            if (_rb == null) return;
            // The body is made kinematic before the pose is reset, so the disk is held frozen at
            // the restored pose rather than simulated further.
            _rb.isKinematic = !on;
            // Velocities are cleared and the stored spawn pose restored, so the frozen disk sits
            // level and motionless.
            if (!on) { _rb.linearVelocity = Vector3.zero; _rb.angularVelocity = Vector3.zero; _rb.position = _spawnPosition; _rb.rotation = _spawnRotation; }
        }

        protected override void TimeManager_OnTick()
        {
            // The guards run only on the server and only while active; a kinematic, inactive disk
            // is left alone.
            if (!IsServerInitialized || _rb == null || !IsActive) return;
            var av = _rb.angularVelocity;
            var p = _rb.position;
            // The runaway test compares squared speed with (2 × _maxAngularVelocity)², so with the
            // default of 6 it trips above 12 rad/s, which is a squared value of 144.
            if (float.IsNaN(av.x) || float.IsNaN(av.y) || float.IsNaN(av.z) || float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z)
                || av.sqrMagnitude > _maxAngularVelocity * _maxAngularVelocity * 4f)
            {
                _rb.angularVelocity = Vector3.zero;
                _rb.linearVelocity = Vector3.zero;
                _rb.position = _spawnPosition;
                _rb.rotation = _spawnRotation;
                Debug.LogWarning("[SeesawDisk] Anormal fizik durumu algılandı — disk merkeze sıfırlandı.", this);
                // Returning skips the tilt clamp and the nudge for this tick, because the pose was
                // just reset to level.
                return;
            }

            // Limit aşılırsa diski limite geri kırp; neredeyse durmuş ama eğik kalmış diske ek geri-dönüş torku uygula.
            float dAngle = Quaternion.Angle(_spawnRotation, _rb.rotation);
            if (dAngle > MaxTiltAngleDeg)
            {
                // RotateTowards from the spawn pose toward the current pose by at most
                // MaxTiltAngleDeg keeps the tilt direction and shortens it to the limit; for
                // example, 24° with a limit of 18 becomes 18° about the same axis.
                _rb.MoveRotation(Quaternion.RotateTowards(_spawnRotation, _rb.rotation, MaxTiltAngleDeg));
                // Halving the angular speed removes part of the motion that carried the disk past
                // the limit.
                _rb.angularVelocity *= 0.5f;
            }
            else if (dAngle > 1f && av.sqrMagnitude < (0.05f * 0.05f))
            {
                // diffQ is the rotation, in the body's local frame, that takes the current pose
                // back to the spawn pose.
                var diffQ = Quaternion.Inverse(_rb.rotation) * _spawnRotation;
                diffQ.ToAngleAxis(out float ang, out Vector3 ax);
                // ToAngleAxis yields 0 to 360°, so values above 180 are remapped to the shorter
                // signed turn; for example, 350° becomes -10°.
                if (ang > 180f) ang -= 360f;
                // Near identity the axis can come back as NaN or close to zero, and a torque along
                // such an axis would be meaningless, so those cases are skipped.
                if (!float.IsNaN(ax.x) && ax.sqrMagnitude > 0.0001f)
                {
                    // The axis is local because diffQ was built in the body frame, so it is
                    // rotated into world space for AddTorque.
                    Vector3 worldAx = _rb.rotation * ax.normalized;
                    // The torque equals the angle in radians × spring × 0.3; for example, 5° with
                    // a spring of 900 gives 0.0873 × 900 × 0.3 ≈ 23.6 N·m.
                    _rb.AddTorque(worldAx * (ang * Mathf.Deg2Rad * TiltSpringForce * 0.3f), ForceMode.Force);
                }
            }
        }

        private void ApplyGeometryAndJoint()
        {
            // The cache stores the raw replicated values, 0 included, before the fallback
            // substitutions, so the poll compares like with like and does not reapply every frame.
            _appliedRadius = DiskRadius; _appliedThickness = DiskThickness;
            float radius = DiskRadius > 0f ? DiskRadius : _defaultDiskRadius;
            float thickness = DiskThickness > 0f ? DiskThickness : _defaultDiskThickness;

            // All scales are reset to one; size comes only from the rebuilt meshes.
            transform.localScale = Vector3.one;
            if (_collisionGeometry != null)
            {
                _collisionGeometry.localPosition = Vector3.zero;
                _collisionGeometry.localRotation = Quaternion.identity;
                _collisionGeometry.localScale = Vector3.one;
            }
            if (_visualRoot != null)
            {
                _visualRoot.localPosition = Vector3.zero;
                _visualRoot.localRotation = Quaternion.identity;
                _visualRoot.localScale = Vector3.one;
            }
            ApplyUnitScaleMeshes(radius, thickness);

            if (_rb != null)
            {
                // This caps the Rigidbody's own angular speed; the Tick guard resets at twice this
                // value.
                _rb.maxAngularVelocity = _maxAngularVelocity;
                _rb.interpolation = RigidbodyInterpolation.None;
                _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                _rb.solverIterations = _solverIterations;
                _rb.solverVelocityIterations = _solverVelocityIterations;
                // Kütle merkezi ve eylemsizlik tensörü geometriden yeniden hesaplanır.
                _rb.ResetCenterOfMass();
                _rb.ResetInertiaTensor();
                _rb.inertiaTensorRotation = Quaternion.identity;
                // A threshold of 0 keeps the body awake, so small loads always move it and the
                // Tick guards always see live values.
                _rb.sleepThreshold = 0f; // asla kendini uyutmaz (seesaw hiç durmaz)
            }

            // Limits and drives are set before the joint's anchor and motion setup below.
            ApplyJointTuning();

            if (_joint != null)
            {
                // Auto-configuration stays off, so the connectedAnchor values set below are not
                // overwritten.
                _joint.autoConfigureConnectedAnchor = false;
                // Eklem pivotu transform orijinindedir (spawn noktası) — collider ve görsel birlikte döner.
                _joint.anchor = Vector3.zero;
                if (_anchorRb != null)
                {
                    _joint.connectedBody = _anchorRb;
                    _joint.connectedAnchor = Vector3.zero; // yerel uzayı, _anchorRb ile birlikte döner
                }
                else
                {
                    // Fallback (_anchorRb atanmamışsa): dünya-uzayı connectedAnchor (connectedBody=null).
                    _joint.connectedBody = null;
                    // With no connected body, the connectedAnchor is in world space, so the spawn
                    // position pins the pivot.
                    _joint.connectedAnchor = _spawnPosition;
                }
                // All three linear axes are locked, so the disk can only rotate about its origin.
                _joint.xMotion = ConfigurableJointMotion.Locked; // dünya ÖTELEME hiçbir zaman yok — sadece eğim
                _joint.yMotion = ConfigurableJointMotion.Locked;
                _joint.zMotion = ConfigurableJointMotion.Locked;
                // Y eksenindeki dönüş daima Locked — yaw ASLA yok, sadece X/Z eğimlenebilir.
                _joint.angularXMotion = ConfigurableJointMotion.Limited; // asıl denge: sadece X/Z eğim
                _joint.angularYMotion = ConfigurableJointMotion.Locked; // YAW (Y) asla — seesaw X/Z eğimler, Y HİÇBİR ZAMAN
                _joint.angularZMotion = ConfigurableJointMotion.Limited;
                // Büyük darbe sonrası limiti aşan sapmayı geri yansıtır.
                _joint.projectionMode = JointProjectionMode.PositionAndRotation;
                _joint.projectionDistance = 0.01f;
                _joint.projectionAngle = 0.5f;
            }
        }

        private void ApplyJointTuning()
        {
            // As in ApplyGeometryAndJoint, the raw values are cached before any fallback is
            // applied.
            _appliedTilt = MaxTiltAngleDeg;
            _appliedSpring = TiltSpringForce;
            _appliedDamping = TiltDamping;
            _appliedReturn = ReturnToCenterForce;
            _appliedResistance = RotationResistance;

            // Each value of 0 falls back to its inspector default. SetTuning and Configure clamp
            // the return force to at least 1, but a spring or damping of 0 set through them still
            // falls back here.
            float tilt = MaxTiltAngleDeg > 0f ? MaxTiltAngleDeg : _defaultMaxTiltAngleDeg;
            float spring = TiltSpringForce > 0f ? TiltSpringForce : _defaultTiltSpringForce;
            float damp = TiltDamping > 0f ? TiltDamping : _defaultTiltDamping;
            float retForce = ReturnToCenterForce > 0f ? ReturnToCenterForce : _defaultReturnToCenterForce;
            float resist = RotationResistance > 0f ? RotationResistance : _defaultRotationResistance;

            // Angular damping slows spin on every axis, tilt included, on top of the joint drive.
            if (_rb != null) _rb.angularDamping = resist; // genel açısal sönüm (anti-jitter)

            if (_joint != null)
            {
                // The X limit is written as a symmetric pair; angularZLimit takes one value that
                // applies in both directions, and Y is locked, so no Y limit is needed.
                _joint.lowAngularXLimit = new SoftJointLimit { limit = -tilt };
                _joint.highAngularXLimit = new SoftJointLimit { limit = tilt };
                _joint.angularZLimit = new SoftJointLimit { limit = tilt };

                // XYAndZ mode uses angularXDrive and angularYZDrive; the slerp drive is ignored.
                _joint.rotationDriveMode = RotationDriveMode.XYAndZ;
                _joint.targetRotation = Quaternion.identity; // hedef = spawn yönelimi = DÜZ

                // The same spring, damper and maximum force apply to both drives, so the disk
                // returns to level equally along X and Z.
                var drive = new JointDrive { positionSpring = spring, positionDamper = damp, maximumForce = retForce };
                _joint.angularXDrive = drive;
                _joint.angularYZDrive = drive;
            }
        }

        private void ApplyUnitScaleMeshes(float radius, float thickness)
        {
            // For example, radius 6 and thickness 0.6 give a scale of (1.5, 1.5, 1.5).
            var visualScale = new Vector3(radius / BakedDiskRadius, thickness / BakedDiskThickness, radius / BakedDiskRadius);
            // The collision thickness is at least _collisionThickness; with the defaults, a 0.4 m
            // visual disk gets a 2 m collider, a Y scale of 2 / 0.4 = 5.
            float collisionRenderThickness = Mathf.Max(thickness, _collisionThickness);
            var collisionRenderScale = new Vector3(radius / BakedDiskRadius, collisionRenderThickness / BakedDiskThickness, radius / BakedDiskRadius);
            // A null result leaves the current filter and collider meshes as they are.
            var collisionMesh = SeesawUnitScaleMesh.Apply(_collisionBaseMesh, ref _runtimeCollisionMesh, collisionRenderScale, "SeesawCollision_Runtime");
            if (_collisionMeshFilter != null && collisionMesh != null) _collisionMeshFilter.sharedMesh = collisionMesh;
            if (_collisionCollider != null && collisionMesh != null)
            {
                // Clearing before reassigning makes the collider rebuild its shape even when Apply
                // returns the same Mesh object with new vertices.
                _collisionCollider.sharedMesh = null;
                _collisionCollider.sharedMesh = collisionMesh;
            }
            if (_collisionGeometry != null)
            {
                // Collider görselden KALIN render edilir; fazla hacim AŞAĞI iner — ÜST YÜZEY görselle aynı hizada kalır.
                _collisionGeometry.localPosition = new Vector3(0f, -((collisionRenderThickness - thickness) * 0.5f), 0f);
            }

            int filterCount = _visualMeshFilters != null ? _visualMeshFilters.Length : 0;
            int baseCount = _visualBaseMeshes != null ? _visualBaseMeshes.Length : 0;
            // Filters and base meshes are paired by index; entries beyond the shorter array are
            // ignored.
            int meshCount = Mathf.Min(filterCount, baseCount);
            // The array is reallocated only when the pair count changes, and the old runtime
            // meshes are released first.
            if (_runtimeVisualMeshes == null || _runtimeVisualMeshes.Length != meshCount)
            {
                SeesawUnitScaleMesh.ReleaseAll(_runtimeVisualMeshes);
                _runtimeVisualMeshes = new Mesh[meshCount];
            }
            for (int i = 0; i < meshCount; i++)
            {
                var filter = _visualMeshFilters[i];
                var baseMesh = _visualBaseMeshes[i];
                // A pair with a null filter or base mesh is skipped, and its slot keeps whatever
                // it held before.
                if (filter == null || baseMesh == null) continue;
                var runtime = SeesawUnitScaleMesh.Apply(baseMesh, ref _runtimeVisualMeshes[i], visualScale, baseMesh.name + "_Runtime");
                if (runtime != null) filter.sharedMesh = runtime;
            }
        }

        private void OnDestroy()
        {
            // Both runtime mesh sets are released on destroy; the array is nulled so a later
            // ApplyUnitScaleMeshes would rebuild it.
            SeesawUnitScaleMesh.Release(ref _runtimeCollisionMesh);
            SeesawUnitScaleMesh.ReleaseAll(_runtimeVisualMeshes);
            _runtimeVisualMeshes = null;
        }

        // ── Scene-view gizmos (selected objects only) ──

        private void OnDrawGizmosSelected()
        {
            // Replicated values are used only while playing and spawned with a nonzero radius;
            // otherwise, in edit mode for example, the inspector defaults are drawn. The tilt
            // value uses the same radius test.
            float r = (Application.isPlaying && IsSpawned && DiskRadius > 0f) ? DiskRadius : _defaultDiskRadius;
            float maxTilt = (Application.isPlaying && IsSpawned && DiskRadius > 0f) ? MaxTiltAngleDeg : _defaultMaxTiltAngleDeg;
            var c = transform.position;

            PhysicsObstacleBase.GizmoDisc(c, r, Vector3.up, new Color(0.2f, 0.8f, 1f, 0.9f)); // spawn plane disk
            PhysicsObstacleBase.GizmoArrow(c, Vector3.up * 1.5f, Color.yellow); // up arrow
            // Tilt extreme markers — each axis tilted by MaxTiltAngleDeg
            var markColor = new Color(1f, 0.4f, 0.1f, 0.85f);
            Vector3[] axes = { Vector3.right, -Vector3.right, Vector3.forward, -Vector3.forward };
            foreach (var a in axes)
            {
                // Each rim direction is rotated about the horizontal axis perpendicular to it by
                // the max tilt, giving four arrows that mark the rim's reach at full tilt along ±X
                // and ±Z.
                var tiltAxis = Vector3.Cross(Vector3.up, a).normalized;
                var dir = Quaternion.AngleAxis(maxTilt, tiltAxis) * (a * r);
                PhysicsObstacleBase.GizmoArrow(c, dir, markColor);
            }
        }
    }
}
