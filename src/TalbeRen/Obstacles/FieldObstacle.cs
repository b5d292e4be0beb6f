using TalbeRen.Boats;
using UnityEngine;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// Sabit sahne alanı engelleri için ortak temel. Kuvvet yalnız sunucuda, botun
    /// Rigidbody'si üzerinden uygulanır.
    /// </summary>
    [RequireComponent(typeof(Collider))]
    public abstract class FieldObstacle : MonoBehaviour
    {
        /// <summary>
        /// Returns the boat only where it is server-initialized. Other peers and non-boat colliders
        /// get null, so derived zones apply their effects only there.
        /// </summary>
        protected static NetworkBoat HostBoat(Collider other)
        {
            var boat = other.GetComponentInParent<NetworkBoat>();
            if (boat == null || !boat.IsServerInitialized)
                return null;
            return boat;
        }

        protected static Rigidbody BodyOf(NetworkBoat boat) => boat.Rigidbody;

        /// <summary>
        /// Uses the network tick step once spawned and Unity's fixed step otherwise.
        /// </summary>
        protected static float Dt(NetworkBoat boat) =>
            boat.IsSpawned ? (float)boat.TimeManager.TickDelta : Time.fixedDeltaTime;
    }
}
