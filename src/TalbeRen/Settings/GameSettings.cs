/*
 * Keeps every user setting in static fields that start at their defaults. Property setters clamp
 * or sanitize the value, then ask SettingsSaveScheduler to save one of two groups: "settings" for
 * look, audio and camera values, or "device_settings" for microphone, touch controls and graphics
 * quality. ExportSettings/ImportSettings and ExportDevice/ImportDevice follow the same split,
 * converting those fields to and from SettingsData and DeviceSettingsData and clamping again on
 * import. Audio setters, the importers and ResetDefaults change only fields, so ApplyAudio and
 * ApplyGraphicsQuality must run afterwards for the engine to use the values; only the
 * GraphicsQuality setter applies itself.
 */
using System;
using ObveRa.Localization;
using TalbeRen.Save;
using UnityEngine;

namespace TalbeRen.Settings
{
    /// <summary>
    /// User-tunable settings read by the systems that use them.
    /// </summary>
    public static class GameSettings
    {
        // Legacy PlayerPrefs keys
        private const string KeyMouse = "pp_mouse_sens";
        private const string KeyInvert = "pp_mouse_invert";
        private const string KeyPad = "pp_pad_sens";
        private const string KeyTouchSens = "pp_touch_sens";
        private const string KeyJoyLeft = "pp_joy_left";
        private const string KeyBtnScale = "pp_btn_scale";
        private const string KeyBtnOpacity = "pp_btn_opacity";
        private const string KeyMasterVol = "pp_master_vol";
        private const string KeyMusicVol = "pp_music_vol";
        private const string KeySfxVol = "pp_sfx_vol";
        private const string KeyAudioMuted = "pp_audio_muted";
        private const string KeyMicGas = "pp_micgas";
        private const string KeyMicSens = "pp_micsens";
        private const string KeyMicDev = "pp_micdev";
        private const string KeyCameraShake = "pp_camera_shake";
        private const string KeyCameraMaxDist = "pp_camera_max_dist";
        private const string KeyFartVol = "pp_fart_vol";

        /// <summary>
        /// Each Min/Max pair is the range its setter and importer clamp to, and each Default is the
        /// field's starting value and what ResetDefaults restores; for example MouseSensitivity = 3
        /// stores 2, and 0.01 stores 0.05.
        /// </summary>
        public const float MouseMin = 0.05f;
        public const float MouseMax = 2f;
        public const float MouseDefault = 0.5f;
        public const float PadMin = 0.2f;
        public const float PadMax = 2f;
        public const float PadDefault = 1f;
        public const float KeyMax = 3f;
        public const float TouchMin = 0.2f;
        public const float TouchMax = 2f;
        public const float TouchDefault = 1f;
        public const float ButtonScaleMin = 0.7f;
        public const float ButtonScaleMax = 1.6f;
        public const float ButtonScaleDefault = 1f;
        public const float OpacityMin = 0.25f;
        public const float OpacityMax = 1f;
        public const float OpacityDefault = 0.7f;
        public const float VolumeMin = 0f;
        public const float VolumeMax = 1f;
        public const float VolumeDefault = 0.8f;
        internal const float MicSensMin = 0.25f;
        internal const float MicSensMax = 4f;
        internal const float MicSensDefault = 1f;
        private const string MicDeviceDefault = "";
        public const float CameraMaxDistMin = 15f;
        public const float CameraMaxDistMax = 45f;
        public const float CameraMaxDistDefault = 30f;
        public const string GraphicsQualityDefault = "High";

        // Selectable quality levels with the locale keys of their labels.
        public static readonly (string level, string locId)[] GraphicsQualityOptions =
        {
            ("Low", "settings.graphic.quality.low"),
            ("Medium", "settings.graphic.quality.medium"),
            ("High", "settings.graphic.quality.high"),
        };

        /// <summary>
        /// Backing state shared by the properties, the export/import methods and ResetDefaults;
        /// these initializers are what a session sees until an import runs.
        /// </summary>
        private static float _mouse = MouseDefault;
        private static float _pad = PadDefault;
        private static bool _invert;
        private static float _touch = TouchDefault;
        private static bool _joyLeft = true;
        private static float _btnScale = ButtonScaleDefault;
        private static float _btnOpac = OpacityDefault;
        private static float _masterVol = VolumeDefault;
        private static float _musicVol = VolumeDefault;
        private static float _sfxVol = VolumeDefault;
        private static bool _audioMuted;
        private static bool _micGas;
        private static float _micSens = MicSensDefault;
        private static string _micDev = MicDeviceDefault;
        private static bool _cameraShake = true;
        private static float _cameraMaxDist = CameraMaxDistDefault;
        private static float _fartVol = VolumeDefault;
        private static string _graphicsQuality = GraphicsQualityDefault;

        public static bool MicGasEnabled
        {
            get => false;
            set { _micGas = value; SaveDevice(); }
        }

        public static float MicSensitivity
        {
            get => _micSens;
            // Stored clamped to 0.25–4, so 10 becomes 4; the value is saved with the device group,
            // not the main settings.
            set { _micSens = Mathf.Clamp(value, MicSensMin, MicSensMax); SaveDevice(); }
        }

        public static string MicDeviceName
        {
            get => _micDev;
            // Null is stored as an empty string, keeping the field non-null for ExportDevice and
            // for readers.
            set { _micDev = value ?? ""; SaveDevice(); }
        }

        /// <summary>Mouse look multiplier.</summary>
        public static float MouseSensitivity
        {
            get => _mouse;
            // A save is requested on every assignment, even when the clamped result equals the
            // current value.
            set { _mouse = Mathf.Clamp(value, MouseMin, MouseMax); Save(); }
        }

        /// <summary>Right-stick look multiplier.</summary>
        public static float PadSensitivity
        {
            get => _pad;
            set { _pad = Mathf.Clamp(value, PadMin, PadMax); Save(); }
        }

        public static bool InvertMouse
        {
            get => _invert;
            set { _invert = value; Save(); }
        }

        /// <summary>Keyboard arrows multiplier.</summary>
        public static float KeyboardSensitivity => 1f;

        /// <summary>Keyboard arrows' orbit sign: +1 = standard.</summary>
        public static float KeyboardSign => 1f;

        /// <summary>Touch look multiplier.</summary>
        public static float TouchSensitivity
        {
            get => _touch;
            // Touch and on-screen button values belong to the device group and are saved through
            // SaveDevice.
            set { _touch = Mathf.Clamp(value, TouchMin, TouchMax); SaveDevice(); }
        }

        /// <summary>Touch controls: whether the joystick sits on the left.</summary>
        public static bool JoystickOnLeft
        {
            get => _joyLeft;
            set { _joyLeft = value; SaveDevice(); }
        }

        public static float ButtonScale
        {
            get => _btnScale;
            set { _btnScale = Mathf.Clamp(value, ButtonScaleMin, ButtonScaleMax); SaveDevice(); }
        }

        public static float ButtonOpacity
        {
            get => _btnOpac;
            set { _btnOpac = Mathf.Clamp(value, OpacityMin, OpacityMax); SaveDevice(); }
        }

        public static float MasterVolume
        {
            get => _masterVol;
            // Only the field changes here; the new level reaches the audio system when ApplyAudio
            // runs.
            set { _masterVol = Mathf.Clamp(value, VolumeMin, VolumeMax); Save(); }
        }

        public static float MusicVolume
        {
            get => _musicVol;
            set { _musicVol = Mathf.Clamp(value, VolumeMin, VolumeMax); Save(); }
        }

        public static float SFXVolume
        {
            get => _sfxVol;
            set { _sfxVol = Mathf.Clamp(value, VolumeMin, VolumeMax); Save(); }
        }

        public static bool Muted
        {
            get => _audioMuted;
            set { _audioMuted = value; Save(); }
        }

        /// <summary>Fart-effect loudness, its own audio channel.</summary>
        public static float FartVolume
        {
            get => _fartVol;
            set { _fartVol = Mathf.Clamp(value, VolumeMin, VolumeMax); Save(); }
        }

        public static bool CameraShakeEnabled
        {
            get => _cameraShake;
            set { _cameraShake = value; Save(); }
        }

        public static string GraphicsQuality
        {
            get => _graphicsQuality;
            // Order matters: an unknown name is first replaced by the default, the result is
            // applied to the engine at once, and only then is the device save requested, so the
            // stored name is always one of GraphicsQualityOptions.
            set { _graphicsQuality = SanitizeGraphicsQuality(value); ApplyGraphicsQuality(); SaveDevice(); }
        }

        public static float CameraMaxDistance
        {
            get => _cameraMaxDist;
            set { _cameraMaxDist = Mathf.Clamp(value, CameraMaxDistMin, CameraMaxDistMax); Save(); }
        }

        public static string Language
        {
            // Language is kept by LanguagePreference, not in this class's fields, so it is not
            // part of either exported data set.
            get => LanguagePreference.Current;
            set => LanguagePreference.Set(value);
        }

        /// <summary>Applies the chosen quality level on non-mobile platforms, then the game options'
        /// graphics settings.</summary>
        public static void ApplyGraphicsQuality()
        {
            // On mobile platforms the engine quality level is left alone and only the game
            // options' graphics step runs.
            if (!Application.isMobilePlatform)
            {
                // The level name is looked up among the project's quality names; a name the
                // project does not define gives -1 and changes nothing.
                int index = Array.IndexOf(QualitySettings.names, _graphicsQuality);
                // Setting the level only when it differs avoids reapplying the same level with its
                // expensive changes.
                if (index >= 0 && index != QualitySettings.GetQualityLevel())
                {
                    QualitySettings.SetQualityLevel(index, applyExpensiveChanges: true);
                }
            }

            // Runs on every platform, whether or not the level changed.
            StudyGameOptions.ApplyGraphics();
        }

        private static string SanitizeGraphicsQuality(string level)
        {
            // The comparison is exact and case-sensitive, so "low", "Ultra" or null all fall back
            // to "High".
            foreach (var option in GraphicsQualityOptions)
            {
                if (option.level == level)
                {
                    return level;
                }
            }

            return GraphicsQualityDefault;
        }

        /// <summary>
        /// Each call asks the scheduler to save the "settings" group; the write itself is handled
        /// there.
        /// </summary>
        private static void Save() => SettingsSaveScheduler.Request("settings");

        private static void SaveDevice() => SettingsSaveScheduler.Request("device_settings");

        public static void ApplyAudio()
        {
            // Mute is applied twice: the listener volume drops to 0 and the master volume is sent
            // as 0. The stored music, effects and fart levels stay untouched, so unmuting restores
            // them.
            AudioListener.volume = _audioMuted ? 0f : 1f;
            ObveRa.Audio.AudioManager.SetMasterVolume(_audioMuted ? 0f : _masterVol);
            ObveRa.Audio.AudioManager.SetVolume(ObveRa.Audio.AudioType.Music, _musicVol);
            ObveRa.Audio.AudioManager.SetVolume(ObveRa.Audio.AudioType.SFX, _sfxVol);
            // Interface sounds share the effects level.
            ObveRa.Audio.AudioManager.SetVolume(ObveRa.Audio.AudioType.UISfx, _sfxVol);
            ObveRa.Audio.AudioManager.SetVolume(ObveRa.Audio.AudioType.Fart, _fartVol);
        }

        // ── Save pipeline ─────────────────
        internal static SettingsData ExportSettings() => new SettingsData
        {
            mouseSensitivity = _mouse,
            padSensitivity = _pad,
            invertMouse = _invert,
            masterVolume = _masterVol,
            musicVolume = _musicVol,
            sfxVolume = _sfxVol,
            fartVolume = _fartVol,
            muted = _audioMuted,
            cameraShake = _cameraShake,
            cameraMaxDistance = _cameraMaxDist
        };

        /// <summary>
        /// A null payload leaves every current value as it is; otherwise each float is clamped into
        /// its range, so a save with mouseSensitivity 9 loads as 2.
        /// </summary>
        internal static void ImportSettings(SettingsData d)
        {
            if (d == null) return;
            _mouse = Mathf.Clamp(d.mouseSensitivity, MouseMin, MouseMax);
            _pad = Mathf.Clamp(d.padSensitivity, PadMin, PadMax);
            _invert = d.invertMouse;
            _masterVol = Mathf.Clamp(d.masterVolume, VolumeMin, VolumeMax);
            _musicVol = Mathf.Clamp(d.musicVolume, VolumeMin, VolumeMax);
            _sfxVol = Mathf.Clamp(d.sfxVolume, VolumeMin, VolumeMax);
            _fartVol = Mathf.Clamp(d.fartVolume, VolumeMin, VolumeMax);
            _audioMuted = d.muted;
            _cameraShake = d.cameraShake;
            _cameraMaxDist = Mathf.Clamp(d.cameraMaxDistance, CameraMaxDistMin, CameraMaxDistMax);
        }

        /// <summary>
        /// Device-group counterpart of ExportSettings; it also carries the graphics quality name,
        /// which ExportSettings leaves out.
        /// </summary>
        internal static DeviceSettingsData ExportDevice() => new DeviceSettingsData
        {
            micGas = _micGas,
            micSensitivity = _micSens,
            micDevice = _micDev,
            touchSensitivity = _touch,
            joystickOnLeft = _joyLeft,
            buttonScale = _btnScale,
            buttonOpacity = _btnOpac,
            graphicsQuality = _graphicsQuality
        };

        internal static void ImportDevice(DeviceSettingsData d)
        {
            if (d == null) return;
            _micGas = d.micGas;
            _micSens = Mathf.Clamp(d.micSensitivity, MicSensMin, MicSensMax);
            // A missing device name becomes an empty string, the same as in MicDeviceName's
            // setter.
            _micDev = d.micDevice ?? "";
            _touch = Mathf.Clamp(d.touchSensitivity, TouchMin, TouchMax);
            _joyLeft = d.joystickOnLeft;
            _btnScale = Mathf.Clamp(d.buttonScale, ButtonScaleMin, ButtonScaleMax);
            _btnOpac = Mathf.Clamp(d.buttonOpacity, OpacityMin, OpacityMax);
            // An unknown or missing quality name loads as "High"; the engine level is not changed
            // here.
            _graphicsQuality = SanitizeGraphicsQuality(d.graphicsQuality);
        }

        /// <summary>
        /// Reads the older PlayerPrefs keys into the fields, falling back to each setting's default
        /// when a key is absent. Booleans are stored as ints where only 1 means true, so
        /// joystick-on-left and camera shake default to on through the fallback 1. Graphics quality
        /// has no key here and keeps its current value.
        /// </summary>
        internal static void ImportLegacyPlayerPrefs()
        {
            _mouse = PlayerPrefs.GetFloat(KeyMouse, MouseDefault);
            _pad = PlayerPrefs.GetFloat(KeyPad, PadDefault);
            _invert = PlayerPrefs.GetInt(KeyInvert, 0) == 1;
            _touch = PlayerPrefs.GetFloat(KeyTouchSens, TouchDefault);
            _joyLeft = PlayerPrefs.GetInt(KeyJoyLeft, 1) == 1;
            _btnScale = PlayerPrefs.GetFloat(KeyBtnScale, ButtonScaleDefault);
            _btnOpac = PlayerPrefs.GetFloat(KeyBtnOpacity, OpacityDefault);
            _masterVol = PlayerPrefs.GetFloat(KeyMasterVol, VolumeDefault);
            _musicVol = PlayerPrefs.GetFloat(KeyMusicVol, VolumeDefault);
            _sfxVol = PlayerPrefs.GetFloat(KeySfxVol, VolumeDefault);
            _audioMuted = PlayerPrefs.GetInt(KeyAudioMuted, 0) == 1;
            _micGas = PlayerPrefs.GetInt(KeyMicGas, 0) == 1;
            _micSens = PlayerPrefs.GetFloat(KeyMicSens, MicSensDefault);
            _micDev = PlayerPrefs.GetString(KeyMicDev, MicDeviceDefault);
            _cameraShake = PlayerPrefs.GetInt(KeyCameraShake, 1) == 1;
            _cameraMaxDist = PlayerPrefs.GetFloat(KeyCameraMaxDist, CameraMaxDistDefault);
            _fartVol = PlayerPrefs.GetFloat(KeyFartVol, VolumeDefault);
        }

        /// <summary>
        /// Only the mouse and master volume keys are checked, so legacy data holding neither counts
        /// as absent.
        /// </summary>
        internal static bool HasLegacyPlayerPrefs() =>
            PlayerPrefs.HasKey(KeyMouse) || PlayerPrefs.HasKey(KeyMasterVol);

        /// <summary>
        /// Restores every field, graphics quality included, and requests saves for both groups; the
        /// engine-side audio and quality change only when ApplyAudio and ApplyGraphicsQuality run.
        /// </summary>
        public static void ResetDefaults()
        {
            _mouse = MouseDefault;
            _pad = PadDefault;
            _invert = false;
            _touch = TouchDefault;
            _joyLeft = true;
            _btnScale = ButtonScaleDefault;
            _btnOpac = OpacityDefault;
            _masterVol = VolumeDefault;
            _musicVol = VolumeDefault;
            _sfxVol = VolumeDefault;
            _audioMuted = false;
            _micGas = false;
            _micSens = MicSensDefault;
            _micDev = MicDeviceDefault;
            _cameraShake = true;
            _cameraMaxDist = CameraMaxDistDefault;
            _fartVol = VolumeDefault;
            _graphicsQuality = GraphicsQualityDefault;
            Save();
            SaveDevice();
        }
    }
}
