using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace ObveRa.Localization
{
    /// <summary>
    /// One language's entry in the published manifest. NativeName is what a
    /// player reads, so it comes from the manifest rather than from anywhere
    /// localized.
    /// </summary>
    [Serializable]
    public class LanguageInfo
    {
        /// <summary>
        /// A field missing from the JSON keeps its empty default.
        /// </summary>
        public string Code = "";
        public string Name = "";
        public string NativeName = "";
        public bool RightToLeft;

        // Fonts for this language, keyed by role. Null when the entry names none.
        public Dictionary<string, string> Fonts;

        /// <summary>
        /// This is derived, so it is kept out of the manifest JSON.
        /// </summary>
        [JsonIgnore]
        public bool HasFonts => Fonts != null && Fonts.Count > 0;

        public override string ToString()
        {
            // For example, "Türkçe (tr)". The code alone is shown when there is no native name.
            return string.IsNullOrEmpty(NativeName) ? Code : $"{NativeName} ({Code})";
        }
    }

    [Serializable]
    public class LanguageManifest
    {
        /// <summary>
        /// A manifest that omits the default gets "en".
        /// </summary>
        public string DefaultLanguage = LanguageCatalog.Fallback;
        public List<LanguageInfo> Languages = new List<LanguageInfo>();
    }

    /// <summary>
    /// The languages this SDK knows, and what they are called.
    ///
    /// A language's display name is localized like any other string, so "en"
    /// would come out in whatever language the player picked - a row reading
    /// "İngilizce" means nothing to someone who does not read Turkish.
    /// </summary>
    public static class LanguageCatalog
    {
        public const string Fallback = "en";

        /// <summary>
        /// What a code is called and directed. Unknown codes open left to
        /// right with their own code as the name - a row showing "ar" reads
        /// better than one showing nothing, and the player can still pick it.
        /// </summary>
        public static LanguageInfo Describe(string code)
        {
            // The match is case-insensitive on the canonical form. The copy never carries Fonts,
            // since the built-in entries name none. A null or blank code gives an entry whose code
            // and names are all "".
            string normalized = Canonical(code);
            foreach (var entry in Known)
            {
                if (string.Equals(entry.Code, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    // Copy, so callers cannot change the shared entry.
                    return new LanguageInfo
                    {
                        Code = entry.Code,
                        Name = entry.Name,
                        NativeName = entry.NativeName,
                        RightToLeft = entry.RightToLeft,
                    };
                }
            }

            // An unknown code is never marked right-to-left.
            return new LanguageInfo { Code = normalized, Name = normalized, NativeName = normalized };
        }

        /// <summary>
        /// "pt-br" and "pt_BR" are the same tag; the dashboard and file names
        /// use different separators, so comparisons happen on one form.
        /// </summary>
        public static string Canonical(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";

            // For example, " pt_br " becomes "pt-BR", and "EN" becomes "en". Only the first dash
            // splits, so "zh-hant-tw" becomes "zh-HANT-TW". A trailing dash ("pt-") leaves "pt". A
            // leading dash is simply lowercased.
            string tag = raw.Trim().Replace('_', '-');
            int dash = tag.IndexOf('-');
            if (dash <= 0) return tag.ToLowerInvariant();

            string language = tag.Substring(0, dash).ToLowerInvariant();
            string region = tag.Substring(dash + 1).ToUpperInvariant();
            return region.Length > 0 ? $"{language}-{region}" : language;
        }

        /// <summary>
        /// The language part of a tag, for falling back to "pt" when the
        /// player asked for "pt-PT" and only Brazilian is published.
        /// </summary>
        public static string BaseOf(string code)
        {
            string tag = Canonical(code);
            int dash = tag.IndexOf('-');
            return dash > 0 ? tag.Substring(0, dash) : tag;
        }

        /// <summary>
        /// The tag that should be used for a request, given what the product
        /// publishes. Exact tag first, then the bare language - so "pt-PT"
        /// reads the shared Portuguese file when there is no pt-PT file - then
        /// null, and the caller decides the last ditch.
        /// </summary>
        public static string Resolve(string requested, IReadOnlyList<string> available)
        {
            // The result is the entry from available as it is written there, not the canonical
            // form.
            if (available == null || available.Count == 0 || string.IsNullOrWhiteSpace(requested)) return null;

            string wanted = Canonical(requested);
            for (int i = 0; i < available.Count; i++)
                if (string.Equals(Canonical(available[i]), wanted, StringComparison.OrdinalIgnoreCase)) return available[i];

            // In the base step, list order decides. "pt-PT" against ["pt-BR", "pt"] gives "pt-BR",
            // because that entry's base is "pt" and it comes first.
            string baseWanted = BaseOf(wanted);
            for (int i = 0; i < available.Count; i++)
                if (string.Equals(BaseOf(available[i]), baseWanted, StringComparison.OrdinalIgnoreCase)) return available[i];

            return null;
        }

        /// <summary>
        /// Unity's SystemLanguage names an enum, not a locale - Turkish is
        /// "Turkish" - so the tag is picked here. Languages not listed fall
        /// back to English.
        /// </summary>
        public static string FromSystemLanguage(SystemLanguage language)
        {
            switch (language)
            {
                case SystemLanguage.English: return "en";
                case SystemLanguage.Turkish: return "tr";
                case SystemLanguage.Spanish: return "es";
                case SystemLanguage.Portuguese: return "pt";
                case SystemLanguage.French: return "fr";
                case SystemLanguage.German: return "de";
                case SystemLanguage.Italian: return "it";
                case SystemLanguage.Russian: return "ru";
                case SystemLanguage.Polish: return "pl";
                case SystemLanguage.Arabic: return "ar";
                case SystemLanguage.Hebrew: return "he";
                case SystemLanguage.Japanese: return "ja";
                case SystemLanguage.Korean: return "ko";
                case SystemLanguage.ChineseSimplified:
                // Plain Chinese is taken as Simplified.
                case SystemLanguage.Chinese: return "zh-CN";
                case SystemLanguage.ChineseTraditional: return "zh-TW";
                case SystemLanguage.Indonesian: return "id";
                case SystemLanguage.Dutch: return "nl";
                case SystemLanguage.Ukrainian: return "uk";
                case SystemLanguage.Vietnamese: return "vi";
                default: return Fallback;
            }
        }

        /// <summary>
        /// Built-in names and directions, used when a code is described
        /// without a manifest entry.
        /// </summary>
        public static readonly LanguageInfo[] Known =
        {
            new LanguageInfo { Code = "en", Name = "English", NativeName = "English" },
            new LanguageInfo { Code = "tr", Name = "Turkish", NativeName = "Türkçe" },
            new LanguageInfo { Code = "es", Name = "Spanish", NativeName = "Español" },
            new LanguageInfo { Code = "pt-BR", Name = "Portuguese (Brazil)", NativeName = "Português (Brasil)" },
            new LanguageInfo { Code = "pt", Name = "Portuguese", NativeName = "Português" },
            new LanguageInfo { Code = "fr", Name = "French", NativeName = "Français" },
            new LanguageInfo { Code = "de", Name = "German", NativeName = "Deutsch" },
            new LanguageInfo { Code = "it", Name = "Italian", NativeName = "Italiano" },
            new LanguageInfo { Code = "ru", Name = "Russian", NativeName = "Русский" },
            new LanguageInfo { Code = "pl", Name = "Polish", NativeName = "Polski" },
            new LanguageInfo { Code = "ar", Name = "Arabic", NativeName = "العربية", RightToLeft = true },
            new LanguageInfo { Code = "he", Name = "Hebrew", NativeName = "עברית", RightToLeft = true },
            new LanguageInfo { Code = "ja", Name = "Japanese", NativeName = "日本語" },
            new LanguageInfo { Code = "ko", Name = "Korean", NativeName = "한국어" },
            new LanguageInfo { Code = "zh-CN", Name = "Chinese (Simplified)", NativeName = "简体中文" },
            new LanguageInfo { Code = "zh-TW", Name = "Chinese (Traditional)", NativeName = "繁體中文" },
            new LanguageInfo { Code = "id", Name = "Indonesian", NativeName = "Bahasa Indonesia" },
            new LanguageInfo { Code = "nl", Name = "Dutch", NativeName = "Nederlands" },
            new LanguageInfo { Code = "uk", Name = "Ukrainian", NativeName = "Українська" },
            new LanguageInfo { Code = "vi", Name = "Vietnamese", NativeName = "Tiếng Việt" },
            new LanguageInfo { Code = "fa", Name = "Persian", NativeName = "فارسی", RightToLeft = true },
        };
    }
}
