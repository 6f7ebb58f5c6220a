#nullable enable
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace SodApi;

/// <summary>CitizenBehavior: who does what on this client. Each mod writes its rules for citizens into its own <see cref="Save"/> slot (<c>citizens.behavior</c>);
/// checks read the union of every live mod's rules for that citizen —
/// <c>Has(human, Peaceful)</c> is true if ANY mod said Peaceful.</summary>
/// <remarks>The rules are enforced only where the AI runs (<see cref="CitizenGame.AiRunsHere"/>); other clients send their
/// changes to the authority.</remarks>
internal static class CitizenRules
{
    private static SaveSlot<Dictionary<string, Dictionary<int, int>>>? _slot;     // mod -> citizen -> flags
    private static int _all;                                        // flags for everyone (citizen 0)

    /// <summary>True while <see cref="SetAll"/> runs, so <see cref="Set"/> accepts citizen <c>0</c> (everyone).</summary>
    [ThreadStatic] private static bool _forAll;
    private static readonly Dictionary<int, int> _effective = new();                // flags per citizen
    private static readonly HashSet<int> _frozen = new();
    internal static bool Bypass; private static bool _any, _hooked;
    private static double _nextTick;

    /// <summary>Creates the save slot and rebuilds the effective flags whenever the rules, the session's mods or the world change.</summary>
    internal static void Init()
    {
        _slot = Kit.Self.Save.Slot("citizens.behavior", () => new Dictionary<string, Dictionary<int, int>>());
        _slot.Changed.Subscribe(Kit.Self, _ => Rebuild());
        Sod.Session.ModsChangedEvent.Subscribe(Kit.Self, _ => Rebuild());
        Sod.Game.WorldReadyEvent.Subscribe(Kit.Self, _ => Rebuild());
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ =>
        {
            // The world is gone, so the frozen set is dropped without re-enabling any AI.
            _frozen.Clear();
            _effective.Clear();
            _all = 0;
            _any = false;
        });
        Ticks.AddKit("CitizenRules", Tick, 46);
    }

    // -- the rules ------------------------------------------------------------

    /// <summary>One mod's flags for one citizen.</summary>
    internal static CitizenBehavior Own(ModContext? mod, int citizen) =>
        _slot?.Value is { } map && mod is not null && map.TryGetValue(mod.Id, out var by) && by.TryGetValue(citizen, out var f) ? (CitizenBehavior)f : CitizenBehavior.None;

    /// <summary>Every live mod's flags for a citizen, union. <c>0</c> means the game behaves as stock.</summary>
    internal static CitizenBehavior Effective(int citizen) =>
        (CitizenBehavior)(_all | (_effective.TryGetValue(citizen, out var f) ? f : 0));

    /// <summary>Sets (or clears, for <see cref="CitizenBehavior.None"/>) one citizen's flags in this mod's bucket.
    /// <c>0</c> in the slot means everyone; asking for <c>0</c> without <see cref="_forAll"/> set, i.e. not through
    /// <see cref="SetAll"/>, is refused.</summary>
    internal static bool Set(ModContext? mod, int citizen, CitizenBehavior rules)
    {
        // Citizen 0 is the everyone bucket, so only SetAll may write it; negative IDs are always
        // refused.
        if (mod is null || mod.IsSessionOff || citizen < 0 || (citizen == 0 && !_forAll)) return false;
        // Off the main thread the change is queued and true is returned before it is applied, so
        // true here does not mean it took effect.
        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(mod, () => { if (citizen == 0) SetAll(mod, rules); else Set(mod, citizen, rules); }); return true; }
        // A non-authority client only forwards the change; the authority applies it and the slot
        // change reaches this client through the save.
        if (!Sod.Session.IsAuthority) return ControlEngine.Send(new() { K = 20, C = citizen, I = (int)rules, M = mod.Id }, Net.Abstractions.Target.Host);
        ApplyRemote(mod.Id, citizen, (int)rules);
        return true;
    }

    /// <summary>The flags applied to every citizen, kept under citizen <c>0</c> so a citizen that spawns later gets them too.</summary>
    internal static bool SetAll(ModContext? mod, CitizenBehavior rules) { _forAll = true; try { return Set(mod, 0, rules); } finally { _forAll = false; } }

    internal static void ApplyRemote(string modId, int citizen, int rules)
    {
        if (citizen < 0) return;    // citizen 0 means everyone
        _slot!.Update(map =>
        {
            if (!map.TryGetValue(modId, out var by)) map[modId] = by = new();
            if (rules == 0) by.Remove(citizen); else by[citizen] = rules;
            if (by.Count == 0) map.Remove(modId);
            return map;
        });
    }

    /// <summary>Recomputes the effective flags from every mod that is not turned off and hooks the AI reactions once any flag is live.</summary>
    private static void Rebuild()
    {
        _effective.Clear();
        _all = 0;
        if (_slot?.Value is { } map) foreach (var (id, dict) in map)
        {
            var mod = ModRegistry.Find(id);
            // Rules of a mod that is missing or turned off stay in the slot but are left out, so
            // turning the mod back on restores them.
            if (mod is null || mod.IsSessionOff) continue;
            foreach (var (citizen, flags) in dict)
                if (citizen == 0) _all |= flags; else _effective[citizen] = (_effective.TryGetValue(citizen, out var f) ? f : 0) | flags;
        }
        // Every hook and the tick exit early on _any, so with no live rule the game runs as stock
        // even though the hooks stay installed.
        _any = _all != 0 || _effective.Count != 0;
        // Hooks are installed on the first live flag and never removed.
        if (_any) EnsureHooks();
    }

    /// <summary>True when the human runs this rule: it is set for everyone, or this human has it spelled out.</summary>
    private static bool Has(Human? h, CitizenBehavior flag)
    {
        if (!_any || h == null) return false;
        var f = _all;
        // If reading the human's ID throws, the rule counts as unset.
        try { if (_effective.TryGetValue(h.humanID, out var by)) f |= by; } catch { return false; }
        return (f & (int)flag) != 0;
    }

    // -- enforcement ----------------------------------------------------------

    private static void EnsureHooks()
    {
        if (_hooked) return;
        _hooked = true;
        Hook(typeof(NewAIController), nameof(NewAIController.Investigate), BeforeReaction, "newInvestigateNode", "newInvestigatePosition", "newTarget");
        Hook(typeof(NewAIController), nameof(NewAIController.HearIllegal), BeforeReaction, "audioEvent", "newInvestigateNode", "newInvestigatePosition", "newTarget");
        Hook(typeof(NewAIController), nameof(NewAIController.SetPersue), BeforeReaction, "newTarget", "publicFauxPas");
        Hook(typeof(NewAIController), nameof(NewAIController.StartAttack), BeforeAttack, "newAttackTarget");
        Hook(typeof(NewAIController), nameof(NewAIController.ThrowObject), BeforeAttack, "newAttackTarget");
        Hook(typeof(NewAIController), nameof(NewAIController.SetKO), BeforeKo, "val", "impactPoint");
        Hook(typeof(Citizen), nameof(Citizen.RecieveDamage), BeforeDamage, "amount", "fromWho");
        Hook(typeof(NewAIController), nameof(NewAIController.AITick), BeforeAiTick, "forceUpdatePriorities", "ignoreRepeatDelays");
    }

    private static void Hook(Type type, string method, Action<HookArgs> cb, params string[] args)
    {
        try
        {
            // The parameter names pick which overload of the method is hooked.
            var h = SharedHooks.Add(Sod.Reflect.Method(type, method, args), Kit.Self, "CitizenRules." + method, cb, true);
            // A hook that fails is logged and skipped; the other rules still get their hooks.
            if (!h.IsInstalled) Kit.Log?.LogWarning($"Citizens: {type.Name}.{method} could not be hooked ({h.Outcome} {h.Detail}); that behaviour rule does not work.");
        }
        catch (Exception e) { Kit.Log?.LogWarning($"Citizens: hooking {type.Name}.{method} failed: {Guard.Unwrap(e).Message}"); }
    }

    /// <summary>The human an AI hook runs for, only where this client runs the AI, only when any flag is live.</summary>
    private static Human? AiHuman(HookArgs a)
    {
        if (!_any || !CitizenGame.AiRunsHere) return null;
        try { return a.InstanceAs<NewAIController>()?.human; } catch { return null; }
    }

    /// <summary>Calm and frozen citizens skip the game's reactions; citizens ignoring players skip those aimed at a player.</summary>
    private static void BeforeReaction(HookArgs a)
    {
        if (Bypass) return;
        if (AiHuman(a) is not { } h) return;
        if (Has(h, CitizenBehavior.Calm) || Has(h, CitizenBehavior.Frozen)) { a.SkipOriginal(); return; }
        if (!Has(h, CitizenBehavior.IgnorePlayers)) return;
        var target = a.Get<Actor?>("newTarget");
        Human? player = null;
        try { player = target != null ? target.TryCast<Human>() : null; } catch { /* not one */ }
        if (player != null && CitizenGame.IsPlayerBody(player)) a.SkipOriginal();
    }

    private static void BeforeAttack(HookArgs a)
    {
        if (AiHuman(a) is not { } h || !(Has(h, CitizenBehavior.Peaceful) || Has(h, CitizenBehavior.Frozen))) return;
        a.SkipOriginal();
    }

    private static void BeforeKo(HookArgs a)
    {
        // Only a knockout being switched on is blocked; one started by ControlEngine.OwnKnockout
        // goes through.
        if (AiHuman(a) is not { } h || ControlEngine.OwnKnockout || !a.Get<bool>("val")) return;
        if (Has(h, CitizenBehavior.NoKnockout) || Has(h, CitizenBehavior.Invulnerable)) a.SkipOriginal();
    }

    /// <summary>Invulnerable citizens take no damage, where this client runs the AI.</summary>
    private static void BeforeDamage(HookArgs a)
    {
        // The hooked instance is the citizen itself, not its AI controller, so AiHuman is not used
        // here.
        if (!_any || !CitizenGame.AiRunsHere) return;
        Human? h = null;
        try { h = a.InstanceAs<Citizen>(); } catch { }
        if (h != null && Has(h, CitizenBehavior.Invulnerable)) a.SkipOriginal();
    }

    private static void BeforeAiTick(HookArgs a)
    {
        // Fast exit on every AI tick while nobody is frozen.
        if (_frozen.Count == 0) return;
        if (AiHuman(a) is { } h && _frozen.Contains(h.humanID)) a.SkipOriginal();
    }

    // -- ticked rules, twice a second: freeze, fearless, aggression -----------

    private static void Tick()
    {
        // Keeps running while anyone is frozen even with no live rule, so clearing the last Frozen
        // flag still turns their AI back on.
        if (!_any && _frozen.Count == 0) return;
        if (Ticks.Now < _nextTick || !CitizenGame.AiRunsHere || !GameState.WorldReady) return;
        // At most one pass every 0.5 s.
        _nextTick = Ticks.Now + 0.5;
        try
        {
            Frozen();
            Fearless();
            Hostile();
        }
        catch (Exception e) { Kit.Self?.Log.Once("rules-tick", $"Citizens: behaviour rules tick failed: {Guard.Unwrap(e).Message}", LogLevel.Warning); }
    }

    /// <summary>Every living citizen when the flag is set for everyone, otherwise the living humans it is spelled out for, players left out.</summary>
    private static IEnumerable<Human> Ruled(CitizenBehavior flag)
    {
        if ((_all & (int)flag) != 0)
        {
            var dir = CityData.Instance != null ? CityData.Instance.citizenDirectory : null;
            // With the flag set for everyone, every living directory citizen is returned.
            if (dir is not null) foreach (var c in dir) if (c != null && !c.isDead) yield return c;
            yield break;
        }
        foreach (var (id, f) in _effective)
        {
            if ((f & (int)flag) == 0) continue;
            if (Lookup.HumanById(id) is { } h && h != null && !h.isDead && !CitizenGame.IsPlayerBody(h)) yield return h;
        }
    }

    private static void Frozen()
    {
        var now = new HashSet<int>();
        foreach (var h in Ruled(CitizenBehavior.Frozen))
        {
            now.Add(h.humanID);
            // Add is false for a citizen already frozen, so the AI is switched off only once;
            // later ticks just record the ID.
            if (!_frozen.Add(h.humanID) || h.ai == null) continue;
            h.ai.EnableAI(false);
            // Sends the citizen to the node it stands on, so it stops where it is.
            try { if (h.currentNode != null) h.ai.SetDestinationNode(h.currentNode, false); } catch { }
        }
        // Every ID in now was added to _frozen above, so equal counts mean nobody needs
        // unfreezing.
        if (_frozen.Count == now.Count) return;
        // Copied because IDs are removed from _frozen during the loop.
        foreach (var id in new List<int>(_frozen)) if (!now.Contains(id))
            {
                _frozen.Remove(id);
                // Dead citizens stay with their AI off.
                if (Lookup.HumanById(id) is { } h && h != null && h.ai != null && !h.isDead) h.ai.EnableAI(true);
            }
    }

    /// <summary>Fearless: nerve is kept at its maximum.</summary>
    private static void Fearless()
    {
        foreach (var h in Ruled(CitizenBehavior.Fearless))
            if (h.currentNerve < h.maxNerve) h.SetNerve(h.maxNerve);
    }

    /// <summary>HostileToPlayers: the nearest player within 20 m that the citizen can see is pursued, unless the citizen
    /// is already pursuing, stunned, asleep, frozen or peaceful.</summary>
    private static void Hostile()
    {
        Human[]? players = null;
        foreach (var h in Ruled(CitizenBehavior.HostileToPlayers))
        {
            var ai = h.ai;
            if (ai == null || ai.persuit || h.isStunned || h.isAsleep || Has(h, CitizenBehavior.Frozen) || Has(h, CitizenBehavior.Peaceful)) continue;
            // Built at most once per tick, and only when some citizen needs a target.
            players ??= Players();
            Human? target = null;
            // Squared distance, so 400 is 20 m; it shrinks to the closest seen player, e.g. a
            // player at 10 m lowers it to 100.
            var best = 400f;
            foreach (var p in players) if (p != null && !p.isDead)
                {
                    var dSq = (p.transform.position - h.transform.position).sqrMagnitude;
                    // The distance test comes first, so players farther away never pay for the
                    // sight check.
                    if (dSq >= best) continue;
                    if (!Sod.Citizens.CanSee(CitizenRef.FromRaw(h.humanID), CitizenRef.Of(PlayerRefOf(p)))) continue;
                    best = dSq;
                    target = p;
                }
            if (target == null) continue;
            // Bypass lets this rule's own pursuit through BeforeReaction, which would otherwise
            // skip it for a citizen that is also Calm or ignores players.
            Bypass = true;
            try { ai.SetPersue(target, false, 2, true, 10f); }
            finally { Bypass = false; }
        }
    }

    /// <summary>The player ref of a player's body; the local player when no session player has it.</summary>
    private static PlayerRef PlayerRefOf(Human p)
    {
        foreach (var id in SessionState.PlayerIds)
            if (SessionState.HumanOf(id) == p) return new PlayerRef(id);
        return PlayerRef.Local;
    }

    /// <summary>Every session player's body; the local one while nobody is in the session.</summary>
    private static Human[] Players()
    {
        var list = new List<Human>();
        foreach (var id in SessionState.PlayerIds) if (SessionState.HumanOf(id) is { } h && h != null) list.Add(h);
        if (list.Count == 0 && Player.Instance != null) list.Add(Player.Instance);
        return list.ToArray();
    }
}
