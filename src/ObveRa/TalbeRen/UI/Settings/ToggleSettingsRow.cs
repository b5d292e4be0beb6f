/*
 * On/off settings row wrapping a Toggle. Submit flips the toggle, whose change event plays the
 * click sound, swaps the on/off visuals and raises OnToggled. SetValue sets the state silently,
 * updating only the visuals, for initial population. The on/off labels are localized once in
 * Awake.
 */
using System;
using ObveRa.Audio;
using ObveRa.Localization;
using TMPro;

namespace ObveRa.TalbeRen.UI.Settings
{
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// Satır içi açık/kapalı anahtarı. Submit değeri çevirir; açık / kapalı
    /// görselleri değere göre gösterilir.
    /// </summary>
    public class ToggleSettingsRow : SettingsRowBase
    {
        [SerializeField] private Toggle _toggle;
        [SerializeField] private GameObject _onVisual;
        [SerializeField] private GameObject _offVisual;

        [Tooltip("AÇIK/KAPALI yazıları. Boş bırakılırsa prefab'daki yazı olduğu gibi kalır.")]
        [SerializeField] private TMP_Text _onLabel;
        [SerializeField] private TMP_Text _offLabel;

        public event Action<bool> OnToggled;

        public override void Submit()
        {
            // Assigning isOn, unlike SetValue, fires onValueChanged, so a Submit also plays the
            // sound and raises OnToggled.
            _toggle.isOn = !_toggle.isOn;
        }

        public void SetValue(bool value)
        {
            // Without notify there is no sound and no OnToggled, so the visuals are applied by
            // hand.
            _toggle.SetIsOnWithoutNotify(value);
            ApplyVisual(value);
        }

        private void Awake()
        {
            _toggle.onValueChanged.AddListener(HandleValueChanged);

            if (_onLabel != null)
                _onLabel.text = Loc.Get("common.on");
            if (_offLabel != null)
                _offLabel.text = Loc.Get("common.off");
        }

        private void OnDestroy()
        {
            _toggle.onValueChanged.RemoveListener(HandleValueChanged);
        }

        private void HandleValueChanged(bool value)
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            ApplyVisual(value);
            OnToggled?.Invoke(value);
        }

        private void ApplyVisual(bool value)
        {
            // When both visuals are assigned, exactly one is active; a missing one is simply
            // skipped.
            if (_onVisual != null) _onVisual.SetActive(value);
            if (_offVisual != null) _offVisual.SetActive(!value);
        }
    }
}
