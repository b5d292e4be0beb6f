// Stand-in for FishNet's scene manager: global scenes load and unload through the engine's SceneManager, on the server and then on the host's own client, with FishNet's load events; a client that connects has the start scenes loaded.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using FishNet.Connection;
using FishNet.Object;
using UnityScene = UnityEngine.SceneManagement.Scene;
using UnitySceneManager = UnityEngine.SceneManagement.SceneManager;
using LoadSceneMode = UnityEngine.SceneManagement.LoadSceneMode;

namespace FishNet.Managing.Scened
{
    public enum ReplaceOption : byte { All = 0, OnlineOnly = 1, None = 2 }
    public enum SceneScopeType : byte { Global = 0, Connections = 1 }

    public class SceneLookupData
    {
        public int Handle;
        public string Name = string.Empty;

        public SceneLookupData() { }
        public SceneLookupData(string name) { Name = name ?? string.Empty; }
        public SceneLookupData(int handle) { Handle = handle; }
        public SceneLookupData(int handle, string name) { Handle = handle; Name = name ?? string.Empty; }
        public SceneLookupData(UnityScene scene) { Handle = scene.handle; Name = scene.name ?? string.Empty; }

        public UnityScene GetScene(out bool foundByHandle)
        {
            foundByHandle = false;
            if (Handle != 0)
                for (int i = 0; i < UnitySceneManager.sceneCount; i++)
                {
                    UnityScene s = UnitySceneManager.GetSceneAt(i);
                    if (s.handle == Handle) { foundByHandle = true; return s; }
                }
            return string.IsNullOrEmpty(Name) ? default : UnitySceneManager.GetSceneByName(Name);
        }

        public override string ToString() => $"Name [{Name}] Handle [{Handle}]";
    }

    public class PreferredScene
    {
        public SceneLookupData Client;
        public SceneLookupData Server;
        public PreferredScene(SceneLookupData lookupData) { Client = lookupData; Server = lookupData; }
        public PreferredScene(SceneLookupData client, SceneLookupData server) { Client = client; Server = server; }
    }

    public class LoadOptions
    {
        public bool AllowStacking;
        public bool Addressables;
    }

    public class LoadParams
    {
        public object[] ServerParams = Array.Empty<object>();
        public byte[] ClientParams = Array.Empty<byte>();
    }

    public class UnloadOptions
    {
        public bool Addressables;
    }

    public class UnloadParams
    {
        public object[] ServerParams = Array.Empty<object>();
        public byte[] ClientParams = Array.Empty<byte>();
    }

    public class SceneLoadData
    {
        public PreferredScene PreferredActiveScene;
        public SceneLookupData[] SceneLookupDatas = Array.Empty<SceneLookupData>();
        public NetworkObject[] MovedNetworkObjects = Array.Empty<NetworkObject>();
        public ReplaceOption ReplaceScenes = ReplaceOption.None;
        public LoadParams Params = new LoadParams();
        public LoadOptions Options = new LoadOptions();

        public SceneLoadData() { }
        public SceneLoadData(string sceneName) : this(new[] { sceneName }) { }
        public SceneLoadData(UnityScene scene) { SceneLookupDatas = new[] { new SceneLookupData(scene) }; }
        public SceneLoadData(string[] sceneNames) { SceneLookupDatas = sceneNames.Select(n => new SceneLookupData(n)).ToArray(); }
        public SceneLoadData(List<string> sceneNames) : this(sceneNames.ToArray()) { }
        public SceneLoadData(SceneLookupData[] lookupDatas) { SceneLookupDatas = lookupDatas ?? Array.Empty<SceneLookupData>(); }
    }

    public class SceneUnloadData
    {
        public SceneLookupData[] SceneLookupDatas = Array.Empty<SceneLookupData>();
        public UnloadParams Params = new UnloadParams();
        public UnloadOptions Options = new UnloadOptions();

        public SceneUnloadData() { }
        public SceneUnloadData(string sceneName) : this(new[] { sceneName }) { }
        public SceneUnloadData(UnityScene scene) { SceneLookupDatas = new[] { new SceneLookupData(scene) }; }
        public SceneUnloadData(string[] sceneNames) { SceneLookupDatas = sceneNames.Select(n => new SceneLookupData(n)).ToArray(); }
        public SceneUnloadData(List<string> sceneNames) : this(sceneNames.ToArray()) { }
    }

    public class LoadQueueData
    {
        public SceneScopeType ScopeType;
        public NetworkConnection[] Connections = Array.Empty<NetworkConnection>();
        public SceneLoadData SceneLoadData;
        public string[] GlobalScenes = Array.Empty<string>();
        public bool AsServer;
    }

    public class UnloadQueueData
    {
        public SceneScopeType ScopeType;
        public NetworkConnection[] Connections = Array.Empty<NetworkConnection>();
        public SceneUnloadData SceneUnloadData;
        public string[] GlobalScenes = Array.Empty<string>();
        public bool AsServer;
    }

    public struct SceneLoadStartEventArgs
    {
        public readonly LoadQueueData QueueData;
        public SceneLoadStartEventArgs(LoadQueueData queueData) { QueueData = queueData; }
    }

    public struct SceneLoadPercentEventArgs
    {
        public readonly LoadQueueData QueueData;
        public readonly float Percent;
        public SceneLoadPercentEventArgs(LoadQueueData queueData, float percent) { QueueData = queueData; Percent = percent; }
    }

    public struct SceneLoadEndEventArgs
    {
        public readonly LoadQueueData QueueData;
        public readonly UnityScene[] LoadedScenes;
        public readonly string[] SkippedSceneNames;
        public readonly string[] UnloadedSceneNames;
        public SceneLoadEndEventArgs(LoadQueueData queueData, string[] skipped, UnityScene[] loaded, string[] unloadedSceneNames)
        {
            QueueData = queueData;
            SkippedSceneNames = skipped;
            LoadedScenes = loaded;
            UnloadedSceneNames = unloadedSceneNames;
        }
    }

    public struct SceneUnloadStartEventArgs
    {
        public readonly UnloadQueueData QueueData;
        public SceneUnloadStartEventArgs(UnloadQueueData queueData) { QueueData = queueData; }
    }

    public struct SceneUnloadEndEventArgs
    {
        public readonly UnloadQueueData QueueData;
        public readonly string[] UnloadedSceneNames;
        public SceneUnloadEndEventArgs(UnloadQueueData queueData, string[] unloadedSceneNames) { QueueData = queueData; UnloadedSceneNames = unloadedSceneNames; }
    }

    public sealed class SceneManager : MonoBehaviour
    {
        public NetworkManager NetworkManager { get; private set; }

        public event Action<SceneLoadStartEventArgs> OnLoadStart;
        public event Action<SceneLoadPercentEventArgs> OnLoadPercentChange;
        public event Action<SceneLoadEndEventArgs> OnLoadEnd;
        public event Action<SceneUnloadStartEventArgs> OnUnloadStart;
        public event Action<SceneUnloadEndEventArgs> OnUnloadEnd;
        public event Action OnQueueStart;
        public event Action OnQueueEnd;
        /// <summary>A client has loaded the global scenes it found on connecting: (connection, asServer).</summary>
        public event Action<NetworkConnection, bool> OnClientLoadedStartScenes;

        /// <summary>Names of the global scenes the network loaded, in load order.</summary>
        private readonly List<string> _globalScenes = new List<string>();
        private readonly Queue<IEnumerator> _queue = new Queue<IEnumerator>();
        private bool _running;

        internal void InitializeOnce(NetworkManager manager)
        {
            NetworkManager = manager;
            manager.ServerManager.OnServerConnectionState += args =>
            {
                if (!manager.ServerManager.Started) _globalScenes.Clear();
            };
        }

        internal void ClientLoadedStartScenes(NetworkConnection conn, bool asServer)
        {
            if (asServer) conn.LoadedStartScenes = true;
            Raise(() => OnClientLoadedStartScenes?.Invoke(conn, asServer));
        }

        public void LoadGlobalScenes(SceneLoadData sceneLoadData)
        {
            if (!NetworkManager.IsServerStarted)
            {
                Debug.LogWarning("[FishNet] Global scenes can only be loaded while the server is started.");
                return;
            }
            if (sceneLoadData == null || sceneLoadData.SceneLookupDatas.Length == 0) return;
            Enqueue(LoadRoutine(sceneLoadData));
        }

        private void Enqueue(IEnumerator work)
        {
            _queue.Enqueue(work);
            if (!_running) StartCoroutine(RunQueue());
        }

        private IEnumerator RunQueue()
        {
            _running = true;
            Raise(() => OnQueueStart?.Invoke());
            while (_queue.Count > 0)
            {
                IEnumerator work = _queue.Dequeue();
                while (true)
                {
                    object current;
                    try
                    {
                        if (!work.MoveNext()) break;
                        current = work.Current;
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                        break;
                    }
                    yield return current;
                }
            }
            _running = false;
            Raise(() => OnQueueEnd?.Invoke());
        }

        private LoadQueueData QueueData(SceneLoadData data, bool asServer) => new LoadQueueData
        {
            ScopeType = SceneScopeType.Global,
            SceneLoadData = data,
            GlobalScenes = _globalScenes.ToArray(),
            AsServer = asServer,
        };

        private IEnumerator LoadRoutine(SceneLoadData data)
        {
            LoadQueueData serverQueue = QueueData(data, true);
            Raise(() => OnLoadStart?.Invoke(new SceneLoadStartEventArgs(serverQueue)));

            // Scenes to replace are chosen before loading: with OnlineOnly, the global scenes loaded before; with All, every loaded scene.
            var newNames = new HashSet<string>(data.SceneLookupDatas.Select(l => l.Name));
            var toUnload = new List<UnityScene>();
            if (data.ReplaceScenes != ReplaceOption.None)
                for (int i = 0; i < UnitySceneManager.sceneCount; i++)
                {
                    UnityScene s = UnitySceneManager.GetSceneAt(i);
                    if (newNames.Contains(s.name)) continue;
                    if (data.ReplaceScenes == ReplaceOption.All || _globalScenes.Contains(s.name)) toUnload.Add(s);
                }

            var loaded = new List<UnityScene>();
            var skipped = new List<string>();
            int index = 0;
            foreach (SceneLookupData lookup in data.SceneLookupDatas)
            {
                UnityScene existing = lookup.GetScene(out _);
                if (existing.IsValid() && existing.isLoaded && !data.Options.AllowStacking)
                {
                    skipped.Add(existing.name);
                    if (!_globalScenes.Contains(existing.name)) _globalScenes.Add(existing.name);
                }
                else
                {
                    AsyncOperation op = UnitySceneManager.LoadSceneAsync(lookup.Name, LoadSceneMode.Additive);
                    while (op != null && !op.isDone) yield return null;
                    UnityScene scene = UnitySceneManager.GetSceneByName(lookup.Name);
                    if (scene.IsValid()) loaded.Add(scene);
                    if (!_globalScenes.Contains(lookup.Name)) _globalScenes.Add(lookup.Name);
                }
                index++;
                float percent = (float)index / data.SceneLookupDatas.Length;
                Raise(() => OnLoadPercentChange?.Invoke(new SceneLoadPercentEventArgs(serverQueue, percent)));
            }

            foreach (NetworkObject nob in data.MovedNetworkObjects)
                if (nob != null && loaded.Count > 0 && nob.transform.parent == null)
                    UnitySceneManager.MoveGameObjectToScene(nob.gameObject, loaded[0]);

            var unloadedNames = new List<string>();
            foreach (UnityScene s in toUnload)
            {
                string name = s.name;
                AsyncOperation op = UnitySceneManager.UnloadSceneAsync(s);
                if (op == null) continue;
                while (!op.isDone) yield return null;
                unloadedNames.Add(name);
                _globalScenes.Remove(name);
            }

            SetActiveScene(data.PreferredActiveScene?.Server, loaded);
            NetworkManager.ServerManager.SpawnSceneObjects();
            Raise(() => OnLoadEnd?.Invoke(new SceneLoadEndEventArgs(serverQueue, skipped.ToArray(), loaded.ToArray(), unloadedNames.ToArray())));

            // The host's own client: the scenes are already loaded by the server, so its load finishes at once.
            if (NetworkManager.IsClientStarted)
            {
                LoadQueueData clientQueue = QueueData(data, false);
                Raise(() => OnLoadStart?.Invoke(new SceneLoadStartEventArgs(clientQueue)));
                SetActiveScene(data.PreferredActiveScene?.Client, loaded);
                Raise(() => OnLoadPercentChange?.Invoke(new SceneLoadPercentEventArgs(clientQueue, 1f)));
                Raise(() => OnLoadEnd?.Invoke(new SceneLoadEndEventArgs(clientQueue, skipped.ToArray(), loaded.ToArray(), unloadedNames.ToArray())));
            }
        }

        private static void SetActiveScene(SceneLookupData preferred, List<UnityScene> loaded)
        {
            UnityScene target = preferred != null ? preferred.GetScene(out _) : (loaded.Count > 0 ? loaded[0] : default);
            if (target.IsValid() && target.isLoaded) UnitySceneManager.SetActiveScene(target);
        }

        private IEnumerator UnloadRoutine(SceneUnloadData data)
        {
            var queue = new UnloadQueueData
            {
                ScopeType = SceneScopeType.Global,
                SceneUnloadData = data,
                GlobalScenes = _globalScenes.ToArray(),
                AsServer = true,
            };
            Raise(() => OnUnloadStart?.Invoke(new SceneUnloadStartEventArgs(queue)));
            var unloadedNames = new List<string>();
            foreach (SceneLookupData lookup in data.SceneLookupDatas)
            {
                UnityScene scene = lookup.GetScene(out _);
                if (!scene.IsValid() || !scene.isLoaded) continue;
                string name = scene.name;
                AsyncOperation op = UnitySceneManager.UnloadSceneAsync(scene);
                if (op == null) continue;
                while (!op.isDone) yield return null;
                unloadedNames.Add(name);
                _globalScenes.Remove(name);
            }
            Raise(() => OnUnloadEnd?.Invoke(new SceneUnloadEndEventArgs(queue, unloadedNames.ToArray())));
            if (NetworkManager.IsClientStarted)
            {
                var clientQueue = new UnloadQueueData { ScopeType = queue.ScopeType, SceneUnloadData = data, GlobalScenes = _globalScenes.ToArray(), AsServer = false };
                Raise(() => OnUnloadStart?.Invoke(new SceneUnloadStartEventArgs(clientQueue)));
                Raise(() => OnUnloadEnd?.Invoke(new SceneUnloadEndEventArgs(clientQueue, unloadedNames.ToArray())));
            }
        }

        private static void Raise(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
