using Cysharp.Threading.Tasks;
using ObveRa.Audio;
using UnityEngine;

namespace TalbeRen.Audio
{
    /// <summary>
    /// Plays a sound at a fixed interval — e.g. a bird chirp.
    /// </summary>
    public sealed class IntervalSound : MonoBehaviour
    {
        [SerializeField] private SoundData _sound;

        /// <summary>Plays one sound as soon as enabled, instead of waiting one interval first.</summary>
        [Tooltip("Play once as soon as enabled instead of waiting one interval first.")]
        [SerializeField] private bool _playOnEnable;

        [Tooltip("Plays the sound. Put it on the part that makes the sound and tune rolloff/distances/volume here. "
               + "Empty = one is created on this GameObject using the distances below.")]
        [SerializeField] private AudioSource _source;

        private UniTask _preload;
        private bool _ownsClips;
        private bool _ready;

        /// <summary>Seconds between plays.</summary>
        [Tooltip("Seconds between plays.")]
        [SerializeField, Min(0.05f)] private float _interval = 3f;

        /// <summary>Min distance of the source created when none is assigned (metres) — full volume up to this.</summary>
        [Tooltip("Full volume up to this distance (m). Only used when Source is empty.")]
        [SerializeField, Min(0.1f)] private float _minDistance = 8f;

        /// <summary>Max distance of the source created when none is assigned (metres) — silent beyond this.</summary>
        [Tooltip("Silent beyond this distance (m). Only used when Source is empty.")]
        [SerializeField, Min(1f)] private float _maxDistance = 80f;

        private float _nextPlayTime;

        private void Awake()
        {
            if (_source != null)
            {
                Enforce3D(_source);
            }
            else
            {
                _source = gameObject.AddComponent<AudioSource>();
                Sfx3D.Setup3D(_source);
                _source.minDistance = _minDistance;
                _source.maxDistance = _maxDistance;
            }

            if (_sound != null)
            {
                // Preserve lets this UniTask be awaited more than once.
                _preload    = AudioManager.PreloadAsync(_sound).Preserve();
                _ownsClips  = true;
                WaitForClips().Forget();
            }
        }

        private async UniTaskVoid WaitForClips()
        {
            await _preload;
            // The object may be destroyed while clips load. Unity's null check stops writes to a
            // dead component.
            if (this != null) _ready = true;
        }

        private void OnEnable()
        {
            // Runs after Awake on every enable, so re-enabling restarts the schedule.
            _nextPlayTime = Time.time + (_playOnEnable ? 0f : _interval);
        }

        private void Update()
        {
            // Without a SoundData, _ready never becomes true, so nothing ever plays.
            if (!_ready || Time.time < _nextPlayTime) return;

            // Advancing from the previous target keeps a steady cadence.
            _nextPlayTime += _interval;
            // After falling more than one interval behind, the schedule restarts from now instead
            // of playing a burst. Example: interval 3, target 10, time 17 gives 13 < 17, so the
            // next target is 20.
            if (_nextPlayTime < Time.time) _nextPlayTime = Time.time + _interval;

            AudioManager.PlaySound(_source, _sound);
        }

        private void OnDestroy()
        {
            // Releases only what Awake preloaded.
            if (_ownsClips) AudioManager.ReleaseClips(_sound);
        }

        private static void Enforce3D(AudioSource src)
        {
            src.playOnAwake = false;
            src.loop        = false;
            src.spatialBlend = 1f;
            src.dopplerLevel = 0f;
        }
    }
}
