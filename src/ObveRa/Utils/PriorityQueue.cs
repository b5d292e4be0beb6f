/*
 * Keeps items in a List sorted from highest to lowest priority, so index 0 is always the next item
 * to leave. Both Enqueue overloads find a slot by binary search with a reversed comparer, which
 * DescendingComparer builds once per instance, and insert there. Every Dequeue, Peek and Try
 * variant then reads or removes index 0. Entries are PriorityQueueItem structs that pair an item
 * with its priority, and the overloads named for entries hand those pairs out. Remove and Contains
 * scan linearly using TItem's default equality.
 */
using System;
using System.Collections.Generic;

namespace ObveRa.Utils
{
    /// <summary>
    /// A strongly-typed implementation of a priority queue that orders elements based on their priority in descending order.
    /// Supports enqueueing items with priority, dequeueing the highest priority item, and querying the queue's state.
    /// </summary>
    public class PriorityQueue<TItem, TPriority> where TPriority : System.IComparable<TPriority>
    {
        /// <summary>
        /// Kept sorted by _comparer at all times, with the highest priority at index 0. Items with
        /// equal priority have no fixed order among themselves, because BinarySearch may return any
        /// matching index.
        /// </summary>
        private readonly List<PriorityQueueItem<TItem, TPriority>> _items;
        /// <summary>
        /// Built from the default comparer or a caller-supplied priority comparer and used by both
        /// Enqueue overloads, so the sort order stays fixed for the life of the instance.
        /// </summary>
        private readonly IComparer<PriorityQueueItem<TItem, TPriority>> _comparer;

        public int Count => _items.Count;

        /// <summary>
        /// Capacity of the backing list, not a limit: Enqueue grows the list past it.
        /// </summary>
        public int Capacity => _items.Capacity;

        public PriorityQueue()
        {
            _items = new List<PriorityQueueItem<TItem, TPriority>>();
            _comparer = DescendingComparer(Comparer<TPriority>.Default);
        }

        public PriorityQueue(int capacity)
        {
            if (capacity < 0)
                throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity cannot be negative.");

            _items = new List<PriorityQueueItem<TItem, TPriority>>(capacity);
            _comparer = DescendingComparer(Comparer<TPriority>.Default);
        }

        /// <summary>
        /// A custom comparer still gives descending order: whatever it ranks greater comes out
        /// first.
        /// </summary>
        public PriorityQueue(IComparer<TPriority> priorityComparer)
        {
            if (priorityComparer == null)
                throw new ArgumentNullException(nameof(priorityComparer));

            _items = new List<PriorityQueueItem<TItem, TPriority>>();
            _comparer = DescendingComparer(priorityComparer);
        }

        public PriorityQueue(int capacity, IComparer<TPriority> priorityComparer)
        {
            if (capacity < 0)
                throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity cannot be negative.");

            if (priorityComparer == null)
                throw new ArgumentNullException(nameof(priorityComparer));

            _items = new List<PriorityQueueItem<TItem, TPriority>>(capacity);
            _comparer = DescendingComparer(priorityComparer);
        }

        public void Enqueue(TItem item, TPriority priority)
        {
            PriorityQueueItem<TItem, TPriority> queueItem = new PriorityQueueItem<TItem, TPriority>(item, priority);

            // BinarySearch returns the index of an equal-priority element if one exists, otherwise
            // the bitwise complement of the insertion point. Example: with priorities [5,3,1] and
            // a new 4, the search returns ~1, the complement gives 1, and the list becomes
            // [5,4,3,1].
            int insertIndex = _items.BinarySearch(queueItem, _comparer);
            if (insertIndex < 0)
                insertIndex = ~insertIndex;

            _items.Insert(insertIndex, queueItem);
        }

        /// <summary>
        /// Same sorted insertion as the other overload, for an entry the caller has already built.
        /// </summary>
        public void Enqueue(PriorityQueueItem<TItem, TPriority> entry)
        {
            int insertIndex = _items.BinarySearch(entry, _comparer);
            if (insertIndex < 0)
                insertIndex = ~insertIndex;

            _items.Insert(insertIndex, entry);
        }

        public TItem Dequeue()
        {
            if (Count == 0)
                throw new InvalidOperationException("Queue is empty.");

            var item = _items[0].Item;
            // RemoveAt(0) shifts every remaining element down one slot, so each dequeue costs time
            // in proportion to Count.
            _items.RemoveAt(0);
            return item;
        }

        public PriorityQueueItem<TItem, TPriority> DequeueWithPriority()
        {
            if (Count == 0)
                throw new InvalidOperationException("Queue is empty.");

            var entry = _items[0];
            _items.RemoveAt(0);
            return entry;
        }

        public TItem Peek()
        {
            if (Count == 0)
                throw new InvalidOperationException("Queue is empty.");

            return _items[0].Item;
        }

        public PriorityQueueItem<TItem, TPriority> PeekWithPriority()
        {
            if (Count == 0)
                throw new InvalidOperationException("Queue is empty.");

            return _items[0];
        }

        public bool TryDequeue(out TItem item)
        {
            if (Count == 0)
            {
                item = default;
                return false;
            }

            item = _items[0].Item;
            _items.RemoveAt(0);
            return true;
        }

        /// <summary>
        /// On an empty queue the out entry is the default struct, holding the default item and the
        /// default priority.
        /// </summary>
        public bool TryDequeue(out PriorityQueueItem<TItem, TPriority> entry)
        {
            if (Count == 0)
            {
                entry = default;
                return false;
            }

            entry = _items[0];
            _items.RemoveAt(0);
            return true;
        }

        public bool TryPeek(out TItem item)
        {
            if (Count == 0)
            {
                item = default;
                return false;
            }

            item = _items[0].Item;
            return true;
        }

        public bool TryPeek(out PriorityQueueItem<TItem, TPriority> entry)
        {
            if (Count == 0)
            {
                entry = default;
                return false;
            }

            entry = _items[0];
            return true;
        }

        /// <summary>
        /// Removes only the first match in priority order, so a duplicated item keeps its other
        /// entries. Removing from a sorted list leaves the order intact.
        /// </summary>
        public bool Remove(TItem item)
        {
            for (int i = 0; i < _items.Count; i++)
            {
                if (EqualityComparer<TItem>.Default.Equals(_items[i].Item, item))
                {
                    _items.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The index counts positions in priority order, with 0 at the front.
        /// </summary>
        public void RemoveAt(int index)
        {
            if (index < 0 || index >= Count)
                throw new ArgumentOutOfRangeException(nameof(index), "Index is out of range.");

            _items.RemoveAt(index);
        }

        public bool Contains(TItem item)
        {
            for (int i = 0; i < _items.Count; i++)
            {
                if (EqualityComparer<TItem>.Default.Equals(_items[i].Item, item))
                    return true;
            }
            return false;
        }

        public TItem[] ToArray()
        {
            TItem[] result = new TItem[_items.Count];
            for (int i = 0; i < _items.Count; i++)
            {
                result[i] = _items[i].Item;
            }
            return result;
        }

        /// <summary>
        /// Returns a new array in priority order, highest first.
        /// </summary>
        public PriorityQueueItem<TItem, TPriority>[] ToEntryArray()
        {
            return _items.ToArray();
        }

        public void Clear()
        {
            _items.Clear();
        }

        /// <summary>
        /// Swaps x and y so that a higher priority sorts earlier. Example: for priorities 2 and 7
        /// the lambda evaluates Compare(7, 2), which is positive, so 7 is placed before 2.
        /// </summary>
        private static IComparer<PriorityQueueItem<TItem, TPriority>> DescendingComparer(IComparer<TPriority> priorityComparer)
        {
            return Comparer<PriorityQueueItem<TItem, TPriority>>.Create((x, y) => priorityComparer.Compare(y.Priority, x.Priority));
        }
    }

    /// <summary>
    /// Represents an immutable wrapper for items in a priority queue, containing an item and its associated priority.
    /// Instances are created to encapsulate the actual element and its priority, enabling efficient priority-based operations.
    /// </summary>
    public readonly struct PriorityQueueItem<TItem, TPriority> where TPriority : System.IComparable<TPriority>
    {
        /// <summary>
        /// Readonly fields mean an entry's item and priority cannot change after construction.
        /// </summary>
        public readonly TItem Item;
        public readonly TPriority Priority;

        public PriorityQueueItem(TItem item, TPriority priority)
        {
            Item = item;
            Priority = priority;
        }
    }
}
