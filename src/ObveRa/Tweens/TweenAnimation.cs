/*
 * Base class for components that each build one DOTween tweener. Subclasses supply CreateTween and
 * ApplyStartValues, while this class applies the shared timing, ease, loop and update settings,
 * owns the running tween and raises OnPlay and OnComplete. Enabling can reset to start values and
 * then play; disabling kills the tween.
 */
using System;
using DG.Tweening;
using UnityEngine;

namespace ObveRa.Tweens
{
    public abstract class TweenAnimation : MonoBehaviour
    {
        [Header("Tween Settings")]
        [SerializeField] protected float duration = 0.5f;
        [SerializeField] protected Ease ease = Ease.OutQuad;
        [Tooltip("1 = play once, 2 = play twice, -1 = infinite")]
        [SerializeField] protected int loops = 1;
        [SerializeField] protected LoopType loopType = LoopType.Restart;
        [SerializeField] protected UpdateType updateType = UpdateType.Normal;
        [SerializeField] protected bool useUnscaledTime = false;
        [SerializeField] protected float delay = 0f;
        [SerializeField] protected bool closeOnComplete = false;

        [Header("Behaviour")]
        [SerializeField] protected bool startOnEnable = true;
        [SerializeField] protected bool applyStartValuesOnEnable = true;

        protected Tweener _tween;

        /// <summary>
        /// active goes false once a tween is killed, so a tween killed without clearing the field
        /// does not count as playing.
        /// </summary>
        public bool IsPlaying => _tween != null && _tween.active && _tween.IsPlaying();

        public event Action OnComplete;
        public event Action OnPlay;

        // Lifecycle
        protected virtual void OnEnable()
        {
            if (applyStartValuesOnEnable)
                ApplyStartValues();

            if (startOnEnable)
                Play();
        }

        protected virtual void OnDisable()
        {
            _tween?.Kill();
        }

        // Public API
        public virtual void Play()
        {
            // Killing first keeps a replayed animation from running two tweens on the same
            // property.
            _tween?.Kill();

            _tween = CreateTween();
            // A null tween means there is nothing to play, so OnPlay is not raised.
            if (_tween == null) return;

            _tween
                .SetDelay(delay)
                .SetEase(ease)
                .SetLoops(loops, loopType)
                .SetUpdate(updateType, useUnscaledTime)
                .OnComplete(WhenCompleted);

            OnPlay?.Invoke();
        }

        public virtual void Restart()
        {
            _tween?.Kill();
            ApplyStartValues();
            Play();
        }

        public virtual void Stop()
        {
            _tween?.Kill();
            _tween = null;
        }

        public virtual void Complete()
        {
            _tween?.Complete();
        }

        public void ResetToStart()
        {
            _tween?.Kill();
            ApplyStartValues();
        }

        private void WhenCompleted()
        {
            if (closeOnComplete)
                gameObject.SetActive(false);

            OnComplete?.Invoke();
        }

        // Abstract
        protected abstract Tweener CreateTween();
        protected abstract void ApplyStartValues();
    }
}
