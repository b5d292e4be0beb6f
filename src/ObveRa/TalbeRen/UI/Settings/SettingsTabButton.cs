/*
 * Tab header button for one SettingsTabType. A click plays the button sound and raises OnSelected
 * with that type, leaving the owner to decide which tab is shown. The label is localized in Awake
 * and again on each language change. SetSelected only swaps the background colour.
 */
using System;
using ObveRa.Audio;
using ObveRa.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ObveRa.TalbeRen.UI.Settings
{
    public class SettingsTabButton : MonoBehaviour
    {
        [SerializeField] private SettingsTabType _type;
        [SerializeField] private Button _button;
        [SerializeField] private Image _background;
        [SerializeField] private TMP_Text _label;
        [SerializeField] private Color _selectedColor;
        [SerializeField] private Color _unselectedColor;

        public SettingsTabType Type => _type;
        public event Action<SettingsTabType> OnSelected;

        private void Awake()
        {
            _button.onClick.AddListener(HandleClick);
            Loc.OnLanguageChanged += HandleLanguageChanged;
            LanguageFollow.Label(_label);
            // Applied once at startup, so the label is correct before any language change occurs.
            ApplyText();
        }

        private void OnDestroy()
        {
            _button.onClick.RemoveListener(HandleClick);
            Loc.OnLanguageChanged -= HandleLanguageChanged;
        }

        public void SetSelected(bool selected)
        {
            // Without a background image, selection has no visual effect.
            if (_background != null)
                _background.color = selected ? _selectedColor : _unselectedColor;
        }

        private void HandleLanguageChanged(string language)
        {
            ApplyText();
        }

        private void ApplyText()
        {
            if (_label != null)
                _label.text = Loc.Get(TitleKey(_type));
        }

        /// <summary>
        /// General and any type not listed map to the general key.
        /// </summary>
        private static string TitleKey(SettingsTabType type) =>
            type switch
            {
                SettingsTabType.Graphic => "settings.tab.graphic",
                SettingsTabType.Sound => "settings.tab.sound",
                SettingsTabType.Control => "settings.tab.control",
                _ => "settings.tab.general",
            };

        private void HandleClick()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            OnSelected?.Invoke(_type);
        }
    }
}
