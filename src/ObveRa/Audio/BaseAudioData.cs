using UnityEngine;
using UnityEngine.AddressableAssets;

namespace ObveRa.Audio
{
    /// <summary>
    /// Serializable so fields of this type show in the inspector and only accept AudioClip assets.
    /// </summary>
    [System.Serializable]
    public class AudioClipReference : AssetReferenceT<AudioClip>
    {
        public AudioClipReference(string guid) : base(guid)
        {
        }
    }

    public abstract class AudioData : ScriptableObject
    {
        // Each concrete data type states only its default type; the serialized field
        // stays here so every subclass keeps its inherited editor field and serialized value.
        [SerializeField] private AudioType audioType;

        public AudioType AudioType => audioType;
        public float Volume => volume;

        protected virtual AudioType DefaultAudioType => AudioType.SFX;

        /// <summary>
        /// Unity calls Reset in the editor when the asset is created or reset. Subclasses change
        /// the starting type by overriding DefaultAudioType, not this method.
        /// </summary>
        protected virtual void Reset()
        {
            audioType = DefaultAudioType;
        }

        /// <summary>
        /// [Range] clamps only inspector input to 0..1; the default of 1 is full volume.
        /// </summary>
        [Range(0f, 1f)]
        [SerializeField] private float volume = 1f;
    }
}
