using Cysharp.Threading.Tasks;
using ObveRa.Audio;
using UnityEngine;

namespace TalbeRen.Audio
{
    /// <summary>
    /// A held loop that tracks its emitter in 3D. Put it on the part that
    /// moves, tune rolloff/distances/volume on the AudioSource it uses, and
    /// point soundData at the sound, or leave it empty to use the library
    /// sound named below.
    ///
    /// The loop starts on enable (after preloading what is played) and stops
    /// on disable; a generation token lets a disable cancel a start whose
    /// load is still in flight.
    /// </summary>
    public sealed class SpatialLoop : MonoBehaviour
    {
        [Tooltip("Plays this SoundData. Empty = the library sound below.")]
        [SerializeField] private SoundData _soundData;

        [Tooltip("Library sound, used only when Sound Data is empty.")]
        [SerializeField] private CommonSound _sound =
            CommonSound.FlowingWater;
        [Tooltip("Plays the loop. Put it on the moving part and tune rolloff/distances/volume here. Empty = one is created on this GameObject with the project's 3D defaults.")]
        [SerializeField] private AudioSource _source;

        private SoundHandle _handle;
        private UniTask _preload;
        private bool _ownsClips;
        private int _gen;

        private void Awake()
        {
            // A supplied source keeps its inspector rolloff and distances, and only the
            // Enforce3DLoop fields are forced. A created source gets the full Sfx3D defaults.
            if (_source != null)
            {
                Enforce3DLoop(_source);
            }
            else
            {
                _source = gameObject.AddComponent<AudioSource>();
                Sfx3D.Setup3D(_source);
            }
            if (_soundData != null)
            {
                // Preserve lets this one UniTask be awaited by every later OnEnable instead of
                // only once.
                _preload = AudioManager.PreloadAsync(_soundData).Preserve();
                // Set only for this component's own SoundData. The shared library preload is never
                // released here.
                _ownsClips = true;
            }
        }

        private async void OnEnable()
        {
            var gen = ++_gen;
            await (_ownsClips
                ? _preload
                : AudioManager.PreloadLibraryAsync());
            // Stops here if a disable arrived during the load and moved the generation on, or if
            // the component was destroyed or deactivated meanwhile.
            if (gen != _gen || this == null || !isActiveAndEnabled) return;
            var data = _soundData != null ? _soundData
                : (AudioManager.Library != null
                    ? AudioManager.Library.Get(_sound) : null);
            if (data == null) return;
            _handle = AudioManager.PlayLoopingSound(_source, data, 0f);
        }

        private void OnDisable()
        {
            _gen++; // cancels a still-loading start
            _handle?.Stop(0.2f);
            _handle = null;
        }

        private void OnDestroy()
        {
            // Only release the clips this component preloaded itself.
            if (_ownsClips) AudioManager.ReleaseClips(_soundData);
        }

        /// <summary>
        /// The emitter is a 3D loop by definition: force it regardless of what
        /// the inspector says, and keep it from playing on awake.
        /// </summary>
        private static void Enforce3DLoop(AudioSource src)
        {
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.dopplerLevel = 0f;
        }
    }
}
