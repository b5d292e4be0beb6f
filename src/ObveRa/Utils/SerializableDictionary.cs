/*
 * Lets Unity's serializer store a Dictionary by mirroring its contents in a serialized list of
 * key-value Entry structs. Before serialization, the list is rewritten from the dictionary only
 * when the two no longer match. Otherwise the list keeps its order and any entries with null or
 * duplicate keys. After deserialization, the dictionary is cleared and refilled from the list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ObveRa.Utils
{
    /// <summary>
    /// SerializableDictionary<TKey, TValue> nimmt zu den Generischen Werten Unity serializable auf
    /// </summary>
    [System.Serializable]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, ISerializationCallbackReceiver
    {
        #region Fields

        /// <summary>
        /// The form Unity reads and writes. Unlike the dictionary, it may hold null keys or the
        /// same key more than once.
        /// </summary>
        [SerializeField] List<Entry> _entries = new List<Entry>();

        #endregion

        #region Public

        public SerializableDictionary() { }
        public SerializableDictionary(int capacity) : base(capacity) { }
        public SerializableDictionary(IEqualityComparer<TKey> comparer) : base(comparer) { }
        public SerializableDictionary(IDictionary<TKey, TValue> source) : base(source) { }
        public void OnBeforeSerialize()
        {
            // Skipping the rewrite when the contents already match keeps the list's existing order
            // and any null-key or duplicate entries.
            if (EntriesReflectDictionary())
                return;

            // Dictionary wurde verändert: aktualisiere Entries.
            _entries.Clear();
            // Raising the capacity once avoids repeated reallocation while Count entries are
            // added.
            if (_entries.Capacity < Count)
                _entries.Capacity = Count;

            foreach (KeyValuePair<TKey, TValue> kvp in this)
                _entries.Add(new Entry(kvp.Key, kvp.Value));
        }
        public void OnAfterDeserialize()
        {
            // Clearing first stops keys missing from the list from surviving. Duplicate keys end
            // up with the last entry's value through the indexer.
            Clear();

            foreach (Entry entry in _entries)
            {
                if (entry.Key != null)
                    this[entry.Key] = entry.Value;
            }
        }

        #endregion

        #region Methods

        private bool EntriesReflectDictionary() // Prüft, ob die Serialisierten Entries mit dem Dictionary übereinstimmen
        {
            // Uses the dictionary's own key comparer so key equality matches. As in
            // OnAfterDeserialize, null keys are skipped and a later duplicate overwrites an
            // earlier one.
            Dictionary<TKey, TValue> rebuilt = new Dictionary<TKey, TValue>(Comparer);

            foreach (Entry pair in _entries)
            {
                if (pair.Key != null)
                    rebuilt[pair.Key] = pair.Value;
            }

            // If the counts are equal and every key is present with an equal value, both hold the
            // same pairs.
            if (rebuilt.Count != Count)
                return false;

            EqualityComparer<TValue> valueComparer = EqualityComparer<TValue>.Default;
            foreach (KeyValuePair<TKey, TValue> kvp in this)
            {
                if (!rebuilt.TryGetValue(kvp.Key, out TValue rebuiltValue))
                    return false;

                if (!valueComparer.Equals(rebuiltValue, kvp.Value))
                    return false;
            }

            return true;
        }

        #endregion

        #region Structs

        [System.Serializable]
        struct Entry
        {
            #region Fields

            public TKey Key;
            public TValue Value;

            public Entry(TKey key, TValue value)
            {
                Key = key;
                Value = value;
            }

            #endregion
        }

        #endregion
    }
}
