/*
 * Defines the argument types for two world events: a door changing its open or lock state, and a
 * room's lights being switched. Each class is sealed, with an internal constructor and internal
 * setters, so only this assembly creates and fills them while subscribers only read them. Each one
 * pairs a lightweight reference with the native game object.
 */
using Il2CppInterop.Runtime.InteropTypes;

namespace SodApi;

// --------------------------------------------------------------------------------------------------------------
// World
// --------------------------------------------------------------------------------------------------------------

/// <summary>A door opened, closed, locked or unlocked.</summary>
public sealed class DoorChangedArgs : SodEventArgs
{
    internal DoorChangedArgs() { }

    public DoorRef Door { get; internal set; }
    public NewDoor Native { get; internal set; }
    public CitizenRef Actor { get; internal set; }
    public Actor ActorNative { get; internal set; }

    /// <summary>
    /// The Is and Was pairs hold the state after and before the change, so a subscriber can tell
    /// which of open and locked flipped.
    /// </summary>
    public bool IsOpen { get; internal set; }
    public bool WasOpen { get; internal set; }
    public bool IsLocked { get; internal set; }
    public bool WasLocked { get; internal set; }
    public float Ajar { get; internal set; }
}

/// <summary>A room's lights were switched on or off.</summary>
public sealed class RoomLightsArgs : SodEventArgs
{
    internal RoomLightsArgs() { }

    public RoomRef Room { get; internal set; }
    public NewRoom Native { get; internal set; }
    public bool IsOn { get; internal set; }
    public CitizenRef Actor { get; internal set; }
    public AddressRef Address { get; internal set; }
}
