/*
 * Keeps a TextMeshPro label in step with the active language. Refresh applies the language's font
 * for the label's role, turns right-to-left shaping and mirrored alignment on or off, and then
 * writes the looked-up string. It runs on enable, on every OnLanguageChanged, and after any key,
 * argument or fallback change. The label's own font, alignment and direction flag are captured the
 * first time each is touched, so switching back to a left-to-right language, or to one with no
 * font override, restores what was authored.
 */
using UnityEngine;

namespace ObveRa.Localization
{
    /// <summary>
    /// Renders a localized string into a text component and re-renders on a language change.
    /// The key is the stable contract; translators edit the table, never the scene.
    /// </summary>
    [AddComponentMenu("ObveRa/Localized Text")]
    public class LocalizedText : MonoBehaviour
    {
        /// <summary>
        /// When unassigned, this resolves to a TMP_Text on the same GameObject in Awake or Refresh.
        /// </summary>
        [SerializeField] private TMPro.TMP_Text _target;
        [SerializeField] private string _key;

        [Tooltip("Shown when the key is missing from every table. Leave empty to show the key itself.")]
        [SerializeField] private string _fallbackText;

        [Tooltip("Which font slot this label belongs to. Empty = the language's default font. "
                 + "A role the language does not declare falls back to that default.")]
        [SerializeField] private string _fontRole;

        [Header("Font")]
        [Tooltip("Off for a label whose face must never change — an icon font, a logo.")]
        [SerializeField] private bool _applyLanguageFont = true;

        [Header("Direction")]
        [Tooltip("Off for a label that must never be shaped or mirrored — an icon font, a code, a URL.")]
        [SerializeField] private bool _applyRightToLeft = true;

        /// <summary>
        /// Stays null when no arguments were given, so the table string is used unformatted.
        /// </summary>
        private (string name, object value)[] _args;
        private TMPro.TMP_FontAsset _authoredFont;
        private bool _authoredFontCaptured;

        // Shaping preprocessor for a right-to-left language; created on first use.
        private RtlTextPreprocessor _rtl;
        /// <summary>
        /// These fields hold the authored direction state, captured once before shaping first
        /// changes the label.
        /// </summary>
        private TMPro.HorizontalAlignmentOptions _authoredAlignment;
        private bool _authoredRightToLeft;
        private bool _authoredDirectionCaptured;
        private bool _warnedForeignPreprocessor;

        public string Key => _key;

        public TMPro.TMP_Text Target => _target;

        private void Awake()
        {
            if (_target == null)
            {
                _target = GetComponent<TMPro.TMP_Text>();
            }
        }

        private void OnEnable()
        {
            // Refreshing on enable picks up any language change made while the component was
            // disabled and unsubscribed.
            Loc.OnLanguageChanged += OnLanguageChanged;
            Refresh();
        }

        private void OnDisable()
        {
            Loc.OnLanguageChanged -= OnLanguageChanged;
        }

        /// <summary>Point this at a new key, e.g. from a data-driven screen.</summary>
        public void SetKey(string key, params (string name, object value)[] args)
        {
            _key = key;
            _args = args is { Length: > 0 } ? args : null;
            Refresh();
        }

        public void SetArgs(params (string name, object value)[] args)
        {
            _args = args is { Length: > 0 } ? args : null;
            Refresh();
        }

        public void SetFallbackText(string text)
        {
            _fallbackText = text;
            Refresh();
        }

        /// <summary>
        /// Font and direction are applied even with no key, so a label whose text is set elsewhere
        /// still gets the language's face and shaping.
        /// </summary>
        public void Refresh()
        {
            if (_target == null)
            {
                _target = GetComponent<TMPro.TMP_Text>();
            }

            if (_target == null)
            {
                return;
            }

            ApplyFont();
            ApplyDirection(Loc.IsRightToLeft);
            if (!string.IsNullOrEmpty(_key))
            {
                _target.text = Loc.Get(_key, _fallbackText, _args);
            }
        }

        /// <summary>
        /// Only the font is reapplied; the text is left alone.
        /// </summary>
        public void SetFontRole(string role)
        {
            _fontRole = role;
            ApplyFont();
        }

        /// <summary>
        /// Face for the current language, in role <see cref="_fontRole"/>; with none registered
        /// the label keeps its authored font.
        /// </summary>
        private void ApplyFont()
        {
            if (!_applyLanguageFont || _target == null)
            {
                return;
            }

            // The font is captured before any override is written, so the value saved is the
            // label's own.
            if (!_authoredFontCaptured)
            {
                _authoredFont = _target.font;
                _authoredFontCaptured = true;
            }

            // A language with no face for this role restores the authored font instead of keeping
            // the previous language's face.
            TMPro.TMP_FontAsset font = LocalizationFonts.Get(_fontRole) ?? _authoredFont;
            if (font != null && !ReferenceEquals(_target.font, font))
            {
                _target.font = font;
            }
        }

        /// <summary>
        /// Turn the shaping on or off to match the language. Switching back to left-to-right
        /// restores the label's authored flag and alignment and removes the shaping preprocessor.
        /// </summary>
        private void ApplyDirection(bool rightToLeft)
        {
            if (!_applyRightToLeft || _target == null)
            {
                return;
            }

            // Captured once, so later calls mirror and restore from the authored values and not
            // from an already mirrored state.
            if (!_authoredDirectionCaptured)
            {
                _authoredAlignment = _target.horizontalAlignment;
                _authoredRightToLeft = _target.isRightToLeftText;
                _authoredDirectionCaptured = true;
            }

            bool changed = false;
            if (rightToLeft)
            {
                var existing = _target.textPreprocessor;
                // A preprocessor set by other code is kept. The label then stays unshaped, keeps
                // its alignment, and warns only once.
                if (existing != null && !ReferenceEquals(existing, _rtl))
                {
                    if (!_warnedForeignPreprocessor)
                    {
                        Utils.GameLogger.Warning(
                            $"'{name}' already has a text preprocessor ({existing.GetType().Name}) — " +
                            "its right-to-left text will not be shaped.", nameof(LocalizedText));
                    }
                    _warnedForeignPreprocessor = true;
                    return;
                }

                _rtl ??= new RtlTextPreprocessor(_target);
                // Only a newly attached preprocessor counts as a change; repeated right-to-left
                // refreshes leave the flag false.
                changed = !ReferenceEquals(existing, _rtl);
                _target.textPreprocessor = _rtl;
                _target.isRightToLeftText = true;
                // Mirroring from the authored alignment means a Left label becomes Right however
                // many times this runs.
                _target.horizontalAlignment = Mirror(_authoredAlignment);
            }
            else
            {
                // Only this component's own preprocessor is removed.
                if (_rtl != null && ReferenceEquals(_target.textPreprocessor, _rtl))
                {
                    _target.textPreprocessor = null;
                    changed = true;
                }

                _target.isRightToLeftText = _authoredRightToLeft;
                _target.horizontalAlignment = _authoredAlignment;
            }

            if (changed)
            {
                // Marks the label changed so it rebuilds with the new preprocessor state.
                _target.havePropertiesChanged = true;
            }
        }

        /// <summary>
        /// Left and right swap; every other alignment stays as authored.
        /// </summary>
        private static TMPro.HorizontalAlignmentOptions Mirror(TMPro.HorizontalAlignmentOptions alignment)
        {
            // Center, justified and the other alignments stay as they are.
            return alignment switch
            {
                TMPro.HorizontalAlignmentOptions.Left => TMPro.HorizontalAlignmentOptions.Right,
                TMPro.HorizontalAlignmentOptions.Right => TMPro.HorizontalAlignmentOptions.Left,
                _ => alignment
            };
        }

        private void OnLanguageChanged(string language)
        {
            Refresh();
        }
    }
}
