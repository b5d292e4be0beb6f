/*
 * Implements the same save interface on Unity PlayerPrefs. Each entry is stored as a serialized
 * SaveEntry string under "gm_" plus the key, or "gm_" plus "collection/key" for collection
 * entries. Writes and deletes call PlayerPrefs.Save straight away, so data is flushed on each
 * call. The timestamp cache is kept in step by saves, loads, lookups and deletes in the same way
 * as the file-based version, and every method finishes synchronously behind a completed UniTask.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;


namespace ObveRa.Save
{
  public class PlayerPrefsSaveSystem : IGameSystem, ISaveSystem
  {
    /// <summary>
    /// Prepended to every stored key; changing it leaves entries written earlier unreachable.
    /// </summary>
    const string KeyPrefix = "gm_";

    public string SystemId => nameof(PlayerPrefsSaveSystem);
    public ISaveSystem Local => this;

    public UniTask Initialize() => UniTask.CompletedTask;

    // Returns null for any read or parse failure — corrupt entries are logged and treated as if missing.
    SaveEntry ReadEntry(string prefsKey)
    {
      // An empty stored string is treated the same as a missing key.
      var raw = PlayerPrefs.GetString(prefsKey, null);
      if (string.IsNullOrEmpty(raw)) return null;
      try
      {
        return JsonConvert.DeserializeObject<SaveEntry>(raw);
      }
      catch (Exception ex)
      {
        GameLogger.Warning($"Corrupt entry at '{prefsKey}', discarding it: {ex.Message}", SystemId);
        return null;
      }
    }

    void WriteEntry(string prefsKey, string cacheKey, SaveEntry entry)
    {
      PlayerPrefs.SetString(prefsKey, JsonConvert.SerializeObject(entry));
      PlayerPrefs.Save();
      // The cache is keyed without the prefix, so it matches the keys callers pass in.
      _tsCache[cacheKey] = entry.Timestamp;
    }

    public UniTask SaveAsync<T>(string key, T data)
    {
      WriteEntry(KeyPrefix + key, key, SaveEntry.Create(data));
      return UniTask.CompletedTask;
    }

    public UniTask<T> LoadAsync<T>(string key)
    {
      var entry = ReadEntry(KeyPrefix + key);
      if (entry != null) _tsCache[key] = entry.Timestamp;
      // When nothing usable is stored, the result is default(T) and the cache is not touched.
      return UniTask.FromResult(entry != null ? entry.GetData<T>() : default);
    }

    public UniTask<T> LoadAsync<T>(string key, T defaultValue)
    {
      var entry = ReadEntry(KeyPrefix + key);
      if (entry != null) _tsCache[key] = entry.Timestamp;
      return UniTask.FromResult(entry != null ? entry.GetData(defaultValue) : defaultValue);
    }

    public UniTask DeleteAsync(string key)
    {
      PlayerPrefs.DeleteKey(KeyPrefix + key);
      PlayerPrefs.Save();
      _tsCache.Remove(key);
      return UniTask.CompletedTask;
    }

    public UniTask<long> GetTimestampAsync(string key)
    {
      // Answers from the cache without reading PlayerPrefs; a miss falls through to one read.
      if (_tsCache.TryGetValue(key, out long cached))
        return UniTask.FromResult(cached);

      // Missing or corrupt entries yield -1, which is not cached.
      long ts = ReadEntry(KeyPrefix + key)?.Timestamp ?? -1L;
      if (ts >= 0) _tsCache[key] = ts;
      return UniTask.FromResult(ts);
    }

    public UniTask SaveAsync<T>(string collection, string key, T data)
    {
      string cacheKey = CacheKey(collection, key);
      // Collection "a" with key "b" is stored as "gm_a/b", the same key a plain save of "a/b"
      // would use.
      WriteEntry(KeyPrefix + cacheKey, cacheKey, SaveEntry.Create(data));
      return UniTask.CompletedTask;
    }

    public UniTask<T> LoadAsync<T>(string collection, string key)
    {
      string cacheKey = CacheKey(collection, key);
      var entry = ReadEntry(KeyPrefix + cacheKey);
      if (entry != null) _tsCache[cacheKey] = entry.Timestamp;
      return UniTask.FromResult(entry != null ? entry.GetData<T>() : default);
    }

    public UniTask<T> LoadAsync<T>(string collection, string key, T defaultValue)
    {
      string cacheKey = CacheKey(collection, key);
      var entry = ReadEntry(KeyPrefix + cacheKey);
      if (entry != null) _tsCache[cacheKey] = entry.Timestamp;
      return UniTask.FromResult(entry != null ? entry.GetData(defaultValue) : defaultValue);
    }

    public UniTask DeleteAsync(string collection, string key)
    {
      string cacheKey = CacheKey(collection, key);
      PlayerPrefs.DeleteKey(KeyPrefix + cacheKey);
      PlayerPrefs.Save();
      _tsCache.Remove(cacheKey);
      return UniTask.CompletedTask;
    }

    public UniTask<long> GetTimestampAsync(string collection, string key)
    {
      string cacheKey = CacheKey(collection, key);
      if (_tsCache.TryGetValue(cacheKey, out long cached))
        return UniTask.FromResult(cached);

      long ts = ReadEntry(KeyPrefix + cacheKey)?.Timestamp ?? -1L;
      if (ts >= 0) _tsCache[cacheKey] = ts;
      return UniTask.FromResult(ts);
    }

    static string CacheKey(string collection, string key) => $"{collection}/{key}";

    /// <summary>
    /// Holds the same role as in the file version; an entry is removed when its key is deleted.
    /// </summary>
    readonly Dictionary<string, long> _tsCache = new();
  }
}
