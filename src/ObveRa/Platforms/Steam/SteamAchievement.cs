using Steamworks;

namespace ObveRa.Platforms.Steam
{
    /// <summary>
    /// One achievement as the app sees it: its Steam id, what to call it,
    /// and whether this user already has it.
    /// </summary>
    public sealed class SteamAchievement
    {
        /// <summary>
        /// Setters are internal, so only this assembly fills these in; other code only reads them.
        /// </summary>
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        public bool Hidden { get; internal set; }

        public bool Unlocked { get; internal set; }

        /// <summary>Null while this user has not unlocked it.</summary>
        public System.DateTime? UnlockedAtUtc { get; internal set; }

        /// <summary>
        /// Share of all players holding it, 0-100. Negative while the global stats have not
        /// been fetched.
        /// </summary>
        public float GlobalPercent { get; internal set; } = -1f;
    }
}
