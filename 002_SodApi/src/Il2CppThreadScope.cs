using System;

namespace SodApi;

internal sealed partial class Il2CppThreadScope : IDisposable
{
    /// <summary>
    /// Pointer-sized native handle, kept as nint.
    /// </summary>
    private nint _thread;

    /// <summary>
    /// Attaches the calling thread to the Il2Cpp domain. A thread the runtime already knows (the
    /// main thread, or one attached further up) is left as it is and not detached later.
    /// </summary>
    internal Il2CppThreadScope()
    {
        if (Il2CppInterop.Runtime.IL2CPP.il2cpp_thread_current() != IntPtr.Zero) return;
        _thread = Il2CppInterop.Runtime.IL2CPP.il2cpp_thread_attach(Il2CppInterop.Runtime.IL2CPP.il2cpp_domain_get());
    }

    /// <summary>Detaches the thread this scope attached; disposing twice does nothing.</summary>
    public void Dispose()
    {
        if (_thread == IntPtr.Zero) return;
        Il2CppInterop.Runtime.IL2CPP.il2cpp_thread_detach(_thread);
        _thread = IntPtr.Zero;
    }
}
