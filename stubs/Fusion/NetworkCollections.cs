// Stand-in for Fusion's networked collections: fixed-capacity storage the behaviour sizes from [Capacity] at spawn.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Fusion
{
    /// <summary>A fixed-length array. The default value (before spawn) has length 0.</summary>
    public struct NetworkArray<T>
    {
        readonly T[] items;

        internal NetworkArray(int _length)
        {
            items = new T[_length];
        }

        public int Length => items?.Length ?? 0;

        public T this[int _index] => Items[_index];

        public T Set(int _index, T _value)
        {
            Items[_index] = _value;
            return _value;
        }

        public T[] ToArray() => (T[])Items.Clone();

        T[] Items => items ?? Array.Empty<T>();
    }

    /// <summary>A dictionary of at most Capacity entries, enumerated in insertion order. The default value (before spawn) has capacity 0.</summary>
    public struct NetworkDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        readonly Storage storage;

        sealed class Storage
        {
            public readonly List<KeyValuePair<TKey, TValue>> entries = new();
            public int capacity;
        }

        internal NetworkDictionary(int _capacity)
        {
            storage = new Storage { capacity = _capacity };
        }

        int Count => storage?.entries.Count ?? 0;
        int Capacity => storage?.capacity ?? 0;

        int IndexOf(TKey _key)
        {
            if (storage == null) return -1;
            var cmp = EqualityComparer<TKey>.Default;
            for (int i = 0; i < storage.entries.Count; i++)
                if (cmp.Equals(storage.entries[i].Key, _key)) return i;
            return -1;
        }

        public bool ContainsKey(TKey _key) => IndexOf(_key) >= 0;

        public bool TryGet(TKey _key, out TValue _value)
        {
            int i = IndexOf(_key);
            _value = i >= 0 ? storage.entries[i].Value : default;
            return i >= 0;
        }

        /// <summary>Adds a new key; false when the key is there already or the dictionary is full.</summary>
        public bool Add(TKey _key, TValue _value)
        {
            if (IndexOf(_key) >= 0) return false;
            if (Count >= Capacity) {
                UnityEngine.Debug.LogError($"NetworkDictionary is full ({Capacity}): {_key} not added");
                return false;
            }
            storage.entries.Add(new KeyValuePair<TKey, TValue>(_key, _value));
            return true;
        }

        /// <summary>Sets the value of a key, adding the key when it is new.</summary>
        public TValue Set(TKey _key, TValue _value)
        {
            int i = IndexOf(_key);
            if (i >= 0) storage.entries[i] = new KeyValuePair<TKey, TValue>(_key, _value);
            else Add(_key, _value);
            return _value;
        }

        public bool Remove(TKey _key)
        {
            int i = IndexOf(_key);
            if (i < 0) return false;
            storage.entries.RemoveAt(i);
            return true;
        }

        public void Clear() => storage?.entries.Clear();

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            // A copy, so the loop body may change the dictionary.
            var copy = storage == null ? new List<KeyValuePair<TKey, TValue>>() : new List<KeyValuePair<TKey, TValue>>(storage.entries);
            return copy.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
