using UnityEngine;

namespace SodApi;

/// <summary>What kind of thing an objective's goal is.</summary>
public enum ObjectiveGoalKind : byte
{
    /// <summary>No authored step behind it: decided by hand (<see cref="ObjectiveHandle.Complete"/> and <see cref="ObjectiveHandle.Fail"/>).</summary>
    Manual = 0,
    /// <summary>Reaching a room.</summary>
    Room,
    /// <summary>Reaching any room of an address.</summary>
    Address,
    /// <summary>Reaching a building.</summary>
    Building,
    /// <summary>Reaching a position, within its radius.</summary>
    Position,
    /// <summary>Holding the item, on its live Interactable.</summary>
    Item,
    /// <summary>Holding any item of a preset, by name.</summary>
    ItemPreset,
    /// <summary>Having inspected an item.</summary>
    Inspect,
    /// <summary>Having an evidence card found.</summary>
    Evidence,
    /// <summary>Talking to a citizen. The goal names the citizen.</summary>
    TalkTo,
}

/// <summary>
/// What an objective is about, as data. Values, so that values can be told
/// apart: a goal rebuilt from save data is the same thing as the one an
/// author declared.
/// </summary>
public readonly struct ObjectiveGoal : IEquatable<ObjectiveGoal>
{
    /// <summary>
    /// A null key is stored as an empty string. The position is kept as three floats.
    /// </summary>
    internal ObjectiveGoal(ObjectiveGoalKind kind, int id, string? key, Vector3 position, float radius)
    {
        Kind = kind;
        TargetId = id;
        TargetKey = key ?? "";
        _x = position.x; _y = position.y; _z = position.z;
        Radius = radius;
    }

    private readonly float _x, _y, _z;

    public ObjectiveGoalKind Kind { get; }
    public int TargetId { get; }
    public string TargetKey { get; }
    public Vector3 Position => new(_x, _y, _z);
    public float Radius { get; }

    /// <summary>
    /// The default value: kind Manual, id 0, zero position and radius.
    /// </summary>
    public static ObjectiveGoal Manual => default;

    /// <summary>Reaching a room</summary>
    public static ObjectiveGoal ReachRoom(RoomRef room) => new(ObjectiveGoalKind.Room, room.Id, null, default, 0);
    /// <summary>Reaching any room of an address.</summary>
    public static ObjectiveGoal ReachAddress(AddressRef address) => new(ObjectiveGoalKind.Address, address.Id, null, default, 0);
    /// <summary>Reaching a building.</summary>
    public static ObjectiveGoal ReachBuilding(BuildingRef building) => new(ObjectiveGoalKind.Building, building.Id, null, default, 0);
    /// <summary>Reaching a position, within its radius.</summary>
    public static ObjectiveGoal ReachPosition(Vector3 position, float radius = 2f) => new(ObjectiveGoalKind.Position, 0, null, position, radius > 0 ? radius : 2f);
    /// <summary>Holding the item, on its live Interactable. Player-only.</summary>
    public static ObjectiveGoal PickUp(InteractableRef item) => new(ObjectiveGoalKind.Item, item.Id, null, default, 0);
    /// <summary>Holding any item of a preset, by name.</summary>
    public static ObjectiveGoal PickUpAny(string presetName) => new(ObjectiveGoalKind.ItemPreset, 0, presetName, default, 0);
    /// <summary>Having inspected an item.</summary>
    public static ObjectiveGoal Inspect(InteractableRef item) => new(ObjectiveGoalKind.Inspect, item.Id, null, default, 0);
    /// <summary>Having an evidence card found.</summary>
    public static ObjectiveGoal Discover(string evidenceId) => new(ObjectiveGoalKind.Evidence, 0, evidenceId, default, 0);
    /// <summary>Talking to their subject.</summary>
    public static ObjectiveGoal TalkTo(CitizenRef citizen) => new(ObjectiveGoalKind.TalkTo, citizen.Id, null, default, 0);

    /// <summary>
    /// The thing the goal is about, by its in-game name: the place a step
    /// is about, the item a step is asking for. Empty when nothing is
    /// named after it.
    /// </summary>
    public string TargetName
    {
        get
        {
            // Any exception while resolving the target gives an empty name, as do Manual and
            // Position.
            try
            {
                switch (Kind)
                {
                    case ObjectiveGoalKind.Room: return ((RoomRef)TargetId).Name;
                    case ObjectiveGoalKind.Address: return ((AddressRef)TargetId).Name;
                    case ObjectiveGoalKind.Building: return ((BuildingRef)TargetId).Name;
                    case ObjectiveGoalKind.Item:
                    case ObjectiveGoalKind.Inspect: return ((InteractableRef)TargetId).Name;
                    case ObjectiveGoalKind.TalkTo: return ((CitizenRef)TargetId).Name;
                    case ObjectiveGoalKind.ItemPreset: return TargetKey;
                    case ObjectiveGoalKind.Evidence:
                        var e = CasesImpl.EvidenceById(TargetKey);
                        // Evidence with no card found, or a card without a name, shows its id.
                        return e != null ? e.name ?? TargetKey : TargetKey;
                }
            }
            catch { }
            return "";
        }
    }

    /// <summary>
    /// Exact float comparison on every field. GetHashCode combines the same fields, so equal goals
    /// hash alike.
    /// </summary>
    public bool Equals(ObjectiveGoal other)
        => Kind == other.Kind && TargetId == other.TargetId && TargetKey == other.TargetKey
           && _x == other._x && _y == other._y && _z == other._z && Radius == other.Radius;

    public override bool Equals(object? obj) => obj is ObjectiveGoal g && Equals(g);
    public override int GetHashCode() => HashCode.Combine(Kind, TargetId, TargetKey, _x, _y, _z, Radius);
    public static bool operator ==(ObjectiveGoal a, ObjectiveGoal b) => a.Equals(b);
    public static bool operator !=(ObjectiveGoal a, ObjectiveGoal b) => !a.Equals(b);

    /// <summary>
    /// Position prints at most one decimal: (12.34, 0, 5) with radius 2 reads "Position (12.3, 0,
    /// 5) r=2".
    /// </summary>
    public override string ToString() => Kind switch
    {
        ObjectiveGoalKind.Manual => "Manual",
        ObjectiveGoalKind.Position => $"Position ({_x:0.#}, {_y:0.#}, {_z:0.#}) r={Radius:0.#}",
        ObjectiveGoalKind.ItemPreset or ObjectiveGoalKind.Evidence => $"{Kind} {TargetKey}",
        _ => $"{Kind} {TargetId}",
    };
}

/// <summary>Whether a goal is met right now, judged on the live player and world.</summary>
internal static class Goals
{
    /// <summary>True when the goal is met at this moment.</summary>
    internal static bool IsMet(ObjectiveGoal g)
    {
        switch (g.Kind)
        {
            // An id of 0 or below is never met. A player inside a vent does not count as being in
            // the room or address. Building has no vent check.
            case ObjectiveGoalKind.Room: return g.TargetId > 0 && Sod.Player.Room.Id == g.TargetId && !Sod.Player.IsInVent;
            case ObjectiveGoalKind.Address: return g.TargetId > 0 && Sod.Player.Address.Id == g.TargetId && !Sod.Player.IsInVent;
            case ObjectiveGoalKind.Building: return g.TargetId > 0 && Sod.Player.Building.Id == g.TargetId;
            case ObjectiveGoalKind.Position:
            {
                // Never met until the player is ready. Distances are compared squared with the
                // boundary included: radius 2 and offset (1, 1, 1) give 3 <= 4, which is met.
                if (!Sod.Player.IsReady) return false;
                var p = Sod.Player.Position;
                float dx = p.x - g.Position.x, dy = p.y - g.Position.y, dz = p.z - g.Position.z;
                return dx * dx + dy * dy + dz * dz <= g.Radius * g.Radius;
            }
            case ObjectiveGoalKind.Item:
                // Id 0 is never met. Only the player's inventory is searched.
                if (g.TargetId == 0) return false;
                foreach (var i in Sod.Player.Inventory) if (i.Item.Id == g.TargetId) return true;
                return false;
            case ObjectiveGoalKind.ItemPreset:
                return !string.IsNullOrEmpty(g.TargetKey) && Sod.Player.HasItem(g.TargetKey);
            case ObjectiveGoalKind.Inspect:
                return Inspected(g.TargetId);
            case ObjectiveGoalKind.Evidence:
            {
                var ev = CasesImpl.EvidenceById(g.TargetKey);
                return ev != null && ev.isFound;
            }
            case ObjectiveGoalKind.TalkTo:
                return TalkingTo(g.TargetId);
        }
        // Manual and any unknown kind are never met by themselves.
        return false;
    }

    /// <summary>
    /// Whether the interactable carries the passed variable the game
    /// records once it has been examined.
    /// </summary>
    private static bool Inspected(int id)
    {
        // Id 0 is never inspected. One entry of that type is enough.
        if (id == 0) return false;
        var it = ((InteractableRef)id).Native;
        var pv = it != null ? it.pv : null;
        if (pv == null) return false;
        const int ExaminedState = 30;
        for (int i = 0; i < pv.Count; i++)
        {
            var p = pv[i];
            if (p != null && (int)p.varType == ExaminedState) return true;
        }
        return false;
    }

    /// <summary>Whether the player is in dialog with the citizen of that id.</summary>
    private static bool TalkingTo(int humanId)
    {
        if (humanId == 0) return false;
        var ic = InteractionController.Instance;
        // Only counts while dialog mode is on. A talking-to actor that is not a Human never
        // matches.
        if (ic == null || !ic.dialogMode) return false;
        var talk = ic.talkingTo;
        var actor = talk != null ? talk.isActor : null;
        var human = actor != null ? actor.TryCast<Human>() : null;
        return human != null && human.humanID == humanId;
    }
}
