// Stand-in for FishNet.Serializing: the stand-in's own wire format, a plain little-endian binary writer and reader of the values the game sends (numbers, bool, string, vectors, quaternions, enums, structs field by field; network objects, behaviours and connections as ids).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;

namespace FishNet.Serializing
{
    public class Writer
    {
        private byte[] _buffer = new byte[256];
        public int Length { get; private set; }

        public ArraySegment<byte> GetArraySegment() => new ArraySegment<byte>(_buffer, 0, Length);
        public void Reset() { Length = 0; }

        private void Ensure(int count)
        {
            if (Length + count > _buffer.Length) Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, Length + count));
        }

        public void WriteUInt8Unpacked(byte value) { Ensure(1); _buffer[Length++] = value; }
        public void WriteBoolean(bool value) => WriteUInt8Unpacked(value ? (byte)1 : (byte)0);
        public void WriteUInt32(uint value) => WriteInt32((int)value);
        public void WriteSingle(float value) => WriteInt32(BitConverter.SingleToInt32Bits(value));
        public void WriteVector3(Vector3 value) { WriteSingle(value.x); WriteSingle(value.y); WriteSingle(value.z); }
        public void WriteQuaternion(Quaternion value) { WriteSingle(value.x); WriteSingle(value.y); WriteSingle(value.z); WriteSingle(value.w); }

        public void WriteInt32(int value)
        {
            Ensure(4);
            for (int i = 0; i < 4; i++) _buffer[Length++] = (byte)(value >> (8 * i));
        }

        internal void PatchInt32(int position, int value)
        {
            for (int i = 0; i < 4; i++) _buffer[position + i] = (byte)(value >> (8 * i));
        }

        public void WriteInt64(long value) { WriteInt32((int)value); WriteInt32((int)(value >> 32)); }

        /// <summary>A string is its UTF-8 byte count then the bytes; null is -1.</summary>
        public void WriteString(string value)
        {
            if (value == null) { WriteInt32(-1); return; }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            WriteInt32(bytes.Length);
            WriteBytes(bytes, 0, bytes.Length);
        }

        public void WriteBytes(byte[] bytes, int offset, int count)
        {
            Ensure(count);
            Buffer.BlockCopy(bytes, offset, _buffer, Length, count);
            Length += count;
        }

        /// <summary>Writes a value of the given type: what the game syncs and passes to its network methods.</summary>
        public void Write(object value, Type type)
        {
            if (type.IsEnum) type = Enum.GetUnderlyingType(type);
            if (type == typeof(int)) WriteInt32((int)value);
            else if (type == typeof(uint)) WriteUInt32((uint)value);
            else if (type == typeof(float)) WriteSingle((float)value);
            else if (type == typeof(bool)) WriteBoolean((bool)value);
            else if (type == typeof(byte)) WriteUInt8Unpacked((byte)value);
            else if (type == typeof(ushort) || type == typeof(short)) WriteInt32(Convert.ToInt32(value));
            else if (type == typeof(long) || type == typeof(ulong)) WriteInt64(Convert.ToInt64(value));
            else if (type == typeof(double)) WriteInt64(BitConverter.DoubleToInt64Bits((double)value));
            else if (type == typeof(string)) WriteString((string)value);
            else if (type == typeof(Vector3)) WriteVector3((Vector3)value);
            else if (type == typeof(Quaternion)) WriteQuaternion((Quaternion)value);
            else if (type == typeof(Vector2)) { var v = (Vector2)value; WriteSingle(v.x); WriteSingle(v.y); }
            else if (typeof(NetworkObject).IsAssignableFrom(type)) WriteInt32(value is NetworkObject nob && nob != null && nob.IsSpawned ? nob.ObjectId : -1);
            else if (typeof(NetworkBehaviour).IsAssignableFrom(type))
            {
                var nb = value as NetworkBehaviour;
                bool live = nb != null && nb.IsSpawned;
                WriteInt32(live ? nb.ObjectId : -1);
                if (live) WriteInt32(nb.NetworkObject.NetworkBehaviours.IndexOf(nb));
            }
            else if (typeof(NetworkConnection).IsAssignableFrom(type)) WriteInt32(value is NetworkConnection c ? c.ClientId : NetworkConnection.UNSET_CLIENTID_VALUE);
            else if (type.IsValueType)
                foreach (FieldInfo f in Fields(type)) Write(f.GetValue(value), f.FieldType);
            else throw new NotSupportedException($"[FishNet] The stand-in's wire format has no writer for {type}.");
        }

        private static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();

        /// <summary>A struct's instance fields in declaration order, as FishNet's generated serializers write them.</summary>
        internal static FieldInfo[] Fields(Type type)
        {
            if (!_fields.TryGetValue(type, out FieldInfo[] fields))
                _fields[type] = fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(f => f.MetadataToken).ToArray();
            return fields;
        }
    }

    public class Reader
    {
        private readonly byte[] _buffer;
        private readonly int _end;
        public int Position { get; private set; }
        /// <summary>The manager whose objects and connections ids are read against.</summary>
        public NetworkManager NetworkManager { get; }
        /// <summary>Read on the server side (ids name the server's objects and clients).</summary>
        public bool AsServer { get; }

        public Reader(ArraySegment<byte> data, NetworkManager networkManager, bool asServer)
        {
            _buffer = data.Array;
            Position = data.Offset;
            _end = data.Offset + data.Count;
            NetworkManager = networkManager;
            AsServer = asServer;
        }

        public int Remaining => _end - Position;

        public byte ReadUInt8Unpacked() => _buffer[Position++];
        public bool ReadBoolean() => ReadUInt8Unpacked() != 0;
        public uint ReadUInt32() => (uint)ReadInt32();
        public float ReadSingle() => BitConverter.Int32BitsToSingle(ReadInt32());
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public long ReadInt64() => (uint)ReadInt32() | ((long)ReadInt32() << 32);

        public int ReadInt32()
        {
            int value = _buffer[Position] | _buffer[Position + 1] << 8 | _buffer[Position + 2] << 16 | _buffer[Position + 3] << 24;
            Position += 4;
            return value;
        }

        public string ReadString()
        {
            int count = ReadInt32();
            if (count < 0) return null;
            string value = Encoding.UTF8.GetString(_buffer, Position, count);
            Position += count;
            return value;
        }

        public object Read(Type type)
        {
            if (type.IsEnum) return Enum.ToObject(type, Read(Enum.GetUnderlyingType(type)));
            if (type == typeof(int)) return ReadInt32();
            if (type == typeof(uint)) return ReadUInt32();
            if (type == typeof(float)) return ReadSingle();
            if (type == typeof(bool)) return ReadBoolean();
            if (type == typeof(byte)) return ReadUInt8Unpacked();
            if (type == typeof(ushort) || type == typeof(short)) return Convert.ChangeType(ReadInt32(), type);
            if (type == typeof(long) || type == typeof(ulong)) return Convert.ChangeType(ReadInt64(), type);
            if (type == typeof(double)) return BitConverter.Int64BitsToDouble(ReadInt64());
            if (type == typeof(string)) return ReadString();
            if (type == typeof(Vector3)) return ReadVector3();
            if (type == typeof(Quaternion)) return ReadQuaternion();
            if (type == typeof(Vector2)) return new Vector2(ReadSingle(), ReadSingle());
            if (typeof(NetworkObject).IsAssignableFrom(type)) return ReadNetworkObject(ReadInt32());
            if (typeof(NetworkBehaviour).IsAssignableFrom(type))
            {
                NetworkObject nob = ReadNetworkObject(ReadInt32());
                if (nob == null) return null;
                int index = ReadInt32();
                List<NetworkBehaviour> behaviours = nob.NetworkBehaviours;
                return index >= 0 && index < behaviours.Count ? behaviours[index] : null;
            }
            if (typeof(NetworkConnection).IsAssignableFrom(type))
            {
                int clientId = ReadInt32();
                if (!AsServer) return NetworkManager.ClientManager.GetConnection(clientId);
                return NetworkManager.ServerManager.Clients.TryGetValue(clientId, out NetworkConnection conn) ? conn : null;
            }
            if (type.IsValueType)
            {
                object value = Activator.CreateInstance(type);
                foreach (FieldInfo f in Writer.Fields(type)) f.SetValue(value, Read(f.FieldType));
                return value;
            }
            throw new NotSupportedException($"[FishNet] The stand-in's wire format has no reader for {type}.");
        }

        private NetworkObject ReadNetworkObject(int id)
        {
            if (id < 0 || NetworkManager == null) return null;
            Dictionary<int, NetworkObject> objects = AsServer ? NetworkManager.ServerManager.Spawned : NetworkManager.ClientManager.Objects;
            return objects.TryGetValue(id, out NetworkObject nob) ? nob : null;
        }
    }
}
