using DG.Tweening;
using ObveRa.Audio;
using UnityEngine;

namespace TalbeRen.Audio
{
    /// <summary>Gas-gauge switch thresholds and the release settings.</summary>
    public static class GasAudioSettings
    {
        public static float Xf1Start = 60f;
        public static float Xf2Start = 22f;
        public static float CrossfadeDuration = 0.5f;
        public static float ReleaseFadeDuration = 0.3f;
        public static float ReleasePitchTarget = 1.7f;
    }

    /// <summary>Looping gas sound that switches between high, low and damping clips by fuel level, optionally on an external AudioSource, and releases with a pitch rise and fade.</summary>
    public sealed class GasLoopPlayer
    {
        private readonly SoundData _high;
        private readonly SoundData _low;
        private readonly SoundData _damping;
        private readonly AudioSource _externalSource;

        private SoundHandle _handle;
        private bool _active;

        /// <summary>True from Start until the loop is stopped.</summary>
        public bool IsActive => _active;
        /// <summary>
        /// -1 means no category is playing. It is reset on Stop, so the next Start always picks a
        /// category.
        /// </summary>
        private int _category = -1;

        public GasLoopPlayer(SoundData high, SoundData low, SoundData damping, AudioSource externalSource = null)
        {
            _high = high;
            _low = low;
            _damping = damping;
            _externalSource = externalSource;
        }

        /// <summary>
        /// Example: 0.6 gives 60%, which is high; 0.3 gives 30%, which is low; 0.1 gives 10%, which
        /// is damping. Values outside 0–1 are clamped, so 1.5 counts as 100%.
        /// </summary>
        private static int CategoryFor(float fuel01)
        {
            float fuelPercent = Mathf.Clamp01(fuel01) * 100f;
            if (fuelPercent >= GasAudioSettings.Xf1Start) return 0;
            return fuelPercent >= GasAudioSettings.Xf2Start ? 1 : 2;
        }

        private SoundData DataFor(int category)
        {
            switch (category)
            {
                case 0: return _high;
                case 1: return _low;
                case 2: return _damping;
                default: return null;
            }
        }

        /// <summary>Plays the loop for the current fuel. Call once; no-op until <see cref="Stop"/>.</summary>
        public void Start(float fuel01)
        {
            if (_active) return;

            // Kills any release pitch tween still running from an earlier Stop, keyed by this
            // instance.
            DOTween.Kill(this);
            _active = true;
            _category = CategoryFor(fuel01);
            _handle = PlayCategory(_category, GasAudioSettings.CrossfadeDuration);
        }

        /// <summary>Switches the loop to match a new fuel level.</summary>
        public void UpdateFuel(float fuel01)
        {
            if (!_active) return;

            int next = CategoryFor(fuel01);
            if (next == _category) return;

            _category = next;
            // The old loop fades out over the same time the new one fades in, so the two overlap
            // as a crossfade.
            _handle?.Stop(GasAudioSettings.CrossfadeDuration);
            _handle = PlayCategory(next, GasAudioSettings.CrossfadeDuration);
        }

        /// <summary>Releases the loop: raises pitch and fades into silence. Idempotent.</summary>
        public void Stop()
        {
            if (!_active) return;

            _active = false;
            _category = -1;

            SoundHandle handle = _handle;
            _handle = null;
            // The handle is null when that category's SoundData is missing. Active state has
            // already been reset above.
            if (handle == null) return;

            handle.Stop(GasAudioSettings.ReleaseFadeDuration);

            DOTween.Kill(this);
            // The local handle is captured so a later Start cannot redirect the ramp. t runs 0→1
            // over the fade, so pitch goes 1→1.7; at t=0.5 it is 1.35.
            DOTween.To(() => 0f, t => handle.SetPitch(Mathf.LerpUnclamped(1f, GasAudioSettings.ReleasePitchTarget, t)),
                    1f, GasAudioSettings.ReleaseFadeDuration)
                .SetId(this);
        }

        private SoundHandle PlayCategory(int category, float fadeDuration)
        {
            SoundData data = DataFor(category);
            // A missing clip yields a null handle. UpdateFuel and Stop both accept a null handle.
            if (data == null) return null;
            return _externalSource != null
                ? AudioManager.PlayLoopingSound(_externalSource, data, fadeDuration)
                : AudioManager.PlayLoopingSound(data, fadeDuration);
        }
    }
}
