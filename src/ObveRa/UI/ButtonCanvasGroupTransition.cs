/*
 * Fades a CanvasGroup's alpha to one of five configured values as the ButtonTransition base picks
 * the button's visual state, tweening with DOTween or snapping when the base asks for an instant
 * change. Each state override only forwards its alpha to Animate, which owns the single running
 * tween.
 */
using DG.Tweening;
using UnityEngine;

namespace ObveRa.UI
{
    public class ButtonCanvasGroupTransition : ButtonTransition
    {
        [Header("Alphas")]
        [Tooltip("Alpha applied in the Normal state.")]
        [SerializeField] [Range(0f, 1f)] private float _normalAlpha = 1f;

        [Tooltip("Alpha applied in the Highlighted state.")]
        [SerializeField] [Range(0f, 1f)] private float _highlightAlpha = 0.95f;

        [Tooltip("Alpha applied in the Pressed state.")]
        [SerializeField] [Range(0f, 1f)] private float _pressedAlpha = 0.90f;

        [Tooltip("Alpha applied in the Selected state.")]
        [SerializeField] [Range(0f, 1f)] private float _selectedAlpha = 1f;

        [Tooltip("Alpha applied in the Disabled state.")]
        [SerializeField] [Range(0f, 1f)] private float _disabledAlpha = 0.5f;

        [Header("Animation")]
        [SerializeField] private float _duration = 0.1f;
        [SerializeField] private Ease _ease = Ease.OutQuad;

        /// <summary>
        /// Optional in the Inspector; when left empty, Awake falls back to a CanvasGroup on the
        /// same GameObject.
        /// </summary>
        [SerializeField] private CanvasGroup _targetCanvasGroup;
        private Tweener _tween;

        protected override void Awake()
        {
            // Resolved in Awake because the base OnEnable, which runs right after, already applies
            // the starting state instantly through Animate.
            if (_targetCanvasGroup == null)
            {
                _targetCanvasGroup = GetComponent<CanvasGroup>();
            }

            base.Awake();
        }

        #region Implementation

        protected override void ApplyDisabled(bool instant)
        {
            Animate(_disabledAlpha, instant);
        }

        protected override void ApplyHighlighted(bool instant)
        {
            Animate(_highlightAlpha, instant);
        }

        protected override void ApplyNormal(bool instant)
        {
            Animate(_normalAlpha, instant);
        }

        protected override void ApplyPressed(bool instant)
        {
            Animate(_pressedAlpha, instant);
        }

        protected override void ApplySelected(bool instant)
        {
            Animate(_selectedAlpha, instant);
        }

        #endregion

        private void Animate(float target, bool instant)
        {
            // Killing the previous fade first means a rapid state change, such as pressed then
            // released within the tween's duration, starts from the current mid-fade alpha instead
            // of two tweens fighting over it.
            _tween?.Kill();

            if (instant)
            {
                _targetCanvasGroup.alpha = target;
                return;
            }

            _tween = _targetCanvasGroup.DOFade(target, _duration).SetEase(_ease);
        }
    }
}
