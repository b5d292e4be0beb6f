using TMPro;
using UnityEngine;

namespace ObveRa.Localization
{
    /// <summary>
    /// Shows a language as its own name - "Türkçe", not the same word in
    /// whatever language happens to be selected right now - and takes the
    /// script's font with it, since a row that flips to English shows boxes.
    ///
    /// Takes the font from the language's entry, not from a field per script
    /// here: a script nothing here knows by name already has its font. Right
    /// to left is applied from the entry too.
    /// </summary>
    [AddComponentMenu("ObveRa/Language Name Text")]
    public class LanguageNameText : MonoBehaviour
    {
        [SerializeField] private TMP_Text _target;

        [Tooltip("Language to show when the row is set up in the scene. Leave empty when rows are built from code.")]
        [SerializeField] private string _languageCode;

        [Tooltip("On: the name in the language itself (\"Türkçe\"). Off: the English name.")]
        [SerializeField] private bool _nativeName = true;

        [Tooltip("Font slot to take from the language's manifest entry. Empty = its default font.")]
        [SerializeField] private string _fontRole;

        private TMP_FontAsset _authoredFont;
        private bool _authoredRightToLeft;
        private bool _authoredCaptured;
        private RtlTextPreprocessor _rtl;

        /// <summary>The language this is showing, or null before one is set.</summary>
        public LanguageInfo Language { get; private set; }

        private void OnEnable()
        {
            // The scene's code is used only when nothing has been set from code before the
            // component is enabled.
            if (Language == null && !string.IsNullOrEmpty(_languageCode)) SetLanguage(_languageCode);
        }

        public void SetLanguage(string code)
        {
            // The live system's entry is preferred, since it can carry fonts that the built-in one
            // never has.
            SetLanguage(Find(code));
        }

        public void SetLanguage(LanguageInfo language)
        {
            if (_target == null) _target = GetComponent<TMP_Text>();
            // With no target or no language, nothing changes and the authored state is not
            // captured yet.
            if (_target == null || language == null) return;

            if (!_authoredCaptured)
            {
                // Captured once, before any manifest font is applied - otherwise
                // the first switch away from a script would restore the font the
                // previous language put there.
                _authoredFont = _target.font;
                _authoredRightToLeft = _target.isRightToLeftText;
                _authoredCaptured = true;
            }

            Language = language;
            _languageCode = language.Code;

            // The authored font is the fallback, so a language with no manifest font gets the
            // scene's font back.
            TMP_FontAsset font = LocalizationFonts.GetFor(language, _fontRole) ?? _authoredFont;
            if (font != null && _target.font != font) _target.font = font;

            // Right to left comes from the language's own entry. A label that
            // asked for it in the Inspector keeps it - this only ever adds.
            bool rightToLeft = _nativeName && language.RightToLeft;
            // With _nativeName off, the English name is shown, and that stays left to right even
            // for a right-to-left language.
            if (rightToLeft)
            {
                if (_rtl == null) _rtl = new RtlTextPreprocessor(_target);
                _target.textPreprocessor = _rtl;
            }
            else if (_rtl != null && _target.textPreprocessor == _rtl)
            {
                // Only the preprocessor this component installed is removed; one set by anything
                // else is left in place.
                _target.textPreprocessor = null;
            }
            _target.isRightToLeftText = rightToLeft || _authoredRightToLeft;

            string name = _nativeName ? language.NativeName : language.Name;
            _target.text = string.IsNullOrEmpty(name) ? language.Code : name;
            // This marks the text for regeneration so the new font and direction take effect.
            _target.havePropertiesChanged = true;
        }

        private static LanguageInfo Find(string code)
        {
            string normalized = LanguageCatalog.Canonical(code);

            // The comparison is an exact, case-sensitive match against the canonical code.
            var list = Loc.System?.AvailableLanguages;
            if (list != null)
                foreach (var entry in list)
                    if (entry.Code == normalized) return entry;

            return LanguageCatalog.Describe(normalized);
        }
    }
}
