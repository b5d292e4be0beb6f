using System;

namespace ObveRa.Localization
{
    /// <summary>
    /// Recognition of TextMesh Pro's own markup tags, shared by both halves of the
    /// shaping path.
    /// </summary>
    internal static class RichTextTags
    {
        // No TMP tag comes close; this bounds a misread of a lone '<', so the scan
        // stays linear even on a string that opens a tag and never closes it.
        private const int MaxTagLength = 128;

        /// <summary>
        /// Which characters of <paramref name="text"/> a rich-text tag covers, including
        /// the angle brackets. Every answer is false when
        /// <paramref name="richText"/> is off, so callers never reach for the flag
        /// themselves.
        /// </summary>
        public static bool[] Mask(string text, bool richText)
        {
            // One entry per character of text, all false until a tag is found.
            var covered = new bool[text.Length];
            if (!richText)
            {
                return covered;
            }

            for (int i = 0; i < text.Length; i++)
            {
                int end = TagEnd(text, i);
                if (end < 0)
                {
                    continue;
                }

                for (int k = i; k <= end; k++)
                {
                    covered[k] = true;
                }

                // Scanning resumes after the tag's '>', so no tag is matched inside another.
                i = end;
            }

            return covered;
        }

        /// <summary>
        /// The index of the <c>&gt;</c> closing the tag that opens at
        /// <paramref name="start"/>, or <c>-1</c> when no tag opens there. A tag opens
        /// with a letter after <c>&lt;</c>, a slash for a closing tag, or a hash for a color.
        /// </summary>
        public static int TagEnd(string text, int start)
        {
            // A '<' at the last character cannot open a tag.
            if (text[start] != '<' || start + 1 >= text.Length)
            {
                return -1;
            }

            char opener = text[start + 1];
            // For example, "a < b" is not a tag, since a space follows '<'.
            if (!char.IsLetter(opener) && opener != '/' && opener != '#')
            {
                return -1;
            }

            // The scan reaches at most start + 127. A longer span counts as no tag, which bounds
            // the work for each '<'.
            int limit = Math.Min(text.Length, start + MaxTagLength);
            for (int k = start + 1; k < limit; k++)
            {
                if (text[k] == '>')
                {
                    return k;
                }

                // Another '<' or a line break before any '>' means the first '<' was plain text.
                if (text[k] == '<' || text[k] == '\n')
                {
                    return -1;
                }
            }

            return -1;
        }

        /// <summary>
        /// A tag's name, lower-cased so a caller matches <c>&lt;B&gt;</c>,
        /// <c>&lt;b&gt;</c> and <c>&lt;/b&gt;</c> identically, plus whether the tag
        /// closes one. A hex color's name is the fixed <c>color</c> either way, so
        /// <c>&lt;#002&gt;</c> matches <c>&lt;color=…&gt;</c>.
        /// </summary>
        /// <param name="tag">A whole tag, angle brackets included — a
        /// <see cref="TagEnd"/> span's <c>text[start..end]</c>.</param>
        public static string Name(string tag, out bool closing)
        {
            // Strips the brackets, e.g. "</B>" → "/B" → closing, name "b".
            string inner = tag.Substring(1, tag.Length - 2);
            closing = inner.StartsWith("/");
            if (closing)
            {
                inner = inner.Substring(1);
            }

            if (inner.StartsWith("#"))
            {
                return "color";
            }

            int end = 0;
            // The name ends at '=' or a space, e.g. "<size=120%>" → "size".
            while (end < inner.Length && inner[end] != '=' && inner[end] != ' ')
            {
                end++;
            }

            return inner.Substring(0, end).ToLowerInvariant();
        }
    }
}
