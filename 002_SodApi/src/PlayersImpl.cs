/*
 * Reads where a human is: position, room, address and building, either as refs or as raw native
 * pointers. Every read accepts a null human and then returns a zero vector, a default ref or
 * IntPtr.Zero. InventoryItem is an immutable snapshot of one inventory slot whose null strings
 * become "".
 */
using System;
using UnityEngine;

namespace SodApi;

public readonly struct InventoryItem
{
    internal InventoryItem(int slot, string hotkey, InteractableRef item, Interactable native,
                           string presetName, string name)
    {
        Slot = slot;
        // Null text is stored as "", so ToString and callers never see null strings.
        Hotkey = hotkey ?? "";
        Item = item;
        Native = native;
        PresetName = presetName ?? "";
        Name = name ?? "";
    }

    public int Slot { get; }
    public string Hotkey { get; }
    public InteractableRef Item { get; }
    public Interactable Native { get; }
    public string PresetName { get; }
    public string Name { get; }

    /// <summary>
    /// Slot 2 named "Lighter" with preset "LighterPreset" prints "[2] Lighter (LighterPreset)".
    /// </summary>
    public override string ToString() => $"[{Slot}] {Name} ({PresetName})";
}

/// <summary>Player position / room / location / building reads.</summary>
internal static class PlayersImpl
{
    /// <summary>
    /// A null human gives Vector3.zero, which cannot be told apart from a human standing at the
    /// origin.
    /// </summary>
    internal static Vector3 Position(Human h) => h != null ? h.transform.position : Vector3.zero;

    internal static RoomRef Room(Human h) => h != null ? RoomRef.From(h.currentRoom) : default;

    internal static AddressRef Address(Human h) => h != null ? AddressRef.From(h.currentGameLocation) : default;

    internal static BuildingRef Building(Human h) => h != null ? BuildingRef.From(h.currentBuilding) : default;

    /// <summary>
    /// Returns the Il2Cpp native pointer of the room, or IntPtr.Zero when the human or its room is
    /// null.
    /// </summary>
    internal static IntPtr RoomPtr(Human h)
    {
        var room = h != null ? h.currentRoom : null;
        return room != null ? room.Pointer : IntPtr.Zero;
    }

    internal static IntPtr LocationPtr(Human h)
    {
        var location = h != null ? h.currentGameLocation : null;
        return location != null ? location.Pointer : IntPtr.Zero;
    }

    internal static IntPtr BuildingPtr(Human h)
    {
        var building = h != null ? h.currentBuilding : null;
        return building != null ? building.Pointer : IntPtr.Zero;
    }
}
