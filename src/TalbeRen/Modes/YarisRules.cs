/*
 * Server-side rules for the race mode whose id is 1. On each network tick it marks boats that have
 * completed their laps and starts a grace timer at the first finish. It then reports a winner to
 * RaceState once every boat has finished or the timer runs out. The timed study mode hands its
 * tick to StudyTimedRace, and on sprint maps OnBoatFinished ends the race at the first finish.
 * FinishedCount and GraceTimer are shared by the tick and OnBoatFinished and are reset on server
 * start and on rematch. BoatRank, Leader and BoatAhead order boats by the integer score from
 * Progress.
 */
using FishNet.Object;
using FishNet.Utility.Template;
using TalbeRen.Net;
using TalbeRen.Networking;
using TalbeRen.Track;
using UnityEngine;

namespace TalbeRen.Modes
{
    [DisallowMultipleComponent]
    public class YarisRules : TickNetworkBehaviour
    {
        [Tooltip("Ilk bot bitince kalanlara taninan sure (sn). Dolunca yaris zorla kapanir.")]
        [SerializeField] private float _graceSeconds = 20f;

        private const int MyMode = 1;

        /// <summary>
        /// None until a first finish starts it; it is checked every tick, so expiry ends the race
        /// even while boats are still running.
        /// </summary>
        private TickTimer GraceTimer;
        private int FinishedCount;

        public static YarisRules Instance { get; private set; }

        /// <summary>
        /// Requires the server side, so ticks and finish reports do nothing on a pure client; it
        /// also covers the null check on RaceState.
        /// </summary>
        private bool Active => IsServerInitialized && RaceState.Instance != null && RaceState.Instance.ModeId == MyMode;

        /// <summary>
        /// Reads only RaceState and the map id, so it also works on clients.
        /// </summary>
        public static bool IsLapRace => RaceState.Instance != null && LevelBuilder.IsLoopingMap(RaceState.Instance.MapId);

        public override void Awake()
        {
            SetTickCallbacks(TickCallback.Tick);
        }

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            Instance = this;
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            GraceTimer = TickTimer.None;
            FinishedCount = 0;
        }

        public override void OnStopNetwork()
        {
            base.OnStopNetwork();
            if (Instance == this) Instance = null;
        }

        public void ResetForRematch()
        {
            if (!IsServerInitialized) return;
            GraceTimer = TickTimer.None;
            FinishedCount = 0;
        }

        protected override void TimeManager_OnTick()
        {
            RaceState rs = RaceState.Instance;
            // Active has already checked RaceState.Instance, so rs is not null past this point.
            if (!Active || !rs.RaceRunning || rs.HasWinner) return;

            if (StudyTimedRace.IsMode(rs))
            {
                StudyTimedRace.Instance?.Tick(rs);
                return;
            }

            if (IsLapRace)
            {
                foreach (Boats.NetworkBoat boat in Boats.NetworkBoat.All)
                {
                    // A boat counts as finished once its lap reaches LapCount and it has no rank
                    // yet. Boats reaching that point in the same tick are ranked in
                    // NetworkBoat.All order.
                    if (boat == null || boat.FinishRank != 0 || boat.Lap < rs.LapCount) continue;
                    FinishedCount++;
                    boat.SetFinished(FinishedCount);
                    if (FinishedCount == 1) GraceTimer = TickTimer.CreateFromSeconds(TimeManager, _graceSeconds);
                }
            }

            // Example: with 4 boats, the first finisher starts a 20 s timer, and the winner is
            // declared when the fourth boat finishes or the timer expires, whichever comes first.
            // FinishedCount > 0 stops a BoatCount of 0 from ending the race at once.
            if ((FinishedCount >= rs.BoatCount && FinishedCount > 0) || GraceTimer.Expired(TimeManager))
                DeclareWinner(rs);
        }

        public void OnBoatFinished(Boats.NetworkBoat boat, int rank)
        {
            RaceState rs = RaceState.Instance;
            if (!Active || boat == null || rs == null || rs.HasWinner) return;
            // Sprint maps end the race at the first reported finish.
            if (StudyMapCatalog.Sprint(rs)) { rs.ReportWinner(boat.OwnerTeam); return; }
            // Max keeps the count from dropping if ranks are reported out of order.
            FinishedCount = Mathf.Max(FinishedCount, rank);
            if (rank == 1) GraceTimer = TickTimer.CreateFromSeconds(TimeManager, _graceSeconds);
            if (FinishedCount >= rs.BoatCount) DeclareWinner(rs);
        }

        private void DeclareWinner(RaceState race)
        {
            // A rank-1 boat wins, otherwise the progress leader; with no boats nothing is
            // reported, and the next tick calls this again.
            foreach (Boats.NetworkBoat boat in Boats.NetworkBoat.All)
            {
                if (boat != null && boat.FinishRank == 1)
                {
                    race.ReportWinner(boat.OwnerTeam);
                    return;
                }
            }
            Boats.NetworkBoat leader = Leader();
            if (leader != null) race.ReportWinner(leader.OwnerTeam);
        }

        /// <summary>
        /// Rank is 1 plus the number of other boats with strictly higher progress, so ties share a
        /// rank: progress 10, 10, 7 gives ranks 1, 1, 3.
        /// </summary>
        public int BoatRank(Boats.NetworkBoat boat)
        {
            if (boat == null) return 1;
            int my = Progress(boat);
            int rank = 1;
            foreach (Boats.NetworkBoat other in Boats.NetworkBoat.All)
            {
                if (other == null || other == boat) continue;
                if (Progress(other) > my) rank++;
            }
            return rank;
        }

        public Boats.NetworkBoat Leader()
        {
            Boats.NetworkBoat best = null;
            int bestProgress = int.MinValue;
            // Strict > keeps the earliest boat in the list on a tie.
            foreach (Boats.NetworkBoat other in Boats.NetworkBoat.All)
            {
                if (other == null) continue;
                int p = Progress(other);
                if (p > bestProgress) { bestProgress = p; best = other; }
            }
            return best;
        }

        /// <summary>
        /// Returns the boat with the smallest progress strictly above this one, or null for the
        /// leader and for boats tied at the top.
        /// </summary>
        public Boats.NetworkBoat BoatAhead(Boats.NetworkBoat boat)
        {
            if (boat == null) return null;
            int my = Progress(boat);
            Boats.NetworkBoat best = null;
            int bestProgress = int.MaxValue;
            foreach (Boats.NetworkBoat other in Boats.NetworkBoat.All)
            {
                if (other == null || other == boat) continue;
                int p = Progress(other);
                if (p > my && p < bestProgress) { bestProgress = p; best = other; }
            }
            return best;
        }

        /// <summary>
        /// Each branch scales its own measure into an integer: timed distance × 1000, sprint
        /// progress × 100000, and Level1 centerline distance × 10. Otherwise the score is lap ×
        /// checkpoint count + checkpoint id, so lap 2 of 8 checkpoints at checkpoint 3 scores 19.
        /// </summary>
        private static int Progress(Boats.NetworkBoat b)
        {
            if (StudyTimedRace.IsMode(RaceState.Instance) && StudyTimedRace.Instance)
                return Mathf.RoundToInt(StudyTimedRace.Instance.Distance(b) * 1000f);
            if (StudyMapCatalog.Sprint(RaceState.Instance))
                return Mathf.RoundToInt(StudySprintRace.Progress(b) * 100000f);
            int count = RaceTrack.Instance != null ? RaceTrack.Instance.CheckpointCount : 1;
            // Guards against a zero or negative checkpoint count before it is used as a
            // multiplier.
            if (count <= 0) count = 1;
            if (count <= 1 && b != null)
            {
                RaceState race = RaceState.Instance;
                if (race != null && race.MapId == LevelBuilder.Level1Map)
                    return Mathf.RoundToInt(DistanceAlongCenterline(FbxTracks.Level1Checkpoints, FbxTracks.Level1Scale, b.transform.position) * 10f);
            }
            return b.Lap * count + b.CurrentCheckpointId;
        }

        /// <summary>
        /// Projects the XZ position onto each scaled centerline segment, keeps the closest
        /// projection and returns the path length up to it. Example: points (0,0), (10,0), (10,10),
        /// scale 1, position (12,5). Segment one clamps to (10,0) at squared distance 29, and
        /// segment two projects to (10,5) at 4, so the result is 10 + 5 = 15.
        /// </summary>
        private static float DistanceAlongCenterline(Vector2[] pts, float scale, Vector3 world)
        {
            if (pts == null || pts.Length < 2) return 0f;
            Vector2 p = new Vector2(world.x, world.z);
            float bestD = float.MaxValue, bestAlong = 0f, cum = 0f;
            for (int i = 0; i < pts.Length - 1; i++)
            {
                Vector2 a = new Vector2(pts[i].x * scale, pts[i].y * scale);
                Vector2 d = new Vector2(pts[i + 1].x * scale, pts[i + 1].y * scale) - a;
                float len2 = d.sqrMagnitude;
                // Zero-length segments use their start point, which avoids dividing by zero.
                float t = len2 > 1e-6f ? Mathf.Clamp01(Vector2.Dot(p - a, d) / len2) : 0f;
                Vector2 q = a + d * t;
                float dist = (p - q).sqrMagnitude;
                float segLen = Mathf.Sqrt(len2);
                // Strict < keeps the earlier segment when two are equally close.
                if (dist < bestD) { bestD = dist; bestAlong = cum + t * segLen; }
                cum += segLen;
            }
            return bestAlong;
        }
    }
}
