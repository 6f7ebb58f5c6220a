using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SodApi;

// Work posted from any thread, run on the main thread by 'Drain'.
internal static class MainThreadQueue
{
    /// <summary>
    /// Until Capture runs, IsMain is false on every thread, so Capture must be called from the main
    /// thread.
    /// </summary>
    private static int _mainId = -1;
    private static readonly ConcurrentQueue<(ModContext owner, Action a)> _queue = new();
    internal static void Capture() => _mainId = Thread.CurrentThread.ManagedThreadId;
    internal static bool IsMain => Thread.CurrentThread.ManagedThreadId == _mainId;
    internal static void Post(ModContext mod, Action a) => _queue.Enqueue((mod, a));

    // At most 4096 items per drain, each through its mod's one-shot site.
    internal static void Drain()
    {
        // Items beyond the budget wait for the next Drain. Items posted during a drain may run in
        // the same drain if budget remains.
        int budget = 4096;
        while (budget-- > 0 && _queue.TryDequeue(out var w)) w.owner.OneShotSite("MainThread.Post").Invoke(w.a);
    }
}
