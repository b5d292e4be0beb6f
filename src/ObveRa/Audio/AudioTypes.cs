using UnityEngine;
using UnityEngine.AddressableAssets;

namespace ObveRa.Audio
{
    /// <summary>The mixer channel a sound plays on; each has its own volume and mute.</summary>
    public enum AudioType
    {
        SFX,
        Music,
        UISfx,
        Fart
    }

    /// <summary>Sounds the AudioLibrary maps to SoundData assets.</summary>
    public enum CommonSound
    {
        ButtonClick,
        BoatCrash,
        BumpMaterial,
        BumpSoil,
        BumpStone,
        Checkpoint,
        DoorCreak,
        FlowingWater,
        NotificationBadAlert,
        NotificationGoodAlert
    }

    /// <summary>Tracks the AudioLibrary maps to MusicData assets.</summary>
    public enum CommonMusic
    {
        MainMenu,
        Gameplay
    }

    /// <summary>A sound effect: one of several clips picked at random, played at a pitch in a random range.</summary>
    [CreateAssetMenu(menuName = "ObveRa/Audio/Sound Data", order = 11)]
    public class SoundData : AudioData
    {
        [SerializeField] private AudioClipReference[] clipReferences;
        [SerializeField] private float pitch = 1f;
        [Tooltip("The pitch varies by up to this much either way on each play.")]
        [Range(0f, 1f)]
        [SerializeField] private float pitchVariation;

        public AudioClipReference[] ClipReferences => clipReferences;

        public float GetPitch() => pitchVariation > 0f ? pitch + Random.Range(-pitchVariation, pitchVariation) : pitch;
    }

    /// <summary>A music track: one clip, its pitch, and whether it loops.</summary>
    [CreateAssetMenu(menuName = "ObveRa/Audio/Music Data", order = 12)]
    public class MusicData : AudioData
    {
        [SerializeField] private AudioClipReference clipReference;
        [SerializeField] private float pitch = 1f;
        [SerializeField] private bool loop = true;

        public AudioClipReference ClipReference => clipReference;
        public float Pitch => pitch;
        public bool Loop => loop;

        protected override AudioType DefaultAudioType => AudioType.Music;
    }

    /// <summary>A looping sound started by AudioManager.PlayLoopingSound; the caller stops or bends it through here.</summary>
    public class SoundHandle
    {
        public AudioSource Source;
        public SoundData Data;
        public float VolumeMultiplier;
        public bool Pooled;
        public bool Active;
        public bool Stopping;

        public void Stop(float fadeDuration = 0f) => AudioManager.StopLoop(this, fadeDuration);
        public void SetVolume(float multiplier, float fadeDuration = 0f) => AudioManager.SetLoopVolume(this, multiplier, fadeDuration);
        public void SetPitch(float pitch) => AudioManager.SetLoopPitch(this, pitch);
    }

    [System.Serializable]
    public class SoundDataReference : AssetReferenceT<SoundData>
    {
        public SoundDataReference(string guid) : base(guid) { }
    }

    [System.Serializable]
    public class MusicDataReference : AssetReferenceT<MusicData>
    {
        public MusicDataReference(string guid) : base(guid) { }
    }

    [System.Serializable]
    public struct CommonSoundEntry
    {
        public CommonSound type;
        public SoundDataReference _dataReference;
    }

    [System.Serializable]
    public struct CommonMusicEntry
    {
        public CommonMusic type;
        public MusicDataReference _dataReference;
    }
}
