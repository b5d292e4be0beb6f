/*
 * Spawns one networked crocodile at the spawn point the first time a server-initialized boat is
 * inside the entry collider, and despawns it once any such boat is inside the exit collider. Boat
 * positions are polled every frame. After the despawn the zone stays used and does no further
 * work.
 */
using TalbeRen.Boats;
using UnityEngine;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// Timsah Alanı: giriş alanına ilk giren tekne için timsahı spawn noktasında yaratır
    /// (sunucu otoritesi, bir kez); çıkış alanına bir tekne girince despawn eder.
    /// </summary>
    public class CrocodileZone : MonoBehaviour
    {
        [SerializeField] private FishNet.Object.NetworkObject _crocodilePrefab;
        [SerializeField] private Collider _entry;
        [SerializeField] private Collider _exit;
        [SerializeField] private Transform _spawnPoint;

        private FishNet.Object.NetworkObject _croc;
        private bool _used;

        /// <summary>
        /// ClosestPoint returns the point itself when it lies inside, so a near-zero distance means
        /// inside.
        /// </summary>
        private static bool Inside(Collider c, Vector3 p) => (c.ClosestPoint(p) - p).sqrMagnitude < 1e-6f;

        private void Update()
        {
            if (_used && _croc == null) return;
            foreach (var boat in NetworkBoat.All)
            {
                if (boat == null || !boat.IsServerInitialized) continue;
                var p = boat.Rigidbody.position;
                if (!_used && Inside(_entry, p))
                {
                    _used = true;
                    _croc = Object.Instantiate(_crocodilePrefab, _spawnPoint.position, _spawnPoint.rotation);
                    boat.NetworkManager.ServerManager.Spawn(_croc);
                    // One action per frame: the method returns after spawning or despawning.
                    return;
                }
                if (_croc != null && Inside(_exit, p))
                {
                    if (_croc.IsSpawned) boat.NetworkManager.ServerManager.Despawn(_croc);
                    _croc = null;
                    return;
                }
            }
        }
    }
}
