/*
 * Adds nothing to SettingsRowBase; all of its behaviour comes from the base.
 */
namespace ObveRa.TalbeRen.UI.Settings
{
    public class HeaderSettingsRow : SettingsRowBase
    {
    }
}
