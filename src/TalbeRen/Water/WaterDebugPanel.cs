/*
 * Provides an in-editor tuning panel that reads live values from the scene's water channels,
 * buoyant bodies, boat physics, gas visuals and seesaws, and writes slider changes back to every
 * such object. Rescan collects those objects, OnEnable seeds the panel fields from the first
 * object of each kind, and the Apply helpers push one value to all of them. Water presets and
 * gas-audio values also follow RaceState: Update compares the networked values with the last ones
 * seen and applies a change once, while CyclePreset and PushGasAudioToNetwork send local edits
 * through RaceState when it exists. Material edits go to a runtime copy that the component owns
 * and destroys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TalbeRen.Boats;
using TalbeRen.CameraRig;
using TalbeRen.Players;
using TalbeRen.Settings;
using TalbeRen.Audio;
using TalbeRen.Networking;
using TalbeRen.Obstacles.Physics;
using TalbeRen.Systems;
using TalbeRen.Track;
using Cysharp.Threading.Tasks;
using UnityEngine;
using ObveRa.Core;
using ObveRa.TalbeRen;
using ObveRa.Inputs;

namespace TalbeRen.Water
{
    // Su, bot, gaz ve seesaw ayarlarını canlı düzenleyen hata ayıklama paneli.
    // Yalnızca Editor'de açılabilir.

    [DisallowMultipleComponent]
    public sealed class WaterDebugPanel : MonoBehaviour
    {
        /// <summary>
        /// Outside the editor OnEnable forces the panel closed and Update ignores the toggle
        /// button, but the network sync in Update still runs.
        /// </summary>
        private static bool PanelAvailable => Application.isEditor;
        /// <summary>
        /// Serialized starting values for water level and densities; OnEnable pushes these to the
        /// scene instead of reading them back, unlike the wave fields below.
        /// </summary>
        [SerializeField] private float _levelOffset;
        [Tooltip("F2'de canlı geçilen su shader presetleri (Uber / StylizedWater / FlatKit materyalleri).")]
        [SerializeField] private Material[] _waterPresets;
        [SerializeField] private float _waveAmp = 0.3f;
        [SerializeField] private float _waveLen = 8f;
        [SerializeField] private float _waveSpd = 1.1f;
        [SerializeField] private float _waterDensity = 1000f;
        [SerializeField] private float _boatDensity = 450f;
        [SerializeField] private float _propDensity = 450f;

        /// <summary>
        /// Index into _waterPresets of the preset currently applied; it stays in range because
        /// every writer wraps it modulo the array length.
        /// </summary>
        private int _presetIndex;
        /// <summary>
        /// Runtime copy of a water material assigned to every channel surface, so edits never touch
        /// the preset asset; it is destroyed when replaced and in OnDisable.
        /// </summary>
        private Material _liveMat;
        private bool _showMatProps;
        private Vector2 _scroll;
        /// <summary>
        /// Minimum-value sentinels make the first RaceState value read count as a change.
        /// </summary>
        private int _lastNetWaterId = int.MinValue;
        private float _lastNetGasXf1 = float.MinValue;

        private bool _open = true;
        private bool _buoyancyOn;
        private float _waterFriction = 1.2f;
        private float _glideFriction;
        private float _boatMass = 40f;
        private float _boatRide = 0.28f;
        private bool _noGasAir;
        private float _gasRampSeconds = 3f;
        private float _minGasForce = 100f;
        private float _gasReleaseSeconds = 0.5f;
        private float _waterBobAmplitude;
        private float _waterBobFrequency = 0.5f;
        private float _waterBobWaveLength = 0.6f;
        private float _waterBobSpeedThreshold = 3f;
        private float _waterBobFadeRange = 2f;
        /// <summary>
        /// Starts at 0, so the first Update with the panel open rescans immediately, then every 1.5
        /// seconds.
        /// </summary>
        private float _refreshTimer;

        /// <summary>
        /// Scene objects collected by Rescan; entries can become null when objects are destroyed
        /// between scans, which is why every loop checks for null.
        /// </summary>
        private readonly List<WaterChannel> _channels = new List<WaterChannel>();
        private readonly List<BuoyantBody> _boats = new List<BuoyantBody>();
        private readonly List<BuoyantBody> _props = new List<BuoyantBody>();
        private readonly List<BoatPhysicsController> _boatPhysics = new List<BoatPhysicsController>();
        private readonly List<GasVisuals> _gasVisuals = new List<GasVisuals>();
        private float _flameMinForce = 0.6f;
        private bool _flameOnAll = true;
        private bool _flameHardCutAll = true;
        private float _flameHold;
        private float _gasXf1 = 70f;
        private float _gasXf2 = 40f;
        private float _gasCrossfadeDur = 0.5f;
        private float _gasReleaseDur = 0.3f;
        private float _gasReleasePitch = 1.7f;
        private float _contentHeight = 2062f;
        private InputPlayer _inputPlayer;
        private BoatCameraRig _camRig;
        private readonly List<SeesawDisk> _seesaws = new List<SeesawDisk>();
        private float _seesawTilt = 18f;
        private float _seesawLoose = 0.5f;
        /// <summary>
        /// Taken from GameSettings when the component is constructed, not when it is enabled.
        /// </summary>
        private float _padSens = GameSettings.PadSensitivity;

        /// <summary>
        /// Rescan runs first so the seeding below reads from current scene objects; each block
        /// copies only from the first object of its kind and leaves the field defaults when that
        /// list is empty.
        /// </summary>
        private void OnEnable()
        {
            if (!PanelAvailable) { _open = false; }
            Rescan();
            if (_channels.Count > 0 && _channels[0] != null)
            {
                _waveAmp = _channels[0].WaveAmplitude;
                _waveLen = _channels[0].WaveLength;
                _waveSpd = _channels[0].WaveSpeed;
            }
            if (_boats.Count > 0 && _boats[0] != null) _waterFriction = _boats[0].LinearDrag;
            if (_boatPhysics.Count > 0 && _boatPhysics[0] != null)
            {
                _glideFriction = _boatPhysics[0].GlideFriction;
                _boatMass = _boatPhysics[0].Mass;
                _boatRide = _boatPhysics[0].WaterRideHeight;
                _noGasAir = _boatPhysics[0].NoGasWhenAirborne;
                _gasRampSeconds = _boatPhysics[0].GasRampSeconds;
                _minGasForce = _boatPhysics[0].MinGasForce;
                _gasReleaseSeconds = _boatPhysics[0].GasReleaseSeconds;
                _waterBobAmplitude = _boatPhysics[0].WaterBobAmplitude;
                _waterBobFrequency = _boatPhysics[0].WaterBobFrequency;
                _waterBobWaveLength = _boatPhysics[0].WaterBobWaveLength;
                _waterBobSpeedThreshold = _boatPhysics[0].WaterBobSpeedThreshold;
                _waterBobFadeRange = _boatPhysics[0].WaterBobFadeRange;
            }
            if (_gasVisuals.Count > 0 && _gasVisuals[0] != null)
            {
                _flameOnAll = _gasVisuals[0].FlameEnabled;
                _flameMinForce = _gasVisuals[0].FlameMinForce01;
                _flameHold = _gasVisuals[0].FlameHoldSeconds;
                _flameHardCutAll = _gasVisuals[0].FlameHardCut;
            }
            SyncGasPresetFields();
            // Seesaw values are read only from a spawned disk; non-positive tilt or spring fall
            // back to 18 degrees and 900.
            SeesawDisk seesaw = _seesaws.Count > 0 ? _seesaws[0] : null;
            if (seesaw != null && seesaw.IsSpawned)
            {
                _seesawTilt = seesaw.MaxTiltAngleDeg > 0f ? seesaw.MaxTiltAngleDeg : 18f;
                float spring = seesaw.TiltSpringForce > 0f ? seesaw.TiltSpringForce : 900f;
                // Maps spring stiffness back to looseness, the inverse of the spring Lerp in
                // ApplySeesaw; for example 900 gives (900 - 2000) / (100 - 2000) ≈ 0.58, and
                // springs outside 100..2000 clamp to 0 or 1.
                _seesawLoose = Mathf.InverseLerp(2000f, 100f, spring);
            }
            // These four are pushed from the panel's own fields, so the scene takes the serialized
            // values on every enable.
            ApplyLevel(_levelOffset);
            ApplyWater(_waterDensity);
            ApplyBoat(_boatDensity);
            ApplyProp(_propDensity);
            LevelBuilder.BuoyancyOverride = _buoyancyOn;
        }

        private void OnDisable()
        {
            // Clears the override that OnEnable set from _buoyancyOn.
            LevelBuilder.BuoyancyOverride = null;
            if (_liveMat != null) { Destroy(_liveMat); _liveMat = null; }
        }

        /// <summary>
        /// Looks up the input player lazily and caches it; until the lookup succeeds it is retried
        /// on every call and the toggle reads as not pressed.
        /// </summary>
        private bool IsTogglePressed()
        {
            if (_inputPlayer == null && this.TryGetSystem<PlayerInputSystem, CoreSystemHandler>(out PlayerInputSystem inputSystem))
            {
                _inputPlayer = inputSystem.Player;
            }
            return _inputPlayer != null && _inputPlayer.GetButtonDown("Debug/ToggleWaterPanel");
        }

        private void Update()
        {
            if (PanelAvailable && IsTogglePressed()) _open = !_open;
            var rs = RaceState.Instance;
            // A negative water id is only recorded, not applied, so a later non-negative id still
            // counts as a change.
            if (rs != null && rs.WaterId != _lastNetWaterId)
            {
                if (rs.WaterId < 0)
                {
                    _lastNetWaterId = rs.WaterId;
                }
                else
                {
                    // When no channels are known yet, the id is left unrecorded and the same id is
                    // retried next frame until channels exist.
                    if (_channels.Count == 0) Rescan();
                    if (_channels.Count > 0)
                    {
                        _lastNetWaterId = rs.WaterId;
                        ApplyPresetByIndex(rs.WaterId);
                    }
                }
            }
            // Same change detection for gas audio, keyed only on Xf1 start; a change confined to
            // the other four values is not picked up here.
            if (rs != null && rs.GasXf1Start != _lastNetGasXf1)
            {
                if (rs.GasXf1Start < 0f)
                {
                    _lastNetGasXf1 = rs.GasXf1Start;
                }
                else
                {
                    _lastNetGasXf1 = rs.GasXf1Start;
                    ApplyNetworkedGasAudio(rs);
                }
            }
            _refreshTimer -= Time.deltaTime;
            // The timer restarts even while closed, but the periodic rescan only runs when the
            // panel is open.
            if (_refreshTimer <= 0f) { _refreshTimer = 1.5f; if (_open) Rescan(); }
        }

        /// <summary>
        /// Copies all five networked gas-audio values into the global settings, then refreshes the
        /// panel fields so the sliders show them.
        /// </summary>
        private void ApplyNetworkedGasAudio(RaceState rs)
        {
            GasAudioSettings.Xf1Start = rs.GasXf1Start;
            GasAudioSettings.Xf2Start = rs.GasXf2Start;
            GasAudioSettings.CrossfadeDuration = rs.GasCrossfadeDuration;
            GasAudioSettings.ReleaseFadeDuration = rs.GasReleaseFadeDuration;
            GasAudioSettings.ReleasePitchTarget = rs.GasReleasePitchTarget;
            SyncGasPresetFields();
        }

        /// <summary>
        /// Does nothing without RaceState; otherwise sends the current global gas-audio settings
        /// through the host setter, and other clients receive them via the Xf1 check in Update.
        /// </summary>
        private void PushGasAudioToNetwork()
        {
            var rs = RaceState.Instance;
            if (rs == null) return;
            rs.HostSetGasAudio(
                GasAudioSettings.Xf1Start,
                GasAudioSettings.Xf2Start,
                GasAudioSettings.CrossfadeDuration,
                GasAudioSettings.ReleaseFadeDuration,
                GasAudioSettings.ReleasePitchTarget);
        }

        /// <summary>
        /// Rebuilds every list from scratch; a BuoyantBody counts as a boat when a NetworkBoat sits
        /// on it or any parent, and every other body counts as a prop.
        /// </summary>
        private void Rescan()
        {
            _channels.Clear(); _boats.Clear(); _props.Clear(); _boatPhysics.Clear(); _gasVisuals.Clear(); _seesaws.Clear();
            foreach (var c in FindObjectsByType<WaterChannel>()) _channels.Add(c);
            foreach (var b in FindObjectsByType<BuoyantBody>())
                if (b.GetComponentInParent<TalbeRen.Boats.NetworkBoat>() != null) _boats.Add(b); else _props.Add(b);
            foreach (var bp in FindObjectsByType<BoatPhysicsController>()) _boatPhysics.Add(bp);
            foreach (var gv in FindObjectsByType<GasVisuals>()) _gasVisuals.Add(gv);
            foreach (var d in FindObjectsByType<SeesawDisk>()) _seesaws.Add(d);
            _camRig = FindFirstObjectByType<BoatCameraRig>();
        }

        /// <summary>
        /// Draws a label and slider and returns the y for the next row, 46 pixels lower; apply runs
        /// only when the slider value differs, so redraws with no change do not re-apply. The label
        /// always shows kg/m³ with no decimals, so this row fits density values.
        /// </summary>
        private float Row(float y, string label, ref float val, float min, float max, System.Action<float> apply)
        {
            GUI.Label(new Rect(20, y, 300, 20), $"{label}: {val:0} kg/m³");
            float n = GUI.HorizontalSlider(new Rect(20, y + 20, 290, 18), val, min, max);
            if (!Mathf.Approximately(n, val)) { val = n; apply(val); }
            return y + 46;
        }

        /// <summary>
        /// Same layout and apply rule as Row, but with a unitless label showing one decimal.
        /// </summary>
        private float RowU(float y, string label, ref float val, float min, float max, System.Action<float> apply)
        {
            GUI.Label(new Rect(20, y, 300, 20), $"{label}: {val:0.0}");
            float n = GUI.HorizontalSlider(new Rect(20, y + 20, 290, 18), val, min, max);
            if (!Mathf.Approximately(n, val)) { val = n; apply(val); }
            return y + 46;
        }

        /// <summary>
        /// While any rebind is in progress the button shows "..." and clicks are ignored; a started
        /// rebind is cancelled through destroyCancellationToken if the component is destroyed.
        /// </summary>
        private float PadRebindRow(float y, string label, GameAction action)
        {
            GUI.Label(new Rect(20, y, 150, 22), label);
            var key = KeyBindings.IsRebinding ? "..." : KeyBindings.DisplayName(action, "Gamepad");
            if (GUI.Button(new Rect(170, y, 140, 22), key) && !KeyBindings.IsRebinding)
                KeyBindings.RebindAsync(action, "Gamepad", destroyCancellationToken).Forget();
            return y + 28;
        }

        /// <summary>
        /// Each Apply helper writes one value to every non-null object in its list, so all boats or
        /// channels share the setting.
        /// </summary>
        private void ApplyLevel(float v) { foreach (var c in _channels) if (c != null) c.LevelOffset = v; }
        private void ApplyWaveAmp(float v) { foreach (var c in _channels) if (c != null) c.WaveAmplitude = v; }
        private void ApplyWaveLen(float v) { foreach (var c in _channels) if (c != null) c.WaveLength = v; }
        private void ApplyWaveSpd(float v) { foreach (var c in _channels) if (c != null) c.WaveSpeed = v; }
        private void ApplyWater(float v) { foreach (var c in _channels) if (c != null) c.WaterDensity = v; }
        private void ApplyBoat(float v) { foreach (var b in _boats) if (b != null) b.BodyDensity = v; }
        private void ApplyProp(float v) { foreach (var b in _props) if (b != null) b.BodyDensity = v; }
        private void ApplyWaterFriction(float v) { foreach (var b in _boats) if (b != null) b.LinearDrag = v; }
        private void ApplyGlideFriction(float v) { foreach (var bp in _boatPhysics) if (bp != null) bp.GlideFriction = v; }
        private void ApplyMass(float v) { foreach (var bp in _boatPhysics) if (bp != null) bp.Mass = v; }
        private void ApplyBoatRide(float v) { foreach (var bp in _boatPhysics) if (bp != null) bp.WaterRideHeight = v; }
        private void ApplyNoGasAir(bool v) { foreach (var bp in _boatPhysics) if (bp != null) bp.NoGasWhenAirborne = v; }
        private void ApplyGasRampSeconds(float v) { foreach (var bp in _boatPhysics) if (bp != null) bp.GasRampSeconds = v; }
        private void ApplyMinGasForce(float v) { foreach (var bp in _boatPhysics) if (bp != null) bp.MinGasForce = v; }
        private void ApplyGasReleaseSeconds(float v) { foreach (var bp in _boatPhysics) if (bp != null) bp.GasReleaseSeconds = v; }
        private void ApplyWaterBobAmplitude(float v) { foreach (var bp in _boatPhysics) if (bp != null) bp.WaterBobAmplitude = v; }
        private void ApplyWaterBobFrequency(float v) { foreach (var bp in _boatPhysics) if (bp != null) bp.WaterBobFrequency = v; }
        private void ApplyWaterBobWaveLength(float v) { foreach (var bp in _boatPhysics) if (bp != null) bp.WaterBobWaveLength = v; }
        private void ApplyWaterBobSpeedThreshold(float v) { foreach (var bp in _boatPhysics) if (bp != null) bp.WaterBobSpeedThreshold = v; }
        private void ApplyWaterBobFadeRange(float v) { foreach (var bp in _boatPhysics) if (bp != null) bp.WaterBobFadeRange = v; }
        /// <summary>
        /// Copies the global gas-audio settings into the panel fields; called after any external
        /// change so the sliders do not overwrite new values with stale ones.
        /// </summary>
        private void SyncGasPresetFields()
        {
            _gasXf1 = GasAudioSettings.Xf1Start;
            _gasXf2 = GasAudioSettings.Xf2Start;
            _gasCrossfadeDur = GasAudioSettings.CrossfadeDuration;
            _gasReleaseDur = GasAudioSettings.ReleaseFadeDuration;
            _gasReleasePitch = GasAudioSettings.ReleasePitchTarget;
        }
        /// <summary>
        /// The parameter is ignored; tilt and looseness are read from the fields so this can serve
        /// as a slider callback for either one.
        /// </summary>
        private void ApplySeesaw(float _)
        {
            // Looseness 0 is the stiffest tuning. At 0.5 this gives spring 1050, damping 320 and
            // return force 2600. Keep these end points in step with the InverseLerp in
            // OnEnable.
            float spring = Mathf.Lerp(2000f, 100f, _seesawLoose);
            float damping = Mathf.Lerp(600f, 40f, _seesawLoose);
            float returnForce = Mathf.Lerp(4000f, 1200f, _seesawLoose);
            foreach (var d in _seesaws)
                if (d != null) d.SetTuning(_seesawTilt, spring, damping, returnForce);
        }

        /// <summary>
        /// Wraps in both directions: with 3 presets at index 0, dir -1 gives (0 - 1 + 3) % 3 = 2.
        /// With RaceState present, only the id is sent and the preset is applied later by Update
        /// when the networked id changes.
        /// </summary>
        private void CyclePreset(int dir)
        {
            if (_waterPresets == null || _waterPresets.Length == 0) return;
            int n = (_presetIndex + dir + _waterPresets.Length) % _waterPresets.Length;
            var rs = RaceState.Instance;
            if (rs != null) rs.HostSetWaterId(n);
            else { _presetIndex = n; ApplyWaterPreset(); }
        }

        /// <summary>
        /// Double modulo keeps negative ids in range: with 3 presets, -1 gives ((-1 % 3) + 3) % 3 =
        /// 2, and 7 gives 1.
        /// </summary>
        private void ApplyPresetByIndex(int i)
        {
            if (_waterPresets == null || _waterPresets.Length == 0) return;
            _presetIndex = ((i % _waterPresets.Length) + _waterPresets.Length) % _waterPresets.Length;
            ApplyWaterPreset();
        }

        private void ApplyWaterPreset()
        {
            if (_waterPresets == null || _waterPresets.Length == 0) return;
            // A null slot in the preset array leaves the current material in place.
            var m = _waterPresets[_presetIndex]; if (m == null) return;
            // The previous copy is destroyed before replacing it, so only one runtime material is
            // ever owned.
            if (_liveMat != null) Destroy(_liveMat);
            _liveMat = new Material(m);
            AssignLiveMat();
        }

        /// <summary>
        /// Uses sharedMaterial, so every renderer of every channel points at the same copy and one
        /// edit changes all of them.
        /// </summary>
        private void AssignLiveMat()
        {
            if (_liveMat == null) return;
            foreach (var c in _channels)
                if (c != null && c.WaterSurface != null) c.WaterSurface.sharedMaterial = _liveMat;
        }

        /// <summary>
        /// Creates the runtime copy on first need from the first channel surface that has a
        /// material, then assigns that copy to all channels; it does nothing if a copy already
        /// exists.
        /// </summary>
        private void EnsureLiveMat()
        {
            if (_liveMat != null) return;
            foreach (var c in _channels)
                if (c != null && c.WaterSurface != null && c.WaterSurface.sharedMaterial != null)
                {
                    _liveMat = new Material(c.WaterSurface.sharedMaterial);
                    AssignLiveMat();
                    return;
                }
        }

        /// <summary>
        /// Skips the row and returns y unchanged when the material lacks the property, so presets
        /// with different shaders show only the rows they support.
        /// </summary>
        private float MatFloatRow(float y, string label, string prop, float min, float max)
        {
            if (_liveMat == null || !_liveMat.HasProperty(prop)) return y;
            float v = _liveMat.GetFloat(prop);
            GUI.Label(new Rect(20, y, 300, 20), $"{label}: {v:0.00}");
            float n = GUI.HorizontalSlider(new Rect(20, y + 20, 290, 18), v, min, max);
            if (!Mathf.Approximately(n, v)) _liveMat.SetFloat(prop, n);
            return y + 42;
        }

        /// <summary>
        /// Reads only propA but writes the same value to propB when that exists, keeping the two
        /// properties equal after any edit; propB is never read, so it can start out different.
        /// </summary>
        private float MatFloat2Row(float y, string label, string propA, string propB, float min, float max)
        {
            if (_liveMat == null || !_liveMat.HasProperty(propA)) return y;
            float v = _liveMat.GetFloat(propA);
            GUI.Label(new Rect(20, y, 300, 20), $"{label}: {v:0.00}");
            float n = GUI.HorizontalSlider(new Rect(20, y + 20, 290, 18), v, min, max);
            if (!Mathf.Approximately(n, v))
            {
                _liveMat.SetFloat(propA, n);
                if (_liveMat.HasProperty(propB)) _liveMat.SetFloat(propB, n);
            }
            return y + 42;
        }

        /// <summary>
        /// Edits RGB only and keeps the original alpha; maxc can exceed 1 to allow HDR colours.
        /// </summary>
        private float MatColorRow(float y, string label, string prop, float maxc)
        {
            if (_liveMat == null || !_liveMat.HasProperty(prop)) return y;
            Color c = _liveMat.GetColor(prop);
            GUI.Label(new Rect(20, y, 300, 20), label);
            float r = GUI.HorizontalSlider(new Rect(20, y + 20, 88, 18), c.r, 0f, maxc);
            float g = GUI.HorizontalSlider(new Rect(118, y + 20, 88, 18), c.g, 0f, maxc);
            float b = GUI.HorizontalSlider(new Rect(216, y + 20, 88, 18), c.b, 0f, maxc);
            if (!Mathf.Approximately(r, c.r) || !Mathf.Approximately(g, c.g) || !Mathf.Approximately(b, c.b))
                _liveMat.SetColor(prop, new Color(r, g, b, c.a));
            return y + 42;
        }

        /// <summary>
        /// The float property and the shader keyword are set together so the material's property
        /// value and the compiled variant do not disagree.
        /// </summary>
        private float WaveToggleRow(float y)
        {
            if (_liveMat == null || !_liveMat.HasProperty("_ENABLEWAVE")) return y;
            bool on = _liveMat.GetFloat("_ENABLEWAVE") > 0.5f;
            if (GUI.Button(new Rect(20, y, 290, 24), on ? "Shader dalgaları: AÇIK" : "Shader dalgaları: KAPALI"))
            {
                on = !on;
                _liveMat.SetFloat("_ENABLEWAVE", on ? 1f : 0f);
                if (on) _liveMat.EnableKeyword("_ENABLEWAVE"); else _liveMat.DisableKeyword("_ENABLEWAVE");
            }
            return y + 30;
        }

        // F2 panel değerlerini persistentDataPath altındaki metin dosyasına yazar.
        private void SaveValuesToFile()
        {
            // Writes the panel fields, which reflect the scene only as of the last seeding or
            // slider edit.
            var sb = new StringBuilder();
            sb.AppendLine("# Fart Capivare — F2 panel değerleri  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine();
            sb.AppendLine("[Su]");
            sb.AppendLine($"Su yüksekliği    = {_levelOffset}");
            sb.AppendLine($"Dalga yüksekliği = {_waveAmp}");
            sb.AppendLine($"Dalga boyu       = {_waveLen}");
            sb.AppendLine($"Dalga hızı       = {_waveSpd}");
            sb.AppendLine($"Su yoğunluğu     = {_waterDensity}");
            sb.AppendLine($"Bot yoğunluğu    = {_boatDensity}");
            sb.AppendLine($"Obje yoğunluğu   = {_propDensity}");
            sb.AppendLine();
            sb.AppendLine("[Fizik]");
            sb.AppendLine($"Su sürtünmesi (YENİ)  = {_waterFriction}");
            sb.AppendLine($"Yatay sürtünme (ESKİ) = {_glideFriction}");
            sb.AppendLine($"Bot kütlesi (kg)      = {_boatMass}");
            sb.AppendLine($"Bot su yük. (ESKİ)    = {_boatRide}");
            sb.AppendLine($"Sahte dalga bobbing genliği = {_waterBobAmplitude}");
            sb.AppendLine($"Sahte dalga bobbing hızı    = {_waterBobFrequency}");
            sb.AppendLine($"Sahte dalga boyu            = {_waterBobWaveLength}");
            sb.AppendLine($"Bobbing hız eşiği           = {_waterBobSpeedThreshold}");
            sb.AppendLine($"Bobbing sönme mesafesi      = {_waterBobFadeRange}");
            sb.AppendLine($"Mekanik buoyancy      = {_buoyancyOn}");
            sb.AppendLine($"Havada gaz kesik      = {_noGasAir}");
            sb.AppendLine($"Duvar öldürme         = {BarrierKill.GloballyEnabled}");
            sb.AppendLine();
            sb.AppendLine("[Osuruk alevi]");
            sb.AppendLine($"Alev açık       = {_flameOnAll}");
            sb.AppendLine($"Alev güç sınırı = {_flameMinForce}");
            sb.AppendLine($"Alev gecikmesi  = {_flameHold}");
            sb.AppendLine($"Alev sert kesik = {_flameHardCutAll}");
            sb.AppendLine();
            sb.AppendLine("[Gaz sesi]");
            sb.AppendLine($"Yüksek/Düşük eşiği (%)    = {_gasXf1}");
            sb.AppendLine($"Düşük/Damping eşiği (%)   = {_gasXf2}");
            sb.AppendLine($"Crossfade süresi (sn)     = {_gasCrossfadeDur}");
            sb.AppendLine($"Bırakma fade süresi (sn)  = {_gasReleaseDur}");
            sb.AppendLine($"Bırakma pitch hedefi      = {_gasReleasePitch}");
            sb.AppendLine();
            sb.AppendLine("[Seesaw]");
            sb.AppendLine($"Eğim açısı (°) = {_seesawTilt}");
            sb.AppendLine($"Gevşeklik      = {_seesawLoose}");
            // The camera section is written only when Rescan found a BoatCameraRig.
            if (_camRig != null)
            {
                sb.AppendLine();
                sb.AppendLine("[Kamera]");
                sb.AppendLine($"Zoom MIN mesafe    = {_camRig.DistanceMin}");
                sb.AppendLine($"Zoom MAX mesafe    = {_camRig.DistanceMax}");
                sb.AppendLine($"Zoom VARSAYILAN    = {_camRig.DefaultDistance}");
                sb.AppendLine($"Oklüzyon açık      = {_camRig.OcclusionEnabled}");
                sb.AppendLine($"Kamera sallanması  = {_camRig.GasShakeAmplitude}");
            }

            // Each save overwrites the same file.
            string path = Path.Combine(Application.persistentDataPath, "talberen_f2_values.txt");
            try
            {
                File.WriteAllText(path, sb.ToString());
                Debug.Log($"[F2] Değerler kaydedildi → {path}\n{sb}");
            }
            catch (Exception e)
            {
                // On a write failure the full text is still logged, so the values can be copied
                // from the console.
                Debug.LogError($"[F2] Kaydetme hatası: {e.Message}\n{sb}");
            }
        }
    }
}
