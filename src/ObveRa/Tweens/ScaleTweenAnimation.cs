/*
 * Scales its object from a start to a target local scale, by default from 1 to 1.2, with context
 * menu helpers that capture the current scale as either end.
 */
using DG.Tweening;
using UnityEngine;

namespace ObveRa.Tweens
{
    public class ScaleTweenAnimation : TweenAnimation
    {
        [Header("Scale")]
        [SerializeField] private Vector3 startScale = Vector3.one;
        [SerializeField] private Vector3 targetScale = Vector3.one * 1.2f;

        // CreateTween
        protected override Tweener CreateTween()
        {
            // DOScale tweens localScale, the same value ApplyStartValues and the capture helpers
            // use.
            return transform.DOScale(targetScale, duration);
        }

        // ApplyStartValues
        protected override void ApplyStartValues()
        {
            transform.localScale = startScale;
        }

        // ContextMenu Helper
        [ContextMenu("Capture Current As Start Scale")]
        private void CaptureStart()
        {
            startScale = transform.localScale;
        }

        [ContextMenu("Capture Current As Target Scale")]
        private void CaptureTarget()
        {
            targetScale = transform.localScale;
        }
    }
}
