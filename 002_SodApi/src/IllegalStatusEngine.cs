using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace SodApi;

/// <summary>
/// Save form of one entry, filled in Capture: mod id, key, English text, language, translated text,
/// kind byte, and timeout minute.
/// </summary>
internal sealed class IllegalEntryDto
{
    public string? M { get; set; }
    public string? K { get; set; }
    public string? E { get; set; }
    public string? L { get; set; }
    public string? T { get; set; }
    public byte D { get; set; }
    /// <summary>
    /// A save without U restores as no timeout.
    /// </summary>
    public long U { get; set; } = -1;
}

/// <summary>
/// The mods' own illegal statuses: a named, providerless flag that keeps the player "illegal", or
/// an illegal action held for as long as its entry lives. Folded into the player's illegal state by
/// a hook and forced re-applies, saved, and reported by
/// <see cref="PlayerStatus.Reasons"/> as <see cref="IllegalReason.ModStatus"/>.
/// </summary>
internal static class IllegalStatusEngine
{
    internal static readonly SodEvent<IllegalModifierArgs> ChangedEvent =
        new("Players.IllegalModifierChanged", null, null);

    private sealed class Entry
    {
        public ModContext Mod = null!;
        public string Key = null!;
        public LocalizedText Text = null!;
        public IllegalKind Kind;
        public long Until = -1;                                  // absolute minute; -1 = no timeout
    }

    private static readonly object _lock = new();
    private static readonly List<Entry> _entries = new();
    /// <summary>Entries of mods that are not loaded this session (disabled or missing): kept in
    /// the save, re-applied when their mod is back and running.</summary>
    private static readonly List<IllegalEntryDto> _dormant = new();
    /// <summary>
    /// Mods whose unload release is already registered. This keeps the release from being
    /// registered twice.
    /// </summary>
    private static readonly HashSet<string> _ownedMods = new(StringComparer.Ordinal);

    /// <summary>Last states handed to the vanilla markers, converged on the main thread.
    /// False until something holds on.</summary>
    private static bool _holdAction, _holdFlag;
    private static HookHandle? _hook;
    private static bool _hookTried;
    /// <summary>
    /// Frame before which Poll returns early.
    /// </summary>
    private static int _nextPoll;

    internal static void Init()
    {
        Ticks.AddKit("Status.Illegal", Poll, 46);
        Sod.Game.WorldReadyEvent.Subscribe(Kit.Self, _ => Apply());
        // A scene-driven world end keeps the CLR alive: without this the entries and holds would
        // survive into the next world.
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => OnWorldGone());
        SaveHub.Register(new Participant());
    }

    /// <summary>Back to the title screen. No Remove calls: those would raise modifier events into
    /// the dead world.</summary>
    private static void OnWorldGone()
    {
        lock (_lock)
        {
            _entries.Clear();
            _dormant.Clear();
        }
        _holdAction = _holdFlag = false;
    }

    /// <summary>True while the api holds the player in an illegal action.</summary>
    internal static bool IsHolding => _holdAction;

    internal static bool Add(ModContext mod, string key, LocalizedText? text, IllegalKind kind, long minutes = -1L)
    {
        // A null mod is recorded under ModRegistry.Unknown.
        mod ??= ModRegistry.Unknown;
        if (string.IsNullOrWhiteSpace(key)) { mod.Log.Once("illegal-key", "AddIllegalStatus: the key must not be empty.", LogLevel.Warning); return false; }
        if (WorldGuard.OffMain("Sod.Player.AddIllegalStatus")) return false;
        var p = Player.Instance;
        if (!GameState.WorldReady || p == null) return false;
        // Keys are trimmed and compared ordinally, so " a" and "a" are the same entry.
        key = key.Trim();
        // Read before Apply, so the event brackets the state change.
        var was = p.illegalStatus;
        IllegalModifierChange change;
        Entry entry;
        lock (_lock)
        {
            entry = FindLocked(mod.Id, key);
            // Adding the same mod and key again replaces its text, kind and timeout, and is
            // reported as Refreshed.
            change = entry != null ? IllegalModifierChange.Refreshed : IllegalModifierChange.Added;
            if (entry == null) { entry = new Entry { Mod = mod, Key = key }; _entries.Add(entry); }
            entry.Text = text ?? new LocalizedText(key);
            entry.Kind = kind;
            // Example: 90 minutes at minute 1000 gives Until 1090. Zero or negative minutes mean
            // no timeout.
            entry.Until = minutes > 0 ? NowMinute() + minutes : -1;
        }
        Own(mod);
        Apply();
        Raise(entry, change, was);
        return true;
    }

    internal static bool Remove(ModContext mod, string key, IllegalModifierChange change = IllegalModifierChange.Removed)
    {
        if (mod == null || string.IsNullOrWhiteSpace(key) || WorldGuard.OffMain("Sod.Player.RemoveIllegalStatus")) return false;
        return RemoveEntry(mod.Id, key.Trim(), change);
    }

    private static bool RemoveEntry(string modId, string key, IllegalModifierChange change)
    {
        Entry entry;
        lock (_lock)
        {
            entry = FindLocked(modId, key);
            if (entry == null) return false;
            _entries.Remove(entry);
        }
        // Read after the entry left the list but before Apply, so this is still the state before
        // the change.
        var p = GameState.WorldReady ? Player.Instance : null;
        var was = p != null && p.illegalStatus;
        Apply();
        Raise(entry, change, was);
        return true;
    }

    internal static bool Has(ModContext mod, string key)
    {
        if (mod == null || string.IsNullOrWhiteSpace(key)) return false;
        lock (_lock) return FindLocked(mod.Id, key.Trim()) != null;
    }

    internal static IReadOnlyList<IllegalModifier> Snapshot()
    {
        var list = new List<IllegalModifier>();
        lock (_lock)
            foreach (var e in _entries)
                list.Add(ToPublic(e));
        return list;
    }

    internal static bool Any { get { lock (_lock) return _entries.Count > 0; } }

    private static Entry? FindLocked(string modId, string key)
    {
        foreach (var e in _entries)
            if (e.Mod.Id == modId && string.Equals(e.Key, key, StringComparison.Ordinal)) return e;
        return null;
    }

    private static IllegalModifier ToPublic(Entry e) =>
        new(e.Mod.Id, e.Key, e.Text, e.Kind, e.Until);

    private static long NowMinute()
    {
        try { return Sod.Time.Now.AbsoluteMinute; } catch { return 0; }   // no world clock outside a world
    }

    /// <summary>The first call site for this mod: an unload releases every one of its entries.
    /// Re-applies for already-owned mods (and the API's own statuses) cost nothing.</summary>
    private static void Own(ModContext mod)
    {
        if (mod.IsSodApi) return;
        // Add returns false when the release is already registered for this mod.
        lock (_lock) { if (!_ownedMods.Add(mod.Id)) return; }
        mod.Own(new Release(mod));
    }

    private sealed class Release : IDisposable
    {
        private ModContext? _mod;
        public Release(ModContext mod) { _mod = mod; }
        public void Dispose()
        {
            var m = _mod;
            _mod = null;
            if (m == null) return;                               // a second Dispose does nothing
            lock (_lock) _ownedMods.Remove(m.Id);
            // A removed mod keeps nothing on the player. Off the main thread the entries are
            // dropped without events.
            var keys = new List<string>();
            // Keys are copied first because RemoveEntry changes _entries.
            lock (_lock) foreach (var e in _entries) if (e.Mod.Id == m.Id) keys.Add(e.Key);
            // Apply returns early off the main thread, so the entries are only dropped here.
            if (!MainThreadQueue.IsMain)
            {
                lock (_lock) _entries.RemoveAll(e => e.Mod.Id == m.Id);
                return;
            }
            foreach (var key in keys) RemoveEntry(m.Id, key, IllegalModifierChange.Removed);
        }
    }

    private static void Raise(Entry e, IllegalModifierChange change, bool was)
    {
        // Without subscribers the args are never built.
        if (!ChangedEvent.HasSubscribers) return;
        var p = GameState.WorldReady ? Player.Instance : null;
        var ev = new IllegalModifierArgs
        {
            Player = PlayerRef.Local,
            Modifier = ToPublic(e),
            Change = change,
            WasIllegal = was,
            IsIllegal = p != null && p.illegalStatus,
        };
        ChangedEvent.Raise(ev.Stamp(Origin.Local, PlayerRef.Local, true));
    }

    // ── folding into vanilla ───────────────────────────────────────────────────────────────────

    /// <summary>
    /// Converge the player's IllegalAction state and the transient illegal flag to what the
    /// modifiers say, on the main thread.
    /// </summary>
    internal static void Apply()
    {
        if (!GameState.WorldReady || !MainThreadQueue.IsMain) return;
        var p = Player.Instance;
        if (p == null) return;
        // Any Flag entry needs the flag. Every other kind needs the action.
        bool needFlag = false, needAction = false;
        lock (_lock)
            foreach (var e in _entries)
                if (e.Kind == IllegalKind.Flag) needFlag = true; else needAction = true;

        // Flag first — forced again whenever the game has reset it; the refresh updates the
        // player's illegal status.
        try
        {
            // Also forces the flag again when the game has cleared forceTarget while it is still
            // needed.
            if (needFlag != _holdFlag || (needFlag && !p.forceTarget))
            {
                _holdFlag = needFlag;
                p.forceTarget = needFlag;
                p.UpdateIllegalStatus();
            }
        }
        catch (Exception ex) { Kit.Self?.Log.Once("illegal-flag", "SOD API status: setting the illegal flag failed: " + Guard.Unwrap(ex).Message, LogLevel.Warning); }
        try
        {
            if (needAction)
            {
                if (!_holdAction) EnsureHook();          // first hold of the session: arm the block
                _holdAction = true;
                // The timer is bumped every poll to outlast pause time.
                if (p.illegalActionTimer < 3600f) p.illegalActionTimer = 1_000_000f;
                if (!p.illegalActionActive) InteractionController.Instance?.SetIllegalActionActive(true);
            }
            else if (_holdAction)
            {
                _holdAction = false;
                // On release the timer gets the game's minimum time (1 without controls), never
                // less than 0.01, so vanilla ends the action by itself.
                var min = GameplayControls.Instance != null ? GameplayControls.Instance.illegalActionMinimumTime : 1f;
                p.illegalActionTimer = Math.Max(0.01f, min);
            }
        }
        catch (Exception ex) { Kit.Self?.Log.Once("illegal-action", "SOD API status: setting the illegal action failed: " + Guard.Unwrap(ex).Message, LogLevel.Warning); }
    }

    /// <summary>Arm the SetIllegalActionActive prefix (once, at the first hold of the session).
    /// The writes above are the work — the hook only blocks vanilla from clearing the state
    /// while a hold runs.</summary>
    private static void EnsureHook()
    {
        if (_hookTried) return;
        // Set before trying, so a failed install is not retried on later holds.
        _hookTried = true;
        try
        {
            _hook = SharedHooks.Add(Sod.Reflect.Method(typeof(InteractionController), "SetIllegalActionActive", new[] { "val" }), Kit.Self, "Status InteractionController.SetIllegalActionActive", HoldBefore, true);
            if (!_hook.IsInstalled)
                Kit.Self?.Log.Once("illegal-hook", $"SOD API status: SetIllegalActionActive hook unavailable ({_hook.Outcome} {_hook.Detail}); an illegal-action status is re-applied twice a second instead.", LogLevel.Warning);
        }
        catch (Exception ex) { Kit.Self?.Log.Once("illegal-hook", "SOD API status: SetIllegalActionActive hook failed: " + Guard.Unwrap(ex).Message, LogLevel.Warning); }
    }

    /// <summary>Skip vanilla's attempts to clear the illegal action while a hold runs.</summary>
    private static void HoldBefore(HookArgs call)
    {
        // Only clearing calls (val false) are skipped. Calls that set the action pass through, and
        // a missing argument reads as true.
        if (_holdAction && !call.Get<bool>("val", true)) call.SkipOriginal();
    }

    /// <summary>Drop modifiers whose timeout passed, and keep the markers after an original wrote
    /// them differently.</summary>
    private static void Poll()
    {
        if (!GameState.WorldReady) return;
        bool any;
        lock (_lock) any = _entries.Count > 0;
        // Idle while there are no entries and no holds.
        if (!any && !_holdAction && !_holdFlag) return;
        if (KitRunner.Frame < _nextPoll) return;
        // Runs at most once every 30 frames.
        _nextPoll = KitRunner.Frame + 30;
        var now = NowMinute();
        // Expired keys are collected under the lock and removed afterwards, because RemoveEntry
        // takes the lock and raises events.
        List<(string Mod, string Key)>? expired = null;
        lock (_lock)
            foreach (var e in _entries)
                if (e.Until >= 0 && now >= e.Until)
                    (expired ??= new List<(string, string)>()).Add((e.Mod.Id, e.Key));
        if (expired != null)
            foreach (var (mod, key) in expired) RemoveEntry(mod, key, IllegalModifierChange.Expired);
        Apply();
    }

    // ── save ───────────────────────────────────────────────────────────────────────────────────

    private sealed class Participant : ISaveParticipant
    {
        public string Key => "status/illegal";
        public ModContext Owner => Kit.Self!;
        public bool WorldScoped => false;

        public string? Capture()
        {
            var dtos = new List<IllegalEntryDto>();
            var lang = LocalizedText.CurrentLanguage;
            lock (_lock)
            {
                foreach (var e in _entries)
                    dtos.Add(new IllegalEntryDto { M = e.Mod.Id, K = e.Key, E = e.Text.English, L = lang, T = e.Text.Resolve(lang), D = (byte)e.Kind, U = e.Until });
                dtos.AddRange(_dormant);             // not loaded → bring them back verbatim on the next save
            }
            // Nothing to save gives null.
            return dtos.Count == 0 ? null : System.Text.Json.JsonSerializer.Serialize(dtos);
        }

        public void Restore(string? json)
        {
            List<IllegalEntryDto> dtos;
            // A null or unreadable payload leaves the list empty after a logged warning.
            try { dtos = System.Text.Json.JsonSerializer.Deserialize<List<IllegalEntryDto>>(json!) ?? new(); }
            catch (Exception ex) { Kit.Self?.Log.Warning("SOD API status: saved illegal statuses unreadable: " + Guard.Unwrap(ex).Message); dtos = new(); }
            var owners = new List<ModContext>();
            lock (_lock)
            {
                _entries.Clear();
                _dormant.Clear();
                foreach (var d in dtos)
                {
                    // Rows without a mod id or key are dropped.
                    if (d == null || string.IsNullOrEmpty(d.M) || string.IsNullOrEmpty(d.K)) continue;
                    var mod = ModRegistry.Find(d.M);
                    if (mod == null || mod.IsDisabled)
                    {
                        _dormant.Add(d);                 // carried along, not dropped: a disabled mod keeps its data to re-apply
                        continue;
                    }
                    // The saved translation rides along whenever it differs from the English.
                    var text = !string.IsNullOrEmpty(d.L) && d.T != null && d.T != d.E
                        ? new LocalizedText(d.E ?? d.K, (d.L, d.T))
                        : new LocalizedText(d.E ?? d.K);
                    // The kind byte and the absolute timeout minute are restored as saved.
                    _entries.Add(new Entry { Mod = mod, Key = d.K, Text = text, Kind = (IllegalKind)d.D, Until = d.U });
                    owners.Add(mod);
                }
            }
            // Restored entries are released with their mod, like added ones.
            foreach (var mod in owners) Own(mod);
            // Silent: no modifier events.
            Apply();
        }

        /// <summary>
        /// Clears live and dormant entries. Apply then lets go of any hold.
        /// </summary>
        public void Reset()
        {
            lock (_lock)
            {
                _entries.Clear();
                _dormant.Clear();
            }
            Apply();
        }
    }
}

internal static class PlayerStatusImpl
{
    /// <summary>
    /// Null outside a world or off the main thread.
    /// </summary>
    internal static Player? P => GameState.WorldReady && MainThreadQueue.IsMain ? Player.Instance : null;

    /// <summary>Built on the player's getters.</summary>
    internal static IllegalReason Reasons(Player? p)
    {
        if (p == null) return IllegalReason.None;
        var r = IllegalReason.None;
        if (p.illegalAreaActive) r |= IllegalReason.Trespassing;
        if (p.illegalActionActive) r |= IllegalReason.IllegalAction;
        try { if (Game.Instance != null && Game.Instance.everywhereIllegal) r |= IllegalReason.EverywhereIllegal; } catch { }
        // Mod statuses folded into the flag are vanilla illegality the game cannot explain, so
        // they get their own reason.
        if (IllegalStatusEngine.Any) r |= IllegalReason.ModStatus;
        return r;
    }

    internal static PlayerStatus Read()
    {
        // Modifiers are filled even when the player is not ready.
        var s = new PlayerStatus { Modifiers = IllegalStatusEngine.Snapshot() };
        var p = P;
        if (p == null) return s;
        s.IsReady = true;
        s.IsIllegal = p.illegalStatus;
        s.Reasons = Reasons(p);
        s.IsTrespassing = p.isTrespassing;
        s.TrespassLevel = p.trespassingEscalation;
        s.IsIllegalAction = p.illegalActionActive;
        try
        {
            var b = p.currentBuilding;
            var session = SessionData.Instance;
            // Wanted while the building's wanted time is still ahead of the game time.
            s.IsWanted = b != null && session != null && b.wantedInBuilding > session.gameTime;
        }
        catch { }
        try
        {
            var sc = StatusController.Instance;
            if (sc != null)
            {
                var fines = sc.activeFineRecords;
                // A missing fine list counts as zero.
                s.Fines = fines?.Count ?? 0;
                var statuses = sc.activeStatuses;
                if (statuses != null)
                {
                    var list = new List<string>();
                    foreach (var preset in statuses.ToManaged())
                        if (preset != null) list.Add(preset.name ?? "");
                    list.Sort(StringComparer.Ordinal);   // HashSet order varies run to run; a wire contract must not
                    s.Effects = list;
                }
            }
        }
        catch { }
        return s;
    }
}
