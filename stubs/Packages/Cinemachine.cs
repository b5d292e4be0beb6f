// Stand-in for Cinemachine 3 (Unity.Cinemachine): the brain on the Unity camera updates the active virtual cameras each LateUpdate (with CinemachineFollow and CinemachineRotationComposer one places itself at the follow offset and faces its look-at target; damping is not modelled) and gives its Camera the live one's position, rotation and lens.
using System;
using System.Collections.Generic;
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

        // The enabled virtual cameras, in the order they were enabled: every one has the default priority, so the
        // most recently enabled is live.
        internal static readonly List<CinemachineCamera> Enabled = new List<CinemachineCamera>();

        void OnEnable() => Enabled.Add(this);
        void OnDisable() => Enabled.Remove(this);

        internal void UpdateState()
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

    // Runs after the game's LateUpdates (which move the targets and set the offsets) and before the late ones that
    // read Camera.main.
    [DefaultExecutionOrder(1000)]
    public class CinemachineBrain : MonoBehaviour
    {
        void LateUpdate()
        {
            if (CinemachineCamera.Enabled.Count == 0) return;
            foreach (var vcam in CinemachineCamera.Enabled.ToArray()) vcam.UpdateState();
            var live = CinemachineCamera.Enabled[CinemachineCamera.Enabled.Count - 1];
            transform.SetPositionAndRotation(live.transform.position, live.transform.rotation);
            var camera = GetComponent<Camera>();
            if (camera == null) return;
            camera.fieldOfView = live.Lens.FieldOfView;
            camera.nearClipPlane = live.Lens.NearClipPlane;
            camera.farClipPlane = live.Lens.FarClipPlane;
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
