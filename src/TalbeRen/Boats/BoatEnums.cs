using System;

namespace TalbeRen.Boats
{
    /// <summary>Why a boat died; None respawns it without a death.</summary>
    public enum DeathCause
    {
        None,
        Wall,
        Obstacle,
        Needle,
        Void,
        Fire,
        Shark,
        Crocodile
    }

    /// <summary>The timed statuses on a boat; the synced set of what is active now.</summary>
    [Flags]
    public enum BoatStatusFlags
    {
        None = 0,
        Slow = 1 << 0,
        ForcedGas = 1 << 1,
        Electric = 1 << 2,
        Knockback = 1 << 3,
        Invulnerable = 1 << 4,
        GasBoost = 1 << 5,
        GasNerf = 1 << 6,
        MassHeavy = 1 << 7,
        MassLight = 1 << 8,
        Plank = 1 << 9
    }

    /// <summary>
    /// Index of a status's end tick in NetworkBoat.StatusEndTicks (10 entries). Count marks an
    /// effect that has no timed status.
    /// </summary>
    public enum BoatStatusSlot
    {
        Slow = 0,
        ForcedGas = 1,
        Electric = 2,
        Knockback = 3,
        Invulnerable = 4,
        GasBoost = 5,
        GasNerf = 6,
        MassHeavy = 7,
        MassLight = 8,
        Plank = 9,
        Count = 10
    }
}
