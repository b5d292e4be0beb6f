/*
 * Maps mode ids to player counts, crew sizes and team numbers, and sets up a local race's team
 * layout and bot teams. Mode 3 has 50 players in crews of 4, mode 1 has 16 and every other mode
 * has 4.
 */
using TalbeRen.Networking;
using TalbeRen.Players;
using UnityEngine;

public static class StudyGameModes
{
    public static int SelectedMode;
    public const int ArenaTeams = 13, ArenaCrew = 4, ArenaPlayers = 50;

    public static int PlayerCount(int mode)
    {
        if (mode == 3) return ArenaPlayers;
        return mode == 1 ? 16 : 4;
    }

    public static int CrewSize(int mode) { return mode == 3 ? ArenaCrew : 4; }
    /// <summary>
    /// Slots fill teams in order; slot 9 in mode 3 belongs to team 2 (9 / 4).
    /// </summary>
    public static int TeamForSlot(int slot, int mode) { return slot / CrewSize(mode); }
    /// <summary>
    /// The last arena team gets the remainder. Team 12 has 50 - 48 = 2 players, and any higher team
    /// clamps to 0.
    /// </summary>
    public static int CrewForTeam(int team, int mode) { return mode == 3 ? Mathf.Clamp(ArenaPlayers - team * ArenaCrew, 0, ArenaCrew) : CrewSize(mode); }
    public static int CrewForSlot(int slot, int mode) { return CrewForTeam(TeamForSlot(slot, mode), mode); }
    public static int MapForMode(int mode) { return StudyMapCatalog.MapId(mode, StudyModeCourses.Variant); }

    public static void ConfigureLocal(RaceState race)
    {
        // Does nothing unless the race is server-initialized, local mode and demo are both
        // enabled, and the race is not football.
        if (!race || !race.IsServerInitialized || !StudyLocalMode.Enabled || !StudyDemo.Enabled || race.IsFootball) return;
        // Team count rounds up: mode 3 gives ceil(50 / 4) = 13 teams and mode 1 gives 16 / 4 = 4.
        int crew = CrewSize(race.ModeId), teams = Mathf.CeilToInt(PlayerCount(race.ModeId) / (float)crew);
        race.SetTeamCount(teams); race.SetTeamSize(crew); race.SetBoatCount(teams); race.SetSectorLock(true); race.SetCrewBlocking(true);
        SelectedMode = race.ModeId;
        foreach (StudyBot bot in Object.FindObjectsByType<StudyBot>(FindObjectsSortMode.None))
        {
            TalbeRen.Players.PiratePlayer pirate = bot.GetComponent<TalbeRen.Players.PiratePlayer>();
            // Only bots whose player component is server-initialized get a team from their slot.
            if (pirate.IsServerInitialized) pirate.SetTeam(TeamForSlot(bot.Slot, race.ModeId));
        }
    }
}
