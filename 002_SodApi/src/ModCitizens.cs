using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace SodApi;

// =============================================================================
//  ModCitizens - the "Mod.Citizens" facet, the mod's orders for citizens.
// =============================================================================
//
//  Moving a citizen is the host's part in a co-op game: the host's copy of the
//  game runs the citizens' AI for everyone, so a client's order is handed to
//  the host and is carried out there. The host needs SOD API running as well
//  (the order finishes with NoHost otherwise), and a client receives the
//  host's account of the order - its running and ending, where the citizen
//  got to, and whether the game had paused it.
// =============================================================================

public sealed class ModCitizens : IDisposable
{
    private readonly ModContext _mod;
    private readonly List<CitizenOrder> _active = new List<CitizenOrder>();

    internal ModCitizens(ModContext mod) => _mod = mod;

    /// <summary>Orders this mod has that are still going on.</summary>
    public IReadOnlyList<CitizenOrder> Active => new List<CitizenOrder>(_active);

    public int Count => _active.Count;

    /// <summary>This mod's active order for the citizen, if it has one.</summary>
    public CitizenOrder Of(CitizenRef citizen)
    {
        // Searches newest first, so a citizen's most recent order from this mod wins.
        for (int i = _active.Count - 1; i >= 0; i--)
            if (_active[i].Citizen == citizen) return _active[i];
        return null;
    }

    /// <summary>
    /// Cancels every order this mod has.
    ///
    /// Call on the main thread.
    /// </summary>
    public int CancelAll()
    {
        if (!MainThreadQueue.IsMain)
        {
            _mod.Log.Once("citizens-cancelall-offmain", "Mod.Citizens.CancelAll was called off the main thread; the call was ignored.", BepInEx.Logging.LogLevel.Warning);
            return 0;
        }
        int n = 0;
        // Cancel reaches Untrack, which removes from _active, hence the copy.
        foreach (var o in _active.ToArray())
            if (OrderEngine.Cancel(o, CitizenOrderEnd.Cancelled, "cancelled by " + _mod.Name)) n++;
        return n;
    }

    /// <summary>
    /// Adding an order already listed does nothing.
    /// </summary>
    internal void Add(CitizenOrder o) { if (!_active.Contains(o)) _active.Add(o); }
    internal void Remove(CitizenOrder o) => _active.Remove(o);

    void IDisposable.Dispose()
    {
        // The mod is gone: its handlers are going with it, so an order still
        // running on this machine is taken away without anyone being told.
        var all = _active.ToArray();
        // Cleared first, so the Untrack calls that follow find nothing left to remove.
        _active.Clear();
        foreach (var o in all)
        {
            try
            {
                if (MainThreadQueue.IsMain) OrderEngine.OnModUnloaded(o);
                else MainThreadQueue.Post(Kit.Self, () => OrderEngine.OnModUnloaded(o));
            }
            catch { }
        }
    }
}
