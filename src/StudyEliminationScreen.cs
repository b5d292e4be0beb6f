using TalbeRen.Boats;

/// <summary>The local player is out once their boat is dead; the HUD then gives way to the result.</summary>
public static class StudyEliminationScreen
{
    public static bool LocalEliminated
    {
        get { foreach (NetworkBoat boat in NetworkBoat.All) if (boat && boat.IsLocalBoat) return boat.IsDead; return false; }
    }
}
