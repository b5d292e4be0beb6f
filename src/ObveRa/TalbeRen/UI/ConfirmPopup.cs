/*
 * A modal yes/no dialog: Show fills four localized labels from keys, stores the confirm and cancel
 * callbacks, remembers the focused object and opens through the sibling UIPopupAnimator, whose
 * IsOpen state every handler checks first. Confirm and cancel clicks, and the public Cancel, copy
 * the stored callback, call Hide (which clears both callbacks and hands focus back) and only then
 * invoke the copy. Because of that order, a callback that calls Show again keeps the new callbacks
 * it sets. Once the core systems are ready, a navigate subscription pulls focus back to Cancel
 * whenever it leaves the popup.
 */
using System;
using ObveRa.Localization;
using ObveRa.Audio;
using ObveRa.Core;
using TalbeRen.Systems;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ObveRa.TalbeRen.UI
{
    [RequireComponent(typeof(UIPopupAnimator))]
    public class ConfirmPopup : MonoBehaviour
    {
        [SerializeField] private UIPopupAnimator _animator;

        [Header("Labels")]
        [SerializeField] private LocalizedText _title;
        [SerializeField] private LocalizedText _description;
        [SerializeField] private LocalizedText _confirmLabel;
        [SerializeField] private LocalizedText _cancelLabel;

        [Header("Buttons")]
        [SerializeField] private Button _confirmButton;
        [SerializeField] private Button _cancelButton;

        private Action _onConfirm;
        private Action _onCancel;
        private GameObject _selectionBeforeShow;
        private IDisposable _navigateSubscription;

        public bool IsOpen => _animator != null && _animator.IsOpen;

        private void Awake()
        {
            _confirmButton.onClick.AddListener(HandleConfirmClicked);
            _cancelButton.onClick.AddListener(HandleCancelClicked);

            // Explicit left/right links make the two buttons wrap onto each other, so horizontal
            // navigation only moves between them.
            UISelection.LinkPair(_confirmButton, _cancelButton);

            if (Singleton<CoreSystemHandler>.Instance != null)
            {
                // WhenReady defers the input lookup; if no handler instance exists at Awake, no
                // navigate subscription is ever made.
                Singleton<CoreSystemHandler>.Instance.WhenReady(ResolveSystems);
            }
        }

        private void ResolveSystems()
        {
            // this == null uses Unity's destroyed-object check, so a popup destroyed before the
            // systems became ready subscribes to nothing.
            if (this == null || !this.TryGetSystem<PlayerInputSystem, CoreSystemHandler>(out PlayerInputSystem playerInput))
            {
                return;
            }

            // Keep focus on the popup while it is open: gamepad / keyboard navigation must not escape.
            _navigateSubscription = UISelection.SubscribeNavigatePressed(playerInput.Player, HandleNavigatePressed);
        }

        private void HandleNavigatePressed()
        {
            if (!IsOpen)
            {
                return;
            }

            GameObject current = UISelection.Current;

            if (current == null || !current.activeInHierarchy || !current.transform.IsChildOf(transform))
            {
                // Cancel is the safe default answer, so "go back" lands there.
                UISelection.Select(_cancelButton);
            }
        }

        private void OnDestroy()
        {
            if (_confirmButton != null)
            {
                _confirmButton.onClick.RemoveListener(HandleConfirmClicked);
            }

            if (_cancelButton != null)
            {
                _cancelButton.onClick.RemoveListener(HandleCancelClicked);
            }

            // Disposing also stops handlers already posted for the end of the frame, because the
            // subscription's active flag is cleared before it unsubscribes.
            _navigateSubscription?.Dispose();
        }

        public void Show(string titleKey, string descriptionKey, string confirmKey, string cancelKey, Action onConfirm, Action onCancel = null)
        {
            _onConfirm = onConfirm;
            _onCancel = onCancel;

            // SetKey skips null or empty keys, so passing null leaves that label showing its
            // previous key.
            SetKey(_title, titleKey);
            SetKey(_description, descriptionKey);
            SetKey(_confirmLabel, confirmKey);
            SetKey(_cancelLabel, cancelKey);

            // Only the first Show records the focus; a second Show while open keeps the original,
            // so Hide returns focus outside the popup instead of to its own Cancel button.
            if (!IsOpen)
            {
                _selectionBeforeShow = UISelection.Current;
            }

            _animator.Show();

            // Cancel is the safe default answer, so the popup opens focused on Cancel.
            UISelection.Select(_cancelButton);
        }

        /// <summary>
        /// Closes the popup without firing onConfirm / onCancel.
        /// </summary>
        public void Hide(bool instant = false)
        {
            // Callbacks are cleared before hiding, so a Hide called from outside drops them
            // without calling either.
            _onConfirm = null;
            _onCancel = null;
            // Read before the animator hides, because the animator sets IsOpen to false at once.
            bool wasOpen = IsOpen;

            if (_animator != null)
            {
                _animator.Hide(instant);
            }

            // Give the focus back to whatever owned it before the popup opened.
            if (wasOpen)
            {
                // UISelection.Select ignores a null, inactive or non-interactable target, so focus
                // stays where it is if the old owner is gone.
                UISelection.Select(_selectionBeforeShow);
            }

            _selectionBeforeShow = null;
        }

        /// <summary>
        /// Closes the popup and fires onCancel. Safe to call with it closed.
        /// </summary>
        public void Cancel()
        {
            if (!IsOpen)
            {
                return;
            }

            // Copied before Hide nulls the field.
            Action cancel = _onCancel;
            Hide();
            cancel?.Invoke();
        }

        private void HandleConfirmClicked()
        {
            if (!IsOpen)
            {
                return;
            }

            AudioManager.PlaySound(CommonSound.ButtonClick);

            Action confirm = _onConfirm;
            Hide();
            confirm?.Invoke();
        }

        private void HandleCancelClicked()
        {
            if (!IsOpen)
            {
                return;
            }

            AudioManager.PlaySound(CommonSound.ButtonClick);
            Cancel();
        }

        /// <summary>
        /// Null labels and empty keys are ignored.
        /// </summary>
        private static void SetKey(LocalizedText label, string key)
        {
            if (label != null && !string.IsNullOrEmpty(key))
            {
                label.SetKey(key);
            }
        }
    }
}
