using System.Text.Json;

namespace SodApi;

/// <summary>
/// A mod's own save space (<c>Sod.Save</c>): named, typed slots registered
/// with the save hub, plus the mod's directory in the current save.
/// </summary>
public sealed class ModSave : IDisposable
{
    private readonly ModContext _mod;
    private readonly Dictionary<string, ISlotParticipant> _slots = new(StringComparer.Ordinal);
    private readonly object _lock = new();

    internal ModSave(ModContext mod) { _mod = mod; }

    /// <summary>
    /// Declares (or returns the already-declared) typed slot. A second
    /// declaration with another scope or version keeps the first and warns
    /// once; one with another type throws.
    /// </summary>
    /// <typeparam name="T">The slot's own serializable shape.</typeparam>
    /// <param name="key">Unique within this mod.</param>
    /// <param name="defaultValue">Factory for the value when the save holds none.</param>
    /// <param name="version">The current shape's version (at least 1).</param>
    /// <param name="migrate">Upgrades a stored value of an older shape version to <typeparamref name="T"/>.</param>
    /// <param name="scope">Where the value lives: with the world (default) or at the account level.</param>
    public SaveSlot<T> Slot<T>(string key, Func<T>? defaultValue, int version = 1,
        Func<JsonElement, int, T?>? migrate = null, SaveScope scope = SaveScope.World)
    {
        if (string.IsNullOrEmpty(key)) throw new ArgumentException("A save slot needs a non-empty key.", nameof(key));
        SaveSlot<T> slot;
        lock (_lock)
        {
            // A redeclaration returns the same slot object, so repeated calls share one value.
            if (_slots.TryGetValue(key, out var existing))
            {
                if (existing is SaveSlot<T> typed)
                {
                    // A mismatch warns once per key for the life of this mod's log, not on every
                    // call.
                    if (typed.Scope != scope || typed.Version != version)
                        _mod.Log.Once("slot-redeclared:" + key,
                            $"Save slot '{key}' was declared again with a different scope or version; the first declaration is kept.");
                    return typed;
                }
                throw new InvalidOperationException(
                    $"Save slot '{key}' already exists with another type ({existing.GetType().GetGenericArguments()[0].Name}).");
            }
            // A version below 1 is clamped: 0 or -3 becomes 1.
            slot = new SaveSlot<T>(_mod, key, defaultValue, Math.Max(1, version), migrate, scope);
            _slots[key] = slot;
        }
        // The slot is registered after the lock is released, so the save hub is never called while
        // _lock is held.
        SaveHub.Register(slot);
        return slot;
    }

    /// <summary>
    /// <see cref="Slot{T}(string,Func{T},int,Func{JsonElement,int,T},SaveScope)"/> for a
    /// ready default value: a reference-typed <paramref name="defaultValue"/> is
    /// serialized once and each call deserializes a fresh copy, so shared
    /// mutable defaults (the usual trap of the factory overload) do not exist.
    /// </summary>
    public SaveSlot<T> Slot<T>(string key, T defaultValue, int version = 1,
        Func<JsonElement, int, T?>? migrate = null, SaveScope scope = SaveScope.World)
        => Slot(key, CopyFactory(defaultValue), version, migrate, scope);

    /// <summary>The directory for this mod's own files in the current save.</summary>
    public string Directory => SaveService.ModDirectory(_mod);
    /// <summary>True while a save is loaded.</summary>
    public bool HasSave => SaveService.CurrentPath != null;
    /// <summary>True when the current save holds data this mod stored before.</summary>
    public bool HasStoredData => SaveService.HasStoredData(_mod);
    /// <summary>The declared slot keys (snapshot).</summary>
    public IReadOnlyCollection<string> Keys { get { lock (_lock) return new List<string>(_slots.Keys); } }

    /// <summary>Forgets every declared slot and unregisters each from the save hub.</summary>
    public void Dispose()
    {
        ISlotParticipant[] released;
        lock (_lock)
        {
            // The slots are copied and cleared under the lock, then unregistered outside it, the
            // same ordering Slot uses.
            released = new ISlotParticipant[_slots.Count];
            _slots.Values.CopyTo(released, 0);
            _slots.Clear();
        }
        foreach (var slot in released) SaveHub.Unregister(slot);
    }

    /// <summary>A factory returning an independent, freshly deserialized copy of <paramref name="value"/> per call (null, value types and strings are returned as-is).</summary>
    private static Func<T> CopyFactory<T>(T value)
    {
        // Value types are copied on return, and strings cannot be mutated, so one instance can be
        // returned every time.
        if (value is null || typeof(T).IsValueType || typeof(T) == typeof(string)) return () => value;
        string json;
        try { json = JsonSerializer.Serialize(value, SaveJson.Options); }
        catch { return () => value; }   // unserializable: one shared instance (error path)
        // A fresh deserialization on each call, so changes to one returned default never reach the
        // next.
        return () => JsonSerializer.Deserialize<T>(json, SaveJson.Options)!;
    }
}
