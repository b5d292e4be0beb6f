/*
 * Holds one language's strings, read from a JSON object of key/value pairs under Resources, and
 * fills named placeholders in a string. LocalizationSystem keeps one of these for the current
 * language and one for English, and calls Format on whichever string it resolves.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ObveRa.Utils;
using Newtonsoft.Json;
using UnityEngine;

namespace ObveRa.Localization
{
    /// <summary>
    /// One language's strings. A flat key → string map.
    /// </summary>
    public class LocalizationTable
    {
        /// <summary>
        /// Folder under a Resources root holding the per-language JSON tables.
        /// <para>INPUT: a folder named <c>ObveRa/Localization</c> inside any Resources root.
        /// OUTPUT: none.</para>
        /// </summary>
        public const string ResourceFolder = "ObveRa/Localization";

        private readonly Dictionary<string, string> _entries;

        public string Language { get; }

        public int Count => _entries.Count;

        public IEnumerable<string> Keys => _entries.Keys;

        private LocalizationTable(string language, Dictionary<string, string> entries)
        {
            Language = language;
            // A JSON body of null deserializes to null; it becomes an empty table, so lookups miss
            // instead of throwing.
            _entries = entries ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// Returns null for an empty language, a missing asset or invalid JSON; callers treat null
        /// as no table.
        /// </summary>
        public static LocalizationTable Load(string language)
        {
            if (string.IsNullOrEmpty(language))
            {
                return null;
            }

            // One JSON file per language, e.g. "fr" → "ObveRa/Localization/fr".
            TextAsset asset = Resources.Load<TextAsset>(ResourceFolder + "/" + language);
            if (asset == null)
            {
                return null;
            }

            try
            {
                var entries = JsonConvert.DeserializeObject<Dictionary<string, string>>(asset.text);
                return new LocalizationTable(language, entries);
            }
            catch (Exception ex)
            {
                GameLogger.Error($"Table '{language}' is not valid JSON: {ex.Message}", nameof(LocalizationTable));
                return null;
            }
            finally
            {
                // The text has already been parsed by this point, so the asset is unloaded whether
                // parsing succeeded or not.
                Resources.UnloadAsset(asset);
            }
        }

        public bool TryGet(string key, out string value)
        {
            return _entries.TryGetValue(key, out value);
        }

        public bool Has(string key)
        {
            return _entries.ContainsKey(key);
        }

        /// <summary>
        /// Replace {name} placeholders with the matching argument; a name with no argument
        /// is left as written.
        /// </summary>
        public static string Format(string text, (string name, object value)[] args)
        {
            // Text with no brace, or no arguments, comes back as-is without allocating a builder.
            if (args == null || args.Length == 0 || string.IsNullOrEmpty(text) || text.IndexOf('{') < 0)
            {
                return text;
            }

            var builder = new StringBuilder(text.Length + 16);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '{')
                {
                    builder.Append(text[i]);
                    continue;
                }

                // An unclosed brace copies the rest of the text literally. For example, Hi {name},
                // {x with name=Ann gives Hi Ann, {x.
                int close = text.IndexOf('}', i + 1);
                if (close < 0)
                {
                    builder.Append(text, i, text.Length - i);
                    break;
                }

                // The name is the exact text between the braces with no trimming, so { name } does
                // not match the argument name.
                string name = text.Substring(i + 1, close - i - 1);
                bool replaced = false;
                // With duplicate argument names, the first match wins.
                foreach (var (argName, argValue) in args)
                {
                    if (argName != name)
                    {
                        continue;
                    }

                    builder.Append(argValue);
                    replaced = true;
                    break;
                }

                if (!replaced)
                {
                    // An unknown placeholder is copied back with its braces.
                    builder.Append(text, i, close - i + 1);
                }

                // The loop's own increment then steps past the closing brace.
                i = close;
            }

            return builder.ToString();
        }
    }
}
