// Stand-in for FishNet's packet layer: what a server and a remote client say to each other, as one ordered stream of length-prefixed messages each way, cut into pieces of at most the transport's MTU and joined again on arrival.
using System;
using FishNet.Serializing;

namespace FishNet.Managing.Transporting
{
    internal enum PacketId : byte
    {
        /// <summary>Server to client: its client id and the global scenes to load.</summary>
        Welcome = 1,
        /// <summary>Server to client: global scenes to load (names, replace option, active scene).</summary>
        LoadScenes = 2,
        /// <summary>Client to server: the scenes it has loaded.</summary>
        ScenesLoaded = 3,
        Spawn = 4,
        Despawn = 5,
        SyncVar = 6,
        SyncList = 7,
        /// <summary>An RPC, replicate or reconcile call, either way.</summary>
        Rpc = 8,
        Transform = 9,
        Tick = 10,
    }

    /// <summary>
    /// The traffic with one peer. Messages go onto one ordered stream ([length][id][body]); the transports here
    /// (in-memory queues, the relay's socket) keep order and lose nothing, so the stream is cut anywhere and joined
    /// again on arrival.
    /// </summary>
    internal sealed class PeerStream
    {
        private readonly Writer _outgoing = new Writer();
        private int _messageStart = -1;
        private byte[] _incoming = new byte[1024];
        private int _incomingLength;

        public Writer Begin(PacketId id)
        {
            _messageStart = _outgoing.Length;
            _outgoing.WriteInt32(0);
            _outgoing.WriteUInt8Unpacked((byte)id);
            return _outgoing;
        }

        public void End()
        {
            _outgoing.PatchInt32(_messageStart, _outgoing.Length - _messageStart - 4);
            _messageStart = -1;
        }

        /// <summary>Hands what was written since the last flush to the transport, in pieces of at most mtu bytes.</summary>
        public void Flush(int mtu, Action<ArraySegment<byte>> send)
        {
            ArraySegment<byte> all = _outgoing.GetArraySegment();
            for (int offset = 0; offset < all.Count; offset += mtu)
                send(new ArraySegment<byte>(all.Array, offset, Math.Min(mtu, all.Count - offset)));
            _outgoing.Reset();
        }

        /// <summary>Joins a piece onto what came before and hands on each whole message (id and body).</summary>
        public void Receive(ArraySegment<byte> piece, Action<PacketId, ArraySegment<byte>> handle)
        {
            if (_incomingLength + piece.Count > _incoming.Length) Array.Resize(ref _incoming, Math.Max(_incoming.Length * 2, _incomingLength + piece.Count));
            Buffer.BlockCopy(piece.Array, piece.Offset, _incoming, _incomingLength, piece.Count);
            _incomingLength += piece.Count;
            int read = 0;
            while (_incomingLength - read >= 4)
            {
                int length = BitConverter.ToInt32(_incoming, read);
                if (_incomingLength - read - 4 < length) break;
                var body = new byte[length - 1];
                Buffer.BlockCopy(_incoming, read + 5, body, 0, body.Length);
                PacketId id = (PacketId)_incoming[read + 4];
                read += 4 + length;
                try { handle(id, new ArraySegment<byte>(body)); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }
            }
            Buffer.BlockCopy(_incoming, read, _incoming, 0, _incomingLength - read);
            _incomingLength -= read;
        }
    }
}
