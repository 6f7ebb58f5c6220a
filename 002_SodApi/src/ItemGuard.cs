using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace SodApi
{
    /// <summary>
    /// Keeps a save loadable when it contains an item a removed mod would have
    /// provided. Because the name is still in the save, the item returns whenever
    /// its mod is installed.
    /// </summary>
    internal static partial class ItemGuard
    {
        static bool _hooked;
        static HookHandle _objects, _state;

        static readonly Dictionary<string, InteractablePreset> _stand = new(StringComparer.Ordinal);
        static readonly HashSet<IntPtr> _standPtrs = new();
        static readonly List<string> _missing = new();
        static readonly HashSet<string> _warned = new(StringComparer.Ordinal);

        /// <summary>Why the guard is not installed, or null when it is.</summary>
        internal static string Failure { get; private set; }
        /// <summary>
        /// A copy taken under the lock, so a caller can iterate it while a new load clears and
        /// refills the list.
        /// </summary>
        internal static IReadOnlyList<string> Missing { get { lock (_missing) return _missing.ToArray(); } }
        internal static int LastScanned { get; private set; }
        internal static double LastScanMs { get; private set; }

        internal static bool IsPlaceholder(InteractablePreset p) =>
            p != null && _standPtrs.Contains(p.Pointer);

        internal static void EnsureHooks()
        {
            // Set before anything is installed, so a failed hook is never retried and Failure
            // keeps the first reason.
            if (_hooked) return;
            _hooked = true;
            TextRegistry.Add(Kit.Self, "evidence.names", "sodapi.item.missing",
                new LocalizedText("Item of a missing mod",
                                  ("Russian", "Предмет удалённого мода")));
            TextRegistry.Add(Kit.Self, "dds.blocks", StandBlock, new LocalizedText(
                "This item belongs to a mod that is not installed. " +
                "It comes back when the mod is installed again.",
                ("Russian", "Этот предмет принадлежит моду, который не установлен. " +
                            "Он вернётся, когда мод снова установят.")));
            try
            {
                _objects = SharedHooks.Add(
                    Sod.Reflect.Method(typeof(ObjectsCreator), nameof(ObjectsCreator.StartLoading)),
                    Kit.Self, "Items.MissingGuard", _ => BeforeObjects());
                _state = SharedHooks.Add(
                    Sod.Reflect.Method(typeof(SaveStateController), nameof(SaveStateController.LoadSaveState), "load"),
                    Kit.Self, "Items.MissingGuard", a =>
                        BeforeState(a.Get<StateSaveData>("load")));
                // A missing StartLoading hook alone is not reported, because BeforeState then
                // scans every list itself. Only a missing LoadSaveState hook counts as a failure.
                if (!_objects.IsInstalled && !_state.IsInstalled)
                    Failure = $"ObjectsCreator.StartLoading ({_objects.Outcome} {_objects.Detail}) and " +
                              $"SaveStateController.LoadSaveState ({_state.Outcome} {_state.Detail}) could not be hooked";
                else if (!_state.IsInstalled)
                    Failure = $"SaveStateController.LoadSaveState could not be hooked ({_state.Outcome} {_state.Detail})";
                if (Failure != null)
                    Kit.Log?.LogWarning(
                        $"Items: {Failure}. A save with an item of a removed mod may fail to load on this game build.");
            }
            catch (Exception e)
            {
                Failure = $"the load guard failed: {Guard.Unwrap(e).Message}";
                Kit.Log?.LogWarning($"Items: {Failure}");
            }
        }

        /// <summary>
        /// Runs first in ObjectsCreator.StartLoading, so it sees the same save data the
        /// game is about to build from. The list it scans is remembered, so the later
        /// check in SaveStateController.LoadSaveState does not scan it a second time.
        /// </summary>
        static void BeforeObjects()
        {
            if (!MainThreadQueue.IsMain) return;
            // Each load starts empty, so items from the previous save are not listed again.
            lock (_missing) _missing.Clear();
            // Forgotten here so a list pointer from an earlier load is never taken as already
            // scanned.
            _scannedList = IntPtr.Zero;
            CityConstructor city = CityConstructor.Instance;
            if (city == null) return;
            try
            {
                var data = city.currentData;
                // Scanned but not remembered; only the save-state list is what LoadSaveState
                // receives later.
                if (data != null) Scan(data.interactables);
                var state = city.saveState;
                if (state != null)
                {
                    var list = state.interactables;
                    Scan(list);
                    if (list != null) _scannedList = list.Pointer;
                }
            }
            catch (Exception e)
            {
                Kit.Log?.LogWarning($"Items: saved objects could not be checked: {Guard.Unwrap(e).Message}");
            }
        }

        static void BeforeState(StateSaveData load)
        {
            if (!MainThreadQueue.IsMain || load == null) return;
            try
            {
                var list = load.interactables;
                // The same list object means this load was already scanned in BeforeObjects.
                if (list == null || list.Pointer == _scannedList) return;
                Scan(list);
            }
            catch (Exception e)
            {
                Kit.Log?.LogWarning($"Items: saved objects could not be checked: {Guard.Unwrap(e).Message}");
            }
        }

        static IntPtr _scannedList;

        /// <summary>
        /// A base for an item whose preset is missing: the base its name was registered
        /// with while that preset is still present, otherwise an ordinary inventory item
        /// taken from the game's own preset set, the first by key so the pick is the
        /// same every time. The candidates are the game's presets only: never ours and
        /// never our placeholder.
        /// </summary>
        static InteractablePreset BaseFor(string name, Toolbox tb)
        {
            string known = ItemRegistry.KnownBase(name);
            if (known != null)
            {
                var p = PresetIndex.Interactable(known);
                if (p != null && !IsPlaceholder(p)) return p;
            }
            // Computed once per toolbox: the table does not change while a save loads,
            // so two hundred items share one pick.
            if (_fallbackBase != null && _fallbackBox == tb.Pointer) return _fallbackBase;
            InteractablePreset best = null;
            string bestKey = null;
            var e = tb.objectPresetDictionary.GetEnumerator();
            while (e.MoveNext())
            {
                var kv = e.Current;
                var p = kv.Value;
                // Keys with our prefix are skipped, which keeps our own presets and placeholders
                // out of the candidates.
                if (p == null || kv.Key == null || kv.Key.StartsWith("sodapi.", StringComparison.Ordinal)) continue;
                bool item;
                // A preset whose fields throw when read is skipped instead of stopping the search.
                try
                {
                    item = p.isInventoryItem && p.spawnable && p.prefab != null &&
                           p.retailItem == null && p.weapon == null && !p.isMoney &&
                           p.consumableAmount <= 0f &&
                           p.specialCaseFlag == InteractablePreset.SpecialCase.None && !p.useEvidence;
                }
                catch { continue; }
                if (!item) continue;
                // The smallest key by ordinal order wins whatever order the dictionary yields. For
                // example, "apple" beats "book".
                if (bestKey == null || string.CompareOrdinal(kv.Key, bestKey) < 0)
                {
                    best = p; bestKey = kv.Key;
                }
            }
            _fallbackBase = best;
            _fallbackBox = tb.Pointer;
            return best;
        }

        static InteractablePreset _fallbackBase;
        static IntPtr _fallbackBox;

        static IntPtr _standBox;

        internal static void OnToolboxChanged()
        {
            // Placeholders belong to the old toolbox. With the cached base cleared, the next
            // BaseFor recomputes even if the stale _fallbackBox pointer matches.
            _stand.Clear();
            _standPtrs.Clear();
            _fallbackBase = null;
        }

        const string StandMsg = "sodapi-item-missing";
        const string StandBlock = "sodapi-item-missing-b";

        /// <summary>The base an item without Like(...) is copied from: the same pick as for a missing item.</summary>
        internal static InteractablePreset DefaultBase(Toolbox tb) => BaseFor(null, tb);

        /// <summary>
        /// Every saved object whose preset carries our prefix and is not in the game's table is
        /// listed as missing and gets a placeholder preset under that name, so the game can build
        /// it and the name stays in the save.
        /// </summary>
        static void Scan(Il2CppSystem.Collections.Generic.List<Interactable> list)
        {
            if (list == null) return;
            var tb = Toolbox.Instance;
            var dict = tb != null ? tb.objectPresetDictionary : null;
            if (dict == null) return;
            if (_standBox != tb.Pointer) { OnToolboxChanged(); _standBox = tb.Pointer; }
            var watch = System.Diagnostics.Stopwatch.StartNew();
            int scanned = 0;
            for (int i = 0; i < list.Count; i++)
            {
                var it = list[i];
                if (it == null) continue;
                scanned++;
                string name;
                try { name = it.p; } catch { continue; }
                // Only our own names can belong to a removed mod.
                if (string.IsNullOrEmpty(name) || !name.StartsWith("sodapi.", StringComparison.Ordinal)) continue;
                if (dict.TryGetValue(name, out var have) && have != null && !IsPlaceholder(have)) continue;
                lock (_missing) if (!_missing.Contains(name)) _missing.Add(name);
                if (!_stand.ContainsKey(name)) Stand(tb, name);
            }
            LastScanned = scanned;
            LastScanMs = watch.Elapsed.TotalMilliseconds;
        }

        /// <summary>A placeholder for a missing item: a copy of its base that shows the missing-mod text.</summary>
        static void Stand(Toolbox tb, string name)
        {
            var b = BaseFor(name, tb);
            if (b == null)
            {
                if (_warned.Add(name)) Kit.Log?.LogWarning($"Items: the save holds '{name}' from a mod that is not installed, and the game has no item to stand in for it.");
                return;
            }
            var p = UnityEngine.Object.Instantiate(b);
            p.name = name;
            p.presetName = "sodapi.item.missing";
            p.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
            p.summaryMessageSource = StandMsg;
            MurderMORegistry.PutDds(tb, StandMsg, new List<string> { StandBlock });
            tb.objectPresetDictionary[name] = p;
            _stand[name] = p;
            _standPtrs.Add(p.Pointer);
            if (_warned.Add(name))
                Kit.Log?.LogWarning($"Items: the save holds '{name}' from a mod that is not installed; it is kept as a placeholder and comes back when the mod is installed again.");
        }

        internal static void OnWorldGone()
        {
            // Also drops the remembered pointer, so a freed list's address cannot match the next
            // load.
            lock (_missing) _missing.Clear();
            _scannedList = IntPtr.Zero;
        }
    }
}
