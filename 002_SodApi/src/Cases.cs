namespace SodApi;

/// <summary>A murder was opened.</summary>
public class MurderArgs : SodEventArgs
{
    /// <summary>
    /// MurderId starts at -1, meaning no murder. IsMurderVictim and Find both treat a negative id
    /// that way.
    /// </summary>
    internal MurderArgs() { }

    /// <summary>The game's id, to look the murder up by.</summary>
    public int MurderId { get; internal set; } = -1;

    /// <summary>The victim.</summary>
    public CitizenRef Victim { get; internal set; }

    /// <summary>The killer. Invalid while a killer has not been picked.</summary>
    public CitizenRef Murderer { get; internal set; }

    /// <summary>Where the murder is.</summary>
    public MurderPhase Phase { get; internal set; }

    /// <summary>The native object, for anything not exposed here.</summary>
    public MurderController.Murder Native => MurderEvents.Find(MurderId);
}

/// <summary>Someone was picked to kill or to be killed, before the kill resolves.</summary>
public sealed class MurderPickedArgs : SodEventArgs
{
    /// <summary>
    /// Previous is built from the human id held before the pick. Id 1 maps to the local player, and
    /// 0 stays invalid.
    /// </summary>
    internal MurderPickedArgs() { }

    /// <summary>The picked citizen.</summary>
    public CitizenRef Citizen { get; internal set; }

    /// <summary>Who was picked before. Invalid for the first pick.</summary>
    public CitizenRef Previous { get; internal set; }

    /// <summary>The picked citizen's human.</summary>
    public Human Native => Citizen.Native;
}

/// <summary>A kill.</summary>
public sealed class MurderedArgs : MurderArgs
{
    /// <summary>
    /// WeaponPreset defaults to empty. A string read off the wire is never null either.
    /// </summary>
    internal MurderedArgs() { }

    /// <summary>The weapon, when one is known.</summary>
    public InteractableRef Weapon { get; internal set; }

    /// <summary>The weapon's preset. Can outlive the instance.</summary>
    public string WeaponPreset { get; internal set; } = "";

    /// <summary>Where the victim is.</summary>
    public RoomRef Room { get; internal set; }

    /// <summary>Where the victim is.</summary>
    public UnityEngine.Vector3 Position { get; internal set; }
}

/// <summary>A body report.</summary>
public sealed class BodyDiscoveredArgs : MurderArgs
{
    /// <summary>
    /// The murder id comes from the death. A negative one leaves IsMurderVictim false.
    /// </summary>
    internal BodyDiscoveredArgs() { }

    /// <summary>Who found it. Invalid when nobody did yet.</summary>
    public CitizenRef DiscoveredBy { get; internal set; }

    /// <summary>How it was found.</summary>
    public BodyReport How { get; internal set; }

    /// <summary>True for a murder victim. A death from anything else has no murder.</summary>
    public bool IsMurderVictim => MurderId >= 0;
}

/// <summary>A murder changed phase.</summary>
public sealed class MurderStateChangedArgs : MurderArgs
{
    /// <summary>
    /// On a client, Previous and Phase are read in that order from the host's packet.
    /// </summary>
    internal MurderStateChangedArgs() { }

    /// <summary>The phase it left.</summary>
    public MurderPhase Previous { get; internal set; }
}
