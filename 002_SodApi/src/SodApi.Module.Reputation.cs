using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SodApi;

#region Per-mod facade

/// <summary>
/// Deals in faction standings: per save, per player.
/// </summary>
public sealed class ModReputation
{
    private readonly ModContext _mod;

    internal ModReputation(ModContext mod) => _mod = mod;

    /// <summary>Declare a faction. The builder is the whole configuration.
    /// <code>
    /// var iau = Reputation.Faction("iau", new LocalizedText("International"), f => f
    ///     .MembersByJob("Diplomat")
    ///     .MembersByCompany("Interpol_CompanyPreset")
    ///     .Range(-100, 100)
    ///     .Level(new LocalizedText("Trusted"),  25)
    ///     .Level(new LocalizedText("Honoured"), 60)
    ///     .OnMemberKilled(-25));
    /// </code>
    /// Re-declaring an existing id hands back the existing object.</summary>
    public ModFaction Faction(string id, LocalizedText name, Action<FactionBuilder>? configure = null)
    {
        // Blank or whitespace-only ids are refused. The id is trimmed before it becomes part of
        // the key, so " iau" and "iau" name the same faction.
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("A faction id is required.", nameof(id));

        // A null name falls back to the id as the faction's text.
        return ReputationEngine.Declare(_mod, id.Trim(), name ?? new LocalizedText(id), configure);
    }

    /// <summary>A faction by its id; null when there is no such one.</summary>
    public ModFaction? Get(string id)
        => string.IsNullOrWhiteSpace(id) ? null : ReputationEngine.Find(_mod.Id + "/" + id.Trim());
}

#endregion

#region Faction

/// <summary>A named band of a faction's scale, beginning at a value (inclusive). A player is in the
/// highest band whose beginning they have reached, or in the lowest one when they have reached none.</summary>
public sealed class FactionLevel
{
    internal FactionLevel(LocalizedText name, int from)
    {
        Name = name;
        From = from;
    }

    /// <summary>The band's word.</summary>
    public LocalizedText Name { get; }

    /// <summary>The score the band begins at; a player is in it while their score is at least this.</summary>
    public int From { get; }

    /// <inheritdoc />
    public override string ToString() => Name + " (" + From + "+)";
}

/// <summary>
/// One faction: a per-save standing per player (starting at <see cref="FactionBuilder.Start"/>, held on
/// <see cref="FactionBuilder.Range"/>), an optional notice and level change when it crosses a band
/// (<see cref="FactionBuilder.Level"/>), the citizens who belong to it
/// (<see cref="FactionBuilder.Members(Func{CitizenRef, bool})"/>) and — on those — what dying does to standing
/// (<see cref="FactionBuilder.OnMemberKilled"/>) and what each change carries over to another faction
/// (<see cref="FactionBuilder.Linked"/>).
/// </summary>
public sealed class ModFaction
{
    // Written while declaring, read afterwards.
    internal int MinValue = -100, MaxValue = 100, StartValue;
    /// <summary>
    /// Stays null until a Members call sets it. While it is null, nobody is a member and kills move
    /// nothing.
    /// </summary>
    internal Func<CitizenRef, bool>? MemberFn;
    /// <summary>
    /// Zero switches the kill penalty off, because OnDeath skips factions whose delta is 0.
    /// </summary>
    internal int KillDelta = -25;
    internal bool Quiet;
    internal readonly List<FactionLevel> LevelList = new();
    /// <summary>
    /// Each change is multiplied by Share and then rounded before it reaches the linked faction;
    /// see ReputationEngine.OnChanged.
    /// </summary>
    internal readonly List<(ModFaction Faction, float Share)> Links = new();
    internal readonly SodEvent<ReputationArgs> ChangedEvent = new("Reputation.Changed");
    internal readonly SodEvent<ReputationArgs> LevelChangedEvent = new("Reputation.LevelChanged");

    internal ModFaction(ModContext mod, string id, LocalizedText name)
    {
        Mod = mod;
        Id = id;
        Name = name;
    }

    /// <summary>The mod that owns the faction.</summary>
    public ModContext Mod { get; }

    /// <summary>The local identifier.</summary>
    public string Id { get; }

    /// <summary>"owner/Id", what a save keeps it under.</summary>
    public string Key => Mod.Id + "/" + Id;

    /// <summary>The faction's name.</summary>
    public LocalizedText Name { get; }

    /// <summary>The lowest standing there is with it.</summary>
    public int Min => MinValue;

    /// <summary>The highest standing there is with it.</summary>
    public int Max => MaxValue;

    /// <summary>The faction's levels, ascending.</summary>
    public IReadOnlyList<FactionLevel> Levels => LevelList;

    /// <summary>The standing of a player — the local one unless told otherwise. The starting standing
    /// until anything has moved it.</summary>
    public int Of(PlayerRef player = default)
        => (int)Math.Round(ReputationEngine.Values.Get(player.IsValid ? player : PlayerRef.Local, Key, StartValue));

    /// <summary>The faction's level the player is standing in, or null when there are none.</summary>
    public FactionLevel? LevelOf(PlayerRef player = default) => ReputationEngine.Level(this, Of(player));

    /// <summary>Whether a citizen belongs to the faction, by the rule the mod gave. False when
    /// nobody has said.</summary>
    public bool IsMember(CitizenRef citizen)
    {
        var fn = MemberFn;
        // With no rule, or with a citizen that is not valid, the answer is always "not a member".
        if (fn == null || !citizen.IsValid) return false;

        // A citizen is a member only when the rule ran and answered true. A call that fails reads
        // as false.
        return Mod.Site("Faction " + Id + " members").TryInvoke(() => fn(citizen), out var m) && m;
    }

    /// <summary>Move the player's standing by a delta (saturating at the range); negative to lose
    /// favour. Returns whether it took — clients send it to the host.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Add(int delta, PlayerRef player = default)
        => Add(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), delta, player);

    /// <summary>Moves the standing on behalf of <paramref name="caller"/>.</summary>
    internal bool Add(ModContext caller, int delta, PlayerRef player)
        => ReputationEngine.Values.Change(caller, player.IsValid ? player : PlayerRef.Local, Key, delta, true, StartValue);

    /// <summary>Set the player's standing to a value (held on the range). Returns whether it took.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Set(int value, PlayerRef player = default)
        => ReputationEngine.Values.Change(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()),
            player.IsValid ? player : PlayerRef.Local, Key, value, false, StartValue);

    /// <summary>Raised, where the change is applied, when standing moves. Args: <see cref="ReputationArgs"/>.</summary>
    public SodEvent<ReputationArgs> Changed { get => ChangedEvent; set { } }

    /// <summary>Raised, on the machine where it changed, when the player crosses into a new level.</summary>
    public SodEvent<ReputationArgs> LevelChanged { get => LevelChangedEvent; set { } }

    /// <inheritdoc />
    public override string ToString() => "ModFaction(" + Key + ")";
}

/// <summary>A change of standing.</summary>
public sealed class ReputationArgs : SodEventArgs
{
    internal ReputationArgs() { }

    /// <summary>The faction whose standing it is.</summary>
    public ModFaction Faction { get; internal set; } = null!;

    /// <summary>The player whose standing it is.</summary>
    public PlayerRef Player { get; internal set; }

    /// <summary>The standing before.</summary>
    public int Old { get; internal set; }

    /// <summary>The standing now.</summary>
    public int Value { get; internal set; }

    /// <summary>The level in effect after it, or null when the faction has none.</summary>
    public FactionLevel? Level { get; internal set; }
}

/// <summary>Declares a faction. <see cref="ModFaction.Levels"/> ascend; the notice and change fire when a
/// player's standing crosses a band.</summary>
public sealed class FactionBuilder
{
    private readonly ModFaction _f;

    internal FactionBuilder(ModFaction f) => _f = f;

    /// <summary>The range a player can move between. Zero is a fine middle.</summary>
    public FactionBuilder Range(int min, int max) { _f.MinValue = Math.Min(min, max); _f.MaxValue = Math.Max(min, max); return this; }

    /// <summary>Where a player stands with it to begin with (held on the range).</summary>
    public FactionBuilder Start(int value) { _f.StartValue = value; return this; }

    /// <summary>A level, beginning at <paramref name="from"/>. In any order; a player is in the highest
    /// one whose beginning they have reached.</summary>
    public FactionBuilder Level(LocalizedText name, int from)
    {
        _f.LevelList.Add(new FactionLevel(name, from));
        // The list is re-sorted on every add so that ReputationEngine.Level can walk it once. For
        // example, Level(x, 60) followed by Level(y, 25) leaves the list as [25, 60].
        _f.LevelList.Sort((a, b) => a.From.CompareTo(b.From));

        return this;
    }

    /// <summary>Who belongs to it — the rule, asked of a citizen whenever membership matters.
    /// Only citizens are asked about.</summary>
    public FactionBuilder Members(Func<CitizenRef, bool> isMember) { _f.MemberFn = isMember; return this; }

    /// <summary>Members by their job's asset name (a citizen's <c>Job.preset</c>), matched case-insensitively.
    /// Ditto <see cref="MembersByCompany"/> for the citizen's employer.</summary>
    public FactionBuilder MembersByJob(params string[] jobs)
    {
        // A null array gives an empty set, so nobody matches. The names are copied into the set
        // here, so later edits to the caller's array change nothing.
        var set = new HashSet<string>(jobs ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var prev = _f.MemberFn;
        _f.MemberFn = c =>
        {
            if (prev != null && prev(c)) return true;
            // Any failure while reading the native citizen, job or preset makes the citizen a
            // non-member instead of throwing into the caller.
            try
            {
                var cit = c.Native?.TryCast<Citizen>();
                var preset = cit?.job?.preset;
                return preset != null && set.Contains(preset.name); // OccupationPreset is a ScriptableObject -> .name is its asset name
            }
            catch { return false; }
        };
        return this;
    }

    /// <summary><inheritdoc cref="MembersByJob"/></summary>
    public FactionBuilder MembersByCompany(params string[] companyPresets)
    {
        // The rules match MembersByJob: a null array means nobody, the names are copied, and case
        // is ignored.
        var set = new HashSet<string>(companyPresets ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // A rule set earlier (such as MembersByJob) still counts; either one makes a member.
        var prev = _f.MemberFn;
        _f.MemberFn = c =>
        {
            if (prev != null && prev(c)) return true;
            try
            {
                // A citizen with no job, or a job with no employer, comes out null here and is not
                // a member.
                var employer = c.Native?.TryCast<Citizen>()?.job?.employer;
                var preset = employer?.preset;
                return preset != null && set.Contains(preset.name);
            }
            catch { return false; }
        };
        return this;
    }

    /// <summary>How the standing moves when a member is killed, for the killer — negative to be
    /// unpopular with whoever did it. (-25, the default, is roughly a warning shot.)</summary>
    public FactionBuilder OnMemberKilled(int delta) { _f.KillDelta = delta; return this; }

    /// <summary>Carry a share of every change to this faction through to another one's standing — the
    /// same way, for the same player — by the proportion given. The carried change moves the other
    /// faction directly, and is not carried on.</summary>
    public FactionBuilder Linked(ModFaction other, float share)
    {
        // Null and self-links are dropped. The same faction can be linked twice, and each link
        // carries its own share. A negative share moves the other faction the opposite way.
        if (other != null && !ReferenceEquals(other, _f)) _f.Links.Add((other, share));

        return this;
    }

    /// <summary>For a standing that is not worth a notice: no HUD notice when it moves or when it
    /// crosses into another level.</summary>
    public FactionBuilder Silent() { _f.Quiet = true; return this; }
}

#endregion

#region Engine

/// <summary>Per-save, per-player reputation, kept in one shared save slot and synced through the host.
/// Keys are prefixed with the owning mod's id, so two mods never share one.</summary>
internal static class ReputationEngine
{
    /// <summary>
    /// The reputation store has its own save slot and channel, kept apart from the stats store.
    /// </summary>
    internal static readonly PlayerValues Values = new("reputation", "sodapi.reputation");

    /// <summary>id ("owner/Id") -> faction. Declared and read from outside the main thread (a mod's
    /// register work runs off it), so insertion and read are guarded. Faction objects are never removed,
    /// so a handed-out reference stays valid.</summary>
    private static readonly Dictionary<string, ModFaction> _factions = new(StringComparer.OrdinalIgnoreCase);
    private static bool _hooked;
    /// <summary>
    /// This is the per-thread depth of link carrying. While it is above zero, a change that came
    /// through a link is not carried further. So with A linked to B and B linked to A, changes
    /// cannot bounce back and forth.
    /// </summary>
    [ThreadStatic] private static int _depth;

    /// <summary>Point the store at the faction table and bring the save slot up.</summary>
    internal static void Init()
    {
        // The result is null for a key no faction declares, and the store then refuses a client's
        // write to that key.
        Values.Range = k => Find(k) is { } f ? (f.MinValue, f.MaxValue) : null;
        // This is the faction's start value. A client's change arriving at the host therefore
        // begins from the same number Of shows for an unset player.
        Values.Default = k => Find(k)?.StartValue ?? 0;
        Values.Changed = OnChanged;
        Values.Init();
    }

    internal static ModFaction Declare(ModContext mod, string id, LocalizedText name, Action<FactionBuilder>? configure)
    {
        var key = mod.Id + "/" + id;
        // A re-declaration returns the first object untouched. The new name and configure are
        // ignored.
        lock (_factions)
            if (_factions.TryGetValue(key, out var existing))
                return existing;

        var f = new ModFaction(mod, id, name);
        // The builder runs outside the lock, so mod code never runs while _factions is held.
        configure?.Invoke(new FactionBuilder(f));
        // The clamp happens after the builder, since Start and Range can be called in either
        // order. For example, Start(150) with Range(-100, 100) starts players at 100.
        f.StartValue = Math.Clamp(f.StartValue, f.MinValue, f.MaxValue);

        lock (_factions)
            _factions[key] = f;

        // The world's deaths, once, for any mod that ever declared a faction.
        if (!_hooked)
        {
            // There is one subscription for all factions of all mods.
            _hooked = true;
            Sod.World.CitizenDied.Subscribe(Kit.Self, OnDeath);
        }

        return f;
    }

    internal static ModFaction? Find(string key)
    {
        if (key == null) return null;
        lock (_factions) return _factions.TryGetValue(key, out var f) ? f : null;
    }

    internal static List<ModFaction> All()
    {
        lock (_factions) return new List<ModFaction>(_factions.Values);
    }

    /// <summary>The band a standing falls on (the lowest one below all of them), or null when there are none.</summary>
    internal static FactionLevel? Level(ModFaction f, int v)
    {
        // This relies on LevelList being ascending, so the last band reached wins. With bands at
        // 25 and 60, a standing of 59 is in the 25 band and 60 is in the 60 band. A standing of
        // -40 falls back to the 25 band, as the lowest.
        FactionLevel? now = null;
        foreach (var l in f.LevelList)
            if (v >= l.From) now = l;

        return now ?? (f.LevelList.Count > 0 ? f.LevelList[0] : null);
    }

    private static void OnChanged(string key, PlayerRef p, float oldF, float nowF)
    {
        var f = Find(key);
        // For a mod that is disabled or switched off this session, the value is already stored,
        // but nothing is announced or carried.
        if (f == null || f.Mod.IsDisabled || f.Mod.IsSessionOff) return;

        // The store holds floats, while standings are whole numbers. Notices and bands use the
        // rounded values.
        int old = (int)Math.Round(oldF), now = (int)Math.Round(nowF);
        // For a remote player, the host addresses the notice to that player. In single player, or
        // for the host's own player, it shows locally.
        var to = p.IsLocal || !Sod.Session.IsMultiplayer ? Audience.Local : Audience.Player(p);

        // A change that rounds to nothing gives no notice, but Changed below is still raised.
        if (!f.Quiet && now != old)
        {
            Sod.Hud.Notify(new LocalizedText(() => f.Name.Resolve() + " " + (now > old ? "+" : "") + (now - old)),
                now > old ? NotifyStyle.Success : NotifyStyle.Warning, to);
        }

        // The band, only when it moved.
        var before = Level(f, old); var after = Level(f, now);
        var a = new ReputationArgs { Faction = f, Player = p, Old = old, Value = now, Level = after }.Stamp(Origin.Local, p, true);
        f.ChangedEvent.Raise(a);

        // Bands are compared by reference. after is null only for a faction without levels.
        if (!ReferenceEquals(before, after) && after != null)
        {
            if (!f.Quiet) Sod.Hud.Notify(new LocalizedText(() => f.Name.Resolve() + ": " + after.Name.Resolve()), NotifyStyle.Info, to);

            f.LevelChangedEvent.Raise(a);
        }

        // Carry a share of the change through to the factions this one is linked to.
        if (_depth > 0 || f.Links.Count == 0) return;

        _depth++;
        try
        {
            foreach (var (other, share) in f.Links)
            {
                // Math.Round rounds halves to even. A change of -25 with share 0.5 carries -12. A
                // change of -5 with share 0.1 gives -0.5, which rounds to 0, so nothing is
                // carried.
                int d = (int)Math.Round((now - old) * share);
                // On the host this applies at once and re-enters OnChanged for the other faction
                // while _depth is 1. That faction raises its own events but carries nothing on.
                if (d != 0) other.Add(other.Mod, d, p);
            }
        }
        finally { _depth--; }
    }

    private static void OnDeath(CitizenDiedArgs e)
    {
        var killer = Sod.Session.PlayerOf(e.KillerNative);
        if (!killer.IsValid && e.KillerNative != null && e.KillerNative.isPlayer) killer = PlayerRef.Local;  // raw poll dies before Player exists
        // A death with no player killer changes no standing.
        if (!killer.IsValid) return;

        // All() returns a copy, so declarations made during the loop do not disturb it. A victim
        // who belongs to several factions costs the killer in each of them.
        foreach (var f in All())
            if (f.KillDelta != 0 && !f.Mod.IsDisabled && !f.Mod.IsSessionOff && f.IsMember(e.Victim))
                f.Add(f.Mod, f.KillDelta, killer);
    }
}

/// <summary>Wires the engine up at load; the save slot comes up with the world.</summary>
internal sealed class ReputationKitModule : IKitModule
{
    public int Order => 55;
    public void Init() => ReputationEngine.Init();
}

#endregion
