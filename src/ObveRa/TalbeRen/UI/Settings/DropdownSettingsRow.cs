/*
 * A settings row wrapping a TMP dropdown: SetOptions replaces the option list and sets the
 * selection without raising events, while a user change plays the click sound and forwards the new
 * index through OnSelectionChanged.
 */
using System;
using System.Collections.Generic;
using ObveRa.Audio;
using TMPro;
using UnityEngine;

namespace ObveRa.TalbeRen.UI.Settings
{
    public class DropdownSettingsRow : SettingsRowBase
    {
        public event Action<int> OnSelectionChanged;

        [SerializeField] private TMP_Dropdown _dropdown;

        public void SetOptions(List<string> options, int selectedIndex)
        {
            _dropdown.ClearOptions();
            _dropdown.AddOptions(options);
            // SetValueWithoutNotify keeps this setup from firing HandleValueChanged, so listeners
            // only hear changes made by the user.
            _dropdown.SetValueWithoutNotify(selectedIndex);
        }

        private void Awake()
        {
            _dropdown.onValueChanged.AddListener(HandleValueChanged);
        }

        private void OnDestroy()
        {
            _dropdown.onValueChanged.RemoveListener(HandleValueChanged);
        }

        private void HandleValueChanged(int index)
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            OnSelectionChanged?.Invoke(index);
        }
    }
}
