/*
 * Maps sound and music enum values to their data assets, loading each configured entry either
 * directly through StudyWebAssets or asynchronously through Addressables. LoadAsync starts one
 * load per entry with a valid key and waits for all of them. The Get overloads return null until
 * the matching load has filled its map. Addressables handles are kept so that Release can free
 * them and reset the library for another load.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using ObveRa.Utils;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace ObveRa.Audio
{
    [CreateAssetMenu(menuName = "ObveRa/Audio/Audio Library", order = 10)]
    public class AudioLibrary : ScriptableObject
    {
        [Header("Sound Effects")]
        [SerializeField] private CommonSoundEntry[] soundEntries;

        [Header("Music")]
        [SerializeField] private CommonMusicEntry[] musicEntries;

        /// <summary>
        /// NonSerialized keeps this runtime load state out of the saved asset, so each session
        /// starts unloaded.
        /// </summary>
        [System.NonSerialized] private List<AsyncOperationHandle> _entryHandles;
        [System.NonSerialized] private bool _loaded;

        private readonly Dictionary<CommonSound, SoundData> _soundMap = new();
        private readonly Dictionary<CommonMusic, MusicData> _musicMap = new();

        public SoundData Get(CommonSound sound)
        {
            // When the key is missing, TryGetValue leaves data at its default of null, so an
            // unconfigured, unloaded or failed type returns null instead of throwing.
            _soundMap.TryGetValue(sound, out var data);
            return data;
        }

        public MusicData Get(CommonMusic music)
        {
            _musicMap.TryGetValue(music, out var data);
            return data;
        }

        /// <summary>
        /// Yields all sounds first, then all music. Null values are skipped because a
        /// direct-reference load stores whatever StudyWebAssets.Load returns without checking it.
        /// </summary>
        public IEnumerable<AudioData> EnumerateAll()
        {
            foreach (var data in _soundMap.Values)
            {
                if (data != null)
                    yield return data;
            }

            foreach (var data in _musicMap.Values)
            {
                if (data != null)
                    yield return data;
            }
        }

        public async UniTask LoadAsync()
        {
            if (_loaded) return;
            // The flag is set before any await, so a second call made during loading returns at
            // once without waiting for the first call's loads to finish.
            _loaded = true;
            _entryHandles ??= new List<AsyncOperationHandle>();

            var tasks = new List<UniTask>();

            if (soundEntries != null)
            {
                for (int i = 0; i < soundEntries.Length; i++)
                {
                    var entry = soundEntries[i];
                    // Entries with no reference or an invalid runtime key are skipped without a
                    // warning, so their type never gets a map entry.
                    if (entry._dataReference == null || !entry._dataReference.RuntimeKeyIsValid())
                        continue;

                    tasks.Add(LoadSoundEntryAsync(entry.type, entry._dataReference));
                }
            }

            if (musicEntries != null)
            {
                for (int i = 0; i < musicEntries.Length; i++)
                {
                    var entry = musicEntries[i];
                    if (entry._dataReference == null || !entry._dataReference.RuntimeKeyIsValid())
                        continue;

                    tasks.Add(LoadMusicEntryAsync(entry.type, entry._dataReference));
                }
            }

            // Every load is started before this wait, so the loads overlap. A failed Addressables
            // load only logs a warning and does not fail the batch.
            if (tasks.Count > 0)
                await UniTask.WhenAll(tasks);
        }

        private async UniTask LoadSoundEntryAsync(CommonSound type, SoundDataReference reference)
        {
            if (StudyWebAssets.DirectReferences)
            {
                // The direct path finishes synchronously and adds no handle, so Release only
                // clears this map entry.
                _soundMap[type] = StudyWebAssets.Load<SoundData>(reference.AssetGUID);
                await UniTask.CompletedTask;
                return;
            }

            var handle = Addressables.LoadAssetAsync<SoundData>(reference);
            // The handle is recorded before the await, so Release can still free it if the load is
            // unfinished or has failed.
            _entryHandles.Add(handle);
            await UniTask.WaitUntil(() => handle.IsDone);

            if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result != null)
            {
                _soundMap[type] = handle.Result;
            }
            else
            {
                GameLogger.Warning($"Failed to load SoundData for {type}.", nameof(AudioLibrary));
            }
        }

        private async UniTask LoadMusicEntryAsync(CommonMusic type, MusicDataReference reference)
        {
            if (StudyWebAssets.DirectReferences)
            {
                _musicMap[type] = StudyWebAssets.Load<MusicData>(reference.AssetGUID);
                await UniTask.CompletedTask;
                return;
            }

            // Follows the same handle rules as the sound loader.
            var handle = Addressables.LoadAssetAsync<MusicData>(reference);
            _entryHandles.Add(handle);
            await UniTask.WaitUntil(() => handle.IsDone);

            if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result != null)
            {
                _musicMap[type] = handle.Result;
            }
            else
            {
                GameLogger.Warning($"Failed to load MusicData for {type}.", nameof(AudioLibrary));
            }
        }

        public void Release()
        {
            if (_entryHandles != null)
            {
                for (int i = 0; i < _entryHandles.Count; i++)
                {
                    var handle = _entryHandles[i];
                    // IsValid skips handles that are no longer valid, so Release is not called on
                    // them.
                    if (handle.IsValid())
                        Addressables.Release(handle);
                }
                _entryHandles.Clear();
            }

            _soundMap.Clear();
            _musicMap.Clear();
            // Clearing the flag lets the next LoadAsync reload every entry from scratch.
            _loaded = false;
        }
    }

    /// <summary>
    /// This typed reference lets serialized fields point at an AudioLibrary asset by its GUID.
    /// </summary>
    [System.Serializable]
    public class AudioLibraryReference : AssetReferenceT<AudioLibrary>
    {
        public AudioLibraryReference(string guid) : base(guid) { }
    }
}
