// Stand-in for TextMeshPro: text components hold their text and settings; the shown text is the text passed through the textPreprocessor, with rich-text tags removed and its <link> tags recorded in textInfo. No glyphs are rendered.
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public interface ITextPreprocessor
    {
        string PreprocessText(string text);
    }

    public enum HorizontalAlignmentOptions { Left = 0x1, Center = 0x2, Right = 0x4, Justified = 0x8, Flush = 0x10, Geometry = 0x20 }

    // Each value is a horizontal option combined with a vertical one.
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101, Top = 0x102, TopRight = 0x104,
        Left = 0x201, Center = 0x202, Right = 0x204,
        BottomLeft = 0x401, Bottom = 0x402, BottomRight = 0x404,
        MidlineLeft = 0x1001, Midline = 0x1002, MidlineRight = 0x1004,
    }

    [System.Flags]
    public enum FontStyles { Normal = 0x0, Bold = 0x1, Italic = 0x2, Underline = 0x4, LowerCase = 0x8, UpperCase = 0x10, SmallCaps = 0x20, Strikethrough = 0x40, Superscript = 0x80, Subscript = 0x100, Highlight = 0x200 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public struct TMP_LinkInfo
    {
        internal string linkId;
                public int linkTextfirstCharacterIndex;
        public int linkTextLength;

        public string GetLinkID() { return linkId; }
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int linkCount;
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = string.Empty;
        private ITextPreprocessor _preprocessor;
        private TextAlignmentOptions _alignment = TextAlignmentOptions.TopLeft;
        private bool _richText = true;
        private readonly TMP_TextInfo _textInfo = new TMP_TextInfo();
        private string _parsedText = string.Empty;

        public bool havePropertiesChanged { get; set; }

        public virtual string text
        {
            get { return m_text; }
            set
            {
                if (value == null) value = string.Empty;
                if (m_text == value) return;
                m_text = value;
                havePropertiesChanged = true;
                SetVerticesDirty();
            }
        }

        public ITextPreprocessor textPreprocessor
        {
            get { return _preprocessor; }
            set { _preprocessor = value; havePropertiesChanged = true; SetVerticesDirty(); }
        }

        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public bool isRightToLeftText { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }

        public bool richText
        {
            get { return _richText; }
            set { if (_richText == value) return; _richText = value; havePropertiesChanged = true; SetVerticesDirty(); }
        }

        public TextAlignmentOptions alignment
        {
            get { return _alignment; }
            // Changing the alignment here neither sets havePropertiesChanged nor marks the
            // vertices dirty, unlike TextMeshPro, which does both.
            set { _alignment = value; }
        }

        public HorizontalAlignmentOptions horizontalAlignment
        {
            get { return (HorizontalAlignmentOptions)((int)_alignment & 0xFF); }
            set { _alignment = (TextAlignmentOptions)(((int)_alignment & 0xFF00) | (int)value); }
        }

        /// <summary>
        /// Reading textInfo parses any pending change in this stub, whereas in TextMeshPro it is
        /// brought up to date only by a mesh update such as ForceMeshUpdate or the canvas rebuild.
        /// </summary>
        public TMP_TextInfo textInfo { get { UpdateIfChanged(); return _textInfo; } }

        public void SetText(string sourceText) { text = sourceText; }

        // The text as shown: preprocessed, without rich-text tags.
        public string GetParsedText() { UpdateIfChanged(); return _parsedText; }

        public override void Rebuild(CanvasUpdate update)
        {
            if (update == CanvasUpdate.PreRender) UpdateIfChanged();
            base.Rebuild(update);
        }

        private void UpdateIfChanged() { if (havePropertiesChanged) ParseText(); }

        // Runs the preprocessor, removes the tags and records the links with their character ranges.
        private void ParseText()
        {
            havePropertiesChanged = false;
            string source = m_text ?? string.Empty;
            if (_preprocessor != null) source = _preprocessor.PreprocessText(source) ?? string.Empty;

            var links = new List<TMP_LinkInfo>();
            var shown = new StringBuilder();
            int linkStart = -1;
            string linkId = null;
            int i = 0;
            while (i < source.Length)
            {
                int close = _richText && source[i] == '<' ? source.IndexOf('>', i + 1) : -1;
                string tag = close > i ? source.Substring(i + 1, close - i - 1) : null;
                if (tag != null && IsTag(tag))
                {
                    string lower = tag.ToLowerInvariant();
                    if (lower.StartsWith("link=") || lower.StartsWith("link "))
                    {
                        linkId = tag.Substring(5).Trim().Trim('"', '\'');
                        linkStart = shown.Length;
                    }
                    else if (lower == "/link" && linkId != null)
                    {
                        links.Add(new TMP_LinkInfo { linkId = linkId, linkTextfirstCharacterIndex = linkStart, linkTextLength = shown.Length - linkStart });
                        linkId = null;
                    }
                    i = close + 1;
                    continue;
                }
                shown.Append(source[i]);
                i++;
            }
            _parsedText = shown.ToString();
            _textInfo.characterCount = _parsedText.Length;
            _textInfo.linkCount = links.Count;
            _textInfo.linkInfo = links.ToArray();
        }

        /// <summary>
        /// Any tag starting with a letter, '/' or '#' is removed from the shown text here, unlike
        /// TextMeshPro, which leaves tags it does not recognise visible as text.
        /// </summary>
        private static bool IsTag(string tag)
        {
            if (tag.Length == 0) return false;
            char c = tag[0];
            return char.IsLetter(c) || c == '/' || c == '#';
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TextMeshPro : TMP_Text
    {
    }

    public static class TMP_TextUtilities
    {
        // The stand-in lays no glyphs out, so characters are taken as spread evenly over one line across the
        // text's rect; returns the index of the link under the point, or -1.
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            var info = text.textInfo;
            Rect rect = text.rectTransform.rect;
            // The position is taken as a world point and camera is ignored, unlike TextMeshPro,
            // which takes a screen point and converts it through the camera.
            Vector3 local = text.rectTransform.InverseTransformPoint(position);
            if (info.characterCount == 0 || rect.width <= 0 || !rect.Contains(local)) return -1;
            int index = Mathf.Clamp((int)((local.x - rect.xMin) / rect.width * info.characterCount), 0, info.characterCount - 1);
            for (int i = 0; i < info.linkCount; i++)
            {
                var link = info.linkInfo[i];
                if (index >= link.linkTextfirstCharacterIndex && index < link.linkTextfirstCharacterIndex + link.linkTextLength) return i;
            }
            return -1;
        }
    }
}
