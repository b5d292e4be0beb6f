/*
 * A settings row for one key binding: it shows a description and the bound key as an icon or as
 * text, and asks listeners to start a rebind when its button is clicked or submitted.
 * SetListening, driven from outside, records whether a rebind is in progress and tints the key
 * button. Disabling the row while that flag is set calls KeyBindings.CancelRebind.
 */
using System;
using ObveRa.Audio;
using TalbeRen.Settings;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ObveRa.TalbeRen.UI.Settings
{
    public class KeybindSettingsRow : SettingsRowBase
    {
        public event Action OnRebindRequested;

        [SerializeField] private TMP_Text _description;
        [SerializeField] private Button _keyButton;
        [SerializeField] private Image _keyButtonImage;
        [SerializeField] private TMP_Text _keyText;
        [SerializeField] private Image _keyIcon;

        [SerializeField] private Color _normalColor;
        [SerializeField] private Color _listeningColor;

        private bool _isListening;

        // Leaving the row mid-rebind cancels the pending rebind.
        private void OnDisable()
        {
            if (_isListening)
            {
                KeyBindings.CancelRebind();
            }
        }

        public override void Submit()
        {
            HandleButtonClicked();
        }

        public void SetDescription(string description)
        {
            if (_description != null)
            {
                _description.text = description;
            }
        }

        public void SetKey(Sprite icon, string text)
        {
            // The icon takes priority over text: with a sprite and an icon image, the text is
            // hidden; otherwise the icon is disabled and the text is shown.
            bool hasIcon = icon != null && _keyIcon != null;

            if (_keyIcon != null)
            {
                _keyIcon.sprite = icon;
                _keyIcon.enabled = hasIcon;
            }

            if (_keyText != null)
            {
                _keyText.text = text;
                _keyText.enabled = !hasIcon;
            }
        }

        public void SetListening(bool isListening)
        {
            _isListening = isListening;

            if (_keyButtonImage != null)
            {
                _keyButtonImage.color = isListening ? _listeningColor : _normalColor;
            }
        }

        private void Awake()
        {
            _keyButton.onClick.AddListener(HandleButtonClicked);
            // Starts in the normal colour with the listening flag cleared.
            SetListening(false);
        }

        private void OnDestroy()
        {
            _keyButton.onClick.RemoveListener(HandleButtonClicked);
        }

        private void HandleButtonClicked()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            // The row does not call SetListening here; whoever handles OnRebindRequested is the
            // one that sets and clears it.
            OnRebindRequested?.Invoke();
        }
    }
}
