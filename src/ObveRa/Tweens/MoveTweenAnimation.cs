/*
 * Moves this transform from a serialized start position to a target that is either a fixed vector
 * or another transform's world position, in local or world space as chosen by isLocal.
 * ApplyStartValues places the object at the start. CreateTween resolves the target, can keep
 * unmasked axes at their current values, and builds a DOLocalMove or DOMove. The start and fixed
 * target are read in the move's space, and the context-menu helpers capture them in that space
 * too, so changing isLocal later changes what the stored vectors mean.
 */
using DG.Tweening;
using UnityEngine;

namespace ObveRa.Tweens
{
    /// <summary>
    /// DOTween animation that moves the GameObject to a target position or transform,
    /// with world or local space and optional per-axis masking.
    /// </summary>
    public class MoveTweenAnimation : TweenAnimation
    {
        /// <summary>
        /// Position uses targetPosition; Transform follows targetTransform, read each time a tween
        /// is created.
        /// </summary>
        public enum TargetMode { Position, Transform }

        [Header("Space")]
        [SerializeField] private bool isLocal = true;

        [Header("Target")]
        [SerializeField] private TargetMode targetMode;
        [Tooltip("Used when Target Mode is Transform. Moves to this transform's world position.")]
        [ShowIf("targetMode", TargetMode.Transform)]
        [SerializeField] private Transform targetTransform;

        // ------------------------------------------------------------
        // Start
        // ------------------------------------------------------------
        [Header("Start")]
        [SerializeField] private Vector3 startPosition = Vector3.zero;

        // ------------------------------------------------------------
        // Target
        // ------------------------------------------------------------
        [ShowIf("targetMode", TargetMode.Position)]
        [SerializeField] private Vector3 targetPosition = Vector3.zero;

        [Header("Axis Mask")]
        [Tooltip("When enabled, only the checked axes are animated; the others stay at their current value.")]
        [SerializeField] private bool useAxisMask;
        [ShowIf("useAxisMask")]
        [SerializeField] private bool maskX = true;
        [ShowIf("useAxisMask")]
        [SerializeField] private bool maskY = true;
        [ShowIf("useAxisMask")]
        [SerializeField] private bool maskZ = true;

        // ------------------------------------------------------------
        // TweenAnimation Implementation
        // ------------------------------------------------------------

        protected override Tweener CreateTween()
        {
            Vector3 target = ResolveTarget();

            if (useAxisMask)
            {
                // The current position is sampled when the tween is created, in the same space as
                // the target; e.g. target (5, 2, 0), current (1, 1, 1) and maskY off gives (5, 1,
                // 0).
                Vector3 current = isLocal ? transform.localPosition : transform.position;

                if (!maskX) target.x = current.x;
                if (!maskY) target.y = current.y;
                if (!maskZ) target.z = current.z;
            }

            return isLocal
                ? transform.DOLocalMove(target, duration)
                : transform.DOMove(target, duration);
        }

        protected override void ApplyStartValues()
        {
            if (isLocal)
            {
                transform.localPosition = startPosition;
            }
            else
            {
                transform.position = startPosition;
            }
        }

        // ------------------------------------------------------------
        // Private Functions
        // ------------------------------------------------------------

        private Vector3 ResolveTarget()
        {
            // Transform mode with no target assigned falls back to targetPosition.
            if (targetMode == TargetMode.Transform && targetTransform != null)
            {
                if (isLocal && transform.parent != null)
                {
                    // localPosition is expressed in the parent's space, so the target's world
                    // position is converted into it; with no parent, local and world positions
                    // coincide and the world position is used unchanged.
                    return transform.parent.InverseTransformPoint(targetTransform.position);
                }
                return targetTransform.position;
            }

            return targetPosition;
        }

        // ------------------------------------------------------------
        // Inspector Helpers
        // ------------------------------------------------------------

        [ContextMenu("Capture Current As Start Position")]
        private void CaptureStart()
        {
            startPosition = isLocal
                ? transform.localPosition
                : transform.position;
        }

        [ContextMenu("Capture Current As Target Position")]
        private void CaptureTarget()
        {
            targetPosition = isLocal
                ? transform.localPosition
                : transform.position;
        }
    }
}
