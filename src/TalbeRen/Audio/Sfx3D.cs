using ObveRa.Audio;
using UnityEngine;

namespace TalbeRen.Audio
{
    /// <summary>
    /// Positional one-shot sound through a small pool of 3D AudioSources:
    /// spatialBlend=1, linear rolloff, no doppler, played through
    /// AudioManager.PlaySound.
    /// </summary>
    public static class Sfx3D
    {
        /// <summary>
        /// Sources are handed out round-robin, so the 17th play reuses the first play's source
        /// whether or not it has finished.
        /// </summary>
        const int PoolSize = 16;

        /// <summary>3D falloff: full volume inside min, silence beyond max.</summary>
        public static float MinDistance = 8f;
        public static float MaxDistance = 80f;

        static AudioSource[] _pool;
        static int _next;

        /// <summary>One-shot by catalogue sound, positioned at world point.</summary>
        public static void Play(CommonSound sound, Vector3 position, float volume01 = 1f)
            => Play(AudioManager.Library != null ? AudioManager.Library.Get(sound) : null, position, volume01);

        /// <summary>One-shot with explicit SoundData, positioned at world point.</summary>
        public static void Play(SoundData data, Vector3 position, float volume01 = 1f)
        {
            // A missing library or sound plays nothing and takes no source from the pool.
            if (data == null) return;
            var src = Next();
            src.transform.position = position;
            // Volume and distances are reset on every play because the reused source still holds
            // the last caller's settings. Changes to MinDistance and MaxDistance take effect from
            // the next play.
            src.volume = volume01;
            src.minDistance = MinDistance;
            src.maxDistance = MaxDistance;
            AudioManager.PlaySound(src, data);
        }

        /// <summary>
        /// Applies the project's 3D defaults to a source.
        /// </summary>
        public static void Setup3D(AudioSource src)
        {
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.dopplerLevel = 0f;
            src.minDistance = MinDistance;
            src.maxDistance = MaxDistance;
        }

        static AudioSource Next()
        {
            // A destroyed pool object reads as null under Unity's ==, so a lost pool is rebuilt.
            // DontDestroyOnLoad keeps it across scene loads.
            if (_pool == null || _pool[0] == null)
            {
                var go = new GameObject("~Sfx3D");
                Object.DontDestroyOnLoad(go);
                _pool = new AudioSource[PoolSize];
                for (var i = 0; i < PoolSize; i++)
                {
                    var child = new GameObject("src" + i);
                    child.transform.SetParent(go.transform, false);
                    _pool[i] = child.AddComponent<AudioSource>();
                    Setup3D(_pool[i]);
                }
            }
            return _pool[_next++ % PoolSize];
        }
    }
}
