using FishNet.Object;
using UnityEngine;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// Bot yüzdüren/ineceği yere gönderen asansör prop'u (NetworkProp tabanlı).
    /// Spawn edilen asansöre Inspector'da bağlanan bitiş noktası (_end) iletilir.
    /// </summary>
    public sealed class ElevatorSpawner : NetworkPropSpawner
    {
        [SerializeField] private Transform _end;

        /// <summary>
        /// Runs after every server spawn, including respawns after a dropped prop, so each new
        /// elevator gets the end point. It is skipped when _end is unset or the prefab has no
        /// Elevator.
        /// </summary>
        protected override void OnSpawned(NetworkObject spawned)
        {
            if (_end != null && spawned.TryGetComponent(out Elevator elevator))
                elevator.SetEndPoint(_end.position);
        }

        private void OnDrawGizmosSelected()
        {
            if (_end == null) return;
            Gizmos.color = Color.yellow;
            Gizmos.DrawLine(transform.position, _end.position);
            Gizmos.DrawWireCube(_end.position, new Vector3(6f, 0.4f, 6f));
        }
    }
}
