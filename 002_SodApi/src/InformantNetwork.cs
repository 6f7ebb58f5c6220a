using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using HarmonyLib;
using UnityEngine;

namespace SodApi;

/// <summary>The forensics kit module; initialises the forensics engine.</summary>
internal sealed class ForensicsKitModule : IKitModule
{
    public int Order => 80;

    public void Init() => ForensicsEngine.Init();
}

/// <summary>The mod's informants.</summary>
public sealed class ModInformants
{
    private readonly ModContext _mod;

    internal ModInformants(ModContext mod) => _mod = mod;

    /// <summary>Declares an informant network. <paramref name="id"/> is namespaced; references go
    /// through the returned <see cref="InformantNetwork"/>.</summary>
    /// <example><c>var net = api.Informants.Network("handler", "Handlers make contact", n => n.Wage(400).Max(3));</c></example>
    public InformantNetwork Network(string id, LocalizedText name, Action<InformantBuilder> configure)
    {
        // Ids that are null, empty or whitespace-only are all rejected before anything is
        // declared.
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("A network id is required.", nameof(id));
        // The stored id is trimmed, but a missing name falls back to the id as passed, untrimmed.
        // Get trims its argument the same way, so " handler " and "handler" reach the same
        // network.
        return InformantEngine.Declare(_mod, id.Trim(), name ?? new LocalizedText(id), configure);
    }

    /// <summary>An already-declared network of this mod by its short id.</summary>
    public InformantNetwork? Get(string id) => string.IsNullOrWhiteSpace(id) ? null : InformantEngine.Find(_mod.Id + "/" + id.Trim());
}

/// <summary>One informant network — a declared category of recruitable informant, its economics and rules.</summary>
public sealed class InformantNetwork
{
    /// <summary>
    /// No validation happens here. Network is the public path in, and it passes an id that is
    /// non-blank and trimmed.
    /// </summary>
    internal InformantNetwork(ModContext mod, string id, LocalizedText name) { Mod = mod; Id = id; Name = name; }

    public ModContext Mod { get; }
    public string Id { get; }
    /// <summary>
    /// The key joins the mod id and the short id with a slash. For example, mod "acme" and id
    /// "handler" give "acme/handler", and Get builds the same string to look a network up.
    /// </summary>
    public string Key => Mod.Id + "/" + Id;
    public LocalizedText Name { get; }

    /// <summary>
    /// These stay null until Recruitable or Requires sets them.
    /// </summary>
    internal Func<CitizenRef, bool>? CanRecruit;
    internal Func<PlayerRef, bool>? PlayerCan;
    internal LocalizedText? PitchText, AgreeText, PlayerReason;
    /// <summary>
    /// These defaults hold when the builder leaves a value unset. The builder floors price and wage
    /// at 0 and clamps the cap to 1..50, so Max(0) gives 1 and Max(80) gives 50.
    /// </summary>
    internal int PriceValue = 100, WageValue = 10, MaxValue = 5;
    /// <summary>
    /// The builder clamps this average to 0..14, so 0.5 means one tip every two days on average and
    /// TipsPerDay(20) is stored as 14.
    /// </summary>
    internal float TipsPerDay = 1f;
    internal TipDelivery DeliveryValue = TipDelivery.Notify;
    /// <summary>
    /// Tip sources accumulate in the order they are added, and a null source is dropped rather than
    /// stored.
    /// </summary>
    internal readonly List<Func<InformantTipContext, LocalizedText?>> TipFns = new();
    internal PhoneScript? PhoneScript;
    /// <summary>
    /// Each holds a single handler, so a second OnRecruited or OnLost call replaces the first.
    /// </summary>
    internal Action<InformantArgs>? RecruitedFn, LostFn;
    internal readonly SodEvent<InformantArgs> RecruitedEvent = new("Informants.Recruited");
    internal readonly SodEvent<InformantArgs> TippedEvent = new("Informants.Tipped");
    internal readonly SodEvent<InformantArgs> LostEvent = new("Informants.Lost");

    /// <summary>The recruitment price, in crows, as declared.</summary>
    public int Price => PriceValue;
    /// <summary>The wage, in crows, each day the informant works.</summary>
    public int Wage => WageValue;

    /// <summary>The given player's (default: the local player's) informants in this network.</summary>
    public IReadOnlyList<CitizenRef> Of(PlayerRef player = default) => InformantEngine.Of(this, player.IsValid ? player : PlayerRef.Local);

    /// <summary>True if this citizen is an active informant of this network.</summary>
    public bool IsInformant(CitizenRef citizen) => InformantEngine.OwnerKey(this, citizen) != null;

    /// <summary>Recruits a citizen as this network's informant directly. True if they were recruited.</summary>
    public bool Recruit(CitizenRef citizen, PlayerRef player = default) => InformantEngine.HostRecruit(this, citizen, player.IsValid ? player : PlayerRef.Local, true);

    /// <summary>Requests the dismissal of this informant.</summary>
    public bool Dismiss(CitizenRef citizen) => InformantEngine.RequestDismiss(this, citizen);

    /// <summary>Passes a tip from this informant through this network's channel.</summary>
    public bool Tip(CitizenRef citizen, LocalizedText text) => InformantEngine.HostTip(this, citizen, text);

    /// <summary>A citizen was recruited.</summary>
    public SodEvent<InformantArgs> Recruited { get => RecruitedEvent; set { } }
    /// <summary>A tip was passed.</summary>
    public SodEvent<InformantArgs> Tipped { get => TippedEvent; set { } }
    /// <summary>An informant left the network.</summary>
    public SodEvent<InformantArgs> Lost { get => LostEvent; set { } }

    /// <summary>A non-secret identity for registered callback failures.</summary>
    public override string ToString() => "InformantNetwork(" + Key + ")";
}

/// <summary>What a <see cref="InformantBuilder.Tip"/> source is asked for: who is informing, for whom,
/// how long it has worked, and a random source.</summary>
public sealed class InformantTipContext
{
    internal InformantTipContext() { }
    public InformantNetwork? Network { get; internal set; }
    public CitizenRef Informant { get; internal set; }
    public PlayerRef Player { get; internal set; }
    /// <summary>Days since recruitment.</summary>
    public int Days { get; internal set; }
    /// <summary>Tips delivered so far (excluding this one).</summary>
    public int Tips { get; internal set; }
    /// <summary>A random source for the tip's pick.</summary>
    public System.Random Random { get; internal set; }
}

/// <summary>One informant tip kept by the engine.</summary>
public sealed class InformantTip
{
    /// <summary>
    /// Every field is copied out of the record and no reference to it is kept. Text is computed
    /// once here, not on each read.
    /// </summary>
    internal InformantTip(InformantEngine.TipDto d) { NetworkKey = d.N; Informant = CitizenRef.FromRaw(d.C); Day = d.D; Text = NewsEngine.Pick(d.T); }
    public string NetworkKey { get; }
    public CitizenRef Informant { get; }
    /// <summary>The game's day number when the tip was recorded.</summary>
    public long Day { get; }
    public string Text { get; }
}

/// <summary>Event args for the informant events: the network, who, the player involved, and (for
/// Tipped) the rendered text.</summary>
public sealed class InformantArgs : SodEventArgs
{
    /// <summary>
    /// Only the engine sets these properties. Tip starts as an empty string, so handlers of
    /// Recruited and Lost get an empty string, never null.
    /// </summary>
    internal InformantArgs() { }
    public InformantNetwork? Network { get; internal set; }
    public CitizenRef Informant { get; internal set; }
    public PlayerRef Player { get; internal set; }
    /// <summary>The rendered text of a Tipped event (empty for other events).</summary>
    public string Tip { get; internal set; } = "";
}

/// <summary>Builds an <see cref="InformantNetwork"/> — who can be recruited, the pitch, the price and
/// wage, and where the tips come from.</summary>
public sealed class InformantBuilder
{
    private readonly InformantNetwork _n;
    /// <summary>
    /// Each builder call writes straight into the network, so calling the same setter again
    /// replaces the earlier value. Only Tip appends.
    /// </summary>
    internal InformantBuilder(InformantNetwork n) => _n = n;

    /// <summary>Who can be recruited.</summary>
    public InformantBuilder Recruitable(Func<CitizenRef, bool> who) { _n.CanRecruit = who; return this; }

    /// <summary>Who gets to recruit, with an optional reason shown otherwise. Default: anyone.</summary>
    public InformantBuilder Requires(Func<PlayerRef, bool> canRecruit, LocalizedText? reason = null) { _n.PlayerCan = canRecruit; _n.PlayerReason = reason; return this; }

    /// <summary>The recruitment pitch and the citizen's optional answer.</summary>
    public InformantBuilder Pitch(LocalizedText line, LocalizedText? answer = null) { _n.PitchText = line; _n.AgreeText = answer; return this; }

    /// <summary>The one-off recruitment price, in crows. 0 = free; the default is 100.</summary>
    public InformantBuilder Price(int crows) { _n.PriceValue = Math.Max(0, crows); return this; }

    /// <summary>The wage, in crows, paid each day the informant is kept. The default is 10.</summary>
    public InformantBuilder Wage(int crowsPerDay) { _n.WageValue = Math.Max(0, crowsPerDay); return this; }

    /// <summary>How many informants this network can have at once, between 1 and 50.</summary>
    public InformantBuilder Max(int count) { _n.MaxValue = Math.Clamp(count, 1, 50); return this; }

    /// <summary>The average number of tips per day, between 0 and 14.</summary>
    public InformantBuilder TipsPerDay(float average) { _n.TipsPerDay = Math.Clamp(average, 0f, 14f); return this; }

    /// <summary>What an informant in this network can report. Return the tip text, or null to say
    /// nothing. Calling this more than once adds several sources.</summary>
    public InformantBuilder Tip(Func<InformantTipContext, LocalizedText?> source) { if (source != null) _n.TipFns.Add(source); return this; }

    /// <summary>How a tip is delivered.</summary>
    public InformantBuilder Deliver(TipDelivery how) { _n.DeliveryValue = how; return this; }

    /// <summary>Handles a recruitment.</summary>
    public InformantBuilder OnRecruited(Action<InformantArgs> handler) { _n.RecruitedFn = handler; return this; }
    /// <summary>Handles an informant's departure.</summary>
    public InformantBuilder OnLost(Action<InformantArgs> handler) { _n.LostFn = handler; return this; }
}
