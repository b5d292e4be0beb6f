/*
 * Rotates a Transform to a per-state local Euler angle as the ButtonTransition base changes the
 * button's state, tweening with DOTween or snapping when instant. Disabling kills the tween and
 * restores the normal rotation, and Reset points the target at this object's own transform.
 */
using DG.Tweening;
using UnityEngine;

namespace ObveRa.UI
{
    public class ButtonRotateTransition : ButtonTransition
    {
        [Header("Rotations (Euler)")]
        [Tooltip("Rotation applied in the Normal state.")]
        [SerializeField] private Vector3 _normalRotation = Vector3.zero;

        [Tooltip("Rotation applied in the Highlighted state.")]
        [SerializeField] private Vector3 _highlightRotation = new Vector3(0f, 0f, 5f);

        [Tooltip("Rotation applied in the Pressed state.")]
        [SerializeField] private Vector3 _pressedRotation = new Vector3(0f, 0f, -5f);

        [Tooltip("Rotation applied in the Selected state.")]
        [SerializeField] private Vector3 _selectedRotation = new Vector3(0f, 0f, 5f);

        [Tooltip("Rotation applied in the Disabled state.")]
        [SerializeField] private Vector3 _disabledRotation = Vector3.zero;

        [Header("Animation")]
        [SerializeField] private float _duration = 0.1f;
        [SerializeField] private Ease _ease = Ease.OutQuad;

        [Tooltip("The transform that will be rotated.")]
        [SerializeField] private Transform _targetTransform;

        /// <summary>
        /// Passed to DOLocalRotate, where it decides how DOTween interprets the target angles and
        /// the path taken between them; instant changes ignore it and assign the angles directly.
        /// </summary>
        [SerializeField] private RotateMode _rotateMode;

        private Tweener _tween;

        #region Implementation

        protected override void OnDisable()
        {
            base.OnDisable();

            _tween?.Kill();
            // While the component stays disabled no state changes reach it, so snapping back here
            // keeps a button disabled mid-hover or mid-press from staying tilted; the next
            // OnEnable reapplies the real state instantly.
            _targetTransform.localEulerAngles = _normalRotation;
        }

        #endregion

        #region Setters

        protected override void ApplyNormal(bool instant)
        {
            Animate(_normalRotation, instant);
        }

        protected override void ApplyHighlighted(bool instant)
        {
            Animate(_highlightRotation, instant);
        }

        protected override void ApplyPressed(bool instant)
        {
            Animate(_pressedRotation, instant);
        }

        protected override void ApplySelected(bool instant)
        {
            Animate(_selectedRotation, instant);
        }

        protected override void ApplyDisabled(bool instant)
        {
            Animate(_disabledRotation, instant);
        }

        private void Reset()
        {
            _targetTransform = transform;
        }

        private void Animate(Vector3 target, bool instant)
        {
            // Killing first leaves the tween field pointing only at the newest rotation, so rapid
            // state changes never stack tweens on the same transform.
            _tween?.Kill();

            if (instant)
            {
                _targetTransform.localEulerAngles = target;
                return;
            }

            _tween = _targetTransform.DOLocalRotate(target, _duration, _rotateMode).SetEase(_ease);
        }

        #endregion
    }
}
