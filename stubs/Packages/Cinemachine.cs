// Stand-in for Cinemachine 3 (Unity.Cinemachine): the virtual camera keeps its lens and targets and, with CinemachineFollow and CinemachineRotationComposer, places itself at the follow offset and faces its look-at target each LateUpdate (damping is not modelled).
using System;
using Unity.Cinemachine.TargetTracking;
using UnityEngine;

namespace Unity.Cinemachine.TargetTracking
{
    public enum BindingMode { LockToTargetOnAssign, LockToTargetWithWorldUp, LockToTargetNoRoll, LockToTarget, WorldSpace, LazyFollow }

    [Serializable]
    public struct TrackerSettings
    {
        public BindingMode BindingMode;
        public Vector3 PositionDamping;
        public Vector3 RotationDamping;
    }
}

namespace Unity.Cinemachine
{
    [Serializable]
    public struct LensSettings
    {
        public float FieldOfView;
        public float NearClipPlane;
        public float FarClipPlane;

        public static LensSettings Default => new LensSettings { FieldOfView = 40f, NearClipPlane = 0.1f, FarClipPlane = 5000f };
    }

    [Serializable]
    public struct ScreenComposerSettings
    {
        [Serializable] public struct DeadZoneSettings { public bool Enabled; public Vector2 Size; }
        [Serializable] public struct HardLimitSettings { public bool Enabled; public Vector2 Size; public Vector2 Offset; }

        public Vector2 ScreenPosition;
        public DeadZoneSettings DeadZone;
        public HardLimitSettings HardLimits;
    }

    public class CinemachineCamera : MonoBehaviour
    {
        public LensSettings Lens = LensSettings.Default;
        public Transform Follow;
        public Transform LookAt;

        void LateUpdate()
        {
            var follow = GetComponent<CinemachineFollow>();
            if (Follow != null && follow != null && follow.enabled)
            {
                Vector3 offset = follow.TrackerSettings.BindingMode == BindingMode.WorldSpace ? follow.FollowOffset : Follow.rotation * follow.FollowOffset;
                transform.position = Follow.position + offset;
            }
            var composer = GetComponent<CinemachineRotationComposer>();
            if (LookAt != null && composer != null && composer.enabled)
            {
                Vector3 dir = LookAt.position + composer.TargetOffset - transform.position;
                if (dir.sqrMagnitude > 1e-8f) transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
            }
        }
    }

    public class CinemachineFollow : MonoBehaviour
    {
        public Vector3 FollowOffset = new Vector3(0f, 0f, -10f);
        public TrackerSettings TrackerSettings;
    }

    public class CinemachineRotationComposer : MonoBehaviour
    {
        public Vector3 TargetOffset;
        public Vector2 Damping = new Vector2(0.5f, 0.5f);
        public ScreenComposerSettings Composition;
        public bool CenterOnActivate = true;
    }
}
