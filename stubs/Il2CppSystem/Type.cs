// Stand-in for Il2CppSystem.Type / Reflection.MemberInfo and Il2CppInterop's Il2CppType, which hands them out.
using System.Collections.Concurrent;

namespace Il2CppSystem.Reflection
{
    public abstract class MemberInfo : Object
    {
        public abstract string Name { get; }
    }
}

namespace Il2CppSystem
{
    public class Type : Reflection.MemberInfo
    {
        private readonly System.Type _type;

        internal Type(System.Type type) { _type = type; }

        public override string Name => _type.Name;
        public string FullName => _type.FullName;
        public string AssemblyQualifiedName => _type.AssemblyQualifiedName;

        public override string ToString() => FullName;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        // One Il2CppSystem.Type per type, as the runtime has, so they compare and hash as the same key.
        private static readonly ConcurrentDictionary<System.Type, Il2CppSystem.Type> Types = new ConcurrentDictionary<System.Type, Il2CppSystem.Type>();

        public static Il2CppSystem.Type Of<T>() => From(typeof(T));

        public static Il2CppSystem.Type From(System.Type type)
            => type == null ? null : Types.GetOrAdd(type, t => new Il2CppSystem.Type(t));
    }
}
