using Cysharp.Threading.Tasks;
using ObveRa.Core;

namespace ObveRa.Save
{
  /// <summary>
  /// Keyed save storage. Each entry is kept with the time it was written; a key may sit inside a
  /// collection. <see cref="Local"/> is the storage on this machine (the system itself, or the
  /// local backup of a remote one).
  /// </summary>
  public interface ISaveSystem : IGameSystem
  {
    ISaveSystem Local { get; }

    UniTask SaveAsync<T>(string key, T data);
    UniTask<T> LoadAsync<T>(string key);
    UniTask<T> LoadAsync<T>(string key, T defaultValue);
    UniTask DeleteAsync(string key);
    /// <summary>The time the entry was written, or -1 when there is none.</summary>
    UniTask<long> GetTimestampAsync(string key);

    UniTask SaveAsync<T>(string collection, string key, T data);
    UniTask<T> LoadAsync<T>(string collection, string key);
    UniTask<T> LoadAsync<T>(string collection, string key, T defaultValue);
    UniTask DeleteAsync(string collection, string key);
    UniTask<long> GetTimestampAsync(string collection, string key);
  }
}
