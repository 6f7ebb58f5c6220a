namespace SodApi;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

/// <summary>A Sod.Content murder style carried by one mod.</summary>
public sealed class ModMurderMO
{
	internal ModMurderMO(ModContext mod, string id, string presetName)
	{
		Mod = mod;
		Id = id;
		PresetName = presetName;
		// Made from the preset name alone, not the mod or the id, so two styles with one preset
		// name get the same id.
		MonikerMessageId = MurderMORegistry.DdsId(presetName + "#moniker");
	}

	internal readonly string MonikerMessageId;

	/// <summary>The style's id inside its mod.</summary>
	public string Id { get; }
	/// <summary>The mod that declared it.</summary>
	public ModContext Mod { get; }
	/// <summary>The game preset name of the style.</summary>
	public string PresetName { get; }
	/// <summary>The chance of the style; 0.25 unless set.</summary>
	internal float ChanceValue = 0.25f;
	/// <summary>The name the style is shown under; its id when not set.</summary>
	internal LocalizedText NameText;
	/// <summary>
	/// Falls back to the id, as a new text on each read.
	/// </summary>
	public LocalizedText Name => NameText ?? new LocalizedText(Id);
	public string BaseName { get; internal set; }
	internal int? DifficultyValue;
	internal List<MurderCaseKind> CaseKinds;
	internal bool KillerTouched, VictimTouched;
	/// <summary>Trait rules for the killer and the victim.</summary>
	internal readonly List<TraitRule> KillerTraits = new List<TraitRule>(), VictimTraits = new List<TraitRule>();
	/// <summary>Jobs for the killer and the victim, each with a score.</summary>
	internal readonly List<(string, int)> KillerJobs = new List<(string, int)>(), VictimJobs = new List<(string, int)>();
	internal (float min, float max, int boost)? KillerClass, VictimClass;
	internal float? AcquaintedBoost, AttractedBoost, LikeBoost, ColleagueBoost, TenantBoost;
	/// <summary>Predicates over citizens for the killer and the victim.</summary>
	internal Func<CitizenRef, bool> KillerFilter, VictimFilter;
	/// <summary>The most victims of the style.</summary>
	internal int MaxVictimsValue;
	internal Action<MurderArgs> PlannedCallback;
	internal Action<MurderedArgs> KillCallback;
	internal Action<BodyDiscoveredArgs> BodyCallback;
	internal Action<MurderStateChangedArgs> SolvedCallback;
	/// <summary>Places, the weapons, cards, graffiti and monikers.</summary>
	internal MurderPlaces PlacesValue;
	/// <summary>
	/// Null until set. Only the lead, trait and job lists start empty.
	/// </summary>
	internal List<WeaponSpec> WeaponList;
	internal bool NeverDrop;
	internal List<CardSpec> CardList;
	internal List<GraffitiSpec> GraffitiList;
	internal LocalizedText[] MonikerList;
	internal List<ItemRef> TauntList;
	/// <summary>Leads placed for the case.</summary>
	internal List<LeadSpec> LeadList = new List<LeadSpec>();
	internal float? PauseHoursValue;
	/// <summary>The style's game preset and the preset it is built on.</summary>
	internal MurderMO GamePreset, BaseGamePreset;
	internal nint RegisteredIn;
	internal bool Disposed;
	/// <summary>True once the declaring method returned and configuration is frozen.</summary>
	internal bool Sealed;

	public float Chance => ChanceValue;
	internal bool ExclusiveValue;
	public bool IsExclusive => ExclusiveValue;
	public int MaxVictims => MaxVictimsValue;

	/// <summary>True while the preset is registered.</summary>
	public bool IsRegistered =>
		GamePreset != null && MurderMORegistry.IsLive(this);

	/// <summary>The style's own game preset.</summary>
	public MurderMO Preset => GamePreset;
	/// <summary>The preset the style is built on.</summary>
	public MurderMO BasePreset => BaseGamePreset;
	/// <summary>True while this style is the current one.</summary>
	public bool IsCurrent => MurderDirector.IsCurrentStyle(this);

	/// <summary>Plans the next murder in this style, on the given victim when it is valid.</summary>
	public MurderPlanResult PlanNext(CitizenRef victim = default) =>
		MurderDirector.Plan(Mod, p =>
		{
			p.Style(this);
			// An invalid victim is not passed on, so the plan names none.
			if (victim.IsValid) p.Victim(victim);
		});

	/// <summary>True when the murder runs this style.</summary>
	public bool Is(MurderController.Murder murder) =>
		MurderDirector.StyleNameOf(murder) == PresetName;

	/// <summary>
	/// With no mod the parentheses are empty: "P ()".
	/// </summary>
	public override string ToString() => PresetName + " (" + Mod?.Id + ")";

	internal sealed class TraitRule { public string Trait; public CharacterTrait.RuleType Rule; public float Score; public bool Required; }
	/// <summary>
	/// The mod item's preset name when there is an item, else the game preset name.
	/// </summary>
	internal sealed class ItemRef { public string Preset; public ModItem Item; public string Label => Item != null ? Item.PresetName : Preset; }
	internal sealed class WeaponSpec { public ItemRef What; public float Drop; }
	internal sealed class CardSpec { public ItemRef What; public CallingCardDrop When; }
	internal sealed class GraffitiSpec { public LocalizedText Text; public UnityEngine.Color? Color; public float? Size; public GraffitiSpot Spot; }
	/// <summary>A lead: what it is, where it is placed, who owns, wrote and receives it, in
	/// which phase, and its chance.</summary>
	internal sealed class LeadSpec { public ItemRef What; public LeadPlace Where; public LeadPerson Owner, Writer, Receiver; public MurderPhase Phase; public float Chance; }
}
