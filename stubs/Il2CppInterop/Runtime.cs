// Stand-in for Il2CppInterop's runtime helpers: IL2CPP, Il2CppClassPointerStore<T>, DelegateSupport, Il2CppException.
using System;
using System.Reflection;
using System.Threading;

namespace Il2CppInterop.Runtime
{
    public static class IL2CPP
    {
        private static long _nextHandle = 0x1000;
        private static readonly IntPtr Domain = (IntPtr)Interlocked.Increment(ref _nextHandle);
        [ThreadStatic] private static IntPtr _currentThread;

        public static IntPtr il2cpp_domain_get() => Domain;

        /// <summary>The calling thread's handle while it is attached, else zero.</summary>
        public static IntPtr il2cpp_thread_current() => _currentThread;

        public static IntPtr il2cpp_thread_attach(IntPtr domain)
            => _currentThread != IntPtr.Zero ? _currentThread : _currentThread = (IntPtr)Interlocked.Increment(ref _nextHandle);

        public static void il2cpp_thread_detach(IntPtr thread)
        {
            if (_currentThread == thread) _currentThread = IntPtr.Zero;
        }

        // The stand-in types have no native class, so no native field is found (as for a zero class pointer).
        public static IntPtr GetIl2CppField(IntPtr clazz, string fieldName) => IntPtr.Zero;

        public static uint il2cpp_field_get_offset(IntPtr field) => throw new NotSupportedException("No IL2CPP runtime is loaded.");
    }

    public static class Il2CppClassPointerStore<T>
    {
        public static IntPtr NativeClassPtr;
    }

    public static class DelegateSupport
    {
        /// <summary>Wraps a managed delegate in the IL2CPP delegate type, through that type's conversion from it.</summary>
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate @delegate) where TIl2Cpp : InteropTypes.Il2CppObjectBase
        {
            if (@delegate == null) return null;
            MethodInfo convert = typeof(TIl2Cpp).GetMethod("op_Implicit", new[] { @delegate.GetType() })
                ?? throw new NotSupportedException($"{typeof(TIl2Cpp).FullName} cannot wrap a {@delegate.GetType().FullName}");
            return (TIl2Cpp)convert.Invoke(null, new object[] { @delegate });
        }
    }

    public class Il2CppException : Exception
    {
    }
}
