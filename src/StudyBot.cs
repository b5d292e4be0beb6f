using System.Collections.Generic;
using TalbeRen.Boats;
using TalbeRen.Networking;
using TalbeRen.Players;
using TalbeRen.Track;
using UnityEngine;

/// <summary>
/// A seat filled by the computer (or a human on autopilot). Each tick Input() turns the crew's
/// course into a pirate input: StudyBotTactics picks the waypoint, StudyBotControl adds the bot's
/// aim error and lapses, and the pirate walks round the hull to the seat whose thrust (inward, from
/// the seat) points at the waypoint, and holds gas when it is there and has gas to spare.
/// </summary>
public sealed class StudyBot : MonoBehaviour
{
    /// <summary>A seat within this many degrees of the ideal one pushes well enough to gas.</summary>
    const float GasCone = 35f;
    readonly StudyBotControl control = new StudyBotControl();
    bool? automatic; bool resting;

    public int Slot { get; set; }
    /// <summary>A pirate with an owning client is a human; server-spawned seats have none.</summary>
    public bool IsHuman { get { PiratePlayer pirate = GetComponent<PiratePlayer>(); return pirate && pirate.ClientId >= 0; } }
    /// <summary>Bots drive themselves unless told otherwise; humans only when switched on.</summary>
    public bool Automatic { get { return automatic ?? !IsHuman; } set { automatic = value; } }

    public PirateInput Input()
    {
        PiratePlayer pirate = GetComponent<PiratePlayer>();
        NetworkBoat boat = pirate ? pirate.Boat : null;
        RaceState race = RaceState.Instance;
        if (!pirate || !boat || !race || !race.CanMove || race.HasWinner || boat.IsDead || !boat.Rigidbody) return default;

        Vector3 waypoint = StudyBotTactics.Waypoint(boat, CourseGoal(boat, race), out StudyBotTactics.Personality profile, out string action);
        Vector3 desired = waypoint - boat.transform.position; desired.y = 0;
        if (desired.sqrMagnitude < .01f) return default;
        bool urgent = action == "Dodging" || action == "Safe zone" || action == "Unsticking";
        Vector3 intent = control.Read(desired.normalized, Time.time, StudyBotTactics.RoundSeed, Slot, boat.BoatIndex, profile.ability, urgent);

        // Thrust leaves the seat towards the hull's centre, so the seat for a push along intent
        // sits on the opposite side: local (sin a, 0, cos a) = -intent.
        Vector3 local = Quaternion.Inverse(boat.transform.rotation) * -intent;
        float seat = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
        float turn = Mathf.DeltaAngle(pirate.AttachmentAngle, seat);
        var input = new PirateInput { CircularMovement = Mathf.Clamp(turn / 20f, -1f, 1f) };

        // Gas is spent down to the reserve, then saved until the tank is back over the ready mark.
        PirateGas gas = pirate.Gas;
        float tank = gas && gas.MaxGas > 0 ? gas.GasEnergy / gas.MaxGas : 0f;
        if (tank <= control.ReserveLow) resting = true; else if (tank >= control.ReserveReady) resting = false;
        float speed = Vector3.Dot(boat.Rigidbody.linearVelocity, intent.normalized);
        input.NormalGas = Mathf.Abs(turn) <= GasCone && !control.Hesitating && (!resting || urgent) && gas && gas.HasGas && speed < profile.speed;
        return input;
    }

    /// <summary>The next gate of the boat's course, or the finish after the last one.</summary>
    static Vector3 CourseGoal(NetworkBoat boat, RaceState race)
    {
        RaceTrack track = RaceTrack.Instance;
        if (!track) return boat.transform.position + boat.transform.forward * 10f;
        int count = track.CheckpointCount, next = boat.CurrentCheckpointId + 1;
        if (count > 0 && (next < count || LevelBuilder.IsLoopingMap(race.MapId)))
        {
            Transform gate = track.GetCheckpoint(next % count);
            if (gate) return gate.position;
        }
        return track.FinishPoint ? track.FinishPoint.position : boat.transform.position + boat.transform.forward * 10f;
    }

    /// <summary>
    /// Host, after the boats are crewed: each crew takes its seats in slot order (humans first), so
    /// a bot keeps the same seat from round to round whatever order the pirates joined in.
    /// </summary>
    public static void SeatCrew()
    {
        var crews = new Dictionary<int, List<PiratePlayer>>();
        foreach (PiratePlayer pirate in PiratePlayer.Active)
        {
            if (!pirate || !pirate.IsServerInitialized || pirate.BoatIndex < 0) continue;
            if (!crews.TryGetValue(pirate.BoatIndex, out List<PiratePlayer> crew)) crews.Add(pirate.BoatIndex, crew = new List<PiratePlayer>());
            crew.Add(pirate);
        }
        foreach (List<PiratePlayer> crew in crews.Values)
        {
            var seats = new List<Vector2>();
            foreach (PiratePlayer pirate in crew) seats.Add(new Vector2(pirate.SectorCenter, pirate.SectorHalfWidth));
            seats.Sort((a, b) => a.x.CompareTo(b.x));
            crew.Sort((a, b) => SeatOrder(a).CompareTo(SeatOrder(b)));
            for (int i = 0; i < crew.Count; i++) { crew[i].AttachmentAngle = seats[i].x; crew[i].SetSector(seats[i].x, seats[i].y); }
        }
    }

    static int SeatOrder(PiratePlayer pirate)
    {
        StudyBot bot = pirate.GetComponent<StudyBot>();
        return bot && !bot.IsHuman ? bot.Slot : -1;
    }
}
