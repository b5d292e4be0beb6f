namespace ObveRa.Utils
{
    /// <summary>GameLogger levels, rising with severity: a message passes at or above the current level.</summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }
}
