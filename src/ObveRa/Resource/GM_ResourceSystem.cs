/*
 * Loads a JSON config of typed key/value entries from a Unity Resources text asset and flattens it
 * into one lookup table at construction. Global entries go in first, then the entries of the
 * environment named by ActiveEnvironment replace any global with the same key. For example, with
 * globals api=a and an active environment holding api=b, GetString("api") returns "b". The typed
 * getters parse the stored string on each call. When the key is absent or the value does not
 * parse, they log a warning and return the caller's fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Utils;
using Newtonsoft.Json;
using UnityEngine;


namespace ObveRa.Resource
{
  [Serializable]
  public class ResourceConfig
  {
    public string ActiveEnvironment = "";
    public List<ResourceEntry> Globals = new();
    public List<ResourceEnvironment> Environments = new();
  }

  [Serializable]
  public class ResourceEntry
  {
    public string Key = "";
    public string Type = "String";
    public string Value = "";
  }

  [Serializable]
  public class ResourceEnvironment
  {
    public string Name = "";
    public List<ResourceEntry> Entries = new();
  }

  public class ResourceSystem : IGameSystem
  {
    private const string ResourcePath = "ObveRa/game_resources";

    public string SystemId => nameof(ResourceSystem);
    public string ActiveEnvironment { get; private set; }

    /// <summary>
    /// Filled once in the constructor and not changed afterwards; within one list, a repeated key
    /// keeps the later entry.
    /// </summary>
    private readonly Dictionary<string, ResourceEntry> _resolved = new();

    public ResourceSystem()
    {
      // The path has no extension, as Resources.Load expects; a missing asset makes construction
      // throw.
      var asset = Resources.Load<TextAsset>(ResourcePath);
      if (asset == null) throw new Exception(
        $"[{SystemId}] Config file not found at Resources/{ResourcePath}.json." +
        " Use Tools > ObveRa > Resource Editor to generate it.");

      var config = JsonConvert.DeserializeObject<ResourceConfig>(asset.text);

      foreach (var entry in config.Globals)
        _resolved[entry.Key] = entry;

      ActiveEnvironment = config.ActiveEnvironment;
      var env = config.Environments.Find(e => e.Name == ActiveEnvironment);

      // An empty ActiveEnvironment with no matching environment quietly falls back to globals
      // only; only a non-empty unknown name is warned about.
      if (env != null)
        foreach (var entry in env.Entries)
          _resolved[entry.Key] = entry;
      else if (!string.IsNullOrEmpty(ActiveEnvironment))
        GameLogger.Warning($"Environment '{ActiveEnvironment}' not found in config.", SystemId);
    }

    /// <summary>
    /// Nothing to do here, since all loading happens in the constructor.
    /// </summary>
    public UniTask Initialize() => UniTask.CompletedTask;

    public string GetString(string key, string fallback = "")
      => _resolved.TryGetValue(key, out var e) ? e.Value : Warn(key, fallback);

    /// <summary>
    /// int.TryParse uses the current culture here, unlike GetFloat; a value such as "12.5" fails
    /// and yields the fallback.
    /// </summary>
    public int GetInt(string key, int fallback = 0)
      => _resolved.TryGetValue(key, out var e) && int.TryParse(e.Value, out var v) ? v : Warn(key, fallback);

    /// <summary>
    /// Uses the invariant culture with thousands separators allowed, so "1,234.5" parses to 1234.5
    /// whatever the device locale.
    /// </summary>
    public float GetFloat(string key, float fallback = 0f)
      => _resolved.TryGetValue(key, out var e)
         && float.TryParse(e.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var v)
        ? v : Warn(key, fallback);

    public bool GetBool(string key, bool fallback = false)
      => _resolved.TryGetValue(key, out var e) && bool.TryParse(e.Value, out var v) ? v : Warn(key, fallback);

    /// <summary>
    /// Shared by all getters, so a value that is present but does not parse is logged with the same
    /// "not found" text as a missing key.
    /// </summary>
    private T Warn<T>(string key, T fallback)
    {
      GameLogger.Warning($"Key '{key}' not found — using fallback: {fallback}", SystemId);
      return fallback;
    }
  }
}
