namespace TalbeRen.Settings
{
    /// <summary>
    /// A rebindable action. KeyBindings indexes its tables with (GameAction)i, so their order is fixed.
    /// </summary>
    public enum GameAction
    {
        MoveLeft = 0,
        MoveRight = 1,
        NormalGas = 2
    }
}
