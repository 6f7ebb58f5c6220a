namespace SodApi;

/// <summary>Args of a save slot change (see SaveSlot.Changed).</summary>
public sealed class SlotChangedArgs<T> : SodEventArgs
{
    /// <summary>
    /// Only the kit creates these args, so handlers cannot fabricate them.
    /// </summary>
    internal SlotChangedArgs() { }
    /// <summary>The slot key — the suffix of the sidecar key "{modId}/{key}".</summary>
    public string Key { get; internal set; }
    /// <summary>The previous value — reference slots are NOT cloned, compare with care.</summary>
    public T Previous { get; internal set; }
    /// <summary>
    /// After an in-place Update on a reference slot, Value and Previous can be the same instance.
    /// </summary>
    public T Value { get; internal set; }
    /// <summary>
    /// Set comes from local writes, Loaded and Reset from restores, and Remote from host data on a
    /// client.
    /// </summary>
    public SlotChange Reason { get; internal set; }
}

/// <summary>Args of a save snapshot (BeforeSave / BeforeSaveAsync / AfterSave).</summary>
public class SaveArgs : SodEventArgs
{
    /// <summary>
    /// Created only by the kit. Handlers receive these and never construct them.
    /// </summary>
    internal SaveArgs() { }
    /// <summary>The SAVE FILE path.</summary>
    public string Path { get; internal set; }
    public string Name { get; internal set; }
    public bool IsQuickSave { get; internal set; }
    public bool IsOverwrite { get; internal set; }
}

/// <summary>Args of a completed save. Not cancellable.</summary>
public sealed class SavedArgs : SaveArgs
{
    internal SavedArgs() { }
    /// <summary>Whether the save succeeded.</summary>
    public bool Succeeded { get; internal set; }
}

/// <summary>Args of a loaded save.</summary>
public sealed class LoadArgs : SodEventArgs
{
    internal LoadArgs() { }
    public string Path { get; internal set; }
    public string Name { get; internal set; }
    public bool IsCoopCopy { get; internal set; }
    /// <summary>Whether the loaded save carried mod data.</summary>
    public bool HasModData { get; internal set; }
}

/// <summary>Args of a new game.</summary>
public sealed class NewGameArgs : SodEventArgs
{
    internal NewGameArgs() { }
    public LoadKind Kind { get; internal set; }
    public string CityName { get; internal set; }
    public bool IsSandbox { get; internal set; }
}

/// <summary>Args of a deleted save.</summary>
public sealed class SaveDeletedArgs : SodEventArgs
{
    internal SaveDeletedArgs() { }
    public string Path { get; internal set; }
    public string Name { get; internal set; }
    public bool IsIronman { get; internal set; }
}
