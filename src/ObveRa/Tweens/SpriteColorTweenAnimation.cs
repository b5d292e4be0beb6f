/*
 * Tweens the color of the SpriteRenderer on the same object, either fully or only its alpha. By
 * default it fades in from transparent white to opaque white.
 */
using DG.Tweening;
using ObveRa.Utils;
using UnityEngine;

namespace ObveRa.Tweens
{
    public class SpriteColorTweenAnimation : TweenAnimation
    {
        [Header("Color")]
        [SerializeField] private Color startColor = new Color(1f, 1f, 1f, 0f);
        [SerializeField] private Color targetColor = Color.white;

        [Header("Mode")]
        [Tooltip("Animate only the alpha channel, leaving RGB unchanged.")]
        [SerializeField] private bool alphaOnly = false;

        private SpriteRenderer _spriteRenderer;

        protected override void OnEnable()
        {
            // The renderer is cached before base.OnEnable because that call may apply start values
            // and start the tween, both of which use it.
            _spriteRenderer = GetComponent<SpriteRenderer>();

            if (_spriteRenderer == null)
            {
                GameLogger.Warning($"[SpriteColorTweenAnimation] No SpriteRenderer on '{gameObject.name}'.");
            }

            base.OnEnable();
        }

        // CreateTween
        protected override Tweener CreateTween()
        {
            if (_spriteRenderer == null) return null;

            // In alpha-only mode only targetColor's alpha is used, and RGB stay as they are.
            if (!alphaOnly)
                return _spriteRenderer.DOColor(targetColor, duration);
            else
                return _spriteRenderer.DOFade(targetColor.a, duration);
        }

        // ApplyStartValues
        protected override void ApplyStartValues()
        {
            // Fetched again in case start values are applied while the component is disabled,
            // before OnEnable has run.
            if (_spriteRenderer == null)
                _spriteRenderer = GetComponent<SpriteRenderer>();

            if (_spriteRenderer == null) return;

            if (alphaOnly)
                _spriteRenderer.color = new Color(
                    _spriteRenderer.color.r,
                    _spriteRenderer.color.g,
                    _spriteRenderer.color.b,
                    startColor.a);
            else
                _spriteRenderer.color = startColor;
        }
    }
}
