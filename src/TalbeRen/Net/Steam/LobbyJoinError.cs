namespace TalbeRen.Net.Steam
{
    /// <summary>Why creating or joining a Steam lobby failed; None when it worked.</summary>
    public enum LobbyJoinError
    {
        None,
        NotFound,
        VersionMismatch,
        HostOlder,
        Full,
        SteamError
    }
}
