using System;
using System.Collections.Generic;
using System.Text.Json;
using SodApi.Net;

namespace SodApi
{
    /// <summary>
    /// Keeps a <b>sync disk the player has</b> even when the mod that shipped it is not
    /// installed, and hands it back once that mod is present again. Entries without a
    /// preset are taken out of the game's upgrade list before the game reads it, set
    /// aside, stored with the save, and put back when their preset exists.
    /// </summary>
    internal static class SyncDiskGuard
    {
        private static bool _hooked;
        private static HookHandle _beforeActivation, _beforeUpdate;

        /// <summary>Set the missing disks aside before the game works on its upgrade list.</summary>
        internal static void EnsureHooks()
        {
            // The flag is set before trying, so a failed hook is never retried on later main-menu
            // events.
            if (_hooked) return;
            _hooked = true;
            try
            {
                // Both game methods get the same before-hook, so the list is cleaned whichever one
                // the game calls first.
                _beforeActivation = SharedHooks.Add(
                    Sod.Reflect.Method(typeof(UpgradesController), "UpdateActivation", Array.Empty<string>()),
                    Kit.Self, "SyncDisks.Missing", _ => Sanitize(), true);
                _beforeUpdate = SharedHooks.Add(
                    Sod.Reflect.Method(typeof(UpgradesController), "UpdateUpgrades", Array.Empty<string>()),
                    Kit.Self, "SyncDisks.Missing", _ => Sanitize(), true);
                // A hook that did not install is only logged. Loading carries on without the
                // guard.
                if (!_beforeActivation.IsInstalled || !_beforeUpdate.IsInstalled)
                    Kit.Log?.LogWarning(
                        $"SyncDisks: the upgrade screen could not be hooked ({_beforeActivation.Outcome} {_beforeActivation.Detail}; {_beforeUpdate.Outcome} {_beforeUpdate.Detail}). A save with a disk of a removed mod may fail to load on this game build.");
            }
            catch (Exception ex)
            {
                Kit.Log?.LogWarning(
                    $"SyncDisks: missing-disk guard failed: {Guard.Unwrap(ex).Message}");
            }
        }

        /// <summary>
        /// The disks this player has but the game cannot make. Empty when nothing is missing.
        /// </summary>
        internal static IReadOnlyList<InstalledSyncDisk> Missing
        {
            get
            {
                var all = new List<InstalledSyncDisk>();
                // Each parked disk is reported for the local player, with its stored state as the
                // option and its stored level.
                foreach (var d in AllParked())
                    all.Add(new InstalledSyncDisk(PlayerRef.Local, d.Name, d.State, d.Level));
                return all;
            }
        }

        /// <summary>Both places a set-aside disk can be: taken off the upgrades controller
        /// (<c>_fromGame</c>) and read from the save (<c>_fromSave</c>), with the first
        /// winning where a disk is in both.</summary>
        private static List<Parked> AllParked()
        {
            // Game-taken entries go first, so a fresh copy taken from the controller wins over an
            // older one read from the save.
            var all = new List<Parked>(_fromGame);
            foreach (var p in _fromSave)
                if (!all.Exists(x => x.Name == p.Name)) all.Add(p);
            return all;
        }

        internal static void Forget()
        {
            _fromGame.Clear();
            _fromSave.Clear();
        }

        /// <summary>
        /// Takes entries without a preset that no mod defines out of the game's upgrade list
        /// and sets them aside.
        /// </summary>
        private static void Sanitize()
        {
            // Calls off the main thread do nothing; the game's list is only edited on the main
            // thread.
            if (!MainThreadQueue.IsMain) return;
            UpgradesController uc = UpgradesController.Instance;
            Il2CppSystem.Collections.Generic.List<UpgradesController.Upgrades> list = uc == null ? null : uc.upgrades;
            if (list == null) return;

            // Walks backwards so RemoveAt never shifts an entry that has not been visited yet.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                UpgradesController.Upgrades e = list[i];
                if (e == null)
                {
                    list.RemoveAt(i); continue;     // a null entry would crash just the same
                }
                if (e.preset is not null) continue;     // a disk the game can build

                string name = e.upgrade;
                if (SyncDiskRegistry.Known(name)) continue;     // one SodApi defines but the
                                                                // game can not build yet

                list.RemoveAt(i);
                // An entry with no name is removed but not parked, since it could never be matched
                // to a preset again.
                if (string.IsNullOrEmpty(name)) continue;
                if (!_fromGame.Exists(x => x.Name == name))
                    _fromGame.Add(new Parked { Name = name, State = (int)e.state, Level = e.level, UninstallCost = e.uninstallCost });
                // Warns once per name for the whole session; Forget and OnWorldGone leave _warned
                // alone.
                if (_warned.Add(name))
                    Kit.Log?.LogWarning($"SyncDisks: installed sync disk '{name}' has no preset in this game (its mod is not installed). It is set aside so the save loads, kept with the save, and put back when its mod returns.");
            }
        }

        /// <summary>New presets appeared while a world is loaded.</summary>
        internal static void OnPresetsAdded()
        {
            if (GameState.WorldReady) TryRestore();
        }

        /// <summary>Hand set-aside disks back to the game's own controller once it has a
        /// preset to build them from again, then refresh the upgrade screen.</summary>
        internal static void TryRestore()
        {
            if (!GameState.WorldReady || !MainThreadQueue.IsMain) return;
            var disks = AllParked();
            if (disks.Count == 0) return;
            var uc = UpgradesController.Instance;
            Il2CppSystem.Collections.Generic.List<UpgradesController.Upgrades> list = uc == null ? null : uc.upgrades;
            if (list == null) return;
            bool any = false;
            foreach (Parked d in disks)
            {
                if (!SyncDiskRegistry.Known(d.Name)) continue;  // still gone — keep it parked
                // Dropped from both lists before the checks below. A disk already in the game's
                // list, or with a state outside 1-3, is not kept parked.
                _fromGame.RemoveAll(x => x.Name == d.Name);     // no longer parked; it is live again
                _fromSave.RemoveAll(x => x.Name == d.Name);
                bool present = false;
                for (int i = 0; i < list.Count; i++)
                    if (list[i] != null && list[i].upgrade == d.Name) { present = true; break; }
                // Only states 1-3, the option indexes, are put back.
                if (present || d.State < 1 || d.State > 3)
                    continue;
                try
                {
                    // Every entry moves one place down, so its list index does too.
                    for (int i = 0; i < list.Count; i++)
                    {
                        UpgradesController.Upgrades other = list[i];
                        if (other != null) other.list++;
                    }
                    var e = new UpgradesController.Upgrades();
                    e.upgrade = d.Name;
                    e.state = (UpgradesController.SyncDiskState)d.State;
                    // Clamped to the three upgrade levels an option can have: a stored 5 comes
                    // back as 3.
                    e.level = Math.Clamp(d.Level, 0, 3);
                    e.objId = -1;
                    e.uninstallCost = d.UninstallCost;
                    e.list = 0;
                    list.Insert(0, e);
                    SyncDiskTracker.MarkRestored(d.Name);
                    Kit.Log?.LogInfo($"SyncDisks: sync disk '{d.Name}' is back (option {d.State}, level {e.level}).");
                    any = true;
                }
                catch (Exception ex)
                {
                    Kit.Log?.LogWarning($"SyncDisks: '{d.Name}' could not be put back: {Guard.Unwrap(ex).Message}");
                    if (!_fromGame.Exists(x => x.Name == d.Name)) _fromGame.Add(d);     // keep it parked
                }
            }
            // Refreshes only after an insert. The refresh runs Sanitize again, which now keeps the
            // restored entries because their names are known.
            if (!any) return;
            try
            {
                uc.UpdateUpgrades();
            }
            catch (Exception ex)
            {
                Kit.Log?.LogWarning($"SyncDisks: refreshing the upgrade screen failed: {Guard.Unwrap(ex).Message}");
            }
        }

        /// <summary>World unloaded: nothing stays parked for the next save.</summary>
        internal static void OnWorldGone()
        {
            // Drops parked disks so they cannot leak into the next save. The warned names stay.
            _fromGame.Clear(); _fromSave.Clear();
        }

        /// <summary>A disk set aside or stored, on its own so it serialises to JSON.</summary>
        internal sealed class Parked
        {
            /// <summary>
            /// Public get/set properties and the implicit parameterless constructor let
            /// System.Text.Json write and read this type.
            /// </summary>
            public string Name { get; set; }
            public int State { get; set; }
            public int Level { get; set; }
            public int UninstallCost { get; set; }
        }

        /// <summary>
        /// Disks taken off the game's controller (<see cref="_fromGame"/>) and disks read
        /// from the save (<see cref="_fromSave"/>).
        /// </summary>
        private static readonly List<Parked> _fromGame = new List<Parked>();
        private static readonly List<Parked> _fromSave = new List<Parked>();
        private static readonly HashSet<string> _warned = new HashSet<string>(StringComparer.Ordinal);

        internal sealed class Participant : ISaveParticipant
        {
            public string Key => "syncdisks/sodapi.core/missing";
            public ModContext Owner => Kit.Self;
            public bool WorldScoped => false;

            public string Capture()
            {
                var disks = AllParked();
                // Null when nothing is parked, so an empty list is never written.
                return disks.Count == 0 ? null : JsonSerializer.Serialize(disks);
            }

            /// <summary>
            /// Read the stored disks, skipping entries without a name and duplicates.
            /// </summary>
            public void Restore(string json)
            {
                // Cleared first, so an empty, null or unreadable value leaves nothing from a
                // previous save.
                _fromSave.Clear();
                if (string.IsNullOrWhiteSpace(json)) return;
                try
                {
                    var read = JsonSerializer.Deserialize<List<Parked>>(json);
                    if (read == null) return;
                    foreach (var disk in read)
                    {
                        if (disk == null || string.IsNullOrEmpty(disk.Name)) continue;
                        // When the stored list repeats a name, only its first entry is kept.
                        if (!_fromSave.Exists(x => x.Name == disk.Name)) _fromSave.Add(disk);
                    }
                }
                catch (Exception ex)
                {
                    Kit.Log?.LogWarning($"SyncDisks: stored missing disks could not be read: {Guard.Unwrap(ex).Message}");
                }
            }
            public void Reset()
            {
                _fromSave.Clear();
            }
        }
    }

    /// <summary>
    /// Registers the sync-disk save participant, hooks and world events.
    /// </summary>
    internal sealed class SyncDiskKitModule : IKitModule
    {
        public int Order => 45;

        public void Init()
        {
            SaveHub.Register(new SyncDiskGuard.Participant());
            Sod.Game.MainMenuReadyEvent.Subscribe(
                Kit.Self, _ =>
                {
                    // Hooks go in at the main menu, before a save loads. EnsureHooks runs only
                    // once, so repeated menu events are harmless.
                    SyncDiskGuard.EnsureHooks();
                    SyncDiskRegistry.ReleaseSpawnHold();
                },
                Run.Always);
            Sod.Game.WorldReadyEvent.Subscribe(Kit.Self, _ => SyncDiskTracker.OnWorldReady(), Run.Always);
            Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => SyncDiskTracker.OnWorldGone(), Run.Always);
            SyncDiskSync.Init();
        }
    }
}
