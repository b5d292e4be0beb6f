using ObveRa.Audio;
using ObveRa.Core;
using FishNet.Utility.Template;
using UnityEngine.VFX;
using Cysharp.Threading.Tasks;
using TalbeRen.Audio;
using TalbeRen.Juice;
using TalbeRen.Systems;
using UnityEngine;

namespace TalbeRen.Players
{
    // Gas FX, driven by the TickNetworkBehaviour update callback. The owner
    // gasses on held input; observers follow the replicated gas state.
    [RequireComponent(typeof(PiratePlayer))]
    [DisallowMultipleComponent]
    public class GasVisuals : TickNetworkBehaviour
    {
        [Tooltip("Tuning data (head-pop, gas sound pools). Shared/versioned as an asset instead of living directly on the prefab.")]
        [SerializeField] private GasVisualsConfig _config;
        [Tooltip("Popodaki gaz jeti (dışarı).")]
        [SerializeField] private ParticleSystem _gasPuff;

        // Head-pop state; the tuning values live in GasVisualsConfig.
        private Transform _headBone;
        private float     _headPop;          // 0..1 smoothed swell
        private bool      _headPopWant;      // computed per tick, applied in LateUpdate
        private Vector3   _headBaseScale = Vector3.one;
        private float     _lastHeadScale = -1f;
        private static readonly bool EnableHeadPop = false;

        // ── Parametrik gaz alevi ────────────────────────────────
        // Alev gazla birlikte yanar; gaz kesilince ya sert kesilir (tüm VFX
        // Reinit + kök kapanır) ya da doğal söner.
        [Header("Osuruk Alevi (parametrik)")]
        [Tooltip("Alev efektinin KÖK objesi (mesh + VisualEffect'ler birlikte — ör. FireBall02). SetActive ile topluca aç/kapanır, altındaki tüm VFX'ler birlikte oynar. Boşsa alev sistemi pasif.")]
        [SerializeField] private GameObject _flameRoot;
        [Tooltip("Alev sistemi açık/kapalı ana anahtar.")]
        [SerializeField] private bool _flameEnabled = true;
        [Tooltip("Alev bu güç eşiğinin ÜSTÜNDE tutuşur. 0 = en zayıf gaz, 1 = tam güç/boost.")]
        [SerializeField, Range(0f, 1f)] private float _flameMinForce01 = 0.6f;
        [Tooltip("Gaz KESİNTİSİZ bu kadar saniye sürerse alev başlar. 0 = basar basmaz, 2 = 2 sn sonra.")]
        [SerializeField, Min(0f)] private float _flameHoldSeconds = 0f;
        [Tooltip("Gaz kesilince alev SERT kesilsin (parçacıklar anında silinir = 'kesilerek biter'). Kapalıysa doğal söner (spawn durur, kalan parçacıklar solar).")]
        [SerializeField] private bool _flameHardCut = true;
        private bool  _flameOn;
        private float _gasHoldTime;
        private VisualEffect[] _flameVfxs;
        private PiratePlayer _me;
        private PlayerInputSystem _input;

        private bool          _lastGas;
        private GasLoopPlayer _localGasLoop;
        private GasLoopPlayer _remoteGasLoop;
        private AudioSource   _remoteGasSrc;
        private float         _remoteGasGoneTimer;
        private bool          _gasSoundsPreloaded;
        private int           _lastBurst;
        private int           _lastTapSequence;

        // Runtime toggles; these override the serialized flame fields.
        public bool FlameEnabled
        {
            get => _flameEnabled;
            set => _flameEnabled = value;
        }

        public float FlameMinForce01
        {
            get => _flameMinForce01;
            set => _flameMinForce01 = Mathf.Clamp01(value);
        }

        public float FlameHoldSeconds
        {
            get => _flameHoldSeconds;
            set => _flameHoldSeconds = Mathf.Max(0f, value);
        }

        public bool FlameHardCut
        {
            get => _flameHardCut;
            set => _flameHardCut = value;
        }

        public override void Awake()
        {
            base.Awake();
            // Without the Update callback, TimeManager_OnUpdate never runs.
            SetTickCallbacks(TickCallback.Update);
            _me = GetComponent<PiratePlayer>();
        }

        public override void OnStartClient()
        {
            base.OnStartClient();

            // Study local mode is a pure sandbox: the flame stays off.
            if (StudyLocalMode.Enabled)
            {
                _flameEnabled = false;
                if (_flameRoot)
                {
                    _flameRoot.SetActive(false);
                    foreach (MeshRenderer _fm in _flameRoot.GetComponentsInChildren<MeshRenderer>(true))
                        _fm.enabled = false;
                }
            }

            // If no input system is found, _input stays null and the owner's gas never counts as
            // held.
            this.TryGetSystem<PlayerInputSystem, ObveRa.TalbeRen.CoreSystemHandler>(out _input);
            if (_config == null)
                Debug.LogError("[GasVisuals] No GasVisualsConfig assigned on '" + name + "' — visuals will not tune correctly.", this);

            Set(_gasPuff, false);
            _lastGas = false;
            // The sequence counters are seeded with the current replicated values, so a burst or
            // tap that happened before this client started is not replayed.
            _lastBurst = _me != null ? _me.Gas.GasBurstSequence : 0;
            _lastTapSequence = _me != null ? _me.Gas.GasTapSequence : 0;

            // The owner's gas loop plays through a 3D source on the pirate
            // root. Reuse an existing source across respawns.
            if (IsOwner && _remoteGasSrc == null)
            {
                _remoteGasSrc = CreateRemoteGasSource();
            }
            _localGasLoop = new GasLoopPlayer(_config.GasHighSound, _config.GasLowSound, _config.GasDampingSound, _remoteGasSrc);

            // Preload gas clips into AudioManager's cache so the first burst
            // on a freshly-spawned player doesn't wait on loading.
            PreloadGasSoundsAsync().Forget();

            _flameOn = false; _gasHoldTime = 0f;
            if (_flameRoot != null) { _flameVfxs = _flameRoot.GetComponentsInChildren<VisualEffect>(true); _flameRoot.SetActive(false); }

            if (EnableHeadPop)
            {
                _headBone = FindDeep(transform, "mixamorig1:Head");
                if (_headBone != null) _headBaseScale = _headBone.localScale;
            }
        }

        /// <summary>Creates the 3D AudioSource owned by the pirate root for gas loop audio.</summary>
        private AudioSource CreateRemoteGasSource()
        {
            var go = new GameObject("~RemoteGasAudio");
            go.transform.SetParent(transform, false);
            var src = go.AddComponent<AudioSource>();
            Sfx3D.Setup3D(src);
            src.loop = true;
            src.maxDistance = 40f;
            return src;
        }

        private async UniTaskVoid PreloadGasSoundsAsync()
        {
            await UniTask.WhenAll(
                AudioManager.PreloadAsync(_config.GasHighSound),
                AudioManager.PreloadAsync(_config.GasLowSound),
                AudioManager.PreloadAsync(_config.GasDampingSound),
                AudioManager.PreloadAsync(_config.GasTapSound),
                AudioManager.PreloadAsync(_config.SputterClickSound));
            _gasSoundsPreloaded = true;
        }

        private void ReleaseGasSounds()
        {
            // Releases at most once per completed preload.
            if (!_gasSoundsPreloaded) return;
            _gasSoundsPreloaded = false;
            AudioManager.ReleaseClips(_config.GasHighSound);
            AudioManager.ReleaseClips(_config.GasLowSound);
            AudioManager.ReleaseClips(_config.GasDampingSound);
            AudioManager.ReleaseClips(_config.GasTapSound);
            AudioManager.ReleaseClips(_config.SputterClickSound);
        }

        public override void OnStopNetwork()
        {
            StudyGasCosmetics.Release(_gasPuff);
            base.OnStopNetwork();
            _localGasLoop?.Stop();
            _remoteGasLoop?.Stop();
            ReleaseGasSounds();
            // Stop the source so a pooled object never starts with it playing.
            if (_remoteGasSrc != null) { _remoteGasSrc.Stop(); _remoteGasGoneTimer = 0f; }
            // Shake is global to the camera rig, so it is reset even though only the owner sets
            // it.
            TalbeRen.CameraRig.BoatCameraRig.SetGasShake(0f); // never leave shake latched
            if (_flameOn) StopFlame();
        }

        // Runs every frame through the Update tick callback set in Awake.
        protected override void TimeManager_OnUpdate()
        {
            bool isLocal = IsOwner;
            // _me is only set in Awake, so the null check covers the case where PiratePlayer was
            // not found there.
            if (!IsClientInitialized || _me == null) return;

            // The owner gasses on held input while fuel is left; observers
            // read the replicated gas state.
            bool clientGas = _headPopWant = isLocal
                ? _input != null && _input.LocalGasHeld && _me.Gas.HasGas
                : _me.Gas.IsGassing;
            float power01 = _me.Gas.GasPowerFraction;
            // The divisor is at least 1, so a MaxGas of zero cannot divide by zero. Example: 30
            // energy of 200 max gives 0.15, inside the 0.22 low-fuel band.
            float fuelNormalized = Mathf.Clamp01(
                _me.Gas.GasEnergy
                / Mathf.Max(1f, _me.Gas.MaxGas));
            bool sputterBurstOn = false;
            if (clientGas && fuelNormalized < 0.22f)
            {
                // A sawtooth of 0..1 that repeats three times a second. The hash term offsets each
                // pirate's phase so their sputters do not sync.
                float gasPressure = Mathf.Repeat(
                    Time.unscaledTime * 3f
                        + transform.GetEntityId().GetHashCode() * 0.0137f,
                    1f);
                // At fuel 0.11 the threshold is 0.48, so the jet is hidden for 52% of each cycle.
                // Near empty it shows only 18% of the time, and near 0.22 it shows 78%.
                float burstThreshold = Mathf.Lerp(
                    0.18f,
                    0.78f,
                    fuelNormalized / 0.22f);
                sputterBurstOn = gasPressure > burstThreshold;
            }
            bool gasVisualOn = clientGas && !sputterBurstOn;

            // Sputter "tık tık" click fires ONLY on the visible-jet false→true
            // edge (i.e., a burst that actually shows the jet), and only in
            // the low-fuel band. Read BEFORE `_lastGas` is updated below.
            bool burstEdge = gasVisualOn && !_lastGas && fuelNormalized < 0.22f;

            // Set is called only on change, so emission is not restarted every frame.
            if (gasVisualOn != _lastGas)
            {
                _lastGas = gasVisualOn;
                Set(_gasPuff, gasVisualOn);
            }

            // Gas loop audio: the owner drives its own loop, observers drive a
            // loop on the pirate's 3D source.
            if (isLocal)
            {
                // Below 0.22 the loop stops and the sputter clicks take over.
                if (clientGas && fuelNormalized >= 0.22f)
                {
                    if (!_localGasLoop.IsActive) _localGasLoop.Start(fuelNormalized);
                    else _localGasLoop.UpdateFuel(fuelNormalized);
                }
                else if (_localGasLoop.IsActive)
                {
                    _localGasLoop.Stop();
                }

                // Camera shake follows the owner's gas power.
                TalbeRen.CameraRig.BoatCameraRig.SetGasShake(
                    clientGas
                        ? Mathf.Lerp(0.35f, 1f, power01)
                        : 0f);
            }
            else if (_me.Gas.IsGassing)
            {
                // Any gassing frame resets the debounce below.
                _remoteGasGoneTimer = 0f;
                if (_remoteGasSrc == null) _remoteGasSrc = CreateRemoteGasSource();
                if (_remoteGasLoop == null)
                    _remoteGasLoop = new GasLoopPlayer(
                        _config.GasHighSound,
                        _config.GasLowSound,
                        _config.GasDampingSound,
                        _remoteGasSrc);
                // Same 0.22 band as the owner, so observers hear the loop stop at the same fuel
                // level.
                if (fuelNormalized >= 0.22f)
                {
                    if (!_remoteGasLoop.IsActive) _remoteGasLoop.Start(fuelNormalized);
                    else _remoteGasLoop.UpdateFuel(fuelNormalized);
                }
                else if (_remoteGasLoop.IsActive)
                {
                    _remoteGasLoop.Stop();
                }
            }
            else if (_remoteGasLoop != null && _remoteGasLoop.IsActive)
            {
                // Debounce: brief gas-off edges are absorbed; the remote loop
                // stops only after 150 ms without gas.
                _remoteGasGoneTimer += Time.deltaTime;
                if (_remoteGasGoneTimer > 0.15f) { _remoteGasLoop.Stop(); _remoteGasGoneTimer = 0f; }
            }

            if (burstEdge && _config.SputterClickSound != null)
            {
                if (isLocal)
                {
                    // The owner plays a positional one-shot. Observers can play it only through
                    // their own source, which exists only once this pirate has been seen gassing.
                    Sfx3D.Play(_config.SputterClickSound, transform.position, 1f);
                }
                else if (_remoteGasSrc != null)
                {
                    AudioManager.PlaySound(_remoteGasSrc, _config.SputterClickSound);
                }
            }

            // The flame follows the replicated IsGassing on every client, not held input, so the
            // owner's flame also waits for the replicated state.
            UpdateFlame(_me.Gas.IsGassing, power01);

            // ── Gas burst visual: every client emits a local puff once per
            // replicated burst ──
            if (_me.Gas.GasBurstSequence != _lastBurst)
            {
                _lastBurst = _me.Gas.GasBurstSequence;
                if (_gasPuff != null)
                {
                    if (!_gasPuff.isPlaying)
                        _gasPuff.Play(true);
                    // Example: power01 = 0.5 emits 33 particles; the count ranges from 15 to 51.
                    _gasPuff.Emit(Mathf.RoundToInt(Mathf.Lerp(15f, 51f, power01)));
                }

                // Fırlatma titreşimi (yalnızca sahipte): gaz patladığı AN.
                if (_me != null && _me.IsOwner)
                    TalbeRen.Juice.HapticManager.Impact(Mathf.Lerp(0.15f, 0.4f, power01));
            }

            // ── Tap burst ──
            if (_me.Gas.GasTapSequence != _lastTapSequence)
            {
                _lastTapSequence = _me.Gas.GasTapSequence;
                if (_config.GasTapSound != null)
                {
                    Sfx3D.Play(_config.GasTapSound, transform.position, 1f);
                }
                // Observers get a one-shot VFX puff for the tap.
                if (!isLocal && _gasPuff != null)
                {
                    if (!_gasPuff.isPlaying)
                        _gasPuff.Play(true);
                    _gasPuff.Emit(30);
                }
            }
        }

        private void LateUpdate()
        {
            StudyGasCosmetics.Apply(_gasPuff, IsOwner, _me);

            // Head-pop applied in LateUpdate AFTER the Animator pose, as a
            // Transform scale on the head bone.
            if (EnableHeadPop && _headBone != null)
            {
                float target = _headPopWant ? 1f : 0f;
                // Frame-rate independent smoothing. With a rate of 16 at 60 fps, about 23% of the
                // remaining gap closes each frame.
                _headPop = Mathf.Lerp(_headPop, target, 1f - Mathf.Exp(-_config.HeadPopLerp * Time.deltaTime));
                float s = Mathf.Lerp(1f, _config.HeadPopScale, _headPop);
                // The head bone is rewritten only while the value is still moving, so a settled
                // head is left alone.
                if (Mathf.Abs(_headPop - target) > 0.001f || Mathf.Abs(s - _lastHeadScale) > 0.0001f)
                {
                    _headBone.localScale = _headBaseScale * s;
                    _lastHeadScale = s;
                }
            }
        }

        // ---------------- local helpers ----------------
        private static Transform FindDeep(Transform root, string name)
        {
            // Depth-first search that returns the first match, the root included.
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform t = FindDeep(root.GetChild(i), name);
                if (t != null) return t;
            }
            return null;
        }

        private static void Set(ParticleSystem ps, bool on)
        {
            if (ps == null) return;
            var em = ps.emission;
            em.enabled = on;
            // Stopping with StopEmitting lets live particles fade instead of vanishing.
            if (on) ps.Play(true);
            else ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        // ---------------- parametrik gaz alevi ----------------
        // Alev gazla birlikte açılır, gaz kesilince kapanır.

        private void UpdateFlame(bool gas, float force01)
        {
            if (gas) _gasHoldTime += Time.deltaTime;
            else _gasHoldTime = 0f;

            // Needs both the master switch and a flame root; otherwise a lit flame is put out.
            bool want = (_flameEnabled && _flameRoot != null) && gas
                && force01 >= _flameMinForce01 && _gasHoldTime >= _flameHoldSeconds;

            if (want && !_flameOn) StartFlame();
            else if (!want && _flameOn) StopFlame();
        }

        private void StartFlame()
        {
            _flameOn = true;
            // _flameOn is set before the root check so UpdateFlame does not retry every frame.
            if (_flameRoot == null) return;
            if (!_flameRoot.activeSelf) _flameRoot.SetActive(true);
            if (_flameVfxs == null) return;
            foreach (VisualEffect vfx in _flameVfxs)
            {
                if (vfx == null) continue;
                // Reinit clears any leftover state, so each ignition starts fresh.
                vfx.Reinit();
                vfx.Play();
            }
        }

        private void StopFlame()
        {
            _flameOn = false;
            if (_flameRoot == null) return;

            if (_flameVfxs != null)
            {
                foreach (VisualEffect vfx in _flameVfxs)
                {
                    if (vfx == null) continue;
                    vfx.Stop();
                }
            }

            // Sert kesim: Stop() emisyonu keser ama canlı parçacıklar ölene dek
            // oynar. Reinit hepsini anında siler; kök kapatılınca mesh de gizlenir.
            if (_flameHardCut)
            {
                if (_flameVfxs != null)
                {
                    foreach (VisualEffect vfx in _flameVfxs)
                    {
                        if (vfx == null) continue;
                        vfx.Reinit();
                    }
                }
                // Without a hard cut the root stays active and the stopped effects fade out on
                // their own.
                _flameRoot.SetActive(false);
            }
        }
    }
}
