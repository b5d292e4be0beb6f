namespace TalbeRen.Obstacles
{
    /// <summary>
    /// The effect of a pickup. None is 0 because RaceState stores 0 for a pickup not rolled yet.
    /// </summary>
    public enum PickupEffectType
    {
        None = 0,
        GasBoost = 1,
        GasNerf = 2,
        MassHeavy = 3,
        MassLight = 4,
        Plank = 5,
        SpeedBoost = 6,
        Slow = 7
    }

    /// <summary>What an item box gives the boat that takes it.</summary>
    public enum ItemType
    {
        SpeedBoost
    }
}
