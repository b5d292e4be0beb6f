// Stand-in for FishySteamworks (a FishNet transport over Steam networking): the Steam client is not running here, so it never starts.
using System;
using FishNet.Transporting;
using UnityEngine;

namespace FishySteamworks
{
    public class FishySteamworks : Transport
    {
        [SerializeField] private int _maximumClients = 4;

        public override event Action<ClientConnectionStateArgs> OnClientConnectionState;
        public override event Action<ServerConnectionStateArgs> OnServerConnectionState;
        public override event Action<RemoteConnectionStateArgs> OnRemoteConnectionState;
        public override event Action<ClientReceivedDataArgs> OnClientReceivedData;
        public override event Action<ServerReceivedDataArgs> OnServerReceivedData;

        public override string GetConnectionAddress(int connectionId) => string.Empty;
        public override LocalConnectionState GetConnectionState(bool server) => LocalConnectionState.Stopped;
        public override RemoteConnectionState GetConnectionState(int connectionId) => RemoteConnectionState.Stopped;
        public override int GetMTU(byte channel) => 1200;
        public override int GetMaximumClients() => _maximumClients;
        public override void SetMaximumClients(int value) { _maximumClients = value; }

        public override void HandleClientConnectionState(ClientConnectionStateArgs a) => OnClientConnectionState?.Invoke(a);
        public override void HandleServerConnectionState(ServerConnectionStateArgs a) => OnServerConnectionState?.Invoke(a);
        public override void HandleRemoteConnectionState(RemoteConnectionStateArgs a) => OnRemoteConnectionState?.Invoke(a);
        public override void HandleClientReceivedDataArgs(ClientReceivedDataArgs a) => OnClientReceivedData?.Invoke(a);
        public override void HandleServerReceivedDataArgs(ServerReceivedDataArgs a) => OnServerReceivedData?.Invoke(a);

        /// <summary>
        /// Always logs a warning and returns false, raising no connection-state event, where the
        /// real transport starts a Steam server or client.
        /// </summary>
        public override bool StartConnection(bool server)
        {
            Debug.LogWarning("[FishySteamworks] Steam is not running; the Steam transport cannot start.");
            return false;
        }

        public override bool StopConnection(bool server) => false;
        public override bool StopConnection(int connectionId, bool immediately) => false;
        public override void Shutdown() { }
        /// <summary>
        /// Sends discard the segment here, where the real transport passes it to Steam networking.
        /// </summary>
        public override void SendToServer(byte channelId, ArraySegment<byte> segment) { }
        public override void SendToClient(byte channelId, ArraySegment<byte> segment, int connectionId) { }
        public override void IterateIncoming(bool server) { }
        public override void IterateOutgoing(bool server) { }
    }
}
