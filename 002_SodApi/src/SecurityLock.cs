/*
 * SecurityLock wraps a door or an interactable reference and holds no lock state of its own: every
 * property and action forwards to SecurityEngine on each call. Actions identify the calling mod by
 * its assembly through ModRegistry and pass a label naming the method. The two event argument
 * classes carry the data for a camera sighting and for a forced door, and only this assembly can
 * set their values.
 */
namespace SodApi;

public sealed class SecurityLock
{
    /// <summary>
    /// The constructor is internal, so only this assembly can create locks.
    /// </summary>
    internal SecurityLock(DoorRef door, InteractableRef item) { Door = door; Item = item; }
    public DoorRef Door { get; }
    public InteractableRef Item { get; }
    public bool IsLocked { get { return SecurityEngine.Locked(this); } }
    public float Strength { get { return SecurityEngine.Strength(this); } }
    public bool HasKeypad { get { return SecurityEngine.Keypad(this); } }
    /// <summary>
    /// Code and CodeKnown both look up the lock's code through LockCode again on every read.
    /// </summary>
    public string Code { get { return SecurityEngine.CodeOf(SecurityEngine.LockCode(this)); } }
    public bool CodeKnown { get { return SecurityEngine.Known(SecurityEngine.LockCode(this)); } }

    /// <summary>
    /// NoInlining is needed because GetCallingAssembly reports the caller of the method that
    /// contains the call. If this method were inlined, the wrong assembly, and so the wrong mod,
    /// could be credited.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Unlock() { return SecurityEngine.SetLocked(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), this, false, "SecurityLock.Unlock"); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Lock() { return SecurityEngine.SetLocked(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), this, true, "SecurityLock.Lock"); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool SetCode(string code) { return SecurityEngine.SetCode(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), SecurityEngine.LockCode(this), code, "SecurityLock.SetCode"); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool LearnCode(PlayerRef player = default) { return SecurityEngine.Learn(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), SecurityEngine.LockCode(this), player, "SecurityLock.LearnCode"); }

    /// <summary>
    /// Door is preferred when it is valid; otherwise the text falls back to Item.
    /// </summary>
    public override string ToString() { return Door.IsValid ? "SecurityLock(" + Door + ")" : "SecurityLock(" + Item + ")"; }
}

public sealed class CameraSpottedArgs : SodEventArgs
{
    internal CameraSpottedArgs() { }
    public PlayerRef Player { get; internal set; }
    public SecurityDevice Device { get; internal set; }
    public AddressRef Address { get; internal set; }
    public BuildingRef Building { get; internal set; }
    public int Escalation { get; internal set; }
}

public sealed class DoorForcedArgs : SodEventArgs
{
    internal DoorForcedArgs() { }
    public DoorRef Door { get; internal set; }
    public DoorForceKind How { get; internal set; }
    public CitizenRef Who { get; internal set; }
}
