// Stand-in for Steamworks.NET: the callback and call-result structs the game names (never delivered: the client is not running).
namespace Steamworks
{
    /// <summary>
    /// Unlike Steamworks.NET's callback structs, none of these carries a k_iCallback id or a
    /// StructLayout attribute, and several declare fewer fields than the real ones.
    /// </summary>
    public struct GameOverlayActivated_t { public byte m_bActive; public bool m_bUserInitiated; public AppId_t m_nAppID; }
    public struct NewUrlLaunchParameters_t { }
    public struct SteamShutdown_t { }
    public struct AppResumingFromSuspend_t { }
    public struct FloatingGamepadTextInputDismissed_t { }
    public struct GamepadTextInputDismissed_t { public bool m_bSubmitted; public uint m_unSubmittedText; public AppId_t m_unAppID; }
    public struct DlcInstalled_t { public AppId_t m_nAppID; }
    public struct MicroTxnAuthorizationResponse_t { public uint m_unAppID; public ulong m_ulOrderID; public byte m_bAuthorized; }
    public struct GameRichPresenceJoinRequested_t { public CSteamID m_steamIDFriend; public string m_rgchConnect; }
    /// <summary>
    /// m_nChangeFlags is a plain int here, where Steamworks.NET types it as the EPersonaChange
    /// flags enum.
    /// </summary>
    public struct PersonaStateChange_t { public ulong m_ulSteamID; public int m_nChangeFlags; }
    public struct AvatarImageLoaded_t { public CSteamID m_steamID; public int m_iImage; public int m_iWide; public int m_iTall; }

    public struct GetTicketForWebApiResponse_t
    {
        public HAuthTicket m_hAuthTicket;
        public EResult m_eResult;
        public int m_cubTicket;
        public byte[] m_rgubTicket;
    }

    public struct UserStatsStored_t { public ulong m_nGameID; public EResult m_eResult; }

    public struct UserAchievementStored_t
    {
        public ulong m_nGameID;
        public string m_rgchAchievementName;
        public uint m_nCurProgress;
        public uint m_nMaxProgress;
    }

    public struct GlobalAchievementPercentagesReady_t { public ulong m_nGameID; public EResult m_eResult; }

    public struct UserAchievementIconFetched_t
    {
        public ulong m_nGameID;
        public string m_rgchAchievementName;
        public int m_nIconHandle;
    }

    public struct LeaderboardFindResult_t { public SteamLeaderboard_t m_hSteamLeaderboard; public byte m_bLeaderboardFound; }

    public struct LeaderboardScoresDownloaded_t
    {
        public SteamLeaderboard_t m_hSteamLeaderboard;
        public SteamLeaderboardEntries_t m_hSteamLeaderboardEntries;
        public int m_cEntryCount;
    }

    public struct LeaderboardScoreUploaded_t
    {
        public byte m_bSuccess;
        public SteamLeaderboard_t m_hSteamLeaderboard;
        public int m_nScore;
        public byte m_bScoreChanged;
        public int m_nGlobalRankNew;
        public int m_nGlobalRankPrevious;
    }

    public struct LobbyCreated_t { public EResult m_eResult; public ulong m_ulSteamIDLobby; }
    public struct LobbyMatchList_t { public uint m_nLobbiesMatching; }

    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_EChatRoomEnterResponse;
    }

    public struct LobbyChatMsg_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_iChatID;
    }
}
