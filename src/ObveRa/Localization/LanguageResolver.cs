using System.Collections.Generic;
using UnityEngine;

namespace ObveRa.Localization
{
    /// <summary>
    /// Which language to open with, and where a change is remembered.
    ///
    ///   1. a language the player chose here (PlayerPrefs)
    ///   2. the browser's
    ///   3. the operating system's
    ///   4. the product's default from the manifest
    ///   5. English
    /// </summary>
    public static class LanguageResolver
    {
        /// <summary>
        /// Where a change is written, and where the player's choice is read
        /// back from.
        /// </summary>
        public const string PrefsKey = "obvera.locale";

        /// <summary>The saved choice, or null when there is none.</summary>
        public static string SavedLanguage
        {
            get
            {
                // A stored empty string counts as no choice.
                string saved = PlayerPrefs.GetString(PrefsKey, "");
                return string.IsNullOrEmpty(saved) ? null : saved;
            }
        }

        /// <summary>Remember the player's choice; null or empty forgets it.</summary>
        public static void Save(string language)
        {
            if (string.IsNullOrEmpty(language)) PlayerPrefs.DeleteKey(PrefsKey);
            else PlayerPrefs.SetString(PrefsKey, language);
            // This writes the choice to disk now rather than only when the application quits.
            PlayerPrefs.Save();
        }

        /// <summary>
        /// The language to open with, already matched against what this build
        /// and product can load.
        ///
        /// Every tier goes through <see cref="LanguageCatalog.Resolve"/>,
        /// i.e. exact tag - else bare language - out of whatever the product
        /// declared.
        /// </summary>
        public static string Resolve(IReadOnlyList<string> available, string manifestDefault = null)
        {
            // The order of the ?? chain is the priority order. A tier whose value is empty, or not
            // in available, yields null, and the next tier is tried.
            string chosen =
                LanguageCatalog.Resolve(SavedLanguage, available)
                ?? LanguageCatalog.Resolve(BrowserLanguage(), available)
                ?? LanguageCatalog.Resolve(LanguageCatalog.FromSystemLanguage(Application.systemLanguage), available)
                ?? LanguageCatalog.Resolve(manifestDefault, available)
                ?? LanguageCatalog.Resolve(LanguageCatalog.Fallback, available);

            if (chosen != null) return chosen;

            // Nothing this publication declares matches - not even English - so open with
            // whatever the product defaults to. The SDK's own last ditch stays English for
            // a product whose manifest declares nothing at all.
            if (!string.IsNullOrEmpty(manifestDefault)) return manifestDefault;

            return LanguageCatalog.Fallback;
        }

        /// <summary>
        /// The player's browser language. Empty in this build: the saved or
        /// operating-system language serves instead.
        /// </summary>
        public static string BrowserLanguage()
        {
            // "" makes the browser tier resolve to null, so it is always skipped.
            return "";
        }
    }
}
