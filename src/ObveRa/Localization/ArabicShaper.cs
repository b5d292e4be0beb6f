using System.Collections.Generic;
using System.Text;

namespace ObveRa.Localization
{
    /// <summary>
    /// Arabic contextual letter-form substitution (Arabic presentation forms)
    /// plus the compulsory lam-alef ligatures, for text renderers that do no
    /// shaping of their own.
    ///
    /// Each letter is replaced by its isolated, final, initial or medial
    /// presentation-form codepoint depending on its neighbours. There is no
    /// BiDi work: non-Arabic characters are copied through untouched.
    ///
    /// Rich-text tags are copied verbatim and skipped when looking for
    /// neighbours, so letters separated only by a tag still join.
    /// </summary>
    internal static class ArabicShaper
    {
        private const char Lam = '\u0644';
        private const char Zwnj = '\u200C';
        private const char Zwj = '\u200D';
        private const char Tatweel = '\u0640';

        /// <summary>
        /// Isolated / final / initial / medial forms. JoinsForward is true when
        /// the letter has an initial form, i.e. it can join the letter after
        /// it; right-joining letters only have isolated and final forms.
        /// </summary>
        private readonly struct Forms
        {
            public readonly char Isolated, Final, Initial, Medial;
            /// <summary>
            /// 0 marks a missing form, so a letter joins forward only when it has an initial form.
            /// </summary>
            public bool JoinsForward => Initial != '\0';

            public Forms(int isolated, int final, int initial = 0, int medial = 0)
            {
                Isolated = (char)isolated;
                Final = (char)final;
                Initial = (char)initial;
                Medial = (char)medial;
            }
        }

        // Presentation-form codepoints per letter; 0 means no such form exists.
        private static readonly Dictionary<char, Forms> Table = new Dictionary<char, Forms>
        {
            ['\u0621'] = new Forms(0xFE80, 0xFE80),             // ء Hamza
            ['\u0622'] = new Forms(0xFE81, 0xFE82),             // آ
            ['\u0623'] = new Forms(0xFE83, 0xFE84),             // أ
            ['\u0624'] = new Forms(0xFE85, 0xFE86),             // ؤ
            ['\u0625'] = new Forms(0xFE87, 0xFE88),             // إ
            ['\u0626'] = new Forms(0xFE89, 0xFE8A, 0xFE8B, 0xFE8C), // ئ
            ['\u0627'] = new Forms(0xFE8D, 0xFE8E),             // ا Alef
            ['\u0628'] = new Forms(0xFE8F, 0xFE90, 0xFE91, 0xFE92), // ب Beh
            ['\u0629'] = new Forms(0xFE93, 0xFE94),             // ة Teh Marbuta
            ['\u062A'] = new Forms(0xFE95, 0xFE96, 0xFE97, 0xFE98), // ت Teh
            ['\u062B'] = new Forms(0xFE99, 0xFE9A, 0xFE9B, 0xFE9C), // ث Theh
            ['\u062C'] = new Forms(0xFE9D, 0xFE9E, 0xFE9F, 0xFEA0), // ج Jeem
            ['\u062D'] = new Forms(0xFEA1, 0xFEA2, 0xFEA3, 0xFEA4), // ح Hah
            ['\u062E'] = new Forms(0xFEA5, 0xFEA6, 0xFEA7, 0xFEA8), // خ Khah
            ['\u062F'] = new Forms(0xFEA9, 0xFEAA),             // د Dal
            ['\u0630'] = new Forms(0xFEAB, 0xFEAC),             // ذ Thal
            ['\u0631'] = new Forms(0xFEAD, 0xFEAE),             // ر Reh
            ['\u0632'] = new Forms(0xFEAF, 0xFEB0),             // ز Zain
            ['\u0633'] = new Forms(0xFEB1, 0xFEB2, 0xFEB3, 0xFEB4), // س Seen
            ['\u0634'] = new Forms(0xFEB5, 0xFEB6, 0xFEB7, 0xFEB8), // ش Sheen
            ['\u0635'] = new Forms(0xFEB9, 0xFEBA, 0xFEBB, 0xFEBC), // ص Sad
            ['\u0636'] = new Forms(0xFEBD, 0xFEBE, 0xFEBF, 0xFEC0), // ض Dad
            ['\u0637'] = new Forms(0xFEC1, 0xFEC2, 0xFEC3, 0xFEC4), // ط Tah
            ['\u0638'] = new Forms(0xFEC5, 0xFEC6, 0xFEC7, 0xFEC8), // ظ Zah
            ['\u0639'] = new Forms(0xFEC9, 0xFECA, 0xFECB, 0xFECC), // ع Ain
            ['\u063A'] = new Forms(0xFECD, 0xFECE, 0xFECF, 0xFED0), // غ Ghain
            ['\u0641'] = new Forms(0xFED1, 0xFED2, 0xFED3, 0xFED4), // ف Feh
            ['\u0642'] = new Forms(0xFED5, 0xFED6, 0xFED7, 0xFED8), // ق Qaf
            ['\u0643'] = new Forms(0xFED9, 0xFEDA, 0xFEDB, 0xFEDC), // ك Kaf
            ['\u0644'] = new Forms(0xFEDD, 0xFEDE, 0xFEDF, 0xFEE0), // ل Lam
            ['\u0645'] = new Forms(0xFEE1, 0xFEE2, 0xFEE3, 0xFEE4), // م Meem
            ['\u0646'] = new Forms(0xFEE5, 0xFEE6, 0xFEE7, 0xFEE8), // ن Noon
            ['\u0647'] = new Forms(0xFEE9, 0xFEEA, 0xFEEB, 0xFEEC), // ه Heh
            ['\u0648'] = new Forms(0xFEED, 0xFEEE),             // و Waw
            ['\u0649'] = new Forms(0xFEEF, 0xFEF0),             // ى Alef Maksura
            ['\u064A'] = new Forms(0xFEF1, 0xFEF2, 0xFEF3, 0xFEF4), // ي Yeh
            ['\u0671'] = new Forms(0xFB50, 0xFB51),             // ٱ Alef wasla
            ['\u067E'] = new Forms(0xFB56, 0xFB57, 0xFB58, 0xFB59), // پ Peh (Persian/Urdu)
            ['\u0686'] = new Forms(0xFB7A, 0xFB7B, 0xFB7C, 0xFB7D), // چ Tcheh
            ['\u0698'] = new Forms(0xFB8A, 0xFB8B),             // ژ Jeh
            ['\u06A9'] = new Forms(0xFB8E, 0xFB8F, 0xFB90, 0xFB91), // ک Keheh (Persian/Urdu)
            ['\u06AF'] = new Forms(0xFB92, 0xFB93, 0xFB94, 0xFB95), // گ Gaf
            ['\u06C0'] = new Forms(0xFBA4, 0xFBA5),             // ۀ Heh with yeh above
            ['\u06CC'] = new Forms(0xFBFC, 0xFBFD, 0xFBFE, 0xFBFF), // ی Farsi Yeh
        };

        // Lam followed by one of these alef forms becomes a single ligature
        // (isolated, final) instead of two separately shaped letters.
        private static readonly Dictionary<char, (char Isolated, char Final)> LamAlef =
            new Dictionary<char, (char, char)>
            {
                ['\u0622'] = ('\uFEF5', '\uFEF6'),              // Lam + Alef madda
                ['\u0623'] = ('\uFEF7', '\uFEF8'),              // Lam + Hamza above
                ['\u0625'] = ('\uFEF9', '\uFEFA'),              // Lam + Hamza below
                ['\u0627'] = ('\uFEFB', '\uFEFC'),              // Lam + Alef
            };

        /// <summary>True if the string holds any codepoint this module would
        /// change. Cheap first check for callers.</summary>
        public static bool NeedsShaping(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char c in text)
                if (Table.ContainsKey(c)) return true;
            return false;
        }

        /// <summary>
        /// Returns the shaped string. Rich-text tags pass through verbatim and
        /// are skipped when looking for a letter's neighbours.
        /// </summary>
        public static string Shape(string text, bool richText)
        {
            // Text with no letter from Table is returned unchanged, including any ZWNJ or ZWJ,
            // which are dropped only on the shaping path.
            if (!NeedsShaping(text)) return text;

            // skip must have one entry per character of text. Marked characters are copied
            // verbatim and ignored by Neighbour.
            var skip = RichTextTags.Mask(text, richText);
            var sb = new StringBuilder(text.Length);

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];

                if (skip[i])
                {
                    sb.Append(c);
                    continue;
                }

                // ZWNJ/ZWJ are invisible joining controls, not glyphs - they
                // only steer the joining decision and are dropped from output.
                if (c == Zwnj || c == Zwj) continue;

                // Characters not in Table, including transparent marks, are copied through
                // unchanged.
                if (!Table.TryGetValue(c, out var forms))
                {
                    sb.Append(c);
                    continue;
                }

                int prev = Neighbour(text, skip, i, -1);
                // plug means the previous letter joins forward into this one.
                bool plug = prev >= 0 && JoinsForward(text[prev]);

                if (c == Lam)
                {
                    int next = Neighbour(text, skip, i, +1);
                    // Neighbour does not step over ZWNJ, so a ZWNJ between lam and alef prevents
                    // the ligature.
                    if (next >= 0 && LamAlef.TryGetValue(text[next], out var pair))
                    {
                        // The ligature has only isolated and final forms, so it can take a join
                        // from the previous letter but never passes one on.
                        sb.Append(plug ? pair.Final : pair.Isolated);
                        // Tags and marks between lam and alef are copied after the ligature, and
                        // joining controls there are dropped.
                        for (int j = i + 1; j < next; j++)
                        {
                            char mid = text[j];
                            if (mid == Zwnj || mid == Zwj) continue;
                            sb.Append(mid);
                        }
                        // The loop increment then moves past the alef, which the ligature already
                        // covers.
                        i = next;
                        continue;
                    }
                }

                // Right-joining letters, whose Initial is 0, never join forward, whatever follows.
                bool join = forms.JoinsForward && JoinsBack(text, skip, i);

                // A letter joined on both sides takes its medial form. Joined only from the
                // previous letter gives final, only to the next gives initial, and neither gives
                // isolated. In a word of two behs, the first is initial and the second final.
                sb.Append(plug
                    ? join ? forms.Medial : forms.Final
                    : join ? forms.Initial : forms.Isolated);
            }

            return sb.ToString();
        }

        // Does the next letter accept a join from this one?
        private static bool JoinsBack(string text, bool[] skip, int i)
        {
            int next = Neighbour(text, skip, i, +1);
            if (next < 0) return false;
            char n = text[next];
            // A following tatweel or ZWJ forces the joined form, and a ZWNJ blocks it.
            if (n == Tatweel)
                return true;
            if (n == Zwj)
                return true;
            if (n == Zwnj)
                return false;
            // A letter whose final form equals its isolated one, such as hamza, never accepts a
            // join from the letter before it.
            return Table.TryGetValue(n, out var f) && f.Final != f.Isolated;
        }

        // Tatweel bridges as a joiner, so the letter before it must plug in;
        // ZWJ likewise insists the joined form is shown.
        private static bool JoinsForward(char c)
        {
            // After a tatweel or ZWJ, the following letter takes its final or medial form.
            if (c == Tatweel)
                return true;
            if (c == Zwj)
                return true;
            return Table.TryGetValue(c, out var f) && f.JoinsForward;
        }

        // Nearest character that is neither a rich-text tag nor a transparent
        // mark - diacritics sit between letters without breaking joining, so
        // stepping over them keeps the base form correct.
        private static int Neighbour(string text, bool[] skip, int i, int step)
        {
            // Returns -1 when no such character exists in that direction, which both callers treat
            // as no join.
            for (int j = i + step; j >= 0 && j < text.Length; j += step)
            {
                if (skip[j]) continue;
                // ZWJ and ZWNJ are not transparent, so they are found as the neighbour and decide
                // the join.
                if (IsTransparent(text[j])) continue;
                return j;
            }
            return -1;
        }

        // Harakat, shadda, superscript alef and the Quranic annotation signs
        // stand between letters without breaking their joining.
        private static bool IsTransparent(char c)
        {
            // Marks listed here still reach the output. They are only ignored when choosing a
            // neighbour.
            switch (c)
            {
                case '\u064B': case '\u064C': case '\u064D':    // fathatan..kasratan
                case '\u064E': case '\u064F': case '\u0650':    // fatha, damma, kasra
                case '\u0651':                                  // shadda
                case '\u0652':                                  // sukun
                case '\u0653': case '\u0654': case '\u0655':    // maddah above, hamza above, hamza below
                case '\u0656': case '\u0657': case '\u0658':    // subscript alef, inverted damma, mark noon ghunna
                case '\u0659': case '\u065A': case '\u065B':    // zwarakay, vowel signs
                case '\u065C': case '\u065D': case '\u065E':
                case '\u065F':
                case '\u0670':                                  // superscript alef
                case '\u06D6': case '\u06D7': case '\u06D8':    // small high ligature
                case '\u06D9': case '\u06DA': case '\u06DB':
                case '\u06DC': case '\u06DD': case '\u06DE':    // small high seen, end of ayah, ...
                case '\u06DF': case '\u06E0': case '\u06E1':
                case '\u06E2': case '\u06E3': case '\u06E4':
                case '\u06E5': case '\u06E6':                   // small waw/yeh
                case '\u06E7': case '\u06E8':                   // small high yeh, noon
                case '\u06E9':                                  // place of sajdah
                case '\u06EA': case '\u06EB': case '\u06EC':    // empty centre / rounded high stop
                case '\u06ED':                                  // small low meem
                    return true;
                default:
                    return false;
            }
        }
    }
}
