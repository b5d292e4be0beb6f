/*
 * Extension setters for ConfigurableJoint that turn a desired body rotation into the joint's
 * targetRotation and apply one motion mode, drive, limit or limit spring to several axes at once.
 * SetTargetRotation and SetTargetRotationLocal only log an error on a space mismatch, then still
 * pass their arguments to the shared rotation routine, which rebuilds the joint's axis frame on
 * every call. The float overloads build a JointDrive or SoftJointLimitSpring and forward it to the
 * struct overload, so the struct versions hold the actual assignments.
 */
using UnityEngine;

namespace ObveRa.Utils
{
    public static class ConfigurableJointExtensions
    {
        public static void SetTargetRotationLocal(this ConfigurableJoint joint, Quaternion targetLocalRotation, Quaternion startLocalRotation)
        {
            if (joint.configuredInWorldSpace)
            {
                GameLogger.Error(
                    "SetTargetRotationLocal should not be used with joints that are configured in world space. For world space joints, use SetTargetRotation.",
                    nameof(ConfigurableJointExtensions));
            }

            SetTargetRotationInternal(joint, targetLocalRotation, startLocalRotation, Space.Self);
        }

        public static void SetTargetRotation(this ConfigurableJoint joint, Quaternion targetWorldRotation, Quaternion startWorldRotation)
        {
            if (!joint.configuredInWorldSpace)
            {
                GameLogger.Error(
                    "SetTargetRotation must be used with joints that are configured in world space. For local space joints, use SetTargetRotationLocal.",
                    nameof(ConfigurableJointExtensions));
            }

            SetTargetRotationInternal(joint, targetWorldRotation, startWorldRotation, Space.World);
        }

        /// <summary>
        /// Builds the joint frame from axis as x and secondaryAxis: z = axis × secondaryAxis, then
        /// y = z × x, so a secondaryAxis that is not perpendicular to axis is corrected. The
        /// rotation change from start to target is expressed in that frame by wrapping it between
        /// the frame's inverse and the frame. When target equals start the change is identity and
        /// targetRotation becomes identity.
        /// </summary>
        public static void SetTargetRotationInternal(ConfigurableJoint joint, Quaternion targetRotation, Quaternion startRotation, Space space)
        {
            var xAxis = joint.axis;
            var zAxis = Vector3.Cross(joint.axis, joint.secondaryAxis).normalized;
            var yAxis = Vector3.Cross(zAxis, xAxis).normalized;

            // Parallel or zero axes make the cross products zero, and normalizing zero stays zero;
            // these fallbacks keep LookRotation from getting a zero vector.
            if (zAxis == Vector3.zero) zAxis = Vector3.forward;
            if (yAxis == Vector3.zero) yAxis = Vector3.up;

            var targetRotationToJointSpace = Quaternion.LookRotation(zAxis, yAxis);
            var rotationBetweenJointAndTarget = Quaternion.Inverse(targetRotationToJointSpace);

            // World space uses start · target⁻¹ and local space uses target⁻¹ · start; swapping
            // them gives a different rotation because quaternion products do not commute.
            if (space == Space.World)
            {
                rotationBetweenJointAndTarget *= startRotation * Quaternion.Inverse(targetRotation);
            }
            else
            {
                rotationBetweenJointAndTarget *= Quaternion.Inverse(targetRotation) * startRotation;
            }

            rotationBetweenJointAndTarget *= targetRotationToJointSpace;

            joint.targetRotation = rotationBetweenJointAndTarget;
        }

        /// <summary>
        /// Sets the three linear and the three angular axes to the same motion.
        /// </summary>
        public static void SetAllMotions(this ConfigurableJoint joint, ConfigurableJointMotion motion)
        {
            joint.SetMotions(motion);
            joint.SetAngularMotions(motion);
        }
        
        public static void SetMotions(this ConfigurableJoint joint, ConfigurableJointMotion motion)
        {
            joint.xMotion = joint.yMotion = joint.zMotion = motion;
        }
        
        public static void SetMotionDrives(this ConfigurableJoint joint, JointDrive drives)
        {
            joint.xDrive = joint.yDrive = joint.zDrive = drives;
        }
        
        /// <summary>
        /// A null maxForce becomes float.MaxValue, leaving the drive force uncapped; the same
        /// struct value is copied into xDrive, yDrive and zDrive.
        /// </summary>
        public static void SetMotionDrives(this ConfigurableJoint joint, float positionSpring, float positionDamper, float? maxForce = null)
        {
            var drives = new JointDrive
            {
                positionSpring = positionSpring,
                positionDamper = positionDamper,
                maximumForce = maxForce ?? float.MaxValue
            };
            
            joint.SetMotionDrives(drives);
        }
        
        /// <summary>
        /// angularXDrive and angularYZDrive act when the joint's rotationDriveMode is XYAndZ;
        /// slerpDrive, set below, acts in Slerp mode.
        /// </summary>
        public static void SetAngularMotionDrives(this ConfigurableJoint joint, JointDrive drives)
        {
            joint.angularXDrive = drives;
            joint.angularYZDrive = drives;
        }
        
        public static void SetAngularMotionDrives(this ConfigurableJoint joint, float positionSpring, float positionDamper, float? maxForce = null)
        {
            var drives = new JointDrive
            {
                positionSpring = positionSpring,
                positionDamper = positionDamper,
                maximumForce = maxForce ?? float.MaxValue
            };
            
            joint.SetAngularMotionDrives(drives);
        }
        
        public static void SetAngularSlerpDrives(this ConfigurableJoint joint, JointDrive drive)
        {
            joint.slerpDrive = drive;
        }
        
        public static void SetAngularSlerpDrives(this ConfigurableJoint joint, float positionSpring, float positionDamper, float? maxForce = null)
        {
            var drives = new JointDrive
            {
                positionSpring = positionSpring,
                positionDamper = positionDamper,
                maximumForce = maxForce ?? float.MaxValue
            };
            
            joint.SetAngularSlerpDrives(drives);
        }

        /// <summary>
        /// linearLimit is one limit shared by all three linear axes; building a new struct resets
        /// its other fields, such as contactDistance, to zero.
        /// </summary>
        public static void SetMotionLimits(this ConfigurableJoint joint, float limit, float bounciness)
        {
            joint.linearLimit = new SoftJointLimit { limit = limit, bounciness = bounciness };
        }

        public static void SetMotions(this ConfigurableJoint joint, ConfigurableJointMotion xMotion,
            ConfigurableJointMotion yMotion, ConfigurableJointMotion zMotion)
        {
            joint.xMotion = xMotion;
            joint.yMotion = yMotion;
            joint.zMotion = zMotion;
        }

        public static void SetAngularMotions(this ConfigurableJoint joint, ConfigurableJointMotion motion)
        {
            joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = motion;
        }

        public static void SetAngularMotions(this ConfigurableJoint joint, ConfigurableJointMotion angularXMotion,
            ConfigurableJointMotion angularYMotion, ConfigurableJointMotion angularZMotion)
        {
            joint.angularXMotion = angularXMotion;
            joint.angularYMotion = angularYMotion;
            joint.angularZMotion = angularZMotion;
        }

        /// <summary>
        /// The same spring and damper apply to the X limit and the combined Y and Z limits.
        /// </summary>
        public static void SetAngularLimitSpring(this ConfigurableJoint joint, SoftJointLimitSpring jointSpring)
        {
            joint.angularXLimitSpring = jointSpring;
            joint.angularYZLimitSpring = jointSpring;
        }

        public static void SetAngularLimitSpring(this ConfigurableJoint joint, float spring, float damper)
        {
            var jointSpring = new SoftJointLimitSpring { spring = spring, damper = damper };
            joint.SetAngularLimitSpring(jointSpring);
        }
    }
}
