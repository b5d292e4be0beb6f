using System.Collections;
using ObveRa.TalbeRen;
using TalbeRen.Networking;
using TalbeRen.Players;
using TalbeRen.Systems;
using UnityEngine;

/// <summary>
/// Runs one local session ("Study local session"): starts FishNet over StudyMemoryTransport, as
/// host or, for a relay guest, as guest. The host then seats bots in the free places, readies
/// everyone and begins the selected mode. Destroying it ends nothing by itself; the menu leaves
/// the session.
/// </summary>
public sealed class StudyLocalDriver : MonoBehaviour
{
    /// <summary>Human guests of a relay match get this long to join before bots take the race.</summary>
    const float GuestWait = 15f;

    /// <summary>The driver is kept across scene loads (the menu scene goes once the lobby loads) and goes itself once its session is set up.</summary>
    IEnumerator Start()
    {
        yield return Run();
        Destroy(gameObject);
    }

    IEnumerator Run()
    {
        ConnectionSystem connection = null;
        while (!(connection = Connection())) yield return null;
        if (!connection.IsSessionRunning && connection.Network)
        {
            connection.Network.TimeManager.SetTickRate((ushort)StudyOnlineSession.TickRate);
            connection.StartSolo();
        }
        // A guest only joins; the host of its match sets the race up.
        if (StudyOnlineLink.Guest) yield break;
        while (!connection.IsHost || !RaceState.Instance || !PiratePlayer.Local) yield return null;
        int humans = StudyOnlineLink.Active ? StudyOnlineLink.Instance.Humans : 1;
        for (float until = Time.unscaledTime + GuestWait; PiratePlayer.Active.Count < humans && Time.unscaledTime < until;) yield return null;
        if (!connection.IsHost || !RaceState.Instance) yield break;
        int mode = StudyGameModes.SelectedMode;
        RaceState.Instance.SetMode(mode);
        RaceState.Instance._mapId.Value = StudyGameModes.MapForMode(mode);
        connection.StudyCreateBots(StudyGameModes.PlayerCount(mode));
        foreach (PiratePlayer pirate in PiratePlayer.Active) if (pirate) pirate.HostSetReady(true);
        // The lobby's roster is scanned once a frame: it takes in the bots and ready flags set above.
        if (CoreSystemHandler.Instance.TryGetSystem(out LobbySystem lobby)) lobby.RefreshForStart();
        if (CoreSystemHandler.Instance.TryGetSystem(out RaceLauncherSystem launcher)) launcher.BeginRace();
    }

    static ConnectionSystem Connection()
    {
        // HasInstance first: a lookup before the core exists would search the scene and log.
        if (!CoreSystemHandler.HasInstance || !CoreSystemHandler.Instance.IsInitialized) return null;
        return CoreSystemHandler.Instance.TryGetSystem(out ConnectionSystem connection) ? connection : null;
    }
}
