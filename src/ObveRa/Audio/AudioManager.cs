/*
 * Plays sound effects, looping sounds and music through AudioSources it creates under itself, and
 * it only plays clips that are already in its cache. At Awake, or when PreloadLibraryAsync is
 * first awaited, it loads an AudioLibrary and preloads every entry's clips into a cache keyed by
 * AudioData and counted by references. All one-shots share one SFX source. Loops run on pooled
 * sources tracked by SoundHandle objects, and music alternates between two sources so tracks can
 * cross-fade. Static master, channel-volume and mute settings feed one effective-volume formula,
 * and each change re-targets live music and loops with short DOTween fades.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using DG.Tweening;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Utils;

namespace ObveRa.Audio
{
    /// <summary>
    /// Singleton audio manager supporting async pooled SFX and two music sources.
    /// </summary>
    public class AudioManager : Singleton<AudioManager>
    {
        [Tooltip("Addressable reference to the AudioLibrary that maps CommonSound/CommonMusic enums to SoundData/MusicData assets. Loaded automatically at Awake.")]
        [SerializeField] private AudioLibraryReference _libraryReference;
        [Tooltip("When true, the AudioLibrary and all its clips are preloaded automatically at Awake. Disable to control loading yourself (e.g. bulk-load during a loading screen via PreloadLibraryAsync) — keeps boot light when reducing initial size.")]
        [SerializeField] private bool _preloadOnAwake = true;

        /// <summary>
        /// Null until the library asset has loaded, and it stays null when the reference is missing
        /// or invalid or the Addressable load fails. While it is null, every CommonSound and
        /// CommonMusic overload returns without playing.
        /// </summary>
        private AudioLibrary _library;
        /// <summary>
        /// Every PlaySound call that does not pass its own source uses this one source, so a pitch
        /// set by one call stays on the source for the next one.
        /// </summary>
        private AudioSource _sfxSource;
        private AudioSource _musicSourceA;
        private AudioSource _musicSourceB;
        /// <summary>
        /// These two always point at Music_A and Music_B in some order. A cross-fade swaps them, so
        /// the incoming track becomes the active one.
        /// </summary>
        private AudioSource _activeMusicSource;
        private AudioSource _inactiveMusicSource;
        /// <summary>
        /// Set by PlayMusicInternal and cleared at once by StopMusicInternal. The fade, mute and
        /// live-volume paths do nothing while it is null.
        /// </summary>
        private MusicData _currentMusicData;
        private AsyncOperationHandle<AudioLibrary> _libraryHandle;
        /// <summary>
        /// AsyncOperationHandle is a struct, so this flag records whether _libraryHandle was ever
        /// assigned before OnDestroy releases it. It stays false on the direct-reference load path.
        /// </summary>
        private bool _libraryHandleStarted;
        /// <summary>
        /// Created once and then shared by boot and PreloadLibraryAsync, so later callers join the
        /// running load instead of starting a second one.
        /// </summary>
        private UniTaskCompletionSource _libraryReadyTcs;
        private bool _libraryReadyStarted;

        /// <summary>
        /// Holds every loop from StartLoop until RecycleLoop removes it, including loops that are
        /// still fading out.
        /// </summary>
        private readonly List<SoundHandle> _activeLoops = new List<SoundHandle>();
        /// <summary>
        /// Holds only sources this manager created for loops. Destroyed entries are skipped when
        /// they are popped.
        /// </summary>
        private readonly Stack<AudioSource> _freeLoopSources = new Stack<AudioSource>();

        /// <summary>
        /// Music volume and pitch multipliers driven by the Fade methods. Both reset to 1 whenever
        /// a track starts or stops.
        /// </summary>
        private float _volumeMultiplier = 1f;
        private float _pitchMultiplier = 1f;

        // Clips are cached per AudioData asset as a slot array parallel to the data's ClipReferences.
        // RefCount counts preloads of the same data; releasing decrements it, and the clip handles are
        // freed once it reaches zero (deferred until an in-flight load completes).
        private sealed class ClipCacheEntry
        {
            /// <summary>
            /// Has one slot per clip reference. A slot stays null when its reference is invalid or
            /// its load failed. The array itself stays null when the data has no usable references.
            /// </summary>
            public AudioClip[] Clips;
            /// <summary>
            /// Holds every Addressable handle started for this entry, failed ones included, so
            /// releasing the entry frees all of them.
            /// </summary>
            public List<AsyncOperationHandle<AudioClip>> Handles;
            public int RefCount;
            /// <summary>
            /// Set once every slot has been attempted, whether or not each load succeeded.
            /// </summary>
            public bool IsLoaded;
            /// <summary>
            /// Set when the count reaches zero during a load. LoadEntryAsync then frees the entry
            /// when the load finishes, unless a new preload clears the flag first.
            /// </summary>
            public bool PendingRelease;
        }
        private readonly Dictionary<AudioData, ClipCacheEntry> _clipCache = new Dictionary<AudioData, ClipCacheEntry>();

        public static event Action<float> OnMasterVolumeChanged;
        public static event Action<AudioType, float> OnVolumeChanged;
        public static event Action<AudioType, bool> OnMuteChanged;

        protected override bool PersistAcrossScenes => true;

        // Cross-scene audio channel state, keyed by AudioType. Static on purpose: the volume/mute
        // properties can be read and set before this instance exists and survive scene reloads.
        // A channel with no stored volume uses a multiplier of 1. The master volume multiplies
        // every channel's effective volume.
        private static float _masterVolume = 1f;
        /// <summary>
        /// Holds only channels that were set explicitly. GetVolume treats every other channel as 1.
        /// </summary>
        private static readonly Dictionary<AudioType, float> _typeVolumes = new Dictionary<AudioType, float>();
        private static readonly HashSet<AudioType> _typeMuted = new HashSet<AudioType>();

        /// <summary>Sets the global master volume (0–1). Applied to all sources.</summary>
        public static void SetMasterVolume(float volume)
        {
            // The value is clamped before the comparison, so 1.2 becomes 1. Approximately then
            // skips the event and the fades when the stored value would not change.
            volume = Mathf.Clamp01(volume);
            if (!Mathf.Approximately(_masterVolume, volume))
            {
                _masterVolume = volume;
                OnMasterVolumeChanged?.Invoke(volume);
                UpdateLiveMusicVolume();
                // Null re-targets loops of every channel, because the master volume scales them
                // all.
                UpdateLiveLoopVolumes(null);
            }
        }

        public static float MasterVolume => _masterVolume;

        /// <summary>
        /// Null until the library finishes loading, and null while no instance exists.
        /// </summary>
        public static AudioLibrary Library
            => Instance != null ? Instance._library : null;

        /// <summary>The current music volume multiplier set by FadeMusicVolume (1 when no instance).</summary>
        public static float MusicVolumeMultiplier
            => Instance != null ? Instance._volumeMultiplier : 1f;

        /// <summary>The current music pitch multiplier set by FadeMusicPitch (1 when no instance).</summary>
        public static float MusicPitchMultiplier
            => Instance != null ? Instance._pitchMultiplier : 1f;

        /// <summary>Returns the current player-chosen volume multiplier for a channel (1 when unset).</summary>
        public static float GetVolume(AudioType type)
            => _typeVolumes.TryGetValue(type, out float volume) ? volume : 1f;

        /// <summary>Sets the multiplier for a channel (0–1). Applied to the music loop and to every
        /// live loop tagged with that type.</summary>
        public static void SetVolume(AudioType type, float volume)
        {
            volume = Mathf.Clamp01(volume);
            // The comparison goes through GetVolume, so setting 1 on a channel that was never set
            // stores nothing and fires no event.
            if (!Mathf.Approximately(GetVolume(type), volume))
            {
                _typeVolumes[type] = volume;
                OnVolumeChanged?.Invoke(type, volume);
                // Only the Music channel touches the music source. Every channel still re-targets
                // the live loops tagged with it.
                if (type == AudioType.Music) UpdateLiveMusicVolume();
                UpdateLiveLoopVolumes(type);
            }
        }

        public static bool IsMuted(AudioType type)
            => _typeMuted.Contains(type);

        /// <summary>Mutes/unmutes a channel. Muting an SFX silences live ambience loops; muting
        /// music sticks for the next game's music loop.</summary>
        public static void SetMute(AudioType type, bool muted)
        {
            // Only a real change edits the set, fires OnMuteChanged and re-targets live audio.
            if (_typeMuted.Contains(type) != muted)
            {
                if (muted) _typeMuted.Add(type);
                else _typeMuted.Remove(type);
                OnMuteChanged?.Invoke(type, muted);
                if (type == AudioType.Music) UpdateLiveMusicVolume();
                UpdateLiveLoopVolumes(type);
            }
        }
        /// <summary>The currently playing game music — NOT stopped by StopAllLoops.</summary>
        public static MusicData CurrentMusic => Instance != null ? Instance._currentMusicData : null;

        protected override void Awake()
        {
            base.Awake();
            // Only the instance the base class keeps as the singleton creates sources and starts
            // loading. Any other instance returns with nothing set up.
            if (Instance != this) return;

            _sfxSource = CreateSource("SFX");
            _musicSourceA = CreateSource("Music_A");
            _musicSourceB = CreateSource("Music_B");
            // Music_A starts as the active source. From then on only PlayMusicInternal's
            // cross-fade swaps the two.
            _activeMusicSource = _musicSourceA;
            _inactiveMusicSource = _musicSourceB;

            // With preloading off, nothing loads until PreloadLibraryAsync is awaited. Until then,
            // library lookups return nothing and direct SoundData plays warn that the clip is not
            // preloaded.
            if (_preloadOnAwake)
                InitializeAsync().Forget();
        }

        protected override void OnDestroy()
        {
            // Kill tweens by ID
            DOTween.Kill(PitchTweenId);
            DOTween.Kill(VolumeTweenId);

            // Kill tweens on all managed AudioSources
            if (_musicSourceA != null) DOTween.Kill(_musicSourceA);
            if (_musicSourceB != null) DOTween.Kill(_musicSourceB);
            // Kills fades still running on loop sources, including fade-outs that would otherwise
            // recycle into this manager as it goes away.
            for (int i = 0; i < _activeLoops.Count; i++)
            {
                AudioSource src = _activeLoops[i].Source;
                if (src != null) DOTween.Kill(src);
            }

            // Release clip handles for all cached entries
            foreach (var entry in _clipCache.Values)
            {
                // Entries filled by direct GUID loads keep an empty handle list, so they have
                // nothing to release here.
                if (entry.Handles == null) continue;
                for (int h = 0; h < entry.Handles.Count; h++)
                {
                    // Frees every cached clip handle whatever its RefCount, so outstanding
                    // preloads end with the manager.
                    if (entry.Handles[h].IsValid()) Addressables.Release(entry.Handles[h]);
                }
            }
            _clipCache.Clear();

            // Library load handle
            if (_library != null) _library.Release();
            // The release is guarded by the started flag because a default handle is not valid to
            // release.
            if (_libraryHandleStarted && _libraryHandle.IsValid()) Addressables.Release(_libraryHandle);

            base.OnDestroy();
        }

        /// <summary>
        /// Fixed IDs let any method kill the running music pitch or volume tween without holding a
        /// reference to it.
        /// </summary>
        private const string PitchTweenId  = "GM_MusicPitch";
        private const string VolumeTweenId = "GM_MusicVolume";

        /// <summary>Smoothly fades the music pitch to <paramref name="multiplier"/> over <paramref name="duration"/> seconds.
        /// Can be called repeatedly — each call kills the previous pitch tween and starts from the current value.</summary>
        public static void FadeMusicPitch(float multiplier, float duration)
        {
            AudioManager inst = Instance;
            // With no current track, the call does nothing and the requested multiplier is not
            // stored.
            if (inst == null || inst._currentMusicData == null) return;
            // The floor keeps pitch above zero, so a request of 0 becomes 0.01.
            multiplier = Mathf.Max(0.01f, multiplier);
            DOTween.Kill(PitchTweenId);
            // The final pitch is the data's pitch times the multiplier. For example, 1.2 × 0.5
            // gives 0.6.
            if (duration <= 0f) { inst._pitchMultiplier = multiplier; inst._activeMusicSource.pitch = inst._currentMusicData.Pitch * multiplier; return; }
            DOTween.To(() => inst._pitchMultiplier, v =>
            {
                inst._pitchMultiplier = v;
                // The track is rechecked on every step because StopMusic can clear it while the
                // tween runs. SetLink ends the tween if the source's GameObject is destroyed.
                if (inst._currentMusicData != null) inst._activeMusicSource.pitch = inst._currentMusicData.Pitch * v;
            }, multiplier, duration).SetLink(inst._activeMusicSource.gameObject).SetId(PitchTweenId);
        }

        /// <summary>Smoothly returns the music pitch to its default (1×) over <paramref name="duration"/> seconds.</summary>
        public static void ResetMusicPitch(float duration) => FadeMusicPitch(1f, duration);

        /// <summary>Smoothly raises or lowers music volume to <paramref name="multiplier"/> over <paramref name="duration"/> seconds.
        /// Can be combined with <see cref="FadeMusicPitch"/> — both tweens run independently.
        /// Can be called repeatedly — each call kills the previous volume tween and starts from the current value.</summary>
        public static void FadeMusicVolume(float multiplier, float duration)
        {
            AudioManager inst = Instance;
            if (inst == null || inst._currentMusicData == null) return;
            // Only negative values are clamped. A multiplier above 1 can push the source volume
            // past the channel's effective level.
            multiplier = Mathf.Max(0f, multiplier);
            DOTween.Kill(VolumeTweenId);
            // Also kills fades on the source itself, such as a track fade-in or a 0.2-second
            // settings fade, so this multiplier tween alone drives the volume.
            DOTween.Kill(inst._activeMusicSource);
            // For example, data volume 1, channel 0.5, master 1 and multiplier 0.5 give a source
            // volume of 0.25.
            if (duration <= 0f) { inst._volumeMultiplier = multiplier; inst._activeMusicSource.volume = ComputeEffectiveVolume(inst._currentMusicData) * multiplier; return; }
            DOTween.To(() => inst._volumeMultiplier, v =>
            {
                inst._volumeMultiplier = v;
                if (inst._currentMusicData != null) inst._activeMusicSource.volume = ComputeEffectiveVolume(inst._currentMusicData) * v;
            }, multiplier, duration).SetId(VolumeTweenId).SetLink(inst._activeMusicSource.gameObject);
        }

        /// <summary>Smoothly returns music volume to its default (1×) over <paramref name="duration"/> seconds.</summary>
        public static void ResetMusicVolume(float duration) => FadeMusicVolume(1f, duration);

        private static float ComputeEffectiveVolume(AudioData data)
        {
            // Mute overrides every stored volume for that channel.
            if (_typeMuted.Contains(data.AudioType)) return 0f;
            // For example, data volume 0.8, channel 0.5 and master 0.5 give 0.8 × 0.5 × 0.5 = 0.2.
            return data.Volume * GetVolume(data.AudioType) * _masterVolume;
        }

        // Mute or master 0 silences the channel. Where we can bail without doing the playback work
        // we do (saves a clip pick); the rest fall out of ComputeEffectiveVolume = 0.
        private static bool IsPlaybackBlocked(AudioData data)
            => _typeMuted.Contains(data.AudioType) || _masterVolume <= 0f;

        #region Loop playback (PlayLoopingSound / PlayFadeInSound)

        private SoundHandle StartLoop(AudioSource source, SoundData data, AudioClip clip, bool pooled, float fadeDuration)
        {
            // Clears fades left on a pooled or caller-supplied source so they cannot fight the new
            // loop.
            DOTween.Kill(source);
            source.clip = clip;
            source.loop = true;
            // Pitch comes from the data alone. The music pitch multiplier does not apply here, and
            // only SetLoopPitch changes it later.
            source.pitch = data.GetPitch();
            // The target already folds in mute and channel volume. A loop started while muted
            // plays at 0, and a later unmute fades it up through UpdateLiveLoopVolumes.
            float target = ComputeEffectiveVolume(data);
            source.volume = fadeDuration > 0f ? 0f : target;
            source.Play();

            SoundHandle handle = new SoundHandle
            {
                Source = source,
                Data = data,
                VolumeMultiplier = 1f,
                Pooled = pooled,
                Active = true,
                Stopping = false,
            };
            // Registering the loop makes it reachable for channel changes, StopAllLoops and
            // OnDestroy.
            _activeLoops.Add(handle);

            if (fadeDuration > 0f)
                source.DOFade(target, fadeDuration).SetLink(source.gameObject);

            return handle;
        }

        private AudioSource AcquireLoopSource()
        {
            // Unity reports destroyed sources as null, so they are discarded until a live one
            // turns up or the stack runs out.
            while (_freeLoopSources.Count > 0)
            {
                AudioSource src = _freeLoopSources.Pop();
                if (src != null) return src;
            }
            return CreateSource("Loop");
        }

        /// <summary>
        /// The handle's own multiplier scales the channel result. For example, an effective volume
        /// of 0.2 with a multiplier of 0.5 gives 0.1.
        /// </summary>
        private static float EffectiveLoopVolume(SoundHandle h)
            => ComputeEffectiveVolume(h.Data) * h.VolumeMultiplier;

        internal static void StopLoop(SoundHandle handle, float fadeDuration)
        {
            AudioManager inst = Instance;
            // The Stopping flag turns a second Stop during a fade-out into a no-op, so the recycle
            // runs only once.
            if (inst == null || handle == null || !handle.Active || handle.Stopping) return;
            // When the source is already destroyed, only the bookkeeping is done.
            if (handle.Source == null) { inst.RecycleLoop(handle); return; }

            DOTween.Kill(handle.Source);

            if (fadeDuration > 0f)
            {
                // Marked before the fade starts, so SetLoopVolume and UpdateLiveLoopVolumes leave
                // the fade-out alone.
                handle.Stopping = true;
                handle.Source.DOFade(0f, fadeDuration).SetLink(handle.Source.gameObject)
                    .OnComplete(() => inst.RecycleLoop(handle));
            }
            else
            {
                inst.RecycleLoop(handle);
            }
        }

        private void RecycleLoop(SoundHandle handle)
        {
            AudioSource src = handle.Source;
            if (src != null)
            {
                DOTween.Kill(src);
                src.Stop();
                src.clip = null;
                // Only manager-created sources go back to the pool. Caller-owned sources are
                // stopped and cleared, then left to the caller.
                if (handle.Pooled) _freeLoopSources.Push(src);
            }
            handle.Active = false;
            handle.Stopping = false;
            // With Source cleared and Active false, later calls on this handle return early.
            handle.Source = null;
            _activeLoops.Remove(handle);
        }

        internal static void SetLoopVolume(SoundHandle handle, float multiplier, float fadeDuration)
        {
            // Stopping loops are ignored, so a volume change cannot cancel a fade-out in progress.
            if (handle == null || !handle.Active || handle.Stopping || handle.Source == null) return;
            // The multiplier is stored before the target is computed, and later channel re-targets
            // keep using it.
            handle.VolumeMultiplier = Mathf.Max(0f, multiplier);
            float target = EffectiveLoopVolume(handle);
            DOTween.Kill(handle.Source);
            if (fadeDuration > 0f)
                handle.Source.DOFade(target, fadeDuration).SetLink(handle.Source.gameObject);
            else
                handle.Source.volume = target;
        }

        internal static void SetLoopPitch(SoundHandle handle, float pitch)
        {
            // No Stopping check here, so pitch can still change during a fade-out. The value is
            // applied as given, with no clamp and no data pitch.
            if (handle == null || !handle.Active || handle.Source == null) return;
            handle.Source.pitch = pitch;
        }

        private static void UpdateLiveLoopVolumes(AudioType? type)
        {
            AudioManager inst = Instance;
            if (inst == null) return;
            for (int i = 0; i < inst._activeLoops.Count; i++)
            {
                SoundHandle h = inst._activeLoops[i];
                // Loops fading out keep their fade to 0. Destroyed sources are skipped.
                if (h.Stopping || h.Source == null) continue;
                // When a type is given, only loops whose data belongs to that channel are
                // re-targeted.
                if (type.HasValue && h.Data.AudioType != type.Value) continue;
                float v = EffectiveLoopVolume(h);
                DOTween.Kill(h.Source);
                // A short 0.2-second fade smooths slider changes instead of stepping the level.
                h.Source.DOFade(v, 0.2f).SetLink(h.Source.gameObject);
            }
        }

        #endregion

        #region Action targets (static API for UAS actions)

        /// <summary>Plays a looping sound on a pooled SFX voice. Call <see cref="SoundHandle.Stop"/>
        /// to end it. Returns null if the clip isn't preloaded.</summary>
        public static SoundHandle PlayLoopingSound(SoundData data, float fadeDuration = 0f)
        {
            AudioManager inst = Instance;
            // Unlike PlaySound, there is no mute check here, so a muted channel still starts the
            // loop, silently.
            if (inst == null || data == null) return null;
            // One clip is picked at start, and the loop repeats that clip until it stops.
            AudioClip clip = inst.PickRandomCachedClipInstance(data);
            if (clip == null) { WarnNotPreloaded(data); return null; }
            AudioSource source = inst.AcquireLoopSource();
            // Passing true lets RecycleLoop return this source to the pool.
            return inst.StartLoop(source, data, clip, true, fadeDuration);
        }

        public static SoundHandle PlayLoopingSound(CommonSound sound, float fadeDuration = 0f)
        {
            AudioManager inst = Instance;
            if (inst == null || inst._library == null) return null;
            SoundData data = inst._library.Get(sound);
            if (data == null) return null;
            return PlayLoopingSound(data, fadeDuration);
        }

        /// <summary>Plays a looping sound on a specific AudioSource. Call <see cref="SoundHandle.Stop"/> to end it.
        /// Returns null if the clip isn't preloaded. The source is not pooled and won't be recycled.</summary>
        public static SoundHandle PlayLoopingSound(AudioSource source, SoundData data, float fadeDuration = 0f)
        {
            AudioManager inst = Instance;
            if (inst == null || source == null || data == null) return null;
            AudioClip clip = inst.PickRandomCachedClipInstance(data);
            if (clip == null) { WarnNotPreloaded(data); return null; }
            // Passing false keeps the caller's source out of the pool when the loop ends.
            return inst.StartLoop(source, data, clip, false, fadeDuration);
        }

        public static void StopAllLoops(float fadeDuration = 0f)
        {
            AudioManager inst = Instance;
            if (inst == null) return;
            // The loop runs over a copy because a zero-length fade recycles at once and removes
            // entries from _activeLoops mid-iteration.
            SoundHandle[] snapshot = inst._activeLoops.ToArray();
            foreach (SoundHandle h in snapshot) StopLoop(h, fadeDuration);
        }

        #endregion

        #region Public API

        public static void PlaySound(CommonSound sound)
        {
            AudioManager inst = Instance;
            if (inst == null || inst._library == null) return;
            SoundData data = inst._library.Get(sound);
            if (data != null) PlaySound(data);
        }

        public static void PlaySound(CommonSound sound, float pitch)
        {
            AudioManager inst = Instance;
            if (inst == null || inst._library == null) return;
            SoundData data = inst._library.Get(sound);
            if (data != null) PlaySound(data, pitch);
        }

        public static void PlaySound(SoundData data)
        {
            if (data == null) return;
            // With no instance the source is null, and the inner overload returns.
            PlaySound(Instance?._sfxSource, data, data.GetPitch());
        }

        public static void PlaySound(SoundData data, float pitch)
        {
            if (data == null) return;
            PlaySound(Instance?._sfxSource, data, pitch);
        }

        public static void PlaySound(AudioSource source, SoundData data)
        {
            if (data == null) return;
            PlaySound(source, data, data.GetPitch());
        }

        // Plays a one-shot on the given source; only pre-cached clips play.
        public static void PlaySound(AudioSource source, SoundData data, float pitch)
        {
            // Blocked channels return before a clip is picked, so a muted or master-0 call never
            // logs the preload warning.
            if (source == null || data == null || IsPlaybackBlocked(data)) return;

            AudioClip clip = PickRandomCachedClip(data);
            if (clip == null) { WarnNotPreloaded(data); return; }

            float volume = ComputeEffectiveVolume(data);
            // Catches a zero from the data's own volume or the channel volume, which the blocked
            // check does not cover.
            if (volume <= 0f) return;
            // Pitch is a property of the source, so it also applies to whatever that source plays
            // afterwards.
            source.pitch = pitch;
            source.PlayOneShot(clip, volume);
        }

        public static void PlayMusic(CommonMusic music, float fadeDuration = 1f)
        {
            if (Instance == null || Instance._library == null) return;
            MusicData data = Instance._library.Get(music);
            if (data != null) PlayMusic(data, fadeDuration);
        }

        // PlayMusic plays only pre-cached music; see PreloadLibraryAsync / PreloadAsync.
        public static void PlayMusic(MusicData data, float fadeDuration = 1f)
        {
            if (Instance == null || data == null) return;

            // Music only ever uses cache slot 0.
            AudioClip clip = Instance.GetCachedMusicClip(data);
            if (clip == null) { WarnNotPreloaded(data); return; }

            Instance.PlayMusicInternal(data, clip, fadeDuration);
        }

        public static void StopMusic(float fadeDuration = 1f)
        {
            if (Instance == null) return;
            Instance.StopMusicInternal(fadeDuration);
        }

        #endregion

        #region Internal

        private void PlayMusicInternal(MusicData data, AudioClip clip, float fadeDuration)
        {
            // A track that is already audible is not restarted. A track paused by mute or one that
            // has finished is not isPlaying, so the same data starts it again.
            if (_currentMusicData == data && _activeMusicSource.isPlaying) return;

            // Kill pitch + volume fades so they don't carry over to the new track
            DOTween.Kill(PitchTweenId);
            DOTween.Kill(VolumeTweenId);
            // Both sources lose their fades. The inactive one may still be fading out from an
            // earlier cross-fade and is about to be reused.
            DOTween.Kill(_activeMusicSource);
            DOTween.Kill(_inactiveMusicSource);
            _volumeMultiplier = 1f;
            _pitchMultiplier = 1f;

            float targetVolume = ComputeEffectiveVolume(data);

            // A cross-fade happens only when something is playing and the duration is positive.
            // Otherwise the switch is a hard cut with an optional fade-in.
            if (_activeMusicSource.isPlaying && fadeDuration > 0f)
            {
                // Cross-fade: fade out active, fade in inactive
                AudioSource fadingOut = _activeMusicSource;
                // The outgoing source is captured in a local before the swap. Its completion stops
                // it and drops its clip.
                fadingOut.DOFade(0f, fadeDuration).SetLink(fadingOut.gameObject).OnComplete(() =>
                {
                    fadingOut.Stop();
                    fadingOut.clip = null;
                });

                SetupMusicSource(_inactiveMusicSource, data, clip, 0f);
                _inactiveMusicSource.Play();
                _inactiveMusicSource.DOFade(targetVolume, fadeDuration).SetLink(_inactiveMusicSource.gameObject);

                (_activeMusicSource, _inactiveMusicSource) = (_inactiveMusicSource, _activeMusicSource);
            }
            else
            {
                // Stopping first makes a zero duration an immediate cut of whatever was playing.
                _activeMusicSource.Stop();
                float initialVolume = fadeDuration > 0f ? 0f : targetVolume;
                SetupMusicSource(_activeMusicSource, data, clip, initialVolume);
                _activeMusicSource.Play();

                if (fadeDuration > 0f)
                    _activeMusicSource.DOFade(targetVolume, fadeDuration).SetLink(_activeMusicSource.gameObject);
            }

            _currentMusicData = data;
            // Runs last so a muted or master-0 channel overrides the fade just started, leaving
            // the new track paused at volume 0.
            ApplyMusicMuteState();
        }

        // A muted music channel, or master 0, silences the active source and pauses it so the
        // track keeps its position until UpdateLiveMusicVolume resumes it.
        private void ApplyMusicMuteState()
        {
            AudioSource source = _activeMusicSource;
            if (source == null) return;
            // The chained assignment sets source.mute and the local flag in one step.
            bool blocked = source.mute = _typeMuted.Contains(AudioType.Music) || _masterVolume <= 0f;
            if (blocked)
            {
                // Kills the multiplier tween and any fade so nothing raises the level while the
                // track is paused.
                DOTween.Kill(VolumeTweenId);
                DOTween.Kill(source);
                source.volume = 0f;
                source.Pause();
            }
        }

        private static void UpdateLiveMusicVolume()
        {
            AudioManager inst = Instance;
            if (inst == null || inst._currentMusicData == null) return;
            AudioSource src = inst._activeMusicSource;
            // While blocked, the method only reapplies the mute and pause. No fade starts.
            if (_typeMuted.Contains(AudioType.Music) || _masterVolume <= 0f) { inst.ApplyMusicMuteState(); return; }
            src.mute = false;
            // Resume a track that was paused by muting; a running volume fade keeps control of the level.
            if (!src.isPlaying && src.clip != null) src.UnPause();
            // A running FadeMusicVolume tween recomputes the effective volume on every step, so
            // the short fade runs only when no such tween is active.
            if (!DOTween.IsTweening(VolumeTweenId))
            {
                // For example, data 0.8, channel 1, master 1 and multiplier 0.5 give a target of
                // 0.4.
                float targetVolume = ComputeEffectiveVolume(inst._currentMusicData) * inst._volumeMultiplier;
                DOTween.Kill(src);
                src.DOFade(targetVolume, 0.2f).SetLink(src.gameObject);
            }
        }

        private void StopMusicInternal(float fadeDuration)
        {
            // A track paused by mute still holds its clip, so it gets past this check and can be
            // stopped.
            if (!_activeMusicSource.isPlaying && _activeMusicSource.clip == null) return;

            DOTween.Kill(PitchTweenId);
            DOTween.Kill(VolumeTweenId);
            DOTween.Kill(_activeMusicSource);
            _volumeMultiplier = 1f;
            _pitchMultiplier = 1f;

            if (fadeDuration > 0f)
            {
                _activeMusicSource.DOFade(0f, fadeDuration).SetLink(_activeMusicSource.gameObject).OnComplete(() =>
                {
                    _activeMusicSource.Stop();
                    _activeMusicSource.clip = null;
                });
            }
            else
            {
                _activeMusicSource.Stop();
                _activeMusicSource.clip = null;
            }

            // Cleared at once rather than after the fade, so CurrentMusic reads null and the Fade
            // methods do nothing during the fade-out.
            _currentMusicData = null;
        }

        private static void SetupMusicSource(AudioSource source, MusicData data, AudioClip clip, float initialVolume)
        {
            source.clip = clip;
            // When Loop is false, the track stops at its end and isPlaying turns false.
            source.loop = data.Loop;
            source.volume = initialVolume;
            // Only the data's base pitch is set. The callers have already reset the multipliers to
            // 1.
            source.pitch = data.Pitch;
        }

        private AudioSource CreateSource(string label)
        {
            var go = new GameObject($"AudioManager_{label}");
            // Each source is parented under the manager, so it shares the manager's GameObject
            // lifetime.
            go.transform.SetParent(transform);
            var source = go.AddComponent<AudioSource>();
            // Playback starts only through explicit calls, never when the object wakes.
            source.playOnAwake = false;
            return source;
        }

        private static void WarnNotPreloaded(AudioData data)
        {
            GameLogger.Warning(
                $"AudioData '{data.name}' is not preloaded. Library entries are preloaded automatically; for external assets call AudioManager.PreloadAsync(data) before playing.",
                "AudioManager");
        }

        #endregion

        #region Preloading

        /// <summary>Loads the AudioLibrary, all its sounds/clips, and every MusicData, and returns once
        /// it is fully resolved. Safe to call any time after Awake — if boot already started loading,
        /// this joins that load rather than duplicating it. Also useful to bulk-load from a settings /
        /// loading screen if you disable <c>_preloadOnAwake</c> to keep boot light.</summary>
        public static UniTask PreloadLibraryAsync()
        {
            AudioManager inst = Instance;
            // With no instance, the returned task is already complete and nothing loads.
            return inst != null ? inst.EnsureLibraryReadyTask() : UniTask.CompletedTask;
        }

        private UniTask EnsureLibraryReadyTask()
        {
            // Later callers get the same task, whether the load was started here or by Awake.
            if (_libraryReadyStarted) return _libraryReadyTcs.Task;
            _libraryReadyStarted = true;
            _libraryReadyTcs = new UniTaskCompletionSource();
            InitializeAsync().Forget();
            return _libraryReadyTcs.Task;
        }

        private async UniTaskVoid InitializeAsync()
        {
            // Awake calls this method directly, so the boot path creates the completion source
            // itself and marks loading as started. A later PreloadLibraryAsync then joins it.
            if (_libraryReadyTcs == null) { _libraryReadyStarted = true; _libraryReadyTcs = new UniTaskCompletionSource(); }
            try
            {
                await LoadLibraryAndEntriesAsync();
                // This also completes when loading returned early for a missing reference or a
                // failed library load. Awaiting callers cannot tell those cases from success.
                _libraryReadyTcs.TrySetResult();
            }
            catch (Exception ex)
            {
                // The failure reaches anyone awaiting PreloadLibraryAsync. Forget leaves no other
                // observer.
                _libraryReadyTcs.TrySetException(ex);
            }
        }

        private async UniTask LoadLibraryAndEntriesAsync()
        {
            // No usable reference means nothing loads, and the ready task still completes
            // normally.
            if (_libraryReference == null || !_libraryReference.RuntimeKeyIsValid()) return;

            // This branch loads assets synchronously by GUID and stores no clip handles. It
            // preloads entries one after another instead of concurrently.
            if (StudyWebAssets.DirectReferences)
            {
                _library = StudyWebAssets.Load<AudioLibrary>(_libraryReference.AssetGUID);
                // Throwing lets InitializeAsync fault the ready task.
                if (!_library) throw new Exception("Biblioteca de audio portatil ausente.");
                await _library.LoadAsync();
                foreach (AudioData data in _library.EnumerateAll())
                    await PreloadInternalAsync(data);
                return;
            }

            _libraryHandle = Addressables.LoadAssetAsync<AudioLibrary>(_libraryReference);
            _libraryHandleStarted = true;
            // The wait polls the handle every frame until the operation finishes.
            await UniTask.WaitUntil(() => _libraryHandle.IsDone);

            if (_libraryHandle.Status != AsyncOperationStatus.Succeeded || _libraryHandle.Result == null)
            {
                GameLogger.Warning("Failed to load AudioLibrary.", "AudioManager");
                return;
            }

            _library = _libraryHandle.Result;
            // The library's own LoadAsync runs before its entries are enumerated.
            await _library.LoadAsync();

            var operations = new List<UniTask>();
            // All entries preload concurrently, and each library entry holds one cache reference.
            foreach (AudioData data in _library.EnumerateAll())
                operations.Add(PreloadInternalAsync(data));

            if (operations.Count > 0)
                await UniTask.WhenAll(operations);
        }

        /// <summary>Preloads a SoundData that lives outside the library (e.g. game-specific sounds).</summary>
        public static UniTask PreloadAsync(SoundData data)
        {
            AudioManager inst = Instance;
            return (inst != null && data != null) ? inst.PreloadInternalAsync(data) : UniTask.CompletedTask;
        }

        /// <summary>Preloads a MusicData that lives outside the library.</summary>
        public static UniTask PreloadAsync(MusicData data)
        {
            AudioManager inst = Instance;
            return (inst != null && data != null) ? inst.PreloadInternalAsync(data) : UniTask.CompletedTask;
        }

        /// <summary>Frees a previously preloaded SoundData.</summary>
        public static void ReleaseClips(SoundData data) => ReleaseClipsForData(data);

        /// <summary>Frees a previously preloaded MusicData.</summary>
        public static void ReleaseClips(MusicData data) => ReleaseClipsForData(data);

        private static void ReleaseClipsForData(AudioData data)
        {
            if (Instance == null || data == null) return;
            if (!Instance._clipCache.TryGetValue(data, out ClipCacheEntry entry)) return;

            // For example, data preloaded by the library and again by a caller has a count of 2.
            // One release leaves it cached, and the second frees it.
            entry.RefCount--;
            if (entry.RefCount <= 0)
            {
                if (!entry.IsLoaded)
                {
                    // A load is still in flight; defer the release until it completes.
                    entry.PendingRelease = true;
                    return;
                }
                // The entry leaves the cache with its handles, so a later play warns until the
                // data is preloaded again.
                ReleaseEntryHandles(entry);
                Instance._clipCache.Remove(data);
            }
        }

        private static void ReleaseEntryHandles(ClipCacheEntry entry)
        {
            if (entry.Handles == null) return;
            for (int i = 0; i < entry.Handles.Count; i++)
            {
                if (entry.Handles[i].IsValid()) Addressables.Release(entry.Handles[i]);
            }
        }

        private UniTask PreloadInternalAsync(AudioData data)
        {
            // Already in cache (loaded or in-flight) — bump refcount and await it being ready.
            if (_clipCache.TryGetValue(data, out ClipCacheEntry existing))
            {
                // Clearing the pending flag means a preload, then a release, then a preload during
                // one load keeps the entry alive.
                existing.RefCount++;
                existing.PendingRelease = false;
                return AwaitEntryLoadedAsync(existing);
            }

            // The entry goes into the cache before loading starts, so a concurrent preload of the
            // same data joins it instead of loading twice.
            var entry = new ClipCacheEntry { Handles = new List<AsyncOperationHandle<AudioClip>>(), RefCount = 1 };
            _clipCache[data] = entry;
            LoadEntryAsync(data, entry).Forget();
            return AwaitEntryLoadedAsync(entry);
        }

        private async UniTask LoadEntryAsync(AudioData data, ClipCacheEntry entry)
        {
            await LoadClipsIntoEntryAsync(data, entry);
            // This runs after every slot has been attempted, and it releases the clips here if
            // their last reference was dropped mid-load.
            entry.IsLoaded = true;
            if (entry.PendingRelease)
            {
                ReleaseEntryHandles(entry);
                _clipCache.Remove(data);
            }
        }

        private static async UniTask AwaitEntryLoadedAsync(ClipCacheEntry entry)
        {
            // The wait polls every frame until LoadEntryAsync marks the entry loaded.
            if (!entry.IsLoaded)
                await UniTask.WaitUntil(() => entry.IsLoaded);
        }

        private async UniTask LoadClipsIntoEntryAsync(AudioData data, ClipCacheEntry entry)
        {
            AudioClipReference[] refs;
            if (data is SoundData sd)
            {
                refs = sd.ClipReferences;
            }
            else if (data is MusicData md)
            {
                // Music gets its single slot only when its reference is valid. Otherwise Clips
                // stays null and GetCachedMusicClip returns null.
                if (md.ClipReference != null && md.ClipReference.RuntimeKeyIsValid())
                {
                    entry.Clips = new AudioClip[1];
                    await LoadClipIntoSlotAsync(md.ClipReference, entry, 0);
                }
                return;
            }
            else return;

            if (refs == null || refs.Length == 0) return;
            entry.Clips = new AudioClip[refs.Length];
            UniTask[] ops = new UniTask[refs.Length];
            // All slots load concurrently, and each slot index keeps its clip aligned with its
            // reference.
            for (int i = 0; i < refs.Length; i++) ops[i] = LoadClipIntoSlotAsync(refs[i], entry, i);
            await UniTask.WhenAll(ops);
        }

        private async UniTask LoadClipIntoSlotAsync(AudioClipReference reference, ClipCacheEntry entry, int slot)
        {
            if (reference == null || !reference.RuntimeKeyIsValid()) return;
            if (StudyWebAssets.DirectReferences)
            {
                entry.Clips[slot] = StudyWebAssets.Load<AudioClip>(reference.AssetGUID);
                await EnsureAudioDataLoadedAsync(entry.Clips[slot]);
                return;
            }

            AsyncOperationHandle<AudioClip> handle = Addressables.LoadAssetAsync<AudioClip>(reference);
            // The handle is added before the await, so OnDestroy can release it even while it is
            // still in flight.
            entry.Handles.Add(handle);
            await UniTask.WaitUntil(() => handle.IsDone);
            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                entry.Clips[slot] = handle.Result;
                await EnsureAudioDataLoadedAsync(handle.Result);
            }
            else
            {
                // A failed slot stays null, and PickFrom skips over it.
                GameLogger.Warning("Failed to load Addressable AudioClip.", "AudioManager");
            }
        }

        private static async UniTask EnsureAudioDataLoadedAsync(AudioClip clip)
        {
            if (clip == null || clip.loadState == AudioDataLoadState.Loaded) return;
            // A load is started only if one is not already running, which avoids a second request
            // for the same clip.
            if (clip.loadState != AudioDataLoadState.Loading) clip.LoadAudioData();
            // The wait ends on Loaded or Failed. A clip that failed to load is still kept in its
            // slot.
            await UniTask.WaitUntil(() => clip.loadState != AudioDataLoadState.Loading);
        }

        // Picks a random non-null clip from the cached entry; null when the data isn't preloaded
        // or has no clips.
        private AudioClip PickRandomCachedClipInstance(SoundData data)
        {
            if (!_clipCache.TryGetValue(data, out ClipCacheEntry entry)) return null;
            return PickFrom(entry.Clips);
        }

        private static AudioClip PickRandomCachedClip(SoundData data)
        {
            if (Instance == null) return null;
            return Instance.PickRandomCachedClipInstance(data);
        }

        private AudioClip GetCachedMusicClip(MusicData data)
        {
            if (!_clipCache.TryGetValue(data, out ClipCacheEntry entry)) return null;
            // A music entry with no clips counts as not preloaded.
            if (entry.Clips == null || entry.Clips.Length == 0) return null;
            return entry.Clips[0];
        }

        private static AudioClip PickFrom(AudioClip[] clips)
        {
            if (clips == null || clips.Length == 0) return null;
            int nonNull = 0;
            for (int i = 0; i < clips.Length; i++) if (clips[i] != null) nonNull++;
            // Returning here lets the probe below assume at least one clip exists.
            if (nonNull == 0) return null;
            // With a single slot, that slot must be the non-null one.
            if (clips.Length == 1) return clips[0];
            // The probe starts at a random slot and walks forward, wrapping around. For [a, null,
            // c], a start of 1 returns c and a start of 0 returns a, so c is picked two times in
            // three.
            int start = UnityEngine.Random.Range(0, clips.Length);
            for (int i = 0; i < clips.Length; i++)
            {
                AudioClip c = clips[(start + i) % clips.Length];
                if (c != null) return c;
            }
            return null;
        }

        #endregion
    }
}
