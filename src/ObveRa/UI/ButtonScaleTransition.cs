/*
 * Scales a Transform to a per-state local scale as the ButtonTransition base reports the button's
 * state, tweening with DOTween unless instant. With the defaults, hovering or selecting grows the
 * button to 1.05, pressing shrinks it to 0.92, and disabling the component resets the scale to
 * normal.
 */
using DG.Tweening;
using UnityEngine;

namespace ObveRa.UI
{
    public class ButtonScaleTransition : ButtonTransition
    {
        [Header("Scales")]
        [Tooltip("Scale applied in the Normal state.")]
        [SerializeField] private Vector3 _normalScale = Vector3.one;

        [Tooltip("Scale applied in the Highlighted state.")]
        [SerializeField] private Vector3 _highlightScale = new Vector3(1.05f, 1.05f, 1.05f);

        [Tooltip("Scale applied in the Pressed state.")]
        [SerializeField] private Vector3 _pressedScale = new Vector3(0.92f, 0.92f, 0.92f);

        [Tooltip("Scale applied in the Selected state.")]
        [SerializeField] private Vector3 _selectedScale = new Vector3(1.05f, 1.05f, 1.05f);

        [Tooltip("Scale applied in the Disabled state.")]
        [SerializeField] private Vector3 _disabledScale = Vector3.one;

        [Header("Animation")]
        [SerializeField] private float _duration = 0.1f;
        [SerializeField] private Ease _ease = Ease.OutQuad;

        [Tooltip("The transform that will be scaled.")]
        [SerializeField] private Transform _targetTransform;

        private Tweener _tween;

        #region Implementation

        protected override void OnDisable()
        {
            base.OnDisable();

            _tween?.Kill();
            // While the component stays disabled no state changes reach it, so the scale is reset
            // here rather than left at whatever the last state produced, for example 0.92 when
            // pressed.
            _targetTransform.localScale = _normalScale;
        }

        #endregion

        #region Setters

        protected override void ApplyNormal(bool instant)
        {
            Animate(_normalScale, instant);
        }

        protected override void ApplyHighlighted(bool instant)
        {
            Animate(_highlightScale, instant);
        }

        protected override void ApplyPressed(bool instant)
        {
            Animate(_pressedScale, instant);
        }

        protected override void ApplySelected(bool instant)
        {
            Animate(_selectedScale, instant);
        }

        protected override void ApplyDisabled(bool instant)
        {
            Animate(_disabledScale, instant);
        }

        #endregion

        #region Utilities

        private void Animate(Vector3 target, bool instant)
        {
            // Kill before starting another DOScale so a press that ends within 0.1 seconds
            // reverses from the current scale instead of competing with the unfinished tween.
            _tween?.Kill();

            if (instant)
            {
                _targetTransform.localScale = target;
                return;
            }

            _tween = _targetTransform.DOScale(target, _duration).SetEase(_ease);
        }

        /// <summary>
        /// Editor callback on add or Reset that defaults the target to this object's own transform.
        /// </summary>
        private void Reset()
        {
            _targetTransform = transform;
        }

        #endregion
    }
}
