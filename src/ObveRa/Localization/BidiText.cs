using System.Collections.Generic;
using System.Text;

namespace ObveRa.Localization
{
    /// <summary>
    /// Reorders text for a text component that has no bidi algorithm of its
    /// own. Each paragraph is split into directional runs following the weak
    /// and neutral rules of UAX #9. Left-to-right runs and numbers are written
    /// back to front, and right-to-left characters are mirrored, so the string
    /// is ready for a component that lays the line out right to left.
    ///
    /// Cyrillic, accented Latin, and emoji are classified as ordinary letters or
    /// neutrals. An input LRM or RLM counts as a strong character but is not
    /// written out.
    ///
    /// Rich-text tags are kept out of the reordering. A tag is taken as a unit,
    /// and a tag pair around a run moves with that run.
    /// </summary>
    internal static class BidiText
    {
        private const char Lrm = '\u200E';
        private const char Rlm = '\u200F';

        /// <summary>
        /// Each line is reordered on its own. A "\r\n" ending keeps its '\r' just before the '\n',
        /// so line breaks come out as they went in. Null and empty input are returned unchanged.
        /// </summary>
        public static string Reorder(string text, bool richText)
        {
            if (string.IsNullOrEmpty(text)) return text;

            var output = new StringBuilder(text.Length);
            int start = 0;
            // The loop runs to i == Length so that a last line with no trailing newline is still
            // processed.
            for (int i = 0; i <= text.Length; i++)
            {
                bool split = i == text.Length || text[i] == '\n';
                if (!split) continue;

                string line = text.Substring(start, i - start);
                // The '\r' is cut off before reordering; otherwise it would be treated as a
                // neutral and could be moved away from the end of the line.
                bool hadReturn = line.EndsWith("\r");
                if (hadReturn) line = line.Substring(0, line.Length - 1);
                ReorderParagraph(line, richText, output);
                if (hadReturn) output.Append('\r');
                if (i < text.Length) output.Append('\n');
                start = i + 1;
            }
            return output.ToString();
        }

        private static void ReorderParagraph(string text, bool richText, StringBuilder output)
        {
            if (text.Length == 0) return;

            var tokens = Tokenize(text, richText);

            // The order is required. W6 turns leftover separators and terminators into ON, and
            // only after that can N1-N2 resolve them. AssignLevels reads only the final types.
            ResolveWeak(tokens);
            ResolveNeutrals(tokens);
            AssignLevels(tokens);
            Emit(tokens, output);
        }

        private static List<Token> Tokenize(string text, bool richText)
        {
            var tokens = new List<Token>(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                // A whole tag becomes one BN token. Previous and Next skip BN, so a tag never
                // separates two characters in the rule checks, and its text is never reordered.
                int tagEnd = richText ? RichTextTags.TagEnd(text, i) : -1;
                if (tagEnd >= 0)
                {
                    tokens.Add(new Token { Text = text.Substring(i, tagEnd - i + 1), Type = Type.BN });
                    i = tagEnd;
                    continue;
                }

                char c = text[i];
                // LRM and RLM still classify as strong L or R, so they steer their neighbours.
                // Drop keeps them out of the output.
                bool drop = c == Lrm || c == Rlm;
                tokens.Add(new Token { Char = c, Type = Classify(c), Drop = drop });
            }
            return tokens;
        }

        private static Type Classify(char c)
        {
            // The fixed cases come before the range checks because several of them lie inside the
            // right-to-left range. For example, '٠' is U+0660 and '،' is U+060C, both within
            // 0x0590-0x08FF, but they must be EN and CS.
            switch (c)
            {
                case Lrm: return Type.L;
                case Rlm: return Type.R;
                case '0': case '1': case '2': case '3': case '4':
                case '5': case '6': case '7': case '8': case '9':
                case '٠': case '١': case '٢': case '٣': case '٤':
                case '٥': case '٦': case '٧': case '٨': case '٩':
                case '۰': case '۱': case '۲': case '۳': case '۴':
                case '۵': case '۶': case '۷': case '۸': case '۹':
                    return Type.EN;
                case '+': case '-': case '−':
                    return Type.ES;
                case ',': case '.': case '/': case ':':
                case '\u00A0': case '،': case '٫': case '٬':
                    return Type.CS;
                case '#': case '$': case '%': case '¢': case '£': case '¥':
                case '°': case '٪': case '‰': case '€': case '₺':
                    return Type.ET;
            }

            // Marks are tested before IsRtl because the listed Hebrew and Arabic marks also fall
            // inside the right-to-left ranges.
            if (IsMark(c)) return Type.NSM;
            if (IsRtl(c)) return Type.R;
            if (char.IsWhiteSpace(c)) return Type.WS;
            // Any other letter counts as L, including Cyrillic and CJK. A surrogate half is not a
            // letter, so it ends up as ON.
            if (char.IsLetter(c)) return Type.L;
            return Type.ON;
        }

        private static bool IsRtl(char c)
        {
            // Hebrew through the Arabic extended blocks, and the Hebrew and
            // Arabic presentation forms.
            return (c >= 0x0590 && c <= 0x08FF)
                || (c >= 0xFB1D && c <= 0xFDFF)
                || (c >= 0xFE70 && c <= 0xFEFF);
        }

        private static bool IsMark(char c)
        {
            return (c >= 0x0300 && c <= 0x036F)
                || (c >= 0x0591 && c <= 0x05BD)
                || c == 0x05BF || c == 0x05C1 || c == 0x05C2
                || c == 0x05C4 || c == 0x05C5 || c == 0x05C7
                || (c >= 0x064B && c <= 0x065F)
                || c == 0x0670
                || (c >= 0x06D6 && c <= 0x06DC)
                || (c >= 0x06DF && c <= 0x06E4)
                || c == 0x06E7 || c == 0x06E8
                || (c >= 0x06EA && c <= 0x06ED);
        }

        // UAX #9 weak rules W1 and W4-W7.
        private static void ResolveWeak(List<Token> tokens)
        {
            // W1: a nonspacing mark takes the direction of what it follows.
            for (int i = 0; i < tokens.Count; i++)
            {
                if (tokens[i].Type != Type.NSM) continue;
                int prev = Previous(tokens, i);
                // A mark with nothing before it takes R, the direction of this right-to-left
                // paragraph.
                Set(tokens, i, prev < 0 ? Type.R : tokens[prev].Type);
            }

            // W4: a single separator between two numbers is a number.
            for (int i = 0; i < tokens.Count; i++)
            {
                var t = tokens[i].Type;
                if (t != Type.ES && t != Type.CS) continue;

                int prev = Previous(tokens, i);
                int next = Next(tokens, i);
                if (prev < 0 || next < 0) continue;

                // For example, "1,5" makes the comma EN. In "1,,5" neither comma has EN on both
                // sides, so both stay CS and W6 makes them ON.
                bool betweenEn = tokens[prev].Type == Type.EN && tokens[next].Type == Type.EN;
                if (betweenEn) Set(tokens, i, Type.EN);
            }

            // W5: a run of terminators next to an EN becomes EN.
            for (int i = 0; i < tokens.Count; i++)
            {
                if (tokens[i].Type != Type.ET) continue;

                // The run extends over tags, and Next(end) skips them. So "5<b>%</b>" still counts
                // as adjacent.
                int end = i;
                while (end + 1 < tokens.Count
                    && (tokens[end + 1].Type == Type.ET || tokens[end + 1].Type == Type.BN)) end++;

                int prev = Previous(tokens, i);
                int next = Next(tokens, end);
                bool adjacent = (prev >= 0 && tokens[prev].Type == Type.EN)
                             || (next >= 0 && tokens[next].Type == Type.EN);

                // Only the ET tokens change, and tags inside the run stay BN. For example, "$5"
                // and "5%" become all EN, while "$x" becomes ON plus L.
                for (int j = i; j <= end; j++)
                    if (tokens[j].Type == Type.ET) Set(tokens, j, adjacent ? Type.EN : Type.ON);

                i = end;
            }

            // W6: remaining separators and terminators are neutral.
            for (int i = 0; i < tokens.Count; i++)
            {
                var t = tokens[i].Type;
                if (t == Type.ES || t == Type.CS || t == Type.ET) Set(tokens, i, Type.ON);
            }

            // W7: an EN becomes L if the last strong character was L.
            Type last = Type.R;
            // last starts as R because the paragraph is taken as right-to-left. "abc 12" turns 12
            // into L, while "שלום 12" and a bare "12" stay EN.
            for (int i = 0; i < tokens.Count; i++)
            {
                var t = tokens[i].Type;
                if (t == Type.L || t == Type.R) last = t;
                else if (t == Type.EN && last == Type.L) Set(tokens, i, Type.L);
            }
        }

        // UAX #9 rules N1-N2.
        private static void ResolveNeutrals(List<Token> tokens)
        {
            for (int i = 0; i < tokens.Count; i++)
            {
                if (!IsNeutral(tokens[i].Type)) continue;

                int end = i;
                while (end + 1 < tokens.Count
                    && (IsNeutral(tokens[end + 1].Type) || tokens[end + 1].Type == Type.BN)) end++;

                // Either edge of the paragraph counts as R. A neutral run takes L only when L is
                // found on both sides; otherwise it takes R. For example, in "abc, def" the ", "
                // becomes L, and the space in "abc שלום" becomes R.
                Type before = i > 0 ? Direction(tokens, Previous(tokens, i)) : Type.R;
                Type after = Direction(tokens, Next(tokens, end));
                Type resolved = before == after ? before : Type.R;

                for (int j = i; j <= end; j++)
                    if (IsNeutral(tokens[j].Type)) Set(tokens, j, resolved);

                i = end;
            }
        }

        private static bool IsNeutral(Type type)
        {
            return type == Type.WS || type == Type.ON;
        }

        /// <summary>
        /// Only L reads as left-to-right. EN counts as R, as N1 treats numbers, and so does a
        /// missing neighbour (-1).
        /// </summary>
        private static Type Direction(List<Token> tokens, int index)
        {
            if (index < 0) return Type.R;
            switch (tokens[index].Type)
            {
                case Type.L: return Type.L;
                case Type.R:
                case Type.EN:
                    return Type.R;
                default: return Type.R;
            }
        }

        // Left-to-right letters and numbers get level 2; everything else gets
        // level 1 and is mirrored. A tag takes level 2 only when the characters
        // on both sides of it have level 2.
        private static void AssignLevels(List<Token> tokens)
        {
            // Characters get their levels first and tags second, because a tag's level is taken
            // from the levels of its neighbours.
            for (int i = 0; i < tokens.Count; i++)
            {
                if (tokens[i].Type == Type.BN) continue;

                var token = tokens[i];
                token.Level = token.Type == Type.L || token.Type == Type.EN ? 2 : 1;
                // Brackets at level 1 are swapped so they face the right way once the component
                // lays the line out right to left.
                if (token.Level == 1) token.Char = Mirror(token.Char);
                tokens[i] = token;
            }

            for (int i = 0; i < tokens.Count; i++)
            {
                if (tokens[i].Type != Type.BN) continue;

                int prev = Previous(tokens, i);
                int next = Next(tokens, i);
                bool bothLtr = prev >= 0 && next >= 0
                    && tokens[prev].Level == 2 && tokens[next].Level == 2;

                var token = tokens[i];
                token.Level = bothLtr ? 2 : 1;
                tokens[i] = token;
            }

            AbsorbEdgeTags(tokens);
        }

        // A tag at the edge of a left-to-right run would otherwise stay at
        // level 1 and be left behind when the run is reversed. Only a tag
        // written as a pair takes the level of the characters it wraps.
        private static void AbsorbEdgeTags(List<Token> tokens)
        {
            // Each maximal level-2 run is widened outward over paired tags until nothing more can
            // be absorbed. The whole widened span is then set to level 2.
            int[] pairs = PairTags(tokens);

            for (int r = 0; r < tokens.Count; r++)
            {
                if (tokens[r].Level != 2) continue;

                int lo = r, hi = r;
                while (hi + 1 < tokens.Count && tokens[hi + 1].Level == 2) hi++;

                // A pair is one unit, so absorbing it takes its partner with it,
                // along with any tags between the run and that partner.
                while (true)
                {
                    int left = lo - 1;
                    // pairs[left] > left means the tag is an opener that has a matched closer.
                    if (left >= 0 && tokens[left].Type == Type.BN && pairs[left] > left)
                    {
                        int partner = pairs[left];
                        if (partner <= hi)
                        {
                            lo = left;
                            continue;
                        }
                        // For example, with "<b>abc</b>" in Arabic text, "<b>" and "</b>" start at
                        // level 1. Both are pulled into the run, and it is written as
                        // "<b>cba</b>".
                        if (AllTags(tokens, hi + 1, partner))
                        {
                            lo = left;
                            hi = partner;
                            continue;
                        }
                    }

                    int right = hi + 1;
                    // Only a closer whose opener lies earlier is taken on the right. An opener, or
                    // an unmatched tag, ends the widening.
                    if (right >= tokens.Count || tokens[right].Type != Type.BN
                        || pairs[right] < 0 || pairs[right] >= right) break;

                    int opener = pairs[right];
                    // An opener left of the run is taken only when everything between it and the
                    // run is tags.
                    if (opener < lo)
                    {
                        if (!AllTags(tokens, opener, lo - 1)) break;
                        lo = opener;
                    }
                    hi = right;
                }

                for (int i = lo; i <= hi; i++)
                {
                    var token = tokens[i];
                    token.Level = 2;
                    tokens[i] = token;
                }
                // Scanning resumes after the widened run, so none of its tokens is processed
                // twice.
                r = hi;
            }
        }

        // For every tag token, the index of its partner tag, and -1 when it is
        // a standalone.
        private static int[] PairTags(List<Token> tokens)
        {
            // Tags are matched by name with a stack per name, so nested tags of the same name pair
            // innermost first. An unclosed opener or an unmatched closer keeps -1.
            var pairs = new int[tokens.Count];
            var open = new Dictionary<string, Stack<int>>();

            for (int i = 0; i < tokens.Count; i++)
            {
                pairs[i] = -1;
                // Text is non-null only for tag tokens.
                if (tokens[i].Text == null) continue;

                bool closing;
                string name = RichTextTags.Name(tokens[i].Text, out closing);
                if (!closing)
                {
                    if (!open.TryGetValue(name, out var stack))
                        stack = open[name] = new Stack<int>();
                    stack.Push(i);
                }
                else if (open.TryGetValue(name, out var opened) && opened.Count > 0)
                {
                    int start = opened.Pop();
                    pairs[start] = i;
                    pairs[i] = start;
                }
            }
            return pairs;
        }

        private static bool AllTags(List<Token> tokens, int from, int to)
        {
            for (int i = from; i <= to; i++)
                if (tokens[i].Type != Type.BN) return false;
            return true;
        }

        private static void Emit(List<Token> tokens, StringBuilder output)
        {
            for (int i = 0; i < tokens.Count; i++)
            {
                // Level-1 tokens are written in logical order, and the component's right-to-left
                // layout puts them in place. A level-2 run is written back to front so that the
                // same layout shows it left to right. For example, "abc" is written as "cba".
                if (tokens[i].Level != 2)
                {
                    Append(tokens[i], output);
                    continue;
                }

                int end = i;
                while (end + 1 < tokens.Count && tokens[end + 1].Level == 2) end++;
                AppendReversed(tokens, i, end, output);
                i = end;
            }
        }

        // A level-2 run is written back to front, each tag kept whole.
        private static void AppendReversed(List<Token> tokens, int start, int end, StringBuilder output)
        {
            int length = end - start + 1;
            var pieces = new string[length];
            for (int i = 0; i < length; i++)
            {
                var token = tokens[end - i];
                // A dropped mark becomes an empty piece rather than being removed, which keeps
                // piece indices aligned with token positions for the swap below.
                pieces[i] = token.Text ?? (token.Drop ? "" : token.Char.ToString());
                // A surrogate pair stays in its original order so the character is kept whole.
                if (i > 0 && token.Text == null && char.IsHighSurrogate(token.Char)
                    && pieces[i - 1].Length == 1 && char.IsLowSurrogate(pieces[i - 1][0]))
                {
                    string pair = pieces[i - 1];
                    pieces[i - 1] = pieces[i];
                    pieces[i] = pair;
                }
            }

            // Reversing puts a pair's closing tag before its opening one, so
            // swap the two halves back.
            var open = new Dictionary<string, Stack<int>>();
            // Pairs are found over the tokens' original order. The piece for token k sits at index
            // end - k.
            for (int i = start; i <= end; i++)
            {
                if (tokens[i].Text == null) continue;

                bool closing;
                string name = RichTextTags.Name(tokens[i].Text, out closing);
                if (!closing)
                {
                    if (!open.TryGetValue(name, out var stack))
                        stack = open[name] = new Stack<int>();
                    stack.Push(i);
                }
                else if (open.TryGetValue(name, out var opened) && opened.Count > 0)
                {
                    int start2 = opened.Pop();
                    // For example, with start 0 and end 4, "<b>" at 0 and "</b>" at 4 land in
                    // pieces 4 and 0, so swapping them puts "<b>" first again.
                    int a = end - start2, b = end - i;
                    string swap = pieces[a];
                    pieces[a] = pieces[b];
                    pieces[b] = swap;
                }
            }

            foreach (string piece in pieces) output.Append(piece);
        }

        private static void Append(Token token, StringBuilder output)
        {
            if (token.Text != null)
            {
                output.Append(token.Text);
                return;
            }
            if (token.Drop) return;
            output.Append(token.Char);
        }

        private static char Mirror(char c)
        {
            switch (c)
            {
                case '(': return ')';
                case ')': return '(';
                case '[': return ']';
                case ']': return '[';
                case '{': return '}';
                case '}': return '{';
                case '<': return '>';
                case '>': return '<';
                case '«': return '»';
                case '»': return '«';
                case '‹': return '›';
                case '›': return '‹';
                default: return c;
            }
        }

        /// <summary>
        /// Previous and Next skip tags and return -1 when no non-tag token exists in that
        /// direction.
        /// </summary>
        private static int Previous(List<Token> tokens, int i)
        {
            for (int j = i - 1; j >= 0; j--)
                if (tokens[j].Type != Type.BN) return j;
            return -1;
        }

        private static int Next(List<Token> tokens, int i)
        {
            for (int j = i + 1; j < tokens.Count; j++)
                if (tokens[j].Type != Type.BN) return j;
            return -1;
        }

        /// <summary>
        /// Token is a struct, so a list element cannot be changed in place. It has to be read,
        /// changed and written back.
        /// </summary>
        private static void Set(List<Token> tokens, int i, Type type)
        {
            var t = tokens[i];
            t.Type = type;
            tokens[i] = t;
        }

        private enum Type : byte
        {
            L, R, EN, ES, CS, ET, WS, ON, NSM, BN,
        }

        private struct Token
        {
            /// <summary>
            /// Char is meaningless when Text is set.
            /// </summary>
            public string Text;   // tag run, written as one unit
            public char Char;
            public Type Type;
            public int Level;
            public bool Drop;     // an input RLM/LRM marker, not written out
        }
    }
}
