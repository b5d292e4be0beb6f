/*
 * Finds the IGround on a collider or its parents and reads its surface type, using
 * GroundType.Default when none is found.
 */
using UnityEngine;

namespace ObveRa.TalbeRen.Ground
{
    public static class GroundUtility
    {
        public static bool TryGetGround(Collider collider, out IGround ground)
        {
            // A null collider returns false without a component lookup.
            ground = collider != null ? collider.GetComponentInParent<IGround>() : null;
            return ground != null;
        }

        public static GroundType GetGroundType(Collider collider)
        {
            return TryGetGround(collider, out IGround ground) ? ground.GroundType : GroundType.Default;
        }
    }
}
