using System;
using System.Globalization;
using Cysharp.Threading.Tasks;
using ObveRa.Platforms.Steam;
using Steamworks;
using UnityEngine;

namespace TalbeRen.Net.Steam
{
    /// <summary>
    /// The lobby side of Steam multiplayer — deliberately ignorant of FishNet.
    ///
    /// Owns no transport and no scene logic: it answers "give me a lobby id + host SteamID" and leaves
    /// connecting to whoever owns the Steam P2P socket.
    /// </summary>
    public sealed class SteamLobbyService
    {
        // The chat-message prefix that carries a joiner's incompatible version to the host.
        private const string MismatchPrefix = "ver:";
        /// <summary>
        /// Only created in CreateAsync, so only a host raises VersionMismatchReported.
        /// </summary>
        Callback<LobbyChatMsg_t> _chatCallback;

        /// <summary>
        /// Nil means "in no lobby"; InLobby and Leave both depend on it.
        /// </summary>
        CSteamID _lobby = CSteamID.Nil;
        public bool InLobby => _lobby != CSteamID.Nil;
        public string CurrentCode { get; private set; }

        // ------------------------------------------------------------------ play

        /// <summary>Host: create a public lobby carrying the metadata from <see cref="LobbyMeta"/>.</summary>
        public async UniTask<(bool ok, LobbyJoinError error)> CreateAsync(string code, bool isPublic,
                                                                          int maxPlayers, int mapId,
                                                                          string version)
        {
            // Replace any earlier lobby — hosting two would advertise a room we are no longer in.
            Leave();
            try
            {
                // The Steam lobby type is always public here; isPublic only sets the "public"
                // metadata, which is what quick play filters on.
                var result = await SteamAsync.CallAsync<LobbyCreated_t>(
                    SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypePublic, maxPlayers));
                if (result.m_eResult != Steamworks.EResult.k_EResultOK)
                {
                    Debug.LogError($"[SteamLobbyService] CreateLobby refused by Steam: {result.m_eResult} (code {(int)result.m_eResult}), " +
                                   $"room '{code}', maxPlayers {maxPlayers}, appId {SteamUtils.GetAppID()}, " +
                                   $"loggedOn {SteamUser.BLoggedOn()}. {HintFor(result.m_eResult)}");
                    return (false, LobbyJoinError.SteamError);
                }

                // The id is recorded before SetLobbyData, which writes to _lobby. The chat
                // callback is registered only on success, so a refused create leaves none.
                _lobby = new CSteamID(result.m_ulSteamIDLobby);
                CurrentCode = code;
                _chatCallback = Callback<LobbyChatMsg_t>.Create(OnChat);
                foreach (var field in LobbyMeta.Build(version, code, isPublic, mapId,
                                                      DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                                                      SteamUser.GetSteamID().m_SteamID))
                    SteamMatchmaking.SetLobbyData(_lobby, field.Key, field.Value);

                return (true, LobbyJoinError.None);
            }
            catch (Exception e)
            {
                Debug.LogError($"[SteamLobbyService] CreateLobby threw {e.GetType().Name}: {e.Message}\n{e}");
                return (false, LobbyJoinError.SteamError);
            }
        }

        /// <summary>Turns a CreateLobby result into something actionable.</summary>
        static string HintFor(Steamworks.EResult r)
        {
            switch (r)
            {
                case Steamworks.EResult.k_EResultNoConnection:  return "Steam has no connection to its servers (offline mode / network).";
                case Steamworks.EResult.k_EResultTimeout:       return "Steam did not answer in time.";
                case Steamworks.EResult.k_EResultFail:          return "Generic Steam failure (often: Steam client not logged in, or the App ID is not owned by this account).";
                case Steamworks.EResult.k_EResultAccessDenied:  return "Account is not allowed to create lobbies for this App ID.";
                case Steamworks.EResult.k_EResultLimitExceeded: return "Too many lobbies created recently (rate limit).";
                case Steamworks.EResult.k_EResultBusy:          return "Steam is busy, retry.";
                default:                                        return "See Steamworks EResult docs.";
            }
        }

        public void SetMap(int mapId)
        {
            if (InLobby) SteamMatchmaking.SetLobbyData(_lobby, LobbyMeta.Map, mapId.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Joiner: find a lobby by its exact `code` and attach. One server-side filter rather than
        /// download-everything-and-match, so the result also means "exists".</summary>
        public async UniTask<(ulong hostSteamId, LobbyJoinError error)> JoinByCodeAsync(string code, string version)
        {
            // Leave any earlier lobby before searching or entering a new one.
            Leave();

            try
            {
                // Steam applies list filters to the next RequestLobbyList only, so they are added
                // right before each request.
                SteamMatchmaking.AddRequestLobbyListStringFilter(LobbyMeta.Code, code, ELobbyComparison.k_ELobbyComparisonEqual);
                // Worldwide, so a code finds the room wherever the host is; quick play uses the
                // narrower Far filter.
                SteamMatchmaking.AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter.k_ELobbyDistanceFilterWorldwide);
                // Only one result is examined, so if two lobbies share a code, only one of them
                // can be joined.
                SteamMatchmaking.AddRequestLobbyListResultCountFilter(1);

                var list = await SteamAsync.CallAsync<LobbyMatchList_t>(SteamMatchmaking.RequestLobbyList());
                if (list.m_nLobbiesMatching == 0)
                    return (0, LobbyJoinError.NotFound);

                var id = SteamMatchmaking.GetLobbyByIndex(0);
                var lobbyVersion = SteamMatchmaking.GetLobbyData(id, LobbyMeta.Version);
                // Fullness is judged before entering; EnterAsync can still report Full if the last
                // seat goes in the meantime.
                bool full = SteamMatchmaking.GetNumLobbyMembers(id) >= SteamMatchmaking.GetLobbyMemberLimit(id);

                var error = LobbyMeta.ClassifyJoin(found: true, lobbyVersion, version, full);
                // A mismatched joiner still notifies the host before getting its own verdict.
                if (error == LobbyJoinError.VersionMismatch || error == LobbyJoinError.HostOlder)
                    await ReportMismatchAsync(id, version);
                // A refused join never sets _lobby, so this service does not treat that lobby as
                // its own.
                if (error != LobbyJoinError.None)
                    return (0, error);

                return await EnterAsync(id, code);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[SteamLobbyService] JoinByCode failed: {e.Message}");
                return (0, LobbyJoinError.SteamError);
            }
        }

        /// <summary>Joiner: the first compatible public lobby with a free seat, bounded to the session's
        /// <paramref name="version"/>.</summary>
        public async UniTask<(ulong hostSteamId, string code, LobbyJoinError error)> FindQuickPlayAsync(string version)
        {
            // Leave any earlier lobby before the search (see JoinByCodeAsync).
            Leave();

            try
            {
                // Filtering by version on the server means quick play never enters a lobby of
                // another build and needs no ClassifyJoin.
                SteamMatchmaking.AddRequestLobbyListStringFilter(LobbyMeta.Version, version, ELobbyComparison.k_ELobbyComparisonEqual);
                SteamMatchmaking.AddRequestLobbyListStringFilter(LobbyMeta.Public, "1", ELobbyComparison.k_ELobbyComparisonEqual);
                // Excludes lobbies with no free seat from the results.
                SteamMatchmaking.AddRequestLobbyListFilterSlotsAvailable(1);
                SteamMatchmaking.AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter.k_ELobbyDistanceFilterFar);
                // At most 20 candidates, tried one by one in the order Steam returns them.
                SteamMatchmaking.AddRequestLobbyListResultCountFilter(20);

                var list = await SteamAsync.CallAsync<LobbyMatchList_t>(SteamMatchmaking.RequestLobbyList());

                // Missing or failing candidates just mean the next one.
                for (int i = 0; i < list.m_nLobbiesMatching; i++)
                {
                    var id = SteamMatchmaking.GetLobbyByIndex(i);
                    var code = SteamMatchmaking.GetLobbyData(id, LobbyMeta.Code);
                    // A failed candidate leaves _lobby Nil, so the next attempt starts clean.
                    var (host, error) = await EnterAsync(id, code);
                    if (error == LobbyJoinError.None) return (host, code, LobbyJoinError.None);
                }

                return (0, null, LobbyJoinError.NotFound);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[SteamLobbyService] QuickPlay search failed: {e.Message}");
                return (0, null, LobbyJoinError.SteamError);
            }
        }

        async UniTask<(ulong, LobbyJoinError)> EnterAsync(CSteamID id, string code)
        {
            var entered = await SteamAsync.CallAsync<LobbyEnter_t>(SteamMatchmaking.JoinLobby(id));
            switch ((EChatRoomEnterResponse)entered.m_EChatRoomEnterResponse)
            {
                case EChatRoomEnterResponse.k_EChatRoomEnterResponseFull:     return (0, LobbyJoinError.Full);
                case EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist: return (0, LobbyJoinError.NotFound);
                case EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess:
                {
                    // Recorded before the host check so that the Leave below exits the lobby just
                    // entered.
                    _lobby = id;
                    CurrentCode = code;
                    // A lobby without a valid non-zero host SteamID gives nothing to connect to,
                    // so it is reported as not found.
                    if (!LobbyMeta.TryParseHost(SteamMatchmaking.GetLobbyData(id, LobbyMeta.HostSteamId), out var host))
                    {
                        Leave();
                        return (0, LobbyJoinError.NotFound);
                    }
                    return (host, LobbyJoinError.None);
                }
                // Any other response is a Steam error, and the lobby is not recorded.
                default:                                                       return (0, LobbyJoinError.SteamError);
            }
        }

        /// <summary>A joiner that cannot play this build enters the lobby, posts one chat message so the host
        /// gets an explanation, and leaves again.</summary>
        static async UniTask ReportMismatchAsync(CSteamID id, string myVersion)
        {
            try
            {
                // This temporary membership is never written to _lobby, so Leave does not cover
                // it.
                var entered = await SteamAsync.CallAsync<LobbyEnter_t>(SteamMatchmaking.JoinLobby(id));
                if ((EChatRoomEnterResponse)entered.m_EChatRoomEnterResponse != EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess) return;
                // The host reads at most 64 bytes; "ver:v2026.12.001-abc1234" is 24 bytes.
                var bytes = System.Text.Encoding.UTF8.GetBytes(MismatchPrefix + myVersion);
                SteamMatchmaking.SendLobbyChatMsg(id, bytes, bytes.Length);
                // Give Steam a moment to deliver the message before leaving.
                await UniTask.Delay(400, ignoreTimeScale: true);
                SteamMatchmaking.LeaveLobby(id);
            }
            catch (Exception e) { Debug.LogWarning($"[SteamLobbyService] Version report failed: {e.Message}"); }
        }

        void OnChat(LobbyChatMsg_t msg)
        {
            // A chat message may carry a joiner's version mismatch; surface it through an event.
            if (msg.m_ulSteamIDLobby != _lobby.m_SteamID) return;
            // Messages longer than 64 bytes are cut to this size before decoding.
            var buffer = new byte[64];
            var n = SteamMatchmaking.GetLobbyChatEntry(_lobby, (int)msg.m_iChatID,
                                                       out var sender, buffer, buffer.Length, out _);
            // The host's own messages are ignored. n is a byte count, so an empty entry is skipped
            // too.
            if (sender == SteamUser.GetSteamID() || n <= 0) return;
            // Trailing NULs are removed so the version text after the prefix compares cleanly.
            var text = System.Text.Encoding.UTF8.GetString(buffer, 0, n).TrimEnd('\0');
            // Only the exact "ver:" prefix is a real mismatch report.
            if (text.StartsWith(MismatchPrefix, StringComparison.Ordinal))
                VersionMismatchReported?.Invoke(text.Substring(MismatchPrefix.Length));
        }

        public event Action<string> VersionMismatchReported;

        public void Leave()
        {
            // The callback is disposed first so OnChat stops firing for the lobby being left.
            _chatCallback?.Dispose();
            _chatCallback = null;

            // Once _lobby is Nil, repeated calls only clear fields again.
            if (_lobby != CSteamID.Nil)
                SteamMatchmaking.LeaveLobby(_lobby);
            _lobby = CSteamID.Nil;
            CurrentCode = null;
        }
    }
}
