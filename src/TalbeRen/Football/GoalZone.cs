/*
 * A trigger collider marks the goal owned by one team and credits the other team when something
 * enters. On the server it hands boats and the ball to the active rules instance.
 */
using TalbeRen.Boats;
using TalbeRen.Modes;
using UnityEngine;

namespace TalbeRen.Football
{
    [RequireComponent(typeof(Collider))]
    [DisallowMultipleComponent]
    public class GoalZone : MonoBehaviour
    {
        [SerializeField] private int _ownerTeam;

        public int OwnerTeam => _ownerTeam;

        public void Configure(int ownerTeam) => _ownerTeam = ownerTeam;

        private void OnTriggerEnter(Collider other)
        {
            // Teams are treated as 0 and 1: owner 0 gives scoring team 1, and owner 1 gives 0.
            int scoringTeam = 1 - _ownerTeam;
            var boat = other.GetComponentInParent<NetworkBoat>();
            if (boat != null)
            {
                // Only the server instance scores. On clients, a boat returns here without the
                // ball check below.
                if (!boat.IsServerInitialized) return;
                FutbolRules.Instance?.ScoreGoal(scoringTeam, boat);
                return;
            }

            // The ball is only checked when the collider does not belong to a boat.
            var ball = other.GetComponentInParent<FartBall>();
            if (ball != null && ball.IsServerInitialized)
                FutbolRules.Instance?.ScoreGoalByBall(scoringTeam, ball);
        }
    }
}
