using System;

namespace SodApi;

internal sealed partial class Il2CppThreadScope : IDisposable
{
    /// <summary>
    /// Pointer-sized native handle, kept as nint.
    /// </summary>
    private nint _thread;
}
