using System;
using Steamworks;

namespace ObveRa.Platforms.Steam
{
    /// <summary>
    /// One row of a leaderboard — who, where, how many points.
    /// </summary>
    public sealed class SteamLeaderboardEntry
    {
        public ulong SteamId { get; internal set; }

        /// <summary>1-based global rank.</summary>
        public int Rank { get; internal set; }

        public int Score { get; internal set; }

        /// <summary>
        /// Whether this row is the local player. When false the persona name may be empty until Steam
        /// fetches it (the system requests it, so it is filled in on a refresh).
        /// </summary>
        public bool IsLocalPlayer { get; internal set; }

        /// <summary>The values the player attached with the score (empty when none were sent).</summary>
        public int[] Details { get; internal set; } = Array.Empty<int>();

        /// <summary>
        /// Read from Steam on every access rather than stored, so the same entry shows the name
        /// once Steam has fetched it; empty instead of null until then.
        /// </summary>
        public string PersonaName => SteamFriends.GetFriendPersonaName(new CSteamID(SteamId)) ?? string.Empty;
    }
}
