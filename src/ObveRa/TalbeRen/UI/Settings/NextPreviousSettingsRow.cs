/*
 * A settings row that cycles through a list of text options with previous and next buttons or with
 * Step, wrapping at both ends and reporting the new index through OnIndexChanged. CanEdit returns
 * true, and Step maps a negative direction to previous and zero or a positive direction to next.
 */
using System;
using System.Collections.Generic;
using ObveRa.Audio;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ObveRa.TalbeRen.UI.Settings
{
    public class NextPreviousSettingsRow : SettingsRowBase
    {
        public event Action<int> OnIndexChanged;

        public override bool CanEdit => true;

        public TMP_Text ValueText => _valueText;

        [SerializeField] private TMP_Text _valueText;
        [SerializeField] private Button _previousButton;
        [SerializeField] private Button _nextButton;

        private List<string> _options;
        private int _index;

        public override void Step(int direction)
        {
            if (direction < 0)
            {
                HandlePrevious();
            }
            else
            {
                HandleNext();
            }
        }

        /// <summary>
        /// The list is kept by reference and startIndex is used as given, so it must lie within
        /// 0..Count-1 for UpdateValueText to find an entry.
        /// </summary>
        public void SetOptions(List<string> options, int startIndex)
        {
            _options = options;
            _index = startIndex;

            UpdateValueText();
        }

        private void Awake()
        {
            _previousButton.onClick.AddListener(HandlePrevious);
            _nextButton.onClick.AddListener(HandleNext);
        }

        private void OnDestroy()
        {
            _previousButton.onClick.RemoveListener(HandlePrevious);
            _nextButton.onClick.RemoveListener(HandleNext);
        }

        private void HandlePrevious()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);

            _index--;

            // Wraps backwards: with three options, index 0 becomes 2.
            if (_index < 0)
            {
                _index = _options.Count - 1;
            }

            UpdateValueText();
            // Fires on every step, even with a single option where the index stays 0.
            OnIndexChanged?.Invoke(_index);
        }

        private void HandleNext()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);

            _index++;

            // Wraps forwards: with three options, index 2 becomes 0.
            if (_index >= _options.Count)
            {
                _index = 0;
            }

            UpdateValueText();
            OnIndexChanged?.Invoke(_index);
        }

        private void UpdateValueText()
        {
            if (_valueText != null)
            {
                _valueText.text = _options[_index];
            }
        }
    }
}
