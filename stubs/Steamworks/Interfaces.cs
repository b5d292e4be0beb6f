// Stand-in for Steamworks.NET: the interface classes, answering as a Steam client that is not running would (false, 0, empty, invalid ids; nothing owned, nothing purchased).
namespace Steamworks
{
    /// <summary>
    /// Every method in these classes answers at once with a fixed default. Steamworks.NET instead
    /// throws InvalidOperationException from these calls while the Steam API is not initialized.
    /// </summary>
    public static class SteamUser
    {
        /// <summary>
        /// This returns Nil, whose value is 0, so IsValid gives false for it.
        /// </summary>
        public static CSteamID GetSteamID() => CSteamID.Nil;
        public static bool BLoggedOn() => false;
        public static HAuthTicket GetAuthTicketForWebApi(string pchIdentity) => HAuthTicket.Invalid;
        public static void CancelAuthTicket(HAuthTicket hAuthTicket) { }
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() => string.Empty;
        public static string GetFriendPersonaName(CSteamID steamIDFriend) => string.Empty;
        public static bool RequestUserInformation(CSteamID steamIDUser, bool bRequireNameOnly) => false;
        public static int GetSmallFriendAvatar(CSteamID steamIDFriend) => 0;
        public static int GetMediumFriendAvatar(CSteamID steamIDFriend) => 0;
        public static int GetLargeFriendAvatar(CSteamID steamIDFriend) => 0;
        public static bool SetRichPresence(string pchKey, string pchValue) => false;
        public static void ClearRichPresence() { }
        public static void ActivateGameOverlay(string pchDialog) { }
        public static void ActivateGameOverlayToUser(string pchDialog, CSteamID steamID) { }
        public static void ActivateGameOverlayToWebPage(string pchURL, EActivateGameOverlayToWebPageMode eMode = EActivateGameOverlayToWebPageMode.k_EActivateGameOverlayToWebPageMode_Default) { }
        public static void ActivateGameOverlayToStore(AppId_t nAppID, EOverlayToStoreFlag eFlag) { }
        public static void ActivateGameOverlayInviteDialogConnectString(string pchConnectString) { }
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID() => AppId_t.Invalid;
        public static bool IsOverlayEnabled() => false;
        public static bool IsSteamRunningOnSteamDeck() => false;
        public static bool IsSteamInBigPictureMode() => false;
        public static string GetIPCountry() => string.Empty;

        public static bool GetImageSize(int iImage, out uint pnWidth, out uint pnHeight)
        {
            pnWidth = pnHeight = 0;
            return false;
        }

        public static bool GetImageRGBA(int iImage, byte[] pubDest, int nDestBufferSize) => false;

        public static bool ShowGamepadTextInput(EGamepadTextInputMode eInputMode, EGamepadTextInputLineMode eLineInputMode,
            string pchDescription, uint unCharMax, string pchExistingText) => false;

        public static bool ShowFloatingGamepadTextInput(EFloatingGamepadTextInputMode eKeyboardMode, int nTextFieldXPosition,
            int nTextFieldYPosition, int nTextFieldWidth, int nTextFieldHeight) => false;

        public static bool DismissFloatingGamepadTextInput() => false;
        public static bool DismissGamepadTextInput() => false;
        public static uint GetEnteredGamepadTextLength() => 0;

        public static bool GetEnteredGamepadTextInput(out string pchText, uint cchText)
        {
            pchText = string.Empty;
            return false;
        }

        public static void SetOverlayNotificationPosition(ENotificationPosition eNotificationPosition) { }
        public static void SetOverlayNotificationInset(int nHorizontalInset, int nVerticalInset) { }
    }

    public static class SteamApps
    {
        public static string GetCurrentGameLanguage() => string.Empty;

        /// <summary>
        /// This gives length 0 and an empty string whatever buffer size is passed, where the real
        /// call copies the launch command line and returns its byte count.
        /// </summary>
        public static int GetLaunchCommandLine(out string pszCommandLine, int cubCommandLine)
        {
            pszCommandLine = string.Empty;
            return 0;
        }

        public static bool BIsSubscribedApp(AppId_t appID) => false;
        public static bool BIsDlcInstalled(AppId_t appID) => false;
        public static uint GetEarliestPurchaseUnixTime(AppId_t nAppID) => 0;
        public static int GetDLCCount() => 0;

        public static bool BGetDLCDataByIndex(int iDLC, out AppId_t pAppID, out bool pbAvailable, out string pchName, int cchNameBufferSize)
        {
            pAppID = AppId_t.Invalid;
            pbAvailable = false;
            pchName = string.Empty;
            return false;
        }

        public static void InstallDLC(AppId_t nAppID) { }
        public static void UninstallDLC(AppId_t nAppID) { }

        public static bool GetDlcDownloadProgress(AppId_t nAppID, out ulong punBytesDownloaded, out ulong punBytesTotal)
        {
            punBytesDownloaded = punBytesTotal = 0;
            return false;
        }
    }

    public static class SteamRemoteStorage
    {
        public static bool IsCloudEnabledForAccount() => false;
        public static bool IsCloudEnabledForApp() => false;

        public static bool GetQuota(out ulong pnTotalBytes, out ulong puAvailableBytes)
        {
            pnTotalBytes = puAvailableBytes = 0;
            return false;
        }

        public static bool FileExists(string pchFile) => false;
        public static bool FileDelete(string pchFile) => false;
        public static int GetFileSize(string pchFile) => 0;
        /// <summary>
        /// pvData is never written and 0 bytes are reported, so a caller that ignores the count
        /// sees whatever the buffer held before.
        /// </summary>
        public static int FileRead(string pchFile, byte[] pvData, int cubDataToRead) => 0;
        public static bool FileWrite(string pchFile, byte[] pvData, int cubData) => false;
    }

    public static class SteamUserStats
    {
        public static bool GetStat(string pchName, out int pData) { pData = 0; return false; }
        public static bool GetStat(string pchName, out float pData) { pData = 0f; return false; }
        public static bool SetStat(string pchName, int nData) => false;
        public static bool SetStat(string pchName, float fData) => false;
        public static bool GetAchievement(string pchName, out bool pbAchieved) { pbAchieved = false; return false; }
        public static bool SetAchievement(string pchName) => false;
        public static bool IndicateAchievementProgress(string pchName, uint nCurProgress, uint nMaxProgress) => false;
        public static uint GetNumAchievements() => 0;
        public static string GetAchievementName(uint iAchievement) => string.Empty;

        public static bool GetAchievementAndUnlockTime(string pchName, out bool pbAchieved, out uint punUnlockTime)
        {
            pbAchieved = false;
            punUnlockTime = 0;
            return false;
        }

        public static string GetAchievementDisplayAttribute(string pchName, string pchKey) => string.Empty;
        /// <summary>
        /// The asynchronous calls here and below return SteamAPICall_t.Invalid, the SDK's value for
        /// a call that failed to start, so no call result arrives for them.
        /// </summary>
        public static SteamAPICall_t RequestGlobalAchievementPercentages() => SteamAPICall_t.Invalid;
        public static bool GetAchievementAchievedPercent(string pchName, out float pflPercent) { pflPercent = 0f; return false; }
        public static bool StoreStats() => false;
        public static int GetAchievementIcon(string pchName) => 0;
        public static SteamAPICall_t FindLeaderboard(string pchLeaderboardName) => SteamAPICall_t.Invalid;

        public static SteamAPICall_t FindOrCreateLeaderboard(string pchLeaderboardName, ELeaderboardSortMethod eLeaderboardSortMethod,
            ELeaderboardDisplayType eLeaderboardDisplayType) => SteamAPICall_t.Invalid;

        public static SteamAPICall_t UploadLeaderboardScore(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardUploadScoreMethod eLeaderboardUploadScoreMethod,
            int nScore, int[] pScoreDetails, int cScoreDetailsCount) => SteamAPICall_t.Invalid;

        public static SteamAPICall_t DownloadLeaderboardEntries(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardDataRequest eLeaderboardDataRequest,
            int nRangeStart, int nRangeEnd) => SteamAPICall_t.Invalid;

        /// <summary>
        /// pDetails is left as passed. The entry comes back all zero, including a user id for which
        /// IsValid gives false.
        /// </summary>
        public static bool GetDownloadedLeaderboardEntry(SteamLeaderboardEntries_t hSteamLeaderboardEntries, int index,
            out LeaderboardEntry_t pLeaderboardEntry, int[] pDetails, int cDetailsMax)
        {
            pLeaderboardEntry = default;
            return false;
        }
    }

    public static class SteamMatchmaking
    {
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers) => SteamAPICall_t.Invalid;
        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby) => SteamAPICall_t.Invalid;
        public static void LeaveLobby(CSteamID steamIDLobby) { }
        public static SteamAPICall_t RequestLobbyList() => SteamAPICall_t.Invalid;
        public static void AddRequestLobbyListStringFilter(string pchKeyToMatch, string pchValueToMatch, ELobbyComparison eComparisonType) { }
        public static void AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter eLobbyDistanceFilter) { }
        public static void AddRequestLobbyListResultCountFilter(int cMaxResults) { }
        public static void AddRequestLobbyListFilterSlotsAvailable(int nSlotsAvailable) { }
        public static CSteamID GetLobbyByIndex(int iLobby) => CSteamID.Nil;
        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) => string.Empty;
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) => false;
        public static int GetNumLobbyMembers(CSteamID steamIDLobby) => 0;
        public static int GetLobbyMemberLimit(CSteamID steamIDLobby) => 0;
        public static bool SendLobbyChatMsg(CSteamID steamIDLobby, byte[] pvMsgBody, int cubMsgBody) => false;

        /// <summary>
        /// This returns 0 bytes with a Nil sender and the invalid entry type, and pvData is not
        /// written.
        /// </summary>
        public static int GetLobbyChatEntry(CSteamID steamIDLobby, int iChatID, out CSteamID pSteamIDUser, byte[] pvData,
            int cubData, out EChatEntryType peChatEntryType)
        {
            pSteamIDUser = CSteamID.Nil;
            peChatEntryType = EChatEntryType.k_EChatEntryTypeInvalid;
            return 0;
        }
    }

    public static class SteamTimeline
    {
        public static void SetTimelineTooltip(string pchDescription, float flTimeDelta) { }
        public static void ClearTimelineTooltip(float flTimeDelta) { }
        public static void SetTimelineGameMode(ETimelineGameMode eMode) { }

        /// <summary>
        /// default gives the handle 0 for every event; EndRangeTimelineEvent and
        /// RemoveTimelineEvent accept it and do nothing.
        /// </summary>
        public static TimelineEventHandle_t AddInstantaneousTimelineEvent(string pchTitle, string pchDescription, string pchIcon,
            uint unIconPriority, float flStartOffsetSeconds, ETimelineEventClipPriority ePossibleClip) => default;

        public static TimelineEventHandle_t AddRangeTimelineEvent(string pchTitle, string pchDescription, string pchIcon,
            uint unIconPriority, float flStartOffsetSeconds, float flDuration, ETimelineEventClipPriority ePossibleClip) => default;

        public static TimelineEventHandle_t StartRangeTimelineEvent(string pchTitle, string pchDescription, string pchIcon,
            uint unPriority, float flStartOffsetSeconds, ETimelineEventClipPriority ePossibleClip) => default;

        public static void EndRangeTimelineEvent(TimelineEventHandle_t ulEvent, float flEndOffsetSeconds) { }
        public static void RemoveTimelineEvent(TimelineEventHandle_t ulEvent) { }
        public static void StartGamePhase() { }
        public static void EndGamePhase() { }
        public static void SetGamePhaseID(string pchPhaseID) { }
        public static void AddGamePhaseTag(string pchTagName, string pchTagIcon, string pchTagGroup, uint unPriority) { }
        public static void SetGamePhaseAttribute(string pchAttributeGroup, string pchAttributeValue, uint unPriority) { }
        public static void OpenOverlayToGamePhase(string pchPhaseID) { }
        public static void OpenOverlayToTimelineEvent(TimelineEventHandle_t ulEvent) { }
    }
}
