// Stand-in for FishNet's ServerManager, ClientManager and NetworkConnection: connection states come from the transport; spawning runs the network callbacks on the objects at once, on the host's own client too; a remote client gets its id, the scenes, the objects it observes (spawn, sync values, despawn) over the transport, and reports its scene loads back.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Scened;
using FishNet.Managing.Transporting;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityScene = UnityEngine.SceneManagement.Scene;
using UnitySceneManager = UnityEngine.SceneManagement.SceneManager;

namespace FishNet.Connection
{
    public class NetworkConnection : IEquatable<NetworkConnection>
    {
        public const int UNSET_CLIENTID_VALUE = -1;

        public NetworkManager NetworkManager { get; }
        public int ClientId { get; }
        public bool IsActive { get; internal set; }
        public bool IsValid => ClientId >= 0;
        public bool IsLocalClient { get; internal set; }
        public bool IsHost => IsLocalClient;
        public bool LoadedStartScenes { get; internal set; }
        public HashSet<NetworkObject> Objects { get; } = new HashSet<NetworkObject>();
        public NetworkObject FirstObject { get; internal set; }
        /// <summary>On a server, a remote client's traffic and the scenes it reported loaded.</summary>
        internal PeerStream Stream;
        internal HashSet<string> Scenes = new HashSet<string>();

        internal NetworkConnection(NetworkManager manager, int clientId)
        {
            NetworkManager = manager;
            ClientId = clientId;
        }

        /// <summary>Disconnects this client from the server.</summary>
        public void Disconnect(bool immediately)
        {
            if (NetworkManager != null && IsActive && ClientId >= 0)
                NetworkManager.TransportManager.Transport.StopConnection(ClientId, immediately);
        }

        public string GetAddress() => NetworkManager != null && ClientId >= 0 ? NetworkManager.TransportManager.Transport.GetConnectionAddress(ClientId) : string.Empty;

        public bool Equals(NetworkConnection other) => other is object && other.ClientId == ClientId && other.NetworkManager == NetworkManager;
        public override bool Equals(object obj) => obj is NetworkConnection c && Equals(c);
        public override int GetHashCode() => ClientId;
        public override string ToString() => $"Id [{ClientId}] Active [{IsActive}]";
        public static bool operator ==(NetworkConnection a, NetworkConnection b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(NetworkConnection a, NetworkConnection b) => !(a == b);
    }
}

namespace FishNet.Managing.Server
{
    public sealed class ServerManager : MonoBehaviour
    {
        public NetworkManager NetworkManager { get; private set; }
        public bool Started { get; private set; }
        /// <summary>Connected clients by ClientId.</summary>
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();
        /// <summary>Objects spawned by this server, by ObjectId.</summary>
        public Dictionary<int, NetworkObject> Spawned { get; } = new Dictionary<int, NetworkObject>();

        public event Action<ServerConnectionStateArgs> OnServerConnectionState;
        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;

        private int _nextObjectId;
        /// <summary>Scene objects this server has spawned: despawning disables them, and the next server start spawns them again.</summary>
        private readonly List<NetworkObject> _sceneObjects = new List<NetworkObject>();

        /// <summary>SyncVars changed since the last frame on objects remote clients observe.</summary>
        private readonly List<SyncBase> _dirty = new List<SyncBase>();

        internal void InitializeOnce(NetworkManager manager)
        {
            NetworkManager = manager;
            Transport t = manager.TransportManager.Transport;
            t.OnServerConnectionState += Transport_OnServerConnectionState;
            t.OnRemoteConnectionState += Transport_OnRemoteConnectionState;
            t.OnServerReceivedData += Transport_OnServerReceivedData;
        }

        public bool StartConnection() => NetworkManager.TransportManager.Transport.StartConnection(true);

        public bool StartConnection(ushort port)
        {
            NetworkManager.TransportManager.Transport.SetPort(port);
            return StartConnection();
        }

        /// <summary>
        /// This stub ignores sendDisconnectMessage. When it is true, FishNet first tells connected
        /// clients they are being disconnected.
        /// </summary>
        public bool StopConnection(bool sendDisconnectMessage) => NetworkManager != null && NetworkManager.TransportManager.Transport.StopConnection(true);

        private void Transport_OnServerConnectionState(ServerConnectionStateArgs args)
        {
            LocalConnectionState state = NetworkManager.TransportManager.Transport.GetConnectionState(true);
            bool wasStarted = Started;
            Started = state == LocalConnectionState.Started;
            if (wasStarted && !Started)
            {
                foreach (NetworkObject nob in new List<NetworkObject>(Spawned.Values))
                    if (nob != null) Despawn(nob, DespawnType.Destroy);
                Spawned.Clear();
                foreach (NetworkConnection c in Clients.Values) c.IsActive = false;
                Clients.Clear();
                _dirty.Clear();
            }
            OnServerConnectionState?.Invoke(args);
            if (Started && !wasStarted) SpawnSceneObjects();
        }

        /// <summary>
        /// Scene objects are the NetworkObjects already in the loaded scenes, unspawned and with no NetworkObject above them.
        /// As FishNet does, the server spawns them when it starts and after it loads a global scene.
        /// </summary>
        internal void SpawnSceneObjects()
        {
            if (!Started) return;
            _sceneObjects.RemoveAll(n => n == null);
            var candidates = new List<NetworkObject>(_sceneObjects);
            foreach (NetworkObject nob in UnityEngine.Object.FindObjectsByType<NetworkObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
                if (!candidates.Contains(nob)) candidates.Add(nob);
            foreach (NetworkObject nob in candidates)
            {
                if (nob == null || nob.IsSpawned || nob.IsDeinitializing || nob.IsNested) continue;
                if (!_sceneObjects.Contains(nob)) _sceneObjects.Add(nob);
                nob.IsSceneObject = true;
                nob.SceneIndex = Scened.SceneManager.SceneObjects(nob.gameObject.scene).IndexOf(nob);
                Spawn(nob);
            }
        }

        // Observers -----------------------------------------------------------------------------

        /// <summary>A remote client observes a global object and the objects of the scenes it has loaded.</summary>
        private static bool Sees(NetworkConnection conn, NetworkObject nob)
        {
            string scene = nob.gameObject.scene.name;
            // Here, whether a client sees an object depends only on the scenes it loaded and the
            // global flag. FishNet also applies the observer conditions of its ObserverManager and
            // of each object's NetworkObserver.
            return conn.LoadedStartScenes && (nob.IsGlobal || scene == "DontDestroyOnLoad" || conn.Scenes.Contains(scene));
        }

        /// <summary>Sends a newly spawned object to each remote client that sees it.</summary>
        internal void RebuildObservers(NetworkObject nob)
        {
            foreach (NetworkConnection conn in Clients.Values)
                if (conn.Stream != null && Sees(conn, nob) && nob.Observers.Add(conn)) SendSpawn(conn, nob);
        }

        /// <summary>Sends a remote client each spawned object it has come to see, in spawn order.</summary>
        private void RebuildObservers(NetworkConnection conn)
        {
            foreach (NetworkObject nob in Spawned.OrderBy(p => p.Key).Select(p => p.Value).ToList())
                if (nob != null && Sees(conn, nob) && nob.Observers.Add(conn)) SendSpawn(conn, nob);
        }

        /// <summary>A spawn names the prefab (its place in the spawnable prefabs) or the scene object, the owner, the pose and every sync value.</summary>
        private void SendSpawn(NetworkConnection conn, NetworkObject nob)
        {
            if (!nob.IsSceneObject && nob.PrefabId == NetworkObject.UNSET_PREFABID_VALUE)
                Debug.LogWarning($"[FishNet] {nob.name} is neither a spawnable prefab nor a scene object; client {conn.ClientId} cannot spawn it.");
            Writer w = conn.Stream.Begin(PacketId.Spawn);
            w.WriteInt32(nob.ObjectId);
            w.WriteInt32(nob.IsSceneObject ? -1 : nob.PrefabId);
            w.WriteString(nob.gameObject.scene.name);
            w.WriteInt32(nob.IsSceneObject ? nob.SceneIndex : -1);
            w.WriteInt32(nob.OwnerId);
            w.WriteBoolean(nob.IsGlobal);
            w.WriteVector3(nob.transform.position);
            w.WriteQuaternion(nob.transform.rotation);
            w.WriteVector3(nob.transform.localScale);
            foreach (NetworkBehaviour nb in nob.Behaviours)
                foreach (SyncBase sync in nb.SyncTypes) sync.WriteFull(w);
            conn.Stream.End();
        }

        internal void SendDespawn(NetworkObject nob)
        {
            foreach (NetworkConnection conn in nob.Observers)
            {
                conn.Stream?.Begin(PacketId.Despawn).WriteInt32(nob.ObjectId);
                conn.Stream?.End();
            }
            nob.Observers.Clear();
        }

        /// <summary>One message about a sync type to each remote observer of its object: the caller writes the body of each.</summary>
        internal IEnumerable<Writer> SyncMessages(SyncBase sync, PacketId id)
        {
            NetworkBehaviour nb = sync.Behaviour;
            foreach (NetworkConnection conn in nb.NetworkObject.Observers.ToList())
            {
                if (conn.Stream == null) continue;
                Writer w = conn.Stream.Begin(id);
                w.WriteInt32(nb.ObjectId);
                w.WriteInt32(nb.BehaviourIndex);
                w.WriteInt32(sync.Index);
                yield return w;
                conn.Stream.End();
            }
        }

        internal void SyncVarDirty(SyncBase sync)
        {
            if (sync.Behaviour.NetworkObject.Observers.Count > 0 && !_dirty.Contains(sync)) _dirty.Add(sync);
        }

        /// <summary>Once a frame: the changed SyncVars' values and the tick, then the streams go to the transport.</summary>
        internal void Flush()
        {
            foreach (SyncBase sync in _dirty)
                if (sync.Behaviour != null && sync.Behaviour.IsServerInitialized)
                    foreach (Writer w in SyncMessages(sync, PacketId.SyncVar)) sync.WriteFull(w);
            _dirty.Clear();
            Transport t = NetworkManager.TransportManager.Transport;
            foreach (NetworkConnection conn in Clients.Values)
            {
                if (conn.Stream == null) continue;
                conn.Stream.Begin(PacketId.Tick).WriteUInt32(NetworkManager.TimeManager.Tick);
                conn.Stream.End();
                conn.Stream.Flush(t.GetMTU(0), segment => t.SendToClient((byte)Channel.Reliable, segment, conn.ClientId));
            }
        }

        /// <summary>Tells each remote client to load global scenes the server has loaded.</summary>
        internal void SendLoad(string[] names, ReplaceOption replace, string activeScene)
        {
            foreach (NetworkConnection conn in Clients.Values)
            {
                if (conn.Stream == null) continue;
                Writer w = conn.Stream.Begin(PacketId.LoadScenes);
                Scened.SceneManager.WriteLoad(w, names, replace, activeScene);
                conn.Stream.End();
            }
        }

        private void Transport_OnServerReceivedData(ServerReceivedDataArgs args)
        {
            if (!Clients.TryGetValue(args.ConnectionId, out NetworkConnection conn) || conn.Stream == null) return;
            conn.Stream.Receive(args.Data, (id, body) =>
            {
                var reader = new Reader(body, NetworkManager, true);
                if (id == PacketId.Rpc) NetworkRouting.Read(conn, reader);
                else if (id == PacketId.ScenesLoaded) ScenesLoaded(conn, reader);
            });
        }

        /// <summary>A remote client loaded scenes: it sees their objects now; the first report is its start scenes.</summary>
        private void ScenesLoaded(NetworkConnection conn, Reader reader)
        {
            conn.Scenes = new HashSet<string>(Scened.SceneManager.ReadNames(reader));
            bool first = !conn.LoadedStartScenes;
            conn.LoadedStartScenes = true;
            RebuildObservers(conn);
            if (first) NetworkManager.SceneManager.ClientLoadedStartScenes(conn, true);
        }

        private void Transport_OnRemoteConnectionState(RemoteConnectionStateArgs args)
        {
            int id = args.ConnectionId;
            if (args.ConnectionState == RemoteConnectionState.Started)
            {
                var conn = new NetworkConnection(NetworkManager, id)
                {
                    IsActive = true,
                    IsLocalClient = NetworkManager.TransportManager.Transport.IsLocalTransport(id),
                };
                Clients[id] = conn;
                OnRemoteConnectionState?.Invoke(conn, args);
                // A remote client is told its id and the global scenes; it reports when it has loaded them. The local
                // client reports it when its own connection starts.
                if (!conn.IsLocalClient)
                {
                    conn.Stream = new PeerStream();
                    Writer w = conn.Stream.Begin(PacketId.Welcome);
                    w.WriteInt32(id);
                    Scened.SceneManager.WriteLoad(w, NetworkManager.SceneManager.GlobalScenes, ReplaceOption.None, UnitySceneManager.GetActiveScene().name);
                    conn.Stream.End();
                }
                else if (NetworkManager.ClientManager.Started) NetworkManager.ClientManager.LocalClientReady();
            }
            else if (Clients.TryGetValue(id, out NetworkConnection conn))
            {
                conn.IsActive = false;
                conn.Stream = null;
                foreach (NetworkObject nob in Spawned.Values) if (nob != null) nob.Observers.Remove(conn);
                foreach (NetworkObject nob in new List<NetworkObject>(conn.Objects))
                    if (nob != null && nob.IsSpawned) Despawn(nob, DespawnType.Destroy);
                Clients.Remove(id);
                OnRemoteConnectionState?.Invoke(conn, args);
            }
        }

        public void Spawn(GameObject go, NetworkConnection ownerConnection = null, UnityScene scene = default)
        {
            NetworkObject nob = go != null ? go.GetComponent<NetworkObject>() : null;
            if (nob == null)
            {
                Debug.LogError($"[FishNet] {(go != null ? go.name : "null")} has no NetworkObject and cannot be spawned.");
                return;
            }
            Spawn(nob, ownerConnection, scene);
        }

        public void Spawn(NetworkObject nob, NetworkConnection ownerConnection = null, UnityScene scene = default)
        {
            if (!Started)
            {
                Debug.LogWarning("[FishNet] Cannot spawn an object while the server is not started.");
                return;
            }
            if (nob == null || nob.IsSpawned) return;
            if (scene.IsValid() && nob.transform.parent == null)
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(nob.gameObject, scene);
            // A global object lives in the DontDestroyOnLoad scene, so scene loads keep it.
            if (nob.IsGlobal && nob.transform.parent == null) UnityEngine.Object.DontDestroyOnLoad(nob.gameObject);
            if (!nob.gameObject.activeSelf) nob.gameObject.SetActive(true);
            // In this stub, object ids only count up and are never reused, whereas FishNet takes
            // them from a cache of free ids and recycles those of despawned objects.
            int id = _nextObjectId++;
            Spawned[id] = nob;
            nob.Spawned(NetworkManager, id, ownerConnection);
            foreach (NetworkObject child in nob.GetComponentsInChildren<NetworkObject>(true))
            {
                if (child == nob || child.IsSpawned) continue;
                int childId = _nextObjectId++;
                Spawned[childId] = child;
                child.Spawned(NetworkManager, childId, ownerConnection);
            }
        }

        public void Despawn(GameObject go, DespawnType? despawnType = null)
        {
            NetworkObject nob = go != null ? go.GetComponent<NetworkObject>() : null;
            if (nob != null) Despawn(nob, despawnType);
        }

        public void Despawn(NetworkObject nob, DespawnType? despawnType = null)
        {
            // In this stub, a null despawnType means Destroy, whereas FishNet falls back to the
            // object's own default despawn type. DespawnType.Pool only disables the object here,
            // where FishNet keeps it in its object pool for reuse.
            if (nob == null || !nob.IsSpawned) return;
            Spawned.Remove(nob.ObjectId);
            nob.Despawned();
            // Scene objects are disabled rather than destroyed, so that a later server start can spawn them again.
            if (!nob.IsSceneObject && (despawnType ?? DespawnType.Destroy) == DespawnType.Destroy) UnityEngine.Object.Destroy(nob.gameObject);
            else nob.gameObject.SetActive(false);
        }

        internal void Forget(NetworkObject nob)
        {
            if (nob.IsServerInitialized && Spawned.TryGetValue(nob.ObjectId, out NetworkObject found) && found == nob) Spawned.Remove(nob.ObjectId);
        }
    }
}

namespace FishNet.Managing.Client
{
    public sealed class ClientManager : MonoBehaviour
    {
        private static readonly NetworkConnection EmptyConnection = new NetworkConnection(null, NetworkConnection.UNSET_CLIENTID_VALUE);

        public NetworkManager NetworkManager { get; private set; }
        public bool Started { get; private set; }
        /// <summary>This client's own connection; an inactive one while not connected.</summary>
        public NetworkConnection Connection { get; private set; } = EmptyConnection;
        /// <summary>The clients this client knows of (on a host, the server's list).</summary>
        public Dictionary<int, NetworkConnection> Clients => NetworkManager != null ? NetworkManager.ServerManager.Clients : new Dictionary<int, NetworkConnection>();
        /// <summary>On a remote client, the objects the server spawned here, by ObjectId.</summary>
        public Dictionary<int, NetworkObject> Objects { get; } = new Dictionary<int, NetworkObject>();

        public event Action<ClientConnectionStateArgs> OnClientConnectionState;
        public event Action<RemoteConnectionStateArgs> OnRemoteConnectionState;

        /// <summary>A remote client's traffic with its server; null on a host's own client.</summary>
        private PeerStream _stream;
        /// <summary>The scene objects of the scenes this client loaded, by scene and build order, waiting for the server's spawn.</summary>
        private readonly Dictionary<(string, int), NetworkObject> _sceneObjects = new Dictionary<(string, int), NetworkObject>();
        private readonly Dictionary<int, NetworkConnection> _others = new Dictionary<int, NetworkConnection>();

        internal void InitializeOnce(NetworkManager manager)
        {
            NetworkManager = manager;
            Transport t = manager.TransportManager.Transport;
            t.OnClientConnectionState += Transport_OnClientConnectionState;
            t.OnClientReceivedData += args => _stream?.Receive(args.Data, Handle);
            manager.ServerManager.OnRemoteConnectionState += (conn, args) => OnRemoteConnectionState?.Invoke(args);
        }

        /// <summary>A connection named by the server: this client's own, or another client's as seen from here.</summary>
        internal NetworkConnection GetConnection(int clientId)
        {
            if (clientId < 0) return null;
            if (clientId == Connection.ClientId) return Connection;
            if (!_others.TryGetValue(clientId, out NetworkConnection conn))
                _others[clientId] = conn = new NetworkConnection(NetworkManager, clientId) { IsActive = true };
            return conn;
        }

        internal Writer Begin(PacketId id) => _stream?.Begin(id);
        internal void End() => _stream?.End();

        internal void Flush()
        {
            Transport t = NetworkManager.TransportManager.Transport;
            _stream?.Flush(t.GetMTU(0), segment => t.SendToServer((byte)Channel.Reliable, segment));
        }

        /// <summary>Tells the server which scenes are loaded here.</summary>
        internal void SendScenesLoaded()
        {
            if (_stream == null) return;
            var names = new List<string>();
            for (int i = 0; i < UnitySceneManager.sceneCount; i++) names.Add(UnitySceneManager.GetSceneAt(i).name);
            Scened.SceneManager.WriteLoad(_stream.Begin(PacketId.ScenesLoaded), names, ReplaceOption.None, "");
            _stream.End();
        }

        /// <summary>A remote client keeps a loaded scene's network objects aside, disabled, until the server spawns them.</summary>
        internal void RegisterSceneObjects(UnityScene scene)
        {
            if (_stream == null) return;
            List<NetworkObject> objects = Scened.SceneManager.SceneObjects(scene);
            for (int i = 0; i < objects.Count; i++)
            {
                objects[i].SceneIndex = i;
                objects[i].IsSceneObject = true;
                _sceneObjects[(scene.name, i)] = objects[i];
                objects[i].gameObject.SetActive(false);
            }
        }

        private void Handle(PacketId id, ArraySegment<byte> body)
        {
            var reader = new Reader(body, NetworkManager, false);
            switch (id)
            {
                case PacketId.Welcome:
                    Connection = new NetworkConnection(NetworkManager, reader.ReadInt32()) { IsActive = true };
                    NetworkManager.SceneManager.ClientLoad(reader);
                    break;
                case PacketId.LoadScenes:
                    NetworkManager.SceneManager.ClientLoad(reader);
                    break;
                case PacketId.Spawn:
                    ReadSpawn(reader);
                    break;
                case PacketId.Despawn:
                    if (Objects.TryGetValue(reader.ReadInt32(), out NetworkObject gone)) Despawn(gone);
                    break;
                case PacketId.SyncVar:
                case PacketId.SyncList:
                    if (Objects.TryGetValue(reader.ReadInt32(), out NetworkObject nob))
                        nob.Behaviours[reader.ReadInt32()].SyncTypes[reader.ReadInt32()].ReadChange(reader);
                    break;
                case PacketId.Rpc:
                    NetworkRouting.Read(null, reader);
                    break;
                case PacketId.Transform:
                    if (Objects.TryGetValue(reader.ReadInt32(), out NetworkObject moved))
                        moved.transform.SetPositionAndRotation(reader.ReadVector3(), reader.ReadQuaternion());
                    break;
                case PacketId.Tick:
                    NetworkManager.TimeManager.FollowServer(reader.ReadUInt32());
                    break;
            }
        }

        private void ReadSpawn(Reader reader)
        {
            int objectId = reader.ReadInt32();
            int prefabId = reader.ReadInt32();
            string sceneName = reader.ReadString();
            int sceneIndex = reader.ReadInt32();
            int ownerId = reader.ReadInt32();
            bool global = reader.ReadBoolean();
            Vector3 position = reader.ReadVector3();
            Quaternion rotation = reader.ReadQuaternion();
            Vector3 scale = reader.ReadVector3();
            NetworkObject nob;
            if (sceneIndex >= 0)
            {
                _sceneObjects.TryGetValue((sceneName, sceneIndex), out nob);
                if (nob != null)
                {
                    nob.transform.SetPositionAndRotation(position, rotation);
                    nob.gameObject.SetActive(true);
                }
            }
            else
            {
                NetworkObject prefab = NetworkManager.SpawnablePrefabs != null ? NetworkManager.SpawnablePrefabs.GetObject(false, prefabId) : null;
                nob = prefab != null ? UnityEngine.Object.Instantiate(prefab, position, rotation) : null;
                if (nob != null)
                {
                    nob.SetIsGlobal(global);
                    UnityScene scene = UnitySceneManager.GetSceneByName(sceneName);
                    if (global || !scene.IsValid()) UnityEngine.Object.DontDestroyOnLoad(nob.gameObject);
                    else UnitySceneManager.MoveGameObjectToScene(nob.gameObject, scene);
                }
            }
            if (nob == null)
            {
                Debug.LogWarning($"[FishNet] The server spawned object {objectId} ({(sceneIndex >= 0 ? "scene object " + sceneName + "#" + sceneIndex : "prefab " + prefabId)}), which this client does not have.");
                return;
            }
            nob.transform.localScale = scale;
            foreach (NetworkBehaviour nb in nob.Initialize(NetworkManager, objectId, GetConnection(ownerId)))
                foreach (SyncBase sync in nb.SyncTypes) sync.ReadFull(reader);
            Objects[objectId] = nob;
            nob.ClientSpawned();
        }

        private void Despawn(NetworkObject nob)
        {
            Objects.Remove(nob.ObjectId);
            nob.Despawned();
            if (nob.IsSceneObject) nob.gameObject.SetActive(false);
            else UnityEngine.Object.Destroy(nob.gameObject);
        }

        internal void Forget(NetworkObject nob)
        {
            if (!nob.IsServerInitialized && Objects.TryGetValue(nob.ObjectId, out NetworkObject found) && found == nob) Objects.Remove(nob.ObjectId);
        }

        public bool StartConnection() => NetworkManager.TransportManager.Transport.StartConnection(false);

        public bool StartConnection(string address)
        {
            NetworkManager.TransportManager.Transport.SetClientAddress(address);
            return StartConnection();
        }

        public bool StartConnection(string address, ushort port)
        {
            NetworkManager.TransportManager.Transport.SetPort(port);
            return StartConnection(address);
        }

        public bool StopConnection() => NetworkManager != null && NetworkManager.TransportManager.Transport.StopConnection(false);

        private void Transport_OnClientConnectionState(ClientConnectionStateArgs args)
        {
            bool wasStarted = Started;
            Started = args.ConnectionState == LocalConnectionState.Started;
            // Without a server of its own, this client talks to a remote server; it waits for its id.
            if (Started && !wasStarted && !NetworkManager.IsServerStarted) _stream = new PeerStream();
            if (wasStarted && !Started)
            {
                Connection = EmptyConnection;
                if (_stream != null)
                {
                    _stream = null;
                    foreach (NetworkObject nob in Objects.Values.ToList()) if (nob != null) Despawn(nob);
                    Objects.Clear();
                    _sceneObjects.Clear();
                    _others.Clear();
                    NetworkManager.SceneManager.ClientStopped();
                }
            }
            OnClientConnectionState?.Invoke(args);
            if (Started && !wasStarted) LocalClientReady();
        }

        /// <summary>On a host the client's connection is the server's connection to the local client; once both are up, the start scenes count as loaded.</summary>
        internal void LocalClientReady()
        {
            foreach (NetworkConnection conn in NetworkManager.ServerManager.Clients.Values)
            {
                if (!conn.IsLocalClient || conn.LoadedStartScenes) continue;
                Connection = conn;
                NetworkManager.SceneManager.ClientLoadedStartScenes(conn, true);
                NetworkManager.SceneManager.ClientLoadedStartScenes(conn, false);
                return;
            }
        }
    }
}
