// Stand-in for FishNet's NetworkObject and NetworkBehaviour: spawning on the host runs the server and client callbacks of the object's behaviours at once, a remote client runs its own when the server's spawn reaches it; RPC, replicate and reconcile methods go through NetworkRouting (Routing.cs), as the build step routes them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Scened;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Object.Synchronizing;

namespace FishNet.Object
{
    /// <summary>
    /// FishNet's ServerRpc attribute also has RequireOwnership, true by default, and its
    /// ObserversRpc has BufferLast; this stub declares neither, so code that sets them does not
    /// build against it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RunLocally;
        public int DataLength = -1;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ObserversRpcAttribute : Attribute
    {
        public bool ExcludeOwner;
        public bool ExcludeServer;
        public bool RunLocally;
        public int DataLength = -1;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class TargetRpcAttribute : Attribute
    {
        public bool ExcludeServer;
        public bool RunLocally;
        public int DataLength = -1;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ReplicateAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ReconcileAttribute : Attribute
    {
    }

    public enum DespawnType : byte { Destroy = 0, Pool = 1 }

    [DisallowMultipleComponent]
    public sealed class NetworkObject : MonoBehaviour
    {
        public const ushort UNSET_PREFABID_VALUE = ushort.MaxValue;

        public int ObjectId { get; private set; } = -1;
        /// <summary>The prefab's place in the network manager's spawnable prefabs; a clone keeps it.</summary>
        public ushort PrefabId { get; internal set; } = UNSET_PREFABID_VALUE;
        /// <summary>A scene object's place among its scene's network objects, in build order.</summary>
        internal int SceneIndex { get; set; } = -1;
        /// <summary>The remote clients this server has sent the object to.</summary>
        public HashSet<NetworkConnection> Observers { get; private set; } = new HashSet<NetworkConnection>();
        /// <summary>The object's behaviours as they were when it spawned; messages name a behaviour by its place here.</summary>
        internal List<NetworkBehaviour> Behaviours { get; private set; } = new List<NetworkBehaviour>();
        public bool IsSpawned { get; private set; }
        public bool IsGlobal { get; private set; }
        public bool IsServerInitialized { get; private set; }
        public bool IsClientInitialized { get; private set; }
        public bool IsDeinitializing { get; private set; }
        /// <summary>Was in a loaded scene when the server spawned it, rather than instantiated and spawned by code.</summary>
        public bool IsSceneObject { get; internal set; }
        /// <summary>Under another NetworkObject, which spawns it with itself.</summary>
        internal bool IsNested => transform.parent != null && transform.parent.GetComponentInParent<NetworkObject>() != null;
        public NetworkManager NetworkManager { get; private set; }
        public NetworkConnection Owner { get; private set; }

        public bool IsServerStarted => NetworkManager != null && NetworkManager.IsServerStarted;
        public bool IsClientStarted => NetworkManager != null && NetworkManager.IsClientStarted;
        public bool IsHostStarted => IsServerStarted && IsClientStarted;
        public bool IsHostInitialized => IsServerInitialized && IsClientInitialized;
        public bool IsOffline => !IsServerStarted && !IsClientStarted;
        public int OwnerId => Owner != null && Owner.IsValid ? Owner.ClientId : NetworkConnection.UNSET_CLIENTID_VALUE;
        public bool IsOwner => Owner != null && Owner.IsValid && NetworkManager != null && Owner == NetworkManager.ClientManager.Connection;
        /// <summary>The owner controls the object; with no owner, the server does.</summary>
        public bool IsController => IsOwner || (IsServerInitialized && (Owner == null || !Owner.IsValid));
        public bool HasAuthority => IsController;
        public NetworkConnection LocalConnection => NetworkManager != null ? NetworkManager.ClientManager.Connection : null;
        public ServerManager ServerManager => NetworkManager?.ServerManager;
        public ClientManager ClientManager => NetworkManager?.ClientManager;
        public TimeManager TimeManager => NetworkManager?.TimeManager;
        public SceneManager SceneManager => NetworkManager?.SceneManager;

        /// <summary>The behaviours this object owns: those below it that no nearer NetworkObject holds.</summary>
        public List<NetworkBehaviour> NetworkBehaviours
        {
            get
            {
                var list = new List<NetworkBehaviour>();
                foreach (NetworkBehaviour nb in GetComponentsInChildren<NetworkBehaviour>(true))
                    if (nb.NetworkObject == this) list.Add(nb);
                return list;
            }
        }

        public void SetIsGlobal(bool value) { IsGlobal = value; }

        public void Despawn(DespawnType? despawnType = null)
        {
            if (IsSpawned && NetworkManager != null) NetworkManager.ServerManager.Despawn(this, despawnType);
        }

        public void Despawn(GameObject go, DespawnType? despawnType = null)
        {
            if (NetworkManager != null) NetworkManager.ServerManager.Despawn(go, despawnType);
        }

        public void Spawn(GameObject go, NetworkConnection ownerConnection = null)
        {
            if (NetworkManager != null) NetworkManager.ServerManager.Spawn(go, ownerConnection);
        }

        public void Spawn(NetworkObject nob, NetworkConnection ownerConnection = null)
        {
            if (NetworkManager != null) NetworkManager.ServerManager.Spawn(nob, ownerConnection);
        }

        /// <summary>
        /// This runs the ownership callbacks only in this process. FishNet also sends the change to
        /// the observers' clients, which then run OnOwnershipClient. Here Owner is set only by
        /// Initialize and by this method, which returns early unless the server is initialized, so
        /// a remote client keeps the owner it had at spawn.
        /// </summary>
        public void GiveOwnership(NetworkConnection newOwner)
        {
            if (!IsServerInitialized) return;
            NetworkConnection previous = Owner;
            if (previous == newOwner) return;
            if (previous != null) previous.Objects.Remove(this);
            Owner = newOwner;
            if (newOwner != null && newOwner.IsValid)
            {
                newOwner.Objects.Add(this);
                if (newOwner.FirstObject == null) newOwner.FirstObject = this;
            }
            List<NetworkBehaviour> behaviours = NetworkBehaviours;
            foreach (NetworkBehaviour nb in behaviours) Call(nb.OnOwnershipServer, previous);
            if (IsClientInitialized)
                foreach (NetworkBehaviour nb in behaviours) Call(nb.OnOwnershipClient, previous);
        }

        public void RemoveOwnership() => GiveOwnership(null);

        /// <summary>Takes the object onto the network before its callbacks run; its behaviours and their sync types are numbered.</summary>
        internal List<NetworkBehaviour> Initialize(NetworkManager manager, int objectId, NetworkConnection owner)
        {
            NetworkManager = manager;
            ObjectId = objectId;
            Owner = owner;
            if (owner != null && owner.IsValid)
            {
                owner.Objects.Add(this);
                if (owner.FirstObject == null) owner.FirstObject = this;
            }
            Observers = new HashSet<NetworkConnection>();
            Behaviours = NetworkBehaviours;
            for (int i = 0; i < Behaviours.Count; i++) Behaviours[i].InitializeNetwork(i);
            return Behaviours;
        }

        internal void Spawned(NetworkManager manager, int objectId, NetworkConnection owner)
        {
            List<NetworkBehaviour> behaviours = Initialize(manager, objectId, owner);
            IsSpawned = true;
            NetworkConnection none = null;

            IsServerInitialized = true;
            foreach (NetworkBehaviour nb in behaviours) nb.StartNetworkInternal();
            foreach (NetworkBehaviour nb in behaviours) Call(nb.OnStartNetwork);
            foreach (NetworkBehaviour nb in behaviours) Call(nb.OnStartServer);
            foreach (NetworkBehaviour nb in behaviours) Call(nb.OnOwnershipServer, none);
            manager.ServerManager.RebuildObservers(this);
            // OnSpawnServer runs for every connection in ServerManager.Clients, whether or not
            // that connection observes the object. FishNet calls it only for each connection that
            // becomes an observer.
            foreach (NetworkConnection observer in new List<NetworkConnection>(manager.ServerManager.Clients.Values))
                foreach (NetworkBehaviour nb in behaviours) Call(nb.OnSpawnServer, observer);

            if (manager.IsClientStarted)
            {
                IsClientInitialized = true;
                foreach (NetworkBehaviour nb in behaviours) Call(nb.OnStartClient);
                foreach (NetworkBehaviour nb in behaviours) Call(nb.OnOwnershipClient, none);
            }
        }

        /// <summary>A remote client's side of a spawn: Initialize ran and the sync values were read.</summary>
        internal void ClientSpawned()
        {
            IsSpawned = true;
            IsClientInitialized = true;
            NetworkConnection none = null;
            foreach (NetworkBehaviour nb in Behaviours) nb.StartNetworkInternal();
            foreach (NetworkBehaviour nb in Behaviours) Call(nb.OnStartNetwork);
            foreach (NetworkBehaviour nb in Behaviours) Call(nb.OnStartClient);
            foreach (NetworkBehaviour nb in Behaviours) Call(nb.OnOwnershipClient, none);
        }

        internal void Despawned()
        {
            if (!IsSpawned) return;
            IsDeinitializing = true;
            List<NetworkBehaviour> behaviours = Behaviours;
            if (NetworkManager != null && IsServerInitialized)
            {
                NetworkManager.ServerManager.SendDespawn(this);
                // OnDespawnServer likewise goes to every client connection rather than only to the
                // object's observers, as FishNet does.
                foreach (NetworkConnection observer in new List<NetworkConnection>(NetworkManager.ServerManager.Clients.Values))
                    foreach (NetworkBehaviour nb in behaviours) Call(nb.OnDespawnServer, observer);
            }
            if (IsClientInitialized)
                foreach (NetworkBehaviour nb in behaviours) Call(nb.OnStopClient);
            if (IsServerInitialized)
                foreach (NetworkBehaviour nb in behaviours) Call(nb.OnStopServer);
            foreach (NetworkBehaviour nb in behaviours) Call(nb.OnStopNetwork);
            foreach (NetworkBehaviour nb in behaviours) nb.StopNetworkInternal();
            if (Owner != null) Owner.Objects.Remove(this);
            IsSpawned = false;
            IsServerInitialized = false;
            IsClientInitialized = false;
            IsDeinitializing = false;
        }

        // Destroyed while spawned: the object leaves the network as FishNet does on destroy.
        private void OnDestroy()
        {
            if (!IsSpawned) return;
            NetworkManager?.ServerManager?.Forget(this);
            NetworkManager?.ClientManager?.Forget(this);
            Despawned();
        }

        /// <summary>
        /// Each callback is wrapped, so an exception is logged and the remaining behaviours'
        /// callbacks still run. FishNet calls them directly, so there a throwing callback stops the
        /// rest of that step.
        /// </summary>
        private static void Call(Action callback)
        {
            try { callback(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        private static void Call<T>(Action<T> callback, T arg)
        {
            try { callback(arg); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private NetworkObject _networkObject;
        /// <summary>Replicate data that arrived from another process, oldest first, and (on a client) the controller's own data kept to replay; new for each spawn.</summary>
        internal Queue<object> Arrived = new Queue<object>();
        internal List<(uint Tick, MethodBase Logic, object[] Args)> Replicated = new List<(uint, MethodBase, object[])>();
        /// <summary>This behaviour's place in its object's behaviours, and its SyncVar/SyncList fields in declaration order (base class first).</summary>
        internal int BehaviourIndex;
        internal List<SyncBase> SyncTypes = new List<SyncBase>();

        internal void InitializeNetwork(int index)
        {
            BehaviourIndex = index;
            Arrived = new Queue<object>();
            Replicated = new List<(uint, MethodBase, object[])>();
            SyncTypes = new List<SyncBase>();
            var types = new List<Type>();
            for (Type t = GetType(); t != typeof(NetworkBehaviour); t = t.BaseType) types.Insert(0, t);
            foreach (Type t in types)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).OrderBy(f => f.MetadataToken))
                    if (typeof(SyncBase).IsAssignableFrom(f.FieldType) && f.GetValue(this) is SyncBase sync)
                    {
                        sync.Behaviour = this;
                        sync.Index = SyncTypes.Count;
                        SyncTypes.Add(sync);
                    }
        }

        /// <summary>The nearest NetworkObject on this GameObject or above it.</summary>
        public NetworkObject NetworkObject
        {
            get
            {
                if (_networkObject != null) return _networkObject;
                for (Transform t = transform; t != null; t = t.parent)
                {
                    NetworkObject found = t.GetComponent<NetworkObject>();
                    if (found != null) return _networkObject = found;
                }
                return null;
            }
        }

        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public int ObjectId => NetworkObject != null ? NetworkObject.ObjectId : -1;
        public NetworkManager NetworkManager => NetworkObject?.NetworkManager;
        public ServerManager ServerManager => NetworkManager?.ServerManager;
        public ClientManager ClientManager => NetworkManager?.ClientManager;
        public TimeManager TimeManager => NetworkManager?.TimeManager;
        public SceneManager SceneManager => NetworkManager?.SceneManager;
        public NetworkConnection Owner => NetworkObject?.Owner;
        public int OwnerId => NetworkObject != null ? NetworkObject.OwnerId : NetworkConnection.UNSET_CLIENTID_VALUE;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsController => NetworkObject != null && NetworkObject.IsController;
        public bool HasAuthority => IsController;
        public NetworkConnection LocalConnection => NetworkObject?.LocalConnection;
        public bool IsServerInitialized => NetworkObject != null && NetworkObject.IsServerInitialized;
        public bool IsClientInitialized => NetworkObject != null && NetworkObject.IsClientInitialized;
        public bool IsServerStarted => NetworkObject != null && NetworkObject.IsServerStarted;
        public bool IsClientStarted => NetworkObject != null && NetworkObject.IsClientStarted;
        public bool IsHostStarted => NetworkObject != null && NetworkObject.IsHostStarted;
        public bool IsHostInitialized => NetworkObject != null && NetworkObject.IsHostInitialized;
        public bool IsOffline => NetworkObject == null || NetworkObject.IsOffline;
        public bool IsDeinitializing => NetworkObject != null && NetworkObject.IsDeinitializing;

        /// <summary>Unity's Awake; the game overrides it publicly.</summary>
        public virtual void Awake() { }

        public virtual void OnStartNetwork() { }
        public virtual void OnStopNetwork() { }
        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnOwnershipServer(NetworkConnection prevOwner) { }
        public virtual void OnOwnershipClient(NetworkConnection prevOwner) { }
        public virtual void OnSpawnServer(NetworkConnection connection) { }
        public virtual void OnDespawnServer(NetworkConnection connection) { }
        /// <summary>Called when the object's state should be sent for reconcile; the game overrides it.</summary>
        public virtual void CreateReconcile() { }

        internal virtual void StartNetworkInternal() { }
        internal virtual void StopNetworkInternal() { }

        public void GiveOwnership(NetworkConnection newOwner) => NetworkObject?.GiveOwnership(newOwner);
        public void RemoveOwnership() => NetworkObject?.RemoveOwnership();
        public void Despawn(DespawnType? despawnType = null) => NetworkObject?.Despawn(despawnType);
        public void Despawn(GameObject go, DespawnType? despawnType = null) => NetworkObject?.Despawn(go, despawnType);
        public void Despawn(NetworkObject nob, DespawnType? despawnType = null) { if (nob != null) nob.Despawn(despawnType); }
        public void Spawn(GameObject go, NetworkConnection ownerConnection = null) => NetworkObject?.Spawn(go, ownerConnection);
        public void Spawn(NetworkObject nob, NetworkConnection ownerConnection = null) => NetworkObject?.Spawn(nob, ownerConnection);
    }
}
