// Stand-in for Il2CppSystem.Array, Il2CppSystem.Threading.Tasks.Task and the Il2CppSystem.IO namespace.
using System;

namespace Il2CppSystem
{
    public class Array : Object
    {
        public Array(IntPtr pointer) : base(pointer) { }
    }
}

namespace Il2CppSystem.Threading.Tasks
{
    public class Task : Object
    {
        /// <summary>
        /// Plain flags that callers set; nothing completes, cancels or faults the task here.
        /// </summary>
        public bool IsCompleted { get; set; }
        public bool IsCanceled { get; set; }
        public bool IsFaulted { get; set; }
    }
}

namespace Il2CppSystem.IO
{
    internal static class NamespaceMarker { }
}
