/*
 * Runs a single persistent microphone analyser that is created automatically after the first scene
 * load and kept across scenes. Each frame it decides from the settings toggle or TestActive
 * whether capture should run, starts or stops the mic source, and restarts it when the chosen
 * device name changes. It then reads the latest 1024 samples and feeds them through
 * RaspberryDetector to update an adaptive noise floor, Level and IsBlowing.
 */
using UnityEngine;
using TalbeRen.Settings;

namespace TalbeRen.Input.Mic
{
    public sealed class RaspberryMic : MonoBehaviour
    {
        const int N = 1024;
        readonly float[] _win = new float[N];

        float _noiseFloor = 0.005f;
        bool _blowState;
        string _lastDevice = "";

        IMicSource _src;
        bool _wantRunning;

        public static RaspberryMic Instance { get; private set; }
        public static bool HasInstance => Instance != null;
        public bool IsBlowing { get; private set; }
        public float Level { get; private set; }
        public bool TestActive { get; set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            if (Instance != null) return;
            new GameObject("~RaspberryMic").AddComponent<RaspberryMic>();
        }

        void Awake()
        {
            // A second instance destroys itself so only one capture source exists.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            DontDestroyOnLoad(gameObject);
            _src = new StandaloneMicSource();
        }

        void OnDestroy()
        {
            if (Instance == this) { _src?.Stop(); Instance = null; }
        }

        void Update()
        {
            bool shouldRun = GameSettings.MicGasEnabled || TestActive;

            // While running, only the settings decide whether to stop. Available is consulted only
            // before starting.
            bool wantThis = _wantRunning
                ? shouldRun
                : (shouldRun && _src != null && _src.Available);
            if (wantThis && !_wantRunning)
            {
                _src.Start();
                _wantRunning = true;
                // Records the device so the check below does not restart the source on the same
                // frame.
                _lastDevice = GameSettings.MicDeviceName;
            }
            else if (!wantThis && _wantRunning)
            {
                _src.Stop();
                _wantRunning = false;
                Clear();
                return;
            }

            // Covers the case where capture is wanted but no device is available.
            if (!_wantRunning) { Clear(); return; }

            if (GameSettings.MicDeviceName != _lastDevice)
            {
                _src.Stop();
                _src.Start();
                _lastDevice = GameSettings.MicDeviceName;
            }

            // When no window is ready, the previous Level and IsBlowing are kept.
            if (!_src.TryReadWindow(_win, out int rate)) return;

            float rms = RaspberryDetector.Rms(_win, N);
            float ratio = RaspberryDetector.LowBandRatio(_win, rate);

            // The floor falls fast toward quieter readings (20% per frame) and rises slowly
            // (0.2%). It follows ambient silence, and a long blow only nudges it up.
            if (rms < _noiseFloor)
                _noiseFloor = Mathf.Lerp(_noiseFloor, rms, 0.2f);
            else
                _noiseFloor = Mathf.Lerp(_noiseFloor, rms, 0.002f);
            // Keeping the floor positive keeps the hard gate above the soft gate in LevelOf.
            _noiseFloor = Mathf.Max(_noiseFloor, 0.0001f);

            float sens = GameSettings.MicSensitivity;
            Level = RaspberryDetector.LevelOf(rms, _noiseFloor, sens);
            bool raw = RaspberryDetector.IsBlowing(rms, ratio, _noiseFloor, sens);
            // Level counts only when the raw test passes. The state turns on above 0.6 and off
            // below 0.4, so a level of 0.5 keeps an ongoing blow but does not start one.
            _blowState = RaspberryDetector.HysteresisStep(_blowState, raw ? Level : 0f, 0.6f, 0.4f);
            IsBlowing = _blowState;
        }

        void Clear()
        {
            IsBlowing = false;
            Level = 0f;
            _blowState = false;
        }
    }
}
