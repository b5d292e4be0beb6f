namespace TalbeRen.Settings
{
    /// <summary>
    /// A rebindable action. KeyBindings indexes its tables with (GameAction)i for the first three,
    /// so their order is fixed.
    /// </summary>
    public enum GameAction
    {
        MoveLeft = 0,
        MoveRight = 1,
        NormalGas = 2,
        HoldToAim,
        MoveGear,
        FireRelease
    }
}
