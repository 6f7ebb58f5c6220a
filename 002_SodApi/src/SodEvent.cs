namespace SodApi;

/// <summary>
/// A typed event owned by the framework. Handlers are added and removed like a normal C# event:
/// <code>
/// someEvent += OnSomething;   // collects + tracks
/// someEvent -= OnSomething;   // removes + untracks
/// </code>
/// The declared field is just a holder; many mods can subscribe to it, and each subscription is
/// owned by the mod that made it.
/// </summary>
public sealed class SodEvent<T>
{
    /// <summary>False when the game hook behind this event could not be installed on this build.</summary>
    public bool IsAvailable { get; internal set; } = true;
    private readonly Action _activate;
    private readonly Action _deactivate;
    private bool _activated;
    private bool _activationFailed;
    /// <summary>
    /// Why the hook could not be installed; null while the event is available. The hook is tried
    /// again once its last subscriber has left and a new one subscribes.
    /// </summary>
    public string UnavailableReason { get; internal set; }
    /// <summary>Handlers on this event are essential: one-shot handlers still run for mods whose session is off.</summary>
    internal bool ReachesInactiveMods;
    /// <summary>
    /// Copy-on-write: every add and remove swaps in a new array under _lock, so Raise can read the
    /// field once without locking and walk a snapshot that later changes cannot alter.
    /// </summary>
    private Entry[] _entries = Array.Empty<Entry>();
    private readonly object _lock = new();

    public string Name { get; }
    internal SodEvent(string name, Action activate = null, Action deactivate = null)
    {
        Name = name;
        _activate = activate;
        _deactivate = deactivate;
    }

    /// <summary>How many handlers are currently subscribed (across all mods).</summary>
    public int SubscriberCount => _entries.Length;

    /// <summary>True while at least one handler is subscribed.</summary>
    internal bool HasSubscribers => _entries.Length != 0;

    // ------------------------------------------------------------------
    // Subscription. The owning mod is read off the calling assembly; NoInlining keeps
    // GetCallingAssembly on the caller's frame.
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public Subscription Subscribe(Action<T> handler, Run run = Run.Everywhere)
        => Add(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), handler, run, false);

    /// <summary>
    /// A null mod falls back to the calling assembly, which is why this overload also needs
    /// NoInlining.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public Subscription Subscribe(ModContext mod, Action<T> handler,
        Run run = Run.Everywhere)
        => Add(mod ?? ModRegistry.ForAssembly(
                   System.Reflection.Assembly.GetCallingAssembly()),
               handler, run, false);

    /// <summary>Like <see cref="Subscribe(System.Action{T},Run)"/>, but the handler removes itself after the first matching event.</summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public Subscription Once(Action<T> handler, Run run = Run.Everywhere)
        => Add(ModRegistry.ForAssembly(
                   System.Reflection.Assembly.GetCallingAssembly()),
               handler, run, true);

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public Subscription Once(ModContext mod, Action<T> handler,
        Run run = Run.Everywhere)
        => Add(mod ?? ModRegistry.ForAssembly(
                   System.Reflection.Assembly.GetCallingAssembly()),
               handler, run, true);

    /// <summary>Remove a handler — same effect as <c>-=</c>. No-op if it was never added.</summary>
    public void Unsubscribe(Action<T> handler)
    {
        if (handler == null) return;
        // All matching entries leave under one lock, so only one caller sees the event go
        // empty and releases the hook.
        List<Entry> removed;
        bool empty;
        lock (_lock)
        {
            removed = new List<Entry>();
            // Every entry holding this delegate leaves, so a handler subscribed twice is fully
            // removed by one call. The delegates are compared with ==, so a new delegate for the
            // same method and target also matches.
            foreach (var x in _entries) if (x.Handler == handler) removed.Add(x);
            if (removed.Count == 0) return;
            var b = new Entry[_entries.Length - removed.Count];
            int n = 0;
            foreach (var x in _entries) if (x.Handler != handler) b[n++] = x;
            _entries = b;
            empty = b.Length == 0;
        }
        // Finish and Deactivate run outside the lock, so end callbacks and hook removal never run
        // while _lock is held.
        foreach (var x in removed) Finish(x);
        if (empty) Deactivate();
    }

    /// <summary>
    /// + and - add and remove a handler, as on a C# event. NoInlining keeps
    /// GetCallingAssembly on the subscribing mod's frame.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static SodEvent<T> operator +(SodEvent<T> e, Action<T> handler)
    {
        e?.Add(ModRegistry.ForAssembly(
                   System.Reflection.Assembly.GetCallingAssembly()),
               handler, Run.Everywhere, false);
        return e;
    }
    public static SodEvent<T> operator -(SodEvent<T> e, Action<T> handler) { e?.Unsubscribe(handler); return e; }
    // ------------------------------------------------------------------

    private Subscription Add(ModContext mod, Action<T> handler, Run run, bool once)
    {
        if (handler == null) throw new ArgumentNullException(nameof(handler));
        // the registry always passes a context; this is only defensive.
        mod ??= ModRegistry.Unknown;
        var entry = new Entry
        {
            Handler = handler, Run = run, Once = once,
            Site = new GuardSite(mod, Name) { Essential = ReachesInactiveMods },
        };
        // The token removes this exact entry rather than matching by handler. Disposing one
        // subscription leaves other subscriptions of the same delegate in place.
        var sub = new Subscription(() => Remove(entry));
        entry.Sub = sub;
        // The framework's own subscriptions are not owned by a mod, so no mod's Dispose releases
        // them.
        if (!mod.IsSodApi) mod.Own(sub);
        lock (_lock)
        {
            var a = new Entry[_entries.Length + 1];
            Array.Copy(_entries, a, _entries.Length);
            a[_entries.Length] = entry;
            _entries = a;
        }
        // This runs on every add, outside the lock. It returns at once while the hook is marked
        // active.
        Activate();
        return sub;
    }

    private void Remove(Entry entry)
    {
        // The subscription leaves the event before it is told it has ended.
        if (!Detach(entry, out var empty)) return;   // already removed elsewhere
        Finish(entry);
        if (empty) Deactivate();
    }

    /// <summary>Removes <paramref name="entry"/> under the event lock — or fails if it is
    /// already gone. A removed entry must also be <see cref="Finish">finished</see>, so its
    /// <see cref="Subscription"/> ends and leaves the mod's ownership.</summary>
    private bool Detach(Entry entry, out bool nowEmpty)
    {
        lock (_lock)
        {
            nowEmpty = false;
            int i = Array.IndexOf(_entries, entry);
            if (i < 0) return false;
            var a = new Entry[_entries.Length - 1];
            Array.Copy(_entries, 0, a, 0, i);
            Array.Copy(_entries, i + 1, a, i, _entries.Length - i - 1);
            _entries = a;
            nowEmpty = a.Length == 0;
            return true;
        }
    }

    private static void Finish(Entry entry)
    {
        entry.Site.Retire();
        entry.Sub?.Ended();
    }

    // -- framework internals --
    private void Activate()
    {
        // _activated is set before the attempt, so a failed install still counts as active. It is
        // retried only after Deactivate clears the flag when the last subscriber leaves.
        if (_activated || _activate == null) return;
        _activated = true;
        // A hook this game build lacks must not break the mods sharing the process: mark the
        // event unavailable and log the reason instead of throwing from a subscription.
        try
        {
            _activate();
            if (_activationFailed)
            {   // recovered after an earlier failure
                _activationFailed = false;
                IsAvailable = true; UnavailableReason = null;
            }
        }
        catch (Exception ex)
        {
            _activationFailed = true;
            IsAvailable = false;
            UnavailableReason = Guard.Unwrap(ex).Message;
            Kit.Log?.LogWarning($"Event {Name} is unavailable on this game build: {UnavailableReason}");
        }
    }
    private void Deactivate()
    {
        // The entry count is read again here, so a subscriber that arrived after the removal keeps
        // the hook installed.
        if (!_activated || _deactivate == null || _entries.Length != 0) return;
        _activated = false;
        // A failure while removing the hook is ignored; the event is already marked inactive.
        try { _deactivate(); } catch { }
    }
    /// <summary>Installs the hook again if it is not currently active.</summary>
    internal void EnsureActive() => Activate();

    // -------------------------------------------------------------------
    // Invocation
    // -------------------------------------------------------------------

    internal void Raise(T args)
    {
        // This is read once. Handlers added during this pass wait for the next raise, and a
        // handler removed during this pass may still be called from the snapshot.
        var entries = _entries;
        if (entries.Length == 0) return;
        var filterable = args as ISodEventArgs;
        for (int i = 0; i < entries.Length; i++)
        {
            var entry = entries[i];
            // Run filters apply only when the args implement ISodEventArgs; otherwise every entry
            // is called.
            if (filterable != null && !Passes(entry.Run, filterable)) continue;
            // one-shot handlers of a session-off mod are skipped unless the event is essential.
            if (entry.Once && entry.Site.Mod.IsSessionOff && !entry.Site.Essential) continue;
            bool lastLeaves = false;
            // DETACH BEFORE running a once-handler: a handler that raises the same event while it
            // runs would otherwise see itself still subscribed and receive its own callback again.
            if (entry.Once && !Detach(entry, out lastLeaves)) continue;
            // Only Run.Everywhere handlers receive non-local events inside a mirror scope;
            // Authority and Owner handlers have already been filtered by Passes.
            bool mirror = filterable != null && entry.Run == Run.Everywhere
                && filterable.Origin != Origin.Local;
            if (mirror) ExecScope.EnterMirror(Name);
            try { entry.Site.Invoke(entry.Handler, args); }
            finally
            {
                if (mirror) ExecScope.ExitMirror();
                // The finally block finishes a once-entry, and may release the hook, even when its
                // handler throws.
                if (entry.Once) { Finish(entry); if (lastLeaves) Deactivate(); }
            }
        }
    }

    /// <summary>
    /// Owner: when the event names a valid player, only that player's machine runs the handler;
    /// otherwise the authority runs it. Unknown Run values pass.
    /// </summary>
    private static bool Passes(Run run, ISodEventArgs a) => run switch
    {
        Run.Everywhere => true,
        Run.Authority => a.IsAuthoritative,
        Run.Owner => a.By.IsValid ? a.By.IsLocal : a.IsAuthoritative,
        _ => true,
    };

    // -------------------------------------------------------------------
    private sealed class Entry
    {
        public Action<T> Handler;
        public Run Run;
        public GuardSite Site;
        public bool Once;
        public Subscription Sub;   // the token it hands back; retired when it leaves
    }
}

/// <summary>
/// Per-thread execution provenance: whether a mirrored event (one that did not originate
/// locally) is flowing on this thread, and bypass scopes that lift that suppression.
/// </summary>
internal static class ExecScope
{
    /// <summary>
    /// ThreadStatic: each thread keeps its own counters, starting at zero, so a mirror open on one
    /// thread never affects another.
    /// </summary>
    [ThreadStatic] private static int _mirror;
    [ThreadStatic] private static int _bypass;
    /// <summary>The event currently flowing as a mirror.</summary>
    [ThreadStatic] private static string _event;

    /// <summary>True while a mirrored event flows on this thread and no bypass scope is open.</summary>
    internal static bool InMirror => _mirror > 0 && _bypass == 0;
    /// <summary>The event named <b>at the outermost nesting level</b>; inner scopes don't
    /// overwrite it.</summary>
    internal static string MirrorEvent => _event;

    /// <summary>Nesting is counted; entering while already inside is fine — only the
    /// transition from zero records the event.</summary>
    internal static void EnterMirror(string evt)
    {
        // Example: EnterMirror("A") then EnterMirror("B") leaves _mirror at 2 and MirrorEvent as
        // "A".
        if (_mirror++ == 0) _event = evt;
    }
    /// <summary>Paired with every EnterMirror, including abnormal (exception) exits.</summary>
    internal static void ExitMirror()
    {
        // an extra exit must never drive _mirror negative.
        if (--_mirror <= 0) { _mirror = 0; _event = null; }
    }

    /// <summary>Opens a scope in which <see cref="InMirror"/> reads false; dispose it to close.
    /// <paramref name="reason"/> says why the mirror is lifted.</summary>
    internal static IDisposable Bypass(string reason)
    {
        _bypass++;
        // The bypass count is clamped at zero on close, like _mirror.
        return new Scope(() => _bypass = Math.Max(0, _bypass - 1));
    }

    /// <summary>Disposable form of <see cref="EnterMirror"/>/<see cref="ExitMirror"/>.</summary>
    internal static IDisposable Mirror(string evt)
    {
        EnterMirror(evt);
        return new Scope(ExitMirror);
    }

    private sealed class Scope : IDisposable
    {
        private Action _end;
        public Scope(Action end) => _end = end;
        /// <summary>
        /// _end is cleared before it is invoked, so disposing twice closes the scope only once.
        /// </summary>
        public void Dispose() { var a = _end; _end = null; a?.Invoke(); }
    }
}
