// Stand-in for FishNet.Serializing: the stand-in's own wire format, a plain little-endian binary writer and reader of the values the game sends (numbers, bool, string, vectors, enums, structs field by field).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using FishNet.Managing;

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
            PatchInt32(Length, value);
            Length += 4;
        }

        internal void PatchInt32(int position, int value)
        {
            for (int i = 0; i < 4; i++) _buffer[position + i] = (byte)(value >> (8 * i));
        }

        /// <summary>A string is its UTF-8 byte count then the bytes; null is -1.</summary>
        public void WriteString(string value)
        {
            if (value == null) { WriteInt32(-1); return; }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            WriteInt32(bytes.Length);
            Ensure(bytes.Length);
            Buffer.BlockCopy(bytes, 0, _buffer, Length, bytes.Length);
            Length += bytes.Length;
        }

        /// <summary>Writes a value of the given type: what the game syncs and passes to its network methods.</summary>
        public void Write(object value, Type type)
        {
            if (type.IsEnum) type = Enum.GetUnderlyingType(type);
            // Any type that is neither listed here nor a struct, such as a class, array or list,
            // throws NotSupportedException in this stub, unlike FishNet, whose built-in and
            // generated serializers write those types.
            if (type == typeof(int)) WriteInt32((int)value);
            else if (type == typeof(uint)) WriteUInt32((uint)value);
            else if (type == typeof(float)) WriteSingle((float)value);
            else if (type == typeof(bool)) WriteBoolean((bool)value);
            else if (type == typeof(byte)) WriteUInt8Unpacked((byte)value);
            else if (type == typeof(string)) WriteString((string)value);
            else if (type == typeof(Vector3)) WriteVector3((Vector3)value);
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
        private int _position;
        /// <summary>The manager whose objects and connections ids are read against.</summary>
        public NetworkManager NetworkManager { get; }
        /// <summary>Read on the server side (ids name the server's objects and clients).</summary>
        public bool AsServer { get; }

        public Reader(ArraySegment<byte> data, NetworkManager networkManager, bool asServer)
        {
            _buffer = data.Array;
            _position = data.Offset;
            _end = data.Offset + data.Count;
            NetworkManager = networkManager;
            AsServer = asServer;
        }

        public byte ReadUInt8Unpacked() => _buffer[_position++];
        public bool ReadBoolean() => ReadUInt8Unpacked() != 0;
        public uint ReadUInt32() => (uint)ReadInt32();
        public float ReadSingle() => BitConverter.Int32BitsToSingle(ReadInt32());
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());

        public int ReadInt32()
        {
            int value = _buffer[_position] | _buffer[_position + 1] << 8 | _buffer[_position + 2] << 16 | _buffer[_position + 3] << 24;
            _position += 4;
            return value;
        }

        public string ReadString()
        {
            int count = ReadInt32();
            if (count < 0) return null;
            string value = Encoding.UTF8.GetString(_buffer, _position, count);
            _position += count;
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
            if (type == typeof(string)) return ReadString();
            if (type == typeof(Vector3)) return ReadVector3();
            if (type.IsValueType)
            {
                object value = Activator.CreateInstance(type);
                foreach (FieldInfo f in Writer.Fields(type)) f.SetValue(value, Read(f.FieldType));
                return value;
            }
            throw new NotSupportedException($"[FishNet] The stand-in's wire format has no reader for {type}.");
        }
    }
}
