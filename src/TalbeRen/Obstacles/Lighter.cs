/*
 * Watches every boat each frame while idle. The first vulnerable boat inside a vertical cylinder
 * around the lighter whose player is gassing becomes the victim. The explosion effect plays at
 * once on the peer that detects it. When the fuse ends, the boat is killed if it is
 * server-initialized and still vulnerable. The cooldown then starts. Only one victim is tracked at
 * a time.
 */
using TalbeRen.Boats;
using TalbeRen.Obstacles.Physics;
using TalbeRen.Players;
using UnityEngine;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// Çakmak engeli: yatay yarıçap ve yükseklik içinde gaz veren botu tutuşturur.
    /// Patlama VFX'i hemen oynar; bot _fuseSeconds sonra sunucuda ateşle ölür.
    /// </summary>
    public class Lighter : MonoBehaviour
    {
        [Tooltip("Yatay tutuşma yarıçapı (m).")]
        [SerializeField] private float _radius = 2.5f;
        [Tooltip("Bu yüksekliğin üstündeki/altındaki botlar sayılmaz (m).")]
        [SerializeField] private float _height = 3f;
        [Tooltip("VFX ile ölüm arası gecikme (sn).")]
        [SerializeField] private float _fuseSeconds = 0.2f;
        [Tooltip("Patlamadan sonra tekrar tutuşabilmesi için bekleme (sn).")]
        [SerializeField] private float _cooldown = 3f;
        [SerializeField] private float _respawnInvuln = 2f;
        [SerializeField] private PooledVfx _explosionPrefab;

        private NetworkBoat _victim;
        private float _fuseEnd;
        private float _readyAt;

        /// <summary>
        /// Finds the player whose BoatIndex matches the boat and checks that player's gas state; it
        /// returns false when no player matches.
        /// </summary>
        private static bool IsGassing(NetworkBoat boat)
        {
            var players = PiratePlayer.Active;
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (p != null && p.BoatIndex == boat.BoatIndex && p.Gas != null && p.Gas.IsGassing)
                    return true;
            }
            return false;
        }

        private void Update()
        {
            if (_victim != null)
            {
                if (Time.time >= _fuseEnd)
                {
                    var boat = _victim;
                    _victim = null;
                    // The cooldown counts from the end of the fuse, not from ignition, so the next
                    // ignition comes at least _fuseSeconds + _cooldown after the last one.
                    _readyAt = Time.time + _cooldown;
                    // Runs on every peer, but only the server kills, and a boat that became
                    // invulnerable during the fuse is spared.
                    if (boat != null && boat.IsServerInitialized && !boat.IsInvulnerable)
                        Shark.Kill(boat, DeathCause.Fire, _respawnInvuln);
                }
                return;
            }
            if (Time.time < _readyAt)
                return;

            var pos = transform.position;
            foreach (var boat in NetworkBoat.All)
            {
                if (boat == null || boat.IsInvulnerable)
                    continue;
                var d = boat.transform.position - pos;
                // Example: radius 2.5, height 3, offset (2,1,2). The height test passes, but the
                // flat distance squared of 8 exceeds 6.25, so the boat is skipped.
                if (Mathf.Abs(d.y) > _height)
                    continue;
                d.y = 0f;
                if (d.sqrMagnitude > _radius * _radius)
                    continue;
                if (!IsGassing(boat))
                    continue;
                _victim = boat;
                _fuseEnd = Time.time + _fuseSeconds;
                if (_explosionPrefab != null)
                {
                    var vfx = Instantiate(_explosionPrefab, pos, Quaternion.identity);
                    vfx.Play();
                    Destroy(vfx.gameObject, 4f);
                }
                // Stops at the first match, so each ignition has one victim.
                break;
            }
        }
    }
}
