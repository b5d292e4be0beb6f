namespace ObveRa.TalbeRen.UI.Menu
{
    /// <summary>
    /// The platform a live stream runs on, parsed case-insensitively from the backend's platform
    /// name; any other name is Unknown.
    /// </summary>
    public enum StreamPlatform
    {
        Unknown,
        Twitch,
        YouTube,
        Kick
    }
}
