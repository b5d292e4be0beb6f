// Stand-in for FishNet's synchronized types: on a host the server's value is the client's value, so a SyncVar/SyncList holds its value and raises its change event for the server side and then the client side.
using System;
using System.Collections;
using System.Collections.Generic;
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
                OnChange?.Invoke(prev, value, true);
                OnChange?.Invoke(prev, value, false);
            }
        }

        /// <summary>Sets the value locally without raising the change event.</summary>
        public void SetValue(T nextValue, bool calledByUser = true) { _value = nextValue; }

        /// <summary>The value changed in place (a mutable type): raise the change event again.</summary>
        public void Dirty()
        {
            OnChange?.Invoke(_value, _value, true);
            OnChange?.Invoke(_value, _value, false);
        }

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
            OnChange?.Invoke(op, index, oldItem, newItem, true);
            OnChange?.Invoke(op, index, oldItem, newItem, false);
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
