using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Utils;
using Steamworks;
using UnityEngine;

namespace ObveRa.Platforms.Steam
{
    /// <summary>
    /// Steam achievements (via user stats) and stats — int/float, read/increment/max — and per-achievement icons.
    ///
    /// An achievement is defined by name: its display strings and icons come from the Steamworks app config, and unlocking is
    /// just `Unlock(name)`. Values you change are written to Steam's client immediately and uploaded later — automatically a
    /// while after the first change, when `Store()` is called, and at shutdown.
    ///
    /// Stats and unlocks need the player logged in and take whatever Steam last returned for them, so `IsAvailable` can be true
    /// while still on the defaults.
    /// </summary>
    [RequireSystem(typeof(SteamSystem))]
    public sealed class SteamStatsSystem : IGameSystem, IShutdownSystem, IQuittableSystem
    {
        public string SystemId => "SteamStatsSystem";

        public bool IsAvailable => _steam.IsAvailable;

        private readonly SteamSystem _steam;
        private readonly float _autoStoreSeconds;

        private bool _dirty;
        private bool _storeScheduled;
        private readonly HashSet<string> _reportedUnknown = new HashSet<string>(StringComparer.Ordinal);

        private Callback<UserStatsStored_t> _storedCallback;
        private Callback<UserAchievementStored_t> _achievementStoredCallback;

        // Icon textures are cached per (name, unlocked) pair for the rest of the session.
        private readonly Dictionary<(string name, bool unlocked), UniTask<Texture2D>> _icons = new Dictionary<(string, bool), UniTask<Texture2D>>();
        private readonly List<Texture2D> _ownedIcons = new List<Texture2D>();

        // Per achievement, the fraction of players who have it, as of the last request for it — see RefreshGlobalPercentagesAsync.
        private readonly Dictionary<string, float> _globalPercents = new Dictionary<string, float>();

        private CancellationTokenSource _lifetime = new CancellationTokenSource();

        /// <summary>Raised when Steam reports an unlock, or an achievement's progress, as stored.</summary>
        public event Action<string /*name*/> OnAchievementUnlocked;
        public event Action<string /*name*/, uint /*current*/, uint /*max*/> OnAchievementProgress;

        public SteamStatsSystem(SteamSystem steam, float autoStoreSeconds = 60f)
        {
            _steam = steam;
            // Keeps at least 5 seconds between a first change and its automatic upload; for
            // example 2 becomes 5, and 60 stays 60.
            _autoStoreSeconds = Mathf.Max(5f, autoStoreSeconds);
        }

        public UniTask Initialize()
        {
            if (!IsAvailable)
                return UniTask.CompletedTask;

            // Steam reports a completed upload with these.
            _storedCallback = Callback<UserStatsStored_t>.Create(OnStatsStored);
            _achievementStoredCallback = Callback<UserAchievementStored_t>.Create(OnAchievementStored);
            return UniTask.CompletedTask;
        }

        #region Stats

        /// <summary>
        /// Unset — or unset because stats aren't there — reads as 0, the state a freshly created stat has anyway.
        /// </summary>
        public int GetInt(string stat)
        {
            // A refused read also returns 0, and Check logs that stat name once, so a misspelt
            // name reads as a fresh stat.
            return IsAvailable && Check(SteamUserStats.GetStat(stat, out int value), stat) ? value : 0;
        }

        public float GetFloat(string stat)
        {
            return IsAvailable && Check(SteamUserStats.GetStat(stat, out float value), stat) ? value : 0f;
        }

        public bool SetInt(string stat, int value)
        {
            if (!IsAvailable || !Check(SteamUserStats.SetStat(stat, value), stat))
                return false;

            MarkDirty();
            return true;
        }

        public bool SetFloat(string stat, float value)
        {
            if (!IsAvailable || !Check(SteamUserStats.SetStat(stat, value), stat))
                return false;

            MarkDirty();
            return true;
        }

        /// <returns> the value afterwards, so the caller can check thresholds without reading twice. </returns>
        public int Increment(string stat, int by = 1)
        {
            // Plain int addition wraps on overflow instead of throwing, so subtracting `by`
            // afterwards always recovers the value that was read.
            int value = GetInt(stat) + by;
            // On a refused write the caller gets the value read before; for example, read 4, by 1,
            // refused, returns 4.
            return SetInt(stat, value) ? value : value - by;
        }

        /// <summary>
        /// For records and per-run bests, which are reported in order but are not guaranteed to arrive that way.
        /// </summary>
        public int SetMax(string stat, int value)
        {
            int current = GetInt(stat);
            // An equal value is not written, so it neither marks the stats dirty nor starts the
            // upload timer.
            if (value <= current)
                return current;

            return SetInt(stat, value) ? value : current;
        }

        #endregion

        #region Unlocks

        public bool IsUnlocked(string achievement)
        {
            return IsAvailable && Check(SteamUserStats.GetAchievement(achievement, out bool unlocked), achievement) && unlocked;
        }

        /// <summary>
        /// Idempotent: returns false if it was already unlocked, or if Steam refuses it (unknown name, or not logged in).
        ///
        /// The unlock is uploaded right away rather than waiting for shutdown, so it is not lost if something else ends
        /// the session first.
        /// </summary>
        public bool Unlock(string achievement)
        {
            // Checked first so that an achievement already unlocked never triggers an upload.
            if (!IsAvailable || IsUnlocked(achievement))
                return false;

            if (!Check(SteamUserStats.SetAchievement(achievement), achievement))
                return false;

            // Set directly rather than through MarkDirty, because Store runs at once; if Store is
            // refused, no timer is started here, and the change waits for the next MarkDirty,
            // Store or shutdown.
            _dirty = true;
            Store();
            return true;
        }

        /// <summary>
        /// Drives the in-game progress bar for an achievement that has a `maxProgress`. No effect once it is unlocked.
        /// </summary>
        public void IndicateProgress(string achievement, uint current, uint max)
        {
            // Zero, a value at or past max, and a max of 0 are never sent; for example 10 of 10 is
            // skipped, 9 of 10 is shown.
            if (!IsAvailable || current == 0 || current >= max || IsUnlocked(achievement))
                return;

            Check(SteamUserStats.IndicateAchievementProgress(achievement, current, max), achievement);
        }

        #endregion

        #region Queries

        public IReadOnlyList<SteamAchievement> GetAchievements()
        {
            List<SteamAchievement> list = new List<SteamAchievement>();
            if (!IsAvailable)
                return list;

            uint total = SteamUserStats.GetNumAchievements();
            for (uint i = 0; i < total; i++)
            {
                string name = SteamUserStats.GetAchievementName(i);
                // Indices without a name are skipped, so the list can be shorter than the count.
                if (string.IsNullOrEmpty(name))
                    continue;

                SteamUserStats.GetAchievementAndUnlockTime(name, out bool unlocked, out uint unlockTime);

                list.Add(new SteamAchievement
                {
                    Id = name,
                    Name = SteamUserStats.GetAchievementDisplayAttribute(name, "name") ?? name,
                    Description = SteamUserStats.GetAchievementDisplayAttribute(name, "desc") ?? string.Empty,
                    Hidden = SteamUserStats.GetAchievementDisplayAttribute(name, "hidden") == "1",
                    Unlocked = unlocked,
                    UnlockedAtUtc = unlocked && unlockTime > 0
                        ? DateTimeOffset.FromUnixTimeSeconds(unlockTime).UtcDateTime
                        : (DateTime?)null,
                    GlobalPercent = _globalPercents.TryGetValue(name, out float p) ? p : -1f,
                });
            }
            return list;
        }

        /// <summary>
        /// The art from the Steamworks app config, in its locked or unlocked form depending on the achievement's current state.
        /// </summary>
        public UniTask<Texture2D> GetIconAsync(string achievement, CancellationToken ct = default)
        {
            if (!IsAvailable || string.IsNullOrEmpty(achievement))
                return UniTask.FromResult<Texture2D>(null);

            // The key holds the current unlock state, so after an unlock the unlocked art loads
            // under a new key; the locked one stays cached.
            var key = (achievement, IsUnlocked(achievement));
            if (!_icons.TryGetValue(key, out UniTask<Texture2D> task))
            {
                // Preserve lets the same task be awaited by any number of callers; a plain UniTask
                // may only be awaited once.
                task = LoadIconAsync(achievement, _lifetime.Token).Preserve();
                // Only a pending load or a finished non-null texture is cached, so a load that
                // failed synchronously is retried on the next call.
                if (task.Status == UniTaskStatus.Pending || (task.Status == UniTaskStatus.Succeeded && task.GetAwaiter().GetResult() != null))
                    _icons[key] = task;
            }

            // The caller's token only abandons this caller's wait; the shared load keeps running
            // under the system's lifetime token.
            return ct.CanBeCanceled ? task.AttachExternalCancellation(ct) : task;
        }

        /// <summary>
        /// What fraction of players have each achievement (see <see cref="SteamAchievement.GlobalPercent"/>).
        ///
        /// Returns false if Steam was not reachable or refused the request.
        /// </summary>
        public async UniTask<bool> RefreshGlobalPercentagesAsync(CancellationToken ct = default)
        {
            if (!IsAvailable)
                return false;

            try
            {
                GlobalAchievementPercentagesReady_t done = await SteamAsync.CallAsync<GlobalAchievementPercentagesReady_t>(
                    SteamUserStats.RequestGlobalAchievementPercentages(), ct, SteamAsync.DefaultTimeoutSeconds);
                if (done.m_eResult != EResult.k_EResultOK)
                {
                    GameLogger.Warning($"Global achievement percentages refused: {done.m_eResult}.", SystemId);
                    return false;
                }

                // Cleared only after a successful reply, so a failed or refused refresh keeps the
                // previous values.
                _globalPercents.Clear();
                uint total = SteamUserStats.GetNumAchievements();
                for (uint i = 0; i < total; i++)
                {
                    string name = SteamUserStats.GetAchievementName(i);
                    if (!string.IsNullOrEmpty(name) && SteamUserStats.GetAchievementAchievedPercent(name, out float percent))
                        _globalPercents[name] = percent;
                }
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception e)
            {
                GameLogger.Warning($"Could not fetch global achievement percentages: {e.Message}", SystemId);
                return false;
            }
        }

        #endregion

        #region Upload

        /// <summary>
        /// Asks Steam to upload pending changes.
        ///
        /// It can fail when called too often; pending changes are also stored at shutdown and on a timer, so a
        /// refusal is logged and otherwise ignored.
        /// </summary>
        public bool Store()
        {
            if (!IsAvailable || !_dirty)
                return false;

            _dirty = false;
            if (SteamUserStats.StoreStats())
                return true;

            // Restored on refusal so the same changes go out with the next Store.
            _dirty = true;
            GameLogger.Warning("StoreStats refused — the changes stay pending and are retried later.", SystemId);
            return false;
        }

        public void OnApplicationQuitting()
        {
            Store();
        }

        public UniTask Shutdown()
        {
            // Stores before cancelling the lifetime token, because a pending timer ends without
            // storing once cancelled.
            Store();

            _lifetime.Cancel();
            _lifetime.Dispose();
            // A fresh source lets the system be initialised again; the flag is reset because the
            // cancelled timer never clears it.
            _lifetime = new CancellationTokenSource();
            _storeScheduled = false;

            ClearIcons();

            _storedCallback?.Dispose();
            _achievementStoredCallback?.Dispose();
            _storedCallback = null;
            _achievementStoredCallback = null;

            return UniTask.CompletedTask;
        }

        private void MarkDirty()
        {
            _dirty = true;

            // At most one timer is pending; later changes ride on it, so with 60 seconds, changes
            // at 0s and 30s are both uploaded at 60s.
            if (_storeScheduled)
                return;

            _storeScheduled = true;
            StoreLaterAsync(_lifetime.Token).Forget();
        }

        #endregion

        #region Private

        private async UniTaskVoid StoreLaterAsync(CancellationToken ct)
        {
            // Realtime, so a paused or scaled timeScale does not delay the upload.
            bool cancelled = await UniTask.Delay(TimeSpan.FromSeconds(_autoStoreSeconds), DelayType.Realtime, cancellationToken: ct)
                .SuppressCancellationThrow();

            if (!cancelled)
            {
                _storeScheduled = false;
                Store();
            }
        }

        private void ClearIcons()
        {
            _icons.Clear();
            foreach (Texture2D tex in _ownedIcons)
            {
                // Unity's null check also catches textures already destroyed elsewhere.
                if (tex != null)
                    UnityEngine.Object.Destroy(tex);
            }
            _ownedIcons.Clear();
        }

        private bool Check(bool ok, string name)
        {
            // Logged once per name, so a loop over the same bad stat name does not fill the log.
            if (!ok && _reportedUnknown.Add(name))
                GameLogger.Warning($"Steam refused '{name}' — is it configured in Steamworks, with the right type, and published?", SystemId);

            return ok;
        }

        private async UniTask<Texture2D> LoadIconAsync(string achievement, CancellationToken ct)
        {
            try
            {
                // 0 means Steam has no icon ready yet.
                int handle = SteamUserStats.GetAchievementIcon(achievement);
                if (handle == 0)
                {
                    // The icon has not been downloaded yet — wait for the first icon that arrives for this achievement.
                    UserAchievementIconFetched_t fetched = await SteamAsync.NextCallbackAsync<UserAchievementIconFetched_t>(
                        null, cb => cb.m_rgchAchievementName == achievement, ct, 10f);
                    handle = fetched.m_nIconHandle;
                }

                // Textures created here are owned by this system and destroyed by ClearIcons at
                // Shutdown.
                Texture2D tex = SteamImage.ToTexture(handle, "SteamAchievementIcon");
                if (tex != null)
                    _ownedIcons.Add(tex);
                else
                    _icons.Remove((achievement, IsUnlocked(achievement)));
                return tex;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception e)
            {
                // Failed loads are not cached, so the next call gets to try again.
                _icons.Remove((achievement, IsUnlocked(achievement)));
                GameLogger.Warning($"Could not load the icon of '{achievement}': {e.Message}", SystemId);
                return null;
            }
        }

        private void OnStatsStored(UserStatsStored_t cb)
        {
            // One Steam client serves several apps, so results for other app IDs are ignored.
            if (cb.m_nGameID != _steam.AppId)
                return; // another app's.

            // Not retried: the local values were already replaced by the server's, so nothing
            // pending is left to resend.
            if (cb.m_eResult == EResult.k_EResultInvalidParam)
            {
                GameLogger.Warning("Steam rejected one or more stat values and restored the server's.", SystemId);
                return;
            }

            if (cb.m_eResult != EResult.k_EResultOK)
            {
                GameLogger.Warning($"Stats upload failed ({cb.m_eResult}); retrying later.", SystemId);
                // Schedules a new attempt after the auto-store delay instead of retrying at once.
                MarkDirty();
            }
        }

        private void OnAchievementStored(UserAchievementStored_t cb)
        {
            if (cb.m_nGameID != _steam.AppId)
                return;

            // A max progress of 0 marks an actual unlock rather than a progress notice.
            if (cb.m_nMaxProgress == 0)
                OnAchievementUnlocked?.Invoke(cb.m_rgchAchievementName);
            else
                OnAchievementProgress?.Invoke(cb.m_rgchAchievementName, cb.m_nCurProgress, cb.m_nMaxProgress);
        }

        #endregion
    }
}
