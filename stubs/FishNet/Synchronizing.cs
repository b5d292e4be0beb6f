// Stand-in for FishNet's synchronized types: on a host the server's value is the client's value, so a SyncVar/SyncList holds its value and raises its change event for the server side and then the client side; the server sends changes to its remote clients (a SyncVar's latest value each frame, a SyncList's operations in order).
using System;
using System.Collections;
using System.Collections.Generic;
using FishNet.Managing.Transporting;
using FishNet.Serializing;
using FishNet.Transporting;

namespace FishNet.Object.Synchronizing
{
    public enum ReadPermission : byte { Observers = 0, OwnerOnly = 1, ExcludeOwner = 2 }
    public enum WritePermission : byte { ServerOnly = 0, ClientUnsynchronized = 1 }
    public enum SyncListOperation : byte { Add = 0, Insert = 1, Set = 2, RemoveAt = 3, Clear = 4, Complete = 5 }

    public struct SyncTypeSettings
    {
        public WritePermission WritePermission;
        public ReadPermission ReadPermission;
        public float SendRate;
        public Channel Channel;

        public SyncTypeSettings(float sendRate)
            : this(WritePermission.ServerOnly, ReadPermission.Observers, sendRate, Channel.Reliable) { }

        public SyncTypeSettings(WritePermission writePermission, ReadPermission readPermission, float sendRate = 0.1f, Channel channel = Channel.Reliable)
        {
            WritePermission = writePermission;
            ReadPermission = readPermission;
            SendRate = sendRate;
            Channel = channel;
        }
    }

    public abstract class SyncBase
    {
        public SyncTypeSettings Settings;
        protected SyncBase(SyncTypeSettings settings) { Settings = settings; }

        /// <summary>The behaviour holding this field, and the field's place among its sync types; set when the object spawns.</summary>
        internal NetworkBehaviour Behaviour;
        internal int Index;

        /// <summary>Whether the change events run for the server side and the client side: on a spawned object, the sides it is initialized on; else both, as on a host.</summary>
        protected bool AsServer => Behaviour == null || !Behaviour.IsSpawned || Behaviour.IsServerInitialized;
        protected bool AsClient => Behaviour == null || !Behaviour.IsSpawned || Behaviour.IsClientInitialized;

        /// <summary>The whole value, as a spawn carries it; read back without change events.</summary>
        internal abstract void WriteFull(Writer writer);
        internal abstract void ReadFull(Reader reader);
        /// <summary>A change from the server, applied on a client with its change event.</summary>
        internal abstract void ReadChange(Reader reader);
    }

    public class SyncVar<T> : SyncBase
    {
        public delegate void OnChanged(T prev, T next, bool asServer);
        public event OnChanged OnChange;

        private T _value;
        private T _initialValue;

        public SyncVar(SyncTypeSettings settings = default) : this(default(T), settings) { }

        public SyncVar(T initialValue, SyncTypeSettings settings = default) : base(settings)
        {
            _value = initialValue;
            _initialValue = initialValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                T prev = _value;
                if (EqualityComparer<T>.Default.Equals(prev, value)) return;
                _value = value;
                Changed(prev, value);
            }
        }

        private void Changed(T prev, T next)
        {
            if (AsServer) OnChange?.Invoke(prev, next, true);
            if (AsClient) OnChange?.Invoke(prev, next, false);
            if (Behaviour != null && Behaviour.IsServerInitialized) Behaviour.NetworkManager.ServerManager.SyncVarDirty(this);
        }

        internal override void WriteFull(Writer writer) => writer.Write(_value, typeof(T));
        internal override void ReadFull(Reader reader) { _value = (T)reader.Read(typeof(T)); }

        internal override void ReadChange(Reader reader)
        {
            T prev = _value;
            _value = (T)reader.Read(typeof(T));
            if (!EqualityComparer<T>.Default.Equals(prev, _value)) OnChange?.Invoke(prev, _value, false);
        }

        /// <summary>Sets the value locally without raising the change event.</summary>
        public void SetValue(T nextValue, bool calledByUser = true) { _value = nextValue; }

        /// <summary>The value changed in place (a mutable type): raise the change event again.</summary>
        public void Dirty() => Changed(_value, _value);

        public override string ToString() => _value?.ToString() ?? string.Empty;
    }

    public class SyncList<T> : SyncBase, IList<T>, IReadOnlyList<T>
    {
        public delegate void SyncListChanged(SyncListOperation op, int index, T oldItem, T newItem, bool asServer);
        public event SyncListChanged OnChange;

        private readonly List<T> _list = new List<T>();

        public SyncList(SyncTypeSettings settings = default) : base(settings) { }
        public SyncList(List<T> collection, SyncTypeSettings settings = default) : base(settings)
        {
            if (collection != null) _list.AddRange(collection);
        }

        public List<T> Collection => _list;
        public int Count => _list.Count;
        public bool IsReadOnly => false;

        private void Changed(SyncListOperation op, int index, T oldItem, T newItem)
        {
            if (AsServer) OnChange?.Invoke(op, index, oldItem, newItem, true);
            if (AsClient) OnChange?.Invoke(op, index, oldItem, newItem, false);
            if (Behaviour == null || !Behaviour.IsServerInitialized) return;
            foreach (Writer writer in Behaviour.NetworkManager.ServerManager.SyncMessages(this, PacketId.SyncList))
            {
                writer.WriteUInt8Unpacked((byte)op);
                writer.WriteInt32(index);
                writer.Write(newItem, typeof(T));
            }
        }

        internal override void WriteFull(Writer writer)
        {
            writer.WriteInt32(_list.Count);
            foreach (T item in _list) writer.Write(item, typeof(T));
        }

        internal override void ReadFull(Reader reader)
        {
            _list.Clear();
            for (int count = reader.ReadInt32(); count > 0; count--) _list.Add((T)reader.Read(typeof(T)));
        }

        internal override void ReadChange(Reader reader)
        {
            var op = (SyncListOperation)reader.ReadUInt8Unpacked();
            int index = reader.ReadInt32();
            T item = (T)reader.Read(typeof(T));
            T old = index >= 0 && index < _list.Count ? _list[index] : default;
            switch (op)
            {
                case SyncListOperation.Add: _list.Add(item); break;
                case SyncListOperation.Insert: _list.Insert(index, item); break;
                case SyncListOperation.Set: _list[index] = item; break;
                case SyncListOperation.RemoveAt: _list.RemoveAt(index); break;
                case SyncListOperation.Clear: _list.Clear(); break;
            }
            // Each change read here raises one client-side event. This stub never raises
            // SyncListOperation.Complete, whereas FishNet raises it on clients once the operations
            // received for a tick have been applied.
            OnChange?.Invoke(op, index, old, item, false);
        }

        public T this[int index]
        {
            get => _list[index];
            set
            {
                T old = _list[index];
                _list[index] = value;
                Changed(SyncListOperation.Set, index, old, value);
            }
        }

        public void Add(T item)
        {
            _list.Add(item);
            Changed(SyncListOperation.Add, _list.Count - 1, default, item);
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (T item in items) Add(item);
        }

        public void Insert(int index, T item)
        {
            _list.Insert(index, item);
            Changed(SyncListOperation.Insert, index, default, item);
        }

        public void RemoveAt(int index)
        {
            T old = _list[index];
            _list.RemoveAt(index);
            Changed(SyncListOperation.RemoveAt, index, old, default);
        }

        public bool Remove(T item)
        {
            int index = _list.IndexOf(item);
            if (index < 0) return false;
            RemoveAt(index);
            return true;
        }

        public void Clear()
        {
            _list.Clear();
            Changed(SyncListOperation.Clear, -1, default, default);
        }

        public void Dirty(int index) => Changed(SyncListOperation.Set, index, _list[index], _list[index]);

        public int IndexOf(T item) => _list.IndexOf(item);
        public bool Contains(T item) => _list.Contains(item);
        public void CopyTo(T[] array, int arrayIndex) => _list.CopyTo(array, arrayIndex);
        public List<T>.Enumerator GetEnumerator() => _list.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();
    }
}
