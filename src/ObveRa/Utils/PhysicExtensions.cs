/*
 * Rigidbody and Collision helpers for reading a contact direction, clearing velocities, replacing
 * constraint flags, and placing a body either directly or through physics-step moves.
 */
using UnityEngine;

namespace ObveRa.Utils
{
    public static class PhysicExtensions
    {
        /// <summary>
        /// Unit vector from the first contact point toward the center of collision.collider's
        /// bounds; null or contactless collisions return zero.
        /// </summary>
        public static Vector3 GetCollisionDirection(this Collision collision)
        {
            if (collision is null || collision.contactCount == 0) return Vector3.zero;
            var point = collision.GetContact(0);
            return (collision.collider.bounds.center - point.point).normalized;
        }
        
        public static void ResetVelocity(this Rigidbody rigidbody)
        {
            rigidbody.linearVelocity = Vector3.zero;
            rigidbody.angularVelocity = Vector3.zero;
        }
        
        public static void FreezeRotation(this Rigidbody rb)
        {
            // Assignment replaces every existing constraint flag, so FreezeRotation also clears
            // any position freeze.
            rb.constraints = RigidbodyConstraints.FreezeRotation;
        }

        public static void FreezePosition(this Rigidbody rb)
        {
            rb.constraints = RigidbodyConstraints.FreezePosition;
        }

        public static void UnfreezeAllConstraints(this Rigidbody rb)
        {
            rb.constraints = RigidbodyConstraints.None;
        }

        public static void FreezeAllConstraints(this Rigidbody rb)
        {
            rb.constraints = RigidbodyConstraints.FreezeAll;
        }

        public static void SetPositionAndRotation(this Rigidbody rb, Vector3 position, Quaternion rotation)
        {
            rb.position = position;
            rb.rotation = rotation;
        }

        /// <summary>
        /// MovePosition and MoveRotation apply during the next physics step, whereas the method
        /// above sets position and rotation directly.
        /// </summary>
        public static void SetKinematicPositionAndRotation(this Rigidbody rb, Vector3 position, Quaternion rotation)
        {
            rb.MovePosition(position);
            rb.MoveRotation(rotation);
        }
    }
}
