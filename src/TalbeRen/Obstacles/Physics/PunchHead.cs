using TalbeRen.Boats;
using UnityEngine;

namespace TalbeRen.Obstacles.Physics
{
    /// <summary>
    /// Trigger on the punch head child of a <see cref="PunchObstacle"/>. While the owner's head is extending,
    /// pushes host boats it touches along the owner's push direction.
    /// </summary>
    public sealed class PunchHead : FieldObstacle
    {
        private PunchObstacle _owner;

        private void Awake()
        {
            // Head is a child of the punch obstacle — owner is the parent component.
            _owner = GetComponentInParent<PunchObstacle>();
            if (_owner == null)
            {
                Debug.LogWarning("[PunchHead] Üst nesnede PunchObstacle bulunamadı — itki devre dışı.", this);
            }
        }

        /// <summary>
        /// Runs on every physics step while overlapping during the stroke, so the total push grows
        /// with contact time rather than being applied once per contact.
        /// </summary>
        private void OnTriggerStay(Collider other)
        {
            if (_owner == null || !_owner.IsExtending)
            {
                return; // only the extending stroke pushes
            }

            // Colliders for which HostBoat gives null, and boats without a body, get no push.
            NetworkBoat boat = HostBoat(other);
            if (boat == null)
            {
                return;
            }

            Rigidbody body = BodyOf(boat);
            if (body == null)
            {
                return;
            }

            // Push along the owner's forward axis, scaled by its optional distance falloff.
            float scale = _owner.ComputeForceScale(body.position);
            // The direction is always the obstacle's forward, regardless of where the head touched
            // the boat.
            Vector3 push = _owner.PushDirection * (_owner.Force * scale) * Dt(boat);
            body.AddForce(push, ForceMode.Impulse);
        }
    }
}
