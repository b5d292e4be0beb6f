/*
 * Animates a popup in and out on a CanvasGroup and keeps IsOpen as the logical open state, which
 * flips at the start of Show and Hide rather than when the tweens end. Show activates the object,
 * enables input on it and tweens alpha and content scale up. Hide disables input at once, tweens
 * down and deactivates the object on completion, or immediately when instant. While the popup is
 * open, the listed screens underneath are made non-interactable, and each one's previous state is
 * remembered so that Hide or OnDestroy can restore it.
 */
using System;
using DG.Tweening;
using UnityEngine;

namespace ObveRa.TalbeRen.UI
{
    [RequireComponent(typeof(CanvasGroup))]
    public class UIPopupAnimator : MonoBehaviour
    {
        [Header("Show")]
        [SerializeField] private float _showDuration = 0.25f;
        [SerializeField] private float _contentStartScale = 0.8f;
        [SerializeField] private Ease _showEase = Ease.OutBack;

        [Header("Hide")]
        [SerializeField] private float _hideDuration = 0.15f;
        [SerializeField] private float _contentEndScale = 0.9f;
        [SerializeField] private Ease _hideEase = Ease.InQuad;

        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private RectTransform _content;

        [Tooltip("Optional. Screens under the popup: not interactable while it is open, so neither clicks nor keyboard / gamepad navigation reach them (e.g. the main menu under the save popup).")]
        [SerializeField] private CanvasGroup[] _blockedWhileOpen;

        public bool IsOpen { get; private set; }

        private Sequence _sequence;
        private bool[] _wereInteractable;
        private bool _isBlocking;

        public void Show()
        {
            // A repeat Show while open does nothing, so it does not restart the tween.
            if (IsOpen)
            {
                return;
            }

            IsOpen = true;

            KillSequence();
            SetScreensUnderBlocked(true);

            // Start values are only reset when the object was inactive; reopening during a hide
            // tween continues from the current alpha and scale.
            if (!gameObject.activeSelf)
            {
                _canvasGroup.alpha = 0f;

                if (_content != null)
                {
                    _content.localScale = Vector3.one * _contentStartScale;
                }

                gameObject.SetActive(true);
            }

            SetInteractable(true);

            // SetUpdate(true) runs the tween on unscaled time, so it still plays while
            // Time.timeScale is 0; SetLink kills it if the object is destroyed.
            _sequence = DOTween.Sequence()
                .SetUpdate(true)
                .SetLink(gameObject);

            _sequence.Join(_canvasGroup.DOFade(1f, _showDuration).SetEase(Ease.OutQuad));

            if (_content != null)
            {
                _sequence.Join(_content.DOScale(1f, _showDuration).SetEase(_showEase));
            }
        }

        public void Hide(bool instant = false, Action onHidden = null)
        {
            // Unlike Show, Hide has no IsOpen guard, so calling it while closed still kills tweens
            // and deactivates the object.
            IsOpen = false;

            KillSequence();
            SetInteractable(false);
            SetScreensUnderBlocked(false);

            // An instant request or an inactive hierarchy skips the tween: alpha goes to zero, the
            // object is deactivated and onHidden fires before Hide returns.
            if (instant || !gameObject.activeInHierarchy)
            {
                _canvasGroup.alpha = 0f;
                gameObject.SetActive(false);
                onHidden?.Invoke();
                return;
            }

            _sequence = DOTween.Sequence()
                .SetUpdate(true)
                .SetLink(gameObject);

            _sequence.Join(_canvasGroup.DOFade(0f, _hideDuration).SetEase(Ease.InQuad));

            if (_content != null)
            {
                _sequence.Join(_content.DOScale(_contentEndScale, _hideDuration).SetEase(_hideEase));
            }

            // A Show before completion kills this sequence, and a killed tween does not run
            // OnComplete, so neither the deactivation nor onHidden happens then.
            _sequence.OnComplete(() =>
            {
                _sequence = null;
                gameObject.SetActive(false);
                onHidden?.Invoke();
            });
        }

        private void SetInteractable(bool value)
        {
            _canvasGroup.interactable = value;
            // blocksRaycasts follows interactable, so a closed or closing popup stops catching
            // clicks.
            _canvasGroup.blocksRaycasts = value;
        }

        private void SetScreensUnderBlocked(bool isBlocked)
        {
            // The _isBlocking check makes blocking and unblocking alternate, so a repeated call
            // cannot overwrite the saved states.
            if (_blockedWhileOpen == null || _blockedWhileOpen.Length == 0 || isBlocked == _isBlocking)
            {
                return;
            }

            _isBlocking = isBlocked;

            if (isBlocked)
            {
                // A fresh array captures the states at the moment of blocking; for example, a
                // group that was already non-interactable stays non-interactable after unblocking.
                _wereInteractable = new bool[_blockedWhileOpen.Length];
            }

            for (int i = 0; i < _blockedWhileOpen.Length; i++)
            {
                CanvasGroup group = _blockedWhileOpen[i];

                // Null entries keep their slot in _wereInteractable, so indices stay aligned with
                // _blockedWhileOpen.
                if (group == null)
                {
                    continue;
                }

                if (isBlocked)
                {
                    _wereInteractable[i] = group.interactable;
                    group.interactable = false;
                }
                else
                {
                    group.interactable = _wereInteractable[i];
                }
            }
        }

        private void KillSequence()
        {
            _sequence?.Kill();
            _sequence = null;
        }

        private void OnDestroy()
        {
            KillSequence();
            // Restores the screens underneath if the popup is destroyed while open.
            SetScreensUnderBlocked(false);
        }
    }
}
