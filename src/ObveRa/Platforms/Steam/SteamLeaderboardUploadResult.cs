namespace ObveRa.Platforms.Steam
{
    /// <summary>
    /// What Steam filed a score under. A score that is not an improvement under
    /// <see cref="SteamLeaderboardUploadMode.KeepBest"/> is accepted as a call but not stored, so
    /// <see cref="ScoreChanged"/> tells the two apart.
    /// </summary>
    public readonly struct SteamLeaderboardUploadResult
    {
        public readonly bool Success;

        /// <summary>False and the previous rank reported, when the stored score already beat this one.</summary>
        public readonly bool ScoreChanged;

        /// <summary>1-based rank after the upload; 0 when unknown.</summary>
        public readonly int NewRank;
        /// <summary>
        /// 1-based rank before this upload, kept even when ScoreChanged is false.
        /// </summary>
        public readonly int PreviousRank;

        /// <summary>
        /// The default value: Success and ScoreChanged are false and both ranks are 0, so a failure
        /// looks like an unknown rank.
        /// </summary>
        public static SteamLeaderboardUploadResult Failed => default;

        public SteamLeaderboardUploadResult(bool success, bool scoreChanged, int newRank, int previousRank)
        {
            Success = success;
            ScoreChanged = scoreChanged;
            NewRank = newRank;
            PreviousRank = previousRank;
        }
    }
}
