/*
 * Keeps one instance of a networked prefab spawned at this transform while a server is running. It
 * checks every quarter second and respawns if the instance is lost. It despawns the instance when
 * the component is disabled or destroyed. Subclasses set up each new instance in OnSpawned.
 */
using FishNet;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// NetworkObject içeren prop prefab'ını sunucu başladığında bu noktada spawn eder;
    /// spawn'ı düşerse yeniden dener, bileşen kapanınca despawn eder.
    /// </summary>
    public class NetworkPropSpawner : MonoBehaviour
    {
        [SerializeField] private NetworkObject _prefab;

        private NetworkObject _spawned;
        private float _nextTryAt;

        private void Update()
        {
            if (!Application.isPlaying || _prefab == null || Time.unscaledTime < _nextTryAt)
                return;
            // Unscaled time keeps the check interval at 0.25 s even when the game's time scale
            // changes.
            _nextTryAt = Time.unscaledTime + 0.25f;
            var managers = NetworkManager.Instances;
            // Only the first registered NetworkManager is consulted.
            var nm = managers.Count > 0 ? managers[0] : null;
            if (nm == null || !nm.IsServerStarted)
            {
                // When no server is running, the reference is dropped without despawning.
                _spawned = null;
                return;
            }
            if (_spawned != null && _spawned.IsSpawned)
                return;
            // A leftover instance that is no longer spawned is destroyed before a new one is made.
            if (_spawned != null)
                Destroy(_spawned.gameObject);
            _spawned = Instantiate(_prefab, transform.position, transform.rotation);
            // Spawns the instance with no owner, into this spawner's scene.
            nm.ServerManager.Spawn(_spawned, null, gameObject.scene);
            OnSpawned(_spawned);
        }

        protected virtual void OnSpawned(NetworkObject spawned) { }

        private void OnDisable() => Despawn();
        private void OnDestroy() => Despawn();

        private void Despawn()
        {
            // Only the server side that initialized the object despawns it; otherwise only the
            // reference is cleared.
            if (Application.isPlaying && _spawned != null && _spawned.IsSpawned && _spawned.IsServerInitialized)
                _spawned.Despawn();
            _spawned = null;
        }

        // Level tasarımında nerede olacağını gösteren gizmo
        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.3f, 0.8f, 1f, 0.9f);
            Gizmos.DrawWireSphere(transform.position, 0.6f);
            Gizmos.DrawLine(transform.position, transform.position + transform.forward * 2f);
        }
    }
}
