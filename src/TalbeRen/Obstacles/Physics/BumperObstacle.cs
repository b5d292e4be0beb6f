/*
 * Runs a bumper obstacle as a time-anchored cycle. Each tick, while armed, it checks every
 * replicated boat against a detection radius. On a hit it stores the current time as the cycle
 * anchor, plays VFX and camera shake, and pushes host-authority boats inside a separate impact
 * radius outward and upward. From then on, AdvanceFromAnchor derives the phase and the post pose
 * only from the time elapsed since that anchor. Machines that see the same boat positions and
 * times therefore reach the same pose. Awake must cache the open and closed post poses before any
 * pose is applied.
 */
using System.Collections.Generic;
using TalbeRen.Boats;
using TalbeRen.CameraRig;
using UnityEngine;

namespace TalbeRen.Obstacles.Physics
{
    /// <summary>
    /// Merkez tamponu — risk mekaniği. Prefab'ta AÇIK (tetiklenmiş) hâl elle yerleştirilir; bu script
    /// KAPALI hâli otomatik türetip `_posts`in kendi lerp'ini sürer. Durum makinesi:
    /// Armed→[algıla]→Expanding→Open→Rebuilding→Armed (Rebuildable) ya da Armed→[algıla]→Expanding→Spent
    /// (OneShot). Algılama HER makinede `NetworkBoat.All` üzerinden yapılır: _herhangi_ bir bot
    /// `_detectionRadius` içine girince tampon açılır. Yeni bir algılama yalnız Armed hâlde yapılır.
    ///
    /// Kuvvet (`ApplyRadialImpulse`): merkezden dışarı + yukarı açılı (`_upwardAngleDeg`) itki.
    /// Ateşleme anında `QueryHostBoats(_impactRadius)` ile bulunan TÜM host-otorite botlara uygulanır;
    /// etki yarıçapı algılama yarıçapından bağımsızdır.
    /// </summary>
    public sealed class BumperObstacle : PhysicsObstacleBase
    {
        /// <summary>
        /// OneShot stops after the first opening and stays open. Rebuildable returns to Armed once
        /// the expand, cooldown and rebuild windows have all passed.
        /// </summary>
        public enum BumperMode { OneShot, Rebuildable }

        /// <summary>
        /// Set in OnTick and AdvanceFromAnchor. Only Armed lets a new detection run, so Expanding,
        /// Open, Rebuilding and Spent ignore boats.
        /// </summary>
        private enum BumperPhase { Armed, Expanding, Open, Rebuilding, Spent }

        [Header("Algılama (HER makinede, NetworkBoat.All üzerinde)")]
        [Tooltip("Bu yarıçap içinde HERHANGİ bir bot varsa tampon aniden açılır. NetworkBoat.All "
            + "(replike liste) taranır — host filtresi YOK, tüm makineler aynı replike konumdan aynı "
            + "kararı bağımsız üretir. 0 = algılama etkisiz.")]
        [SerializeField, Min(0f)] private float _detectionRadius = 8f;

        [Header("Etki Alanı (Host-only kuvvet)")]
        [Tooltip("Ateşleme anında QueryHostBoats bu yarıçap içindeki TÜM host-otorite botları toplar — "
            + "yalnız ilki değil, hepsi işlenir. Algılama yarıçapından bağımsız bir değerdir (daha "
            + "küçük/büyük olabilir).")]
        [SerializeField, Min(0.5f)] private float _impactRadius = 5f;

        [Header("Kuvvet (Host-only, ApplyRadialImpulse)")]
        [Tooltip("Merkezden dışarı yatay itki büyüklüğü — mesafeyle azalır (spec gereği her zaman açık).")]
        [SerializeField, Min(0f)] private float _horizontalForce = 18f;
        [Tooltip("Ek dikey (yukarı) itki büyüklüğü — bu da mesafeyle azalır.")]
        [SerializeField, Min(0f)] private float _upwardForce = 8f;
        [Tooltip("Yatay itkinin yukarı doğru açısı (derece) — spec: ~30°.")]
        [SerializeField, Range(0f, 90f)] private float _upwardAngleDeg = 30f;

        [Header("Mod ve Zamanlama")]
        [Tooltip("OneShot: bir kez açılır, kalıcı olarak açık kalır (Spent), bir daha algılama yapmaz. "
            + "Rebuildable: açılır, cooldown+rebuildTime sonunda kendini kapatıp yeniden kurar.")]
        [SerializeField] private BumperMode _mode = BumperMode.Rebuildable;
        [Tooltip("Direklerin kapalıdan açığa 'pop' etme süresi (sn) — patlama-benzeri anlık bir açılış "
            + "için küçük tutulur.")]
        [SerializeField, Min(0.02f)] private float _expandDuration = 0.18f;
        [Tooltip("SADECE Rebuildable modda: tam açık kaldıktan sonra kapanmaya (Rebuilding) başlamadan önce "
            + "geçen süre (sn) — ani yeniden-tetiklemeyi önleyen asıl kilit budur.")]
        [SerializeField, Min(0f)] private float _cooldown = 1f;
        [Tooltip("SADECE Rebuildable modda: direklerin açıktan kapalıya geri 'pop' etme (kapanma) süresi "
            + "(sn) — bittiğinde tekrar Armed olur.")]
        [SerializeField, Min(0.05f)] private float _rebuildTime = 1.5f;

        [Header("Direkler (Postlar)")]
        [Tooltip("Prefab'ta AÇIK (tetiklenmiş) yerleşimiyle konumlandırılmış lastik-direk transform'ları. "
            + "Kapalı hâl, Awake'te bu açık konumlardan merkeze doğru (Closed Radius Ratio ile) ve "
            + "ölçekçe (Closed Scale Ratio ile) OTOMATİK türetilir — tasarımcı yalnız 'açık' hâli "
            + "sahnede/prefab'ta elle düzenler, 'kapalı' hâli script hesaplar.")]
        [SerializeField] private Transform[] _posts;
        [Tooltip("Kapalı hâlde her direğin, kendi açık yerel XZ mesafesinin ne kadarında duracağı "
            + "(0=merkeze yapışık, 1=hiç fark yok). Merkezdeki (XZ'de sıfır konumlu) bir direk yalnız "
            + "ölçekle küçülür.")]
        [SerializeField, Range(0f, 1f)] private float _closedRadiusRatio = 0.35f;
        [Tooltip("Kapalı hâlde her direğin, kendi açık yerel ölçeğinin ne kadarına küçüleceği.")]
        [SerializeField, Range(0.05f, 1f)] private float _closedScaleRatio = 0.4f;

        [Header("VFX/Ses (opsiyonel, HER makinede — zamanlaması zaten deterministik)")]
        [Tooltip("Her açılışta (Armed→Expanding geçişinde) HER makinede oynatılan havuzlanmış patlama-tarzı "
            + "VFX. Boşsa atlanır.")]
        [SerializeField] private PooledVfx _expandVfxPrefab;
        /// <summary>
        /// Prewarm count and cap are passed straight to the ObstaclePool constructor in Awake.
        /// </summary>
        [SerializeField, Min(0f)] private int _vfxPrewarm = 2;
        [SerializeField, Min(1f)] private int _vfxCap = 6;
        [Tooltip("Her açılışta BoatCameraRig.Shake'e verilen trauma (0..1). 0 = sarsıntı yok.")]
        [SerializeField, Range(0f, 1f)] private float _expandShakeTrauma = 0.5f;

        /// <summary>
        /// Recomputed from elapsed time on every tick after a trigger, rather than stepped
        /// incrementally.
        /// </summary>
        private BumperPhase _phase;
        /// <summary>
        /// Time of the latest trigger. Every elapsed-time window in AdvanceFromAnchor is measured
        /// from this value.
        /// </summary>
        private float _cycleAnchorTime;
        private int _cycleIndex;
        private float _currentPose;
        private Vector3[] _postOpenLocalPos;
        private Vector3[] _postClosedLocalPos;
        private Vector3[] _postOpenLocalScale;
        private Vector3[] _postClosedLocalScale;
        private ObstaclePool<PooledVfx> _vfxPool;
        /// <summary>
        /// Reused by every FireImpulse call so that querying boats does not allocate a new list.
        /// </summary>
        private readonly List<NetworkBoat> _boatBuffer = new List<NetworkBoat>(16);

        protected override void Awake()
        {
            base.Awake();
            _phase = BumperPhase.Armed;
            _cycleAnchorTime = 0f;
            _cycleIndex = 0;
            _currentPose = 0f;
            // Must run before ApplyPostPose, which indexes the cached arrays.
            CachePostPoses();
            // Starts fully closed (pose 0), even though the prefab is authored in the open layout.
            ApplyPostPose(0f);
            _vfxPool = new ObstaclePool<PooledVfx>(_expandVfxPrefab, transform, _vfxPrewarm, _vfxCap);
        }

        private void CachePostPoses()
        {
            // A null posts array yields empty caches, so the later pose calls do nothing.
            int n = _posts != null ? _posts.Length : 0;
            _postOpenLocalPos = new Vector3[n];
            _postClosedLocalPos = new Vector3[n];
            _postOpenLocalScale = new Vector3[n];
            _postClosedLocalScale = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                Transform p = _posts[i];
                if (p == null) continue;
                Vector3 openPos = p.localPosition;
                _postOpenLocalPos[i] = openPos;
                // Only the horizontal offset is scaled. For example, an open position of (4, 1, 3)
                // with ratio 0.35 becomes (1.4, 1, 1.05), and the height is kept.
                Vector3 flatDir = new Vector3(openPos.x, 0f, openPos.z);
                Vector3 closedFlat = flatDir.sqrMagnitude > 0.0001f
                    ? flatDir * _closedRadiusRatio
                    : flatDir; // ~0 ise (prefab'daki "merkezdeki direk") XZ sabit kalır
                _postClosedLocalPos[i] = new Vector3(closedFlat.x, openPos.y, closedFlat.z);
                _postOpenLocalScale[i] = p.localScale;
                // Scale shrinks uniformly. With ratio 0.4, a scale of (1, 2, 1) closes to (0.4,
                // 0.8, 0.4).
                _postClosedLocalScale[i] = p.localScale * _closedScaleRatio;
            }
        }

        protected override void OnTick(int tick, float dt, float time)
        {
            // Algılama yalnız Armed hâlde — HER makine kendi replike'i (NetworkBoat.All) üzerinden
            // aynı kararı bağımsız üretir.
            if (_phase == BumperPhase.Armed)
            {
                // With no boat in range the posts are held closed and the cycle is not advanced at
                // all.
                if (!IsBoatWithinDetectionRange())
                {
                    ApplyPostPose(0f);
                    return;
                }
                // The anchor is set before AdvanceFromAnchor runs on this same tick, so elapsed
                // time is 0 and the bumper enters Expanding at pose 0.
                _cycleAnchorTime = time;
                _cycleIndex++;
                PlayTriggerCues();
                FireImpulse();
            }
            AdvanceFromAnchor(time);
        }

        private bool IsBoatWithinDetectionRange()
        {
            // A zero radius disables detection entirely.
            if (_detectionRadius <= 0f) return false;
            List<NetworkBoat> all = NetworkBoat.All;
            float radiusSq = _detectionRadius * _detectionRadius;
            Vector3 center = transform.position;
            // Any one boat in range is enough, and the first match returns early. The distance is
            // 3D, so height counts too, and the comparison is inclusive.
            for (int i = 0; i < all.Count; i++)
            {
                NetworkBoat b = all[i];
                if (b == null) continue;
                Vector3 d = b.transform.position - center;
                if (d.sqrMagnitude <= radiusSq) return true;
            }
            return false;
        }

        private void FireImpulse()
        {
            Vector3 origin = transform.position;
            // Impulses go only to the boats that QueryHostBoats writes into the buffer, and only
            // the returned count is read.
            int count = QueryHostBoats(origin, _impactRadius, _boatBuffer);
            for (int i = 0; i < count; i++)
                ApplyRadialImpulse(_boatBuffer[i], origin, _horizontalForce, _upwardForce, _upwardAngleDeg, true, _impactRadius);
        }

        private void PlayTriggerCues()
        {
            Vector3 origin = transform.position;
            if (_expandVfxPrefab != null)
            {
                // Get may return null, in which case no effect plays.
                PooledVfx vfx = _vfxPool.Get(origin, transform.rotation);
                if (vfx != null)
                {
                    // Ties the instance to this pool before playing it.
                    vfx.OwnerPool = _vfxPool;
                    vfx.Play();
                }
            }
            if (_expandShakeTrauma > 0f) BoatCameraRig.Shake(_expandShakeTrauma);
        }

        private void AdvanceFromAnchor(float time)
        {
            // With the defaults (0.18, 1 and 1.5 s), Expanding lasts until 0.18, Open until 1.18,
            // and Rebuilding until 2.68. At elapsed 1.93 the pose is 1 − 0.75 / 1.5 = 0.5.
            float elapsed = time - _cycleAnchorTime;
            float expandDur = _expandDuration;

            float poseTarget;
            if (elapsed < expandDur)
            {
                _phase = BumperPhase.Expanding;
                // The Max guard keeps the division finite. Pose rises linearly from 0 to 1 across
                // the expand window.
                poseTarget = Mathf.Clamp01(elapsed / Mathf.Max(0.0001f, _expandDuration));
            }
            else if (_mode == BumperMode.OneShot)
            {
                // In OneShot mode everything after the expand window is Spent. Because Spent is
                // not Armed, detection never runs again.
                _phase = BumperPhase.Spent;
                poseTarget = 1f;
            }
            else
            {
                float openWindow = expandDur + _cooldown;
                float rebuildWindow = openWindow + _rebuildTime;
                if (elapsed < openWindow)
                {
                    _phase = BumperPhase.Open;
                    poseTarget = 1f;
                }
                else if (elapsed < rebuildWindow)
                {
                    _phase = BumperPhase.Rebuilding;
                    poseTarget = 1f - Mathf.Clamp01((elapsed - openWindow) / Mathf.Max(0.0001f, _rebuildTime));
                }
                else
                {
                    // Returning to Armed here lets the next tick run detection again. The cooldown
                    // plus rebuild time is what spaces the triggers apart.
                    _phase = BumperPhase.Armed;
                    poseTarget = 0f;
                }
            }

            _currentPose = poseTarget;
            ApplyPostPose(poseTarget);
        }

        /// <summary>
        /// A t01 of 0 is the derived closed pose and 1 is the authored open pose. Position and
        /// scale use the same factor.
        /// </summary>
        private void ApplyPostPose(float t01)
        {
            if (_posts == null) return;
            for (int i = 0; i < _posts.Length; i++)
            {
                Transform p = _posts[i];
                if (p == null) continue;
                // The cached arrays were sized from this same posts array in CachePostPoses.
                p.localPosition = Vector3.Lerp(_postClosedLocalPos[i], _postOpenLocalPos[i], t01);
                p.localScale = Vector3.Lerp(_postClosedLocalScale[i], _postOpenLocalScale[i], t01);
            }
        }

        private void OnDrawGizmosSelected()
        {
            Vector3 p = transform.position;
            // Cyan shows the detection radius, orange the impact radius, and white the center.
            GizmoSphere(p, _detectionRadius, new Color(0.2f, 0.9f, 1f, 0.65f));
            GizmoSphere(p, _impactRadius, new Color(1f, 0.35f, 0.15f, 0.85f));
            GizmoSphere(p, 0.15f, Color.white);

            // Ateşleme anındaki itki yönleri: 8 yönde merkezden dışarı, _upwardAngleDeg kadar yukarı açılı.
            float tailLen = Mathf.Max(0.5f, _impactRadius * 0.4f);
            // Arrows start at most 1 m from the center, or closer when the impact radius is
            // smaller.
            float spawnRadius = Mathf.Min(_impactRadius, 1f);
            for (int i = 0; i < 8; i++)
            {
                float angle = i * 45f * Mathf.Deg2Rad;
                Vector3 flatDir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 tangent = Vector3.Cross(Vector3.up, flatDir);
                if (tangent.sqrMagnitude < 0.0001f) tangent = Vector3.right;
                // Rotating by the negative angle about up × flatDir tilts the horizontal direction
                // upward by _upwardAngleDeg.
                Vector3 impulseDir = Quaternion.AngleAxis(-_upwardAngleDeg, tangent.normalized) * flatDir;
                GizmoArrow(p + flatDir * spawnRadius, impulseDir * tailLen, new Color(1f, 0.85f, 0.1f, 0.9f));
            }
        }
    }
}
