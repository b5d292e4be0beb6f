using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Save;
using ObveRa.Utils;
using Newtonsoft.Json;
using Steamworks;

namespace ObveRa.Platforms.Steam
{
    /// <summary>
    /// Saves game data to Steam Cloud (<c>ISteamRemoteStorage</c>) and keeps a
    /// local copy in an optional backup <see cref="ISaveSystem"/>.
    ///
    /// <para>Steam Cloud only works while Steam is running, cloud sync is
    /// switched on for the account and for this app, and the per-account quota
    /// still has room for the file — any of those can be false on a given run,
    /// so every method here degrades to the backup and never fails because of
    /// it.</para>
    ///
    /// <para><b>Reconciliation.</b> A write that did not reach the cloud is
    /// marked pending in the backup (never in the cloud), and is pushed up again
    /// on the next load until it sticks. Without a pending write, a cloud copy
    /// wins over the backup; a backup without a cloud copy is pushed up.</para>
    ///
    /// <para>Cloud file names only keep <c>[0-9A-Za-z_.-]</c>; other characters
    /// in a collection or key become <c>_</c>.</para>
    /// </summary>
    [RequireSystem(typeof(SteamSystem))]
    public sealed class SteamCloudSaveSystem : IGameSystem, ISaveSystem
    {
        /// <summary>
        /// All key-only overloads use this collection, so key "slot1" is stored as
        /// "saves__slot1.json".
        /// </summary>
        private const string ManagedCollection = "saves";
        /// <summary>
        /// The marker for key "slot1" is the backup entry "slot1__pending" in the same collection.
        /// </summary>
        private const string PendingSuffix = "__pending";

        private readonly SteamSystem _steam;
        private readonly ISaveSystem _backup;
        private ISaveSystem _fallbackLocal;

        public string SystemId => "SteamCloudSaveSystem";

        public ISaveSystem Local
        {
            get
            {
                if (_backup != null) return _backup.Local;
                if (_fallbackLocal == null)
                {
                    GameLogger.Warning("Local data requested but no backup was given — keeping it in PlayerPrefs.", SystemId);
                    _fallbackLocal = new PlayerPrefsSaveSystem();
                }
                return _fallbackLocal;
            }
        }

        /// <summary>Cloud storage is present and Steam is running.</summary>
        public bool IsCloudAvailable => CloudInBuild && _steam.IsAvailable;

        /// <summary>
        /// Cloud storage is present, Steam is running, and cloud sync is
        /// switched on for both the account and this app. Writes still degrade
        /// to the local backup per write (quota, I/O failure) — this is the
        /// situation baseline, not a per-write guarantee.
        /// </summary>
        public bool IsCloudSyncEnabled =>
            IsCloudAvailable
            && SteamRemoteStorage.IsCloudEnabledForAccount()
            && SteamRemoteStorage.IsCloudEnabledForApp();

        public SteamCloudSaveSystem(SteamSystem steam, ISaveSystem backup = null)
        {
            _steam = steam;
            _backup = backup;
        }

        /// <summary>
        /// The account's Steam Cloud quota in bytes. Returns false when Steam is
        /// not running — there is no quota to report then.
        /// </summary>
        public bool TryGetQuota(out ulong totalBytes, out ulong availableBytes)
        {
            totalBytes = availableBytes = 0;
            // The outs are zeroed first because GetQuota is skipped when the cloud is unavailable.
            return IsCloudAvailable && SteamRemoteStorage.GetQuota(out totalBytes, out availableBytes);
        }

        public async UniTask Initialize()
        {
            if (_backup != null) await _backup.Initialize();

            if (IsCloudAvailable)
            {
                // Only the total matters here. A zero total means the app has no cloud space
                // configured.
                TryGetQuota(out ulong total, out ulong _);
                if (total == 0)
                {
                    GameLogger.Warning("Steam Cloud quota is 0 — set it in Steamworks (App Admin → Steam Cloud), or every write fails.", SystemId);
                }
            }
        }

        public UniTask SaveAsync<T>(string key, T data)
            => SaveAsync(ManagedCollection, key, data);

        public UniTask<T> LoadAsync<T>(string key)
            => LoadAsync(ManagedCollection, key, default(T));

        public UniTask<T> LoadAsync<T>(string key, T defaultValue)
            => LoadAsync(ManagedCollection, key, defaultValue);

        public UniTask DeleteAsync(string key)
            => DeleteAsync(ManagedCollection, key);

        public UniTask<long> GetTimestampAsync(string key)
            => GetTimestampAsync(ManagedCollection, key);

        public async UniTask SaveAsync<T>(string collection, string key, T data)
        {
            // The cloud write happens first, because its result decides the pending marker written
            // after the backup save.
            bool reachedCloud = WriteCloud(collection, key, SaveEntry.Create(data));

            if (_backup != null)
            {
                // The backup copy always happens, so the game keeps working offline.
                await _backup.SaveAsync(collection, key, data);

                // A write that did not reach the cloud is retried on the next load.
                await SetPendingAsync(collection, key, CloudInBuild && !reachedCloud);
            }
            else if (!reachedCloud)
            {
                GameLogger.Warning($"'{collection}/{key}' was not saved anywhere (no Steam Cloud, no backup).", SystemId);
            }
        }

        public UniTask<T> LoadAsync<T>(string collection, string key)
            => LoadAsync(collection, key, default(T));

        public async UniTask<T> LoadAsync<T>(string collection, string key, T defaultValue)
        {
            if (_backup == null)
            {
                var direct = ReadCloud(collection, key);
                return direct != null ? direct.GetData(defaultValue) : defaultValue;
            }

            // A timestamp of -1 means the backup has no entry for the key.
            bool hasBackup = await _backup.GetTimestampAsync(collection, key) >= 0;

            // A local write that never reached the cloud is newer than whatever
            // the cloud holds for the key — push it up again.
            bool hasPendingCloudWrite = hasBackup && await IsPendingAsync(collection, key);
            if (hasPendingCloudWrite)
            {
                var pendingData = await _backup.LoadAsync(collection, key, defaultValue);
                // The marker is cleared only once the cloud accepts the data. Otherwise the next
                // load retries, and the local data is returned either way.
                if (WriteCloud(collection, key, SaveEntry.Create(pendingData))) await SetPendingAsync(collection, key, false);
                return pendingData;
            }

            SaveEntry cloudEntry = ReadCloud(collection, key);

            // The cloud holds a copy — adopt it and keep the backup in step.
            if (cloudEntry != null)
            {
                var data = cloudEntry.GetData(defaultValue);
                // The cloud copy wins and overwrites the backup.
                await _backup.SaveAsync(collection, key, data);
                return data;
            }

            if (!hasBackup) return defaultValue;

            // Cloud is empty or unreadable — push the backup up so the next
            // machine to sign in gets this save too.
            var localData = await _backup.LoadAsync(collection, key, defaultValue);
            // A failed push here sets no marker, but the next load finds the backup again and
            // retries.
            if (IsCloudAvailable) WriteCloud(collection, key, SaveEntry.Create(localData));
            return localData;
        }

        public async UniTask DeleteAsync(string collection, string key)
        {
            if (IsCloudAvailable)
            {
                var name = FileName(collection, key);
                // A file that is already absent counts as deleted and is not logged as a failure.
                if (SteamRemoteStorage.FileExists(name)
                    && !SteamRemoteStorage.FileDelete(name))
                {
                    GameLogger.Warning($"Steam Cloud delete failed for '{name}'.", SystemId);
                }
            }
            else if (CloudInBuild)
            {
                GameLogger.Warning($"'{collection}/{key}' deleted locally only — Steam is not running.", SystemId);
            }

            if (_backup != null)
            {
                await _backup.DeleteAsync(collection, key);
                // Clears the marker so a stale pending flag cannot outlive the deleted entry.
                await SetPendingAsync(collection, key, false);
            }
        }

        public async UniTask<long> GetTimestampAsync(string collection, string key)
        {
            var entry = ReadCloud(collection, key);
            // The cloud timestamp is preferred. The result is -1 when neither store has the key.
            if (entry != null) return entry.Timestamp;
            return _backup != null ? await _backup.GetTimestampAsync(collection, key) : -1;
        }

        // --- Steam Cloud ------------------------------------------------------

        /// <returns>False when Steam is not running or Steam rejected the write — the
        /// data is still in the backup then.</returns>
        private bool WriteCloud(string collection, string key, SaveEntry entry)
        {
            if (!IsCloudAvailable) return false;

            var name = FileName(collection, key);
            // The file holds the whole SaveEntry as UTF-8 JSON, and its byte count is what the
            // quota is charged.
            var bytes = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(entry));

            if (SteamRemoteStorage.FileWrite(name, bytes, bytes.Length)) return true;

            TryGetQuota(out ulong total, out ulong available);
            GameLogger.Warning(
                $"Steam Cloud write failed for '{name}' ({bytes.Length} bytes, {available}/{total} free) — kept in the backup.",
                SystemId);
            return false;
        }

        private SaveEntry ReadCloud(string collection, string key)
        {
            if (!IsCloudAvailable) return null;

            var name = FileName(collection, key);
            if (!SteamRemoteStorage.FileExists(name)) return null;

            int size = SteamRemoteStorage.GetFileSize(name);
            // Empty files are treated as missing.
            if (size <= 0) return null;

            var bytes = new byte[size];
            int read = SteamRemoteStorage.FileRead(name, bytes, size);
            if (read <= 0)
            {
                GameLogger.Warning($"Steam Cloud read failed for '{name}'.", SystemId);
                return null;
            }

            try
            {
                // Only the bytes actually read are decoded.
                return JsonConvert.DeserializeObject<SaveEntry>(System.Text.Encoding.UTF8.GetString(bytes, 0, read));
            }
            catch (System.Exception exception)
            {
                GameLogger.Warning($"Corrupt Steam Cloud file '{name}', ignoring it: {exception.Message}", SystemId);
                return null;
            }
        }

        /// <summary>
        /// Records (or clears) the "this write never reached the cloud" marker
        /// for a key. The marker lives in the backup only — never in the cloud.
        /// </summary>
        private async UniTask SetPendingAsync(string collection, string key, bool pending)
        {
            if (pending)
            {
                // Only the marker's existence is checked later, never its value.
                await _backup.SaveAsync(collection, key + PendingSuffix, true);
            }
            else if ((await _backup.GetTimestampAsync(collection, key + PendingSuffix)) >= 0)
            {
                await _backup.DeleteAsync(collection, key + PendingSuffix);
            }
        }

        private async UniTask<bool> IsPendingAsync(string collection, string key)
        {
            return await _backup.GetTimestampAsync(collection, key + PendingSuffix) >= 0;
        }

        /// <summary>
        /// One cloud file per (collection, key). Both parts are reduced to
        /// <c>[0-9A-Za-z_.-]</c> before they are joined.
        /// </summary>
        private static string FileName(string collection, string key)
            => $"{Sanitize(collection)}__{Sanitize(key)}.json";

        private static string Sanitize(string part)
        {
            var builder = new System.Text.StringBuilder(part.Length);
            foreach (char character in part)
                builder.Append(char.IsLetterOrDigit(character) && character < 128 || character == '_' || character == '-' || character == '.'
                    ? character
                    : '_');
            return builder.ToString();
        }

        /// <summary>
        /// Gates the pending markers and the "deleted locally only" warning.
        /// </summary>
        private static readonly bool CloudInBuild = true;
    }
}
