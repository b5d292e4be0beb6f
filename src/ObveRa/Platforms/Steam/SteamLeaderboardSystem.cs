using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Utils;
using Steamworks;

namespace ObveRa.Platforms.Steam
{
    /// <summary>
    /// Uploads scores to and reads rows from Steam's leaderboards.
    ///
    /// <para><b>Dependency.</b> Needs <see cref="SteamSystem"/> and is registered after it; without the
    /// client it does nothing.</para>
    ///
    /// <para><b>Boards should exist on the backend.</b> A board is usually made in the Steamworks partner
    /// site, named, given a sort order (ascending / descending) and a display type; a board declared with
    /// <see cref="DeclareBoard"/> is created at runtime when it is missing. This system resolves a name
    /// to Steam's internal id by looking it up, caches the id, and reports a missing board instead of
    /// throwing.</para>
    ///
    /// <para><b>Uploading.</b> A score is only accepted when it beats the stored one — choose
    /// <see cref="SteamLeaderboardUploadMode.KeepBest"/> (default) or <c>ForceUpdate</c>. Up to 64 values can
    /// be attached (kills, level, character id…); the game decides what those slots mean.</para>
    /// </summary>
    [RequireSystem(typeof(SteamSystem))]
    public sealed class SteamLeaderboardSystem : IGameSystem, IShutdownSystem
    {
        /// <summary>Most values Steam keeps with a submission.</summary>
        private const int MaxDetails = 64;

        private readonly SteamSystem _steam;
        private readonly Dictionary<string, UniTask<ulong>> _handles = new();
        private readonly Dictionary<string, (SteamLeaderboardSort sort, SteamLeaderboardDisplay display)> _declared = new();
        private CancellationTokenSource _lifetime = new();

        public string SystemId => "SteamLeaderboardSystem";
        public bool IsAvailable => _steam.IsAvailable;

        public SteamLeaderboardSystem(SteamSystem steam)
        {
            _steam = steam;
        }

        public UniTask Initialize() => UniTask.CompletedTask;

        /// <summary>
        /// Describes a leaderboard that should be created when first used if it does not exist on the
        /// backend. Requires the app to have permission to create leaderboards (a publishing account); in
        /// production the board should already exist and this is unused.
        /// </summary>
        public SteamLeaderboardSystem DeclareBoard(string name, SteamLeaderboardSort sort,
            SteamLeaderboardDisplay display = SteamLeaderboardDisplay.Numeric)
        {
            // A later call for the same name replaces the earlier settings. It only affects
            // lookups not yet cached; a board already resolved keeps its handle.
            _declared[name] = (sort, display);
            return this;
        }

        // --- Upload ---

        /// <summary>
        /// Submits a score. Returns the placing and whether Steam filed it; a score that was not an
        /// improvement under <see cref="SteamLeaderboardUploadMode.KeepBest"/> comes back with
        /// <c>ScoreChanged = false</c> and the rank it already had.
        /// </summary>
        public async UniTask<SteamLeaderboardUploadResult> UploadScoreAsync(
            string board, int score, SteamLeaderboardUploadMode mode = SteamLeaderboardUploadMode.KeepBest,
            int[] details = null, CancellationToken ct = default)
        {
            if (!IsAvailable) return SteamLeaderboardUploadResult.Failed;

            try
            {
                var handle = await GetHandleAsync(board, ct);
                // 0 means the board was not found or the lookup failed; the reason is already
                // logged.
                if (handle == 0) return SteamLeaderboardUploadResult.Failed;

                if (details != null && details.Length > MaxDetails)
                {
                    GameLogger.Warning($"'{board}': {details.Length} details given, Steam keeps {MaxDetails}.", SystemId);
                    // Keeps the first 64 values and drops the rest. The caller's array is not
                    // changed because the parameter is reassigned.
                    Array.Resize(ref details, MaxDetails);
                }

                var method = mode == SteamLeaderboardUploadMode.ForceUpdate
                    ? ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodForceUpdate
                    : ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest;

                var result = await SteamAsync.CallAsync<LeaderboardScoreUploaded_t>(
                    SteamUserStats.UploadLeaderboardScore(new SteamLeaderboard_t(handle), method, score,
                        details, details?.Length ?? 0), ct, SteamAsync.DefaultTimeoutSeconds);

                if (result.m_bSuccess == 0)
                {
                    GameLogger.Warning($"Score upload to '{board}' was refused.", SystemId);
                    return SteamLeaderboardUploadResult.Failed;
                }

                return new SteamLeaderboardUploadResult(true, result.m_bScoreChanged != 0,
                    result.m_nGlobalRankNew, result.m_nGlobalRankPrevious);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                GameLogger.Warning($"Score upload to '{board}' failed: {ex.Message}", SystemId);
                return SteamLeaderboardUploadResult.Failed;
            }
        }

        // --- Reading ---

        /// <summary>
        /// Downloads rows of a leaderboard. <paramref name="from"/>/<paramref name="to"/> are ranks for
        /// <see cref="SteamLeaderboardScope.Global"/>, and neighbour ranks for
        /// <see cref="SteamLeaderboardScope.AroundPlayer"/>. Rows arrive with their personas unresolved the
        /// first time; Steam fetches the names and a refresh shows them.
        /// </summary>
        public async UniTask<IReadOnlyList<SteamLeaderboardEntry>> GetEntriesAsync(
            string board, SteamLeaderboardScope scope, int from = 1, int to = 10, CancellationToken ct = default)
        {
            var entries = new List<SteamLeaderboardEntry>();
            // Callers always get a list, empty rather than null, when Steam is unavailable, the
            // board is missing or the download fails.
            if (!IsAvailable) return entries;

            try
            {
                var handle = await GetHandleAsync(board, ct);
                if (handle == 0) return entries;

                // Any scope other than AroundPlayer or Friends is requested as Global.
                var request = scope switch
                {
                    SteamLeaderboardScope.AroundPlayer => ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobalAroundUser,
                    SteamLeaderboardScope.Friends => ELeaderboardDataRequest.k_ELeaderboardDataRequestFriends,
                    _ => ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal
                };

                var downloaded = await SteamAsync.CallAsync<LeaderboardScoresDownloaded_t>(
                    SteamUserStats.DownloadLeaderboardEntries(new SteamLeaderboard_t(handle), request, from, to),
                    ct, SteamAsync.DefaultTimeoutSeconds);

                // One buffer is reused for every row. Each entry copies its own slice, so rows
                // never share the array.
                var details = new int[MaxDetails];
                for (var i = 0; i < downloaded.m_cEntryCount; i++)
                {
                    // A row that cannot be read is skipped, so the list may be shorter than
                    // m_cEntryCount.
                    if (!SteamUserStats.GetDownloadedLeaderboardEntry(downloaded.m_hSteamLeaderboardEntries,
                            i, out var raw, details, MaxDetails))
                        continue;

                    var id = raw.m_steamIDUser.m_SteamID;
                    // Caps the count at the buffer size so the slice below cannot run past it.
                    var count = Math.Min(raw.m_cDetails, MaxDetails);
                    var entry = new SteamLeaderboardEntry
                    {
                        SteamId = id,
                        Rank = raw.m_nGlobalRank,
                        Score = raw.m_nScore,
                        IsLocalPlayer = id == _steam.SteamId,
                        Details = count > 0 ? details.AsSpan(0, count).ToArray() : Array.Empty<int>()
                    };

                    // Rows usually arrive without a name; ask Steam for it and the next refresh has one.
                    SteamFriends.RequestUserInformation(raw.m_steamIDUser, true);

                    entries.Add(entry);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                GameLogger.Warning($"Could not download '{board}': {ex.Message}", SystemId);
            }

            return entries;
        }

        public UniTask Shutdown()
        {
            // Cancels lookups still in flight. A fresh source lets the system be used again after
            // shutdown, and clearing the handles forces every board to be looked up anew.
            _lifetime.Cancel();
            _lifetime.Dispose();
            _lifetime = new CancellationTokenSource();
            _handles.Clear();
            return UniTask.CompletedTask;
        }

        /// <summary>Resolves a board name to its handle, finding or creating it. 0 when neither works.</summary>
        private UniTask<ulong> GetHandleAsync(string board, CancellationToken ct)
        {
            if (!_handles.TryGetValue(board, out var pending))
            {
                // Shared and kept outside the caller's token: another caller may await this lookup too.
                pending = FindAsync(board, _lifetime.Token).Preserve();
                // Only a pending lookup or one that found a board is cached. A lookup that already
                // finished with 0 is left out, so the next call tries again.
                if (pending.Status == UniTaskStatus.Pending ||
                    (pending.Status == UniTaskStatus.Succeeded && pending.GetAwaiter().GetResult() != 0))
                {
                    _handles[board] = pending;
                }
            }

            // The caller's token stops only this caller's wait; the shared lookup keeps running
            // and stays cached.
            return ct.CanBeCanceled ? pending.AttachExternalCancellation(ct) : pending;
        }

        private async UniTask<ulong> FindAsync(string board, CancellationToken ct)
        {
            try
            {
                SteamAPICall_t call;
                // Declared boards go through FindOrCreate; anything not Ascending is created
                // Descending.
                if (_declared.TryGetValue(board, out var declared))
                {
                    var sort = declared.sort == SteamLeaderboardSort.Ascending
                        ? ELeaderboardSortMethod.k_ELeaderboardSortMethodAscending
                        : ELeaderboardSortMethod.k_ELeaderboardSortMethodDescending;
                    var display = declared.display switch
                    {
                        SteamLeaderboardDisplay.TimeSeconds => ELeaderboardDisplayType.k_ELeaderboardDisplayTypeTimeSeconds,
                        SteamLeaderboardDisplay.TimeMilliseconds => ELeaderboardDisplayType.k_ELeaderboardDisplayTypeTimeMilliSeconds,
                        _ => ELeaderboardDisplayType.k_ELeaderboardDisplayTypeNumeric
                    };
                    call = SteamUserStats.FindOrCreateLeaderboard(board, sort, display);
                }
                else
                {
                    call = SteamUserStats.FindLeaderboard(board);
                }

                var result = await SteamAsync.CallAsync<LeaderboardFindResult_t>(call, ct, SteamAsync.DefaultTimeoutSeconds);
                if (result.m_bLeaderboardFound != 0)
                    return result.m_hSteamLeaderboard.m_SteamLeaderboard;

                GameLogger.Warning($"Leaderboard '{board}' does not exist — create it in Steamworks or " +
                                   $"DeclareBoard it.", SystemId);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                GameLogger.Warning($"Leaderboard '{board}' lookup failed: {ex.Message}", SystemId);
            }

            // Drops the cached task so a failed lookup is retried on the next call instead of
            // returning 0 forever.
            _handles.Remove(board);
            return 0UL;
        }
    }
}
