// Stand-in for FishNet's Multipass: one transport made of several; the server may run on any of them, the client on the one chosen with SetClientTransport. Connection ids are passed through unchanged.
using System;
using System.Collections.Generic;
using UnityEngine;
using FishNet.Managing;

namespace FishNet.Transporting.Multipass
{
    public class Multipass : Transport
    {
        [SerializeField] private List<Transport> _transports = new List<Transport>();

        /// <summary>The wrapped transports, by index. Left empty, it takes the other transports on its GameObject in order.</summary>
        public IList<Transport> Transports => _transports;
        public Transport ClientTransport { get; private set; }

        public override event Action<ClientConnectionStateArgs> OnClientConnectionState;
        public override event Action<ServerConnectionStateArgs> OnServerConnectionState;
        public override event Action<RemoteConnectionStateArgs> OnRemoteConnectionState;
        public override event Action<ClientReceivedDataArgs> OnClientReceivedData;
        public override event Action<ServerReceivedDataArgs> OnServerReceivedData;

        public override void Initialize(NetworkManager networkManager, int transportIndex)
        {
            base.Initialize(networkManager, transportIndex);
            if (_transports.Count == 0)
                foreach (var t in GetComponents<Transport>())
                    if (t != this) _transports.Add(t);
            for (int i = 0; i < _transports.Count; i++)
            {
                Transport t = _transports[i];
                t.Initialize(networkManager, i);
                t.OnClientConnectionState += a => { if (t == ClientTransport) HandleClientConnectionState(a); };
                t.OnServerConnectionState += HandleServerConnectionState;
                t.OnRemoteConnectionState += HandleRemoteConnectionState;
                t.OnClientReceivedData += a => { if (t == ClientTransport) HandleClientReceivedDataArgs(a); };
                t.OnServerReceivedData += HandleServerReceivedDataArgs;
            }
        }

        public T GetTransport<T>() where T : Transport
        {
            foreach (Transport t in _transports)
                if (t is T found) return found;
            return null;
        }

        public void SetClientTransport<T>() where T : Transport => ClientTransport = GetTransport<T>();
        public void SetClientTransport(Type type)
        {
            foreach (Transport t in _transports)
                if (type.IsInstanceOfType(t)) { ClientTransport = t; return; }
        }
        public void SetClientTransport(Transport transport) { ClientTransport = transport; }

        private Transport At(int index) => index >= 0 && index < _transports.Count ? _transports[index] : null;

        /// <summary>Starts the server on every transport; the client on the client transport.</summary>
        public override bool StartConnection(bool server)
        {
            if (!server) return ClientTransport != null && ClientTransport.StartConnection(false);
            bool any = false;
            foreach (Transport t in _transports) any |= t.StartConnection(true);
            return any;
        }

        public bool StartConnection(bool asServer, int index)
        {
            if (!asServer) return StartConnection(false);
            Transport t = At(index);
            return t != null && t.StartConnection(true);
        }

        public override bool StopConnection(bool server)
        {
            if (!server) return ClientTransport != null && ClientTransport.StopConnection(false);
            bool any = false;
            foreach (Transport t in _transports) any |= t.StopConnection(true);
            return any;
        }

        public bool StopConnection(bool asServer, int index)
        {
            if (!asServer) return StopConnection(false);
            Transport t = At(index);
            return t != null && t.StopConnection(true);
        }

        public override bool StopConnection(int connectionId, bool immediately)
        {
            // FishNet's Multipass gives each connection its own id and keeps a map back to the
            // owning transport and that transport's id. This stub has no such map: it asks every
            // transport in list order and uses the first one that reports the id as Started. If
            // the same id is live on two transports, the later one is never reached, here and in
            // every other lookup by connection id below.
            foreach (Transport t in _transports)
                if (t.GetConnectionState(connectionId) == RemoteConnectionState.Started)
                    return t.StopConnection(connectionId, immediately);
            return false;
        }

        public override void Shutdown()
        {
            foreach (Transport t in _transports) t.Shutdown();
        }

        public override LocalConnectionState GetConnectionState(bool server)
        {
            if (!server) return ClientTransport != null ? ClientTransport.GetConnectionState(false) : LocalConnectionState.Stopped;
            LocalConnectionState best = LocalConnectionState.Stopped;
            foreach (Transport t in _transports)
            {
                LocalConnectionState s = t.GetConnectionState(true);
                if (s == LocalConnectionState.Started) return s;
                if (s != LocalConnectionState.Stopped) best = s;
            }
            return best;
        }

        public LocalConnectionState GetConnectionState(bool server, int index)
        {
            Transport t = At(index);
            return t != null ? t.GetConnectionState(server) : LocalConnectionState.Stopped;
        }

        public override RemoteConnectionState GetConnectionState(int connectionId)
        {
            foreach (Transport t in _transports)
                if (t.GetConnectionState(connectionId) == RemoteConnectionState.Started) return RemoteConnectionState.Started;
            return RemoteConnectionState.Stopped;
        }

        public override bool IsLocalTransport(int connectionId)
        {
            foreach (Transport t in _transports)
                if (t.GetConnectionState(connectionId) == RemoteConnectionState.Started) return t.IsLocalTransport(connectionId);
            return false;
        }

        public override string GetConnectionAddress(int connectionId)
        {
            foreach (Transport t in _transports)
                if (t.GetConnectionState(connectionId) == RemoteConnectionState.Started) return t.GetConnectionAddress(connectionId);
            return string.Empty;
        }

        public override int GetMTU(byte channel)
        {
            int mtu = int.MaxValue;
            foreach (Transport t in _transports) mtu = Math.Min(mtu, t.GetMTU(channel));
            return mtu == int.MaxValue ? 0 : mtu;
        }

        public override int GetMaximumClients()
        {
            int total = 0;
            foreach (Transport t in _transports) total += t.GetMaximumClients();
            return total;
        }

        public override void SetMaximumClients(int value)
        {
            foreach (Transport t in _transports) t.SetMaximumClients(value);
        }

        public override void HandleClientConnectionState(ClientConnectionStateArgs a) => OnClientConnectionState?.Invoke(a);
        public override void HandleServerConnectionState(ServerConnectionStateArgs a) => OnServerConnectionState?.Invoke(a);
        public override void HandleRemoteConnectionState(RemoteConnectionStateArgs a) => OnRemoteConnectionState?.Invoke(a);
        public override void HandleClientReceivedDataArgs(ClientReceivedDataArgs a) => OnClientReceivedData?.Invoke(a);
        public override void HandleServerReceivedDataArgs(ServerReceivedDataArgs a) => OnServerReceivedData?.Invoke(a);

        public override void SendToServer(byte channelId, ArraySegment<byte> segment) => ClientTransport?.SendToServer(channelId, segment);

        public override void SendToClient(byte channelId, ArraySegment<byte> segment, int connectionId)
        {
            foreach (Transport t in _transports)
                if (t.GetConnectionState(connectionId) == RemoteConnectionState.Started) { t.SendToClient(channelId, segment, connectionId); return; }
        }

        public override void IterateIncoming(bool server)
        {
            if (server) foreach (Transport t in _transports) t.IterateIncoming(true);
            else ClientTransport?.IterateIncoming(false);
        }

        public override void IterateOutgoing(bool server)
        {
            if (server) foreach (Transport t in _transports) t.IterateOutgoing(true);
            else ClientTransport?.IterateOutgoing(false);
        }
    }
}
