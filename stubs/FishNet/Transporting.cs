// Stand-in for FishNet: the transport layer's types; Transport is the base a transport overrides, the NetworkManager drives it each frame.
using System;
using UnityEngine;
using FishNet.Managing;

namespace FishNet.Transporting
{
    public enum Channel : byte { Reliable = 0, Unreliable = 1 }
    public enum LocalConnectionState : byte { Stopped = 0, Starting = 1, Started = 2, Stopping = 3 }
    public enum RemoteConnectionState : byte { Stopped = 0, Started = 2 }
    public enum IPAddressType { IPv4 = 0, IPv6 = 1 }

    public struct ClientConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;
        public int TransportIndex;
        public ClientConnectionStateArgs(LocalConnectionState connectionState, int transportIndex)
        {
            ConnectionState = connectionState;
            TransportIndex = transportIndex;
        }
    }

    public struct ServerConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;
        public int TransportIndex;
        public ServerConnectionStateArgs(LocalConnectionState connectionState, int transportIndex)
        {
            ConnectionState = connectionState;
            TransportIndex = transportIndex;
        }
    }

    public struct RemoteConnectionStateArgs
    {
        public RemoteConnectionState ConnectionState;
        public int ConnectionId;
        public int TransportIndex;
        public RemoteConnectionStateArgs(RemoteConnectionState connectionState, int connectionId, int transportIndex)
        {
            ConnectionState = connectionState;
            ConnectionId = connectionId;
            TransportIndex = transportIndex;
        }
    }

    public struct ClientReceivedDataArgs
    {
        public ArraySegment<byte> Data;
        public Channel Channel;
        public int TransportIndex;
        public ClientReceivedDataArgs(ArraySegment<byte> data, Channel channel, int transportIndex)
        {
            Data = data;
            Channel = channel;
            TransportIndex = transportIndex;
        }
    }

    public struct ServerReceivedDataArgs
    {
        public ArraySegment<byte> Data;
        public Channel Channel;
        public int ConnectionId;
        public int TransportIndex;
        public ServerReceivedDataArgs(ArraySegment<byte> data, Channel channel, int connectionId, int transportIndex)
        {
            Data = data;
            Channel = channel;
            ConnectionId = connectionId;
            TransportIndex = transportIndex;
        }
    }

    public abstract class Transport : MonoBehaviour
    {
        public NetworkManager NetworkManager { get; private set; }
        /// <summary>This transport's index inside a Multipass (0 when it stands alone).</summary>
        public int Index { get; private set; }

        public virtual void Initialize(NetworkManager networkManager, int transportIndex)
        {
            NetworkManager = networkManager;
            Index = transportIndex;
        }

        public abstract event Action<ClientConnectionStateArgs> OnClientConnectionState;
        public abstract event Action<ServerConnectionStateArgs> OnServerConnectionState;
        public abstract event Action<RemoteConnectionStateArgs> OnRemoteConnectionState;
        public abstract event Action<ClientReceivedDataArgs> OnClientReceivedData;
        public abstract event Action<ServerReceivedDataArgs> OnServerReceivedData;

        public abstract string GetConnectionAddress(int connectionId);
        public abstract LocalConnectionState GetConnectionState(bool server);
        public abstract RemoteConnectionState GetConnectionState(int connectionId);
        public virtual bool IsLocalTransport(int connectionId) => false;
        public abstract int GetMTU(byte channel);
        public abstract int GetMaximumClients();
        public abstract void SetMaximumClients(int value);

        public abstract void HandleClientConnectionState(ClientConnectionStateArgs connectionStateArgs);
        public abstract void HandleServerConnectionState(ServerConnectionStateArgs connectionStateArgs);
        public abstract void HandleRemoteConnectionState(RemoteConnectionStateArgs connectionStateArgs);
        public abstract void HandleClientReceivedDataArgs(ClientReceivedDataArgs receivedDataArgs);
        public abstract void HandleServerReceivedDataArgs(ServerReceivedDataArgs receivedDataArgs);

        public abstract bool StartConnection(bool server);
        public abstract bool StopConnection(bool server);
        public abstract bool StopConnection(int connectionId, bool immediately);
        public abstract void Shutdown();

        public abstract void SendToServer(byte channelId, ArraySegment<byte> segment);
        public abstract void SendToClient(byte channelId, ArraySegment<byte> segment, int connectionId);
        public abstract void IterateIncoming(bool server);
        public abstract void IterateOutgoing(bool server);

        // Addressing: kept as set; an in-memory transport has no socket to bind.
        private string _clientAddress = "localhost";
        private string _serverBindAddress = string.Empty;
        private ushort _port = 7770;

        public virtual void SetClientAddress(string address) { _clientAddress = address; }
        public virtual void SetServerBindAddress(string address, IPAddressType addressType) { _serverBindAddress = address; }
        public virtual void SetPort(ushort port) { _port = port; }
    }
}
