/*
 * Fades a CanvasGroup's alpha from a serialized start value to a target value over the base
 * class's duration. The CanvasGroup is looked up on enable. ApplyStartValues looks it up again if
 * it is still missing. When there is none, a warning is logged, CreateTween returns null and the
 * start alpha is not applied.
 */
using DG.Tweening;
using ObveRa.Utils;
using UnityEngine;

namespace ObveRa.Tweens
{
    /// <summary>
    /// DOTween animation for <see cref="CanvasGroup"/> alpha with a configurable start.
    /// </summary>
    public class CanvasGroupTweenAnimation : TweenAnimation
    {
        // ------------------------------------------------------------
        // Alpha
        // ------------------------------------------------------------
        [Header("Alpha")]
        [SerializeField, Range(0f, 1f)] private float startAlpha;
        [SerializeField, Range(0f, 1f)] private float targetAlpha = 1f;

        private CanvasGroup _canvasGroup;

        // ------------------------------------------------------------
        // Unity Lifecycle Methods
        // ------------------------------------------------------------

        protected override void OnEnable()
        {
            _canvasGroup = gameObject.GetComponent<CanvasGroup>();
            if (_canvasGroup == null)
            {
                GameLogger.Warning($"[CanvasGroupTweenAnimation] No CanvasGroup on '{gameObject.name}'.");
            }

            // The lookup runs first so _canvasGroup is already set when the base enable logic
            // runs.
            base.OnEnable();
        }

        // ------------------------------------------------------------
        // TweenAnimation Implementation
        // ------------------------------------------------------------

        protected override Tweener CreateTween()
        {
            if (_canvasGroup == null)
                return null;

            // DOFade tweens from whatever alpha the group holds when the tween is created, so the
            // start alpha only shows if ApplyStartValues ran before this.
            return _canvasGroup.DOFade(targetAlpha, duration);
        }

        protected override void ApplyStartValues()
        {
            if (_canvasGroup == null)
            {
                _canvasGroup = gameObject.GetComponent<CanvasGroup>();
            }

            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = startAlpha;
            }
        }
    }
}
