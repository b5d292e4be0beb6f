using UnityEngine;

/// <summary>Picks crew seat colours from a vivid palette, spread per team.</summary>
public static class StudyCrewColors
{
    private static readonly int[] Vivid = { 4, 5, 6, 7, 0, 8, 9, 10 };

    /// <summary>The first seat of team 0 keeps the player's color; all others come from a vivid varied palette.</summary>
    public static int ForSeat(int slot, int mode, int playerColor, int boatSeed)
    {
        int crew = StudyGameModes.CrewSize(mode);
        int team = StudyGameModes.TeamForSlot(slot, mode);
        int insideTeam = slot % crew;
        if (team == 0 && insideTeam == 0)
        {
            return Mathf.Clamp(playerColor, 0, StudyCapybaraSkin.Names.Length - 1);
        }
        // Unchecked multiplies wrap around, and the xor-shift folds high bits into low ones. The
        // step is always odd (1, 3, 5 or 7), so up to 8 seats in a team get distinct palette
        // entries.
        uint seed = (uint)((boatSeed * unchecked((int)0x9E3779B1)) + (team * unchecked((int)0x85EBCA77)));
        seed ^= seed >> 16;
        int step = 1 + (int)((seed % 4u) * 2u);
        int offset = (int)(team == 0 ? (uint)playerColor : ((seed >> 8) % 8u));
        // The double modulo keeps the index in 0..7 even when offset is negative.
        return Vivid[(((offset + (insideTeam * step)) % 8) + 8) % 8];
    }
}
