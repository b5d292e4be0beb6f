/*
 * On trigger entry by a non-invulnerable boat, puts the Electric status on it for _electricSeconds
 * and stuns every active player assigned to that boat's index for _stunSeconds.
 */
using TalbeRen.Boats;
using TalbeRen.Players;
using UnityEngine;

namespace TalbeRen.Obstacles
{
    public class ElectricGate : FieldObstacle
    {
        [SerializeField] private float _stunSeconds = 1.4f;
        [SerializeField] private float _electricSeconds = 1.4f;

        private void OnTriggerEnter(Collider other)
        {
            var boat = HostBoat(other);
            if (boat == null || boat.IsInvulnerable) return;

            boat.ApplyStatus(BoatStatusSlot.Electric, BoatStatusFlags.Electric, _electricSeconds);

            var players = PiratePlayer.Active;
            // Several players can share a boat index, and all of them are stunned.
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (p == null || p.BoatIndex != boat.BoatIndex) continue;
                p.Stun(_stunSeconds);
            }
        }
    }
}
