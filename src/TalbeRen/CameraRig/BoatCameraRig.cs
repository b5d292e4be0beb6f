/*
 * Drives a Cinemachine camera around a tracked boat. Each LateUpdate it picks the boat, reads
 * input into target yaw, pitch, distance and pan, and eases the view values toward those targets.
 * It then moves a hidden proxy transform to the pivot and writes an orbit offset into
 * CinemachineFollow.FollowOffset. Collision handling can shorten that offset through a sphere-cast
 * occlusion ratio, or lift it over terrain in study mode. Trauma shake and the gas tremor are
 * added after the offset is written, and the field of view widens with horizontal speed. Other
 * code reaches the rig through the static Active instance, using Shake, SetGasShake and FocusOn.
 */
using ObveRa.Core;
using ObveRa.TalbeRen;
using TalbeRen.Boats;
using TalbeRen.Input;
using TalbeRen.Networking;
using TalbeRen.Modes;
using TalbeRen.Players;
using TalbeRen.Settings;
using Unity.Cinemachine;
using Unity.Cinemachine.TargetTracking;
using ObveRa.Inputs;
using TalbeRen.Systems;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace TalbeRen.CameraRig
{
    /// <summary>
    /// Kamera: feribotu CinemachineFollow ile izler. Modlar: BOT EKSENİ (gövde yaw'ı), TAKİP (hız yönü),
    /// SERBEST (ok tuşları / fare / gamepad), SABİT (dünyaya kilitli).
    /// Roll/pitch gövde etkisiz; sadece yaw okunur.
    /// </summary>
    [RequireComponent(typeof(CinemachineCamera))]
    [DisallowMultipleComponent]
    public class BoatCameraRig : MonoBehaviour
    {
        /// <summary>
        /// When false, AdvanceOcclusion resets the ratio to full length and forgets the last pivot.
        /// Awake sets it to true.
        /// </summary>
        public bool OcclusionEnabled;
        /// <summary>
        /// Boat follows the hull's yaw and Follow follows the horizontal velocity. Free and Locked
        /// keep whatever _yaw input leaves. The cycle action steps through the modes in the
        /// declared order and wraps from Locked back to Boat.
        /// </summary>
        public enum CamMode { Boat, Follow, Free, Locked }

        #region Settings menü: dışarıdan okunur alanlar

        /// <summary>Gamepad: yatay açı kaydırma hızı (derece/sn).</summary>
        public float PadYawSpeed { get => _padYawSpeed; set => _padYawSpeed = Mathf.Max(0f, value); }
        /// <summary>Gamepad: eğim hızı (derece/sn).</summary>
        public float PadPitchSpeed { get => _padPitchSpeed; set => _padPitchSpeed = Mathf.Max(0f, value); }
        /// <summary>Gamepad: zoom hızı (m/sn).</summary>
        public float PadZoomSpeed { get => _padZoomSpeed; set => _padZoomSpeed = Mathf.Max(0f, value); }
        /// <summary>Zoom: minimum kamera mesafesi (m).</summary>
        public float DistanceMin { get => _distanceMin; set { _distanceMin = Mathf.Max(1f, value); _dist = Mathf.Clamp(_dist, _distanceMin, _distanceMax); } }
        /// <summary>Zoom: maksimum kamera mesafesi (m).</summary>
        public float DistanceMax { get => _distanceMax; set { _distanceMax = Mathf.Max(_distanceMin + 0.5f, value); _dist = Mathf.Clamp(_dist, _distanceMin, _distanceMax); } }
        /// <summary>Kamera/Reset'te dönülen varsayılan mesafe (m).</summary>
        public float DefaultDistance { get => _defaultDistance; set => _defaultDistance = Mathf.Clamp(value, _distanceMin, _distanceMax); }
        /// <summary>Performans: kamera far-clip düzlemi (m). Düşürmek çizim maliyetini kısar; sis arkasını gösterir.</summary>
        public float FarClipPlane                // gerçek zamanlı — değer anında lens'e yazılır
        {
            // Before Awake has cached the CinemachineCamera, the getter returns the serialized
            // _farClip instead of the lens value.
            get => _cam != null ? _cam.Lens.FarClipPlane : _farClip;
            // LensSettings is a struct, so it is copied, edited and assigned back. The setter
            // writes only when _cam exists, and it never touches _farClip.
            set { if (_cam != null) { var L = _cam.Lens; L.FarClipPlane = value; _cam.Lens = L; } }
        }
        // Gaz Titremesi: gaza basılıyken süren küçük titreme. Görünüme (_follow.FollowOffset) eklenir;
        // trauma'ya dokunmaz, o yüzden Shake titremesiyle üst üste gelse de biri diğerini ezmez.
        public float GasShakeAmplitude { get => _gasShakeAmplitude; set => _gasShakeAmplitude = Mathf.Max(0f, value); }
        #endregion

        /// <summary>
        /// Set to the rig that last ran Awake. The static entry points return early while it is
        /// null, and OnDestroy clears it only if it still points at this rig.
        /// </summary>
        public static BoatCameraRig Active;

        // Kamera sarsıntısı (trauma): en fazla 0.35m Perlin ofset.
        float _shakeTrauma;
        /// <summary>
        /// Random offset into Perlin noise, picked in Awake. The shake axes and the gas tremor each
        /// sample at this seed plus a different fixed offset, so their curves are not identical.
        /// </summary>
        float _shakeSeed;
        /// <summary>
        /// Trauma is squared before this scale is applied, so trauma 0.5 moves each axis at most
        /// 0.35 × 0.25 ≈ 0.09 m.
        /// </summary>
        const float ShakeMaxPos = 0.35f;
        const float ShakeFreq   = 22f;
        /// <summary>
        /// Trauma falls linearly, so a full 1.0 fades to zero in about 1 / 1.8 ≈ 0.56 s.
        /// </summary>
        const float ShakeDecay  = 1.8f;    // trauma/sn sönme

        // Gaz titremesi: gaza basılıyken kamera SÜREKLİ küçük titreme.
        const float GasShakeFreq   = 8f;   // Perlin zaman çarpanı
        /// <summary>
        /// _gasShakeView closes 1 − exp(−6·dt) of the gap each frame. At 60 fps that is about 9.5%
        /// per frame, and about 95% of the gap is gone after half a second.
        /// </summary>
        const float GasShakeRamp   = 6f;   // 1/sn — gaz basılınca titreme devreye girer, bırakınca söner
        /// <summary>
        /// Drives a separate slow noise that LateUpdateCore maps into 0.65..1 and multiplies into
        /// the gas amplitude.
        /// </summary>
        const float GasTremoloFreq = 5f;   // Ayrı seed-offset Perlin — küçük genlik modülasyonu
        /// <summary>
        /// Written only by SetGasShake, clamped to 0..1, or forced to 0 when camera shake is turned
        /// off.
        /// </summary>
        float _gasShake01;                 // girdi kaynağı (0..1)
        float _gasShakeView;               // yumuşatılmış görünüm değeri (0..1)

        /// <summary>Gaz titreme seviyesi (0..1). LateUpdate'te yumuşatılarak _gasShakeView'a akar ve
        /// FollowOffset'e Perlin titreme olarak eklenir. GameSettings.CameraShakeEnabled kapalıysa sıfırlanır.</summary>
        public static void SetGasShake(float level01)
        {
            if (Active == null || StudyLocalMode.Enabled) return;
            Active._gasShake01 = GameSettings.CameraShakeEnabled ? Mathf.Clamp01(level01) : 0f;
        }

        // ---- Kamera engel kontrolü (occlusion): pivot ile kamera arasına giren geometriye göre mesafe kısaltılır.
        float _occ = 1f;                        // 0..1 oran (1 = tam mesafe)
        /// <summary>
        /// ApplyOffset, and with it ResolveCollision, can run twice in one frame: once from input
        /// handling and once from LateUpdateCore. Storing the frame number keeps the occlusion
        /// smoothing from advancing twice in that frame.
        /// </summary>
        int   _lastOccFrame = -1;               // aynı frame'de tek AdvanceOcclusion
        /// <summary>
        /// 400 = 20² m². A pivot jump bigger than this resets occlusion to full length, and in
        /// study mode it snaps the smoothed pivot instead of damping across the gap.
        /// </summary>
        const float CamTeleportSqr   = 400f;    // 20m — pivot sıçrama eşiği
        #region Ekran Modları
        [Header("Takip")]
        [SerializeField] private float _headingLerp = 3.5f;
        /// <summary>
        /// Below this horizontal speed (m/s), Follow mode keeps its old heading. This also stops
        /// vel / speed from dividing by a value near zero.
        /// </summary>
        [SerializeField] private float _minSpeedForHeading = 0.6f;

        [Header("Serbest Bakış")]
        [Tooltip("Ok tuşlarıyla yatay çevirme (derece/sn).")]
        [SerializeField] private float _keyYawSpeed = 110f;
        [Tooltip("Ok tuşlarıyla eğim (derece/sn).")]
        [SerializeField] private float _keyPitchSpeed = 60f;
        /// <summary>
        /// Scaled further by MouseSensitivity / 0.5 and by CameraSensitivity. With those at 0.5 and
        /// 1, a mouse delta of 10 turns the camera 2.5°.
        /// </summary>
        [SerializeField] private float _mouseOrbitSens = 0.25f;
        /// <summary>
        /// Clamp range for pitch input in the keyboard, gamepad and study paths. Awake narrows or
        /// widens it for study mode and wide zoom.
        /// </summary>
        [SerializeField] private float _pitchMin = 5f, _pitchMax = 75f;

        [Header("Zoom")]
        [SerializeField] private float _distanceMin = 6f, _distanceMax = 45f;
        /// <summary>
        /// Metres per zoom step. In the study path it is multiplied by the mouse wheel reading
        /// after that reading is clamped to ±3.
        /// </summary>
        [SerializeField] private float _zoomStep = 2.5f;
        [Tooltip("Zoom + pitch + reset GEÇİŞ easing hızı. Yüksek = anlık, düşük = yumuşak. Sürekli girdi target'a yazar → yüksek değerde 1:1 hissi kalır ama zoom-step / V-reset zıplaması yumuşar.")]
        [SerializeField] private float _camEaseLerp = 12f;

        [Header("Gamepad Kamera")]
        [SerializeField] private float _padYawSpeed = 110f;
        [SerializeField] private float _padPitchSpeed = 60f;
        [SerializeField] private float _padZoomSpeed = 10f;

        /// <summary>
        /// With the default 0, the pan offset stays after the key is released. A positive value
        /// pulls it back toward zero at that many metres per second.
        /// </summary>
        [Tooltip("Tuş bırakılınca kaydırma kendiliğinden ortalanma hızı (0 = kalıcı).")]
        [SerializeField] private float _panRecenter = 0f;
        [Header("Yanlamasına Kaydırma (Pan)")]
        [Tooltip("Z / X ile kamerayı sağa-sola kaydırma hızı (m/sn).")]
        [SerializeField] private float _panSpeed = 9f;
        [Tooltip("Maksimum kamera konumu kaydırması (m). Bakış pivotu botta sabit kalır.")]
        [SerializeField] private float _panMax = 16f;

        [Header("Varsayılan")]
        [SerializeField] private float _defaultPitch = 28f;
        /// <summary>
        /// Clamped into the distance range only when assigned through the DefaultDistance property;
        /// the direct field writes in Awake skip that clamp.
        /// </summary>
        [SerializeField] private float _defaultDistance = 9f;

        [Header("Hız Hissi (FOV)")]
        [SerializeField] private float _baseFov = 55f;
        [SerializeField] private float _maxFovBoost = 14f;
        /// <summary>
        /// Speed at which the full FOV boost is reached: speed01 = speed / 14. At 7 m/s the target
        /// FOV is 55 + 14 × 0.5 = 62°.
        /// </summary>
        [SerializeField] private float _fovAtSpeed = 14f;
        [SerializeField] private float _fovLerp = 4f;

        /// <summary>
        /// While no boat is tracked, FindLocalTeamBoat is retried at this interval in scaled time.
        /// </summary>
        [Header("Hedef Arama")]
        [SerializeField] private float _retrySec = 0.4f;
        [Header("Mesafe-Culling (occlusion)")]
        [Tooltip("Kamera far-clip düzlemi (m). Sisin ötesindeki geometri hiç çizilmez → performans. Fog exp2 d=0.013 ~150m'de tamamen kapanır; 220 güvenli margin (pop olmaz). Sis yoğunluğunu değiştirirsen buna da bak.")]
        [SerializeField] private float _farClip = 220f;

        /// <summary>
        /// Each frame the camera yaw closes 1 − exp(−8·dt) of the angle to the boat's yaw, about
        /// 12.5% per frame at 60 fps.
        /// </summary>
        [Header("Bot Ekseni")]
        [Tooltip("Kamera botun kendi ekseninde dönerken yumuşatma. Yüksek = anında, düşük = yumuşak gecikmeli.")]
        [SerializeField] private float _boatYawLerp = 8f;

        /// <summary>
        /// The amplitude is multiplied by the smoothed gas level and the tremolo factor. The
        /// vertical axis gets an extra ×1.3.
        /// </summary>
        [Header("Gaz Titremesi (sürekli)")]
        [Tooltip("Gaza basılıyken sürekli kamera titremesi genliği (metre). 0 = kapalı. Yerel oyuncu gaz gücüne göre sürer.")]
        [SerializeField] private float _gasShakeAmplitude = 0.12f;
        #endregion

        /// <summary>
        /// Horizontal unit look direction. Follow mode slerps it toward the velocity; the other
        /// modes rebuild it from _yaw.
        /// </summary>
        private Vector3 _heading = Vector3.forward;
        /// <summary>
        /// Created in Awake with DontSave and destroyed in OnDestroy. Each LateUpdate it is placed
        /// at the pivot, possibly bent toward a focus point. It is both the Follow and the LookAt
        /// target, so FollowOffset is measured from it.
        /// </summary>
        private Transform _proxy;              // kamera bu noktayı izler (Follow + LookAt)

        #region Kamera Durumu
        private CamMode _mode;
        private CinemachineCamera _cam;
        private CinemachineFollow _follow;
        private CinemachineRotationComposer _composer;
        private PiratePlayer _localPirate;
        private NetworkBoat _boat;
        private Rigidbody _boatRb;
        private ConnectionSystem _connection;
        private PlayerInputSystem _input;
        /// <summary>
        /// _nextSearch uses scaled time. _launcherRetryAt uses unscaled time, so the system lookup
        /// keeps retrying even when timeScale is 0.
        /// </summary>
        private float _nextSearch;
        private float _launcherRetryAt;
        /// <summary>
        /// −1 means the cursor state is unknown, so the next ApplyCursorLock call always writes it.
        /// </summary>
        private int _cursorLocked = -1;

        /// <summary>
        /// World yaw in degrees that ApplyOffset uses to rotate the orbit. Most paths do not wrap
        /// it; Quaternion.Euler and LerpAngle accept any angle.
        /// </summary>
        private float _yaw;
        /// <summary>
        /// 0 = rear, 1 = front (yaw + 180°), 2 = top (higher pitch and distance).
        /// </summary>
        private int _studyView;
        /// <summary>
        /// _studyInitialYaw is the boat's yaw when it was first found, and the view yaws are
        /// measured from it. _studyLift is the smoothed upward lift that ResolveStudyFraming adds.
        /// </summary>
        private float _studyTargetYaw, _studyInitialYaw, _studyLift, _studyLiftVelocity;
        private Vector3 _studyPivot, _studyPivotVelocity;
        private bool _studyPivotReady;
        /// <summary>
        /// Pointer data and hit list reused by ZoomBlockedByControl. The pointer is rebuilt when
        /// EventSystem.current changes.
        /// </summary>
        private PointerEventData _zoomPointer;
        private EventSystem _zoomEventSystem;
        private readonly System.Collections.Generic.List<RaycastResult> _zoomUiHits = new System.Collections.Generic.List<RaycastResult>(16);
        /// <summary>
        /// Fixed buffer for SphereCastNonAlloc. At most 128 hits are reported per cast.
        /// </summary>
        private readonly RaycastHit[] _camHits = new RaycastHit[128];

        // Mobile study mode: orbit is local client state.
        private float _mobileOrbitYaw, _mobileOrbitPitch, _mobileZoomOffset;
        /// <summary>
        /// A 100-pixel horizontal drag turns the touch camera 18°.
        /// </summary>
        private const float TouchCamYawSens = 0.18f;      // derece / piksel
        /// <summary>
        /// After 1.5 s with no drag or pinch, the touch camera yaw drifts back toward the boat's
        /// yaw.
        /// </summary>
        private const float TouchCamRecenterDelay = 1.5f; // sn — dokunma yokken feribota dönme gecikmesi
        private const float TouchCamRecenterLerp = 2f;    // geri dönüş hızı (LerpAngle)
        /// <summary>
        /// A pinch delta of 100 moves the camera 3 m.
        /// </summary>
        private const float TouchCamZoomSens = 0.03f;     // pinch başına zoom
        private const float TouchCamPitchSens = 0.12f;    // derece / piksel
        private float _touchCamIdle;                      // dokunma olmayan süre
        /// <summary>
        /// _pitch and _dist are targets written by input. _pitchView and _distView are eased
        /// copies, and ApplyOffset reads only those.
        /// </summary>
        private float _pitch, _dist, _pitchView, _distView;

        /// <summary>
        /// Added after the yaw rotation, so it is in world space. Its length is capped at _panMax,
        /// and the mobile and study paths keep it at zero.
        /// </summary>
        private Vector3 _panOffset;
        private int _camCollisionMask;      // Physics.SphereCast mask (TransparentFX/IgnoreRaycast/Water/UI hariç)
        private Vector3 _lastPivot;         // pivot sıçrama (teleport) algılama
        private bool _hasLastPivot;
        /// <summary>
        /// CamCollisionHardMin keeps the camera at least 0.5 m from the pivot outside study mode,
        /// however far the occlusion ratio drops.
        /// </summary>
        private const float CamCollisionRadius = 0.35f;
        private const float CamCollisionHardMin = 0.5f;
        private const float CamCollisionReturnLerp = 5f; // engel kalkınca geri açılma hızı
        #endregion

        #region Study Mod
        /// <summary>Study modu: sıradaki görünüme geçer (arka / ön / üst).</summary>
        public void CycleStudyView()
        {
            // Steps through views 0 → 1 → 2 → 0. The front view adds 180° to the initial yaw. The
            // top view uses pitch 60 and distance 16; the other views use 38 and 12. These are
            // target values, so LateUpdateCore eases the camera into them.
            _studyView = (_studyView + 1) % 3;
            _studyTargetYaw = _studyInitialYaw + (_studyView == 1 ? 180f : 0f);
            _pitch = _studyView == 2 ? 60f : 38f;
            _dist = _studyView == 2 ? 16f : 12f;
            StudyMobileControls.ClearCameraDrag();
            _mode = CamMode.Free;
            _panOffset = Vector3.zero;
        }
        /// <summary>
        /// View yaw plus the mobile orbit yaw. Boat mode and the respawn snap add it on top of the
        /// hull yaw.
        /// </summary>
        private float StudyViewYaw => (_studyView == 1 ? 180f : 0f) + _mobileOrbitYaw;

        #endregion

        #region Occlusion + Shake
        /// <summary>Kamerayı kısa süre bir noktaya çevirir: yumuşak giriş → bekleme → yumuşak çıkış.</summary>
        private const float FocusIn = 0.6f, FocusOut = 0.8f;
        private Vector3 _focusPoint;
        /// <summary>
        /// _focusUntil is the time the hold ends. _focusDist is the distance the view bends toward
        /// while focusing.
        /// </summary>
        private float   _focusUntil, _focusDist = 12f;
        private float   _focusBlend;

        /// <summary>
        /// Sets the end time to now + 0.6 s ramp-in + hold. The blend rises to 1 over 0.6 s and
        /// falls back over 0.8 s after the end time. For example, holdSeconds 2 at t = 10 focuses
        /// until 12.6. A later call replaces the point and distance and restarts the timer.
        /// </summary>
        public static void FocusOn(Vector3 point, float holdSeconds, float distance = 12f)
        {
            if (Active == null || StudyLocalMode.Enabled) return;
            Active._focusPoint = point;
            Active._focusDist = distance;
            Active._focusUntil = Time.time + FocusIn + holdSeconds;
        }

        /// <summary>Kamera sarsıntısı tetikler. trauma=0..1.
        /// GameSettings.CameraShakeEnabled kapalıysa hiçbir şey yapmaz.</summary>
        public static void Shake(float trauma)
        {
            if (Active == null || !GameSettings.CameraShakeEnabled) return;
            if (StudyLocalMode.Enabled) return;
            // Trauma adds up and is capped at 1. Two calls with 0.6 give 1.0, not 1.2.
            Active._shakeTrauma = Mathf.Clamp01(Active._shakeTrauma + Mathf.Clamp01(trauma));
        }
        #endregion

        #region Yardımcı Metodlar
        private static int BuildCamMask()
        {
            // Layers 1 and 2 are Unity's built-in TransparentFX and Ignore Raycast layers.
            int m = (1 << 1)                                              // TransparentFX
                  | (1 << 2);                                             // IgnoreRaycast
            int waterLayer = LayerMask.NameToLayer("Water");
            // Water and UI are added only if layers with those names exist.
            if (waterLayer >= 0) m |= (1 << waterLayer);
            int uiLayer = LayerMask.NameToLayer("UI");
            if (uiLayer >= 0) m |= (1 << uiLayer);
            // The complement is returned, so the cast hits every layer except the ones collected
            // above.
            return ~m;
        }

        /// <summary>
        /// Casts a sphere from the pivot along the offset direction and turns the nearest blocking
        /// distance into _occ, a fraction of the wanted length. The fraction drops at once when
        /// something comes closer but grows back exponentially. The camera therefore jumps in front
        /// of obstacles and eases back out once they clear. Hits inside any NetworkBoat or
        /// PiratePlayer hierarchy are ignored.
        /// </summary>
        private void AdvanceOcclusion(float desiredLen, Vector3 dir)
        {
            if (!OcclusionEnabled)
            {
                _occ = 1f;
                _hasLastPivot = false;
                return;
            }
            // The proxy is the pivot when it exists; otherwise the boat's position is used.
            Vector3 o = _proxy ? _proxy.position : _boat.transform.position;
            if (_hasLastPivot)
            {
                Vector3 dp = o - _lastPivot;
                if (dp.sqrMagnitude > CamTeleportSqr) _occ = 1f;
            }
            _lastPivot = o;
            _hasLastPivot = true;

            // In study mode the starting length comes from terrain sampling with 0.5 m clearance;
            // otherwise it is the full length.
            float safeLen = StudyLocalMode.Enabled
                ? StudyCameraTerrain.SafeDistance(o, dir * desiredLen, 0.50f)
                : desiredLen;
            int n = Physics.SphereCastNonAlloc(o, CamCollisionRadius, dir, _camHits, desiredLen, _camCollisionMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                ref readonly RaycastHit r = ref _camHits[i];
                if (r.collider == null) continue;
                if (r.collider.GetComponentInParent<NetworkBoat>() != null) continue;
                if (r.collider.GetComponentInParent<PiratePlayer>() != null) continue;
                // A hit at distance 0 means the sphere began inside a collider, which gives no
                // usable distance, so it is skipped.
                if (r.distance <= 0f) continue;
                // Keeps 0.15 m clearance before the hit and never goes below 0.15 m. For a wall 5
                // m along a 9 m offset, safeLen is 4.85 and want ≈ 0.54.
                if (r.distance < safeLen)
                    safeLen = Mathf.Max(0.15f, r.distance - 0.15f);
            }

            // desiredLen is never near zero here, because ResolveCollision returns early for
            // lengths under 0.001.
            float want = Mathf.Clamp01(safeLen / desiredLen);
            // A smaller ratio is taken at once. A larger one closes 1 − exp(−5·dt) of the gap,
            // about 8% per frame at 60 fps.
            if (want < _occ)
                _occ = want;
            else
                _occ = Mathf.Lerp(_occ, want, 1f - Mathf.Exp(-CamCollisionReturnLerp * Time.deltaTime));
            _occ = Mathf.Clamp01(_occ);
        }

        private Vector3 ProxyPos()
        {
            // In study mode the pivot is raised 0.9 m above the boat's origin and then smoothed.
            // Outside study mode the raw position is returned as is.
            Vector3 raw = _boat.transform.position + (StudyLocalMode.Enabled ? Vector3.up * 0.9f : Vector3.zero);
            if (!StudyLocalMode.Enabled) return raw;
            // On first use, or after a jump of more than 20 m, the smoothed pivot snaps to the raw
            // one instead of chasing it.
            if (!_studyPivotReady || (_studyPivot - raw).sqrMagnitude > CamTeleportSqr)
            {
                _studyPivot = raw;
                _studyPivotVelocity = Vector3.zero;
                _studyPivotReady = true;
            }
            // SmoothDamp with a 0.1 s smooth time and no speed cap.
            _studyPivot = Vector3.SmoothDamp(_studyPivot, raw, ref _studyPivotVelocity, 0.1f, float.PositiveInfinity, Time.deltaTime);
            return _studyPivot;
        }

        private void SwitchToFree()
        {
            // The toast is shown only on the transition into Free, not on every frame of orbit
            // input.
            if (_mode == CamMode.Free) return;
            _mode = CamMode.Free;
            Toast("Kamera: SERBEST (V = sıfırla)");
        }

        private void ApplyOffset()
        {
            if (_follow == null) return;
            // At pitch 28° and distance 9, the local offset is (0, 9·sin28 ≈ 4.23, −9·cos28 ≈
            // −7.95). That point lies above and behind the pivot, and the yaw rotation then turns
            // it around.
            float pitchRad = _pitchView * Mathf.Deg2Rad;
            Vector3 local = new Vector3(0f, _distView * Mathf.Sin(pitchRad), -_distView * Mathf.Cos(pitchRad));
            // The follow binding is world space, so the rig applies the yaw rotation itself.
            Vector3 offset = Quaternion.Euler(0f, _yaw, 0f) * local;
            // Pan is added before collision, so occlusion tests the combined vector. This
            // assignment replaces the whole FollowOffset, including last frame's shake.
            _follow.FollowOffset = ResolveCollision(offset + _panOffset);
        }

        private Vector3 ResolveCollision(Vector3 desired)
        {
            // Pivot fallback order: proxy, then boat, then the rig's own transform.
            Vector3 pivot = _proxy ? _proxy.position : _boat ? _boat.transform.position : transform.position;
            // In study mode with a boat, the sphere cast is skipped entirely and terrain framing
            // is used.
            if (StudyLocalMode.Enabled && _boat) return ResolveStudyFraming(pivot, desired);
            if (StudyLocalMode.Enabled) desired = StudyCameraTerrain.PrepareOffset(pivot, desired);

            float len = desired.magnitude;
            // With no boat or a zero-length offset, occlusion is reset. The frame is marked so
            // that AdvanceOcclusion does not run later in the same frame.
            if (_boat == null || len < 0.001f)
            {
                _occ = 1f;
                _lastOccFrame = Time.frameCount;
                _hasLastPivot = false;
                return desired;
            }

            Vector3 dir = desired / len;
            if (Time.frameCount != _lastOccFrame)
            {
                _lastOccFrame = Time.frameCount;
                AdvanceOcclusion(len, dir);
            }

            // At full ratio the wanted offset is returned unchanged. In study mode the end point
            // is first kept 0.55 m above the terrain.
            if (_occ >= 0.999f)
                return StudyLocalMode.Enabled ? StudyCameraTerrain.KeepAbove(pivot + desired, 0.55f) - pivot : desired;

            // The length is shortened by _occ with a floor. With len 9 and _occ 0.03 the result
            // would be 0.27 m, which is raised to 0.5 m outside study mode.
            Vector3 resolved = dir * Mathf.Max(StudyLocalMode.Enabled ? 0.15f : CamCollisionHardMin, len * _occ);
            return StudyLocalMode.Enabled ? StudyCameraTerrain.KeepAbove(pivot + resolved, 0.55f) - pivot : resolved;
        }

        /// <summary>
        /// Samples 14 points from 3/16 to 16/16 of the offset. For each sample, it works out how
        /// much the whole offset must rise for that point to clear the ground by 0.7 m. Raising the
        /// end point by L raises a sample at fraction t by L·t, so the shortfall is divided by t.
        /// For example, a sample at t = 0.5 that is 1 m short needs a lift of 2 m. Starting at 3/16
        /// keeps tiny t values from inflating the lift.
        /// </summary>
        private Vector3 ResolveStudyFraming(Vector3 pivot, Vector3 desired)
        {
            float lift = 0f;
            for (int step = 3; step <= 16; step++)
            {
                float t = step / 16f;
                Vector3 sample = pivot + desired * t;
                if (StudyCameraTerrain.TryHeight(sample, out float ground))
                    lift = Mathf.Max(lift, (ground + 0.7f - sample.y) / t);
            }
            // The lift is capped at 1.5 × the offset length, then smoothed with a 0.28 s damp
            // limited to 12 m/s.
            lift = Mathf.Clamp(lift, 0f, desired.magnitude * 1.5f);
            _studyLift = Mathf.SmoothDamp(_studyLift, lift, ref _studyLiftVelocity, 0.28f, 12f, Time.deltaTime);
            return StudyCameraTerrain.KeepAbove(pivot + desired + Vector3.up * _studyLift, 0.65f) - pivot;
        }

        private static string ModeName(CamMode m)
        {
            switch (m)
            {
                case CamMode.Boat: return "BOT EKSENİ (feribotla döner)";
                case CamMode.Free: return "SERBEST (ok tuşları / orta fare)";
                case CamMode.Locked: return "SABİT (dünyaya kilitli)";
                // The default branch covers Follow.
                default: return "TAKİP (hız yönü)";
            }
        }

        /// <summary>
        /// Messages are dropped until the ConnectionSystem has been found.
        /// </summary>
        private void Toast(string msg) { if (_connection != null) _connection.RaiseToast(msg); }
        #endregion

        #region Respawn
        private NetworkBoat FindLocalTeamBoat()
        {
            // The cached pirate is cleared on each search and set again only when the pirate's own
            // boat is found.
            _localPirate = null;
            if (NetworkBoat.All.Count == 0) return null;
            PiratePlayer p = PiratePlayer.Local;
            if (p != null)
            {
                NetworkBoat b = NetworkBoat.FindByIndex(p.BoatIndex);
                if (b != null) { _localPirate = p; return b; }
            }
            // If there is no local pirate, or its boat index does not match a boat, the first
            // registered boat is used.
            return NetworkBoat.All[0];
        }
        #endregion

        #region Sektör Mantığı
        private float SeatYawOffset()
        {
            PiratePlayer lp = LocalPirate();
            // A half width of 179.9° or more counts as a full circle and adds no offset.
            if (lp == null || lp.SectorHalfWidth >= 179.9f) return 0f;   // tam daire → 0
            // Relative to the hull, the camera yaw becomes SectorCenter + 180. A sector centre of
            // 90 gives a camera yaw of hull + 270.
            return lp.SectorCenter + 180f;
        }

        /// <summary>
        /// Fills the cache lazily from PiratePlayer.Local whenever it is empty.
        /// </summary>
        private PiratePlayer LocalPirate() => _localPirate != null ? _localPirate : (_localPirate = PiratePlayer.Local);
        #endregion
        /// <summary>
        /// Caches the Cinemachine components and creates the proxy. It sets targets and view values
        /// equal, so the first frame does not ease, and registers this rig as Active. It configures
        /// Cinemachine with zero damping so that all smoothing comes from this rig. The study
        /// overrides run first and the wide-zoom overrides second, so wide-zoom ranges win when
        /// both are on.
        /// </summary>
        private void Awake()
        {
            _cam = GetComponent<CinemachineCamera>();
            _follow = GetComponent<CinemachineFollow>();
            _composer = GetComponent<CinemachineRotationComposer>();

            var proxyGo = new GameObject("~BoatCamTarget"); proxyGo.hideFlags = HideFlags.DontSave;
            _proxy = proxyGo.transform;

            _pitch = _defaultPitch;
            _dist = _defaultDistance;
            _pitchView = _pitch;
            _distView = _dist;

            _camCollisionMask = BuildCamMask();
            Active = this;
            // The DistanceMax setter keeps the maximum at least 0.5 m above the minimum and clamps
            // _dist into range.
            DistanceMax = GameSettings.CameraMaxDistance;
            OcclusionEnabled = true;

            if (StudyLocalMode.Enabled)
            {
                // These are direct field writes, so the property clamps are bypassed.
                _distanceMin = 7f; _distanceMax = 35f; _defaultDistance = 12f; _dist = _distView = 12f;
                _pitchMin = 18f; _pitchMax = 78f; _pitch = _pitchView = 38f;
                _mode = CamMode.Free; _gasShakeAmplitude = 0f;
            }

            if (StudyTestSession.WideCameraZoom)
            {
                _distanceMin = 3f;
                _distanceMax = 350f;
                _pitchMin = 10f;
                _pitchMax = 88f;
                _farClip  = Mathf.Max(_farClip, 1500f);
            }

            // Perlin seed (sarsıntı + gaz titremesi).
            _shakeSeed = Random.value * 100f;

            TrackerSettings ts = _follow.TrackerSettings;
            // With world-space binding the offset is not rotated by the proxy's rotation. That is
            // why ApplyOffset rotates it by _yaw itself.
            ts.BindingMode = Unity.Cinemachine.TargetTracking.BindingMode.WorldSpace;
            ts.PositionDamping = Vector3.zero;
            ts.RotationDamping = Vector3.zero;
            _follow.TrackerSettings = ts;

            if (_composer != null)
            {
                ScreenComposerSettings cs = _composer.Composition;
                // In the Cinemachine composer, screen position (0, 0) is the centre of the screen.
                cs.ScreenPosition = new Vector2(0, 0);
                cs.DeadZone.Enabled = false;
                cs.DeadZone.Size = Vector2.zero;
                cs.HardLimits.Enabled = false;
                _composer.Composition = cs;
                _composer.Damping = Vector2.zero;
                _composer.TargetOffset = Vector3.zero;
                _composer.CenterOnActivate = true;
            }
            LensSettings lens = _cam.Lens;
            lens.FieldOfView = _baseFov;
            lens.FarClipPlane = _farClip;
            _cam.Lens = lens;

            // No boat exists yet, so ResolveCollision measures from the rig's own position and
            // skips occlusion.
            ApplyOffset();
        }

        private void OnDestroy()
        {
            // Unsubscribes so the boat's event does not keep calling into a destroyed rig.
            if (_boat != null) _boat.RespawnedVisual -= OnBoatRespawned;
            if (Active == this) Active = null;
            if (_proxy != null) Destroy(_proxy.gameObject);
        }

        // Respawn sonrası kamera bir kez botun yönüne oturur (LateUpdate'te).
        private void OnBoatRespawned() => _snapForwardOnRespawn = true;
        /// <summary>
        /// Set by the respawn event and consumed once in LateUpdateCore, so the event itself never
        /// touches camera state.
        /// </summary>
        private bool _snapForwardOnRespawn;
        #region Yürütme Döngüsü (Update / LateUpdate)

        private void LateUpdate()
        {
            // The timing is reported in finally, so it is recorded even if the core update throws.
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                LateUpdateCore();
            }
            finally
            {
                StudyPerformanceWork.Camera(started);
            }
        }

        /// <summary>
        /// Runs in order: rumble spectator switch, input, boat search, per-mode yaw, easing, focus
        /// bend, proxy and offset, shake, gas tremor, FOV. Shake and tremor are added after
        /// ApplyOffset has overwritten FollowOffset, so they never build up across frames.
        /// </summary>
        private void LateUpdateCore()
        {
            // Rumble: izlenen bot kural sınıfının seyirci hedefine göre değişebilir.
            if (RaceState.Instance && RaceState.Instance.IsRumble)
            {
                NetworkBoat own = FindLocalTeamBoat();
                RaftRumbleRules rules = RaftRumbleRules.Instance;
                NetworkBoat spectated = rules ? rules.SpectatorTarget(own) : own;
                // On a spectator change the event subscription moves to the new boat, and the
                // study pivot and any pending snap are reset. The mode is forced to Free.
                if (spectated && spectated != _boat)
                {
                    if (_boat) _boat.RespawnedVisual -= OnBoatRespawned;
                    _boat = spectated;
                    _boat.RespawnedVisual += OnBoatRespawned;
                    _boatRb = _boat.GetComponent<Rigidbody>();
                    _studyPivotReady = false;
                    _snapForwardOnRespawn = false;
                    _mode = CamMode.Free;
                    _cam.Follow = _proxy;
                    _cam.LookAt = _proxy;
                }
            }

            ReadCameraInput();

            // While no boat is tracked, a search runs every _retrySec. On success the yaw is
            // aligned to the boat's forward and the proxy is parked at once. The method returns
            // either way, so normal updates start next frame.
            if (_boat == null)
            {
                if (Time.time >= _nextSearch)
                {
                    _nextSearch = Time.time + _retrySec;
                    _boat = FindLocalTeamBoat();
                    if (_boat != null)
                    {
                        _boat.RespawnedVisual += OnBoatRespawned;
                        _boatRb = _boat.GetComponent<Rigidbody>();
                        _heading = _boat.transform.forward;
                        _yaw = Quaternion.LookRotation(_heading, Vector3.up).eulerAngles.y;
                        _studyTargetYaw = _studyInitialYaw = _yaw;
                        _studyPivotReady = false;
                        _proxy.SetPositionAndRotation(ProxyPos(), Quaternion.Euler(0f, _yaw, 0f));
                        _cam.Follow = _proxy;
                        _cam.LookAt = _proxy;
                    }
                }
                return;
            }

            PiratePlayer lp = LocalPirate();
            // Outside rumble, if the local pirate's boat index changes to an existing boat,
            // tracking is dropped so that next frame's search picks up the new boat.
            if (!RaceState.Instance || !RaceState.Instance.IsRumble)
            {
                // Yerel oyuncunun botu değiştiyse yeniden ara.
                if (lp != null && _boat.BoatIndex != lp.BoatIndex && NetworkBoat.FindByIndex(lp.BoatIndex) != null)
                {
                    _boat.RespawnedVisual -= OnBoatRespawned;
                    _boat = null;
                    return;
                }
            }

            if (StudyLocalMode.Enabled)
            {
                _snapForwardOnRespawn = false;
                _mode = CamMode.Free;
                // Study mode always uses Free, easing _yaw toward the target by 1 − exp(−18·dt),
                // about 26% per frame at 60 fps.
                _yaw = Mathf.LerpAngle(_yaw, _studyTargetYaw, 1f - Mathf.Exp(-18f * Time.deltaTime));
            }

            if (_snapForwardOnRespawn)
            {
                _snapForwardOnRespawn = false;
                _mode = CamMode.Boat;
                // After a respawn the yaw is set directly to the hull yaw, with no easing.
                _yaw = _boat.transform.eulerAngles.y + SeatYawOffset() + StudyViewYaw;
                _heading = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            }

            Vector3 vel = _boatRb != null ? _boatRb.linearVelocity : Vector3.zero;
            // Only horizontal speed drives the heading and the FOV.
            vel.y = 0f;
            float speed = vel.magnitude;

            switch (_mode)
            {
                case CamMode.Boat:
                    float boatYaw = _boat.transform.eulerAngles.y + SeatYawOffset() + StudyViewYaw;
                    // The target yaw includes the seat offset and the study view yaw.
                    _yaw = Mathf.LerpAngle(_yaw, boatYaw, 1f - Mathf.Exp(-_boatYawLerp * Time.deltaTime));
                    _heading = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
                    break;
                case CamMode.Follow:
                    if (speed > _minSpeedForHeading)
                    {
                        Vector3 moveDir = vel / speed;
                        _heading = Vector3.Slerp(_heading, moveDir, 1f - Mathf.Exp(-_headingLerp * Time.deltaTime));
                    }
                    // Follow mode rebuilds _yaw from the heading every frame, so direct yaw
                    // changes made in this mode do not last.
                    _yaw = Quaternion.LookRotation(_heading, Vector3.up).eulerAngles.y;
                    break;
                case CamMode.Free:
                case CamMode.Locked:
                    _heading = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
                    break;
            }

            // One shared factor eases both pitch and distance: about 18% per frame at 60 fps with
            // the default 12.
            float ease = 1f - Mathf.Exp(-_camEaseLerp * Time.deltaTime);
            _pitchView = Mathf.Lerp(_pitchView, _pitch, ease);
            _distView = Mathf.Lerp(_distView, _dist, ease);

            bool focusing = !StudyLocalMode.Enabled && Time.time < _focusUntil;
            // The blend rises at a rate of 1 / 0.6 s while focusing and falls at a rate of 1 / 0.8
            // s afterwards.
            _focusBlend = Mathf.MoveTowards(_focusBlend, focusing ? 1f : 0f, Time.deltaTime / (focusing ? FocusIn : FocusOut));

            // Odak geçici olarak yaw/mesafe/pivotu büker; bu karenin sonunda asıl değerlere dönülür.
            float keepYaw = _yaw;
            // The real yaw and distance are saved so the focus bend affects only this frame's
            // proxy and offset.
            float keepDist = _distView;
            Vector3 pivot = ProxyPos();
            if (_focusBlend > 0.0001f)
            {
                // Smoothstep: a blend of 0.5 gives t = 0.5, and 0.25 gives about 0.156.
                float t = _focusBlend * _focusBlend * (3f - 2f * _focusBlend);
                Vector3 toFocus = _focusPoint - _boat.transform.position;
                toFocus.y = 0f;
                // Below 0.1 m horizontal separation the yaw is left alone, because the direction
                // would be unstable.
                if (toFocus.sqrMagnitude > 0.01f)
                    _yaw = Mathf.LerpAngle(_yaw, Mathf.Atan2(toFocus.x, toFocus.z) * Mathf.Rad2Deg, t);
                _distView = Mathf.Lerp(_distView, _focusDist, t);
                pivot = Vector3.Lerp(pivot, _focusPoint, t);
            }
            _proxy.SetPositionAndRotation(pivot, Quaternion.Euler(0f, _yaw, 0f));
            ApplyOffset();
            // The saved values are restored, so the next frame eases from the real targets rather
            // than the bent ones.
            _yaw = keepYaw;
            _distView = keepDist;

            if (_shakeTrauma > 0.0001f && _follow != null)
            {
                // Squaring the trauma makes small values shake much less: 0.3 gives 0.09 of the
                // maximum.
                float amount = _shakeTrauma * _shakeTrauma;
                float time = Time.time * ShakeFreq;
                Vector3 shake = new Vector3(
                    (Mathf.PerlinNoise(_shakeSeed, time) - 0.5f) * 2f,
                    (Mathf.PerlinNoise(_shakeSeed + 11f, time) - 0.5f) * 2f,
                    (Mathf.PerlinNoise(_shakeSeed + 23f, time) - 0.5f) * 2f) * (ShakeMaxPos * amount);
                _follow.FollowOffset += shake;
                // Decay is applied after this frame's shake has been added.
                _shakeTrauma = Mathf.Max(0f, _shakeTrauma - ShakeDecay * Time.deltaTime);
            }

            // The smoothing also runs when the gas level is zero, so the tremor fades out instead
            // of stopping abruptly.
            _gasShakeView = Mathf.Lerp(_gasShakeView, _gasShake01, 1f - Mathf.Exp(-GasShakeRamp * Time.deltaTime));
            if (_gasShakeView > 0.0001f && _follow != null)
            {
                float time = Time.time * GasShakeFreq;
                // Perlin output 0..1 maps to a factor of 0.65..1.
                float tremolo = 0.65f + 0.35f * Mathf.PerlinNoise(_shakeSeed + 91f, Time.time * GasTremoloFreq);
                float amp = _gasShakeAmplitude * _gasShakeView * tremolo;
                Vector3 gas = new Vector3(
                    (Mathf.PerlinNoise(_shakeSeed + 37f, time) - 0.5f) * 2f,
                    (Mathf.PerlinNoise(_shakeSeed + 53f, time) - 0.5f) * 2f * 1.3f,
                    (Mathf.PerlinNoise(_shakeSeed + 71f, time) - 0.5f) * 2f) * amp;
                _follow.FollowOffset += gas;
            }

            // Study mode keeps the base FOV. Elsewhere the target grows with speed up to +14° and
            // is reached by exponential lerp.
            float speed01 = Mathf.Clamp01(speed / Mathf.Max(0.01f, _fovAtSpeed));
            float fov = _baseFov + (StudyLocalMode.Enabled ? 0f : _maxFovBoost * speed01);
            LensSettings lens = _cam.Lens;
            lens.FieldOfView = Mathf.Lerp(lens.FieldOfView, fov, 1f - Mathf.Exp(-_fovLerp * Time.deltaTime));
            _cam.Lens = lens;
        }

        /// <summary>
        /// Handles input in priority order. An open settings menu unlocks the cursor and stops
        /// here. Missing systems are looked up again every 0.5 s of unscaled time. Study mode and
        /// mobile controls each have their own path and return. After that comes the touch scheme,
        /// then action-based keyboard, mouse and gamepad input.
        /// </summary>
        private void ReadCameraInput()
        {
            // Settings menüsü açıkken kamera girdisi okunmaz.
            if (StudySettingsMenu.IsOpen)
            {
                ApplyCursorLock(false);
                StudyMobileControls.ClearCameraDrag();
                return;
            }

            if (_connection == null || _input == null)
            {
                if (Time.unscaledTime >= _launcherRetryAt)
                {
                    _launcherRetryAt = Time.unscaledTime + 0.5f;
                    if (_connection == null) SystemExtensions.TryGetSystem<ConnectionSystem, CoreSystemHandler>(this, out _connection);
                    if (_input == null) SystemExtensions.TryGetSystem<PlayerInputSystem, CoreSystemHandler>(this, out _input);
                }
            }

            if (StudyLocalMode.Enabled)
            {
                ReadStudyCameraInput();
                return;
            }

            if (StudyMobileControls.Enabled)
            {
                ApplyCursorLock(false);
                // Mobile controls force Boat mode. Orbit is stored as offsets from the current
                // view's base pitch and distance, and the clamps hold the totals at pitch 28..72
                // and distance 7..30. With base 12, offset 0 and pinch 2, the distance becomes 10
                // and the offset −2.
                _mode = CamMode.Boat;
                Vector2 drag = StudyMobileControls.ConsumeCameraDrag();
                float pinch = StudyMobileControls.ConsumeCameraZoom();
               
                drag *= StudyGameOptions.CameraSensitivity;
                if (StudyGameOptions.InvertCamera) drag.y = -drag.y;
                pinch *= StudyGameOptions.ZoomSensitivity;
                if (_input == null || (!_input.InputBlocked && !_input.OverlayOpen))
                {
                    float baseDist = _studyView == 2 ? 16f : 12f;
                    _mobileZoomOffset = Mathf.Clamp(baseDist + _mobileZoomOffset - pinch, 7f, 30f) - baseDist;
                    // The orbit yaw is wrapped into −180..180.
                    _mobileOrbitYaw = Mathf.Repeat(_mobileOrbitYaw + drag.x + 180f, 360f) - 180f;
                    float basePitch = _studyView == 2 ? 58f : 34f;
                    _mobileOrbitPitch = Mathf.Clamp(basePitch + _mobileOrbitPitch - drag.y, 28f, 72f) - basePitch;
                }
                // The targets are rebuilt even when input is blocked, so they always match the
                // stored offsets.
                _pitch = (_studyView == 2 ? 58f : 34f) + _mobileOrbitPitch;
                _dist = (_studyView == 2 ? 16f : 12f) + _mobileZoomOffset;
                _panOffset = Vector3.zero;
                return;
            }

            InputPlayer p = _input?.Player;
            // The scheme comes from the input player. It defaults to "Keyboard&Mouse" when there
            // is no player.
            string scheme = StudyMobileControls.Enabled
                ? "Touch"
                : (p?.ActiveControlScheme ?? "Keyboard&Mouse");
            bool kbm = scheme == "Keyboard&Mouse";
            bool blocked = _input != null && _input.InputBlocked;
            bool racing = _connection != null && _connection.State == LauncherState.Racing;

            // The cursor is locked only while racing, unblocked and not on touch.
            ApplyCursorLock(scheme != "Touch" && racing && !blocked);
            if (scheme == "Touch")
            {
                _mode = CamMode.Free;
                float pinch = TouchControls.ConsumePinchDelta();
                if (Mathf.Abs(pinch) > 0.01f)
                    _dist = Mathf.Clamp(_dist - pinch * TouchCamZoomSens, _distanceMin, _distanceMax);

                var cd = TouchControls.ConsumeCameraDrag();

                if (Mathf.Abs(cd.x) > 0.01f || Mathf.Abs(cd.y) > 0.01f)
                {
                    _touchCamIdle = 0f;
                    // Touch drag changes the yaw freely and clamps pitch to the configured range.
                    _yaw += cd.x * TouchCamYawSens;
                    _pitch = Mathf.Clamp(_pitch - cd.y * TouchCamPitchSens, _pitchMin, _pitchMax);
                }
                else if (Mathf.Abs(pinch) <= 0.01f && _boat != null)
                {
                    _touchCamIdle += Time.deltaTime;
                    // Only when neither drag nor pinch has happened for more than 1.5 s does the
                    // yaw ease back to the hull yaw.
                    if (_touchCamIdle > TouchCamRecenterDelay)
                        _yaw = Mathf.LerpAngle(_yaw, _boat.transform.eulerAngles.y,
                            1f - Mathf.Exp(-TouchCamRecenterLerp * Time.deltaTime));
                }
                return;
            }

            // A blocked input system, or a missing player, leaves the camera targets unchanged
            // this frame.
            if (blocked || p == null) return;
            bool changed = false;
            bool gamepad = scheme == "Gamepad";

            #region Kamera tuşları / fare

            // Mode cycling is ignored under the keyboard-and-mouse scheme.
            if (p.GetButtonDown("Camera/CycleMode") && !kbm)
            {
                CamMode nm;
                switch (_mode)
                {
                    case CamMode.Boat: nm = CamMode.Follow; break;
                    case CamMode.Follow: nm = CamMode.Free; break;
                    case CamMode.Free: nm = CamMode.Locked; break;
                    default: nm = CamMode.Boat; break;
                }
                _mode = nm;
                Toast("Kamera: " + ModeName(_mode));
            }
            if (p.GetButtonDown("Camera/Reset"))
            {
                _mode = CamMode.Boat;                        // varsayılan kamera
                // The reset also writes the offset at once. The view values still ease toward the
                // default pitch and distance.
                _pitch = _defaultPitch; _dist = _defaultDistance; _panOffset = Vector3.zero;
                ApplyOffset();
                Toast("Kamera sıfırlandı (BOT EKSENİ)");
            }

            // Yanlamasına kaydırma — "Camera/Pan" aksiyonu; kameraya sabit ofset olarak eklenir.
            float pan = p.GetFloat("Camera/Pan");
            if (Mathf.Abs(pan) > 0.01f)
            {
                // Panning moves along the camera's right vector at the current yaw.
                Vector3 right = Quaternion.Euler(0f, _yaw, 0f) * Vector3.right;
                _panOffset += right * (pan * _panSpeed * Time.deltaTime);
                if (_panOffset.magnitude > _panMax) _panOffset = _panOffset.normalized * _panMax; // tavan kapama
            }
            else if (_panRecenter > 0f && _panOffset.sqrMagnitude > 0.0001f)
            {
                _panOffset = Vector3.MoveTowards(_panOffset, Vector3.zero, _panRecenter * Time.deltaTime);
            }

            Vector2 orb = p.GetVector2("Camera/Orbit");
            float keyYaw = (gamepad ? _padYawSpeed : _keyYawSpeed) * StudyGameOptions.CameraSensitivity;
            // The gamepad pitch sign is opposite to the keyboard's, and the invert option flips
            // both.
            float keyPitch = (gamepad ? -_padPitchSpeed : _keyPitchSpeed) * StudyGameOptions.CameraSensitivity * (StudyGameOptions.InvertCamera ? -1 : 1);
            if (Mathf.Abs(orb.x) > 0.01f)
            {
                // Yaw input switches to Free so Boat and Follow stop overriding it. Pitch input
                // leaves the mode alone.
                if (_mode != CamMode.Free) SwitchToFree();
                _yaw += orb.x * keyYaw * Time.deltaTime;
                // changed only triggers an extra ApplyOffset here; LateUpdateCore applies the
                // offset every frame anyway.
                if (gamepad) changed = true;
            }
            if (Mathf.Abs(orb.y) > 0.01f)
            {
                _pitch = Mathf.Clamp(_pitch + orb.y * keyPitch * Time.deltaTime, _pitchMin, _pitchMax);
                changed = true;
            }

            if (kbm)
            {
                Vector2 md = p.GetVector2("Camera/MouseOrbit");
                if (md.sqrMagnitude > 0.01f)
                {
                    if (_mode != CamMode.Free) SwitchToFree();
                    float sens = _mouseOrbitSens * (GameSettings.MouseSensitivity / 0.5f) * StudyGameOptions.CameraSensitivity;
                    // With neither invert option set, ivy is −1, so a positive mouse y lowers the
                    // pitch. Setting exactly one of the options flips this.
                    float ivy = GameSettings.InvertMouse ^ StudyGameOptions.InvertCamera ? 1f : -1f;
                    _yaw += md.x * sens;
                    _pitch = Mathf.Clamp(_pitch + ivy * md.y * sens, _pitchMin, _pitchMax);
                    changed = true;
                }
            }

            float zStep = p.GetFloat("Camera/ZoomStep");
            if (Mathf.Abs(zStep) > 0.01f)
            {
                // Only the sign of the step is used, so each step moves _zoomStep ×
                // ZoomSensitivity metres.
                _dist = Mathf.Clamp(_dist - Mathf.Sign(zStep) * _zoomStep * StudyGameOptions.ZoomSensitivity, _distanceMin, _distanceMax);
                changed = true;
            }

            float zPad = p.GetFloat("Camera/Zoom");
            if (Mathf.Abs(zPad) > 0.01f)
            {
                // Analog zoom is rate based: full deflection moves _padZoomSpeed metres per
                // second.
                _dist = Mathf.Clamp(_dist - zPad * _padZoomSpeed * Time.deltaTime, _distanceMin, _distanceMax);
                changed = true;
            }
            #endregion

            if (changed) ApplyOffset();
        }

        /// <summary>
        /// Merges mobile drag and zoom with mouse drag and wheel, arrow keys, the V reset and the
        /// gamepad right stick, all in degrees and metres. It then applies the sensitivity and
        /// invert options and updates the study targets. Blocked input, open overlays or the open
        /// wardrobe clear the drag and return.
        /// </summary>
        private void ReadStudyCameraInput()
        {
            ApplyCursorLock(false);
            Vector2 drag = StudyMobileControls.ConsumeCameraDrag();
            float zoom = StudyMobileControls.ConsumeCameraZoom();
            bool blocked = _input != null && (_input.InputBlocked || _input.OverlayOpen);
            StudyCapybaraWardrobe wardrobe = StudyCapybaraWardrobe.Instance;
            if (blocked || (wardrobe && wardrobe.IsOpen))
            {
                StudyMobileControls.ClearCameraDrag();
                return;
            }

            Mouse mouse = Mouse.current;
            Keyboard kb = Keyboard.current;
            if (!StudyMobileControls.Enabled && mouse != null)
            {
                if (mouse.rightButton.isPressed || mouse.middleButton.isPressed)
                    drag += mouse.delta.ReadValue() * 0.18f;
                float scroll = mouse.scroll.ReadValue().y;
                if (Mathf.Abs(scroll) > 0.01f && !ZoomBlockedByControl(mouse.position.ReadValue()))
                    zoom += Mathf.Clamp(scroll, -3f, 3f) * _zoomStep;
            }

            if (kb != null)
            {
                // Arrow keys add 95°/s of yaw and 55°/s of pitch.
                drag.x += ((kb.rightArrowKey.isPressed ? 1 : 0) - (kb.leftArrowKey.isPressed ? 1 : 0)) * 95f * Time.deltaTime;
                drag.y += ((kb.upArrowKey.isPressed ? 1 : 0) - (kb.downArrowKey.isPressed ? 1 : 0)) * 55f * Time.deltaTime;
                if (kb.vKey.wasPressedThisFrame)
                {
                    // V targets the boat's current yaw, or the initial yaw without a boat, and
                    // resets pitch and distance to 38 and 12. _studyView is not changed.
                    _studyTargetYaw = _boat ? _boat.transform.eulerAngles.y : _studyInitialYaw;
                    _pitch = 38f;
                    _dist = 12f;
                }
            }

            Gamepad pad = Gamepad.current;
            if (pad != null)
            {
                Vector2 stick = pad.rightStick.ReadValue();
                // Stick deflection under 0.18 is ignored as a dead zone.
                if (stick.magnitude > 0.18f)
                    drag += stick * 95f * Time.deltaTime;
            }

            drag *= StudyGameOptions.CameraSensitivity;
            if (StudyGameOptions.InvertCamera) drag.y = -drag.y;
            zoom *= StudyGameOptions.ZoomSensitivity;

            // Per frame the yaw is limited to ±45° and the pitch to ±30°. The target yaw is
            // wrapped into −180..180.
            _studyTargetYaw = Mathf.Repeat(_studyTargetYaw + Mathf.Clamp(drag.x, -45f, 45f) + 180f, 360f) - 180f;
            _pitch = Mathf.Clamp(_pitch - Mathf.Clamp(drag.y, -30f, 30f), _pitchMin, _pitchMax);
            if (StudyTestSession.WideCameraZoom)
                zoom *= Mathf.Max(1f, _dist / 12f);
            _dist = Mathf.Clamp(_dist - zoom, _distanceMin, _distanceMax);
            _mode = CamMode.Free;
            _panOffset = Vector3.zero;
        }

        // Fare tekerleği bir UI kontrolünün (buton, slider, kaydırma alanı) üzerindeyse zoom yapılmaz.
        private bool ZoomBlockedByControl(Vector2 position)
        {
            EventSystem es = EventSystem.current;
            if (!es) return false;
            // The pointer data is tied to one EventSystem, so it is rebuilt when the current one
            // changes.
            if (_zoomPointer == null || _zoomEventSystem != es)
            {
                _zoomEventSystem = es;
                _zoomPointer = new PointerEventData(es);
            }
            _zoomPointer.position = position;
            _zoomUiHits.Clear();
            es.RaycastAll(_zoomPointer, _zoomUiHits);
            foreach (RaycastResult hit in _zoomUiHits)
            {
                GameObject go = hit.gameObject;
                if (!go) continue;
                // Any hit whose hierarchy has a Selectable or ScrollRect blocks zooming; other UI
                // does not.
                if (go.GetComponentInParent<UnityEngine.UI.Selectable>() || go.GetComponentInParent<UnityEngine.UI.ScrollRect>())
                    return true;
            }
            return false;
        }
        #endregion

        #region İmleç
        private void ApplyCursorLock(bool locked)
        {
            // Only poke the cursor when the wanted state changes.
            int want = locked ? 1 : 0;
            CursorLockMode mode = locked ? CursorLockMode.Locked : CursorLockMode.None;
            // The actual lockState is checked as well, so a change made elsewhere is corrected on
            // the next call.
            if (_cursorLocked != want || Cursor.lockState != mode)
            {
                _cursorLocked = want;
                Cursor.lockState = mode;
                RefreshCursorVisibility();
            }
        }

        private void OnDisable()
        {
            // Resetting to −1 forces the next ApplyCursorLock to write the state again.
            _cursorLocked = -1;
            Cursor.lockState = CursorLockMode.None;
            RefreshCursorVisibility();
        }
        #endregion
        private void RefreshCursorVisibility()
        {
            // PlayerInputSystem varsa imleç görünürlüğüne o karar verir.
            if (_input != null)
            {
                // When PlayerInputSystem exists, it decides cursor visibility. Otherwise the
                // cursor is visible unless it is locked.
                _input.RefreshCursorVisibility();
                return;
            }
            Cursor.visible = Cursor.lockState != CursorLockMode.Locked;
        }
    }
}
