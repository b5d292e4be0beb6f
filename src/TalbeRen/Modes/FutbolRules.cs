using System;
using FishNet.Object;
using FishNet.Transporting;
using FishNet.Utility.Template;
using TalbeRen.Boats;
using TalbeRen.Football;
using TalbeRen.Track;
using TalbeRen.Net;
using TalbeRen.Networking;
using UnityEngine;

namespace TalbeRen.Modes
{
    /// <summary>
    /// Football mode (mode 2): boats drive the FartBall into the enemy goal. The match ends when the
    /// match clock on RaceState runs out; the team with more goals wins, an even score is a draw.
    /// </summary>
    [DisallowMultipleComponent]
    public class FutbolRules : TickNetworkBehaviour
    {
        /// <summary>
        /// Set on network start and cleared only if it still points at this object, so a newer
        /// instance is not wiped by an older one stopping.
        /// </summary>
        public static FutbolRules Instance { get; private set; }

        // One place that decides what counts as the football arena.
        const int MyMode = 2;
        /// <summary>
        /// Requires the server, so scoring, match start and the tick check do nothing on clients.
        /// </summary>
        bool Active => IsServerInitialized && RaceState.Instance != null && RaceState.Instance.ModeId == MyMode;

        /// <summary>Where the server puts the ball back after a goal.</summary>
        public static Vector3 BallSpawnPoint => new Vector3(0f, 4f, 0f);

        [Tooltip("Gol sonrası botun dokunulmazlık süresi (sn). Aynı golün iki kez sayılmasını da bu engeller.")]
        [SerializeField] float _goalResetInvuln = 2f;
        [Tooltip("Gol kilidi (sn): bir gol sayıldıktan sonra AYNI takıma bu kısa pencerede ikinci gol yazılmaz. Top + eşlik eden bot kaleyi BİRLİKTE geçince ÇİFT SAYIMI engeller.")]
        [SerializeField] float _goalScoreCooldown = 0.75f;

        /// <summary>SERVER-ONLY goal lockout, one timer per scoring team (index = team): a goal for that team
        /// re-arms it; another goal for THAT team inside the window is ignored.</summary>
        readonly TickTimer[] _goalLock = new TickTimer[2];

        public override void Awake()
        {
            // Without this registration TimeManager_OnTick never runs, and the match clock never
            // ends a match.
            SetTickCallbacks(TickCallback.Tick);
        }

        /// <summary>A goal was scored by <paramref name="scoringTeam"/>, observed on a boat. The scoring boat is
        /// put back at its arena spawn.</summary>
        public void ScoreGoal(int scoringTeam, NetworkBoat boat)
        {
            RaceState race = RaceState.Instance;
            if (!Active || boat == null || race == null) return;
            if (!race.RaceRunning || race.HasWinner) return;

            // A boat that just respawned after a goal is invulnerable for _goalResetInvuln, so the
            // same crossing cannot count again.
            if (boat.IsInvulnerable) return;

            if (!GoalOpen(scoringTeam)) return;
            // The lock is set before scoring, so the ball path for the same crossing is rejected
            // within the window. With a 0.02 s tick, 0.75 s is 38 ticks.
            LockGoal(scoringTeam);
            // Captured before RespawnAt moves the boat, so the FX mark where the goal line was
            // crossed.
            Vector3 crossedAt = boat.transform.position;
            race.AddScore(scoringTeam);

            Vector3 home = FbxTracks.ArenaBoatSpawn(boat.BoatIndex, 4);
            boat.RespawnAt(home, Quaternion.identity, _goalResetInvuln, DeathCause.None);

            RpcGoalFx(scoringTeam, crossedAt);
        }

        /// <summary>A goal, observed on the ball. The ball goes back to the centre.</summary>
        public void ScoreGoalByBall(int scoringTeam, FartBall ball)
        {
            RaceState race = RaceState.Instance;
            if (!Active || ball == null || race == null) return;
            if (!race.RaceRunning || race.HasWinner) return;

            // The ball's own anti-refire and the per-team goal lockout.
            if (ball.IsLocked || !GoalOpen(scoringTeam)) return;
            LockGoal(scoringTeam);
            // Captured before ResetToCenter moves the ball.
            Vector3 crossedAt = ball.transform.position;
            race.AddScore(scoringTeam);

            ball.ResetToCenter(BallSpawnPoint);

            RpcGoalFx(scoringTeam, crossedAt);
        }

        /// <summary>Whether a goal for <paramref name="team"/> may be counted right now.</summary>
        bool GoalOpen(int team) => (uint)team < (uint)_goalLock.Length && _goalLock[team].ExpiredOrNotRunning(TimeManager);
        void LockGoal(int team)
        {
            // Out-of-range teams are ignored here. GoalOpen reports them as closed, so they never
            // score; the unsigned cast also catches negative values.
            if ((uint)team < (uint)_goalLock.Length) _goalLock[team] = TickTimer.CreateFromSeconds(TimeManager, _goalScoreCooldown);
        }

        /// <summary>Replicates a goal to clients for presentation (animation, FX).</summary>
        [ObserversRpc]
        private void RpcGoalFx(int scoringTeam, Vector3 where, Channel channel = Channel.Unreliable)
        {
            // Sent unreliably; a lost message loses only the presentation, since the score was
            // already added on the server.
            GoalScored?.Invoke(scoringTeam, where);
        }

        /// <summary>Fired on every client when a goal lands.</summary>
        public static event System.Action<int, Vector3> GoalScored;

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            Instance = this;
        }
        public override void OnStopNetwork()
        {
            base.OnStopNetwork();
            if (Instance == this) Instance = null;
        }

        /// <summary>Starts the match countdown on RaceState's match clock.</summary>
        public void BeginMatch(float seconds)
        {
            if (Active) RaceState.Instance.StartMatchClock(seconds);
        }

        protected override void TimeManager_OnTick()
        {
            RaceState race = RaceState.Instance;
            // Active is checked first, so race is known to be non-null before its members are
            // read.
            if (!Active || !race.RaceRunning || race.HasWinner) return;
            // Expired is false for a stopped clock, so nothing ends before BeginMatch starts it.
            if (race.MatchClock.Expired(TimeManager)) EndMatch(race);
        }

        /// <summary>Server-only: the match clock ran out. The team with more goals wins, an even score is a draw.</summary>
        void EndMatch(RaceState race)
        {
            // Index 0 is red and 1 is blue. Equal scores, including 0–0, are a draw.
            int red = race.TeamScore[0], blue = race.TeamScore[1];
            if (red > blue) race.ReportWinner(0);
            else if (blue > red) race.ReportWinner(1);
            else race.ReportDraw();
        }
    }
}
