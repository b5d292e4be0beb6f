/*
 * Carries FishNet traffic either inside one process or through a StudyOnlineLink relay. A host
 * runs the server and its own client as connection 0, passing packets through the in-memory
 * toServer and toClient queues. Guests and remote peers exchange framed byte arrays over the link,
 * and control messages from the link become connection-state changes. State changes are not
 * applied at once but queued as actions in serverEvents or clientEvents. IterateIncoming runs
 * those actions before delivering queued packets, so FishNet sees them during its own iteration.
 * Received bytes live in pooled arrays until IterateIncoming or Clear returns them.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using FishNet.Transporting;

public sealed class StudyMemoryTransport : Transport
{
    private readonly Queue<Packet> toServer = new Queue<Packet>();
    private readonly Queue<Packet> toClient = new Queue<Packet>();
    private readonly Queue<Action> serverEvents = new Queue<Action>();
    private readonly Queue<Action> clientEvents = new Queue<Action>();
    private LocalConnectionState serverState = LocalConnectionState.Stopped;
    private LocalConnectionState clientState = LocalConnectionState.Stopped;
    /// <summary>
    /// True while the host's own client is connected to the server as connection 0; it gates local
    /// traffic in both directions.
    /// </summary>
    private bool remote;
    /// <summary>
    /// Slots of remote peers the server has announced as connected; the set keeps a duplicate
    /// peer_connect from raising a second start.
    /// </summary>
    private readonly HashSet<int> peers = new HashSet<int>();
    private StudyOnlineLink link;

    /// <summary>
    /// A queued payload whose bytes array is rented and may be longer than the data, so count holds
    /// the real length.
    /// </summary>
    private struct Packet
    {
        public byte[] bytes;
        public int id, count;
        public Channel channel;
    }

    private void Bind()
    {
        // Binds only once, and not at all while no link is active, so link stays null for purely
        // local play.
        if (link || !StudyOnlineLink.Active) return;
        link = StudyOnlineLink.Instance;
        link.Control += Message;
        link.Data += Frame;
    }
    private void Message(StudyOnlineLink.Message message)
    {
        // A guest may start before the host is ready; StartConnection sends connect only when
        // HostReady is set, and this line covers the other order.
        if (message.type == "host_ready" && StudyOnlineLink.Guest) link.Send(new StudyOnlineLink.Message { type = "connect" });
        if (message.type == "connected" && StudyOnlineLink.Guest)
            clientEvents.Enqueue(delegate { clientState = LocalConnectionState.Started; HandleClientConnectionState(new ClientConnectionStateArgs(clientState, Index)); });
        // Peer joins are ignored unless the server is fully started.
        if (message.type == "peer_connect" && serverState == LocalConnectionState.Started)
            serverEvents.Enqueue(delegate { if (peers.Add(message.slot)) HandleRemoteConnectionState(new RemoteConnectionStateArgs(RemoteConnectionState.Started, message.slot, Index)); });
        if (message.type == "peer_left")
            serverEvents.Enqueue(delegate { if (peers.Remove(message.slot)) HandleRemoteConnectionState(new RemoteConnectionStateArgs(RemoteConnectionState.Stopped, message.slot, Index)); });
        // Losing the host ends the guest's client, and this also runs through the queue like other
        // state changes.
        if (message.type == "host_left" || message.type == "closed")
            clientEvents.Enqueue(delegate { StopConnection(false); });
    }
    private void Frame(byte[] raw)
    {
        // Frame layout is channel in byte 0, sender slot little-endian in bytes 1-2, and payload
        // from byte 3, so frames without a payload byte are dropped. For example, bytes 1, 0x05,
        // 0x01 give channel 1 and id 5 | 256 = 261.
        if (raw.Length < 4) return;
        int id = raw[1] | (raw[2] << 8);
        // When this side is serving, frames come from peers and keep their slot; otherwise they
        // are for this guest's client and the slot is discarded.
        if (serverState == LocalConnectionState.Started)
            Enqueue(toServer, raw[0], new ArraySegment<byte>(raw, 3, raw.Length - 3), id);
        else Enqueue(toClient, raw[0], new ArraySegment<byte>(raw, 3, raw.Length - 3));
    }

    public override event Action<ClientConnectionStateArgs> OnClientConnectionState;
    public override event Action<ServerConnectionStateArgs> OnServerConnectionState;
    public override event Action<RemoteConnectionStateArgs> OnRemoteConnectionState;
    public override event Action<ClientReceivedDataArgs> OnClientReceivedData;
    public override event Action<ServerReceivedDataArgs> OnServerReceivedData;

    public override string GetConnectionAddress(int id) { return "slot:" + id; }
    public override LocalConnectionState GetConnectionState(bool server) { return server ? serverState : clientState; }
    /// <summary>
    /// Connection 0 is the host's own client and counts only while remote is set; any other id
    /// counts while it is in peers.
    /// </summary>
    public override RemoteConnectionState GetConnectionState(int id) { return (id == 0 && remote) || peers.Contains(id) ? RemoteConnectionState.Started : RemoteConnectionState.Stopped; }
    /// <summary>
    /// Connection 0 is local only on the host, because a guest has no local connection.
    /// </summary>
    public override bool IsLocalTransport(int id) { return id == 0 && !StudyOnlineLink.Guest; }
    /// <summary>
    /// These limits are fixed values, and SetMaximumClients leaves them unchanged.
    /// </summary>
    public override int GetMTU(byte channel) { return 1200; }
    public override int GetMaximumClients() { return 50; }
    public override void SetMaximumClients(int value) { }
    public override void HandleClientConnectionState(ClientConnectionStateArgs args) { if (OnClientConnectionState != null) OnClientConnectionState(args); }
    public override void HandleServerConnectionState(ServerConnectionStateArgs args) { if (OnServerConnectionState != null) OnServerConnectionState(args); }
    public override void HandleRemoteConnectionState(RemoteConnectionStateArgs args) { if (OnRemoteConnectionState != null) OnRemoteConnectionState(args); }
    public override void HandleClientReceivedDataArgs(ClientReceivedDataArgs args) { if (OnClientReceivedData != null) OnClientReceivedData(args); }
    public override void HandleServerReceivedDataArgs(ServerReceivedDataArgs args) { if (OnServerReceivedData != null) OnServerReceivedData(args); }

    /// <summary>
    /// A server start moves to Starting now and to Started on the next server IterateIncoming,
    /// which then tells the link the host is ready.
    /// </summary>
    public override bool StartConnection(bool server)
    {
        Bind();
        if (server)
        {
            if (serverState != LocalConnectionState.Stopped) return false;
            serverState = LocalConnectionState.Starting;
            serverEvents.Enqueue(delegate {
                serverState = LocalConnectionState.Started;
                HandleServerConnectionState(new ServerConnectionStateArgs(serverState, Index));
                if (link) link.Send(new StudyOnlineLink.Message { type = "host_ready" });
            });
        }
        else
        {
            // A guest's client reaches Started only when the link answers connected, which Message
            // handles.
            if (StudyOnlineLink.Guest)
            {
                if (clientState != LocalConnectionState.Stopped) return false;
                clientState = LocalConnectionState.Starting;
                if (link.HostReady) link.Send(new StudyOnlineLink.Message { type = "connect" });
                return true;
            }
            // The host's client needs a server that is at least starting. Its connect shows up as
            // remote connection 0 on the server side and as Started on the client side, each on
            // its own iteration.
            if (clientState != LocalConnectionState.Stopped || serverState == LocalConnectionState.Stopped) return false;
            clientState = LocalConnectionState.Starting;
            serverEvents.Enqueue(delegate { remote = true; HandleRemoteConnectionState(new RemoteConnectionStateArgs(RemoteConnectionState.Started, 0, Index)); });
            clientEvents.Enqueue(delegate { clientState = LocalConnectionState.Started; HandleClientConnectionState(new ClientConnectionStateArgs(clientState, Index)); });
        }
        return true;
    }
    public override bool StopConnection(bool server)
    {
        if (server)
        {
            if (serverState == LocalConnectionState.Stopped) return false;
            // The host's own client is stopped first, so the remote stop of connection 0 is raised
            // before the server reports Stopped.
            StopConnection(false);
            // Dropping pending server actions keeps a queued start or peer join from firing after
            // the stop.
            serverEvents.Clear();
            serverState = LocalConnectionState.Stopped;
            HandleServerConnectionState(new ServerConnectionStateArgs(serverState, Index));
            Clear(toServer);
            // The guests of this session are gone with it; the same seats connect anew in the next one.
            peers.Clear();
        }
        else
        {
            if (clientState == LocalConnectionState.Stopped) return false;
            // Pending client actions are dropped so a queued Started cannot undo this stop.
            clientEvents.Clear();
            clientState = LocalConnectionState.Stopped;
            if (remote) { remote = false; HandleRemoteConnectionState(new RemoteConnectionStateArgs(RemoteConnectionState.Stopped, 0, Index)); }
            HandleClientConnectionState(new ClientConnectionStateArgs(clientState, Index));
            Clear(toClient);
        }
        return true;
    }
    public override bool StopConnection(int id, bool immediately)
    {
        // Kicking connection 0 stops the host's own client, while a peer slot is only removed
        // locally with no message sent over the link.
        if (id == 0) return StopConnection(false);
        if (!peers.Remove(id)) return false;
        HandleRemoteConnectionState(new RemoteConnectionStateArgs(RemoteConnectionState.Stopped, id, Index));
        return true;
    }

    /// <summary>
    /// Returns every queued buffer to the pool; packets cleared here are never delivered.
    /// </summary>
    private static void Clear(Queue<Packet> queue) { while (queue.Count > 0) ArrayPool<byte>.Shared.Return(queue.Dequeue().bytes); }
    private static void Enqueue(Queue<Packet> queue, byte channel, ArraySegment<byte> data, int id = 0)
    {
        // Empty payloads are not queued. The packet outlives this call, so its bytes are copied
        // into a rented array rather than keeping a reference to the caller's array.
        if (data.Count == 0) return;
        byte[] copy = ArrayPool<byte>.Shared.Rent(data.Count);
        Buffer.BlockCopy(data.Array, data.Offset, copy, 0, data.Count);
        queue.Enqueue(new Packet { bytes = copy, id = id, count = data.Count, channel = (Channel)channel });
    }
    public override void SendToServer(byte channel, ArraySegment<byte> data)
    {
        if (clientState != LocalConnectionState.Started) return;
        // A guest sends over the link as slot 0, while the host's client loops back into the
        // server queue.
        if (StudyOnlineLink.Guest) link.Send(channel, 0, data);
        else Enqueue(toServer, channel, data);
    }
    public override void SendToClient(byte channel, ArraySegment<byte> data, int id)
    {
        // Connection 0 gets the local loopback and a known peer slot goes over the link; any other
        // id is silently dropped.
        if (id == 0 && remote) Enqueue(toClient, channel, data);
        else if (peers.Contains(id) && link) link.Send(channel, id, data);
    }
    public override void IterateIncoming(bool asServer)
    {
        Queue<Action> events = asServer ? serverEvents : clientEvents;
        // The count is taken up front so actions enqueued while these run wait for the next call.
        // The second check stops the loop if an action empties the queue, as StopConnection does.
        for (int i = events.Count; i > 0 && events.Count > 0; i--) events.Dequeue()();
        Queue<Packet> queue = asServer ? toServer : toClient;
        // Capped the same way, so packets queued during delivery wait for the next iteration.
        for (int i = queue.Count; i > 0 && queue.Count > 0; i--)
        {
            Packet packet = queue.Dequeue();
            try
            {
                ArraySegment<byte> data = new ArraySegment<byte>(packet.bytes, 0, packet.count);
                // Server packets from a sender that is no longer connected, and client packets
                // while the client is not Started, are discarded. Either way the finally returns
                // the buffer, so handlers must not keep data after they return.
                if (asServer && ((packet.id == 0 && remote) || peers.Contains(packet.id)))
                    HandleServerReceivedDataArgs(new ServerReceivedDataArgs(data, packet.channel, packet.id, Index));
                else if (!asServer && clientState == LocalConnectionState.Started)
                    HandleClientReceivedDataArgs(new ClientReceivedDataArgs(data, packet.channel, Index));
            }
            finally { ArrayPool<byte>.Shared.Return(packet.bytes); }
        }
    }
    /// <summary>
    /// Sends happen immediately, so there is nothing to flush here.
    /// </summary>
    public override void IterateOutgoing(bool asServer) { }
    public override void Shutdown()
    {
        // Stops both sides, drops everything left, and unsubscribes from the link so that a later
        // Bind can attach afresh.
        StopConnection(true); StopConnection(false); serverEvents.Clear(); clientEvents.Clear();
        Clear(toServer); Clear(toClient); peers.Clear();
        if (link) { link.Control -= Message; link.Data -= Frame; link = null; }
    }
}
