/*
 * Runs a punch cycle on each obstacle tick. While armed it tests the trigger; once fired it
 * records the fire time as an anchor and recomputes phase and head extension from the time elapsed
 * since then. Timed mode fires a fixed wait plus seeded jitter after the head re-armed, and
 * Detection mode fires as soon as a replicated boat is inside the radius. The head is a kinematic
 * rigidbody moved along the forward axis from its Awake position, and each fire also plays a
 * pooled burst effect. Force, PushDirection and ComputeForceScale expose the push strength for the
 * head trigger.
 */
using System.Collections.Generic;
using TalbeRen.Boats;
using UnityEngine;

namespace TalbeRen.Obstacles.Physics
{
    /// <summary>
    /// Boxed punching glove. A kinematic head shoots out along <c>transform.forward</c>, holds, retracts and
    /// recharges before it can fire again. Fires on a timer (with deterministic jitter) or when any boat enters
    /// the detection radius. The cycle is derived from the tick time alone, so every machine drives the same pose;
    /// the push itself is applied by <see cref="PunchHead"/>.
    /// </summary>
    public sealed class PunchObstacle : PhysicsObstacleBase
    {
        public enum TriggerMode
        {
            Timed,
            Detection
        }

        private enum PunchPhase
        {
            Armed,
            Extending,
            Holding,
            Retracting,
            Recharging
        }

        /// <summary>
        /// Salt passed to RandRange so the wait jitter draws from its own hash stream for this
        /// seed.
        /// </summary>
        private const int WaitJitterSalt = 1;

        [Header("Tetikleme Modu")]
        [Tooltip("Timed: sabit(+jitter) aralıkla otomatik ateşler. Detection: NetworkBoat.All üzerinde mesafe taraması " +
                 "yapar, bir bot algılama yarıçapına girince ateşler.")]
        [SerializeField] private TriggerMode _triggerMode;

        [Header("Algılama (Detection modu)")]
        [Tooltip("Detection modunda: bu yarıçap içindeki HERHANGİ bir bot yumruğu tetikler. NetworkBoat.All (replike liste) " +
                 "taranır — host filtresi YOK, tüm makineler aynı replike konumdan aynı kararı bağımsız üretir. " +
                 "0 = Detection modu etkisiz.")]
        [SerializeField, Min(0f)] private float _detectionDistance = 6f;

        [Header("Zamanlı Tetikleme (Timed modu)")]
        [Tooltip("Armed (boşta/hazır) durumuna geçtikten sonra otomatik ateşlemeye kadar geçen süre (sn).")]
        [SerializeField, Min(0.1f)] private float _waitTime = 3f;

        [Tooltip("waitTime'a eklenen deterministik rastgele sapma (±sn) — takvimi öngörülemez kılar. 0 = jitter yok.")]
        [SerializeField, Min(0f)] private float _waitJitter = 0.5f;

        [Header("Yumruk Hareketi")]
        [Tooltip("Yumruğun ileri/geri hareket hızı (birim/sn) — hem çıkış hem geri çekiliş AYNI hızla.")]
        [SerializeField, Min(0.1f)] private float _punchSpeed = 14f;

        [Tooltip("Tam çıkışta kutudan ne kadar dışarı uzanacağı (dünya birimi, transform.forward yönünde).")]
        [SerializeField, Min(0.1f)] private float _range = 3f;

        [Tooltip("Tam uzanmış konumda geri çekilmeye başlamadan önce ne kadar beklendiği (sn).")]
        [SerializeField, Min(0f)] private float _holdSeconds = 0.12f;

        [Header("Kuvvet (Host-only, bkz. PunchHead.cs)")]
        [Tooltip("Extending fazında temas eden bota uygulanan itki büyüklüğü.")]
        [SerializeField, Min(0f)] private float _force = 22f;

        [Tooltip("Açık: itki mesafeyle azalır (kutudan uzaklaştıkça zayıflar). Kapalı (varsayılan): mesafeden bağımsız sabit itki.")]
        [SerializeField] private bool _forceDistanceFalloff;

        /// <summary>
        /// Any value of 0.01 or less falls back to _range in ComputeForceScale.
        /// </summary>
        [Tooltip("Mesafe-azalması yarıçapı. <=0 ise _range kullanılır.")]
        [SerializeField] private float _falloffRange = -1f;

        [Header("Yeniden Kullanım")]
        [Tooltip("Retract tamamlandıktan sonra tekrar ateşlenebilir (Armed) olana kadar geçen süre (sn) — hem Timed hem " +
                 "Detection modunda geçerli TEK ortak kilit (spam-tetiklemeyi önler).")]
        [SerializeField, Min(0f)] private float _rechargeTime = 1.5f;

        [Header("Referanslar")]
        [Tooltip("Çocuk yumruk-başı GameObject'inin KİNEMATİK Rigidbody'si. MovePosition ile buradan taşınır.")]
        [SerializeField] private Rigidbody _headRigidbody;

        [Tooltip("Yalnız gizmo önizlemesi için — kutu gövdesinin BoxCollider'ı (opsiyonel, boşsa kutu sınırı çizilmez).")]
        [SerializeField] private BoxCollider _boxBoundsGizmo;

        [Header("VFX/Ses (opsiyonel)")]
        [Tooltip("Her ateşlemede (Armed→Extending geçişinde) HER makinede oynatılan havuzlanmış VFX. Boşsa atlanır.")]
        [SerializeField] private PooledVfx _punchVfxPrefab;

        [SerializeField, Min(0f)] private int _vfxPrewarm = 2;

        /// <summary>
        /// Upper bound on pooled burst instances; when none are free and the cap is reached, a fire
        /// plays no effect.
        /// </summary>
        [SerializeField, Min(1f)] private int _vfxCap = 6;

        private PunchPhase _phase;
        /// <summary>
        /// _cycleAnchorTime is the tick time at which the current punch fired; _armedSinceTime is
        /// when the head last re-armed, and it seeds the Timed wait.
        /// </summary>
        private float _cycleAnchorTime;
        private float _armedSinceTime;
        private int _cycleIndex;
        private float _currentExtension;
        private Vector3 _headOrigin;
        private ObstaclePool<PooledVfx> _vfxPool;

        /// <summary>True only during the outward stroke — the only phase in which the head pushes.</summary>
        public bool IsExtending => _phase == PunchPhase.Extending;

        public float Force => _force;

        public Vector3 PushDirection => transform.forward;

        protected override void Awake()
        {
            base.Awake();

            if (_headRigidbody != null)
            {
                // Kinematic without gravity, so only MovePosition moves the head; interpolation
                // smooths it between physics steps, and speculative continuous detection suits a
                // fast kinematic body.
                _headRigidbody.isKinematic = true;
                _headRigidbody.useGravity = false;
                _headRigidbody.interpolation = RigidbodyInterpolation.Interpolate;
                _headRigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                // World position captured at Awake; every extension is measured from this point
                // along transform.forward.
                _headOrigin = _headRigidbody.position;
            }

            _phase = PunchPhase.Armed;
            _armedSinceTime = 0f;
            _cycleAnchorTime = 0f;
            _cycleIndex = 0;
            _currentExtension = 0f;

            // Built even without a prefab; the pool then logs one warning, and PlayFireCues skips
            // it.
            _vfxPool = new ObstaclePool<PooledVfx>(_punchVfxPrefab, transform, _vfxPrewarm, _vfxCap);
        }

        /// <summary>Push scale in [0, 1] for a boat at the given position; 1 unless distance falloff is enabled.</summary>
        public float ComputeForceScale(Vector3 boatWorldPosition)
        {
            if (!_forceDistanceFalloff)
            {
                return 1f;
            }

            // Example with falloff on, _range 3 and no falloff range: a boat 1.5 units from the
            // box gets 1 - 1.5/3 = 0.5, and one 3 or more units away gets 0. Distance is full 3D
            // from the obstacle's own position, not from the head.
            float radius = _falloffRange > 0.01f ? _falloffRange : _range;
            float distance = Vector3.Distance(transform.position, boatWorldPosition);
            return Mathf.Clamp01(1f - distance / Mathf.Max(0.01f, radius));
        }

        protected override void OnTick(int tick, float dt, float time)
        {
            // Armed is the only phase that can start a cycle; every other phase is recomputed from
            // the anchor alone.
            if (_phase == PunchPhase.Armed)
            {
                if (!TryEvaluateTrigger(tick, time, out float fireTime))
                {
                    // Holds the head fully retracted while waiting.
                    SetHeadExtension(0f);
                    return;
                }

                // In Timed mode fireTime can be earlier than this tick's time, so the anchor sits
                // on the scheduled moment and the pose below already includes the overshoot.
                _cycleAnchorTime = fireTime;
                _cycleIndex++;
                PlayFireCues();
            }

            AdvanceFromAnchor(tick, time);
        }

        private bool TryEvaluateTrigger(int tick, float time, out float fireTime)
        {
            if (_triggerMode == TriggerMode.Detection)
            {
                // Detection fires on the current tick, so the first AdvanceFromAnchor call sees an
                // elapsed time of 0.
                fireTime = time;
                return IsBoatWithinDetectionRange();
            }

            // Jitter is seeded from the armed-since time, so every machine picks the same fire time.
            float jitter = _waitJitter > 0f
                ? RandRange(Mathf.FloorToInt(_armedSinceTime * 1000f), WaitJitterSalt, -_waitJitter, _waitJitter)
                : 0f;

            // Example: armed at 2.05 s with wait 3 and jitter 0.5, it fires somewhere between 4.55
            // and 5.55 s; the first cycle arms at 0, so the first fire falls between 2.5 and 3.5
            // s.
            fireTime = _armedSinceTime + _waitTime + jitter;
            return time >= fireTime;
        }

        private bool IsBoatWithinDetectionRange()
        {
            if (_detectionDistance <= 0f)
            {
                return false;
            }

            List<NetworkBoat> boats = NetworkBoat.All;
            // Compares squared distances to skip a square root; a 6-unit radius becomes 36.
            float rangeSqr = _detectionDistance * _detectionDistance;
            Vector3 center = transform.position;

            for (int i = 0; i < boats.Count; i++)
            {
                NetworkBoat boat = boats[i];
                if (boat == null)
                {
                    continue;
                }

                if ((boat.transform.position - center).sqrMagnitude <= rangeSqr)
                {
                    return true;
                }
            }

            return false;
        }

        // Derives phase and head extension purely from the time elapsed since the cycle's fire time.
        private void AdvanceFromAnchor(int tick, float time)
        {
            float elapsed = time - _cycleAnchorTime;
            // Example with defaults: the stroke takes 3/14 ≈ 0.214 s, and the hold ends at 0.334
            // s, the retract at 0.549 s and the recharge at 2.049 s after the fire.
            float strokeTime = _range / Mathf.Max(0.01f, _punchSpeed);
            float extendEnd = strokeTime;
            float holdEnd = extendEnd + _holdSeconds;
            float retractEnd = holdEnd + strokeTime;
            float rechargeEnd = retractEnd + _rechargeTime;

            float extension;
            if (elapsed < extendEnd)
            {
                _phase = PunchPhase.Extending;
                // At an elapsed time of 0.1 s with speed 14, the head is 1.4 units out.
                extension = elapsed * _punchSpeed;
            }
            else if (elapsed < holdEnd)
            {
                _phase = PunchPhase.Holding;
                extension = _range;
            }
            else if (elapsed < retractEnd)
            {
                _phase = PunchPhase.Retracting;
                // Counts down from full range at the same speed used for the outward stroke.
                extension = _range - (elapsed - holdEnd) * _punchSpeed;
            }
            else if (elapsed < rechargeEnd)
            {
                _phase = PunchPhase.Recharging;
                extension = 0f;
            }
            else
            {
                _phase = PunchPhase.Armed;
                // Re-arms at the exact end of recharge, not at this tick's time, so the next Timed
                // jitter seed depends only on the anchor and settings, whatever the tick spacing.
                _armedSinceTime = _cycleAnchorTime + rechargeEnd;
                extension = 0f;
            }

            // The clamp absorbs float overshoot at phase boundaries, so the head never leaves [0,
            // _range].
            SetHeadExtension(Mathf.Clamp(extension, 0f, _range));
        }

        private void SetHeadExtension(float distance)
        {
            _currentExtension = distance;

            if (_headRigidbody == null)
            {
                return;
            }

            Vector3 target = _headOrigin + transform.forward * distance;
            // MovePosition lets the kinematic head move through the physics step rather than
            // teleport, so the interpolation set in Awake applies.
            _headRigidbody.MovePosition(target);
        }

        private void PlayFireCues()
        {
            // Taken before the prefab check; at fire time the head is still at its retracted pose.
            Vector3 position = _headRigidbody != null ? _headRigidbody.position : transform.position;

            if (_punchVfxPrefab == null)
            {
                return;
            }

            PooledVfx vfx = _vfxPool.Get(position, transform.rotation);
            if (vfx != null)
            {
                // Assigned before Play, because Play only schedules the return to the pool when an
                // owner is set.
                vfx.OwnerPool = _vfxPool;
                vfx.Play();
            }
        }

        private void OnDrawGizmosSelected()
        {
            Vector3 origin = transform.position;

            GizmoSphere(origin, _detectionDistance, new Color(0.2f, 0.85f, 1f, 0.65f));

            Vector3 headPosition = _headRigidbody != null ? _headRigidbody.transform.position : origin;
            // The arrow shows the full reach from the head's current position.
            GizmoArrow(headPosition, transform.forward * _range, new Color(1f, 0.2f, 0.2f, 0.9f));

            if (_boxBoundsGizmo != null)
            {
                Color previousColor = Gizmos.color;
                Matrix4x4 previousMatrix = Gizmos.matrix;

                Gizmos.color = new Color(1f, 0.85f, 0.1f, 0.4f);
                // Drawing in the collider's local space lets its center and size be used directly,
                // including its rotation and scale.
                Gizmos.matrix = _boxBoundsGizmo.transform.localToWorldMatrix;
                Gizmos.DrawWireCube(_boxBoundsGizmo.center, _boxBoundsGizmo.size);

                Gizmos.matrix = previousMatrix;
                Gizmos.color = previousColor;
            }
        }
    }
}
