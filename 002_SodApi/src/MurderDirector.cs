using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace SodApi;

// What one pick changed, so Restore can undo it: the citizens appended to the game's exclusion list,
// the style that had to be enabled, and the styles and presets that were disabled.
sealed class PickState
{
    public Il2CppSystem.Collections.Generic.List<Human> Hidden;
    /// <summary>
    /// HiddenFrom is the list count before appending; HiddenCount is how many entries were
    /// appended.
    /// </summary>
    public int HiddenFrom, HiddenCount;
    public MurderMO Enabled;
    public readonly List<MurderMO> Styles = new();
    public readonly List<MurderPreset> Presets = new();
}

// A Sod.Murders.Plan pending: what to restore on cancel, and which murder the game then starts.
sealed class PlanState
{
    public ModContext Mod;
    public string Style;                    // null = the game picks
    public ModMurderMO StyleMod;            // the mod style, if one was given
    public Human PrevMurderer, PrevVictim;
    public MurderMO PrevStyle;
    public MurderPreset PrevPreset;
    public NewGameLocation PrevSite;
    public float PrevPause;
    /// <summary>
    /// Murder ids on record when the plan was made; the first active id not in this set is the
    /// plan's murder.
    /// </summary>
    public readonly HashSet<int> Known = new();
    /// <summary>
    /// −1 means the plan has not started a murder yet.
    /// </summary>
    public int Started = -1;                // the murder id once the game has started it
}

/// <summary>
/// The murder director, behind Sod.Murders: selection chances and filters for its two pickers,
/// plan/cancel/delay for murders already scheduled, and the pause / repeat-limit dials. Its hooks
/// are installed whenever a rule is declared and do nothing while no mod style is registered.
/// </summary>
static class MurderDirector
{
    static readonly object _lock = new();
    static readonly HashSet<int> _seen = new();
    static bool _hooked, _callbacks, _tickAdded;
    internal static string Failure { get; private set; }

    static HookHandle _murdererBefore, _murdererAfter, _victimBefore, _victimAfter;
    static PickState _open;
    static PlanState _plan;
    static bool _lastRoutine;
    static int _nextPoll;

    // States above this one can no longer be cancelled; the plan is then over.
    const int LastCancellableState = 4;

    internal static void OnDeclared(ModMurderMO m)
    {
        // Declarations may arrive off the main thread; hooks and subscriptions are installed there.
        if (m.PlannedCallback != null || m.KillCallback != null || m.BodyCallback != null || m.SolvedCallback != null)
        {
            // Event subscriptions are made only once some style declares a callback.
            if (MainThreadQueue.IsMain) EnsureCallbacks(); else MainThreadQueue.Post(Kit.Self, EnsureCallbacks);
        }
        if (MainThreadQueue.IsMain) EnsureHooks(); else MainThreadQueue.Post(Kit.Self, EnsureHooks);
    }

    internal static void EnsureHooks()
    {
        lock (_lock)
        {
            // Set under the lock before installing, so concurrent or repeated calls never add the
            // hooks twice; a failed install is reported through Failure.
            if (_hooked) return;
            _hooked = true;
        }
        try
        {
            // The two pickers are resolved by name.
            var mk = Sod.Reflect.Method(typeof(MurderController), "PickNewMurderer");
            var vt = Sod.Reflect.Method(typeof(MurderController), "PickNewVictim");
            // The before hooks steer the pick; the after hooks put everything back.
            _murdererBefore = SharedHooks.Add(mk, Kit.Self, "Crimes.PickKiller", BeforeKiller, before: true);
            _murdererAfter = SharedHooks.Add(mk, Kit.Self, "Crimes.PickKiller", _ => Restore(), false);
            _victimBefore = SharedHooks.Add(vt, Kit.Self, "Crimes.PickVictim", BeforeVictim, before: true);
            _victimAfter = SharedHooks.Add(vt, Kit.Self, "Crimes.PickVictim", _ => Restore(), false);

            if (!_murdererBefore.IsInstalled || !_murdererAfter.IsInstalled)
                Failure = $"MurderController.PickNewMurderer could not be hooked ({_murdererBefore.Outcome} {_murdererBefore.Detail})";
            else if (!_victimBefore.IsInstalled || !_victimAfter.IsInstalled)
                Failure = $"MurderController.PickNewVictim could not be hooked ({_victimBefore.Outcome} {_victimBefore.Detail})";
            if (Failure != null)
                Kit.Log?.LogWarning($"Crimes: {Failure}. Mod killer styles are then picked only by the game's scoring (no chances, no filters).");
        }
        catch (Exception e)
        {
            Failure = "the murder director hooks failed: " + Guard.Unwrap(e).Message;
            Kit.Log?.LogWarning($"Crimes: {Failure}");
        }
        // The tick is added even when hooking failed, so pauses, repeat limits and plan tracking
        // still run.
        EnsureTick();
    }

    static void EnsureTick()
    {
        lock (_lock)
        {
            if (_tickAdded) return;
            _tickAdded = true;
        }
        Ticks.AddKit("Crimes.Director", Tick, 44);
    }

    static void EnsureCallbacks()
    {
        lock (_lock)
        {
            if (_callbacks) return;
            _callbacks = true;
        }
        MurderEvents.MurderStateChanged.Subscribe(Kit.Self, OnState);
        MurderEvents.Murdered.Subscribe(Kit.Self, OnKilled);
        MurderEvents.BodyDiscovered.Subscribe(Kit.Self, OnBody);
    }

    internal static void OnWorldReady()
    {
        _seen.Clear();
        _plan = null;
        _lastRoutine = false;
        var mc = MurderController.Instance;
        if (mc == null) return;
        // Murders already on record are marked seen, so OnPlanned does not fire for murders loaded
        // with the world.
        try { foreach (var m in Murders(mc)) _seen.Add(m.murderID); } catch { }
    }

    internal static void OnWorldGone()
    {
        Restore();
        _seen.Clear();
        _plan = null;
    }

    static IEnumerable<MurderController.Murder> Murders(MurderController mc)
    {
        var a = mc.activeMurders;
        // Active murders come first, then inactive ones; null entries are skipped.
        if (a != null) for (int i = 0; i < a.Count; i++) if (a[i] != null) yield return a[i];
        var b = mc.inactiveMurders;
        if (b != null) for (int i = 0; i < b.Count; i++) if (b[i] != null) yield return b[i];
    }

    // The live mod killer styles eligible for this draw: registered, chance > 0, owner active.
    static List<ModMurderMO> LiveStyles()
    {
        var r = new List<ModMurderMO>();
        foreach (var m in MurderMORegistry.All)
            if (m.IsRegistered && m.ChanceValue > 0 && m.Mod.IsActive) r.Add(m);
        return r;
    }

    // --- steering the pickers --------------------------------------------------------------------

    static void BeforeKiller(HookArgs a)
    {
        if (!Sod.Session.IsAuthority || !MainThreadQueue.IsMain) return;
        var mc = a.InstanceAs<MurderController>();
        if (mc == null) return;
        // An earlier pick whose after hook never ran is undone here first, so two picks' changes
        // never stack.
        Restore();
        try
        {
            MurderMO chosen = null;
            ModMurderMO style = null;
            bool planBusy = false;
            // One-shot plan for the next draw.
            if (_plan is { Started: < 0 } p && (p.StyleMod != null || p.Style != null))
            {
                style = p.StyleMod;
                chosen = style != null ? style.Preset : PresetIndex.Get<MurderMO>(p.Style);
            }
            else
            {
                if (!AnyRegistered()) return;
                var live = LiveStyles();
                style = live.Count > 0 ? Roll(live) : null;
                // Mod styles exist but none was drawn: they are all disabled so the game's own
                // scoring cannot pick one either.
                if (style == null) planBusy = true;       // no mod style drawn: keep them all out
                else chosen = style.Preset;               // !IsRegistered was excluded above
            }

            var open = new PickState();
            _open = open;
            if (chosen != null)
            {
                if (!Isolate(open, chosen))
                {
                    Restore();
                    // The failed isolation is undone first; this fresh state records only the mod
                    // styles disabled next.
                    _open = open = new PickState();
                    style?.Mod.Log.Once("mo-nopreset:" + style.PresetName,
                        $"Killer style '{style.Id}': no enabled murder preset matches its case types; the game picks another style.");
                    DisableModStyles(open);
                }
                else if (style != null && style.KillerFilter != null)
                    Hide(open, mc, style, style.KillerFilter, victims: false);
            }
            else if (planBusy) DisableModStyles(open);
        }
        catch (Exception e)
        {
            // The draw must never be lost to a director bug: put everything back, let the game pick.
            Restore();
            Kit.Log?.LogWarning($"Crimes: steering the murderer pick failed and was skipped: {Guard.Unwrap(e).Message}");
        }
    }

    static bool AnyRegistered()
    {
        foreach (var m in MurderMORegistry.All) if (m.IsRegistered) return true;
        return false;
    }

    // Exclusive styles, when any are live, always win one of them, weighted by their chances;
    // otherwise each style takes its own chance, scaled down when they sum past 1, and the rest is
    // left to the game.
    static ModMurderMO Roll(List<ModMurderMO> live)
    {
        var excl = live.FindAll(m => m.ExclusiveValue);
        if (excl.Count > 0)
        {
            float sum = 0;
            foreach (var m in excl) sum += m.ChanceValue;
            float roll = UnityEngine.Random.value * sum;
            foreach (var m in excl) { roll -= m.ChanceValue; if (roll <= 0) return m; }
            // Reached only when float rounding leaves roll just above zero after the last
            // subtraction; the last exclusive style takes that draw.
            return excl[excl.Count - 1];
        }
        float total = 0;
        foreach (var m in live) total += m.ChanceValue;
        // Example: chances 0.6 and 0.8 sum to 1.4 and are scaled to about 0.43 and 0.57, so a mod
        // style is always drawn. Chances summing to 0.5 leave the other half of draws to the game.
        float scale = total > 1 ? 1f / total : 1f;       // chances above 1 mean "certain"
        float r = UnityEngine.Random.value;
        float acc = 0;
        foreach (var m in live)
        {
            acc += m.ChanceValue * scale;
            // Strict less-than, so a value exactly at the accumulated edge goes to the next style,
            // or to the game after the last one.
            if (r < acc) return m;
        }
        return null;                                      // no draw: the game picks
    }

    // Contract the game's own list to this one style: its own eligibility, scoring and fallback all
    // still run. false = no enabled preset matches it; the caller backs out.
    static bool Isolate(PickState s, MurderMO chosen)
    {
        var keep = chosen.compatibleWith;
        bool any = false;
        foreach (var preset in PresetIndex.All<MurderPreset>())
        {
            if (preset == null) continue;
            bool match = false;
            for (int i = 0; keep != null && i < keep.Count; i++)
                if (keep[i] != null && keep[i].Pointer == preset.Pointer) { match = true; break; }

            // A compatible preset is never touched. It counts toward success only if it is enabled
            // and has a frequency above zero, because the game could not pick it otherwise.
            if (match) { if (preset.disabled == false && preset.frequency > 0) any = true; continue; }
            // Presets that were already disabled are left out of s.Presets, so Restore never
            // enables them.
            if (preset.disabled) continue;                // someone else's restraint
            preset.disabled = true;
            s.Presets.Add(preset);
        }
        // Returns before any style is disabled, but the presets disabled so far are already
        // recorded, so the caller's Restore undoes them.
        if (!any) return false;
        foreach (var other in PresetIndex.All<MurderMO>())
        {
            if (other == null || other.Pointer == chosen.Pointer || other.disabled) continue;
            other.disabled = true;
            s.Styles.Add(other);
        }
        // The chosen style is enabled only for this pick, and s.Enabled makes Restore disable it
        // again.
        if (chosen.disabled) { chosen.disabled = false; s.Enabled = chosen; }
        return true;
    }

    static void DisableModStyles(PickState s)
    {
        foreach (var m in MurderMORegistry.All)
        {
            var mo = m.GamePreset;
            if (mo == null || mo.disabled) continue;
            mo.disabled = true;
            s.Styles.Add(mo);
        }
    }

    // Hide the citizens the filter refuses for this select only, by appending them to the game's
    // previousMurderers exclusion list; Restore takes them off again. If no candidate passes, the
    // filter is ignored for this pick.
    static void Hide(PickState s, MurderController mc, ModMurderMO style, Func<CitizenRef, bool> filter, bool victims)
    {
        var cd = CityData.Instance;
        var directory = cd != null ? cd.citizenDirectory : null;
        var excl = mc.previousMurderers;
        if (directory == null || excl == null) return;

        // Citizens the game excludes anyway, and the other half of the pair, are not shown to the filter.
        var skip = new HashSet<nint>();
        for (int i = 0; i < excl.Count; i++)
            if (excl[i] != null) skip.Add(excl[i].Pointer);
        var partner = victims ? mc.currentMurderer : mc.currentVictim;
        // The victim filter never sees the current murderer, and the killer filter never sees the
        // current victim.
        if (partner != null) skip.Add(partner.Pointer);

        var hidden = new List<Human>();
        int considered = 0;
        var site = style.Mod.Site("Killer style " + style.Id + (victims ? " Victim filter" : " Killer filter"));
        for (int i = 0; i < directory.Count; i++)
        {
            var c = directory[i];
            if (c == null || skip.Contains(c.Pointer)) continue;
            try
            {
                // A citizen whose fields cannot be read is not shown to the filter.
                if (c.isPlayer || c.isDead || c.isHomeless) continue;
            }
            catch { continue; }
            considered++;
            bool pass = false;
            var r = CitizenRef.From(c);
            // pass stays false unless the filter runs and returns true, so a citizen it never
            // answers for is hidden.
            site.Invoke(() => pass = filter(r));
            if (!pass) hidden.Add(c);
        }
        // Also true when no citizen was considered at all (0 >= 0), so an empty directory adds
        // nothing to the list.
        if (hidden.Count >= considered)
        {
            style.Mod.Log.Once("mo-filter-empty:" + style.PresetName + victims,
                $"Killer style '{style.Id}': no citizen passes its {(victims ? "victim" : "killer")} filter; the filter is ignored for this pick.");
            return;
        }
        s.Hidden = excl;
        // The list's count before appending; Restore removes exactly the
        // HiddenFrom..HiddenFrom+HiddenCount range and leaves the game's own entries alone.
        s.HiddenFrom = excl.Count;
        foreach (var h in hidden) excl.Add(h);
        s.HiddenCount = hidden.Count;
    }

    // --- plans, the chosen style, and the two dials ----------------------------------------------

    static void BeforeVictim(HookArgs a)
    {
        if (!Sod.Session.IsAuthority || !MainThreadQueue.IsMain) return;
        var mc = a.InstanceAs<MurderController>();
        if (mc == null) return;
        Restore();
        try
        {
            var style = StyleOf(mc.chosenMO);
            // A style whose owning mod is inactive does not filter victims.
            if (style == null || style.VictimFilter == null || !style.Mod.IsActive) return;
            Hide(_open = new PickState(), mc, style, style.VictimFilter, victims: true);
        }
        catch (Exception e)
        {
            Restore();
            Kit.Log?.LogWarning($"Crimes: steering the victim pick failed and was skipped: {Guard.Unwrap(e).Message}");
        }
    }

    // Undo whatever the open pick changed.
    static void Restore()
    {
        var o = _open;
        if (o == null) return;
        _open = null;
        foreach (var m in o.Styles) { try { if (m != null) m.disabled = false; } catch { } }
        foreach (var p in o.Presets) { try { if (p != null) p.disabled = false; } catch { } }
        if (o.Enabled != null) { try { o.Enabled.disabled = true; } catch { } }
        if (o.Hidden != null && o.HiddenCount > 0)
        {
            try
            {
                // Clamped in case the list shrank since the append; with HiddenFrom 10,
                // HiddenCount 5 and a count now of 12, only 2 entries are removed.
                int n = Math.Min(o.HiddenCount, o.Hidden.Count - o.HiddenFrom);
                if (n > 0) o.Hidden.RemoveRange(o.HiddenFrom, n);
            }
            catch (Exception e) { Kit.Log?.LogWarning($"Crimes: hidden citizens could not be restored: {Guard.Unwrap(e).Message}"); }
        }
    }

    static void Tick()
    {
        // The after hooks should already have restored the pick; any pick still open by the next
        // tick is undone here.
        if (_open != null) Restore();
        int now = KitRunner.Frame;
        if (now < _nextPoll) return;
        // Polls once every 30 frames; the restore above still runs every frame.
        _nextPoll = now + 30;
        if (!GameState.WorldReady || !Sod.Session.IsAuthority) return;
        var mc = MurderController.Instance;
        if (mc == null) return;
        try
        {
            TrackPlan(mc);
            bool routine = mc.murderRoutineActive;

            // When a routine ends, a style with its own pause sets the pause before the next one.
            var style = StyleOf(mc.chosenMO);
            // Only on the transition from an active routine to none, so a pause set later by
            // anyone else is not overwritten on every poll.
            if (_lastRoutine && !routine && style != null && style.PauseHoursValue.HasValue && style.Mod.IsActive)
                mc.pauseBetweenMurders = style.PauseHoursValue.Value;
            _lastRoutine = routine;

            // Repeat limits: the director counts the murders on record by that killer, of that style.
            if (!routine && style != null && style.MaxVictimsValue > 0 && mc.currentMurderer != null)
            {
                int killer = mc.currentMurderer.humanID, n = 0;
                foreach (var m in Murders(mc))
                    if (m.murdererID == killer && StyleNameOf(m) == style.PresetName) n++;
                // 8760 h = 365 × 24. The pause is only raised to it and never lowered, so a longer
                // pause set elsewhere stands.
                if (n >= style.MaxVictimsValue && mc.pauseBetweenMurders < 8760f)
                    mc.pauseBetweenMurders = 8760f;       // a year
            }
        }
        catch { }
    }

    // Finds the murder the plan started (the first active one not known when it was planned) and
    // drops the plan once that murder is gone or past cancelling.
    static void TrackPlan(MurderController mc)
    {
        var p = _plan;
        if (p == null) return;
        if (p.Started >= 0)
        {
            var m = MurderEvents.Find(p.Started);
            // The plan is dropped once its murder is gone or past LastCancellableState, which
            // frees Plan to accept a new one.
            if (m == null || (int)m.state > LastCancellableState) _plan = null;
            return;
        }
        var list = mc.activeMurders;
        for (int i = 0; list != null && i < list.Count; i++)
        {
            var m = list[i];
            // The murder the plan started is the first active one whose id was not on record when
            // Plan ran.
            if (m == null || p.Known.Contains(m.murderID)) continue;
            p.Started = m.murderID;
            return;
        }
    }

    internal static string StyleNameOf(MurderController.Murder murder)
    {
        if (murder == null) return null;
        try { var mo = murder.mo; return mo != null ? mo.name : murder.moStr; }
        catch { return null; }
    }

    internal static ModMurderMO StyleOf(MurderMO mo)
    {
        if (mo == null) return null;
        try { return MurderMORegistry.Find(mo.name); }
        catch { return null; }
    }

    internal static ModMurderMO StyleOf(int murderId)
    {
        var m = MurderEvents.Find(murderId);
        return m != null ? MurderMORegistry.Find(StyleNameOf(m)) : null;
    }

    // Is the game's current murder this style's? Reads the live game state; on the main thread only.
    internal static bool IsCurrentStyle(ModMurderMO style)
    {
        if (style == null || !MainThreadQueue.IsMain || !GameState.WorldReady || !Sod.Session.IsAuthority) return false;
        try
        {
            var mc = MurderController.Instance;
            return mc != null && mc.currentMurderer != null && StyleOf(mc.chosenMO) == style;
        }
        catch { return false; }
    }

    // OnPlanned fires on the first state event of a murder, OnSolved on every arrival at Solved
    // (back-ins are the author's to ignore).
    static void OnState(MurderStateChangedArgs e)
    {
        var style = StyleOf(e.MurderId);
        if (style == null || style.Disposed) return;      // a dead mod's callbacks stop here
        // _seen.Add is true only the first time an id arrives, so OnPlanned fires at most once per
        // murder per world.
        if (_seen.Add(e.MurderId) && style.PlannedCallback != null)
            style.Mod.Site("Killer style " + style.Id + " OnPlanned").Invoke<MurderArgs>(style.PlannedCallback, e);
        if (e.Phase == MurderPhase.Solved && e.Previous != MurderPhase.Solved && style.SolvedCallback != null)
            style.Mod.Site("Killer style " + style.Id + " OnSolved").Invoke(style.SolvedCallback, e);
    }

    static void OnKilled(MurderedArgs e)
    {
        var style = StyleOf(e.MurderId);
        if (style == null || style.KillCallback == null || style.Disposed) return;
        style.Mod.Site("Killer style " + style.Id + " OnKill").Invoke(style.KillCallback, e);
    }

    static void OnBody(BodyDiscoveredArgs e)
    {
        var style = StyleOf(e.MurderId);
        if (style == null || style.BodyCallback == null || style.Disposed) return;
        style.Mod.Site("Killer style " + style.Id + " OnBodyFound").Invoke(style.BodyCallback, e);
    }

    // Alive, not a player, has a home.
    static bool Livable(Human h)
    {
        try
        {
            return h != null && !h.isDead && !h.isPlayer && !h.isHomeless && h.home != null
                && !Sod.Session.IsPlayer(h);
        }
        catch { return false; }
    }

    // Sets up the next murder: killer, victim, style and pause, each optional. The game's previous
    // choices are kept so CancelPlan can put them back.
    internal static MurderPlanResult Plan(ModContext mod, Action<MurderPlanBuilder> configure)
    {
        mod ??= ModRegistry.Unknown;       // a null owner lands on the unknown-mod log, never an NRE
        if (!MainThreadQueue.IsMain || !GameState.WorldReady)
        {
            mod.Log.Once("plan-notready", "Sod.Murders.Plan needs a loaded world and the main thread; the call was refused.");
            return MurderPlanResult.NotReady;
        }
        if (!Sod.Session.IsAuthority)
        {
            mod.Log.Once("plan-client", "Sod.Murders.Plan was called on a co-op client; only the host runs the murder director. The call was refused.");
            return MurderPlanResult.NotHost;
        }
        var mc = MurderController.Instance;
        if (mc == null) return MurderPlanResult.NotReady;
        var b = new MurderPlanBuilder();
        configure?.Invoke(b);

        if (!mc.procGenLoopActive) return MurderPlanResult.LoopOff;
        // A routine already running is refused unless this plan started it; a plan whose murder
        // has started is refused in both cases.
        if (mc.murderRoutineActive && (_plan == null || _plan.Started < 0)) return MurderPlanResult.Busy;
        if (_plan is { Started: >= 0 }) return MurderPlanResult.Busy;

        MurderMO style = null;
        if (b.StyleMod != null)
        {
            if (!b.StyleMod.IsRegistered) return MurderPlanResult.BadStyle;
            style = b.StyleMod.Preset;
        }
        else if (b.StyleName != null)
        {
            style = PresetIndex.Get<MurderMO>(b.StyleName);
            if (style == null || MurderGuard.IsStandIn(style)) return MurderPlanResult.BadStyle;
        }

        MurderPreset preset = null;
        if (style != null)
        {
            preset = PresetFor(mc, style);
            if (preset == null) return MurderPlanResult.BadStyle;
        }

        Human killer = null, victim = null;
        if (b.KillerRef.IsValid)
        {
            if (!Livable(killer = b.KillerRef.Native)) return MurderPlanResult.BadCitizen;
        }
        if (b.VictimRef.IsValid)
        {
            if (!Livable(victim = b.VictimRef.Native)) return MurderPlanResult.BadCitizen;
        }
        // Killer and victim are compared by native pointer; the same citizen in both roles is
        // refused.
        if (killer != null && victim != null && killer.Pointer == victim.Pointer) return MurderPlanResult.BadCitizen;
        // Without a style, a given killer or Keep leans on the style and preset the game already has.
        if (style == null && (killer != null || b.Keep))
        {
            // With no style given, a chosen killer or Keep uses the game's current style and
            // preset, so both must exist.
            if (mc.chosenMO == null || mc.murderPreset == null) return MurderPlanResult.BadStyle;
        }
        if (b.Keep && killer == null && mc.currentMurderer == null) return MurderPlanResult.BadCitizen;

        // A re-plan keeps the first plan's saved state, so CancelPlan returns to the game's
        // choices from before any plan.
        var p = _plan ?? new PlanState
        {
            PrevMurderer = mc.currentMurderer, PrevVictim = mc.currentVictim,
            PrevStyle = mc.chosenMO, PrevPreset = mc.murderPreset,
            PrevSite = mc.currentVictimSite, PrevPause = mc.pauseBetweenMurders,
        };
        p.Mod = mod;
        p.StyleMod = b.StyleMod;
        // The style is stored by name; the killer pick hook uses it when the game draws the
        // murderer.
        p.Style = style != null ? (style as UnityEngine.Object).name : null;
        p.Known.Clear();
        foreach (var m in Murders(mc)) p.Known.Add(m.murderID);
        p.Started = -1;

        if (killer != null) mc.currentMurderer = killer;
        else if (!b.Keep) mc.currentMurderer = null;     // styles take any killer
        // The style and preset are written now only when a murderer is already set; otherwise the
        // plan's style steers the next killer pick.
        if (mc.currentMurderer != null && style != null)
        {
            mc.chosenMO = style;
            mc.murderPreset = preset;
        }
        mc.currentVictim = victim;
        mc.currentVictimSite = null;
        if (b.PauseHours.HasValue) mc.pauseBetweenMurders = b.PauseHours.Value;
        _plan = p;
        EnsureHooks();
        mod.Log.Info($"Murder planned: killer {(mc.currentMurderer != null ? CitizenRef.From(mc.currentMurderer).ToString() : "picked by the game")}, "
                       + $"victim {(victim != null ? CitizenRef.From(victim).ToString() : "picked by the game")}, style '{p.Style ?? "picked by the game"}', "
                       + $"pause {mc.pauseBetweenMurders:0.#} h.");
        return MurderPlanResult.Planned;
    }

    // The game's current preset when the style is compatible with it, else the style's first
    // compatible preset of the default case type, else its first compatible preset.
    static MurderPreset PresetFor(MurderController mc, MurderMO style)
    {
        var c = style.compatibleWith;
        if (c == null || c.Count == 0) return null;
        var cur = mc.murderPreset;
        MurderPreset first = null;
        for (int i = 0; i < c.Count; i++)
        {
            var p = c[i];
            if (p == null) continue;
            if (cur != null && p.Pointer == cur.Pointer) return cur;
            // The default case type wins over an earlier compatible preset of another type. For
            // example, [A(other), B(default), C(default)] gives B when the current preset is none
            // of them.
            if (first == null || (p.caseType == default(MurderPreset.CaseType) && first.caseType != default(MurderPreset.CaseType))) first = p;
        }
        return first;
    }

    // Cancels the pending plan, or the murder it has already started, and puts the game's previous
    // choices back; after a started murder the victim and site are cleared.
    internal static bool CancelPlan(ModContext mod)
    {
        mod ??= ModRegistry.Unknown;       // a null owner lands on the unknown-mod log, never an NRE
        if (!MainThreadQueue.IsMain || !GameState.WorldReady) return false;
        if (!Sod.Session.IsAuthority) { mod.Log.Once("plan-client-cancel", "Sod.Murders.CancelPlan was called on a co-op client; only the host runs the murder director."); return false; }
        var p = _plan;
        var mc = MurderController.Instance;
        if (p == null || mc == null) return false;
        // Runs first so a murder started since the last poll is still cancelled through the game.
        TrackPlan(mc);
        if (p.Started >= 0)
        {
            var m = MurderEvents.Find(p.Started);
            if (m == null || (int)m.state > LastCancellableState) return false;
            m.CancelCurrentMurder();
        }
        mc.currentMurderer = p.PrevMurderer;
        // After a started murder the old victim and site no longer belong to a pending pick, so
        // both are cleared instead.
        mc.currentVictim = p.Started >= 0 ? null : p.PrevVictim;
        mc.chosenMO = p.PrevStyle;
        mc.murderPreset = p.PrevPreset;
        mc.currentVictimSite = p.Started >= 0 ? null : p.PrevSite;
        mc.pauseBetweenMurders = p.PrevPause;
        _plan = null;
        mod.Log.Info("Murder plan cancelled.");
        return true;
    }

    internal static bool Delay(ModContext mod, GameSpan pause)
    {
        mod ??= ModRegistry.Unknown;       // a null owner lands on the unknown-mod log, never an NRE
        if (!MainThreadQueue.IsMain || !GameState.WorldReady) return false;
        if (!Sod.Session.IsAuthority) { mod.Log.Once("plan-client-delay", "Sod.Murders.Delay was called on a co-op client; only the host runs the murder director."); return false; }
        var mc = MurderController.Instance;
        if (mc == null) return false;
        // Negative spans shorten the pause and are floored at zero: 2 h plus −5 h gives 0 h.
        mc.pauseBetweenMurders = Math.Max(0f, mc.pauseBetweenMurders + (float)pause.TotalHours);
        return true;
    }

    // A snapshot of the plan, the current murder, its style and the pause; the reads are guarded.
    internal static MurderPlanInfo Current()
    {
        var info = new MurderPlanInfo();
        if (!MainThreadQueue.IsMain || !GameState.WorldReady || !Sod.Session.IsAuthority) return info;
        var mc = MurderController.Instance;
        if (mc == null) return info;
        try
        {
            TrackPlan(mc);
            info.IsKnown = true;
            info.IsLoopActive = mc.procGenLoopActive;
            info.IsRunning = mc.murderRoutineActive;
            info.IsPlanned = _plan is { Started: < 0 };
            info.Killer = CitizenRef.From(mc.currentMurderer);
            info.Victim = CitizenRef.From(mc.currentVictim);
            info.Style = mc.chosenMO?.name ?? "";
            info.StyleMod = StyleOf(mc.chosenMO);
            var mp = mc.murderPreset;
            if (mp != null) info.CaseKind = (MurderCaseKind)mp.caseType;
            info.PauseHours = mc.pauseBetweenMurders;
            var m = mc.GetCurrentMurder();
            // The game's state value is narrowed to a byte and read as a MurderPhase.
            if (m != null) { info.MurderId = m.murderID; info.Phase = (MurderPhase)(byte)m.state; }
        }
        catch (Exception e) { Kit.Log?.LogWarning($"Crimes: the murder director could not be read: {Guard.Unwrap(e).Message}"); }
        return info;
    }
}
