using System;

namespace ObveRa.Localization
{
    /// <summary>
    /// The global translation entry point.
    ///
    /// Two shapes, by where the source text comes from:
    ///   Loc.Get("hud.shop", "Shop")                  authored in the game
    ///   Loc.Server("item.gold_coin.name", conventionKey, serverText)   computed by the server
    ///
    /// Server resolves the authored key, then the convention key, and finally
    /// the text the server sent - so an item with nothing uploaded reads as it
    /// always did. Translations land without touching the call: add a row per
    /// language, and the table wins over the fallback.
    /// </summary>
    public static class Loc
    {
        private static LocalizationSystem _system;

        public static bool IsReady => _system != null;
        public static string CurrentLanguage => _system?.CurrentLanguage ?? LanguageCatalog.Fallback;
        public static bool IsRightToLeft => _system?.IsRightToLeft ?? false;

        /// <summary>The attached localization system, or null before one is attached.</summary>
        public static LocalizationSystem System => _system;

        public static event Action<string> OnLanguageChanged;

        /// <summary>Translate, falling back to fallbackText then the key itself.</summary>
        public static string Get(string key, string fallbackText, params (string name, object value)[] args)
        {
            // Without a system, the arguments are still formatted, into the fallback text or, when
            // that is empty, into the key.
            if (_system == null) return LocalizationTable.Format(string.IsNullOrEmpty(fallbackText) ? key : fallbackText, args);
            return _system.Get(key, fallbackText, args);
        }

        public static string Get(string key, params (string name, object value)[] args) => Get(key, null, args);

        /// <summary>
        /// The three-tier fallback for text the server computes. The authored
        /// key wins over the convention key, which wins over the server text -
        /// so a studio can move a string into the sheet per item without
        /// renaming it, and everything still reads for an item nobody
        /// authored.
        /// </summary>
        public static string Server(string authoredKey, string conventionKey, string serverText,
            params (string name, object value)[] args)
        {
            // Has is false while no system is attached, so every call falls through to the last
            // line and gets the server text.
            if (!string.IsNullOrEmpty(authoredKey) && Has(authoredKey))
                return Get(authoredKey, serverText, args);
            if (!string.IsNullOrEmpty(conventionKey) && Has(conventionKey))
                return Get(conventionKey, serverText, args);
            // Neither authored: still send the authored key through with the
            // server text, so a translator sees where it is needed and adds
            // it when they are ready - the call does not change then.
            return Get(string.IsNullOrEmpty(authoredKey) ? conventionKey : authoredKey, serverText, args);
        }

        /// <summary>
        /// For example, with "item.gold_coin.name" and the convention key both absent from the
        /// table, the authored key is used with serverText as its fallback. If both keys are empty,
        /// the key passed is "".
        /// </summary>
        public static bool Has(string key) => _system != null && _system.Has(key);

        /// <summary>
        /// The font for the current language and a role. Empty role is the
        /// game's own font; see LocalizationFonts for roles and shape.
        /// </summary>
        public static TMPro.TMP_FontAsset GetFont(string role = "") => LocalizationFonts.Get(role);

        // Attach/Detach rather than a public setter: whoever hosts the
        // LocalizationSystem owns where it lives, and the facade only exposes
        // it. Attaching a new one detaches the old, so no event stays wired to
        // a replaced instance.
        internal static void Attach(LocalizationSystem system)
        {
            // Attaching the current instance again does not detach it first.
            if (_system != null && _system != system)
                Detach(_system);

            _system = system;
            system.OnLanguageChanged += Raise;
            // Tell anything already listening where things stand now - a font
            // that was up at boot may be replaced by the loaded language's.
            Raise(system.CurrentLanguage);
        }

        internal static void Detach(LocalizationSystem system)
        {
            if (system == null) return;
            system.OnLanguageChanged -= Raise;
            // Detaching an instance that is not current only unhooks its event and leaves the
            // current one attached.
            if (_system == system) _system = null;
        }

        /// <summary>
        /// Raise is a single static method, so -= removes the same handler that += added.
        /// </summary>
        private static void Raise(string language) => OnLanguageChanged?.Invoke(language);
    }

    /// <summary>
    /// Key shapes for catalog-backed data, kept in one place so item names and
    /// other content keys agree across the SDK, and a studio adding content
    /// only has to add rows to match.
    /// </summary>
    public static class LocKeys
    {
        /// <summary>
        /// Ids go in verbatim, so "gold_coin" gives "item.gold_coin.name", and a dot inside an id
        /// adds segments.
        /// </summary>
        public static string ItemName(string itemId) => "item." + itemId + ".name";
        public static string ItemDescription(string itemId) => "item." + itemId + ".desc";

        public static string CurrencyName(string currencyId) => "currency." + currencyId + ".name";
        public static string CurrencyDescription(string currencyId) => "currency." + currencyId + ".desc";

        public static string StoreName(string sku) => "store." + sku + ".name";
        public static string StoreDescription(string sku) => "store." + sku + ".desc";

        public static string TrackName(string trackId) => "track." + trackId + ".name";
        public static string TaskName(string trackId, string taskId) => "task." + trackId + "." + taskId + ".name";

        public static string PassName(string passId) => "pass." + passId + ".name";
        public static string PassLaneName(string laneId) => "pass.lane." + laneId + ".name";
        /// <summary>
        /// For example, level 3 gives "pass.level.3.name".
        /// </summary>
        public static string PassLevelName(int level) => $"pass.level.{level}.name";

        public static string InboxTitle(string templateId) => "inbox." + templateId + ".title";
        public static string InboxBody(string templateId) => "inbox." + templateId + ".body";

        public static string LoginCalendarName(string calendarId) => "login." + calendarId + ".name";
        public static string LoginDayName(string calendarId, int day) => $"login.{calendarId}.day.{day}.name";
    }
}
