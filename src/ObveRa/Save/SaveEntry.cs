/*
 * Wraps saved data with its save time and a version number in the JSON envelope that both save
 * systems write and read. Existing saves use the short property names "ts", "v" and "d", so
 * renaming them would stop those saves from loading their values.
 */
using System;
using ObveRa.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace ObveRa.Save
{
  internal sealed class SaveEntry
  {
    [JsonProperty("ts")]
    public long Timestamp { get; set; }

    [JsonProperty("v")]
    public int Version { get; set; }

    [JsonProperty("d")]
    public JToken Data { get; set; }

    /// <summary>
    /// Timestamp is milliseconds since the Unix epoch in UTC; null data is stored as an explicit
    /// JSON null.
    /// </summary>
    internal static SaveEntry Create<T>(T data, int version = 0) => new SaveEntry
    {
      Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
      Version = version,
      Data = data != null ? JToken.FromObject(data) : JValue.CreateNull()
    };

    /// <summary>
    /// A missing or null token gives default(T); only a failed conversion returns the fallback,
    /// with a warning.
    /// </summary>
    internal T GetData<T>(T fallback = default)
    {
      if (Data == null || Data.Type == JTokenType.Null) return default;
      try
      {
        return Data.ToObject<T>();
      }
      catch (Exception ex)
      {
        GameLogger.Warning($"Save entry could not be read as {typeof(T).Name}, using the fallback: {ex.Message}", nameof(SaveEntry));
        return fallback;
      }
    }
  }
}
