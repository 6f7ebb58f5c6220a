// Stand-in for Il2CppSystem.Object, the root of the game's mscorlib types.
using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() : base(IntPtr.Zero) { }
        public Object(IntPtr pointer) : base(pointer) { }

        public Type GetIl2CppType() => Il2CppType.From(GetType());
    }
}
