/*
 * Holds the global haptics on/off flag and turns an intensity value into a vibration duration and
 * strength. The flag moves through Enabled, through Export and Import for the settings save, and
 * through ReadLegacyPlayerPrefs for an older PlayerPrefs value. Setting Enabled also asks
 * SettingsSaveScheduler for a save tagged "haptics".
 */
using TalbeRen.Save;
using TalbeRen.Settings;
using UnityEngine;

namespace TalbeRen.Juice
{
    public static class HapticManager
    {
        private const string PrefKey = "puff_haptics";

        /// <summary>
        /// Starts true, so haptics are on until Import or the Enabled setter changes it.
        /// </summary>
        private static bool _enabled = true;
        private static bool _init;

        public static bool Enabled
        {
            get
            {
                EnsureInit();
                return _enabled;
            }
            set
            {
                EnsureInit();
                _enabled = value;
                SettingsSaveScheduler.Request("haptics");
            }
        }

        internal static HapticsData Export()
            => new HapticsData { enabled = _enabled };

        /// <summary>Apply persisted flags.</summary>
        internal static void Import(HapticsData d)
        {
            // A null record leaves the current flag untouched.
            if (d == null) return;
            _enabled = d.enabled;
        }

        /// <summary>Reads the legacy PlayerPrefs value; null when it was never stored.</summary>
        internal static HapticsData ReadLegacyPlayerPrefs()
        {
            if (!PlayerPrefs.HasKey(PrefKey)) return null;
            // Stored as an int: 1 means enabled, and any other stored value means disabled.
            return new HapticsData { enabled = PlayerPrefs.GetInt(PrefKey, 1) == 1 };
        }

        private static void EnsureInit()
        {
            if (_init) return;
            _init = true;
        }

        /// <param name="intensity">0 (soft) .. 1 (hard). Clamped; ~0 is skipped.</param>
        public static void Impact(float intensity)
        {
            EnsureInit();
            if (!_enabled) return;
            intensity = Mathf.Clamp01(intensity);
            // After clamping, intensities at or below 0.01, including every negative input,
            // produce no vibration.
            if (intensity <= 0.01f) return;
            // Example: Medium (0.55) gives 12 + 33 × 0.55 = 30.15, truncated to 30 ms, and
            // amplitude 80 + 175 × 0.55 = 176.25, truncated to 176; Heavy gives 45 ms at 255.
            long durationMs = (long)Mathf.Lerp(12f, 45f, intensity);
            int amplitude = (int)Mathf.Lerp(80f, 255f, intensity);
            Vibrate(durationMs, amplitude);
        }

        public static void Light() => Impact(0.25f);
        public static void Medium() => Impact(0.55f);
        public static void Heavy() => Impact(1f);

        private static void Vibrate(long ms, int amplitude)
        {
        }
    }
}
