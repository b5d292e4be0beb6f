/*
 * Persists each save key as a JSON file holding a SaveEntry; an optional collection maps to a
 * subfolder. Every public call runs synchronously and returns an already finished UniTask, so file
 * errors other than read failures throw directly from the call. Reads go through ReadEntry, which
 * treats a corrupt file as missing, and writes go through WriteEntry. A timestamp cache is filled
 * by saves, successful loads and timestamp lookups and cleared by deletes. GetTimestampAsync
 * answers from that cache without touching the disk whenever it can.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Utils;
using Newtonsoft.Json;
using UnityEngine;


namespace ObveRa.Save
{
  /// <summary>
  /// Each key becomes one JSON file under persistentDataPath/ObveRa/&lt;subFolder&gt;. A
  /// collection becomes a subfolder of that.
  /// </summary>
  public class FileSaveSystem : IGameSystem, ISaveSystem
  {
    public string SystemId => nameof(FileSaveSystem);
    public ISaveSystem Local => this;

    readonly string _basePath;
    /// <summary>
    /// Keyed by the plain key, or by "collection/key" for collection entries; the values are save
    /// times in Unix milliseconds.
    /// </summary>
    readonly Dictionary<string, long> _tsCache = new();

    public FileSaveSystem(string subFolder = "Saves")
    {
      // Only builds the path; the folder itself is created in Initialize or on the first write.
      _basePath = Path.Combine(Application.persistentDataPath, "ObveRa", subFolder);
    }

    public UniTask Initialize()
    {
      // Writes also create their folder, so saving works even if this has not run.
      Directory.CreateDirectory(_basePath);
      return UniTask.CompletedTask;
    }

    string GetFilePath(string key)
    {
      // Splitting on invalid characters and rejoining the pieces removes those characters, e.g.
      // "a/b" becomes "ab". Keys that differ only in such characters therefore share one file.
      string safeName = string.Concat(key.Split(Path.GetInvalidFileNameChars()));
      return Path.Combine(_basePath, safeName + ".json");
    }

    string GetFilePath(string collection, string key)
    {
      string safeCollection = string.Concat(collection.Split(Path.GetInvalidFileNameChars()));
      string safeName = string.Concat(key.Split(Path.GetInvalidFileNameChars()));
      return Path.Combine(_basePath, safeCollection, safeName + ".json");
    }

    // Returns null for any read or parse failure — corrupt files are logged and treated as if missing.
    SaveEntry ReadEntry(string path)
    {
      if (!File.Exists(path)) return null;
      try
      {
        return JsonConvert.DeserializeObject<SaveEntry>(File.ReadAllText(path));
      }
      catch (Exception ex)
      {
        GameLogger.Warning($"Corrupt save file '{path}', discarding it: {ex.Message}", SystemId);
        return null;
      }
    }

    // Creates the directory if it doesn't exist yet, writes the entry, and updates the timestamp cache.
    void WriteEntry(string path, string cacheKey, SaveEntry entry)
    {
      // Needed for collection saves, whose subfolder may not exist yet.
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllText(path, JsonConvert.SerializeObject(entry));
      _tsCache[cacheKey] = entry.Timestamp;
    }

    public UniTask SaveAsync<T>(string key, T data)
    {
      WriteEntry(GetFilePath(key), key, SaveEntry.Create(data));
      return UniTask.CompletedTask;
    }

    public UniTask<T> LoadAsync<T>(string key)
    {
      var entry = ReadEntry(GetFilePath(key));
      if (entry != null) _tsCache[key] = entry.Timestamp;
      // A missing or corrupt file gives default(T) and leaves the cache untouched.
      return UniTask.FromResult(entry != null ? entry.GetData<T>() : default);
    }

    public UniTask<T> LoadAsync<T>(string key, T defaultValue)
    {
      var entry = ReadEntry(GetFilePath(key));
      if (entry != null) _tsCache[key] = entry.Timestamp;
      return UniTask.FromResult(entry != null ? entry.GetData(defaultValue) : defaultValue);
    }

    public UniTask DeleteAsync(string key)
    {
      string path = GetFilePath(key);
      if (File.Exists(path)) File.Delete(path);
      _tsCache.Remove(key);
      return UniTask.CompletedTask;
    }

    public UniTask<long> GetTimestampAsync(string key)
    {
      // A cached value is returned even if the file has since been changed or removed outside this
      // instance.
      if (_tsCache.TryGetValue(key, out long cached))
        return UniTask.FromResult(cached);

      // -1 marks a missing or unreadable entry; it is not cached, so the next call reads the disk
      // again.
      long ts = ReadEntry(GetFilePath(key))?.Timestamp ?? -1L;
      if (ts >= 0) _tsCache[key] = ts;
      return UniTask.FromResult(ts);
    }

    public UniTask SaveAsync<T>(string collection, string key, T data)
    {
      string cacheKey = CacheKey(collection, key);
      WriteEntry(GetFilePath(collection, key), cacheKey, SaveEntry.Create(data));
      return UniTask.CompletedTask;
    }

    public UniTask<T> LoadAsync<T>(string collection, string key)
    {
      string cacheKey = CacheKey(collection, key);
      var entry = ReadEntry(GetFilePath(collection, key));
      if (entry != null) _tsCache[cacheKey] = entry.Timestamp;
      return UniTask.FromResult(entry != null ? entry.GetData<T>() : default);
    }

    public UniTask<T> LoadAsync<T>(string collection, string key, T defaultValue)
    {
      string cacheKey = CacheKey(collection, key);
      var entry = ReadEntry(GetFilePath(collection, key));
      if (entry != null) _tsCache[cacheKey] = entry.Timestamp;
      return UniTask.FromResult(entry != null ? entry.GetData(defaultValue) : defaultValue);
    }

    public UniTask DeleteAsync(string collection, string key)
    {
      string path = GetFilePath(collection, key);
      string cacheKey = CacheKey(collection, key);
      if (File.Exists(path)) File.Delete(path);
      _tsCache.Remove(cacheKey);
      return UniTask.CompletedTask;
    }

    public UniTask<long> GetTimestampAsync(string collection, string key)
    {
      string cacheKey = CacheKey(collection, key);
      if (_tsCache.TryGetValue(cacheKey, out long cached))
        return UniTask.FromResult(cached);

      long ts = ReadEntry(GetFilePath(collection, key))?.Timestamp ?? -1L;
      if (ts >= 0) _tsCache[cacheKey] = ts;
      return UniTask.FromResult(ts);
    }

    /// <summary>
    /// Used for cache keys only; the file path comes from GetFilePath instead.
    /// </summary>
    static string CacheKey(string collection, string key) => $"{collection}/{key}";
  }
}
