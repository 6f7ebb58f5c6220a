// Stand-in for Il2CppInterop's ClassInjector: records the managed types registered with the IL2CPP runtime.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new HashSet<Type>();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => RegisterTypeInIl2Cpp(typeof(T));

        public static void RegisterTypeInIl2Cpp(Type type)
        {
            lock (Registered) Registered.Add(type);
        }

        public static bool IsTypeRegisteredInIl2Cpp(Type type)
        {
            lock (Registered) return Registered.Contains(type);
        }
    }
}
