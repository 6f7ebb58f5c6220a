namespace SodApi;

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Fluent configuration of a killer style. Every setter returns the builder and
/// throws once the style has been declared.
/// </summary>
public sealed class MurderMOBuilder {
    /// <summary>
    /// The style being configured; the builder holds no state of its own.
    /// </summary>
    readonly ModMurderMO _m;
    internal MurderMOBuilder(ModMurderMO m) { _m = m; }

    /// <summary>
    /// Every setter runs through here, so the sealed check covers all of them and each returns the
    /// same builder for chaining.
    /// </summary>
    MurderMOBuilder Set(Action a) {
        // Checked before the change runs, so a declared style is never modified through a builder
        // kept after the declaration.
        if (_m.Sealed) throw new InvalidOperationException(
            $"Killer style '{_m.Id}' is already declared; configure it inside the Sod.Content.MurderMO call.");
        // Exceptions from the change, such as an invalid item or a null graffiti text, reach the
        // caller unchanged.
        a();
        return this;
    }

    /// <summary>
    /// Blank or whitespace-only names fail at configuration time; `what` names the setter in the
    /// message.
    /// </summary>
    static ModMurderMO.ItemRef Ref(string preset, string what) {
        if (string.IsNullOrWhiteSpace(preset))
            throw new ArgumentException(what + ": give the name of a game item preset.", nameof(preset));
        // Stored trimmed, so surrounding spaces in a preset name never matter.
        return new ModMurderMO.ItemRef { Preset = preset.Trim() };
    }

    static ModMurderMO.ItemRef Ref(ModItem item, string what) {
        // A null item fails at once, naming the setter that received it.
        if (item == null) throw new ArgumentNullException(nameof(item), what + ": the item is null.");
        return new ModMurderMO.ItemRef { Item = item };
    }

    /// <summary>
    /// Bases the style on a game killer style, by name; a blank name clears it.
    /// </summary>
    public MurderMOBuilder Like(string gameStyle) =>
        Set(() => _m.BaseName = string.IsNullOrWhiteSpace(gameStyle) ? null : gameStyle.Trim());

    /// <summary>The killer style's name.</summary>
    public MurderMOBuilder Name(LocalizedText name) => Set(() => _m.NameText = name);

    /// <summary>
    /// This style's share (0..1) of the planned murders; NaN counts as 0.
    /// </summary>
    public MurderMOBuilder Chance(float share) =>
        Set(() => _m.ChanceValue = float.IsNaN(share) ? 0f : Mathf.Clamp01(share));

    /// <summary>
    /// Skip the game's own styles for the cases this one may fill. Without a
    /// share set, the share becomes 1.
    /// </summary>
    public MurderMOBuilder Exclusive() =>
        Set(() => { _m.ExclusiveValue = true; if (_m.ChanceValue <= 0f) _m.ChanceValue = 1f; });

    /// <summary>
    /// The difficulty of the murder (0 Easy .. 2 Hard).
    /// </summary>
    public MurderMOBuilder Difficulty(int level) =>
        Set(() => _m.DifficultyValue = Mathf.Clamp(level, 0, 2));

    /// <summary>
    /// The case kinds this style may fill; none given clears the restriction.
    /// </summary>
    public MurderMOBuilder Cases(params MurderCaseKind[] kinds) => Set(() => _m.CaseKinds = kinds == null
        || kinds.Length == 0 ? null : new List<MurderCaseKind>(kinds));

    /// <summary>
    /// Marks that killer rules were given; the flag only ever becomes true, never false again.
    /// </summary>
    void Killer() { if (!_m.KillerTouched) _m.KillerTouched = true; }
    /// <summary>
    /// Same for the victim: any victim trait, job or class setter marks it.
    /// </summary>
    void Victim() { if (!_m.VictimTouched) _m.VictimTouched = true; }

    /// <summary>
    /// Killer: holding a trait, which adds `score` to the killer's score;
    /// with `required` the trait is a requirement.
    /// </summary>
    public MurderMOBuilder KillerTrait(string trait, float score = 1f, bool required = false) =>
        Set(() => { Killer(); _m.KillerTraits.Add(new() { Trait = trait, Rule = CharacterTrait.RuleType.ifAnyOfThese, Score = score, Required = required }); });

    /// <summary>
    /// Killer: lacking a trait.
    /// </summary>
    public MurderMOBuilder KillerWithout(string trait) =>
        Set(() => { Killer(); _m.KillerTraits.Add(new() { Trait = trait, Rule = CharacterTrait.RuleType.ifNoneOfThese, Required = true }); });

    /// <summary>
    /// Killer's occupation contributes `boost` (clamped to -20..20) to the
    /// killer's score.
    /// </summary>
    public MurderMOBuilder KillerJob(string occupation, int boost = 10) =>
        Set(() => { Killer(); _m.KillerJobs.Add((occupation, Mathf.Clamp(boost, -20, 20))); });

    /// <summary>
    /// Killer's social class range, clamped to [0,1], with its boost.
    /// </summary>
    public MurderMOBuilder KillerSocialClass(float min, float max, int boost = 10) =>
        Set(() => { Killer(); _m.KillerClass = (Mathf.Clamp01(Math.Min(min, max)), Mathf.Clamp01(Math.Max(min, max)), boost); });

    /// <summary>
    /// Custom rule over the killer.
    /// </summary>
    public MurderMOBuilder Killer(Func<CitizenRef, bool> filter) => Set(() => _m.KillerFilter = filter);

    /// <summary>
    /// Victim: holding a trait, which adds `score` to the victim's score;
    /// with `required` the trait is a requirement.
    /// </summary>
    public MurderMOBuilder VictimTrait(string trait, float score = 1f, bool required = false) =>
        Set(() => { Victim(); _m.VictimTraits.Add(new() { Trait = trait, Rule = CharacterTrait.RuleType.ifAnyOfThese, Score = score, Required = required }); });

    /// <summary>
    /// Victim: lacking a trait.
    /// </summary>
    public MurderMOBuilder VictimWithout(string trait) =>
        Set(() => { Victim(); _m.VictimTraits.Add(new() { Trait = trait, Rule = CharacterTrait.RuleType.ifNoneOfThese, Required = true }); });

    /// <summary>
    /// Victim's occupation contributes `boost` (clamped to -20..20) to the
    /// victim's score.
    /// </summary>
    public MurderMOBuilder VictimJob(string occupation, int boost = 10) =>
        Set(() => { Victim(); _m.VictimJobs.Add((occupation, Mathf.Clamp(boost, -20, 20))); });

    /// <summary>
    /// Victim's social class range, clamped to [0,1], with its boost.
    /// </summary>
    public MurderMOBuilder VictimSocialClass(float min, float max, int boost = 10) =>
        Set(() => { Victim(); _m.VictimClass = (Mathf.Clamp01(Math.Min(min, max)), Mathf.Clamp01(Math.Max(min, max)), boost); });

    /// <summary>
    /// Custom rule over the victim.
    /// </summary>
    public MurderMOBuilder Victim(Func<CitizenRef, bool> filter) => Set(() => _m.VictimFilter = filter);

    /// <summary>
    /// Prefer a victim who knows the killer (boost clamped to -20..20).
    /// </summary>
    public MurderMOBuilder PreferAcquaintances(int boost = 10) =>
        Set(() => _m.AcquaintedBoost = Mathf.Clamp(boost, -20, 20));

    /// <summary>
    /// Prefer a victim the killer finds attractive (boost clamped to -20..20).
    /// </summary>
    public MurderMOBuilder PreferAttractive(int boost = 10) =>
        Set(() => _m.AttractedBoost = Mathf.Clamp(boost, -20, 20));

    /// <summary>
    /// Boost per like the killer holds (clamped to -20..20).
    /// </summary>
    public MurderMOBuilder PreferLiked(int boostPerLike = 10) =>
        Set(() => _m.LikeBoost = Mathf.Clamp(boostPerLike, -20, 20));

    /// <summary>
    /// Prefer a victim who works where the killer does (boost clamped to -20..20).
    /// </summary>
    public MurderMOBuilder PreferColleagues(int boost = 10) =>
        Set(() => _m.ColleagueBoost = Mathf.Clamp(boost, -20, 20));

    /// <summary>
    /// Prefer a victim from the killer's own building (boost clamped to -20..20).
    /// </summary>
    public MurderMOBuilder PreferTenants(int boost = 10) =>
        Set(() => _m.TenantBoost = Mathf.Clamp(boost, -20, 20));

    /// <summary>
    /// Where the killer may act.
    /// </summary>
    public MurderMOBuilder Places(MurderPlaces places) => Set(() => _m.PlacesValue = places);

    /// <summary>
    /// Adds a murder weapon by game item preset, with the chance (0..1) that
    /// it is dropped.
    /// </summary>
    public MurderMOBuilder Weapon(string gamePreset, float dropChance = 0f) => Set(() => (_m.WeaponList ??= new())
        .Add(new ModMurderMO.WeaponSpec { What = Ref(gamePreset, nameof(Weapon)), Drop = Mathf.Clamp01(dropChance) }));

    /// <summary>Adds a modded murder weapon.
    /// </summary>
    public MurderMOBuilder Weapon(ModItem item, float dropChance = 0f) => Set(() => (_m.WeaponList ??= new())
        .Add(new ModMurderMO.WeaponSpec { What = Ref(item, nameof(Weapon)), Drop = Mathf.Clamp01(dropChance) }));

    /// <summary>
    /// The killer never drops the weapon.
    /// </summary>
    public MurderMOBuilder NeverDropWeapon() => Set(() => _m.NeverDrop = true);

    /// <summary>
    /// Adds a modded calling card, left as `when` says.
    /// </summary>
    public MurderMOBuilder CallingCard(ModItem item, CallingCardDrop when = CallingCardDrop.AtScene) => Set(() => (_m.CardList ??= new())
        .Add(new ModMurderMO.CardSpec { What = Ref(item, nameof(CallingCard)), When = when }));

    /// <summary>Adds a calling card by game item preset.</summary>
    public MurderMOBuilder CallingCard(string gamePreset, CallingCardDrop when = CallingCardDrop.AtScene) => Set(() => (_m.CardList ??= new())
        .Add(new ModMurderMO.CardSpec { What = Ref(gamePreset, nameof(CallingCard)), When = when }));

    /// <summary>
    /// No calling card.
    /// </summary>
    public MurderMOBuilder NoCallingCard() => Set(() => _m.CardList = new());

    /// <summary>
    /// Adds graffiti the killer leaves, with an optional color and size.
    /// </summary>
    public MurderMOBuilder Graffiti(LocalizedText text, Color? color = null,
        GraffitiSpot spot = GraffitiSpot.NearbyWall, float? size = null) => Set(() => {
        // Thrown before the list is touched, so a null text leaves the graffiti list as it was.
        if (text == null) throw new ArgumentNullException(nameof(text));
        (_m.GraffitiList ??= new()).Add(new ModMurderMO.GraffitiSpec {
            Text = text, Color = color, Spot = spot, Size = size });
    });

    /// <summary>
    /// No graffiti.
    /// </summary>
    public MurderMOBuilder NoGraffiti() => Set(() => _m.GraffitiList = new());

    /// <summary>
    /// The monikers of this style; none given clears them.
    /// </summary>
    public MurderMOBuilder Monikers(params LocalizedText[] names) => Set(() => _m.MonikerList =
        names == null || names.Length == 0 ? null : (LocalizedText[])names.Clone());

    /// <summary>
    /// Adds a modded lead item placed at `where`, owned by `owner`, in the
    /// given phase and with the given chance (0..1), with an optional writer
    /// and receiver.
    /// </summary>
    public MurderMOBuilder Lead(ModItem item, LeadPlace where, LeadPerson owner = LeadPerson.Victim,
        MurderPhase phase = MurderPhase.AcquireEquipment, float chance = 1f, LeadPerson writer = LeadPerson.Nobody,
        LeadPerson receiver = LeadPerson.Nobody) => Set(() => _m.LeadList.Add(new ModMurderMO.LeadSpec {
            What = Ref(item, nameof(Lead)), Where = where, Owner = owner, Phase = phase,
            Chance = Mathf.Clamp01(chance), Writer = writer, Receiver = receiver }));

    /// <summary>Adds a lead by game item preset.
    /// </summary>
    public MurderMOBuilder Lead(string gamePreset, LeadPlace where, LeadPerson owner = LeadPerson.Victim,
        MurderPhase phase = MurderPhase.AcquireEquipment, float chance = 1f, LeadPerson writer = LeadPerson.Nobody,
        LeadPerson receiver = LeadPerson.Nobody) => Set(() => _m.LeadList.Add(new ModMurderMO.LeadSpec {
            What = Ref(gamePreset, nameof(Lead)), Where = where, Owner = owner, Phase = phase,
            Chance = Mathf.Clamp01(chance), Writer = writer, Receiver = receiver }));

    /// <summary>Adds a modded taunt aimed at the player.
    /// </summary>
    public MurderMOBuilder PlayerTaunt(ModItem item) => Set(() =>
        (_m.TauntList ??= new()).Add(Ref(item, nameof(PlayerTaunt))));

    /// <summary>Adds a taunt by game item preset.
    /// </summary>
    public MurderMOBuilder PlayerTaunt(string gamePreset) => Set(() =>
        (_m.TauntList ??= new()).Add(Ref(gamePreset, nameof(PlayerTaunt))));

    /// <summary>Game hours the style waits between murders; a negative span
    /// counts as zero.
    /// </summary>
    public MurderMOBuilder PauseBetweenMurders(GameSpan pause) => Set(() =>
        _m.PauseHoursValue = (float)Math.Max(0d, pause.TotalHours));

    /// <summary>Victim cap; a negative value counts as zero.
    /// </summary>
    public MurderMOBuilder MaxVictims(int victims) => Set(() =>
        _m.MaxVictimsValue = Math.Max(0, victims));

    /// <summary>Fires when this style is committed to a murder.
    /// </summary>
    public MurderMOBuilder OnPlanned(Action<MurderArgs> handler) => Set(() => _m.PlannedCallback = handler);

    /// <summary>Fires when the victim is killed.
    /// </summary>
    public MurderMOBuilder OnKill(Action<MurderedArgs> handler) => Set(() => _m.KillCallback = handler);

    /// <summary>Fires when the body is found.
    /// </summary>
    public MurderMOBuilder OnBodyFound(Action<BodyDiscoveredArgs> handler) => Set(() => _m.BodyCallback = handler);

    /// <summary>Fires when the case is solved.
    /// </summary>
    public MurderMOBuilder OnSolved(Action<MurderStateChangedArgs> handler) => Set(() => _m.SolvedCallback = handler);
}
