/*
 * Turns sync disks declared by mods into game SyncDiskPreset objects and keeps them present in
 * whichever Toolbox instance is live. Declare checks the id and runs the builder. Under one lock
 * it stores the disk and gives numbers to custom effects and upgrades, then it adds the texts and
 * sets a pending flag. A Kit tick, Pump, runs on the main thread and calls RegisterPending once
 * the Toolbox lists the game's own disks. Register either adopts a preset already named after the
 * disk or fills a new one from the declaration and a template, and AddToGame puts it into the
 * game's tables. Disks that were newly added are then placed on shop menus, and a hook may disable
 * presets of disks that do not spawn in the world.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SodApi
{
    /// <summary>
    /// Custom sync disks: declared with <c>Declare</c> and added to the game's sync-disk tables
    /// from a Kit tick once the game's Toolbox lists its own disks.
    ///
    /// Each declared option's effect, value, icon and upgrades are written into
    /// SyncDiskPreset.mainEffect1..3 and option1..3Upgrade*, the side effect into sideEffect.
    /// Custom effects and upgrades get their own values, numbered from 7000.
    ///
    /// Disks that name shops are added to those menus' <c>MenuPreset.syncDisks</c> lists; disks
    /// declared not to spawn in the world are disabled while the interior creator starts loading.
    /// </summary>
    internal static partial class SyncDiskRegistry
    {
        /// <summary>
        /// Every display text of a declared disk is stored in this TextRegistry table, and
        /// DisplayName reads from the same table.
        /// </summary>
        internal const string TextTable = "evidence.syncdisks";

        // Custom effect and upgrade values are numbered from here.
        private const int FirstCustomEffect = 7000;

        // ------------------------------------------------------------ declared disks
        private static readonly List<SyncDisk> _disks = new List<SyncDisk>();
        /// <summary>
        /// Keyed by the full preset name, compared case-insensitively; PresetNameOf already
        /// lower-cases both parts, so stored keys are lowercase.
        /// </summary>
        private static readonly Dictionary<string, SyncDisk> _byPreset = new Dictionary<string, SyncDisk>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _disks, _byPreset, both counters and _pumpAdded; texts, facets and the tick are
        /// handled outside it.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Separate counters, so the first custom effect and the first custom upgrade both get
        /// 7000; numbers are never given back, not even by Remove.
        /// </summary>
        private static int _nextEffect = FirstCustomEffect;
        private static int _nextUpgrade = FirstCustomEffect;

        // -------------------------------------------------------------- pump state (main thread)
        private static volatile bool _pending;       // something declared: registrars/shops need a pass
        /// <summary>
        /// Set under the lock so the Kit tick is added once, however many threads declare disks.
        /// </summary>
        private static bool _pumpAdded;
        /// <summary>
        /// Pointer of the Toolbox that Pump last saw; a different pointer means a Toolbox whose
        /// tables need every disk again.
        /// </summary>
        private static IntPtr _box;

        /// <summary>
        /// Cached key set of the game's sync-disk table, with the Toolbox pointer and entry count
        /// it was read from; a count of -1 forces a reread.
        /// </summary>
        private static HashSet<string> _known;
        private static IntPtr _knownBox;
        private static int _knownCount = -1;

        /// <summary>
        /// A copy taken under the lock, so callers can iterate it while other threads declare or
        /// remove disks.
        /// </summary>
        internal static IReadOnlyList<SyncDisk> All { get { lock (_lock) return _disks.ToArray(); } }

        /// <summary>
        /// Exact lookup on the full preset name; a null or empty name returns null instead of
        /// throwing.
        /// </summary>
        internal static SyncDisk Find(string presetName)
        {
            if (string.IsNullOrEmpty(presetName)) return null;
            lock (_lock) return _byPreset.TryGetValue(presetName, out SyncDisk d) ? d : null;
        }

        /// <summary>
        /// Builds the preset name the same way Declare does, so a mod can find its own disk by the
        /// short id.
        /// </summary>
        internal static SyncDisk Find(ModContext mod, string id)
        {
            if (mod == null || string.IsNullOrEmpty(id)) return null;
            return Find(PresetNameOf(mod, id));
        }

        /// <summary>
        /// Example: mod id 'My Mod' and id 'Fast.Disk' give 'sodapi.my_mod.fast.disk'; a null mod
        /// gives the 'unknown' segment.
        /// </summary>
        internal static string PresetNameOf(ModContext mod, string id)
            => "sodapi." + Clean(mod?.Id ?? "unknown") + "." + Clean(id);  // ids are validated at declaration; Clean only guards direct callers

        /// <summary>
        /// Trims and lower-cases the text, then replaces each character outside a-z, 0-9, '.', '-'
        /// and '_' with '_'; letters outside ASCII that pass Declare's check also become '_'.
        /// </summary>
        private static string Clean(string s)
        {
            var sb = new StringBuilder(s.Length);
            string t = s.Trim().ToLowerInvariant();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                sb.Append((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.' || c == '-' || c == '_' ? c : '_');
            }
            return sb.ToString();
        }

        // -------------------------------------------------------------- declaration

        internal static SyncDisk Declare(ModContext mod, string id, Action<SyncDiskBuilder> configure)
        {
            // A null mod falls back to ModRegistry.Unknown, so logging, the preset name and the
            // facet below still have a mod.
            if (mod == null) mod = ModRegistry.Unknown;
            // The id must not be blank and may hold only letters, digits, '-', '_' and '.';
            // char.IsLetterOrDigit also accepts letters outside ASCII.
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("A sync disk needs an id.", nameof(id));
            foreach (char c in id)
                if (!char.IsLetterOrDigit(c) && c != '-' && c != '_' && c != '.')
                    throw new ArgumentException($"Sync disk id '{id}': use letters, digits, '-', '_' and '.' only (saves store the disk under this id).", nameof(id));
            string preset = PresetNameOf(mod, id);

            // This first duplicate check runs before the builder, so a repeated declaration never
            // invokes its configure callback.
            lock (_lock)
            {
                if (_byPreset.TryGetValue(preset, out SyncDisk existing))
                {
                    mod.Log.Warning($"Sync disk '{id}' is declared twice; the first declaration is kept and the second one is ignored.");
                    return existing;
                }
            }

            // Sealed is set after configure returns, even when the check below throws; a disk
            // without options is never stored or numbered.
            var d = new SyncDisk(mod, id, preset);
            configure?.Invoke(new SyncDiskBuilder(d));
            d.Sealed = true;
            if (d.OptionList.Count == 0)
                throw new InvalidOperationException($"Sync disk '{id}' needs at least one Option(...).");

            lock (_lock)
            {
                // Second check: another thread may have stored the same preset while configure
                // ran; the earlier disk is returned and this one is dropped before it gets any
                // numbers.
                if (_byPreset.TryGetValue(preset, out SyncDisk again)) return again;
                // Numbers follow declaration order. Example for the first disk declared, with two
                // custom options each holding one custom upgrade, plus a custom side effect: the
                // effects get 7000 and 7001, the upgrades 7000 and 7001, and the side effect 7002.
                foreach (SyncDiskOption o in d.OptionList)
                {
                    if (!o.HasGameEffect) o.Effect = (SyncDiskPreset.Effect)_nextEffect++;
                    foreach (SyncDiskUpgradeDef u in o.UpgradeList)
                        if (!u.IsGame) u.Effect = (SyncDiskPreset.UpgradeEffect)_nextUpgrade++;
                }
                if (d.Side != null && !d.Side.IsGame) d.Side.Effect = (SyncDiskPreset.Effect)_nextEffect++;
                _disks.Add(d);
                _byPreset[preset] = d;
            }
            // Texts are added after the disk is stored, outside the lock, under keys derived from
            // the preset name.
            AddTexts(d);
            // Disks of mods other than SodApi go into the mod's ModSyncDisks; disposing it marks
            // them Disposed, and RegisterPending then skips them.
            if (!mod.IsSodApi) mod.Facet<ModSyncDisks>(m => new ModSyncDisks(m)).Add(d);
            // The flag makes the next tick run a registration pass, and EnsurePump makes sure that
            // tick exists.
            _pending = true;
            EnsurePump();
            SyncDiskTracker.EnsureActive();
            return d;
        }

        /// <summary>
        /// Removes the disk only from this registry; a preset already added to game tables stays
        /// there. The name entry is dropped only while it still maps to this same disk object.
        /// </summary>
        internal static void Remove(SyncDisk disk)
        {
            lock (_lock)
            {
                _disks.Remove(disk);
                if (_byPreset.TryGetValue(disk.PresetName, out SyncDisk d) && ReferenceEquals(d, disk)) _byPreset.Remove(disk.PresetName);
            }
        }

        // ------------------------------------------------------------------ texts

        private static void AddTexts(SyncDisk d)
        {
            // Example keys for preset P, option 2 with two upgrades: P for the disk name, then
            // P.o2, P.o2.desc, P.o2.u1 and P.o2.u2, plus P.side when there is a side effect. Fill
            // writes the same keys into the preset fields.
            ModContext mod = d.Mod;
            TextRegistry.Add(mod, TextTable, d.PresetName, d.Name);
            foreach (SyncDiskOption o in d.OptionList)
            {
                TextRegistry.Add(mod, TextTable, OptionNameKey(d, o.Index), o.Name);
                TextRegistry.Add(mod, TextTable, OptionDescKey(d, o.Index), o.Description);
                for (int l = 0; l < o.UpgradeList.Count; l++)
                    TextRegistry.Add(mod, TextTable, UpgradeKey(d, o.Index, l + 1), o.UpgradeList[l].Text);
            }
            if (d.Side != null) TextRegistry.Add(mod, TextTable, SideKey(d), d.Side.Description);
        }

        private static string OptionNameKey(SyncDisk d, int o) => d.PresetName + ".o" + o;
        private static string OptionDescKey(SyncDisk d, int o) => d.PresetName + ".o" + o + ".desc";
        private static string UpgradeKey(SyncDisk d, int o, int level) => d.PresetName + ".o" + o + ".u" + level;
        private static string SideKey(SyncDisk d) => d.PresetName + ".side";

        /// <summary>
        /// Passes the preset name as the fallback argument and also returns it when the lookup
        /// throws.
        /// </summary>
        internal static string DisplayName(string presetName)
        {
            if (string.IsNullOrEmpty(presetName)) return "";
            try { return TextRegistry.Get(TextTable, presetName, presetName); } catch { return presetName; }
        }

        // ----------------------------------------------------------------- main-thread pump

        internal static void EnsurePump()
        {
            // Only the first caller gets past the flag, so the 'SyncDisks' tick is added once.
            lock (_lock) { if (_pumpAdded) return; _pumpAdded = true; }
            Ticks.AddKit("SyncDisks", Pump, 40);
        }

        private static void RegisterPending(Toolbox tb)
        {
            // Until the game has filled allSyncDisks, the method returns with _pending still set
            // and the next tick tries again. The flag is cleared before the pass, so a Declare
            // during the pass sets it again for the next tick.
            Il2CppSystem.Collections.Generic.List<SyncDiskPreset> all = tb.allSyncDisks;
            if (all == null || all.Count == 0) return;
            _pending = false;

            SyncDisk[] pending;
            lock (_lock) pending = _disks.ToArray();
            var added = new List<SyncDisk>();
            foreach (SyncDisk d in pending)
            {
                // A disk whose RegisteredIn matches this Toolbox's pointer is already in these
                // tables.
                if (d.Disposed) continue;
                if (d.RegisteredIn == tb.Pointer) continue;     // this tables instance already has it
                // Each disk is tried on its own, so a failure is logged against its mod and the
                // other disks still register. A failed disk is retried only when _pending is set
                // again, by a later Declare or a new Toolbox.
                try { if (Register(tb, d)) added.Add(d); }
                catch (Exception e) { d.Mod.Log.Error($"Sync disk '{d.Id}' could not be added to the game: {Guard.Unwrap(e).Message}"); }
            }
            // Shops, the spawn hook and SyncDiskGuard are touched only when at least one preset
            // was newly created; presets adopted by name do not count.
            if (added.Count > 0)
            {
                AddToShops(added);
                // The hook is installed the first time a newly added disk has SpawnsInWorld false,
                // and not again after that.
                if (!_spawnHoldHooked && added.Exists(x => !x.SpawnsInWorld)) HookSpawnHold();
                Kit.Log?.LogInfo($"SyncDisks: {added.Count} custom sync disk(s) added to the game.");
                SyncDiskGuard.OnPresetsAdded();
            }
        }

        /// <summary>
        /// One disk's registration. Returns true when the preset was newly added to the game's tables.
        /// </summary>
        private static bool Register(Toolbox tb, SyncDisk d)
        {
            Il2CppSystem.Collections.Generic.List<SyncDiskPreset> all = tb.allSyncDisks;

            // Already in these tables under the disk's preset name? Reuse that preset.
            SyncDiskPreset template = null;
            // The single pass keeps the first preset that has an interactable as the template. It
            // also looks for a preset already named after the disk, which is adopted as it is,
            // without Fill, and makes the method return false.
            for (int i = 0; i < all.Count; i++)
            {
                SyncDiskPreset p = all[i];
                if (p == null) continue;
                if (template == null && p.interactable != null) template = p;
                if (string.Equals(p.name, d.PresetName, StringComparison.Ordinal))
                {
                    d.GamePreset = p;
                    d.RegisteredIn = tb.Pointer;
                    return false;
                }
            }
            // Thrown only when no preset has the disk's name and no preset has an interactable;
            // RegisterPending catches and logs it.
            if (template == null) throw new InvalidOperationException("the game has no sync disk to copy the disk item from");

            // When the disk comes into a new Toolbox, its earlier preset object is reused and
            // refilled; the first time, a new ScriptableObject is created.
            SyncDiskPreset preset = d.GamePreset ?? ScriptableObject.CreateInstance<SyncDiskPreset>();
            Fill(preset, d, template, all);
            if (!AddToGame(tb, preset)) throw new InvalidOperationException("the game's preset tables refused it");
            d.GamePreset = preset;
            d.RegisteredIn = tb.Pointer;

            // The list count is read after AddToGame has added the preset. For example, a list of
            // 79 presets that grows to 80 gives this preset the number 80.
            preset.syncDiskNumber = all.Count;

            try
            {
                // The upgrades quick-reference dictionary is extended only when it is already
                // filled and lacks the name; a failure here is ignored because the preset is
                // already in the tables.
                UpgradesController upg = UpgradesController.Instance;
                Il2CppSystem.Collections.Generic.Dictionary<string, SyncDiskPreset> quick = upg ? upg.upgradesQuickRef : null;          // setups resolve disks by name
                if (quick != null && quick.Count > 0 && !quick.ContainsKey(preset.name)) quick[preset.name] = preset;
            }
            catch { }
            return true;
        }

        /// <summary>Writes the disk's effects, upgrades, icons, price, wealth, rarity and side-job flag into the preset.</summary>
        private static void Fill(SyncDiskPreset p, SyncDisk d, SyncDiskPreset template, Il2CppSystem.Collections.Generic.List<SyncDiskPreset> all)
        {
            // name is what Register matches on and what AddToGame uses as the table key;
            // presetName gets the same value.
            p.name = d.PresetName;
            p.presetName = d.PresetName;
            // Keeps Unity's unloading of unused assets from destroying this preset, which is
            // created at runtime.
            p.hideFlags = HideFlags.DontUnloadUnusedAsset;
            p.disabled = false;
            // The disk's item is taken from the template preset, so the disk shares the template's
            // interactable.
            p.interactable = template.interactable;
            p.rarity = d.Rarity;
            p.manufacturer = d.Manufacturer;
            p.canBeSideJobReward = d.IsSideJobReward;
            p.price = d.Price;
            p.uninstallCost = d.UninstallCost;
            p.minimumWealthLevel = d.MinimumWealth;
            // Null lists are replaced with empty ones, and lists a reused preset already holds are
            // kept.
            if (p.traits == null) p.traits = new Il2CppSystem.Collections.Generic.List<SyncDiskPreset.TraitPick>();
            if (p.occupation == null) p.occupation = new Il2CppSystem.Collections.Generic.List<OccupationPreset>();

            // All three slots are written on every pass. A slot without an option gets the default
            // effect, empty keys, value 0, no icon and empty upgrade lists, which clears anything
            // a reused preset held.
            for (int o = 1; o <= 3; o++)
            {
                SyncDiskOption opt = d.OptionAt(o);
                SyncDiskPreset.Effect e = opt != null ? opt.Effect : default(SyncDiskPreset.Effect);
                string nameKey = opt != null ? OptionNameKey(d, o) : "", descKey = opt != null ? OptionDescKey(d, o) : "";
                float val = opt != null ? opt.BaseValue : 0f;
                Sprite icon = opt != null ? IconFor(d, opt, template, all) : null;
                // Each slot gets new lists, and they stay parallel: entry l holds the key ending
                // in .u(l+1), the effect and the value of upgrade l.
                var names = new Il2CppSystem.Collections.Generic.List<string>();
                var effects = new Il2CppSystem.Collections.Generic.List<SyncDiskPreset.UpgradeEffect>();
                var values = new Il2CppSystem.Collections.Generic.List<float>();
                if (opt != null)
                    for (int l = 0; l < opt.UpgradeList.Count; l++)
                    {
                        names.Add(UpgradeKey(d, o, l + 1));
                        effects.Add(opt.UpgradeList[l].Effect);
                        values.Add(opt.UpgradeList[l].Value);
                    }
                switch (o)
                {
                    case 1: p.mainEffect1 = e; p.mainEffect1Name = nameKey; p.mainEffect1Description = descKey; p.mainEffect1Value = val; p.mainEffect1Icon = icon; p.option1UpgradeNameReferences = names; p.option1UpgradeEffects = effects; p.option1UpgradeValues = values; break;
                    case 2: p.mainEffect2 = e; p.mainEffect2Name = nameKey; p.mainEffect2Description = descKey; p.mainEffect2Value = val; p.mainEffect2Icon = icon; p.option2UpgradeNameReferences = names; p.option2UpgradeEffects = effects; p.option2UpgradeValues = values; break;
                    default: p.mainEffect3 = e; p.mainEffect3Name = nameKey; p.mainEffect3Description = descKey; p.mainEffect3Value = val; p.mainEffect3Icon = icon; p.option3UpgradeNameReferences = names; p.option3UpgradeEffects = effects; p.option3UpgradeValues = values; break;
                }
            }
            // Without a side effect, the fields are reset, so a reused preset drops any earlier
            // side effect.
            if (d.Side != null)
            {
                p.sideEffect = d.Side.Effect;
                p.sideEffectDescription = SideKey(d);
                p.sideEffectValue = d.Side.Value;
            }
            else
            {
                p.sideEffect = default(SyncDiskPreset.Effect);
                p.sideEffectDescription = "";
                p.sideEffectValue = 0f;
            }
        }

        /// <summary>
        /// Adds the (filled) preset to the game's sync-disk tables through
        /// Toolbox.ProcessLoadedScriptableObject; if the preset is not found afterwards, it is
        /// written into the resources cache and the sync-disk list by hand.
        /// </summary>
        private static bool AddToGame(Toolbox tb, SyncDiskPreset preset)
        {
            // The game's own processing runs only when the name is not yet in the table; if it
            // fails, the failure is logged and the manual path below takes over.
            try { if (!Known(preset.name)) tb.ProcessLoadedScriptableObject(preset); }
            catch (Exception e) { Kit.Log?.LogWarning($"SyncDisks: game registration of '{preset.name}' failed ({Guard.Unwrap(e).Message}); adding it directly."); }
            // Forces Known to read the table again after the game's processing.
            ResetKnown();
            // Success on this path needs both the table entry and the same object in allSyncDisks.
            if (Known(preset.name) && Contains(tb.allSyncDisks, preset)) return true;

            // Manual path: the preset is written into the resources cache, whose table is created
            // if missing, and appended to allSyncDisks unless that object is already listed.
            Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject> table = SyncDiskTable(tb, create: true);
            if (table == null) return false;
            table[preset.name] = preset;
            if (!Contains(tb.allSyncDisks, preset)) tb.allSyncDisks.Add(preset);
            ResetKnown();
            // The result depends only on the table, which is read again after the write.
            return Known(preset.name);
        }

        private static bool Contains(Il2CppSystem.Collections.Generic.List<SyncDiskPreset> list, SyncDiskPreset p)
        {
            // A null entry never matches.
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null && list[i].Pointer == p.Pointer) return true;                 // same IL2CPP object, not a value comparison
            return false;
        }

        /// <summary>The game's preset-table entry for the SyncDiskPreset type, if it exists (created when <paramref name="create"/> is set).</summary>
        private static Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject> SyncDiskTable(Toolbox tb, bool create)
        {
            // resourcesCache maps IL2CPP types to dictionaries of objects keyed by name; the first
            // key whose FullName is exactly 'SyncDiskPreset' is used.
            Il2CppSystem.Collections.Generic.Dictionary<Il2CppSystem.Type, Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>> cache = tb.resourcesCache;
            if (cache == null) return null;
            // found by type name
            foreach (var kv in cache)
                if (kv.Key != null && kv.Key.FullName == "SyncDiskPreset") return kv.Value;
            // With create set, a new empty dictionary is stored under SyncDiskPreset's IL2CPP
            // type, so the type-name search finds it next time.
            if (!create) return null;
            var dict = new Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>();
            cache[Il2CppInterop.Runtime.Il2CppType.Of<SyncDiskPreset>()] = dict;
            return dict;
        }

        /// <summary>
        /// A table count is never -1, so the next Known call rebuilds the set.
        /// </summary>
        private static void ResetKnown() => _knownCount = -1;

        /// <summary>
        /// Whether the game's sync-disk table holds a preset of this name. The name set is read
        /// again when the Toolbox or the table's size changes, or after ResetKnown.
        /// </summary>
        internal static bool Known(string name)
        {
            // Returns false when there is no Toolbox or no table yet. Entries whose value is null
            // are left out of the set, so such names count as unknown.
            if (string.IsNullOrEmpty(name)) return false;
            Toolbox tb = Toolbox.Instance;
            Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject> table = tb != null ? SyncDiskTable(tb, create: false) : null;
            if (table == null) return false;
            // The set is rebuilt when nothing is cached, the Toolbox changed or the entry count
            // differs; a replaced entry that keeps the same count goes unnoticed until ResetKnown.
            if (_known == null || _knownBox != tb.Pointer || _knownCount != table.Count)
            {
                var set = new HashSet<string>(StringComparer.Ordinal);
                foreach (var kv in table)
                    if (kv.Key != null && kv.Value != null) set.Add(kv.Key);
                _known = set;
                _knownBox = tb.Pointer;
                _knownCount = table.Count;
            }
            return _known.Contains(name);
        }

        /// <summary>Whether the disk is registered in the Toolbox that is live now.</summary>
        internal static bool IsLive(SyncDisk d)
        {
            // A disk registered in an earlier Toolbox is not live until the pump has registered it
            // in the current one.
            Toolbox tb = Toolbox.Instance;
            return d != null && !d.Disposed && tb != null && d.RegisteredIn == tb.Pointer;
        }

        /// <summary>The kit tick: a new Toolbox gets every disk again; declared disks join once the game lists its own.</summary>
        private static void Pump()
        {
            // Returns at once when it is not on the main thread or when there is no Toolbox.
            if (!MainThreadQueue.IsMain) return;
            Toolbox tb = Toolbox.Instance;
            if (tb == null) return;
            // Every disk's RegisteredIn still holds the old pointer, so a new Toolbox makes the
            // whole list pending and drops the name cache.
            if (tb.Pointer != _box) { _box = tb.Pointer; _pending = true; ResetKnown(); }
            if (_pending) RegisterPending(tb);
        }

        /// <summary>
        /// Choices in order: the option's PNG file, then a game sprite by name, then the icon the
        /// game uses for the option's game effect, then the template's first main-effect icon. Each
        /// explicit choice that fails is logged before the next one is tried.
        /// </summary>
        private static Sprite IconFor(SyncDisk d, SyncDiskOption o, SyncDiskPreset template, Il2CppSystem.Collections.Generic.List<SyncDiskPreset> all)
        {
            Sprite sprite = null;
            if (o.IconPath != null)
            {
                sprite = LoadPng(d.Mod, o.IconPath);
                if (sprite == null) d.Mod.Log.Warning($"Sync disk '{d.Id}' option {o.Index}: icon file '{o.IconPath}' could not be loaded; using a game icon.");
            }
            if (sprite == null && o.IconSprite != null)
            {
                sprite = GameSprite(o.IconSprite);
                if (sprite == null) d.Mod.Log.Warning($"Sync disk '{d.Id}' option {o.Index}: the game has no sprite named '{o.IconSprite}'; using a game icon.");
            }
            if (sprite == null && o.HasGameEffect) sprite = IconOfEffect(o.Effect, all);
            return sprite ?? template.mainEffect1Icon;
        }

        /// <summary>The icon a game effect uses (from any preset that carries that effect).</summary>
        private static Sprite IconOfEffect(SyncDiskPreset.Effect e, Il2CppSystem.Collections.Generic.List<SyncDiskPreset> all)
        {
            // Scans presets in list order and slots 1 to 3 within each, and returns the first
            // non-null icon for the effect.
            for (int i = 0; i < all.Count; i++)
            {
                SyncDiskPreset p = all[i];
                if (p == null) continue;
                if (p.mainEffect1 == e && p.mainEffect1Icon != null) return p.mainEffect1Icon;
                if (p.mainEffect2 == e && p.mainEffect2Icon != null) return p.mainEffect2Icon;
                if (p.mainEffect3 == e && p.mainEffect3Icon != null) return p.mainEffect3Icon;
            }
            return null;
        }

        /// <summary>
        /// Filled once, on first use, from every Sprite loaded at that time; for duplicate names
        /// the first sprite found is kept. If listing throws, the dictionary stays empty and is
        /// never rebuilt.
        /// </summary>
        private static Dictionary<string, Sprite> _sprites;
        private static Sprite GameSprite(string name)
        {
            if (_sprites == null)
            {
                _sprites = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (Sprite s in Resources.FindObjectsOfTypeAll<Sprite>())
                        if (s != null && !string.IsNullOrEmpty(s.name) && !_sprites.ContainsKey(s.name)) _sprites[s.name] = s;
                }
                catch (Exception e) { Kit.Log?.LogWarning($"SyncDisks: game sprites could not be listed: {Guard.Unwrap(e).Message}"); }
            }
            return _sprites.TryGetValue(name, out Sprite found) ? found : null;
        }

        /// <summary>
        /// Only successful loads are cached, by full path compared case-insensitively, so a PNG
        /// used by several options or Toolbox instances becomes one texture and one sprite.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _fileSprites = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A disk icon: the PNG as an RGBA32 texture and a sprite over it (one per file).</summary>
        private static Sprite LoadPng(ModContext mod, string path)
        {
            try
            {
                // A relative path is resolved against the mod's plugin directory. The cache is
                // checked before the file test, so a file that was deleted still returns its
                // cached sprite.
                string full = Path.IsPathRooted(path) ? path : Path.Combine(mod.PluginDir, path);
                if (_fileSprites.TryGetValue(full, out Sprite cached)) return cached;
                if (!File.Exists(full)) return null;
                byte[] data = File.ReadAllBytes(full);
                // LoadImage replaces the 2x2 placeholder size with the image's own size and
                // returns false for data it cannot decode.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(tex, (Il2CppStructArray<byte>)data)) return null;       // PNG
                tex.filterMode = FilterMode.Bilinear;
                tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // The sprite covers the whole texture, with a centred pivot and 100 pixels per
                // unit.
                var sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = Path.GetFileNameWithoutExtension(full);
                sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _fileSprites[full] = sprite;
                return sprite;
            }
            catch (Exception e) { mod.Log.Warning($"Icon '{path}': {Guard.Unwrap(e).Message}"); return null; }
        }

        /// <summary>
        /// Returns the names of menus that have sync-disk slots or already list disks, without
        /// duplicates and sorted case-insensitively. The result is empty off the main thread or
        /// without a Toolbox; if listing throws, it holds what was gathered before the failure.
        /// </summary>
        internal static IReadOnlyList<string> Shops()
        {
            var res = new List<string>();
            if (!MainThreadQueue.IsMain || Toolbox.Instance == null) return res;
            try
            {
                MenuPreset[] menus = Resources.FindObjectsOfTypeAll<MenuPreset>();
                for (int i = 0; i < menus.Length; i++)
                {
                    MenuPreset m = menus[i];
                    if (m == null) continue;
                    if ((m.syncDiskSlots > 0 || (m.syncDisks != null && m.syncDisks.Count > 0)) && !res.Contains(m.name)) res.Add(m.name);
                }
            }
            catch { }
            res.Sort(StringComparer.OrdinalIgnoreCase);
            return res;
        }

        /// <summary>
        /// Adds the newly registered disks to the sync-disk lists of the shop menus they name
        /// (by object name or preset name); a menu that does not exist is reported together with
        /// the menus that sell sync disks.
        /// </summary>
        private static void AddToShops(List<SyncDisk> added)
        {
            // Returns early when no added disk names a shop.
            if (!added.Exists(x => x.ShopList.Count > 0)) return;
            // Menus are indexed by object name and by presetName, case-insensitively, and the
            // first menu found keeps a shared key. A failure reading presetName only skips that
            // key.
            var menus = new Dictionary<string, MenuPreset>(StringComparer.OrdinalIgnoreCase);
            try
            {
                MenuPreset[] all = Resources.FindObjectsOfTypeAll<MenuPreset>();
                for (int i = 0; i < all.Length; i++)
                {
                    MenuPreset m = all[i];
                    if (m == null) continue;
                    if (!string.IsNullOrEmpty(m.name) && !menus.ContainsKey(m.name)) menus[m.name] = m;
                    string pn = null; try { pn = m.presetName; } catch { }
                    if (!string.IsNullOrEmpty(pn) && !menus.ContainsKey(pn)) menus[pn] = m;
                }
            }
            catch (Exception e) { Kit.Log?.LogWarning($"SyncDisks: shop menus could not be listed: {Guard.Unwrap(e).Message}"); return; }
            // An unknown shop is logged together with the list from Shops(). Otherwise the menu's
            // list is created if it is null, and the preset is added once, compared by native
            // pointer.
            foreach (SyncDisk d in added)
                foreach (string shop in d.ShopList)
                    if (!menus.TryGetValue(shop, out MenuPreset m))
                        d.Mod.Log.Warning($"Sync disk '{d.Id}': there is no shop menu '{shop}'. Menus that sell sync disks: {string.Join(", ", Shops())}.");
                    else
                    {
                        Il2CppSystem.Collections.Generic.List<SyncDiskPreset> l = m.syncDisks;
                        if (l == null) m.syncDisks = l = new Il2CppSystem.Collections.Generic.List<SyncDiskPreset>();
                        if (!Contains(l, d.GamePreset)) l.Add(d.GamePreset);
                    }
        }

        // ------------------------------------------------ spawn hold (before the creator's city walk)

        private static bool _spawnHoldHooked;
        /// <summary>
        /// True after the hook has written disabled = true, until ReleaseSpawnHold clears it.
        /// </summary>
        private static bool _spawnHeld;

        /// <summary>
        /// The flag is set before the attempt, so a hook that fails is not tried again; once
        /// installed, the hook calls HoldSpawn(true) each time StartLoading runs.
        /// </summary>
        private static void HookSpawnHold()
        {
            _spawnHoldHooked = true;
            HookHandle h = SharedHooks.Add(Sod.Reflect.Method(typeof(InteriorCreator), "StartLoading"), Kit.Self, "SyncDisks.WorldSpawn", args => HoldSpawn(true), true);
            if (!h.IsInstalled)
                Kit.Log?.LogWarning($"SyncDisks: InteriorCreator.StartLoading not hooked ({h.Outcome} {h.Detail}); disks declared with WorldSpawn(false) still appear in new cities.");
        }

        /// <summary>While held, the presets of disks declared not to spawn in the world are <c>disabled</c>.</summary>
        private static void HoldSpawn(bool hold)
        {
            // A release when nothing is held does nothing. Otherwise the disabled flag of each
            // disk that does not spawn in the world follows the hold, using the All copy, and a
            // write that throws is skipped.
            if (!hold && !_spawnHeld) return;
            _spawnHeld = hold;
            foreach (SyncDisk d in All)
                if (!d.SpawnsInWorld && !(d.GamePreset == null)) { try { d.GamePreset.disabled = hold; } catch { } }
        }

        /// <summary>
        /// Sets disabled back to false on those presets, but only while a hold is active.
        /// </summary>
        internal static void ReleaseSpawnHold() => HoldSpawn(false);
    }

}
