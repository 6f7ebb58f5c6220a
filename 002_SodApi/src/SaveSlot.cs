using System;
using System.Collections.Generic;
using System.Text.Json;

namespace SodApi;

/// <summary>
/// One typed participant of the world save.
///   var diary = mod.Save.Slot("diary", () => new Diary());
///   diary.Value.Read.Add(id); diary.Update(_ => _);
/// Captured under the key "slot/{modId}/{key}" — never into the game
/// save schema. JSON is the format; Version + migrate lets old slots be read after an
/// update. Update mutates Value in place and notifies (coop: host replaces, clients mirror).
/// </summary>
public sealed class SaveSlot<T> : ISlotParticipant, ISaveParticipant
{
    readonly ModContext _mod;
    readonly Func<T> _default;
    readonly Func<JsonElement, int, T> _migrate;
    readonly SodEvent<SlotChangedArgs<T>> _changed;
    readonly string _hubKey;

    T _value;
    bool _loaded, _client;
    GuardSite _siteUpdate, _siteDefault, _siteMigrate;
    /// <summary>
    /// Reference types other than string can change in place, so getting the same instance back
    /// does not prove the value is unchanged.
    /// </summary>
    readonly bool _mutableRef = !typeof(T).IsValueType && typeof(T) != typeof(string);

    internal SaveSlot(ModContext mod, string key, Func<T> defaultValue, int version,
        Func<JsonElement, int, T> migrate, SaveScope scope)
    {
        _mod = mod;
        Key = key;
        Version = version;
        Scope = scope;
        _default = defaultValue;
        _migrate = migrate;
        _hubKey = HubKey(mod, key);
        _changed = new SodEvent<SlotChangedArgs<T>>("Save.Slot " + mod.Id + "/" + key);
        // Slots start on the default value with IsLoaded false until a restore or host snapshot
        // arrives.
        _value = MakeDefault();
    }

    internal static string HubKey(ModContext mod, string key) => "slot/" + mod.Id + "/" + key;

    /// <summary>The slot key — also the suffix of the sidecar key "{modId}/{key}".</summary>
    public string Key { get; }
    /// <summary>World-scoped (one for everyone, host owns it) or per-player (each client its own copy).</summary>
    public SaveScope Scope { get; }
    /// <summary>The schema version — migrate is called with the OLD version when the stored one is lower.</summary>
    public int Version { get; }
    public ModContext Mod => _mod;
    /// <summary>Whether the save data (or a co-op snapshot) has arrived yet — before that <see cref="Value"/> is the default.</summary>
    public bool IsLoaded => _loaded;
    /// <summary>False on a co-op client for a world-scoped slot: the value is a read-only mirror.</summary>
    public bool CanWrite => Effective == SaveScope.PerPlayer || Sod.Session.IsAuthority;

    /// <summary>The current value. Mutate it in place (or use <see cref="Update"/> to apply + notify).</summary>
    public T Value { get => _value; set => Write(value); }
    /// <summary>
    /// A null slot converts to default(T) instead of throwing.
    /// </summary>
    public static implicit operator T(SaveSlot<T> slot) => slot == null ? default : slot._value;

    /// <summary>Read-modify-write: change(current) is the new value (it may mutate the current instance and return it). Raises Changed; a co-op client sends the command to the host.</summary>
    public void Update(Func<T, T> change)
    {
        if (change == null) return;
        // Off the main thread the call is queued and replayed on the main thread, so callers get
        // no result or exception back.
        if (!MainThreadQueue.IsMain)
        {
            MainThreadQueue.Post(_mod, () => Update(change));
            return;
        }
        if (!CheckWrite()) return;
        // If change throws, the guarded site handles it and the current value stays as it was.
        if (!(_siteUpdate ??= _mod.Site("Save slot " + Key + ": Update")).TryInvoke(() => change(_value), out T next))
            return;
        Assign(next, SlotChange.Set, Origin.Local, PlayerRef.Local, OwnAuthority, broadcast: true,
            forceNotify: true); // an Update is an explicit mutation: always notify
    }

    /// <summary>Back to the default value (raises Changed).</summary>
    public void Reset() => Write(MakeDefault());

    /// <summary>A World slot each co-op player keeps and writes as its own copy (it acts per player).</summary>
    public SaveSlot<T> Client() { _client = true; return this; }

    /// <summary>
    /// Assignments are discarded; the event instance is always the one created in the constructor.
    /// </summary>
    public SodEvent<SlotChangedArgs<T>> Changed { get => _changed; set { } }

    public override string ToString() => Key + " = " + _value;

    // ---- derived facts ----

    bool OwnAuthority => Effective == SaveScope.PerPlayer || Sod.Session.IsAuthority;

    /// <summary>
    /// The EFFECTIVE scope: a World slot of a mod that is not co-op aware, or marked Client, acts per player;
    /// otherwise the explicit Scope.
    /// </summary>
    SaveScope Effective => Scope != SaveScope.World || (_mod.Coop != CoopPolicy.ClientSide && !_client) ? Scope
                          : SaveScope.PerPlayer;

    void Write(T value)
    {
        if (!MainThreadQueue.IsMain) { var v = value; MainThreadQueue.Post(_mod, () => Write(v)); return; }
        if (!CheckWrite()) return;
        Assign(value, SlotChange.Set, Origin.Local, PlayerRef.Local, OwnAuthority, broadcast: true, forceNotify: false);
    }

    bool CheckWrite()
    {
        if (Effective != SaveScope.World) return true;
        if (Sod.Session.IsClient)
        {
            string msg = "Save slot '" + Key + "' is World-scoped and belongs to the host; the write on this co-op client was ignored. " +
                         "Use SaveScope.PerPlayer for data of this player, or send a command to the host.";
            // Dev builds turn the ignored client write into an exception so it shows up during
            // development.
            if (KitConfig.IsDev) throw new InvalidOperationException(msg);
            _mod.Log.Once("slot-client:" + Key, msg, BepInEx.Logging.LogLevel.Warning);
            return false;
        }
        return SharedWrites.Allow(_mod, "save slot '" + Key + "'");
    }

    void Assign(T value, SlotChange reason, Origin origin, PlayerRef by, bool authoritative,
        bool broadcast, bool forceNotify)
    {
        T prev = _value;
        // A Set with an equal value is skipped. The exception is a mutable reference handed back
        // as the same instance, because it may have been mutated in place. Loaded, Reset and
        // Remote never count as same.
        bool same = reason == SlotChange.Set && !forceNotify &&
                    EqualityComparer<T>.Default.Equals(prev, value) &&
                    !(_mutableRef && prev != null && ReferenceEquals(prev, value));
        _value = value;
        // Any restore, reset or remote apply marks the slot loaded. A plain Set does not.
        if (reason != SlotChange.Set) _loaded = true;
        if (same) return; // nothing observable changed

        if (_changed.HasSubscribers)
        {
            var a = new SlotChangedArgs<T> { Key = Key, Previous = prev, Value = value, Reason = reason }
                .Stamp(origin, by, authoritative);
            _changed.Raise(a);
        }
        // Only the host marks world slots dirty. Restores and remote applies pass broadcast false,
        // so incoming data is not sent back out.
        if (broadcast && Effective == SaveScope.World && Sod.Session.IsHost)
            SaveService.MarkDirty(this);
    }

    T MakeDefault()
    {
        if (_default == null) return default;
        return (_siteDefault ??= _mod.Site("Save slot " + Key + ": default"))
            .TryInvoke(_default, out T v) ? v : default;
    }

    /// <summary>
    /// Envelope example: Version 2 and a value with A = 1 give {"v":2,"data":{"A":1}}.
    /// </summary>
    string Encode() => "{\"v\":" + Version + ",\"data\":" + JsonSerializer.Serialize(_value, SaveJson.Options) + "}";

    bool TryDecode(string json, out T value)
    {
        value = default;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            int stored = 0;
            JsonElement data = root;
            // Anything without this envelope, including a bare value, is read whole as stored
            // version 0. It therefore goes through migrate whenever Version is above 0.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("v", out var vv) && vv.TryGetInt32(out int sv)
                && root.TryGetProperty("data", out var dd))
            { stored = sv; data = dd; }

            // The migrate result is used as is, with no second deserialization. Without migrate,
            // old data is deserialized straight into the current T.
            if (stored < Version && _migrate != null)
            {
                // Cloned so migrate can keep the element after the document is disposed.
                var copy = data.Clone();
                int from = stored;
                return (_siteMigrate ??= _mod.Site("Save slot " + Key + ": migrate"))
                    .TryInvoke(() => _migrate(copy, from), out value);
            }
            if (stored > Version)
                _mod.Log.Once("slot-newer:" + Key, "Save slot '" + Key + "' was saved by a newer version of the mod (data v" +
                    stored + ", mod v" + Version + "); reading it as is.", BepInEx.Logging.LogLevel.Warning);
            value = JsonSerializer.Deserialize<T>(data, SaveJson.Options);
            return true;
        }
        catch (Exception e)
        {
            // Any parse, deserialize or migrate failure lands here. Restore then falls back to the
            // default and reports Reset.
            _mod.Log.Warning("Save slot '" + Key + "': the stored data could not be read (" + Guard.Unwrap(e).Message + "); using the default value.");
            return false;
        }
    }

    // ---- ISaveParticipant ----
    string ISaveParticipant.Key => _hubKey;
    ModContext ISaveParticipant.Owner => _mod;
    // THIS instance's effective scope.
    bool ISaveParticipant.WorldScoped => Effective == SaveScope.World;
    SaveScope ISlotParticipant.Scope => Effective;
    string ISaveParticipant.Capture() => Encode();
    void ISaveParticipant.Restore(string json)
    {
        bool ok = TryDecode(json, out T v);
        // forceNotify makes listeners see every load, even when it equals the current value.
        Assign(ok ? v : MakeDefault(), ok ? SlotChange.Loaded : SlotChange.Reset, Origin.Restore,
            PlayerRef.None, OwnAuthority, broadcast: false, forceNotify: true);
    }
    void ISaveParticipant.Reset()
        => Assign(MakeDefault(), SlotChange.Reset, Origin.Restore, PlayerRef.None, OwnAuthority, false, true);

    // ---- ISlotParticipant ----
    void ISlotParticipant.ApplyRemote(string json, bool snapshot)
    {
        // An undecodable remote value is dropped and the local mirror keeps its current value.
        if (!TryDecode(json, out T v)) return;
        Assign(v, SlotChange.Remote, snapshot ? Origin.Restore : Origin.Remote, PlayerRef.Host,
            authoritative: false, broadcast: false, forceNotify: true);
    }
    void ISlotParticipant.Unload()
    {
        // Unload raises no Changed event.
        _value = MakeDefault();
        _loaded = false;
    }
}
