using TMPro;

namespace ObveRa.Localization
{
    /// <summary>
    /// Makes a string render in a right-to-left language as the reader reads it.
    ///
    /// <para>
    /// Two things have to happen, in this order: letters are shaped first
    /// (<see cref="ArabicShaper"/>), then the finished glyphs are reordered
    /// (<see cref="BidiText.Reorder"/>).
    /// </para>
    /// </summary>
    public static class RtlText
    {
        /// <summary>
        /// Shape and reorder one string, passing the rich-text flag to both halves.
        /// </summary>
        public static string Process(string text, bool richText = true)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            // Shaping runs first because letter forms depend on neighbours in reading order.
            // Reordering first would hand the shaper the wrong neighbours.
            return BidiText.Reorder(ArabicShaper.Shape(text, richText), richText);
        }
    }

    /// <summary>
    /// TMP text preprocessor for a right-to-left label.
    ///
    /// <para>
    /// Attached to the label rather than applied to each string, so anything that
    /// later sets the label's text shapes too. The last input and its result are
    /// cached, so processing the same string again is a compare.
    /// </para>
    /// </summary>
    public sealed class RtlTextPreprocessor : ITextPreprocessor
    {
        // The label whose rich-text flag decides whether tags are carried through;
        // without one, rich text is assumed.
        private readonly TMP_Text _label;
        private string _lastInput;
        private string _lastOutput;
        private bool _lastRichText;

        public RtlTextPreprocessor(TMP_Text label = null)
        {
            _label = label;
        }

        public string PreprocessText(string text)
        {
            // The rich-text flag is read on every call and is part of the cache key, so toggling
            // it on the label re-processes the same string.
            bool richText = _label == null || _label.richText;
            // The null check keeps a first call from matching the empty cache.
            if (_lastInput != null && richText == _lastRichText && text == _lastInput)
            {
                return _lastOutput;
            }

            _lastInput = text;
            _lastRichText = richText;
            _lastOutput = RtlText.Process(text, richText);
            return _lastOutput;
        }
    }
}
