/*
 * Tints a UI Graphic toward one of five configured colors as the ButtonTransition base reports the
 * button's state, tweening with DOTween unless the change is instant. Animate keeps at most one
 * color tween alive. Disabling the component kills that tween and puts the Graphic back to the
 * normal color, so it is not left tinted while inactive.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace ObveRa.UI
{
    public class ButtonColorTransition : ButtonTransition
    {
        [Header("Colors")]
        [Tooltip("Color applied in the Normal state.")]
        [SerializeField] private Color _normalColor = Color.white;

        [Tooltip("Color applied in the Highlighted state.")]
        [SerializeField] private Color _highlightColor = new Color(0.90f, 0.90f, 0.90f, 1f);

        [Tooltip("Color applied in the Pressed state.")]
        [SerializeField] private Color _pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f);

        [Tooltip("Color applied in the Selected state.")]
        [SerializeField] private Color _selectedColor = new Color(0.90f, 0.90f, 0.90f, 1f);

        [Tooltip("Color applied in the Disabled state.")]
        [SerializeField] private Color _disabledColor = new Color(0.50f, 0.50f, 0.50f, 0.5f);

        [Header("Animation")]
        [SerializeField] private float _duration = 0.1f;
        [SerializeField] private Ease _ease = Ease.OutQuad;

        [Tooltip("The Graphic (Image, Text, ...) whose color will be tinted.")]
        [SerializeField] private Graphic _targetGraphic;

        private Tweener _tween;

        #region Implementation

        /// <summary>
        /// base.OnDisable clears the tracked pointer, press and select flags first; the next
        /// OnEnable then reapplies the correct state instantly.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();

            _tween?.Kill();

            if (_targetGraphic != null)
            {
                _targetGraphic.color = _normalColor;
            }
        }

        #endregion

        #region Setters

        protected override void ApplyNormal(bool instant)
        {
            Animate(_normalColor, instant);
        }

        protected override void ApplyHighlighted(bool instant)
        {
            Animate(_highlightColor, instant);
        }

        protected override void ApplyPressed(bool instant)
        {
            Animate(_pressedColor, instant);
        }

        protected override void ApplySelected(bool instant)
        {
            Animate(_selectedColor, instant);
        }

        protected override void ApplyDisabled(bool instant)
        {
            Animate(_disabledColor, instant);
        }

        #endregion

        #region Utilities

        private void Animate(Color target, bool instant)
        {
            // With no target assigned, every state change simply returns, so the component can sit
            // unconfigured.
            if (_targetGraphic == null)
            {
                return;
            }

            _tween?.Kill();

            if (instant)
            {
                _targetGraphic.color = target;
                return;
            }

            // DOColor tweens all four channels, so with the defaults going to Disabled also fades
            // alpha from 1 to 0.5.
            _tween = _targetGraphic.DOColor(target, _duration).SetEase(_ease);
        }

        /// <summary>
        /// Unity calls Reset when the component is added or reset in the Editor, filling the target
        /// with a Graphic on the same GameObject.
        /// </summary>
        private void Reset()
        {
            _targetGraphic = GetComponent<Graphic>();
        }

        #endregion
    }
}
