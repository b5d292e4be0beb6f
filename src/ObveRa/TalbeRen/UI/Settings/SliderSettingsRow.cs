/*
 * Settings row wrapping a Slider. SetRange fills the range, the current value and the formatter
 * without raising OnValueChanged. Changes made by dragging or by Step go through the slider's
 * onValueChanged, which updates the value text and then raises OnValueChanged. CanEdit is true, so
 * Enter puts the row into editing mode, where left and right call Step.
 */
using System;

namespace ObveRa.TalbeRen.UI.Settings
{
    using UnityEngine;
    using UnityEngine.UI;
    using TMPro;

    /// <summary>
    /// Satır içi slider ayarı. Düzenleme modunda sol / sağ değeri adımlar;
    /// değer metni formatter ile yazılır.
    /// </summary>
    public class SliderSettingsRow : SettingsRowBase
    {
        [SerializeField] private Slider _slider;
        [SerializeField] private TMP_Text _valueText;

        /// <summary>
        /// Non-whole sliders move one twentieth of the range per step: a 0–1 range steps by 0.05
        /// and 0–100 by 5.
        /// </summary>
        private const float EDIT_STEPS_PER_RANGE = 20f;

        /// <summary>
        /// The default shows no decimals, so 0.75 is written as "1"; callers replace it through
        /// SetRange.
        /// </summary>
        private Func<float, string> _formatter = value => value.ToString("0");

        public override bool CanEdit => true;

        public event Action<float> OnValueChanged;

        public override void Step(int direction)
        {
            float step = _slider.wholeNumbers ? 1f : (_slider.maxValue - _slider.minValue) / EDIT_STEPS_PER_RANGE;
            // Whole-number sliders always step by 1. Unity's Slider clamps to its range, and at an
            // end the value does not change, so no change event is raised.
            _slider.value = _slider.value + direction * step;
        }

        public void SetRange(float min, float max, float current, Func<float, string> formatter = null)
        {
            // Passing no formatter keeps the previous one.
            if (formatter != null) _formatter = formatter;

            _slider.minValue = min;
            _slider.maxValue = max;
            // Setting without notify keeps initial population from reporting a user change, so the
            // text is updated by hand on the next line.
            _slider.SetValueWithoutNotify(current);
            UpdateValueText(current);
        }

        private void Awake()
        {
            _slider.onValueChanged.AddListener(HandleValueChanged);
        }

        private void OnDestroy()
        {
            _slider.onValueChanged.RemoveListener(HandleValueChanged);
        }

        private void HandleValueChanged(float value)
        {
            UpdateValueText(value);
            OnValueChanged?.Invoke(value);
        }

        private void UpdateValueText(float value)
        {
            if (_valueText != null)
                _valueText.text = _formatter(value);
        }
    }
}
