/*
 * Sets up and judges sprint races. Prepare adds the timed HUD and, on map 6, builds three trigger
 * gates along Level1Checkpoints and registers them with the track. CanPass and CanFinish use
 * StudyTimedRace.CanCross except on map 7, where a forward-motion test decides. Progress converts
 * a boat's position into a 0..1 fraction of route length for ranking.
 */
using UnityEngine;
using TalbeRen.Boats;
using TalbeRen.Networking;
using TalbeRen.Track;
using TalbeRen.Water;

public static class StudySprintRace
{
    public static void Prepare(Transform root, RaceTrack track)
    {
        if (!StudyMapCatalog.Sprint(RaceState.Instance) || !track || !track.FinishPoint) { return; }
        if (!root.GetComponent<StudyTimedRaceHud>()) { root.gameObject.AddComponent<StudyTimedRaceHud>(); }
        if (RaceState.Instance.MapId != 6) { return; }

        Vector2[] points = FbxTracks.Level1Checkpoints;
        for (int checkpoint = 1; checkpoint <= 3; checkpoint++)
        {
            // Gates sit at route points 3, 6 and 9.
            int route = checkpoint * 3;
            // Reuse gates left from an interrupted edit instead of duplicating rewards/HUD listeners.
            Transform existing = root.Find("Deserto - validacao " + checkpoint);
            GameObject gate = existing ? existing.gameObject : new GameObject("Deserto - validacao " + checkpoint);
            gate.transform.SetParent(root, true);
            // Exact navigated checkpoint: same position and direction as the real race logic.
            gate.transform.SetPositionAndRotation(FbxTracks.World(points[route], 2f, 1f), FbxTracks.Heading(points, route, false));
            BoxCollider sensor = gate.GetComponent<BoxCollider>(); if (!sensor) { sensor = gate.AddComponent<BoxCollider>(); }
            // The trigger is 18 wide, 8 tall and 1.2 deep along the gate's facing.
            sensor.isTrigger = true; sensor.size = new Vector3(18f, 8f, 1.2f);
            RaceZone zone = gate.GetComponent<RaceZone>(); if (!zone) { zone = gate.AddComponent<RaceZone>(); }
            zone.Configure(RaceZone.ZoneKind.Checkpoint, checkpoint);
            track.RegisterCheckpoint(checkpoint, gate.transform);
        }
        track.FinishPoint.rotation = FbxTracks.Heading(points, points.Length - 1, false);
    }

    // Checkpoint both geometric sides: leaving it backwards cannot bank its reward.
    public static bool CanPass(NetworkBoat boat, Transform gate, int checkpoint)
    {
        if (RaceState.Instance.MapId != 7)
        { return StudyTimedRace.CanCross(boat, gate); }
        // For checkpoint 0 the index clamps to 0. The required direction runs from the previous
        // checkpoint to this gate, or follows gate.forward when no transform is returned.
        Transform previous = RaceTrack.Instance.GetCheckpoint(Mathf.Max(0, checkpoint - 1));
        return Forward(boat, previous ? gate.position - previous.position : gate.forward);
    }

    private static bool Forward(NetworkBoat boat, Vector3 direction)
    {
        if (!boat || !boat.Rigidbody) { return false; }
        // A boat passes only with horizontal speed above 0.05 along the flattened direction and a
        // height within 3.5 of the sampled water; a failed water sample rejects the crossing.
        direction.y = 0f;
        Vector3 velocity = boat.Rigidbody.linearVelocity; velocity.y = 0f;
        return Vector3.Dot(velocity, direction.normalized) > .05f && WaterSystem.TrySampleWater(boat.transform.position, out float waterY, out _) && Mathf.Abs(boat.transform.position.y - waterY) < 3.5f;
    }

    public static bool CanFinish(NetworkBoat boat, RaceTrack track)
    {
        RaceState race = RaceState.Instance;
        // Only a live boat whose current checkpoint is the last one may finish, and only while the
        // race can move and has no winner.
        if (!race || !race.CanMove || race.HasWinner || !boat || boat.IsDead || !track.FinishPoint || boat.CurrentCheckpointId != track.CheckpointCount - 1) { return false; }
        return race.MapId != 7 ? StudyTimedRace.CanCross(boat, track.FinishPoint) : Forward(boat, track.FinishPoint.position - track.GetCheckpoint(track.CheckpointCount - 1).position);
    }

    // Projects every boat onto its current route segment, not onto just the next checkpoint.
    public static float Progress(NetworkBoat boat)
    {
        if (!boat) { return 0f; }
        if (RaceState.Instance && RaceState.Instance.MapId == 7)
        {
            RaceTrack generated = RaceTrack.Instance;
            if (!generated || !generated.FinishPoint) { return 0f; }
            float generatedLength = 0f, generatedCovered = 0f;
            // Segments run from checkpoint to checkpoint, and the last one runs to the finish.
            // Earlier segments count in full and the current one counts by its clamped projection;
            // for example, lengths 10, 20, 30 with the boat halfway along the second give (10 +
            // 10) / 60 ≈ 0.33.
            for (int i = 0; i < generated.CheckpointCount; i++)
            {
                Vector3 a = generated.GetCheckpoint(i).position;
                Vector3 b = (i + 1 < generated.CheckpointCount ? generated.GetCheckpoint(i + 1) : generated.FinishPoint).position;
                Vector3 d = b - a; float length = d.magnitude;
                if (i < boat.CurrentCheckpointId) { generatedCovered += length; }
                else if (i == boat.CurrentCheckpointId)
                {
                    Vector3 flat = new Vector3(d.x, 0f, d.z);
                    generatedCovered += length * Mathf.Clamp01(Vector3.Dot(boat.transform.position - a, flat) / Mathf.Max(.001f, flat.sqrMagnitude));
                }
                generatedLength += length;
            }
            return generatedLength > 0f ? generatedCovered / generatedLength : 0f;
        }
        Vector2[] points = FbxTracks.Level1Checkpoints;
        // Example: checkpoint 1 limits the search to segments 3, 4 and 5; first is clamped to 9
        // and last never passes the final point.
        int first = Mathf.Clamp(boat.CurrentCheckpointId * 3, 0, 9), last = Mathf.Min(first + 3, points.Length - 1);
        // XZ progress ignores a native Y error, so height noise cannot reverse rank.
        float best = float.PositiveInfinity, covered = 0f, total = 0f;
        for (int i = 0; i < points.Length - 1; i++)
        {
            Vector2 a = points[i] * 2f, d = (points[i + 1] - points[i]) * 2f; float len = d.magnitude;
            if (i >= first && i < last)
            {
                Vector2 p = new Vector2(boat.transform.position.x, boat.transform.position.z);
                float u = Mathf.Clamp01(Vector2.Dot(p - a, d) / d.sqrMagnitude), gap = (p - a - d * u).sqrMagnitude;
                // The nearest allowed segment wins, and covered is all earlier length plus the
                // fraction along that segment.
                if (gap < best) { best = gap; covered = total + u * len; }
            }
            total += len;
        }
        return total > 0f ? covered / total : 0f;
    }

}
