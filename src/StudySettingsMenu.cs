using UnityEngine;

/// <summary>The in-game settings overlay. It counts as open while it is enabled.</summary>
public sealed class StudySettingsMenu : MonoBehaviour
{
    static StudySettingsMenu current;
    public static bool IsOpen => current;
    void OnEnable() { current = this; }
    void OnDisable() { if (current == this) current = null; }
}
