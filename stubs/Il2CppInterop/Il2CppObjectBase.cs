// Stand-in for Il2CppInterop's Il2CppObjectBase: the managed wrapper every IL2CPP object derives from.
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        // No native heap here: an object made without a pointer gets one of its own, so pointers still tell objects apart.
        private static long _nextPointer = 0x10000;

        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer != IntPtr.Zero ? pointer : (IntPtr)Interlocked.Add(ref _nextPointer, 16);
        }

        public IntPtr Pointer { get; private set; }

        public bool WasCollected { get; protected set; }

        // Stands in for native memory: a game field (a property under interop) keeps its value per pointer, so every
        // wrapper of one pointer reads and writes the same value. The first read takes the initial value.
        private static readonly ConcurrentDictionary<IntPtr, ConcurrentDictionary<string, object>> Native = new();
        private ConcurrentDictionary<string, object> Memory => Native.GetOrAdd(Pointer, _ => new ConcurrentDictionary<string, object>());

        protected T Get<T>(Func<T> initial = null, [CallerMemberName] string member = null)
            => (T)Memory.GetOrAdd(member, _ => initial != null ? initial() : default(T));

        protected void Set<T>(T value, [CallerMemberName] string member = null) => Memory[member] = value;

        // A copy of an object (Instantiate) starts with the original's values.
        protected static void CopyNative(Il2CppObjectBase from, Il2CppObjectBase to)
        {
            foreach (var kv in from.Memory) to.Memory[kv.Key] = kv.Value;
        }

        public T Cast<T>() where T : Il2CppObjectBase
            => TryCast<T>() ?? throw new InvalidCastException($"{GetType().FullName} is not {typeof(T).FullName}");

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}
