using System.Collections.Generic;
using UnityEngine;

namespace SodApi;

// ======================================================================
// Forensics — persistent crime evidence planted by mods: prints,
// footprints and blood, listed per mod and reported when found.
// ======================================================================

/// <summary>A recorded crime trace.</summary>
public sealed class ForensicTrace
{
    /// <summary>
    /// Built from the engine's stored record. Every property is fixed at construction except
    /// IsFound.
    /// </summary>
    internal ForensicTrace(ForensicsEngine.TraceDto d)
    {
        Id = d.I; ModId = d.M; Kind = (TraceKind)d.K; Tag = d.G ?? "";
        // A zero owner id means the trace has no owner.
        Owner = d.O != 0 ? new CitizenRef(d.O) : CitizenRef.None;
        // Kind 2 stores its position in U/V/W. Every other kind uses X/Y/Z.
        Position = d.K == 2 ? new Vector3(d.U, d.V, d.W) : new Vector3(d.X, d.Y, d.Z);
        Room = new RoomRef(d.R);
        // The stored item id is in co-op form and is converted to the local id. A zero means no
        // item.
        Item = d.A != 0 ? new InteractableRef(CoopWorld.ToLocal(d.A)) : InteractableRef.None;
        // The planting time is stored as an absolute game minute.
        PlantedAt = GameDate.FromAbsoluteMinute(d.C);
    }
    public int Id { get; }
    public string ModId { get; }
    public TraceKind Kind { get; }
    public string Tag { get; }
    public CitizenRef Owner { get; }
    public Vector3 Position { get; }
    public RoomRef Room { get; }
    public InteractableRef Item { get; }
    public GameDate PlantedAt { get; }
    /// <summary>
    /// This is read from the engine on every access, so it reflects finds made after this object
    /// was built.
    /// </summary>
    public bool IsFound => ForensicsEngine.IsFound(Id);

    /// <summary>
    /// Delete THIS specific trace by id. Only the owning mod may remove it;
    /// the caller is identified by its calling assembly, so the method is
    /// kept from being inlined.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Remove()
    {
        var asm = System.Reflection.Assembly.GetCallingAssembly();
        return ForensicsEngine.Remove(ModRegistry.ForAssembly(asm), Id);
    }

    public override string ToString() => $"ForensicTrace({Id}, {Kind}, {Tag})";
}

/// <summary>A print left on an item.</summary>
public sealed class ItemPrint
{
    internal ItemPrint() { }
    public CitizenRef Owner { get; internal set; }
    public GameDate MadeAt { get; internal set; }
    public bool IsPermanent { get; internal set; }
}

/// <summary>A recorded footprint.</summary>
public sealed class FootprintInfo
{
    internal FootprintInfo() { }
    public CitizenRef Owner { get; internal set; }
    public Vector3 Position { get; internal set; }
    public float Yaw { get; internal set; }
    public float Dirt { get; internal set; }
    public float Blood { get; internal set; }
    public GameDate MadeAt { get; internal set; }
    public RoomRef Room { get; internal set; }
}

/// <summary>A recorded blood spray/spatter pattern.</summary>
public sealed class BloodInfo
{
    internal BloodInfo() { }
    public string Pattern { get; internal set; }
    public Vector3 Origin { get; internal set; }
    public Vector3 Target { get; internal set; }
    public RoomRef Room { get; internal set; }
    public GameDate MadeAt { get; internal set; }
    public int Drops { get; internal set; }
}

/// <summary>A print picked up off a surface.</summary>
public sealed class ScannedPrint
{
    internal ScannedPrint() { }
    public TraceKind Kind { get; internal set; }
    public CitizenRef Owner { get; internal set; }
    public Vector3 Position { get; internal set; }
    public InteractableRef Item { get; internal set; }
}

/// <summary>A print was scanned.</summary>
public sealed class PrintScannedArgs : SodEventArgs
{
    internal PrintScannedArgs() { }
    /// <summary>The print left on the scanned surface (Owner/Position valid).</summary>
    public TraceKind Kind { get; internal set; }
    public CitizenRef Owner { get; internal set; }
    public Vector3 Position { get; internal set; }
    /// <summary>The surface it was lifted from.</summary>
    public InteractableRef Surface { get; internal set; }
    /// <summary>The evidence item for the scan.</summary>
    public InteractableRef Item { get; internal set; }
    /// <summary>The evidence carried by <see cref="Item"/>, or null.</summary>
    public Evidence Evidence => Item.Native?.evidence;
    /// <summary>The print as the native fingerprint type, or null.</summary>
    public EvidenceFingerprint Fingerprint =>
        ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)Evidence)?.TryCast<EvidenceFingerprint>();
    /// <summary>The recorded trace (the matching Print), or null.</summary>
    public ForensicTrace Trace { get; internal set; }
}

/// <summary>A mod's trace was found by <c>Player</c>.</summary>
public sealed class TraceFoundArgs : SodEventArgs
{
    internal TraceFoundArgs() { }
    public ForensicTrace Trace { get; internal set; }
    public PlayerRef Player { get; internal set; }
}

/// <summary>
/// Per-mod forensics API: record crime traces, list them, and learn when
/// they are found.
/// </summary>
public sealed class ModForensics
{
    private readonly ModContext _mod;
    internal readonly SodEvent<TraceFoundArgs> FoundEvent;   // backing store; the visible API is Found
    internal ModForensics(ModContext mod)
    {
        _mod = mod;
        // The mod id is part of the event name, so each mod gets its own Found event and only
        // hears about its own traces.
        FoundEvent = new SodEvent<TraceFoundArgs>("Forensics.Found " + mod.Id);
    }

    public ForensicTrace Print(InteractableRef item, CitizenRef owner, string tag = null, GameSpan? lasts = null) =>
        ForensicsEngine.PlantPrint(_mod, item, owner, tag, lasts);
    public ForensicTrace Footprint(Vector3 position, CitizenRef owner, float yaw = 0f,
        float dirt = 0.8f, float blood = 0f, string tag = null) =>
        ForensicsEngine.PlantFootprint(_mod, position, owner, yaw, dirt, blood, tag);
    public ForensicTrace Blood(Vector3 position, CitizenRef owner = default, float amount = 1f,
        Vector3? towards = null, string pattern = null, string tag = null, GameSpan? lasts = null) =>
        ForensicsEngine.PlantBlood(_mod, position, owner, amount, towards, pattern, tag, lasts);

    /// <summary>This mod's traces currently on map.</summary>
    public IReadOnlyList<ForensicTrace> Traces => ForensicsEngine.Traces(_mod.Id);

    /// <summary>Fires when THIS mod's trace is found by a player.</summary>
    public SodEvent<TraceFoundArgs> Found
    {
        get => FoundEvent;
        // Accepted-and-ignored: writers must not crash.
        set { }
    }
}
