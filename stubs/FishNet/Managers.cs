// Stand-in for FishNet's ServerManager, ClientManager and NetworkConnection: host in one process; connection states come from the transport, spawning runs the network callbacks on the objects at once.
using System;
using System.Collections.Generic;
using UnityEngine;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using UnityScene = UnityEngine.SceneManagement.Scene;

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

        internal void InitializeOnce(NetworkManager manager)
        {
            NetworkManager = manager;
            Transport t = manager.TransportManager.Transport;
            t.OnServerConnectionState += Transport_OnServerConnectionState;
            t.OnRemoteConnectionState += Transport_OnRemoteConnectionState;
        }

        public bool StartConnection() => NetworkManager.TransportManager.Transport.StartConnection(true);

        public bool StartConnection(ushort port)
        {
            NetworkManager.TransportManager.Transport.SetPort(port);
            return StartConnection();
        }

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
                if (nob == null || nob.IsSpawned || nob.IsDeinitializing) continue;
                Transform parent = nob.transform.parent;
                if (parent != null && parent.GetComponentInParent<NetworkObject>() != null) continue;
                if (!_sceneObjects.Contains(nob)) _sceneObjects.Add(nob);
                nob.IsSceneObject = true;
                Spawn(nob);
            }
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
                // A remote client has the global scenes loaded once it is connected; the local client reports it when its own connection starts.
                if (!conn.IsLocalClient) NetworkManager.SceneManager.ClientLoadedStartScenes(conn, true);
                else if (NetworkManager.ClientManager.Started) NetworkManager.ClientManager.LocalClientReady();
            }
            else if (Clients.TryGetValue(id, out NetworkConnection conn))
            {
                conn.IsActive = false;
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
            if (nob == null || !nob.IsSpawned) return;
            Spawned.Remove(nob.ObjectId);
            nob.Despawned();
            // Scene objects are disabled rather than destroyed, so that a later server start can spawn them again.
            if (!nob.IsSceneObject && (despawnType ?? DespawnType.Destroy) == DespawnType.Destroy) UnityEngine.Object.Destroy(nob.gameObject);
            else nob.gameObject.SetActive(false);
        }

        internal void Forget(NetworkObject nob)
        {
            if (Spawned.TryGetValue(nob.ObjectId, out NetworkObject found) && found == nob) Spawned.Remove(nob.ObjectId);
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

        public event Action<ClientConnectionStateArgs> OnClientConnectionState;
        public event Action<RemoteConnectionStateArgs> OnRemoteConnectionState;

        internal void InitializeOnce(NetworkManager manager)
        {
            NetworkManager = manager;
            Transport t = manager.TransportManager.Transport;
            t.OnClientConnectionState += Transport_OnClientConnectionState;
            manager.ServerManager.OnRemoteConnectionState += (conn, args) => OnRemoteConnectionState?.Invoke(args);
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
            if (wasStarted && !Started) Connection = EmptyConnection;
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
