using System;
using System.Collections.Generic;
using System.Text.Json;

namespace SodApi;

// <summary>Values a mod stores on one interactable as JSON, keyed by the host's numbering of that interactable.</summary>

public sealed class ItemData
{
    private readonly ModContext _mod;
    private readonly int _key;

    /// <summary>
    /// Values are stored under the host's number so every machine reads the same entry, while Id
    /// stays in this machine's numbering.
    /// </summary>
    internal ItemData(ModContext mod, int id) { _mod = mod; Id = id; _key = CoopWorld.ToHost(id); }

    /// <summary>The interactable's id.</summary>
    public int Id { get; }

    /// <summary>The interactable these values belong to.</summary>
    public InteractableRef Item => new(Id);

    /// <summary>Every key with a value.</summary>
    public IReadOnlyList<string> Keys => ItemDataEngine.Keys(_mod, _key);

    /// <summary>Whether a value is stored under key.</summary>
    public bool Has(string key) => ItemDataEngine.Raw(_mod, _key, key) != null;

    /// <summary>The value under key read as T, or fallback if there is none or the type differs.</summary>
    public T Get<T>(string key, T fallback = default)
    {
        var raw = ItemDataEngine.Raw(_mod, _key, key);
        if (raw == null) return fallback;
        // A value of another type or malformed JSON yields fallback instead of throwing.
        try { return JsonSerializer.Deserialize<T>(raw); }
        catch { return fallback; }
    }

    /// <summary>The value under key as a number, or fallback if it is missing or not a number.</summary>
    public float GetNumber(string key, float fallback = 0f) => Get(key, fallback);

    /// <summary>Stores value under key as JSON (null removes it).</summary>
    public void Set<T>(string key, T value)
    {
        // Null removes the key rather than storing JSON null, so Has is false afterwards.
        if (value is null) { Remove(key); return; }
        string raw;
        try { raw = JsonSerializer.Serialize(value); }
        catch (Exception e)
        {
            // Logged once per key; the previous value, if any, is left in place.
            _mod.Log.Once("itemdata-ser:" + key, "Item data '" + key + "': the value cannot be stored: " + e.Message); return;
        }
        ItemDataEngine.Write(_mod, _key, key, raw);
    }

    /// <summary>Adds delta to the number stored under key (0 if there is none) and returns the result.</summary>
    public float Add(string key, float delta)
    {
        // A missing key counts as 0: stored 2.5 with delta 1 stores and returns 3.5. The read and
        // the write are separate calls.
        float value = GetNumber(key) + delta;
        Set(key, value);
        return value;
    }

    /// <summary>Removes the value under key; does nothing if there is none.</summary>
    public void Remove(string key) => ItemDataEngine.Write(_mod, _key, key, null);

    /// <summary>Removes every value this item holds.</summary>
    public void Clear() { foreach (var key in Keys) Remove(key); }

    public override string ToString() => $"ItemData(#{Id}, {_mod.Id}: {Keys.Count} keys)";
}

/// <summary>
/// Describes one change to a stored item value; ItemId is in the host's numbering, like the storage
/// key, not the local Id.
/// </summary>
public sealed class ItemDataChangedArgs : SodEventArgs
{
    /// <summary>Id of the mod whose value changed.</summary>
    public string ModId { get; internal set; } = "";
    /// <summary>The key that changed.</summary>
    public string Key { get; internal set; } = "";

    internal ItemDataChangedArgs() { }

    /// <summary>The interactable's id, in the host's numbering.</summary>
    public int ItemId { get; internal set; }
    /// <summary>Whether the value was removed rather than replaced.</summary>
    public bool Removed { get; internal set; }
}
