/*
 * A settings row with one button: mouse clicks and Submit calls from the row base both play the
 * click sound and raise OnClicked, and SetButtonText relabels the button.
 */
using System;
using ObveRa.Audio;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ObveRa.TalbeRen.UI.Settings
{
    public class ButtonSettingsRow : SettingsRowBase
    {
        public event Action OnClicked;

        [SerializeField] private Button _button;
        [SerializeField] private TMP_Text _buttonText;

        public override void Submit()
        {
            HandleClick();
        }

        public void SetButtonText(string text)
        {
            if (_buttonText != null)
            {
                _buttonText.text = text;
            }
        }

        private void Awake()
        {
            _button.onClick.AddListener(HandleClick);
        }

        private void OnDestroy()
        {
            _button.onClick.RemoveListener(HandleClick);
        }

        private void HandleClick()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            OnClicked?.Invoke();
        }
    }
}
