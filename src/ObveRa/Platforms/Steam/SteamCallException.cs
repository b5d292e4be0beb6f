namespace ObveRa.Platforms.Steam
{
    /// <summary>A Steam call that failed, with the kind of call that was made.</summary>
    public sealed class SteamCallException : System.Exception
    {
        /// <summary>
        /// The call kind on its own, without the surrounding message text.
        /// </summary>
        public string CallType { get; }

        public SteamCallException(string callType, string reason)
            : base("Steam " + callType + " failed: " + reason)
        {
            CallType = callType;
        }
    }
}
