using System;
using System.Collections.Generic;
using ObveRa.Utils;
using TMPro;
using UnityEngine;
namespace ObveRa.Localization
{
    /// <summary>
    /// Per-language font overrides, by role.
    /// <para>
    /// A language registers the fonts its text needs in <c>languages.json</c>.
    /// Role <c>""</c> is the default face every label of that language uses; a named role
    /// (e.g. <c>"title"</c>) overrides it for the labels tagged with that role.
    /// </para>
    /// <para>A role the current language does not declare falls back to the language's default
    /// role, so a label keeps a legible face when its language registers nothing.</para>
    /// </summary>
    public static class LocalizationFonts
    {
        /// <summary>
        /// Folder under a Resources root holding the language font files.
        /// <para>
        /// INPUT: a folder holding the registered TMP font assets, by asset name. OUTPUT: none.
        /// </para>
        /// </summary>
        public const string ResourceFolder = "ObveRa/Localization/Fonts";

        /// <summary>The default role — a label with no role, or any role a language does not declare.</summary>
        public const string DefaultRole = "";

        /// <summary>role → asset name, for the current language.</summary>
        private static Dictionary<string, string> _paths;

        /// <summary>
        /// Keyed by asset name, shared by Get and GetFor, and cleared on every language change. A
        /// failed load is stored as null, so a missing asset is looked up and warned about only
        /// once per language.
        /// </summary>
        private static readonly Dictionary<string, TMP_FontAsset> Loaded = new();

        /// <summary>True when the current language registers a replacement face.</summary>
        public static bool HasOverrides => _paths is { Count: > 0 };

        /// <summary>Fires after a language change has rebound the registered face.</summary>
        public static event Action OnFontsChanged;

        /// <summary>
        /// The language's registered font asset for a role, loaded on first call.
        /// INPUT: a role, or nothing for the default role. OUTPUT: the font, or null when the
        /// current language declares none for that role.
        /// </summary>
        public static TMP_FontAsset Get(string role = DefaultRole)
        {
            // With no current language applied, _paths is null and every role resolves to null.
            return Load(_paths, role);
        }

        /// <summary>
        /// The registered font asset for a role in a specific language, loaded on first call.
        /// <para>
        /// INPUT: a language, and a role or nothing for the default role. OUTPUT: the font, or
        /// null when that language declares none for that role.
        /// </para>
        /// </summary>
        public static TMP_FontAsset GetFor(LanguageInfo language, string role = DefaultRole)
        {
            return Load(language?.Fonts, role);
        }

        private static TMP_FontAsset Load(Dictionary<string, string> paths, string role)
        {
            if (paths == null || paths.Count == 0)
            {
                return null;
            }

            role ??= DefaultRole;
            // A named role that is not declared falls back to the default role. A missing default
            // role has nothing further to fall back to.
            if (!paths.TryGetValue(role, out string name))
            {
                if (role == DefaultRole || !paths.TryGetValue(DefaultRole, out name))
                {
                    return null;
                }
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            if (Loaded.TryGetValue(name, out TMP_FontAsset cached))
            {
                return cached;
            }

            // A name containing '/' is taken as a full Resources path. A bare name sits under
            // ResourceFolder, e.g. "Title" → "ObveRa/Localization/Fonts/Title".
            string path = name.Contains("/") ? name : ResourceFolder + "/" + name;
            TMP_FontAsset font = Resources.Load<TMP_FontAsset>(path);
            if (font == null)
            {
                GameLogger.Warning($"Font '{path}' not found in Resources — '{role}' labels keep their authored font.",
                    nameof(LocalizationFonts));
            }

            // Stored even when null, so later calls return null without another Resources lookup
            // or warning.
            Loaded[name] = font;
            return font;
        }

        /// <summary>True when a replacement face is available for the current language and role.</summary>
        public static bool Has(string role = DefaultRole)
        {
            return Get(role) != null;
        }

        /// <summary>Apply a role's face to a label; a no-op with no replacement.</summary>
        public static bool ApplyTo(TMP_Text label, string role = DefaultRole)
        {
            if (label == null)
            {
                return false;
            }

            TMP_FontAsset font = Get(role);
            // Returns false when the label already shows this face, so callers can tell whether
            // anything changed.
            if (font == null || ReferenceEquals(label.font, font))
            {
                return false;
            }

            label.font = font;
            return true;
        }

        internal static void Apply(LanguageInfo info)
        {
            // The cache is cleared before the paths are swapped, so faces of the previous language
            // are dropped. Listeners run last and see the new paths.
            Loaded.Clear();
            _paths = info?.Fonts;
            OnFontsChanged?.Invoke();
        }
    }
}
