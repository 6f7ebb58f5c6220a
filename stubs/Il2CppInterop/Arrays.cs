// Stand-in for Il2CppInterop's array wrappers (Il2CppArrayBase<T>, Il2CppStructArray<T>, Il2CppReferenceArray<T>, Il2CppStringArray).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        private readonly T[] _items;

        /// <summary>
        /// Elements live in a managed array; the base gets a generated pointer, which addresses no
        /// native IL2CPP array.
        /// </summary>
        protected Il2CppArrayBase(T[] items) : base(IntPtr.Zero) { _items = items; }

        public int Length => _items.Length;
        public int Count => _items.Length;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public static implicit operator T[](Il2CppArrayBase<T> array) => array == null ? null : (T[])array._items.Clone();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] array) : base((T[])array.Clone()) { }

        public static implicit operator Il2CppStructArray<T>(T[] array) => array == null ? null : new Il2CppStructArray<T>(array);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] array) : base((T[])array.Clone()) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] array) => array == null ? null : new Il2CppReferenceArray<T>(array);
    }

    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(long size) : base(new string[size]) { }
        public Il2CppStringArray(string[] array) : base((string[])array.Clone()) { }

        public static implicit operator Il2CppStringArray(string[] array) => array == null ? null : new Il2CppStringArray(array);
    }
}
