/*
 * An editor-only inspection mode, switched on by a PlayerPrefs flag and off in rumble races, that
 * keeps boats in play. It absorbs deaths, refills gas for StudyBot players on the server each
 * frame, and respawns boats stalled for 25 s or more. Stall rescues are limited per boat by a
 * static cooldown table.
 */
using System.Collections.Generic;
using UnityEngine;
using TalbeRen.Boats;
using TalbeRen.Networking;
using TalbeRen.Players;
using FishNet.Object;

public sealed class StudyMapInspection : MonoBehaviour
{
    static readonly Dictionary<int, float> recoveries = new Dictionary<int, float>();
    public static bool Enabled => Application.isEditor && PlayerPrefs.GetInt("StudyMapInspection", 0) == 1;

    /// <summary>
    /// Returns true for any non-None cause while enabled outside rumble. Only Void deaths also
    /// respawn the boat at the given pose.
    /// </summary>
    public static bool Protect(NetworkBoat boat, DeathCause cause, Vector3 respawn, Quaternion rotation)
    {
        if (!Enabled || cause == DeathCause.None || (RaceState.Instance && RaceState.Instance.IsRumble)) return false;
        if (cause == DeathCause.Void)
        {
            boat.RespawnAt(respawn, rotation, 3f, DeathCause.None);
            StudyDemo.Record("resgate_imortal_queda", boat.BoatIndex, boat);
        }
        return true;
    }

    void Update()
    {
        if (!Enabled) return;
        foreach (var bot in FindObjectsByType<StudyBot>(FindObjectsSortMode.None))
        {
            var player = bot.GetComponent<PiratePlayer>();
            if (player && player.IsServerInitialized && player.Gas != null) player.Gas.RefillForInspection();
        }
    }

    public static bool RecoverStuck(NetworkBoat boat, Vector3 target, float stalled)
    {
        if ((RaceState.Instance && RaceState.Instance.IsRumble) || !Enabled || stalled < 25f || !boat.IsServerInitialized) return false;
        int id = boat.GetInstanceID();
        // Cooldown is keyed by instance ID. A boat rescued at t=100 is refused until t=125.
        if (recoveries.TryGetValue(id, out float at) && Time.time - at < 25f) return false;
        recoveries[id] = Time.time;
        // Lifted half a unit above the target so it doesn't spawn inside the surface.
        boat.RespawnAt(target + Vector3.up * 0.5f, boat.transform.rotation, 3f, DeathCause.None);
        StudyDemo.Record("resgate_imortal_travado", boat.BoatIndex, boat);
        return true;
    }

    /// <summary>
    /// The table is static, so destroying any instance clears it for all boats.
    /// </summary>
    void OnDestroy() => recoveries.Clear();
}
