// Stand-in for FishNet's scene manager: global scenes load and unload through the engine's SceneManager, on the server and then on the host's own client, with FishNet's load events; a remote client loads what the server tells it (the global scenes when it connects, each later load) and reports back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using FishNet.Connection;
using FishNet.Managing.Transporting;
using FishNet.Object;
using FishNet.Serializing;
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

        internal string[] GlobalScenes => _globalScenes.ToArray();

        /// <summary>A load as the wire carries it: the scene names, the replace option and the active scene's name.</summary>
        internal static void WriteLoad(Writer w, IList<string> names, ReplaceOption replace, string activeScene)
        {
            w.WriteInt32(names.Count);
            foreach (string name in names) w.WriteString(name);
            w.WriteUInt8Unpacked((byte)replace);
            w.WriteString(activeScene);
        }

        internal static string[] ReadNames(Reader r)
        {
            var names = new string[r.ReadInt32()];
            for (int i = 0; i < names.Length; i++) names[i] = r.ReadString();
            return names;
        }

        /// <summary>A remote client loads what the server sent (on connecting, the global scenes; none yet is reported at once).</summary>
        internal void ClientLoad(Reader r)
        {
            string[] names = ReadNames(r);
            var replace = (ReplaceOption)r.ReadUInt8Unpacked();
            string active = r.ReadString();
            if (names.Length == 0) { NetworkManager.ClientManager.SendScenesLoaded(); return; }
            // The client builds its SceneLoadData from the wire alone, so Params.ClientParams is
            // always empty here. FishNet delivers the server's ClientParams to the client's load
            // events.
            var data = new SceneLoadData(names) { ReplaceScenes = replace };
            if (names.Contains(active)) data.PreferredActiveScene = new PreferredScene(new SceneLookupData(active));
            Enqueue(LoadRoutine(data, false));
        }

        internal void ClientStopped()
        {
            if (!NetworkManager.IsServerStarted) _globalScenes.Clear();
        }

        /// <summary>A scene's network objects with none above them that are not spawned prefabs, in build order: how server and client name a scene object.</summary>
        internal static List<NetworkObject> SceneObjects(UnityScene scene)
        {
            var found = new List<NetworkObject>();
            foreach (GameObject root in scene.GetRootGameObjects())
                foreach (NetworkObject nob in root.GetComponentsInChildren<NetworkObject>(true))
                    if (nob.PrefabId == NetworkObject.UNSET_PREFABID_VALUE && !nob.IsNested) found.Add(nob);
            return found.OrderBy(n => n.GetInstanceID()).ToList();
        }

        internal void ClientLoadedStartScenes(NetworkConnection conn, bool asServer)
        {
            if (asServer) conn.LoadedStartScenes = true;
            Raise(() => OnClientLoadedStartScenes?.Invoke(conn, asServer));
        }

        /// <summary>
        /// Only global loads exist in this stub: every queue is scoped Global, and there is no
        /// LoadConnectionScenes for per-connection scenes as FishNet has.
        /// </summary>
        public void LoadGlobalScenes(SceneLoadData sceneLoadData)
        {
            if (!NetworkManager.IsServerStarted)
            {
                Debug.LogWarning("[FishNet] Global scenes can only be loaded while the server is started.");
                return;
            }
            if (sceneLoadData == null || sceneLoadData.SceneLookupDatas.Length == 0) return;
            Enqueue(LoadRoutine(sceneLoadData, true));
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

        /// <summary>The server's load (then the host's own client's, and the remote clients are told), or a remote client's.</summary>
        private IEnumerator LoadRoutine(SceneLoadData data, bool asServer)
        {
            LoadQueueData queue = QueueData(data, asServer);
            Raise(() => OnLoadStart?.Invoke(new SceneLoadStartEventArgs(queue)));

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
                Raise(() => OnLoadPercentChange?.Invoke(new SceneLoadPercentEventArgs(queue, percent)));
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

            if (!asServer)
            {
                SetActiveScene(data.PreferredActiveScene?.Client, loaded);
                foreach (UnityScene scene in loaded) NetworkManager.ClientManager.RegisterSceneObjects(scene);
                Raise(() => OnLoadEnd?.Invoke(new SceneLoadEndEventArgs(queue, skipped.ToArray(), loaded.ToArray(), unloadedNames.ToArray())));
                NetworkManager.ClientManager.SendScenesLoaded();
                yield break;
            }
            SetActiveScene(data.PreferredActiveScene?.Server, loaded);
            NetworkManager.ServerManager.SpawnSceneObjects();
            Raise(() => OnLoadEnd?.Invoke(new SceneLoadEndEventArgs(queue, skipped.ToArray(), loaded.ToArray(), unloadedNames.ToArray())));
            NetworkManager.ServerManager.SendLoad(data.SceneLookupDatas.Select(l => l.Name).ToArray(), data.ReplaceScenes, data.PreferredActiveScene?.Client?.Name ?? "");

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

        /// <summary>
        /// No member of this sealed class enqueues this routine, and the stub offers no
        /// UnloadGlobalScenes as FishNet does. The stub's own unloads therefore happen only through
        /// a load's ReplaceScenes.
        /// </summary>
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

        /// <summary>
        /// Event handlers run inside this guard, so a throwing subscriber is logged and the load or
        /// unload goes on. FishNet raises its scene events without such a guard.
        /// </summary>
        private static void Raise(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
