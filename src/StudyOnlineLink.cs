/*
 * Keeps one WebSocket link to a relay server for online matches, held in the static Instance and
 * kept across scene loads. Background receive and send tasks pass byte arrays to and from the main
 * thread through two concurrent queues, and each array starts with a kind byte: 1 for JSON text, 2
 * for binary. Update drains incoming arrays: JSON updates match and room state and raises Control,
 * while binary raises Data unless it is a probe. Update also sends the join request once
 * connected, plus periodic pings. Queue sizes are capped, and going over them marks the link
 * failed or closes it.
 */
using Newtonsoft.Json;
using TalbeRen.Networking;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

public sealed class StudyOnlineLink : MonoBehaviour
{
    public static StudyOnlineLink Instance;
    public bool PrivateHost;
    public string PrivateCode = "", Status = "";
    public string[] Participants = new string[0];
    public int[] HumanSlots = new int[0];
    public int RoomMode, RoomMap, RoomVersion, Slot, Humans;
    public bool Assigned, HostReady, Failed, Searching;
    public float RttMs;
    public long SentBytes, ReceivedBytes;
    public int QueuePeak, SendQueuePeak;
    public float HostRttMs;
    public int[] SupporterSlots = new int[0];
    public bool SupporterAt(int seat) { return Array.IndexOf(SupporterSlots, seat) >= 0; }
    public static bool Active { get { return Instance && Instance.Assigned; } }
    /// <summary>
    /// Slot 0 is the host, and any other assigned slot is a guest.
    /// </summary>
    public static bool Guest { get { return Active && Instance.Slot != 0; } }
    public bool HumanAt(int seat) { return Array.IndexOf(HumanSlots, seat) >= 0; }
    readonly Dictionary<int, float> pings = new Dictionary<int, float>();
    readonly Dictionary<int, float> hostPings = new Dictionary<int, float>();
    readonly List<float> hostRtts = new List<float>();
    float playSince = -1f;
    public int HostRttSamples { get { return hostRtts.Count; } }
    public float HostRttPercentile(int percentile)
    {
        if (hostRtts.Count == 0) return -1f;
        var sorted = hostRtts.ToArray(); Array.Sort(sorted);
        // Picks by index: with 5 samples and percentile 50, the index is 4*50/100 = 2, which is
        // the middle value.
        return sorted[(sorted.Length - 1) * percentile / 100];
    }
    static readonly byte[] ProbeTag = Encoding.ASCII.GetBytes("STUDY_PROBE1");
    bool Probe(byte[] raw)
    {
        // A probe is a binary payload made of a leading byte, two little-endian seat bytes, the
        // tag and a 4-byte sequence; anything else is passed on as ordinary data.
        if (raw.Length != 3 + ProbeTag.Length + 4) return false;
        for (int i = 0; i < ProbeTag.Length; i++) if (raw[3 + i] != ProbeTag[i]) return false;
        int seat = raw[1] | raw[2] << 8;
        // The host echoes the tag and sequence back on channel 0 to the seat that sent them; a
        // guest instead matches the sequence to its stored send time.
        if (Slot == 0) { Send(0, seat, new ArraySegment<byte>(raw, 3, raw.Length - 3)); return true; }
        int sequence = BitConverter.ToInt32(raw, 3 + ProbeTag.Length);
        if (hostPings.TryGetValue(sequence, out float started))
        {
            HostRttMs = (Time.realtimeSinceStartup - started) * 1000f; hostPings.Remove(sequence);
            // Samples are kept only from 10 s after racing began, up to 1000 of them.
            if (playSince >= 0f && Time.realtimeSinceStartup - playSince >= 10f && hostRtts.Count < 1000) hostRtts.Add(HostRttMs);
        }
        return true;
    }
    public event Action<Message> Control;
    public event Action<byte[]> Data;
    [Serializable]
    public class Message
    {
        public string type, roomId, message, roomCode, playerName, identity, accessToken;
        public bool isHost;
        public string[] players; public int[] humanSlots, supporterSlots; public int mode, map, slot, humanCount, aiCount, humans, capacity, sequence;
        public float secondsRemaining;
        public int tickRate = 64, protocol = 2;
    }
    public static StudyOnlineLink Open(string url, int selectedMode, int selectedMap, string command = "queue", string roomCode = "", string name = "")
    {
        // Replaces any existing link: Instance points to the new link at once, while the old
        // object is destroyed at the end of the frame.
        if (Instance) Destroy(Instance.gameObject);
        var value = new GameObject("Online relay link"); DontDestroyOnLoad(value);
        var link = value.AddComponent<StudyOnlineLink>(); Instance = link; link.endpoint = url; link.mode = selectedMode; link.map = selectedMap; link.operation = command; link.requestedCode = roomCode; link.playerName = name; link.cancel = new CancellationTokenSource(); link.Connect();
        return link;
    }
    CancellationTokenSource cancel;
    ClientWebSocket socket;
    readonly ConcurrentQueue<byte[]> incoming = new ConcurrentQueue<byte[]>(), outgoing = new ConcurrentQueue<byte[]>();
    int pending, incomingBytes, outgoingBytes;
    /// <summary>
    /// An 8 MiB cap, applied separately to the bytes waiting in each queue.
    /// </summary>
    const int MaxQueuedBytes = 8388608;
    /// <summary>
    /// Released once for each enqueued packet, so the send loop wakes once for each one.
    /// </summary>
    readonly SemaphoreSlim sendReady = new SemaphoreSlim(0);
    float nextPing, pingSent;
    int pingSequence;
    volatile bool connected;
    bool joined;
    string operation = "queue", requestedCode = "", playerName = "";
    int mode, map;
    string endpoint;
    async void Connect()
    {
        if (!StudyServiceEndpoints.TrustedRelay(endpoint)) { Failed = true; Status = "Servidor de convite não autorizado."; return; }
        // On success both loops start without being awaited and continue on pool threads. A
        // connect failure becomes a queued closed message, so Update handles it like any other
        // close.
        try { socket = new ClientWebSocket(); await socket.ConnectAsync(new Uri(endpoint), cancel.Token).ConfigureAwait(false); connected = true; Receive(); SendLoop(); }
        catch (Exception) { incoming.Enqueue(Encoding.UTF8.GetBytes("{\"type\":\"closed\"}").Prepend((byte)1).ToArray()); }
    }
    async Task Receive()
    {
        var buffer = new byte[16 * 1024];
        try
        {
            while (!cancel.IsCancellationRequested)
            {
                int count = 0; WebSocketReceiveResult result;
                // Reads fragments into one 16 KiB buffer until the message ends; a close frame, or
                // a message that fills the buffer before it ends, stops the loop.
                do { result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), cancel.Token).ConfigureAwait(false); if (result.MessageType == WebSocketMessageType.Close) throw new Exception("Conexao encerrada"); count += result.Count; if (count == buffer.Length && !result.EndOfMessage) throw new Exception("Pacote excede limite"); } while (!result.EndOfMessage);
                if (Interlocked.Increment(ref pending) > 8192) throw new Exception("Fila de rede excedeu limite");
                // Prefixes the kind byte, 1 for text and 2 for binary, so Update can route the
                // message.
                var value = new byte[count + 1]; value[0] = (byte)(result.MessageType == WebSocketMessageType.Text ? 1 : 2); Buffer.BlockCopy(buffer, 0, value, 1, count); Interlocked.Add(ref incomingBytes, value.Length);
                if (incomingBytes > MaxQueuedBytes) throw new Exception("Limite de bytes da fila excedido");
                incoming.Enqueue(value); ReceivedBytes += count;
            }
        }
        catch (Exception) { if (!cancel.IsCancellationRequested) incoming.Enqueue(Encoding.UTF8.GetBytes("{\"type\":\"closed\"}").Prepend((byte)1).ToArray()); }
    }
    async Task SendLoop()
    {
        try
        {
            while (!cancel.IsCancellationRequested)
            {
                await sendReady.WaitAsync(cancel.Token).ConfigureAwait(false);
                // Strips the kind byte and sends the rest as one complete text or binary frame.
                if (outgoing.TryDequeue(out var packet)) { Interlocked.Add(ref outgoingBytes, -packet.Length); await socket.SendAsync(new ArraySegment<byte>(packet, 1, packet.Length - 1), packet[0] == 1 ? WebSocketMessageType.Text : WebSocketMessageType.Binary, true, cancel.Token).ConfigureAwait(false); SentBytes += packet.Length - 1; packet = null; }
            }
        }
        catch (Exception) { }
    }
    public void Send(Message message)
    {
        if (Failed || outgoingBytes > MaxQueuedBytes) { Failed = true; return; }
        var raw = Encoding.UTF8.GetBytes(JsonUtility.ToJson(message));
        // JSON over 2048 bytes is refused and marks the link failed instead of being sent.
        if (raw.Length > 2048) { Failed = true; return; }
        var value = new byte[raw.Length + 1]; value[0] = 1; Buffer.BlockCopy(raw, 0, value, 1, raw.Length); Interlocked.Add(ref outgoingBytes, value.Length); outgoing.Enqueue(value); SignalOutgoing();
    }
    public void Send(byte channel, int target, ArraySegment<byte> data)
    {
        if (outgoingBytes > MaxQueuedBytes) { Status = "Conexao congestionada"; socket?.Abort(); return; }
        // Layout: kind 2, then channel, then the target seat as two little-endian bytes, then the
        // payload; targets above 65535 lose their high bits.
        var value = new byte[data.Count + 4]; value[0] = 2; value[1] = channel; value[2] = (byte)target; value[3] = (byte)(target >> 8); Buffer.BlockCopy(data.Array, data.Offset, value, 4, data.Count); Interlocked.Add(ref outgoingBytes, value.Length); outgoing.Enqueue(value); SignalOutgoing();
    }
    void SignalOutgoing()
    {
        sendReady.Release();
    }
    void Update()
    {
        if (playSince < 0 && RaceState.Instance && RaceState.Instance.CanMove) playSince = Time.realtimeSinceStartup;
        if (connected && !joined)
        {
            joined = true;
            // The join request goes out once, on the first Update after the socket connects,
            // carrying the stored operation and room settings.
            Send(new Message { type = operation, roomCode = requestedCode, playerName = playerName, identity = StudyFrontEnd.PlayerIdentity, accessToken = StudyFrontEnd.Instance ? StudyFrontEnd.Instance.RelayAccessToken : "", mode = mode, map = map, tickRate = StudyOnlineSession.TickRate });
            Status = "Procurando jogadores";
        }
        QueuePeak = Math.Max(QueuePeak, incoming.Count); SendQueuePeak = Math.Max(SendQueuePeak, outgoing.Count);
        // At most 512 messages are handled per frame; the rest wait for later frames.
        for (int work = 0; work < 512 && incoming.TryDequeue(out var value); work++)
        {
            Interlocked.Decrement(ref pending); Interlocked.Add(ref incomingBytes, -value.Length);
            if (value.Length < 2) continue;
            if (value[0] == 2) { var data = new byte[value.Length - 1]; Buffer.BlockCopy(value, 1, data, 0, data.Length); if (!Probe(data)) Data?.Invoke(data); continue; }
            var message = JsonUtility.FromJson<Message>(Encoding.UTF8.GetString(value, 1, value.Length - 1));
            if (message == null) continue;
            // A tick rate other than 30 or 64 leaves the session rate unchanged, and without
            // humanSlots the first humanCount seats are taken as human.
            if (message.type == "match") { Assigned = true; Searching = false; SupporterSlots = message.supporterSlots ?? new int[0]; if (message.tickRate == 30 || message.tickRate == 64) StudyOnlineSession.TickRate = message.tickRate; Slot = message.slot; Humans = message.humanCount; HumanSlots = message.humanSlots ?? Enumerable.Range(0, Humans).ToArray(); StudyGameModes.SelectedMode = message.mode; StudyModeCourses.Variant = message.map; Status = "Sala encontrada"; }
            if (message.type == "private_room") { PrivateCode = message.roomCode ?? ""; PrivateHost = message.isHost; Participants = message.players ?? new string[0]; Humans = message.humanCount; RoomMode = message.mode; RoomMap = message.map; RoomVersion++; Status = "Sala pronta"; }
            if (message.type == "host_ready") HostReady = true;
            if (message.type == "searching") { Searching = true; Status = message.humans + " jogadores | " + Mathf.CeilToInt(message.secondsRemaining) + "s"; }
            if (message.type == "pong" && pings.TryGetValue(message.sequence, out var sent)) { RttMs = (Time.realtimeSinceStartup - sent) * 1000f; pings.Remove(message.sequence); }
            // Any of these types marks the link failed, and the status shows the server's message
            // when one is present.
            if (message.type == "error" || message.type == "closed" || message.type == "host_left" || message.type == "room_closed") { Failed = true; Status = message.message ?? message.type; }
            Control?.Invoke(message);
        }
        if (connected && Time.realtimeSinceStartup > nextPing)
        {
            // Pings go out every 2 s once a match is assigned and every 5 s before that; only the
            // last 16 sequences are kept, so older pongs are ignored.
            nextPing = Time.realtimeSinceStartup + (Assigned ? 2 : 5); pingSent = Time.realtimeSinceStartup; pings[++pingSequence] = pingSent; pings.Remove(pingSequence - 16);
            Send(new Message { type = "ping", sequence = pingSequence });
            // Once the host is ready, guests also time a probe sent through the host on channel 0
            // to seat 0.
            if (Assigned && Slot != 0 && HostReady)
            {
                hostPings[pingSequence] = pingSent; hostPings.Remove(pingSequence - 16);
                var probe = new byte[ProbeTag.Length + 4]; Buffer.BlockCopy(ProbeTag, 0, probe, 0, ProbeTag.Length); Buffer.BlockCopy(BitConverter.GetBytes(pingSequence), 0, probe, ProbeTag.Length, 4); Send(0, 0, new ArraySegment<byte>(probe));
            }
        }
    }
    /// <summary>
    /// Cancellation is requested before the socket is disposed, and Instance is cleared only if it
    /// still points to this link.
    /// </summary>
    void OnDestroy() { cancel?.Cancel(); socket?.Dispose(); cancel?.Dispose(); if (Instance == this) Instance = null; }
}
