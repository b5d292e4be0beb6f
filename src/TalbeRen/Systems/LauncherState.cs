namespace TalbeRen.Systems
{
    /// <summary>Where the player is in the session flow (ConnectionSystem.State).</summary>
    public enum LauncherState
    {
        Menu,
        Connecting,
        Lobby,
        InLobby,
        InGame,
        Racing,
        Finished
    }
}
