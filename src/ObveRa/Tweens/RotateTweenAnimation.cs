/*
 * Rotates its object from a start to a target set of Euler angles, in local or world space, with
 * context menu helpers that capture the current rotation as either end.
 */
using DG.Tweening;
using UnityEngine;

namespace ObveRa.Tweens
{
    public class RotateTweenAnimation : TweenAnimation
    {
        [Header("Rotation")]
        [SerializeField] private Vector3 startRotation = Vector3.zero;
        [SerializeField] private Vector3 targetRotation = new Vector3(0, 360, 0);
        /// <summary>
        /// FastBeyond360 lets the default target of 360 degrees on Y make a full turn instead of
        /// counting as no rotation.
        /// </summary>
        [SerializeField] private RotateMode rotateMode = RotateMode.FastBeyond360;
        [SerializeField] private bool isLocal = true;

        // CreateTween
        protected override Tweener CreateTween()
        {
            if (!isLocal)
                return transform.DORotate(targetRotation, duration, rotateMode);

            return transform.DOLocalRotate(targetRotation, duration, rotateMode);
        }

        // ApplyStartValues
        protected override void ApplyStartValues()
        {
            if (isLocal)
                transform.localEulerAngles = startRotation;
            else
                transform.eulerAngles = startRotation;
        }

        // ContextMenu Helper
        [ContextMenu("Capture Current As Start Rotation")]
        private void CaptureStart()
        {
            // Unity reports Euler angles normalised to the 0 to 360 range, so captured values may
            // differ from those typed in.
            startRotation = isLocal ? transform.localEulerAngles : transform.eulerAngles;
        }

        [ContextMenu("Capture Current As Target Rotation")]
        private void CaptureTarget()
        {
            targetRotation = isLocal ? transform.localEulerAngles : transform.eulerAngles;
        }
    }
}
