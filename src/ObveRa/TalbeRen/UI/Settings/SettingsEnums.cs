namespace ObveRa.TalbeRen.UI.Settings
{
    /// <summary>The tabs of the settings panel.</summary>
    public enum SettingsTabType
    {
        General,
        Graphic,
        Sound,
        Control
    }

    /// <summary>The kinds of settings rows SettingsRowFactory builds from prefabs.</summary>
    public enum SettingsRowType
    {
        Header,
        Slider,
        Toggle,
        Button,
        NextPrevious,
        Keybind
    }
}
