using UnityEngine;

/// <summary>
/// The local reconstruction: Steam stays inactive, matches run on StudyMemoryTransport with the
/// host's own server, and bots fill the free seats.
/// </summary>
public static class StudyLocalMode
{
    public static readonly bool Enabled = true;
    /// <summary>Set by the host to skip the menu at boot and hand over to the local driver.</summary>
    public static bool AutoStart;
    /// <summary>
    /// The older menus start a local session through the driver. A driver already running is kept.
    /// </summary>
    public static void StartFromMenu()
    {
        if (Object.FindFirstObjectByType<StudyLocalDriver>()) return;
        var driver = new GameObject("Study local session");
        // The menu scene goes once the lobby loads, while the host may still wait for its guests.
        Object.DontDestroyOnLoad(driver);
        driver.AddComponent<StudyLocalDriver>();
    }
}
