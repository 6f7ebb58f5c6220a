namespace SodApi;

/// <summary>Where a player is, and what happened to it.</summary>
public class PlayerEventArgs : SodEventArgs
{
    /// <summary>
    /// Citizen and Native are derived from Player on every read.
    /// </summary>
    internal PlayerEventArgs() { }

    /// <summary>The player this is about.</summary>
    public PlayerRef Player { get; internal set; }

    /// <summary>The player as a citizen.</summary>
    public CitizenRef Citizen => CitizenRef.Of(Player);

    /// <summary>True for the local player.</summary>
    public bool IsLocalPlayer => Player.IsLocal;

    /// <summary>The player's human.</summary>
    public Human Native => Player.Native;
}

/// <summary>The player moved between rooms.</summary>
public sealed class PlayerRoomChangedArgs : PlayerEventArgs
{
    /// <summary>
    /// From and To can be invalid. The native getters prefer the held room and fall back to
    /// resolving the ref.
    /// </summary>
    internal PlayerRoomChangedArgs() { }

    /// <summary>The room it left. Invalid when there was none.</summary>
    public RoomRef From { get; internal set; }

    /// <summary>The room it entered. Invalid when there is none.</summary>
    public RoomRef To { get; internal set; }

    /// <summary>The room it left.</summary>
    public NewRoom FromNative => FromRoom ?? From.Native;

    /// <summary>The room it entered.</summary>
    public NewRoom ToNative => ToRoom ?? To.Native;

    /// <summary>
    /// The building of the room it entered. Invalid standing outside.
    /// </summary>
    public AddressRef Address => To.Address;

    // Held so a native consumer still gets the native object.
    internal NewRoom FromRoom, ToRoom;
}

/// <summary>
/// The player crossed between indoors and outdoors, between buildings, or onto a street.
/// </summary>
public sealed class PlayerLocationChangedArgs : PlayerEventArgs
{
    /// <summary>
    /// IsInside tests only To, so a move from one street to another leaves it false. The native
    /// getters try the held location, then the building, then the street.
    /// </summary>
    internal PlayerLocationChangedArgs() { }

    /// <summary>The building it left. Invalid when there was none.</summary>
    public AddressRef From { get; internal set; }

    /// <summary>The building it is in. Invalid when there is none.</summary>
    public AddressRef To { get; internal set; }

    /// <summary>The street it left. Invalid when there was none.</summary>
    public StreetRef FromStreet { get; internal set; }

    /// <summary>The street it is on. Invalid when there is none.</summary>
    public StreetRef ToStreet { get; internal set; }

    /// <summary>True when it ended up indoors.</summary>
    public bool IsInside => To.IsValid;

    /// <summary>The location it left.</summary>
    public NewGameLocation FromNative => FromLoc ?? (NewGameLocation)From.Native ?? FromStreet.Native;

    /// <summary>The location it is in.</summary>
    public NewGameLocation ToNative => ToLoc ?? (NewGameLocation)To.Native ?? ToStreet.Native;

    // Held so a native consumer gets the native object.
    internal NewGameLocation FromLoc, ToLoc;
}

/// <summary>The player entered or left a building.</summary>
public sealed class PlayerBuildingChangedArgs : PlayerEventArgs
{
    /// <summary>
    /// Entered is also true when moving straight from one building to another. Left is true only
    /// when ending outside. Both are false when From and To are both invalid.
    /// </summary>
    internal PlayerBuildingChangedArgs() { }

    /// <summary>The building it left. Invalid when it was outside.</summary>
    public BuildingRef From { get; internal set; }

    /// <summary>The building it is in. Invalid when it is outside.</summary>
    public BuildingRef To { get; internal set; }

    /// <summary>True when it walked in.</summary>
    public bool Entered => To.IsValid;

    /// <summary>True when it walked out.</summary>
    public bool Left => From.IsValid && !To.IsValid;
}

/// <summary>The player went down.</summary>
public sealed class PlayerKnockedOutArgs : PlayerEventArgs
{
    internal PlayerKnockedOutArgs() { }

    /// <summary>True for a dirty death.</summary>
    public bool IsDirtyDeath { get; internal set; }
}

/// <summary>The player got back up.</summary>
public sealed class PlayerRecoveredArgs : PlayerEventArgs
{
    internal PlayerRecoveredArgs() { }

    /// <summary>How long it was down.</summary>
    public float Seconds { get; internal set; }
}
