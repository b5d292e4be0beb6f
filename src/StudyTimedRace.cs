using TalbeRen.Boats;
using TalbeRen.Networking;
using TalbeRen.Track;
using UnityEngine;

/// <summary>
/// The timed team loop: crews lap the course for the match clock (RaceState starts 300 s), and when
/// it runs out the crew that covered the most distance wins; equal distances are a draw.
/// </summary>
public sealed class StudyTimedRace : MonoBehaviour
{
    public static StudyTimedRace Instance { get; private set; }
    public static bool IsMode(RaceState race) { return StudyMapCatalog.Competition(race) && race.MapId == StudyMapCatalog.TimedMap; }

    public void Initialize() { Instance = this; }
    void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>
    /// A gate only counts when the boat crosses it along the gate's forward axis, so a boat that
    /// backs through it banks nothing.
    /// </summary>
    public static bool CanCross(NetworkBoat boat, Transform gate)
    {
        if (!boat || !boat.Rigidbody || !gate) return false;
        Vector3 velocity = boat.Rigidbody.linearVelocity, forward = gate.forward;
        velocity.y = 0; forward.y = 0;
        return Vector3.Dot(velocity, forward.normalized) > .05f;
    }

    /// <summary>
    /// Laps covered: whole laps, plus the checkpoints passed in this lap, plus the boat's share of
    /// the way to the next gate. With 4 gates, lap 2 and halfway from gate 1 to 2 give 2.375.
    /// </summary>
    public float Distance(NetworkBoat boat)
    {
        RaceTrack track = RaceTrack.Instance;
        if (!boat) return 0f;
        int count = track ? track.CheckpointCount : 0;
        if (count <= 0) return boat.Lap;
        int current = Mathf.Clamp(boat.CurrentCheckpointId, 0, count - 1);
        Transform from = track.GetCheckpoint(current), to = track.GetCheckpoint((current + 1) % count);
        float share = 0f;
        if (from && to)
        {
            Vector3 span = to.position - from.position, offset = boat.transform.position - from.position;
            span.y = 0; offset.y = 0;
            share = Mathf.Clamp01(Vector3.Dot(offset, span) / Mathf.Max(.001f, span.sqrMagnitude));
        }
        return boat.Lap + (current + share) / count;
    }

    /// <summary>Server tick while the run is on: decides the race once the match clock expires.</summary>
    public void Tick(RaceState race)
    {
        if (!race || !race.IsServerInitialized || race.HasWinner || !race.MatchClock.Expired(race.TimeManager)) return;
        int winner = -1; float best = float.NegativeInfinity; bool tie = false;
        foreach (NetworkBoat boat in NetworkBoat.All)
        {
            if (!boat || boat.OwnerTeam < 0) continue;
            float covered = Distance(boat);
            if (covered > best) { best = covered; winner = boat.OwnerTeam; tie = false; }
            else if (covered == best && boat.OwnerTeam != winner) tie = true;
        }
        if (winner < 0 || tie) race.ReportDraw(); else race.ReportWinner(winner);
    }
}
