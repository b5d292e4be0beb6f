/*
 * Plays keyed 3D sounds from Animation Events, where each serialized entry pairs a key with sound
 * data and an optional AudioSource. Awake sets every assigned source to non-looping, fully spatial
 * playback with no Doppler. Start requests a preload for every entry's sound, and OnDestroy
 * releases those clips only if Start has run. PlaySound and Play look up the entry by key and play
 * it on the entry's own source or, when it has none, through Sfx3D at this transform's position.
 */
using System;
using Cysharp.Threading.Tasks;
using ObveRa.Audio;
using UnityEngine;

namespace TalbeRen.Audio
{
    /// <summary>
    /// 3D sound emitter invoked from Animation Events: attach it to a GameObject and point the function's String parameter at a key.
    /// </summary>
    public sealed class AnimationSoundEmitter : MonoBehaviour
    {
        [Serializable]
        private struct SoundEntry
        {
            [Tooltip("Matches the Animation Event's String parameter. An empty event string plays the first entry.")]
            public string Key;
            public SoundData Sound;

            [Tooltip("Plays this sound. Put it on the moving part so the sound follows it; tune rolloff and volume here. "
                   + "Give overlapping sounds separate sources: PlayOneShot shares the source's pitch, so a random-pitch sound would re-pitch one still playing. "
                   + "Empty = shared Sfx3D pool at this transform.")]
            public AudioSource Source;
        }

        [SerializeField] private SoundEntry[] _sounds = Array.Empty<SoundEntry>();

        /// <summary>
        /// Set at the end of Start so OnDestroy releases clips only after preloads were requested;
        /// an object destroyed before its first Start skips the release.
        /// </summary>
        private bool _preloaded;

        private void Awake()
        {
            for (int i = 0; i < _sounds.Length; i++)
            {
                if (_sounds[i].Source != null)
                    Enforce3D(_sounds[i].Source);
            }
        }

        private void Start()
        {
            for (int i = 0; i < _sounds.Length; i++)
            {
                if (_sounds[i].Sound != null)
                    AudioManager.PreloadAsync(_sounds[i].Sound).Forget();
            }
            _preloaded = true;
        }

        private void OnDestroy()
        {
            if (!_preloaded) return;
            for (int i = 0; i < _sounds.Length; i++)
            {
                if (_sounds[i].Sound != null)
                    AudioManager.ReleaseClips(_sounds[i].Sound);
            }
        }

        /// <summary>Animation Event entry point — uses the event's String parameter as the key.</summary>
        public void PlaySound(AnimationEvent evt) => Play(evt?.stringParameter);

        public void Play(string key)
        {
            int index = FindIndex(key);
            if (index < 0)
            {
                Debug.LogWarning($"[{nameof(AnimationSoundEmitter)}] No sound with key '{key}' on {name}.", this);
                return;
            }

            // Taken by ref so the struct entry is read in place rather than copied.
            ref SoundEntry entry = ref _sounds[index];
            // An entry that matches the key but has no sound plays nothing and logs nothing,
            // unlike an unknown key.
            if (entry.Sound == null) return;

            if (entry.Source != null)
                AudioManager.PlaySound(entry.Source, entry.Sound);
            else
                Sfx3D.Play(entry.Sound, transform.position, 1f);
        }

        private int FindIndex(string key)
        {
            if (_sounds.Length == 0) return -1;
            // The array is known to be non-empty here, so a null or empty key falls back to entry
            // 0. For example, an event with an empty String parameter, or a null event passed
            // through PlaySound, plays the first entry.
            if (string.IsNullOrEmpty(key)) return 0;

            for (int i = 0; i < _sounds.Length; i++)
            {
                // The first match wins under ordinal case-insensitive comparison, so with keys
                // "Step" and "step" only the earlier entry is ever reached.
                if (string.Equals(_sounds[i].Key, key, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Keeps an assigned source from starting on its own or repeating, places it fully in 3D,
        /// and stops motion from shifting its pitch.
        /// </summary>
        private static void Enforce3D(AudioSource src)
        {
            src.playOnAwake = false;
            src.loop        = false;
            src.spatialBlend = 1f;
            src.dopplerLevel = 0f;
        }

        private void Reset()
        {
            // Editor reset seeds one entry keyed Default with no sound or source. Play finds that
            // entry but then skips it until a sound is assigned.
            _sounds = new[]
            {
                new SoundEntry { Key = "Default" },
            };
        }
    }
}
