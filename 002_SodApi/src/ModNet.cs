using System;
using System.Collections.Generic;
using System.Linq;

namespace SodApi;

/// <summary>
/// A mod's network surface — a facet of its <see cref="ModContext"/>. Declaring any
/// endpoint makes the mod Networked; nothing here is visible to another mod, and an endpoint owned
/// by one mod rejects a caller holding another mod's context.
/// </summary>
public sealed class ModNet : IDisposable {
    internal readonly ModContext Mod;
    private readonly Dictionary<string, NetEndpoint> _byName = new(StringComparer.Ordinal);
    /// <summary>
    /// Cached schema hash; cleared under the lock on every new declaration and on Dispose.
    /// </summary>
    private uint? _schema;
    internal RateBucket OutRate;   // caller-side token bucket for Send

    internal ModNet(ModContext mod) { Mod = mod; }

    // ---- declarations ----
    // Declared once, in code, so the schema is agreed by every compatible manifest.

    /// <summary>A one-way typed message. <paramref name="senders"/> is enforced at the receiver.</summary>
    public NetMessage<T> Message<T>(string name,
        Senders senders = Senders.Anyone, NetDelivery delivery = NetDelivery.ReliableOrdered)
        => Register(name, $"senders {senders}, delivery {delivery}", () => new NetMessage<T>(this, name, senders, delivery));

    /// <summary>Ask the host to do something and get an accepted/deferred/denied answer.<br/>
    /// Hosted by the host: declare it where <c>Networked.Authority</c> is <c>Host</c>.</summary>
    public NetCommand<T> Command<T>(string name)
        => Register(name, "", () => new NetCommand<T>(this, name));

    /// <summary>A replicated value: one authoritative owner, last-write-wins, late joiners catch up.</summary>
    public NetVar<T> Var<T>(string name, T initial = default, bool persist = false) {
        // The initial value is shown as JSON, or "?" if it can't be serialized. It is only
        // compared when a name is declared again.
        string args = $"initial {(TrySerializeUtf8(initial) ?? "?")}, persist {persist}";
        return Register(name, args, () => new NetVar<T>(this, name, initial, persist));
    }

    private static string TrySerializeUtf8<T>(T v)
        => NetJson.TrySerialize(v, out byte[] b, out _) ? System.Text.Encoding.UTF8.GetString(b) : null;

    /// <summary>A replicated counter: any participant adds, the host totals, values sum.</summary>
    public NetCounter Counter(string name, long initial = 0, bool persist = false)
        => Register(name, $"initial {initial}, persist {persist}",
            () => new NetCounter(this, name, initial, persist));

    /// <summary>A replicated set: add/remove by any participant, the host decides, per-member state.</summary>
    public NetSet<T> Set<T>(string name, bool persist = false)
        => Register(name, $"persist {persist}", () => new NetSet<T>(this, name, persist));

    /// <summary>A keyed replicated map: one owner per key; late joiners catch up.</summary>
    public NetMap<TKey, TValue> Map<TKey, TValue>(string name, bool persist = false)
        => Register(name, $"persist {persist}", () => new NetMap<TKey, TValue>(this, name, persist));

    // ---- queries ----

    /// <summary>Is this mod live for the current session?</summary>
    public bool IsEnabled => NetGate.Networked(Mod);

    /// <summary>Why <see cref="IsEnabled"/> is false, or <c>null</c> when it is true.</summary>
    public string DisabledReason {
        get {
            // The mod's own disabled state is checked first, then session exclusion, then
            // ClientSide, then the handshake. The result is null only when none of these apply.
            if (Mod.IsDisabled) return "the mod is disabled" + (string.IsNullOrEmpty(Mod.DisabledReason) ? "" : ": " + Mod.DisabledReason);
            if (Mod.IsSessionOff) return "the host left the mod out of this co-op session";
            if (Mod.Coop == CoopPolicy.ClientSide) return "the mod is ClientSide (no network)";
            return Handshake.DisabledReason(Mod);
        }
    }

    /// <summary>Is this participant authoritative for the mod? Host and single-player: always true.<br/>
    /// A client with the mod enabled is authoritative only when the host is known NOT to run it;
    /// it then asserts its own fields.</summary>
    public bool IsAuthority => !(SessionState.Role == SessionRole.Client && IsEnabled) || Handshake.PeerHasMod(NetService.HostId, Mod) == false;

    /// <summary>Does <paramref name="player"/> run this mod? Unknown and non-SOD API are <c>false</c>.</summary>
    public bool HasMod(PlayerRef player) => player.IsLocal || Handshake.PeerHasMod(player.Id, Mod) == true;

    /// <summary>This mod's co-op participants.</summary>
    public IReadOnlyList<PlayerRef> PlayersWithMod
        => Sod.Session.Players.Where(HasMod).ToArray();

    /// <summary>Message/command/bootstrap counters for this mod.</summary>
    public ModNetStats Stats => NetStats.For(Mod);

    internal bool HasEndpoints { get { lock (_byName) return _byName.Count > 0; } }

    /// <summary>
    /// A fingerprint of every endpoint's schema — part of the handshake manifest, so peers
    /// agree on the wire format before either sends data.
    /// A version bump must not be the only thing standing between two differently-built
    /// "compatible" mods.
    /// </summary>
    internal uint SchemaHash {
        get {
            lock (_byName) {
                if (_schema.HasValue) return _schema.Value;
                // Schemas are sorted before joining, so declaring the same endpoints in another
                // order gives the same hash.
                string joined = string.Join("\n", _byName.Values.Select(e => e.Schema).OrderBy(s => s, StringComparer.Ordinal));
                return (_schema = Fnv.Hash(joined)).Value;
            }
        }
    }

    private TE Register<TE>(string name, string args, Func<TE> create) where TE : NetEndpoint {
        // Whitespace-only names are rejected along with empty ones.
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A network name must not be empty.", nameof(name));
        TE ep;
        lock (_byName) {
            // Declaring the same name with the same endpoint type returns the first instance; a
            // different type throws.
            if (_byName.TryGetValue(name, out NetEndpoint existing)) {
                if (existing is TE same) {
                    if (!string.Equals(same.DeclArgs, args, StringComparison.Ordinal))
                        Mod.Log.Once("net-redeclare:" + name,
                            $"{same.KindName} '{name}' was declared again with different arguments ({args}); " +
                            $"the first declaration ({same.DeclArgs}) is kept.", BepInEx.Logging.LogLevel.Warning);
                    // This early return skips MarkDirty, so declaring a name again never causes a
                    // manifest resend.
                    return same;   // idempotent re-registration is fine
                }
                throw new InvalidOperationException(
                    $"{Mod.Name}: network name '{name}' is already used by a {existing.KindName} of another type. " +
                    "Pick another name.");
            }
            ep = create();
            ep.DeclArgs = args ?? "";
            NetRegistry.Add(ep);
            _byName[name] = ep;
            _schema = null;
        }
        // Called outside the lock; the resend is coalesced by Tick.
        Handshake.MarkDirty();                  // re-send this participant's manifest (coalesced)
        return ep;
    }

    // ---- shutdown ----

    public void Dispose() {
        NetEndpoint[] all;
        // Takes a snapshot under the lock and detaches outside it. A Detach that throws does not
        // stop the remaining endpoints from being removed.
        lock (_byName) { all = _byName.Values.ToArray(); _byName.Clear(); _schema = null; }
        foreach (var e in all) { NetRegistry.Remove(e); try { e.Detach(); } catch { } }
        // The manifest is resent only if endpoints were actually removed.
        if (all.Length > 0) Handshake.MarkDirty();
    }

    public override string ToString() => Mod.Name + " network (" + (IsEnabled ? "on" : "off") + ")";
}
