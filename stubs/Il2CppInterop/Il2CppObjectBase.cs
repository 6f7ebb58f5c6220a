// Stand-in for Il2CppInterop's Il2CppObjectBase: the managed wrapper every IL2CPP object derives from.
using System;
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

        public T Cast<T>() where T : Il2CppObjectBase
            => TryCast<T>() ?? throw new InvalidCastException($"{GetType().FullName} is not {typeof(T).FullName}");

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}
