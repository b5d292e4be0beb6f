// Stand-in for FishNet's NetworkManager: it holds the managers and the spawnable prefabs, drives the transport every frame (incoming, ticks, outgoing) and hands connection changes to the server and client managers.
using System.Collections.Generic;
using UnityEngine;
using FishNet.Managing.Client;
using FishNet.Managing.Object;
using FishNet.Managing.Scened;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Managing.Transporting;
using FishNet.Object;

namespace FishNet.Managing
{
    [DefaultExecutionOrder(-1000)]
    public sealed class NetworkManager : MonoBehaviour
    {
        private static readonly List<NetworkManager> _instances = new List<NetworkManager>();
        public static IReadOnlyList<NetworkManager> Instances => _instances;

        public bool Initialized { get; private set; }
        public ServerManager ServerManager { get; private set; }
        public ClientManager ClientManager { get; private set; }
        public TimeManager TimeManager { get; private set; }
        public SceneManager SceneManager { get; private set; }
        public TransportManager TransportManager { get; private set; }

        [SerializeField] private PrefabObjects _spawnablePrefabs;
        /// <summary>The prefabs this network spawns, named on the wire by their place in the list.</summary>
        public PrefabObjects SpawnablePrefabs
        {
            get => _spawnablePrefabs;
            set => _spawnablePrefabs = value;
        }

        public bool IsServerStarted => ServerManager != null && ServerManager.Started;
        public bool IsClientStarted => ClientManager != null && ClientManager.Started;
        public bool IsHostStarted => IsServerStarted && IsClientStarted;
        public bool IsOffline => !IsServerStarted && !IsClientStarted;

        static NetworkManager()
        {
            StandInPlayer.OnReset += () => _instances.Clear();
        }

        private T Manager<T>() where T : UnityEngine.Component
        {
            T found = GetComponent<T>();
            return found != null ? found : gameObject.AddComponent<T>();
        }

        private void Awake()
        {
            if (Initialized) return;
            if (!_instances.Contains(this)) _instances.Add(this);
            TransportManager = Manager<TransportManager>();
            TimeManager = Manager<TimeManager>();
            ServerManager = Manager<ServerManager>();
            ClientManager = Manager<ClientManager>();
            SceneManager = Manager<SceneManager>();
            if (!TransportManager.InitializeOnce(this))
            {
                Debug.LogError("[FishNet] NetworkManager has no Transport; it cannot initialize.");
                return;
            }
            TimeManager.InitializeOnce(this);
            ServerManager.InitializeOnce(this);
            ClientManager.InitializeOnce(this);
            SceneManager.InitializeOnce(this);
            Initialized = true;
        }

        private void Update()
        {
            if (!Initialized) return;
            TransportManager.Transport.IterateIncoming(true);
            TransportManager.Transport.IterateIncoming(false);
            TimeManager.FrameUpdate();
        }

        private void FixedUpdate()
        {
            if (Initialized) TimeManager.RaiseFixedUpdate();
        }

        private void LateUpdate()
        {
            if (!Initialized) return;
            TimeManager.RaiseLateUpdate();
            if (IsServerStarted) ServerManager.Flush();
            ClientManager.Flush();
            TransportManager.Transport.IterateOutgoing(true);
            TransportManager.Transport.IterateOutgoing(false);
        }

        private void OnDestroy()
        {
            _instances.Remove(this);
            if (Initialized)
            {
                ClientManager.StopConnection();
                ServerManager.StopConnection(true);
                TransportManager.Transport.Shutdown();
            }
        }
    }
}

namespace FishNet.Managing.Object
{
    /// <summary>The network's spawnable prefabs, each numbered by its place as it is added.</summary>
    public abstract class PrefabObjects : ScriptableObject
    {
        private readonly List<NetworkObject> _prefabs = new List<NetworkObject>();

        public NetworkObject GetObject(bool asServer, int id) => id >= 0 && id < _prefabs.Count ? _prefabs[id] : null;

        public void AddObject(NetworkObject networkObject)
        {
            networkObject.PrefabId = (ushort)_prefabs.Count;
            _prefabs.Add(networkObject);
        }
    }

    public sealed class DefaultPrefabObjects : PrefabObjects { }
}

namespace FishNet.Managing.Transporting
{
    using FishNet.Transporting;

    public sealed class TransportManager : MonoBehaviour
    {
        [SerializeField] private Transport _transport;

        /// <summary>The transport the network uses; left unset, the first Transport on the GameObject (a Multipass when there is one).</summary>
        public Transport Transport
        {
            get => _transport;
            set => _transport = value;
        }

        internal bool InitializeOnce(NetworkManager manager)
        {
            if (_transport == null)
            {
                _transport = GetComponent<FishNet.Transporting.Multipass.Multipass>();
                if (_transport == null) _transport = GetComponent<Transport>();
            }
            // A missing transport makes initialization fail here, and NetworkManager logs an error
            // and stays uninitialized. In FishNet, a TransportManager with no Transport instead
            // adds a Tugboat component and carries on.
            if (_transport == null) return false;
            _transport.Initialize(manager, 0);
            return true;
        }

        public T GetTransport<T>() where T : Transport
        {
            if (_transport is T self) return self;
            if (_transport is FishNet.Transporting.Multipass.Multipass mp) return mp.GetTransport<T>();
            return null;
        }

        public Transport GetTransport(int index)
        {
            if (_transport is FishNet.Transporting.Multipass.Multipass mp)
                return index >= 0 && index < mp.Transports.Count ? mp.Transports[index] : null;
            return index == 0 ? _transport : null;
        }
    }
}

namespace FishNet
{
    using FishNet.Managing;

    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager => NetworkManager.Instances.Count > 0 ? NetworkManager.Instances[0] : null;
        public static FishNet.Managing.Server.ServerManager ServerManager => NetworkManager?.ServerManager;
        public static FishNet.Managing.Client.ClientManager ClientManager => NetworkManager?.ClientManager;
        public static FishNet.Managing.Timing.TimeManager TimeManager => NetworkManager?.TimeManager;
        public static FishNet.Managing.Scened.SceneManager SceneManager => NetworkManager?.SceneManager;
        public static FishNet.Managing.Transporting.TransportManager TransportManager => NetworkManager?.TransportManager;
        public static bool IsServerStarted => NetworkManager != null && NetworkManager.IsServerStarted;
        public static bool IsClientStarted => NetworkManager != null && NetworkManager.IsClientStarted;
        public static bool IsHostStarted => NetworkManager != null && NetworkManager.IsHostStarted;
        public static bool IsOffline => NetworkManager == null || NetworkManager.IsOffline;
    }
}
