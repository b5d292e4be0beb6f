/*
 * Shows the Steam Deck floating keyboard over a TMP_InputField when it is selected, and hides it
 * on deselect, on end of edit or when the component is disabled. The keyboard mode comes from the
 * field's line and content type.
 */
using TMPro;
using UnityEngine;

namespace ObveRa.Platforms.Steam
{
    /// <summary>
    /// Anchors the Steam Deck's floating virtual keyboard to a TMP_InputField as
    /// it is focused.
    ///
    /// To dismiss it, the script listens on deselect and on end edit (InputField
    /// may not always fire onEndEdit after a controller deselect).
    /// </summary>
    [RequireComponent(typeof(TMP_InputField))]
    public sealed class SteamDeckInputField : MonoBehaviour
    {
        private TMP_InputField _field;
        private SteamDeckSystem _deck;
        /// <summary>
        /// Set only when ShowFloatingKeyboard reports success, so a deselect followed by end-edit
        /// dismisses just once.
        /// </summary>
        private bool _keyboardShown;

        private void Awake()
        {
            _field = GetComponent<TMP_InputField>();
        }

        private void OnEnable()
        {
            _field.onSelect.AddListener(OnSelected);
            _field.onDeselect.AddListener(OnDeselected);
            _field.onEndEdit.AddListener(OnDeselected);
        }

        private void OnDisable()
        {
            _field.onSelect.RemoveListener(OnSelected);
            _field.onDeselect.RemoveListener(OnDeselected);
            _field.onEndEdit.RemoveListener(OnDeselected);
            // Hides a keyboard still open when the component is disabled mid-edit.
            OnDeselected(null);
        }

        private void OnSelected(string _)
        {
            // Read on each select, so a system set up later is picked up. The same instance is
            // used to dismiss.
            _deck = SteamDeckSystem.Active;
            if (_deck == null || !_deck.PrefersOnScreenKeyboard) return;

            _keyboardShown = _deck.ShowFloatingKeyboard((RectTransform)transform, ModeFor(_field));
        }

        private void OnDeselected(string _)
        {
            if (!_keyboardShown) return;
            _keyboardShown = false;
            _deck?.DismissFloatingKeyboard();
        }

        private static SteamKeyboardMode ModeFor(TMP_InputField field)
        {
            // Line type is checked first, so a multi-line Pin field gets MultipleLines, not
            // Numeric.
            if (field.lineType != TMP_InputField.LineType.SingleLine)
                return SteamKeyboardMode.MultipleLines;

            return field.contentType switch
            {
                TMP_InputField.ContentType.IntegerNumber or TMP_InputField.ContentType.DecimalNumber
                    or TMP_InputField.ContentType.Pin => SteamKeyboardMode.Numeric,
                TMP_InputField.ContentType.EmailAddress => SteamKeyboardMode.Email,
                _ => SteamKeyboardMode.SingleLine,
            };
        }
    }
}
