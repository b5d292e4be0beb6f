// Stand-in for the code FishNet generates for RPC, replicate and reconcile methods: the build step (stubs/CodeGen) points each such method of the game at NetworkRouting.Call, which runs the original body where and how FishNet would; a call bound for another process is written for the transport (Send) and read back there (Read).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Transporting;
using FishNet.Object.Prediction;
using FishNet.Serializing;

namespace FishNet.Object
{
    public static class NetworkRouting
    {
        private sealed class Route
        {
            public Attribute Kind;
            public int State = -1;
        }

        private const ReplicateState TickedCreated = ReplicateState.Ticked | ReplicateState.Created;
        private static readonly Dictionary<MethodBase, Route> Routes = new Dictionary<MethodBase, Route>();

        /// <summary>Entered by each rewritten method, with its original body (logic) and its arguments.</summary>
        public static void Call(NetworkBehaviour nb, MethodBase logic, object[] args)
        {
            Route route = RouteOf(logic);
            NetworkObject nob = nb.NetworkObject;
            NetworkManager nm = nob != null && nob.IsSpawned ? nob.NetworkManager : null;
            if (nm == null)
            {
                Debug.LogWarning($"[FishNet] {Name(logic)} on {nb.name} was called while the object is not on the network; it does not run.");
                return;
            }
            switch (route.Kind)
            {
                case ServerRpcAttribute rpc:
                    if (!nm.IsClientStarted) { Debug.LogWarning("[FishNet] A ServerRpc needs the client to be started."); return; }
                    if (rpc.RunLocally && !nm.IsServerStarted) Run(nb, logic, args);
                    if (nm.IsServerStarted) Receive(nm.ClientManager.Connection, nb, logic, args);
                    else Send(nm, null, nb, logic, args);
                    return;
                case ObserversRpcAttribute rpc:
                    if (!nm.IsServerStarted) { Debug.LogWarning("[FishNet] An ObserversRpc needs the server to be started."); return; }
                    if (rpc.RunLocally) Run(nb, logic, args);
                    foreach (NetworkConnection observer in new List<NetworkConnection>(nm.ServerManager.Clients.Values))
                    {
                        if (rpc.ExcludeOwner && observer == nb.Owner) continue;
                        if (!observer.IsLocalClient) Send(nm, observer, nb, logic, args);
                        // The host's own client runs it, unless it is excluded or has run it already.
                        else if (!rpc.ExcludeServer && !rpc.RunLocally) Receive(null, nb, logic, args);
                    }
                    return;
                case ReplicateAttribute _:
                    uint tick = nm.TimeManager.Tick;
                    ReplicateState state = ReplicateState.Ticked;
                    if (nb.IsController)
                    {
                        // The controller's own data: the owner's, or the server's when there is no owner.
                        state = TickedCreated;
                        (args[0] as IReplicateData)?.SetTick(tick);
                        if (!nm.IsServerStarted)
                        {
                            nb.Replicated.Add((tick, logic, args));
                            if (nb.Replicated.Count > 1024) nb.Replicated.RemoveAt(0);
                            Send(nm, null, nb, logic, args);
                        }
                    }
                    // Anyone else's run takes the data that arrived for it, if any.
                    else if (nb.Arrived.Count > 0)
                    {
                        args[0] = nb.Arrived.Dequeue();
                        state = TickedCreated;
                    }
                    Run(nb, logic, args, route, state);
                    return;
                case ReconcileAttribute _:
                    // The server is always right: it never reconciles, it sends its state to the clients.
                    if (!nm.IsServerStarted) return;
                    (args[0] as IReconcileData)?.SetTick(nm.TimeManager.Tick);
                    foreach (NetworkConnection observer in nm.ServerManager.Clients.Values)
                        if (!observer.IsLocalClient) Send(nm, observer, nb, logic, args);
                    return;
            }
        }

        /// <summary>
        /// A call that reached this side: from the transport (sender is the client it came from; null from the server),
        /// or from the host's other half.
        /// </summary>
        public static void Receive(NetworkConnection sender, NetworkBehaviour nb, MethodBase logic, object[] args)
        {
            Route route = RouteOf(logic);
            switch (route.Kind)
            {
                case ServerRpcAttribute _:
                    if (!nb.IsServerInitialized) return;
                    if (nb.Owner != sender)
                    {
                        Debug.LogWarning($"[FishNet] ServerRpc {Name(logic)} refused: connection {sender?.ClientId} does not own {nb.name}.");
                        return;
                    }
                    Run(nb, logic, args);
                    return;
                case ReplicateAttribute _:
                    // A client's data reaches the server only from the object's owner.
                    if (sender == null || sender == nb.Owner) nb.Arrived.Enqueue(args[0]);
                    return;
                case ReconcileAttribute _:
                    // On a client: back to the server's state at its tick, then the controller's later data runs again.
                    if (nb.IsServerInitialized || !nb.IsClientInitialized) return;
                    Run(nb, logic, args);
                    uint tick = (args[0] as IReconcileData)?.GetTick() ?? 0;
                    nb.Replicated.RemoveAll(r => r.Tick <= tick);
                    foreach ((uint _, MethodBase replicate, object[] data) in nb.Replicated)
                        Run(nb, replicate, (object[])data.Clone(), RouteOf(replicate), TickedCreated | ReplicateState.Replayed);
                    return;
                default:
                    if (nb.IsClientInitialized) Run(nb, logic, args);
                    return;
            }
        }

        /// <summary>
        /// The transport's part: a call for the server (to is null) or for a remote client that observes the object,
        /// written as the object, the behaviour, the method and its arguments.
        /// </summary>
        private static void Send(NetworkManager nm, NetworkConnection to, NetworkBehaviour nb, MethodBase logic, object[] args)
        {
            Writer w;
            if (to == null) w = nm.ClientManager.Begin(PacketId.Rpc);
            else w = nb.NetworkObject.Observers.Contains(to) ? to.Stream?.Begin(PacketId.Rpc) : null;
            if (w == null) return;
            w.WriteInt32(nb.ObjectId);
            w.WriteInt32(nb.BehaviourIndex);
            w.WriteInt32(logic.MetadataToken);
            ParameterInfo[] parameters = logic.GetParameters();
            for (int i = 0; i < parameters.Length; i++) w.Write(args[i], parameters[i].ParameterType);
            if (to == null) nm.ClientManager.End();
            else to.Stream.End();
        }

        /// <summary>A call that came over the transport: from the client sender, or (sender null) from the server.</summary>
        internal static void Read(NetworkConnection sender, Reader r)
        {
            Dictionary<int, NetworkObject> objects = r.AsServer ? r.NetworkManager.ServerManager.Spawned : r.NetworkManager.ClientManager.Objects;
            if (!objects.TryGetValue(r.ReadInt32(), out NetworkObject nob) || nob == null) return;
            NetworkBehaviour nb = nob.Behaviours[r.ReadInt32()];
            MethodBase logic = nb.GetType().Module.ResolveMethod(r.ReadInt32());
            ParameterInfo[] parameters = logic.GetParameters();
            var args = new object[parameters.Length];
            for (int i = 0; i < args.Length; i++) args[i] = r.Read(parameters[i].ParameterType);
            Receive(sender, nb, logic, args);
        }

        private static void Run(NetworkBehaviour nb, MethodBase logic, object[] args) => logic.Invoke(nb, BindingFlags.DoNotWrapExceptions, null, args, null);

        private static void Run(NetworkBehaviour nb, MethodBase logic, object[] args, Route route, ReplicateState state)
        {
            if (route.State >= 0) args[route.State] = state;
            Run(nb, logic, args);
        }

        private static string Name(MethodBase logic) => logic.Name.Replace("___Logic", "");

        private static Route RouteOf(MethodBase logic)
        {
            if (Routes.TryGetValue(logic, out Route route)) return route;
            route = new Route();
            foreach (Attribute a in logic.GetCustomAttributes())
                if (a is ServerRpcAttribute || a is ObserversRpcAttribute || a is ReplicateAttribute || a is ReconcileAttribute)
                    route.Kind = a;
            ParameterInfo[] parameters = logic.GetParameters();
            route.State = Array.FindIndex(parameters, p => p.ParameterType == typeof(ReplicateState));
            return Routes[logic] = route;
        }
    }
}
