namespace SodApi;

using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

/// <summary>
/// Guards loading a save whose murders name killer styles, weapons or
/// calling cards that no longer exist in this game (for example because
/// the mod that added them was removed). Before the game loads the save
/// state, the saved main style is checked and every saved murder that
/// names a missing weapon or calling card is repaired and reported.
/// </summary>
internal static partial class MurderGuard {
    // Stand-in styles, by name.
    static readonly Dictionary<string, MurderMO> _stand
        = new(StringComparer.Ordinal);

    // The stand-ins, by identity.
    static readonly HashSet<nint> _standPtrs = new();

    // Unresolved references found while the current save is being loaded.
    static readonly List<string> _missing = new();

    /// <summary>
    /// Set before the hook is attempted, so a failed or throwing install is never tried again in
    /// this process.
    /// </summary>
    static bool _hooked;
    static HookHandle _state;
    static nint _box;

    /// <summary>Why the load guard is not installed, or null.</summary>
    internal static string Failure { get; private set; }

    /// <summary>Unresolved references in the load being processed.</summary>
    internal static IReadOnlyList<string> Missing {
        // Returns a copy taken under the lock, so callers can enumerate it while a load clears the
        // list.
        get { lock (_missing) return _missing.ToArray(); }
    }

    internal static bool IsStandIn(MurderMO mo) {
        return mo != null
            && _standPtrs.Contains(((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)mo).Pointer);
    }

    internal static void EnsureHooks() {
        if (_hooked) return;
        _hooked = true;

        try {
            // before: true is passed with the hook; a handle is returned even when installing fails,
            // so its state is checked below.
            _state = SharedHooks.Add(
                Sod.Reflect.Method(typeof(SaveStateController),
                    nameof(SaveStateController.LoadSaveState), "load"),
                Kit.Self, "Crimes.MissingStyleGuard",
                a => BeforeState(a.Get<StateSaveData>("load")),
                before: true);
            // Without the hook nothing breaks at once; saves are simply loaded unrepaired, and
            // Failure explains why.
            if (!_state.IsInstalled) {
                Failure = $"SaveStateController.LoadSaveState could not be hooked ({_state.Outcome} {_state.Detail})";
                Kit.Log?.LogWarning($"Crimes: {Failure}. A save with a murder of a removed mod's killer style may break that murder on this game build.");
            }
        } catch (Exception ex) {
            Failure = "the load guard failed: " + Guard.Unwrap(ex).Message;
            Kit.Log?.LogWarning($"Crimes: {Failure}");
        }
    }

    /// <summary>
    /// Clears the report when the world goes away, so Missing never shows a previous save's
    /// entries.
    /// </summary>
    internal static void OnWorldGone() {
        lock (_missing) _missing.Clear();
    }

    // --- save scan --------------------------------------------------

    // Runs on the main thread before the game loads the save state.
    static void BeforeState(StateSaveData load) {
        // Off the main thread or without save data the load goes ahead untouched.
        if (!MainThreadQueue.IsMain || load == null) return;

        try {
            // Starts each load with an empty report.
            lock (_missing) _missing.Clear();

            // The saved main style.
            Check(load.chosenMO);

            // The saved murders: their styles, weapons, ammunition and
            // calling cards.
            Fix(load.murders);
            // Both murder lists get the same repair; either may be null.
            Fix(load.iaMurders);
        } catch (Exception ex) {
            Kit.Log?.LogWarning($"Crimes: saved murders could not be checked: {Guard.Unwrap(ex).Message}");
        }
    }

    /// <summary>
    /// Edits the saved murders in place, before the game reads them, and skips null entries.
    /// </summary>
    static void Fix(Il2CppSystem.Collections.Generic.List<MurderController.Murder> list) {
        if (list == null) return;
        for (int i = 0; i < list.Count; i++) {
            var m = list[i];
            if (m == null) continue;

            var mo = Check(m.moStr);

            var weapon = m.weaponStr;
            // A name that resolves to a preset without a weapon counts as missing too, not only a
            // name that resolves to nothing.
            if (!string.IsNullOrEmpty(weapon) && !IsWeapon(PresetIndex.Interactable(weapon))) {
                // The replacement is the first weapon of the murder's style; with none found the
                // weapon becomes empty.
                var w = mo != null ? FirstWeapon(mo) : FirstWeapon(PresetIndex.Get<MurderMO>(m.moStr));
                m.weaponStr = w != null ? w.name : "";
                // The ammunition belonged to the replaced weapon, so it is dropped together with
                // it.
                m.ammoStr = "";
                Kit.Log?.LogWarning($"Crimes: murder {m.murderID} used the weapon '{weapon}', which does not exist in this game; it now uses '{m.weaponStr}'.");
            }

            var ammo = m.ammoStr;
            // Unknown ammunition is cleared without a log entry, unlike weapons and calling cards.
            if (!string.IsNullOrEmpty(ammo) && PresetIndex.Interactable(ammo) == null)
                m.ammoStr = "";

            var card = m.callingCardStr;
            if (!string.IsNullOrEmpty(card) && PresetIndex.Interactable(card) == null) {
                m.callingCardStr = "";
                Kit.Log?.LogWarning($"Crimes: murder {m.murderID} used the calling card '{card}', which does not exist in this game; the killer leaves none.");
            }
        }
    }

    /// <summary>
    /// The killer style a save names. A name this game lacks is reported and gets a stand-in: a
    /// disabled copy of an ordinary game style under that name, so its murders keep loading. It
    /// leaves again when the real style is registered (Replace).
    /// </summary>
    static MurderMO Check(string name) {
        if (string.IsNullOrEmpty(name)) return null;
        var tb = Toolbox.Instance;
        if (tb == null) return null;
        // Stand-ins belong to the Toolbox they were put in.
        if (_box != tb.Pointer) { _stand.Clear(); _standPtrs.Clear(); _box = tb.Pointer; }
        var mo = PresetIndex.Get<MurderMO>(name);
        if (mo != null && !IsStandIn(mo)) return mo;
        lock (_missing) if (!_missing.Contains(name)) _missing.Add(name);
        if (mo != null) return mo;
        var b = MurderMORegistry.DefaultBase();
        if (b == null) {
            Kit.Log?.LogWarning($"Crimes: the save names the killer style '{name}', which does not exist in this game, and there is no game style to stand in for it.");
            return null;
        }
        var s = Object.Instantiate(b);
        s.name = name;
        s.presetName = name;
        s.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // Disabled, so the director never picks it for a new murder.
        s.disabled = true;
        var table = MurderMORegistry.Table(tb);
        if (table != null) table[name] = s;
        _stand[name] = s;
        _standPtrs.Add(s.Pointer);
        Kit.Log?.LogWarning($"Crimes: the save names the killer style '{name}', which does not exist in this game (was its mod removed?); a copy of '{b.name}' stands in so its murders keep loading.");
        return s;
    }

    static bool IsWeapon(InteractablePreset p) {
        // A failing read of the preset's weapon counts as no weapon.
        try { return p != null && p.weapon != null; }
        catch { return false; }
    }

    static InteractablePreset FirstWeapon(MurderMO mo) {
        if (mo == null) return null;
        var pools = mo.weaponsPool;
        // Null pools and entries are skipped; the first usable weapon in pool order wins.
        for (int p = 0; pools != null && p < pools.Count; p++) {
            var picks = pools[p] != null ? pools[p].murderWeaponPool : null;
            for (int i = 0; picks != null && i < picks.Count; i++) {
                var w = picks[i] != null ? picks[i].weapon : null;
                if (IsWeapon(w)) return w;
            }
        }
        return null;
    }

    /// <summary>A runtime or replaced style leaves the stand-in again.</summary>
    internal static void Replace(MurderMO standIn, MurderMO real) {
        if (standIn == null) return;
        // Identity by pointer, matching how IsStandIn looks it up.
        _standPtrs.Remove(((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)standIn).Pointer);
        // A null name is looked up as an empty key.
        _stand.Remove(standIn.name ?? "");
    }
}
