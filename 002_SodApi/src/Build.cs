/*
 * Exposes mod-facing handles and builders for placed builds, all backed by BuildEngine. BuildRef
 * holds only a string id. Each property looks up the current record through BuildEngine.Get on
 * every read and falls back to a default when the record is gone. Edit and remove calls resolve
 * the calling mod from the calling assembly and pass it to BuildEngine. BuildPlacement collects
 * settings into a fresh BuildRecord through chained calls. Place then hands the whole builder to
 * BuildEngine.Place, which returns a BuildRef. BuildChangedArgs carries a BuildRef with added and
 * removed flags.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SodApi;

/// <summary>
/// The default value has a null Id, so IsValid is false for BuildRef.None.
/// </summary>
public readonly struct BuildRef : IEquatable<BuildRef>
{
    public readonly string Id;
    internal BuildRef(string id) { Id = id ?? ""; }
    public static BuildRef None => default;

    public bool IsValid => !string.IsNullOrEmpty(Id);
    public bool Exists => BuildEngine.Get(Id) != null;
    public bool IsLoaded => BuildEngine.IsLoaded(Id);
    /// <summary>
    /// A missing record yields default(BuildKind) rather than throwing.
    /// </summary>
    public BuildKind Kind => BuildEngine.Get(Id) is { } record ? (BuildKind)record.K : default;
    public string Source => BuildEngine.Get(Id)?.Src ?? "";
    public string ModId => BuildEngine.Get(Id)?.Mod ?? "";
    public string Tag => BuildEngine.Get(Id)?.T ?? "";
    public string Layer => BuildEngine.Get(Id)?.L ?? "";
    /// <summary>
    /// A missing record yields a RoomRef with id 0.
    /// </summary>
    public RoomRef Room => new(BuildEngine.Get(Id)?.Room ?? 0);
    /// <summary>
    /// Missing or malformed arrays fall back: position to zero, rotation to identity (Euler zero),
    /// scale to one.
    /// </summary>
    public Vector3 Position => BuildRecord.Vec(BuildEngine.Get(Id)?.P, Vector3.zero);
    public Quaternion Rotation => Quaternion.Euler(BuildRecord.Vec(BuildEngine.Get(Id)?.R, Vector3.zero));
    public Vector3 Scale => BuildRecord.Vec(BuildEngine.Get(Id)?.S, Vector3.one);

    /// <summary>The spawned model, once it has loaded (may be null while streaming in or unloaded).</summary>
    public GameObject GameObject => BuildEngine.ModelObject(Id);
    /// <summary>The engine handle when this build is furniture (pass it to other SodApi verbs), else an invalid struct.</summary>
    public FurnitureLocation Furniture => BuildEngine.FurnitureOf(Id);
    /// <summary>The interactable when this build is an item.</summary>
    public InteractableRef Item => BuildEngine.ItemOf(Id);

    /// <summary>
    /// NoInlining keeps GetCallingAssembly pointing at the mod that called Move. If the method were
    /// inlined, it could report a different assembly and attribute the edit to the wrong mod. Each
    /// edit verb passes null for the components it does not supply.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Move(Vector3 position) => BuildEngine.Edit(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), Id, position, null, null);
    /// <summary>
    /// The quaternion is stored as Unity Euler angles in degrees, which lie in the 0 to 360 range.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Rotate(Quaternion rotation) => BuildEngine.Edit(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), Id, null, rotation.eulerAngles, null);
    /// <summary>Yaw only, degrees.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Face(float yawDegrees) => BuildEngine.Edit(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), Id, null, new Vector3(0, yawDegrees, 0), null);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetScale(Vector3 scale) => BuildEngine.Edit(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), Id, null, null, scale);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Remove() => BuildEngine.Remove(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), Id);

    /// <summary>
    /// Null and empty Ids compare equal, so BuildRef.None == new BuildRef(null). GetHashCode
    /// coalesces the same way to stay consistent.
    /// </summary>
    public bool Equals(BuildRef other) => string.Equals(Id ?? "", other.Id ?? "", StringComparison.Ordinal);
    public override bool Equals(object obj) => obj is BuildRef other && Equals(other);
    public override int GetHashCode() => (Id ?? "").GetHashCode();
    public static bool operator ==(BuildRef a, BuildRef b) => a.Equals(b);
    public static bool operator !=(BuildRef a, BuildRef b) => !a.Equals(b);
    /// <summary>
    /// Each call queries the engine twice, through Kind and Source.
    /// </summary>
    public override string ToString() => IsValid ? $"BuildRef({Id}: {Kind} {Source})" : "BuildRef(none)";
}

/// <summary>
/// Every setter mutates the shared record R and returns this, so calls chain. Later calls overwrite
/// earlier ones for the same field.
/// </summary>
public sealed class BuildPlacement
{
    internal readonly ModContext Mod;
    internal readonly BuildRecord R;
    internal bool Forced;
    internal bool HasPosition;

    /// <summary>
    /// A null mod leaves Mod empty, which BuildRecord.Valid rejects.
    /// </summary>
    internal BuildPlacement(ModContext mod, BuildKind kind, string src)
    { Mod = mod; R = new BuildRecord { K = (byte)kind, Src = src ?? "", Mod = mod?.Id ?? "" }; }

    public BuildPlacement At(Vector3 position) { R.P = BuildRecord.A(position); HasPosition = true; return this; }
    /// <summary>
    /// When the room has no native object, nothing is set and HasPosition stays false.
    /// </summary>
    public BuildPlacement At(RoomRef room)
    {
        var native = room.Native;
        if (native != null) { R.P = BuildRecord.A(native.middleRoomPosition); R.Room = room.Id; HasPosition = true; }
        return this;
    }
    /// <summary>
    /// Stores Euler degrees, matching the layout that BuildRef.Rotation reads back.
    /// </summary>
    public BuildPlacement Rotation(Quaternion rotation) { R.R = BuildRecord.A(rotation.eulerAngles); return this; }
    /// <summary>Yaw only, degrees.</summary>
    public BuildPlacement Facing(float yawDegrees) { R.R = new float[] { 0, yawDegrees, 0 }; return this; }
    /// <summary>
    /// For example, Scale(2) stores {2, 2, 2}.
    /// </summary>
    public BuildPlacement Scale(float uniform) => Scale(new Vector3(uniform, uniform, uniform));
    public BuildPlacement Scale(Vector3 scale) { R.S = BuildRecord.A(scale); return this; }
    /// <summary>
    /// Stored as a byte to match the record field.
    /// </summary>
    public BuildPlacement Collider(BuildCollider collider) { R.C = (byte)collider; return this; }
    public BuildPlacement Tag(string tag) { R.T = tag ?? ""; return this; }
    public BuildPlacement Force() { Forced = true; return this; }

    public BuildRef Place() => BuildEngine.Place(this);
}

/// <summary>
/// Setters are internal, so only SodApi code fills these arguments.
/// </summary>
public sealed class BuildChangedArgs : SodEventArgs
{
    internal BuildChangedArgs() { }
    public BuildRef Piece { get; internal set; }
    public bool Removed { get; internal set; }
    public bool Added { get; internal set; }
}
