/*
 * Owns the active language. The constructor reads the language manifest, or scans the table folder
 * when there is none. It then resolves a starting language, loads that language's table plus an
 * English fallback table, binds the language's fonts and attaches itself to Loc. Later lookups go
 * through Get, which tries the current table, then English, then the caller's fallback text, then
 * the key itself. SetLanguage reloads everything and raises OnLanguageChanged; Shutdown detaches
 * from Loc and clears the fonts and subscribers.
 */
using System;
using System.Collections.Generic;
using ObveRa.Core;
using Cysharp.Threading.Tasks;
using ObveRa.Utils;
using Newtonsoft.Json;
using UnityEngine;

namespace ObveRa.Localization
{
    public class LocalizationSystem : IGameSystem, IShutdownSystem
    {
        /// <summary>
        /// This is a Resources path with no extension. It lies inside
        /// LocalizationTable.ResourceFolder, which is why ScanFolder skips the asset named
        /// languages.
        /// </summary>
        private const string ManifestPath = "ObveRa/Localization/languages";

        public string SystemId => "LocalizationSystem";

        public string CurrentLanguage { get; private set; }

        public LanguageInfo CurrentInfo { get; private set; }

        public bool IsRightToLeft => CurrentInfo?.RightToLeft ?? false;

        public IReadOnlyList<LanguageInfo> AvailableLanguages => _languages;

        public event Action<string> OnLanguageChanged;

        /// <summary>
        /// The two lists are filled together in the same order; _codes holds the canonical codes
        /// used by resolution and FindInfo.
        /// </summary>
        private readonly List<LanguageInfo> _languages = new();
        private readonly List<string> _codes = new();
        /// <summary>
        /// Comes from the manifest's DefaultLanguage, or is en when the manifest gives none or is
        /// unusable.
        /// </summary>
        private readonly string _defaultLanguage;

        private LocalizationTable _table;
        private LocalizationTable _fallbackTable;

        public LocalizationSystem(string startLanguage = null)
        {
            // LoadManifest must run first, because it fills _codes, which both resolvers read.
            _defaultLanguage = LoadManifest();
            // A requested start language that does not resolve falls back to LanguageResolver,
            // given the manifest default.
            string first = LanguageCatalog.Resolve(startLanguage, _codes)
                           ?? LanguageResolver.Resolve(_codes, _defaultLanguage);
            // The first apply writes no saved choice, and it raises no event because nothing can
            // have subscribed yet.
            Apply(first, persist: false, notify: false);
            Loc.Attach(this);
        }

        public UniTask Initialize()
        {
            return UniTask.CompletedTask;
        }

        public UniTask Shutdown()
        {
            // Null bindings make LocalizationFonts.HasOverrides false and Get return null.
            Loc.Detach(this);
            LocalizationFonts.Apply(null);
            OnLanguageChanged = null;
            return UniTask.CompletedTask;
        }

        /// <summary>User choice. Persists unless the caller passes <c>persist: false</c>.</summary>
        public bool SetLanguage(string language, bool persist = true)
        {
            string resolved = LanguageCatalog.Resolve(language, _codes);
            if (resolved == null)
            {
                GameLogger.Warning($"Language '{language}' is not available.", SystemId);
                return false;
            }

            // Choosing the current language again skips the reload, but it still saves the choice
            // when persist is true.
            if (resolved == CurrentLanguage)
            {
                if (persist)
                {
                    LanguageResolver.Save(resolved);
                }
                return true;
            }

            Apply(resolved, persist, notify: true);
            return true;
        }

        public void ClearSavedLanguage()
        {
            LanguageResolver.Save(null);
        }

        private void Apply(string language, bool persist, bool notify)
        {
            CurrentLanguage = language;
            CurrentInfo = FindInfo(language);
            _table = LocalizationTable.Load(language);
            // With no table, every lookup misses here, and Get falls through to the English table.
            if (_table == null)
            {
                GameLogger.Warning($"No table for '{language}' — falling back to 'en'.",
                    SystemId);
            }

            // English reuses the table just loaded instead of reading it twice. If English has no
            // table either, Get falls back to the caller's text.
            _fallbackTable = language == "en" ? _table : LocalizationTable.Load("en");
            LocalizationFonts.Apply(CurrentInfo);
            if (persist)
            {
                LanguageResolver.Save(language);
            }

            if (notify)
            {
                OnLanguageChanged?.Invoke(language);
            }
        }

        /// <summary>
        /// Lookup order: the current table, then English, then fallbackText, then the key. For
        /// example, a key missing from fr but present in en returns the English value. Every source
        /// except the bare key gets placeholder substitution.
        /// </summary>
        public string Get(string key, string fallbackText, params (string name, object value)[] args)
        {
            if (string.IsNullOrEmpty(key))
            {
                return fallbackText ?? string.Empty;
            }

            if (_table != null && _table.TryGet(key, out string value))
            {
                return LocalizationTable.Format(value, args);
            }

            if (_fallbackTable != null && _fallbackTable.TryGet(key, out value))
            {
                return LocalizationTable.Format(value, args);
            }

            if (!string.IsNullOrEmpty(fallbackText))
            {
                return LocalizationTable.Format(fallbackText, args);
            }

            // The key comes back unformatted, so a missing string shows up visibly on screen.
            return key;
        }

        public string Get(string key, params (string name, object value)[] args)
        {
            return Get(key, null, args);
        }

        public bool Has(string key)
        {
            return !string.IsNullOrEmpty(key) && ((_table != null && _table.Has(key)) || (_fallbackTable != null && _fallbackTable.Has(key)));
        }

        private string LoadManifest()
        {
            TextAsset asset = Resources.Load<TextAsset>(ManifestPath);
            if (asset != null)
            {
                try
                {
                    // The finally block unloads the asset on every path, including the early
                    // return below and a deserialization exception.
                    LanguageManifest manifest = JsonConvert.DeserializeObject<LanguageManifest>(asset.text);
                    if (manifest?.Languages != null)
                    {
                        foreach (LanguageInfo info in manifest.Languages)
                        {
                            // Entries with no code are dropped and never become selectable.
                            if (string.IsNullOrWhiteSpace(info?.Code))
                            {
                                continue;
                            }

                            // Codes are canonicalized so they compare equal to the resolver's
                            // output in FindInfo and SetLanguage.
                            info.Code = LanguageCatalog.Canonical(info.Code);
                            _languages.Add(info);
                            _codes.Add(info.Code);
                        }
                    }

                    // A manifest that yields no usable code falls through to ScanFolder, as a
                    // missing or invalid one does.
                    if (_codes.Count > 0)
                    {
                        return string.IsNullOrEmpty(manifest.DefaultLanguage)
                            ? "en"
                            : LanguageCatalog.Canonical(manifest.DefaultLanguage);
                    }
                }
                catch (Exception ex)
                {
                    GameLogger.Error($"languages.json is not valid JSON: {ex.Message}", SystemId);
                }
                finally
                {
                    Resources.UnloadAsset(asset);
                }
            }

            ScanFolder();
            return "en";
        }

        /// <summary>Adopts whatever tables exist when no manifest was authored.</summary>
        private void ScanFolder()
        {
            TextAsset[] assets = Resources.LoadAll<TextAsset>(LocalizationTable.ResourceFolder);
            foreach (TextAsset asset in assets)
            {
                // The manifest shares the tables' folder, so it must not be taken for a language.
                if (asset.name == "languages")
                {
                    continue;
                }

                // Each table's asset name is treated as its language code.
                LanguageInfo info = LanguageCatalog.Describe(asset.name);
                _languages.Add(info);
                _codes.Add(info.Code);
                Resources.UnloadAsset(asset);
            }

            if (_codes.Count == 0)
            {
                GameLogger.Warning("No tables in Resources/ObveRa/Localization. " +
                                   "Use Tools > ObveRa > Localization Editor to create them.", SystemId);
            }
        }

        private LanguageInfo FindInfo(string language)
        {
            foreach (LanguageInfo info in _languages)
            {
                if (info.Code == language)
                {
                    return info;
                }
            }

            // A code missing from the list still gets a LanguageInfo from the catalog, so
            // CurrentInfo is never left unset by this lookup.
            return LanguageCatalog.Describe(language);
        }
    }
}
