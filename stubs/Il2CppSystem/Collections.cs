// Stand-in for Il2CppSystem.Collections.Generic: List<T>, Dictionary<K,V>, HashSet<T>, KeyValuePair<K,V> and their enumerators.
namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, System.Collections.IEnumerable
    {
        private readonly System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();

        public List() { }

        public int Count => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Add(T item) => _items.Add(item);
        public void Insert(int index, T item) => _items.Insert(index, item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public void RemoveRange(int index, int count) => _items.RemoveRange(index, count);
        public void Clear() => _items.Clear();
        public bool Contains(T item) => _items.Contains(item);
        public T[] ToArray() => _items.ToArray();

        public Enumerator GetEnumerator() => new Enumerator(_items.GetEnumerator());
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();

        public class Enumerator
        {
            private System.Collections.Generic.List<T>.Enumerator _inner;

            internal Enumerator(System.Collections.Generic.List<T>.Enumerator inner) { _inner = inner; }

            public T Current => _inner.Current;
            public bool MoveNext() => _inner.MoveNext();
        }
    }

    public struct KeyValuePair<TKey, TValue>
    {
        public KeyValuePair(TKey key, TValue value) { Key = key; Value = value; }

        public TKey Key { get; }
        public TValue Value { get; }
    }

    public class Dictionary<TKey, TValue> : Object
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new System.Collections.Generic.Dictionary<TKey, TValue>();

        public Dictionary() { }

        public int Count => _items.Count;
        // The keys and the values as lists of their own, counted and indexed as callers read them.
        public List<TKey> Keys => ListOf(_items.Keys);
        /// <summary>
        /// Each read copies into a new list, so it is a snapshot: later dictionary changes don't
        /// show in it, and edits to it don't reach the dictionary.
        /// </summary>
        public List<TValue> Values => ListOf(_items.Values);

        public TValue this[TKey key]
        {
            get => _items[key];
            set => _items[key] = value;
        }

        public void Add(TKey key, TValue value) => _items.Add(key, value);
        public bool Remove(TKey key) => _items.Remove(key);
        public bool ContainsKey(TKey key) => _items.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);
        public void Clear() => _items.Clear();

        private static List<T> ListOf<T>(System.Collections.Generic.IEnumerable<T> items) { List<T> list = new List<T>(); foreach (T item in items) list.Add(item); return list; }

        public Enumerator GetEnumerator() => new Enumerator(_items.GetEnumerator());

        public class Enumerator
        {
            private System.Collections.Generic.Dictionary<TKey, TValue>.Enumerator _inner;

            internal Enumerator(System.Collections.Generic.Dictionary<TKey, TValue>.Enumerator inner) { _inner = inner; }

            public KeyValuePair<TKey, TValue> Current => new KeyValuePair<TKey, TValue>(_inner.Current.Key, _inner.Current.Value);
            public bool MoveNext() => _inner.MoveNext();
        }
    }

    public class HashSet<T> : Object
    {
        private readonly System.Collections.Generic.HashSet<T> _items = new System.Collections.Generic.HashSet<T>();

        public HashSet() { }

        public int Count => _items.Count;

        public bool Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public bool Contains(T item) => _items.Contains(item);
        public void Clear() => _items.Clear();

        public Enumerator GetEnumerator() => new Enumerator(_items.GetEnumerator());

        public class Enumerator
        {
            private System.Collections.Generic.HashSet<T>.Enumerator _inner;

            internal Enumerator(System.Collections.Generic.HashSet<T>.Enumerator inner) { _inner = inner; }

            public T Current => _inner.Current;
            public bool MoveNext() => _inner.MoveNext();
        }
    }
}
