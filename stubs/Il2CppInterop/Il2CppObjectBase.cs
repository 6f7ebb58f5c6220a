// Stand-in for Il2CppInterop's Il2CppObjectBase: the managed wrapper every IL2CPP object derives from.
using System;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public Il2CppObjectBase(IntPtr pointer) { Pointer = pointer; }

        public IntPtr Pointer { get; private set; }

        public T Cast<T>() where T : Il2CppObjectBase
            => TryCast<T>() ?? throw new InvalidCastException($"{GetType().FullName} is not {typeof(T).FullName}");

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}
