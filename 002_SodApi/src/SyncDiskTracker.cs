using System;
using System.Collections.Generic;
using System.Reflection;

namespace SodApi;

/// <summary>
/// Watches sync disks being installed, upgraded, uninstalled and restored.
///
/// The game has no hook for this at all: installing, upgrading and uninstalling all finish
/// in <see cref="UpgradesController"/>, which nothing announces. So the installed list is read
/// after each of those and diffed against the last reading, and the difference is both a
/// usable event and the record that drives a mod's own disks.
/// </summary>
internal static class SyncDiskTracker
{
    /// <summary>
    /// Option is the game's state, 1 to 3, and Level is clamped to 0 to 3.
    /// </summary>
    internal struct Entry { public int Option, Level; }

    // The last reading of this player's installed disks, the effects applied for them, and
    // the disks about to be put back that count as restores rather than installs.
    private static Dictionary<string, Entry> _local = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by Key, or by a preset name with "|side", one row per applied callback pair.
    /// </summary>
    private static readonly Dictionary<string, Active> _active = new(StringComparer.Ordinal);
    /// <summary>
    /// A name leaves this set once a pass sees it installed, or when the world goes.
    /// </summary>
    private static readonly HashSet<string> _restoreNames = new(StringComparer.Ordinal);
    // Until a world's first pass, whatever is found installed was already there and counts
    // as a restore.
    private static bool _restorePending = true;

    private struct Change
    {
        public SyncDiskChange Kind;
        public string Name;
        public Entry Now;
        public int Previous;
        public bool Restore;
    }
    private sealed class Active
    {
        public SyncDisk Disk;
        public SyncDiskOption Option;
        public int InstalledOption;
        public int Upgrade;
        public bool Side;
        public float Value;
        public Action<SyncDiskEffectArgs> Apply, Remove;
    }

    /// <summary>
    /// Null after a successful read, and holds the reason while the list cannot be read.
    /// </summary>
    internal static string? Failure { get; private set; }

    internal static void EnsureActive()
    {
        // _enabled is set before Start runs, so a second call while the first is still queued does
        // nothing more.
        if (_enabled) return;
        _enabled = true;
        SyncDiskRegistry.EnsurePump();
        if (MainThreadQueue.IsMain) Start();
        else MainThreadQueue.Post(Kit.Self, Start);
    }

    private static void Start()
    {
        SyncDiskGuard.EnsureHooks();
        // The hook is tried once per process. If it cannot be installed, polling in Tick is what
        // notices changes.
        if (!_hookTried)
        {
            _hookTried = true;
            try
            {
                _after = SharedHooks.Add(Sod.Reflect.Method(typeof(UpgradesController), "UpdateActivation")!,
                    Kit.Self, "SyncDisks.Track", _ => Reconcile(restore: false), false);
                if (!_after.IsInstalled)
                    Kit.Log?.LogWarning($"SyncDisks: UpdateActivation not hooked ({_after.Outcome} {_after.Detail}); disk changes are picked up by polling, up to a second late.");
            }
            catch (Exception e) { Kit.Log?.LogWarning($"SyncDisks: tracking hook failed: {Guard.Unwrap(e).Message}"); }
        }
        Seed();
    }

    /// <summary>
    /// Reads who has what. A disk that was already in when a world loaded is in the game's
    /// hands again, so the reconciliation is told to call it a restore rather than an install.
    /// </summary>
    private static void Seed()
    {
        // Seeding is skipped during a pass, since that pass is already reading the list.
        if (!GameState.WorldReady || !MainThreadQueue.IsMain || _busy) return;
        Reconcile(restore: true);
    }

    private static volatile bool _enabled;
    private static bool _busy, _again, _hookTried;
    private static int _nextPoll;
    private static HookHandle? _after;

    internal static void Tick()
    {
        if (!_enabled || !GameState.WorldReady) return;
        // For example, a poll at frame 1000 schedules the next at 1120 with the hook in, or at
        // 1045 without it.
        int frame = KitRunner.Frame;
        if (frame < _nextPoll) return;
        // With the hook in, polling is only a safety net; without it, polling is the only
        // way changes are seen, so it runs more often.
        _nextPoll = frame + (_after is not null && _after.IsInstalled ? 120 : 45);
        Reconcile(restore: false);
    }

    /// <summary>
    /// Marks a disk that is about to be put back. The reconciliation that follows then sees
    /// it as a restore rather than a player's install.
    /// </summary>
    internal static void MarkRestored(string name) { _restoreNames.Add(name); }

    /// <summary>The local player's state, committed after the game has put it back.</summary>
    internal static void OnWorldReady()
    {
        SyncDiskRegistry.ReleaseSpawnHold();
        SyncDiskGuard.EnsureHooks();
        SyncDiskGuard.TryRestore();
        // Effects are only reconciled once tracking is enabled; otherwise restores are left to the
        // guard alone.
        if (_enabled) Reconcile(restore: true);
    }

    /// <summary>
    /// A world is leaving. Everything applied to it is gone with it. The game clears its own
    /// upgrades at the same point, so the baseline goes too, or the next world would open on a
    /// different footing.
    /// </summary>
    internal static void OnWorldGone()
    {
        // The values are copied and the table cleared before any callback runs. Each Remove then
        // sees its effect already gone, and the loop does not walk a dictionary being changed.
        var applied = new List<Active>(_active.Values);
        _active.Clear();
        // A removal passes its applied value as both value and previous, with level 0.
        foreach (var a in applied) Call(a, apply: false, SyncDiskEffectReason.WorldUnloaded, a.Value, a.Value, 0);
        // With the baseline empty and _restorePending set, everything found in the next world is
        // reported as a restore.
        _local = new Dictionary<string, Entry>(StringComparer.Ordinal);
        _restoreNames.Clear();
        _restorePending = true;
        SyncDiskGuard.OnWorldGone();
        SyncDiskSync.Clear();
    }

    /// <summary>
    /// A mod unloaded and its disks went with it. A dying mod's effects have to be taken off
    /// here or they outlive the code that implements them.
    /// </summary>
    internal static void OnDiskDisposed(SyncDisk d)
    {
        // Keys are gathered first because a Dictionary cannot have entries removed while it is
        // being enumerated.
        var gone = new List<string>();
        foreach (var kv in _active) if (ReferenceEquals(kv.Value.Disk, d)) gone.Add(kv.Key);
        foreach (var key in gone)
        {
            var a = _active[key];
            _active.Remove(key);
            Call(a, apply: false, SyncDiskEffectReason.ModUnloaded, a.Value, a.Value, 0);
        }
    }

    /// <summary>
    /// The installed disks as the game holds them, or null if they cannot be read.
    /// </summary>
    private static Dictionary<string, Entry>? ReadGame()
    {
        try
        {
            var uc = UpgradesController.Instance;
            var list = uc?.upgrades;
            if (list is null) return null;
            var result = new Dictionary<string, Entry>(StringComparer.Ordinal);
            for (int i = 0; i < list.Count; i++)
            {
                var u = list[i];
                if (u is null) continue;
                // A state outside 1 to 3 means the slot holds no installed disk, so it is skipped.
                // The level is clamped to 0 to 3.
                int option = (int)u.state;
                if (option < 1 || option > 3) continue;
                string name = u.upgrade;
                if (string.IsNullOrEmpty(name)) continue;
                // If one name appears in two rows, the later row wins.
                result[name] = new Entry { Option = option, Level = Math.Clamp(u.level, 0, 3) };
            }
            Failure = null;
            return result;
        }
        catch (Exception e)
        {
            // Each pass asks again: worth knowing exactly once why tracking, and with it a
            // mod's own disks, is dead.
            if (Failure is null) Kit.Log?.LogWarning($"SyncDisks: the installed disks could not be read: {Guard.Unwrap(e).Message}");
            // The message is refreshed on every failure. The warning is logged only when Failure
            // was null, which means the first failure since the last successful read.
            Failure = "The game's sync disk list could not be read: " + Guard.Unwrap(e).Message;
            return null;
        }
    }

    /// <summary>
    /// <paramref name="name"/>'s entry, or null. Found by name rather than by slot, because
    /// installing one shifts the slot of everything installed before it.
    /// </summary>
    private static UpgradesController.Upgrades? FindGameEntry(string name)
    {
        var uc = UpgradesController.Instance;
        var list = uc?.upgrades;
        if (list is null) return null;
        for (int i = 0; i < list.Count; i++)
        {
            var u = list[i];
            // Only rows with state below 1 are skipped here; LocalEntry checks the 1 to 3 range
            // itself.
            if (u is null || (int)u.state < 1) continue;
            if (u.upgrade == name) return u;
        }
        return null;
    }

    /// <summary>
    /// The local player's <paramref name="name"/> entry.
    ///
    /// Read off the game on the main thread while a world is ready; otherwise the last
    /// reconciled rows are used.
    /// </summary>
    internal static bool LocalEntry(string name, out int option, out int level)
    {
        option = level = 0;
        // Off the main thread, or with no world ready, the game is not touched and the last
        // reconciled rows answer.
        if (!MainThreadQueue.IsMain || !GameState.WorldReady)
        {
            if (_local.TryGetValue(name, out var e)) { option = e.Option; level = e.Level; return true; }
            return false;
        }
        try
        {
            var u = FindGameEntry(name);
            if (u is null) return false;
            option = (int)u.state; level = Math.Clamp(u.level, 0, 3);
            return option >= 1 && option <= 3;
        }
        catch { return false; }
    }

    /// <summary><paramref name="player"/>'s entry: the living game for this player's own, synced for another's.</summary>
    internal static bool PlayerEntry(PlayerRef player, string name, out int option, out int level)
    {
        // An invalid player is treated as the local one.
        if (!player.IsValid || player.IsLocal) return LocalEntry(name, out option, out level);
        return SyncDiskSync.Entry(player.Id, name, out option, out level);
    }

    /// <summary>This player's set.</summary>
    internal static Dictionary<string, Entry> LocalSnapshot()
    {
        // A fresh read is a new dictionary each time, and the fallback is a copy, so callers never
        // hold _local itself.
        if (MainThreadQueue.IsMain && GameState.WorldReady && ReadGame() is { } g) return g;
        return new Dictionary<string, Entry>(_local, StringComparer.Ordinal);
    }

    /// <summary><paramref name="player"/>'s set: this player's own, or what has been received for another's.</summary>
    internal static IReadOnlyList<InstalledSyncDisk> Of(PlayerRef player)
    {
        var r = new List<InstalledSyncDisk>();
        if (!player.IsValid || player.IsLocal)
            foreach (var e in LocalSnapshot()) r.Add(new InstalledSyncDisk(PlayerRef.Local, e.Key, e.Value.Option, e.Value.Level));
        else
            foreach (var e in SyncDiskSync.Table(player.Id)) r.Add(new InstalledSyncDisk(player, e.Key, e.Value.Option, e.Value.Level));
        // Sorted by ordinal preset name, so the order does not depend on the game's list or the
        // sync table.
        r.Sort((a, b) => string.CompareOrdinal(a.PresetName, b.PresetName));
        return r;
    }

    /// <summary>Who has <paramref name="name"/> installed, this player or any other.</summary>
    internal static IReadOnlyList<PlayerRef> OwnersOf(string name)
    {
        var r = new List<PlayerRef>();
        foreach (var p in Sod.Session.Players)
            if (PlayerEntry(p, name, out _, out _)) r.Add(p);
        return r;
    }

    /// <summary>An option's current value for the local player: its base plus its upgrades when chosen, its base when another option extends to it.</summary>
    internal static bool OptionValue(SyncDiskOption? o, out float value)
    {
        value = 0f;
        if (o is null || !LocalEntry(o.Disk.PresetName, out int option, out int level)) return false;
        var now = o.Disk.OptionAt(option);
        if (now is null) return false;
        Scan(now, level, out float bonus, out bool both, out bool noSide);
        if (option == o.Index) { value = o.BaseValue + bonus; return true; }
        if (both) { value = o.BaseValue; return true; }
        return false;
    }

    /// <summary>
    /// What a level of <paramref name="o"/> does, read off the game's own upgrade rows: the
    /// extra to its own base value, whether the other options get their bases too, and
    /// whether the side effect is switched off.
    /// </summary>
    private static void Scan(SyncDiskOption o, int level, out float bonus, out bool both, out bool noSide)
    {
        bonus = 0f; both = noSide = false;
        {
            // Only the first level upgrades count, capped at the list's length, and only rows
            // marked IsGame affect the value.
            int n = Math.Min(level, o.UpgradeList.Count);
            for (int i = 0; i < n; i++)
            {
                var def = o.UpgradeList[i];
                if (!def.IsGame) continue;
                if (def.Effect == SyncDiskPreset.UpgradeEffect.Add) bonus += def.Value;
                else if (def.Effect == SyncDiskPreset.UpgradeEffect.ApplyToOtherOptions) both = true;
                else if (def.Effect == SyncDiskPreset.UpgradeEffect.DisableOtherSideEffect) noSide = true;
            }
        }
    }

    /// <summary>Re-reads the installed disks and fires for whatever changed.</summary>
    internal static void Reconcile(bool restore)
    {
        if (!_enabled || !GameState.WorldReady || !MainThreadQueue.IsMain) return;
        // A call made while a pass is running, such as from a callback, is not nested. It sets
        // _again and the running loop reads the table once more.
        if (_busy) { _again = true; return; }
        _busy = true;
        try
        {
            // A callback applying a disk can ask for another pass; a few more are cheap and keep
            // the table true, anything beyond is a loop somebody's code is in.
            for (int pass = 0; ; )
            {
                _again = false;
                // A failed read returns before _restorePending is cleared, so the first pass that
                // does read the list still counts what it finds as restores.
                if (!ReconcileOnce(restore || _restorePending)) return;
                _restorePending = false;
                // At most four passes in all: the first plus three asked for through _again by
                // callbacks or handlers. Only the first can be a whole-table restore; later passes
                // count as restores only for names still in _restoreNames.
                if (!_again || ++pass >= 4) break;
                restore = false;
            }
        }
        finally { _busy = false; }
    }

    private static bool ReconcileOnce(bool restore)
    {
        if (ReadGame() is not { } fresh) return false;
        var changes = new List<Change>();
        // An option change counts as the old entry uninstalled and the new one installed. For an
        // uninstall, Now carries the old entry and Previous its level.
        foreach (var e in _local)
            if (!fresh.TryGetValue(e.Key, out var now) || now.Option != e.Value.Option)
                changes.Add(new Change { Kind = SyncDiskChange.Uninstalled, Name = e.Key, Now = e.Value, Previous = e.Value.Level });
        foreach (var e in fresh)
        {
            // A level that drops while the option stays the same raises no event.
            if (!_local.TryGetValue(e.Key, out var before) || before.Option != e.Value.Option)
                changes.Add(new Change { Kind = SyncDiskChange.Installed, Name = e.Key, Now = e.Value, Restore = restore || _restoreNames.Contains(e.Key) });
            else if (e.Value.Level > before.Level)
                changes.Add(new Change { Kind = SyncDiskChange.Upgraded, Name = e.Key, Now = e.Value, Previous = before.Level });
        }

        // The effects as the installed list says they ought to be.
        var want = new Dictionary<string, Active>(StringComparer.Ordinal);
        foreach (var e in fresh)
        {
            // Only disks registered and not disposed get effects. The game's own disks raise
            // events but have no effects here.
            var disk = SyncDiskRegistry.Find(e.Key);
            if (disk is null || disk.Disposed) continue;
            Collect(disk, e.Value, want);
        }

        // The effects applied last time that are no longer wanted.
        var gone = new List<string>();
        foreach (var kv in _active) if (!want.ContainsKey(kv.Key)) gone.Add(kv.Key);
        foreach (var key in gone)
        {
            var a = _active[key];
            _active.Remove(key);
            // The key counts as replaced when the disk is gone or its option changed, and is
            // removed as Uninstalled at level 0. Otherwise the option holds and the key was
            // dropped by a level change, so it is removed as Upgraded at the new level.
            bool replaced = !fresh.TryGetValue(a.Disk.PresetName, out var now) || now.Option != a.InstalledOption;
            Call(a, apply: false, replaced ? SyncDiskEffectReason.Uninstalled : SyncDiskEffectReason.Upgraded, a.Value, a.Value, replaced ? 0 : now.Level);
        }
        // Removals go before additions, so an effect that moves to a different key is never
        // applied twice in one pass.
        foreach (var kv in want)
        {
            var w = kv.Value;
            bool had = _active.TryGetValue(kv.Key, out var prev);
            // A key whose value moved by less than 0.000001 is left alone. Its earlier Active
            // stays in _active and nothing is called.
            if (had && Math.Abs(prev.Value - w.Value) < 0.000001f) continue;
            string name = w.Disk.PresetName;
            var e = fresh[name];
            bool upgraded = _local.TryGetValue(name, out var before) && before.Option == e.Option;
            var reason = upgraded ? SyncDiskEffectReason.Upgraded
                : restore || _restoreNames.Contains(name) ? SyncDiskEffectReason.Restored : SyncDiskEffectReason.Installed;
            _active[kv.Key] = w;
            // A key that stays but changes value gets Apply again with no Remove first. For
            // example, a bonus going from 10 to 15 calls Apply with Value 15 and PreviousValue 10.
            Call(w, apply: true, reason, w.Value, had ? prev.Value : 0f, e.Level);
        }

        // The baseline is committed after the effects, and names now seen installed stop being
        // pending restores.
        _local = fresh;
        foreach (string n in fresh.Keys) _restoreNames.Remove(n);

        // Events are raised after the baseline is committed, so a pass that a handler asks for
        // diffs against the new table.
        foreach (var c in changes) Raise(c.Kind, c.Name, c.Now, c.Previous, c.Restore ? Origin.Restore : Origin.Local, PlayerRef.Local);

        // Other players are only sent this player's table when something changed.
        if (changes.Count > 0) SyncDiskSync.SendOwn(fresh);
        return true;
    }

    /// <summary>
    /// What <paramref name="e"/>, being <paramref name="d"/> at an option and level, asks of
    /// the world: the chosen option's own value plus its upgrade bonus, the other options'
    /// bases when an upgrade extends to them, each reached upgrade's own callbacks, and the
    /// side effect unless an upgrade switches it off.
    /// </summary>
    private static void Collect(SyncDisk d, Entry e, Dictionary<string, Active> want)
    {
        // An option the disk does not define asks for nothing.
        var o = d.OptionAt(e.Option); if (o is null) return;
        Scan(o, e.Level, out float bonus, out bool both, out bool noSide);
        // The option's own effect sits under upgrade 0 and carries its base plus the upgrade
        // bonus.
        if (o.HasCallbacks) want[Key(d, o.Index, 0)] = Make(d, o, e.Option, 0, false, o.BaseValue + bonus, o.ApplyCallback, o.RemoveCallback);
        // Every Active records the installed option, so changing the option removes the other
        // options' bases as well.
        if (both) foreach (var other in d.OptionList)
                if (!ReferenceEquals(other, o) && other.HasCallbacks) want[Key(d, other.Index, 0)] = Make(d, other, e.Option, 0, false, other.BaseValue, other.ApplyCallback, other.RemoveCallback);
        {
            int n = Math.Min(e.Level, o.UpgradeList.Count);
            for (int i = 0; i < n; i++)
            {
                var u = o.UpgradeList[i];
                // Each reached upgrade has its own key, numbered from 1, and carries that
                // upgrade's value rather than a running total.
                if (u.HasCallbacks) want[Key(d, o.Index, i + 1)] = Make(d, o, e.Option, i + 1, false, u.Value, u.Apply, u.Remove);
            }
        }
        // The side effect is tied to the chosen option and dropped once a reached upgrade switches
        // it off.
        if (d.Side is { HasCallbacks: true } side && !noSide)
            want[d.PresetName + "|side"] = Make(d, o, e.Option, 0, true, side.Value, side.Apply, side.Remove);
    }

    /// <summary>
    /// For example "Name|o2" for option 2 itself and "Name|o2|u1" for its first upgrade.
    /// </summary>
    private static string Key(SyncDisk d, int option, int upgrade) => d.PresetName + "|o" + option + (upgrade > 0 ? "|u" + upgrade : "");

    private static Active Make(SyncDisk d, SyncDiskOption o, int installed, int upgrade, bool side, float value, Action<SyncDiskEffectArgs>? apply, Action<SyncDiskEffectArgs>? remove)
        => new() { Disk = d, Option = o, InstalledOption = installed, Upgrade = upgrade, Side = side, Value = value, Apply = apply, Remove = remove };

    /// <summary>
    /// Calls one of a mod's disk callbacks through its mod's call site. A restore or a world
    /// unloading runs in mirror scope, because the game is putting back or clearing state it
    /// already holds.
    /// </summary>
    private static void Call(Active a, bool apply, SyncDiskEffectReason reason, float value, float previous, int level)
    {
        var cb = apply ? a.Apply : a.Remove;
        // A disposed disk's callbacks run only for its own ModUnloaded teardown, never for any
        // other reason.
        if (cb is null || (a.Disk.Disposed && reason != SyncDiskEffectReason.ModUnloaded)) return;
        var args = new SyncDiskEffectArgs
        {
            Disk = a.Disk, Option = a.Option, Upgrade = a.Upgrade, IsSideEffect = a.Side,
            Level = level, Value = value, PreviousValue = previous, Reason = reason,
            Player = PlayerRef.Local,
        };
        // Restores and world unloads run in mirror scope. The finally below always leaves that
        // scope, even if the callback throws.
        bool mirror = reason is SyncDiskEffectReason.Restored or SyncDiskEffectReason.WorldUnloaded;
        if (mirror) ExecScope.EnterMirror($"SyncDisks.{reason}");
        try
        {
            a.Disk.Mod.Site($"SyncDisk {a.Disk.Id}{(apply ? " OnApply" : " OnRemove")}").Invoke(cb, args);
        }
        finally { if (mirror) ExecScope.ExitMirror(); }
    }

    internal static void Raise(SyncDiskChange kind, string name, Entry e, int previous, Origin origin, PlayerRef who)
    {
        var disk = SyncDiskRegistry.Find(name);
        // A disposed disk is reported as one of the game's own, with Disk left null.
        if (disk is not null && disk.Disposed) disk = null;
        var args = new SyncDiskChangedArgs
        {
            Player = who, PresetName = name, DisplayName = SyncDiskRegistry.DisplayName(name), Disk = disk,
            Change = kind, Option = e.Option, Level = e.Level, PreviousLevel = previous,
        }.Stamp(origin, who);

        // Anything not Installed or Upgraded is reported as an uninstall. The general event fires
        // before the disk's own.
        switch (kind)
        {
            case SyncDiskChange.Installed:
                Sod.Content.SyncDisks.InstalledEvent.Raise(args);
                disk?.InstalledEvent.Raise(args);
                break;
            case SyncDiskChange.Upgraded:
                Sod.Content.SyncDisks.UpgradedEvent.Raise(args);
                disk?.UpgradedEvent.Raise(args);
                break;
            default:
                Sod.Content.SyncDisks.UninstalledEvent.Raise(args);
                disk?.UninstalledEvent.Raise(args);
                break;
        }
    }

    // ---- driving a disk ---------------------------------------------------------------

    private static bool Ready(SyncDisk d, string what)
    {
        // Each warning is logged once per call name, not on every ignored call.
        if (!MainThreadQueue.IsMain) { d.Mod.Log.Once("offmain:" + what, $"{what} must be called on the main thread; the call was ignored.", BepInEx.Logging.LogLevel.Warning); return false; }
        if (!GameState.WorldReady) { d.Mod.Log.Once("notready:" + what, $"{what} was called before the world was ready; the call was ignored.", BepInEx.Logging.LogLevel.Warning); return false; }
        if (!d.IsRegistered || d.Disposed) { d.Mod.Log.Once("notreg:" + what, $"{what}: sync disk '{d.Id}' is not part of the game yet; the call was ignored.", BepInEx.Logging.LogLevel.Warning); return false; }
        // With no UpgradesController the call is refused without a warning.
        return UpgradesController.Instance is not null;
    }

    /// <summary>Puts <paramref name="d"/> into the game's hands at <paramref name="option"/>.</summary>
    internal static bool Install(SyncDisk d, int option)
    {
        if (!Ready(d, "SyncDisk.Install")) return false;
        var o = d.OptionAt(option);
        if (o is null) { d.Mod.Log.Warning($"SyncDisk.Install: '{d.Id}' has no option {option}."); return false; }
        // A disk already installed is refused without a warning.
        if (FindGameEntry(d.PresetName) is not null) return false;
        EnsureActive();
        try
        {
            var uc = UpgradesController.Instance!;
            var list = uc.upgrades!;
            // The game compares each list index to the activation row, so everything already
            // in it has to move down the same way it does when one of its own disks is added.
            for (int i = 0; i < list.Count; i++) { var u = list[i]; if (u is not null) u.list++; }
            var entry = new UpgradesController.Upgrades();
            entry.upgrade = d.PresetName;
            entry.state = (UpgradesController.SyncDiskState)option;
            entry.level = 0;
            entry.list = 0;
            entry.objId = -1;
            // What taking it out again costs, as the disk's preset says.
            entry.uninstallCost = d.GamePreset.uninstallCost;
            list.Insert(0, entry);
            uc.UpdateUpgrades();
            if (o.HasGameEffect)
            { try { UpgradeEffectController.Instance?.OnInstall(entry, o.Effect, o.BaseValue); } catch { } }
            try { StatusController.Instance?.ForceStatusCheck(); } catch { }
        }
        catch (Exception e) { d.Mod.Log.Warning($"SyncDisk.Install '{d.Id}' failed: {Guard.Unwrap(e).Message}"); return false; }
        // The pass fires the events and applies effects at once, without waiting for the hook or a
        // poll.
        Reconcile(restore: false);
        return FindGameEntry(d.PresetName) is not null;
    }

    /// <summary>Gives <paramref name="d"/> its next level.</summary>
    internal static bool Upgrade(SyncDisk d)
    {
        if (!Ready(d, "SyncDisk.Upgrade")) return false;
        var found = FindGameEntry(d.PresetName); if (found is null) return false;
        // A disk already at its last upgrade is refused. For example, with three upgrades a level
        // of 3 returns false.
        var o = d.OptionAt((int)found.state); if (o is null || found.level >= o.UpgradeList.Count) return false;
        EnsureActive();
        try
        {
            // The level is raised first, so the upgrade just reached is at index level minus 1.
            // Going from 0 to 1 applies UpgradeList[0].
            found.level++;
            UpgradesController.Instance!.UpdateUpgrades();
            var u = o.UpgradeList[found.level - 1];
            if (u.IsGame)
                try { UpgradeEffectController.Instance?.OnUpgrade(found, u.Effect, u.Value, found.level); } catch { }
        }
        catch (Exception e) { d.Mod.Log.Warning($"SyncDisk.Upgrade '{d.Id}' failed: {Guard.Unwrap(e).Message}"); return false; }
        Reconcile(restore: false);
        return true;
    }

    /// <summary>Takes <paramref name="d"/> back out, and everything it changed with it.</summary>
    internal static bool Uninstall(SyncDisk d)
    {
        if (!Ready(d, "SyncDisk.Uninstall")) return false;
        var found = FindGameEntry(d.PresetName); if (found is null) return false;
        EnsureActive();
        try { UpgradesController.Instance!.UninstallSyncDisk(found); }
        catch (Exception e) { d.Mod.Log.Warning($"SyncDisk.Uninstall '{d.Id}' failed: {Guard.Unwrap(e).Message}"); return false; }
        Reconcile(restore: false);
        // Success means the game's list no longer holds the name after the pass.
        return FindGameEntry(d.PresetName) is null;
    }

    /// <summary>
    /// Creates an object carrying <paramref name="d"/> in the world just in front of this
    /// player.
    /// </summary>
    internal static Interactable? Give(SyncDisk d)
    {
        if (!Ready(d, "SyncDisk.Give")) return null;
        try
        {
            var player = Player.Instance; var creator = InteractableCreator.Instance;
            if (player is null || creator is null || d.GamePreset.interactable is null) return null;
            // A failed lookup leaves the field null, so the next call looks again.
            _createWorld ??= Sod.Reflect.Method(typeof(InteractableCreator), "CreateWorldInteractable", "preset", "worldPos");
            if (_createWorld is null) return null;
            // The object appears 0.6 units in front of the player and 0.3 units up.
            var tr = player.transform; var pos = tr.position + tr.forward * 0.6f + new UnityEngine.Vector3(0f, 0.3f, 0f);
            var obj = Sod.Reflect.Invoke(creator, _createWorld!,
                d.GamePreset.interactable, player, pos, UnityEngine.Vector3.zero, d.GamePreset, "") as Interactable;
            if (obj is null) return null;
            // If physics cannot be started, the object is still returned.
            try { obj.ForcePhysicsActive(false, false, default, UnityEngine.ForceMode.VelocityChange, false); } catch { }
            return obj;
        }
        catch (Exception e) { d.Mod.Log.Warning($"SyncDisk.Give '{d.Id}' failed: {Guard.Unwrap(e).Message}"); return null; }
    }

    private static MethodInfo? _createWorld;
}

/// <summary>
/// An effect being applied or taken away in <see cref="SyncDiskTracker"/>'s reconciliation:
/// on an install, upgrade, uninstall or restore, when a world unloads, or when a mod unloads.
/// </summary>
public sealed class SyncDiskEffectArgs
{
    internal SyncDiskEffectArgs() { }

    /// <summary>The disk this belongs to.</summary>
    public SyncDisk Disk { get; internal set; } = null!;

    /// <summary>The option it belongs to.</summary>
    public SyncDiskOption Option { get; internal set; } = null!;

    /// <summary>The upgrade level, or 0 for the option or the disk's side effect.</summary>
    public int Upgrade { get; internal set; }

    /// <summary>True for the disk's side effect rather than an option or one of its upgrades.</summary>
    public bool IsSideEffect { get; internal set; }

    /// <summary>The level at the time.</summary>
    public int Level { get; internal set; }

    /// <summary>The value it carries at that level.</summary>
    public float Value { get; internal set; }

    /// <summary>The value applied before, or 0 if none was; equal to <see cref="Value"/> on a removal.</summary>
    public float PreviousValue { get; internal set; }

    /// <summary>Why the effect is being applied or removed.</summary>
    public SyncDiskEffectReason Reason { get; internal set; }

    /// <summary>True for what is happening here being a restore rather than anyone installing one.</summary>
    public bool IsRestore => Reason == SyncDiskEffectReason.Restored;

    /// <summary>The player who owns it.</summary>
    public PlayerRef Player { get; internal set; }

    public override string ToString() => $"{Disk?.Id} option {Option?.Index} upgrade {Upgrade}{(IsSideEffect ? " side" : "")} = {Value} ({Reason})";
}

/// <summary>
/// One player's sync disks changed: installed, upgraded or uninstalled.
///
/// The game announces none of this, so the installed list is reconciled and the difference
/// reported, with whose disks they are and whether it came with a restore.
/// </summary>
public sealed class SyncDiskChangedArgs : SodEventArgs
{
    internal SyncDiskChangedArgs() { }

    /// <summary>The player whose disks these are; the local player's own normally.</summary>
    public PlayerRef Player { get; internal set; }

    /// <summary>Whether these are the local player's disks.</summary>
    public bool IsLocalPlayer => Player.IsLocal;

    /// <summary>The preset's name.</summary>
    public string PresetName { get; internal set; } = null!;

    /// <summary>The real name the game shows.</summary>
    public string DisplayName { get; internal set; } = null!;

    /// <summary>The custom disk this is, or null for any of the game's own.</summary>
    public SyncDisk? Disk { get; internal set; }

    /// <summary>True for one of a mod's own.</summary>
    public bool IsCustom => Disk is not null;

    /// <summary>Installed, upgraded or uninstalled.</summary>
    public SyncDiskChange Change { get; internal set; }

    /// <summary>The option it is on.</summary>
    public int Option { get; internal set; }

    /// <summary>That option's behaviour, or null for one of the game's own disks or an unknown option.</summary>
    public SyncDiskOption? ChosenOption => Disk?.OptionAt(Option);

    /// <summary>Its level now, 0 to 3.</summary>
    public int Level { get; internal set; }

    /// <summary>Its level before the change.</summary>
    public int PreviousLevel { get; internal set; }

    public override string ToString() => $"{Change} {PresetName} (option {Option}, level {Level}) by {Player}, {Origin}";
}

/// <summary>
/// One installed sync disk: a snapshot of the moment it was read. The disk is named by its
/// preset's name.
/// </summary>
public readonly struct InstalledSyncDisk : IEquatable<InstalledSyncDisk>
{
    internal InstalledSyncDisk(PlayerRef player, string presetName, int option, int level)
    {
        Player = player;
        PresetName = presetName;
        Option = option;
        Level = level;
    }

    /// <summary>Whose disk this is.</summary>
    public PlayerRef Player { get; }

    /// <summary>The preset's name, the same for every player.</summary>
    public string PresetName { get; }

    /// <summary>The option it is on, 1 to 3.</summary>
    public int Option { get; }

    /// <summary>The level it has been upgraded to, 0 to 3.</summary>
    public int Level { get; }

    /// <summary>The custom disk this is, or null for any of the game's own.</summary>
    public SyncDisk? Disk => SyncDiskRegistry.Find(PresetName);

    /// <summary>True for one of a mod's own.</summary>
    public bool IsCustom => Disk is not null;

    /// <summary>The real name the game shows.</summary>
    public string DisplayName => SyncDiskRegistry.DisplayName(PresetName);

    public bool Equals(InstalledSyncDisk o) => Player == o.Player && string.Equals(PresetName, o.PresetName, StringComparison.Ordinal) && Option == o.Option && Level == o.Level;
    public override bool Equals(object? obj) => obj is InstalledSyncDisk o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(Player.Id, PresetName, Option, Level);
    public override string ToString() => $"{PresetName} (option {Option}, level {Level})";
}
