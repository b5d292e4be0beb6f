using System;
using FishNet.Object;
using TalbeRen.Boats;
using TalbeRen.Track;
using UnityEngine;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// Fizik rotor engeli: çarpan Rigidbody'lerle serbest döner, açısal hızı <see cref="_maxSpin"/>
    /// ile sınırlıdır. Sunucuda, <see cref="_deadlyArms"/> listesindeki kollardan birine temas eden
    /// bot öldürülür; diğer kollar yalnız fiziksel tepki verir.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class JointRotor : NetworkBehaviour
    {
        [Tooltip("Çarpan botu patlatan kol collider'ları. Listede olmayan kollar sadece fiziksel tepki verir.")]
        [SerializeField] private Collider[] _deadlyArms;
        [SerializeField] private float _respawnInvuln = 2f;

        [Tooltip("Kontrolsüz dönmeyi sınırlayan maksimum açısal hız (rad/sn).")]
        [SerializeField] private float _maxSpin = 4f;

        private void OnCollisionEnter(Collision c)
        {
            // Kills happen only on the server and only while barrier kills are globally enabled.
            if (!IsServerInitialized || !BarrierKill.GloballyEnabled)
                return;
            var boat = c.collider.GetComponentInParent<NetworkBoat>();
            if (boat == null || boat.IsInvulnerable)
                return;
            for (int i = 0; i < c.contactCount; i++)
            {
                // thisCollider is the rotor-side collider of the contact. A hit kills only when it
                // is one of the deadly arms.
                if (Array.IndexOf(_deadlyArms, c.GetContact(i).thisCollider) < 0)
                    continue;
                Shark.Kill(boat, DeathCause.Obstacle, _respawnInvuln);
                return;
            }
        }

        /// <summary>
        /// Applied once in Awake, so later changes to _maxSpin have no effect.
        /// </summary>
        private void Awake() =>
            GetComponent<Rigidbody>().maxAngularVelocity = _maxSpin;
    }
}
