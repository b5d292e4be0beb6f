namespace ObveRa.Platforms.Steam
{
    /// <summary>How a leaderboard Steam creates for a declared board ranks its scores.</summary>
    public enum SteamLeaderboardSort
    {
        Ascending,
        Descending
    }

    /// <summary>How Steam shows a declared board's scores.</summary>
    public enum SteamLeaderboardDisplay
    {
        Numeric,
        TimeSeconds,
        TimeMilliseconds
    }

    /// <summary>KeepBest files a score only when it beats the player's best; ForceUpdate always replaces it.</summary>
    public enum SteamLeaderboardUploadMode
    {
        KeepBest,
        ForceUpdate
    }

    /// <summary>Which rows a leaderboard download returns.</summary>
    public enum SteamLeaderboardScope
    {
        Global,
        AroundPlayer,
        Friends
    }

    /// <summary>Dialogs of the Steam overlay.</summary>
    public enum SteamOverlayDialog
    {
        Friends,
        Community,
        Players,
        Settings,
        OfficialGameGroup,
        Stats,
        Achievements
    }

    /// <summary>The screen corner Steam's notifications pop up in.</summary>
    public enum SteamNotificationCorner
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }

    public enum SteamAvatarSize
    {
        Small,
        Medium,
        Large
    }

    /// <summary>The layout of the Steam Deck's floating keyboard.</summary>
    public enum SteamKeyboardMode
    {
        SingleLine,
        MultipleLines,
        Email,
        Numeric
    }

    /// <summary>What the game is doing, as the Steam timeline shows it.</summary>
    public enum SteamTimelineMode
    {
        Menus,
        Playing,
        Staging,
        LoadingScreen
    }

    /// <summary>Whether Steam suggests a timeline event as a clip.</summary>
    public enum SteamTimelineClip
    {
        None,
        Standard,
        Featured
    }
}
