/*
 * Keeps per-mod and process-wide registries of declared context-menu actions. Declare reuses or
 * creates an action in the mod's ModActionSet, then adds it to a global list whose array snapshot
 * is replaced under the lock, so readers iterate without locking. The first declaration acquires
 * the menu hooks on the main thread. Remove undoes both registrations, then on the main thread
 * retires the native object, notifies the runtime and, after the last action, releases the hooks.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SodApi;

// Every action one mod owns; disposing the set removes them all.
internal sealed class ModActionSet : IDisposable
{
    internal readonly Dictionary<string, ModAction> ById = new(StringComparer.Ordinal);

    public void Dispose()
    {
        ModAction[] all;
        // Copy first, because each Remove deletes from ById under this same lock and would change
        // the dictionary during enumeration.
        lock (ById)
        {
            all = new ModAction[ById.Count];
            ById.Values.CopyTo(all, 0);
        }
        foreach (var a in all) a.Remove();
    }
}

internal static class ActionRegistry
{
    private static readonly object _lock = new();
    private static readonly List<ModAction> _all = new();
    private static ModAction[] _snapshot = Array.Empty<ModAction>();
    /// <summary>
    /// Incremented atomically before use, so the first declared action gets order 1.
    /// </summary>
    private static int _order;
    // raw interaction pointer -> disposition. Racy dictionary reads in the hot
    // path; writes are copy-on-write under the lock.
    private static Dictionary<IntPtr, Entry> _byPtr = new();

    internal readonly struct Entry
    {
        internal readonly EntryKind Kind;
        internal readonly ModAction Action;

        internal Entry(EntryKind kind, ModAction action)
        {
            Kind = kind;
            Action = action;
        }
    }

    internal enum EntryKind : byte { Custom, Stop, Retired }

    // Retired native objects stay referenced here for the life of the process.
    private static readonly List<object> _retiredObjects = new();

    internal static ModAction[] Snapshot => _snapshot;

    internal static ModAction Declare(ModContext mod, string id, LocalizedText label)
    {
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("An action needs a non-empty id.", nameof(id));
        mod ??= ModRegistry.Unknown;
        id = id.Trim();
        var set = mod.Facet(c => new ModActionSet());
        ModAction a;
        lock (set.ById)
        {
            // A removed action under the same id is replaced by a fresh instance rather than
            // revived.
            if (set.ById.TryGetValue(id, out var existing) && !existing.IsRemoved)
            {
                mod.Log.Warning("Action '" + id + "' is declared twice; the second declaration returns the first action with the new label.");
                return existing.Text(label);
            }
            a = new ModAction(mod, id, label, Interlocked.Increment(ref _order));
            set.ById[id] = a;
        }
        bool first;
        lock (_lock)
        {
            first = _all.Count == 0;
            _all.Add(a);
            _snapshot = _all.ToArray();
        }
        if (!mod.IsSodApi) mod.Own(a);
        if (first)
        {
            if (MainThreadQueue.IsMain) ActionHooks.Acquire();
            else MainThreadQueue.Post(Kit.Self, ActionHooks.Acquire);
        }
        return a;
    }

    internal static void Remove(ModAction a)
    {
        bool last;
        lock (_lock)
        {
            // A second removal of the same action finds nothing in the list and stops here.
            if (!_all.Remove(a)) return;
            _snapshot = _all.ToArray();
            last = _all.Count == 0;
        }
        if (a.Mod.TryGetFacet<ModActionSet>(out var set))
        {
            // Delete only if the id still maps to this instance, since IsRemoved is set before
            // this runs and a redeclaration may already have stored a newer action.
            lock (set.ById) { if (set.ById.TryGetValue(a.Id, out var cur) && ReferenceEquals(cur, a)) set.ById.Remove(a.Id); }
        }
        a.Mod.Disown(a);
        Action body = () =>
        {
            Retire(a);
            ActionRuntime.OnRemoved(a);
            if (last) ActionHooks.Release();
        };
        if (MainThreadQueue.IsMain) body();
        else MainThreadQueue.Post(Kit.Self, body);
    }

    internal static void Track(IntPtr ptr, EntryKind kind, ModAction a)
    {
        if (ptr == IntPtr.Zero) return;
        // Copy-on-write: TryGet reads without the lock and sees either the old or the new
        // dictionary, never one being modified.
        lock (_lock) _byPtr = new Dictionary<IntPtr, Entry>(_byPtr) { [ptr] = new Entry(kind, a) };
    }

    internal static bool TryGet(IntPtr ptr, out Entry e) => _byPtr.TryGetValue(ptr, out e);

    // A removed action's native object stays mapped as retired and is kept alive.
    private static void Retire(ModAction a)
    {
        var g = a.GameAction;
        if (g == null) return;
        lock (_lock)
        {
            // Map the pointer as retired so later lookups still recognise the object after the
            // action is gone.
            _byPtr = new Dictionary<IntPtr, Entry>(_byPtr) { [((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)g).Pointer] = new Entry(EntryKind.Retired, a) };
            _retiredObjects.Add(g);
            if (a.GamePreset != null) _retiredObjects.Add(a.GamePreset);
        }
    }
}
