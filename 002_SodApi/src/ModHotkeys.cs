using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace SodApi
{
    /// <summary>
    /// The hotkeys a mod registered (mod.Hotkeys). Each RegisterHotkey becomes
    /// a rebindable config entry [Hotkeys] Id in the mod's config file.
    /// </summary>
    public sealed class ModHotkeys : IDisposable
    {
        /// <summary>
        /// Bumped on Register and Remove only; Dispose leaves it as is.
        /// </summary>
        internal int Version;
        /// <summary>
        /// Ids are case-insensitive: "Open" and "open" name the same hotkey.
        /// </summary>
        private readonly Dictionary<string, Hotkey> _byId =
            new Dictionary<string, Hotkey>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Hotkey> _all = new List<Hotkey>();

        internal ModHotkeys(ModContext mod) => Mod = mod;

        public ModContext Mod { get; }
        /// <summary>
        /// Returns a copy, so callers can enumerate while hotkeys are added or removed.
        /// </summary>
        public IReadOnlyList<Hotkey> All => _all.ToArray();

        public Hotkey Register(string id, string defaultSpec, LocalizedText label,
            Action onPressed = null, bool allowWhileTyping = false)
            => Register(id, defaultSpec, label, onPressed,
                allowWhileTyping ? HotkeyAllow.WhileTyping : HotkeyAllow.None);

        /// <summary>
        /// Registers a hotkey. Registering an existing id returns that hotkey
        /// and replaces its callback when one is given.
        /// </summary>
        public Hotkey Register(string id, string defaultSpec, LocalizedText label,
                               Action onPressed, HotkeyAllow allow)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Hotkey id must not be empty.", nameof(id));
            // Trimmed before lookup and storage, so " open" and "open" are one id.
            id = id.Trim();
            // A repeated id keeps its first defaultSpec, label and Allow; only a non-null callback
            // replaces the old one, and the old subscription is disposed first so both never fire.
            if (_byId.TryGetValue(id, out var existing))
            {
                if (onPressed != null)
                {
                    existing.Callback?.Dispose();
                    existing.Callback = existing.Pressed.Subscribe(Mod, _ => onPressed());
                }
                return existing;
            }
            // Only a warning; the Hotkey constructor stores the bad default as an empty string.
            if (!KeySpec.TryParse(defaultSpec, out _))
                Mod.Log.Warning($"Hotkey '{id}': default '{defaultSpec}' is not a valid key combination; it starts unbound.");

            var h = new Hotkey(Mod, id, defaultSpec, label) { Allow = allow };
            ConfigFile cfg = null;
            // If the settings file is unavailable, cfg stays null and the hotkey runs on its
            // default without a config entry.
            try { cfg = Mod.Settings.File; } catch { /* no plugin config: default only */ }
            // Parses before the callback is attached and before the poller sees the hotkey.
            h.Bind(cfg);   // parses entry value or default
            if (onPressed != null) h.Callback = h.Pressed.Subscribe(Mod, _ => onPressed());
            _byId[id] = h;
            _all.Add(h);
            Version++;
            HotkeyService.Add(h);
            SettingsHub.OnSchemaChanged();
            return h;
        }

        public Hotkey Get(string id) => id != null && _byId.TryGetValue(id, out var h) ? h : null;

        public bool Remove(string id)
        {
            var h = Get(id);
            if (h == null) return false;
            _byId.Remove(h.Id);
            _all.Remove(h);
            // Detaches the config handler so later edits of the entry no longer re-apply a removed
            // hotkey.
            h.Unhook();
            HotkeyService.Remove(h);
            Version++;
            SettingsHub.OnSchemaChanged();
            return true;
        }

        internal bool HasRows => _all.Any(h => h.Visible);

        public void Dispose()
        {
            foreach (var h in _all.ToArray()) { h.Unhook(); HotkeyService.Remove(h); }
            _all.Clear(); _byId.Clear();
        }
    }

    /// <summary>
    /// Shared engine poller for registered hotkeys (one probe per registration,
    /// per frame, across all mods). First probe of a frame does the
    /// (re)evaluation; later probes in the same Update frame reuse the cache.
    /// Dirty flag covers registration, rebinding, removal, plugin config edits
    /// and a change in the plugin count (checked every 5 s); conflicts are
    /// recomputed at most once a second.
    /// </summary>
    internal static class HotkeyService
    {
        /// <summary>
        /// Copy-on-write: Add and Remove swap in a new array under the lock, and Poll iterates the
        /// array it read, so a poll in progress never sees a half-built array.
        /// </summary>
        private static Hotkey[] _all = Array.Empty<Hotkey>();
        private static readonly object _lock = new object();
        private static bool _dirty = true;
        private static double _nextScan;
        private static double _nextPluginCheck;
        private static int _pluginCount = -1;
        internal static int ConflictVersion;
        private static List<HotkeyConflict> _conflicts = new List<HotkeyConflict>();
        internal static IReadOnlyList<HotkeyConflict> Conflicts => _conflicts;
        // One conflict warning per distinct message, not one per scan.
        private static readonly HashSet<string> _logged = new HashSet<string>(StringComparer.Ordinal);

        internal static void Add(Hotkey h) { lock (_lock) { var n = new Hotkey[_all.Length + 1]; Array.Copy(_all, n, _all.Length); n[_all.Length] = h; _all = n; } _dirty = true; }
        internal static void Remove(Hotkey h) { lock (_lock) _all = _all.Where(x => x != h).ToArray(); _dirty = true; }
        internal static void MarkDirty() => _dirty = true;

        private sealed class Binding
        {
            public string Owner;
            public KeySpec Spec;
            public bool AnyModifiers;
            public Hotkey Hotkey;   // null for external plugin settings
        }

        // Known mods with FIXED debug keys (not rebindable through their config).
        // (guid, owner text, keys); >= 0.2.4: exact mode, older: any modifiers.
        private static readonly (string Guid, string Owner, KeyCode[] Keys)[] KnownFixed =
        {
            ("com.revolution.sodmp", "SOD MP (debug keys, any modifiers)",
                new[] { KeyCode.F4, KeyCode.F6, KeyCode.F7, KeyCode.F8, KeyCode.F9, KeyCode.F10, KeyCode.F11, KeyCode.F12 }),
        };

        internal static void Poll()
        {
            // The plugin count is only checked while nothing is pending, at most once every 5
            // seconds.
            if (!_dirty && Ticks.Now >= _nextPluginCheck)
            {
                _nextPluginCheck = Ticks.Now + 5;
                // Cheap: plugin-count change = new mods may carry configs (1/5s, one int compare).
                int n = -1;
                // -1 when the chainloader is not ready; _pluginCount starts at -1, so the first
                // real count marks dirty.
                try { n = BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance?.Plugins?.Count ?? -1; } catch { /* chainloader not ready */ }
                if (n != _pluginCount) { _pluginCount = n; _dirty = true; }
            }
            // Scans run at most once a second; a change inside that window keeps _dirty set until
            // the next one.
            if (_dirty && Ticks.Now >= _nextScan)
            {
                // Cleared before Recompute, so a SettingChanged raised during the scan marks dirty
                // again.
                _dirty = false;
                _nextScan = Ticks.Now + 1.0;
                Recompute();
            }
            var subs = _all;
            if (subs.Length == 0) return;
            int frame = Time.frameCount;
            for (int i = 0; i < subs.Length; i++)
            {
                var h = subs[i];
                // Without handlers the key is not queried here; IsDown still evaluates on demand.
                if (!h.HasSubscribers) continue;
                // Evaluate caches per frame, so an IsDown call in the same frame gets the same
                // answer.
                if (Evaluate(h, frame)) h.Fire();
            }
        }

        /// <summary>Main thread only: the combination's key went down this frame with the right modifiers.</summary>
        internal static bool IsDown(Hotkey h)
        {
            // Off the main thread this is always false; Input is not read there.
            if (!MainThreadQueue.IsMain) return false;
            return Evaluate(h, Time.frameCount);
        }

        /// <summary>
        /// Main thread only: the combination's key is currently held and the
        /// modifiers match. Same suppression as IsDown, but GetKey rather than
        /// GetKeyDown, so it returns true every frame the key stays down.
        /// </summary>
        internal static bool IsHeld(Hotkey h)
        {
            // Not cached per frame, unlike IsDown.
            if (!MainThreadQueue.IsMain || !h.Enabled || h.Parsed.IsNone || !h.Mod.IsActive) return false;
            return Input.GetKey(h.Parsed.Key) && Modifiers.Match(h.Parsed) && !Suppressed(h);
        }

        private static bool Evaluate(Hotkey h, int frame)
        {
            if (h.EvalFrame == frame) return h.DownCached;
            h.EvalFrame = frame;
            // Cheap flag checks come first; key, modifiers and screen gates are read only when the
            // hotkey can fire.
            h.DownCached = h.Enabled && !h.Parsed.IsNone && h.Mod.IsActive
                && Input.GetKeyDown(h.Parsed.Key)
                && Modifiers.Match(h.Parsed) && !Suppressed(h);
            return h.DownCached;
        }

        private static bool Suppressed(Hotkey h)
        {
            // During key capture every hotkey is held back, so the key being bound does not also
            // fire.
            if (KeyCapture.Active) return true;
            var a = h.Allow;
            if ((a & HotkeyAllow.WhileTyping) == 0)
            {
                if (InputGate.Typing) return true;
                // At a computer, plain typing keys (Shift allowed) count as text; anything with
                // Ctrl or Alt still passes.
                if (InputGate.AtComputer && h.Parsed.IsTypingKey && !h.Parsed.Ctrl && !h.Parsed.Alt)
                    return true;   // typing at a computer: plain keys are text, chords pass
            }
            // Each Allow flag lifts one gate; HotkeyAllow.None is blocked by all of them.
            if ((a & HotkeyAllow.InMenus) == 0 && InputGate.Menu) return true;
            if ((a & HotkeyAllow.InPopups) == 0 && InputGate.Popup) return true;
            if ((a & HotkeyAllow.InDialogs) == 0 && InputGate.Dialog) return true;
            if ((a & HotkeyAllow.InCutscenes) == 0 && InputGate.Cutscene) return true;
            return false;
        }

        private static void Recompute()
        {
            var bindings = new List<Binding>();
            // Own config entries are skipped by the external scan, so own hotkeys are not counted
            // twice.
            var own = new HashSet<ConfigEntryBase>();
            foreach (var h in _all)
            {
                if (h.Entry != null) own.Add(h.Entry);
                if (!h.Parsed.IsNone) bindings.Add(new Binding { Owner = h.Mod.Name + ": " + (h.Label?.English ?? h.Id), Spec = h.Parsed, Hotkey = h });
            }
            // A failed external scan is logged at debug level; own hotkeys are still compared.
            try { ScanExternal(bindings, own); }
            catch (Exception ex) { Kit.Log?.LogDebug($"Hotkey scan of plugin configs failed: {ex.Message}"); }

            var byKey = new Dictionary<string, List<Binding>>(StringComparer.Ordinal);
            // Every pair is compared once, so the cost grows with the square of the binding count.
            for (int i = 0; i < bindings.Count; i++)
                for (int j = i + 1; j < bindings.Count; j++)
                {
                    var a = bindings[i]; var b = bindings[j];
                    if (a.Spec.Key != b.Spec.Key) continue;
                    // A clash needs the same key and either identical modifiers or one side that
                    // accepts any modifiers.
                    if (!(a.AnyModifiers || b.AnyModifiers || a.Spec.SameAs(b.Spec))) continue;
                    // Two external bindings with the same owner text are never a clash with each
                    // other.
                    if (a.Hotkey == null && b.Hotkey == null && a.Owner == b.Owner) continue;
                    // Grouped under the exact side's text; for an any-modifier binding the other
                    // side names the combination.
                    var combo = a.AnyModifiers ? b.Spec.Text : a.Spec.Text;
                    if (!byKey.TryGetValue(combo, out var list)) byKey[combo] = list = new List<Binding>();
                    if (!list.Contains(a)) list.Add(a);
                    if (!list.Contains(b)) list.Add(b);
                }

            // Per-hotkey conflict lines + the global list, each distinct
            // conflict logged once.
            foreach (var k in _all) k.ConflictList = new List<string>();
            var next = new List<HotkeyConflict>();
            foreach (var kv in byKey)
            {
                // raw: one entry per binding, no grouping, no skipping.
                var raw = kv.Value.Select(x => x.Owner).ToList();
                // Display dedup for distinct hotkeys sharing a friendly label:
                // qualify ONLY duplicates with the id. Unique labels stay clean.
                var owners = new List<string>(raw.Count);
                for (int i = 0; i < raw.Count; i++)
                {
                    var hk = kv.Value[i].Hotkey;
                    // Only repeated labels get the id: two hotkeys "M: Open" with ids a and b
                    // become "M: Open [a]" and "M: Open [b]".
                    owners.Add(hk != null && raw.Count(o => o == raw[i]) > 1 ? raw[i] + " [" + hk.Id + "]" : raw[i]);
                }
                var owns = owners.Distinct().ToList();
                // Fewer than two distinct owners after this is no conflict.
                if (owns.Count < 2) continue;
                next.Add(new HotkeyConflict { Keys = kv.Key, Owners = owns });
                for (int n = 0; n < kv.Value.Count; n++)
                {
                    var own_hk = kv.Value[n].Hotkey;
                    if (own_hk == null) continue;
                    foreach (var o in owns)
                        if (o != owners[n] && !own_hk.ConflictList.Contains(o)) own_hk.ConflictList.Add(o);
                }
                var msg = "Hotkey conflict on " + kv.Key + ": " + string.Join(" / ", owns);
                bool first;
                // _logged is never cleared, so a conflict that goes away and comes back is not
                // logged again.
                lock (_logged) first = _logged.Add(msg);
                if (first) Kit.Log?.LogWarning(msg);
            }
            // Compared in order by text; only a real change bumps ConflictVersion and notifies
            // every hotkey.
            bool changed = next.Count != _conflicts.Count || next.Zip(_conflicts, (x, y) => x.ToString() != y.ToString()).Any(d => d);
            _conflicts = next;
            if (changed)
            {
                ConflictVersion++;
                foreach (var h in _all) SettingsHub.OnHotkeyChanged(h);
            }
        }

        private static void ScanExternal(List<Binding> bindings, HashSet<ConfigEntryBase> own)
        {
            var plugins = BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance?.Plugins;
            if (plugins == null) return;
            foreach (var info in plugins.Values)
            {
                if (info?.Metadata == null) continue;
                foreach (var fix in KnownFixed)
                    if (string.Equals(fix.Guid, info.Metadata.GUID, StringComparison.OrdinalIgnoreCase))
                    {
                        // 0.2.4+ exact mode vs older any modifiers
                        bool any = true;
                        // The suffix after '-' or '+' is cut off, so "0.2.3-beta" compares as
                        // 0.2.3 and counts as older; any parse failure keeps any-modifier mode.
                        try { any = new Version(((object)info.Metadata.Version).ToString().Split('-','+')[0]) < new Version(0, 2, 4); } catch { }
                        var owner = any ? fix.Owner : fix.Owner.Replace("any modifiers", "no modifiers");
                        foreach (var k in fix.Keys) bindings.Add(new Binding { Owner = owner, Spec = new KeySpec(k, false, false, false), AnyModifiers = any });
                    }

                var cfg = (info.Instance as BepInEx.Unity.IL2CPP.BasePlugin)?.Config;
                if (cfg == null) continue;
                // Subscribes once per config file; _watched keeps track of which files already
                // have a handler.
                if (_watched.Add(cfg)) cfg.SettingChanged += (s, e) => _dirty = true;
                // Iterates a snapshot; an entry removed meanwhile makes the indexer throw and is
                // skipped.
                foreach (var def in cfg.Keys.ToArray())
                {
                    ConfigEntryBase entry;
                    try { entry = cfg[def]; } catch { continue; }   // entry was removed meanwhile
                    if (entry == null || own.Contains(entry)) continue;
                    // KeyCode entries carry no modifiers and so clash on any modifier state;
                    // string entries count only if the name looks like a hotkey and the text
                    // parses.
                    if (entry.SettingType == typeof(KeyCode))
                    {
                        var kc = (KeyCode)entry.BoxedValue;
                        if (kc != KeyCode.None) bindings.Add(new Binding { Owner = info.Metadata.Name + ": " + def.Key, Spec = new KeySpec(kc, false, false, false), AnyModifiers = true });
                    }
                    else if (entry.SettingType == typeof(string) && LooksLikeHotkey(def)
                        && KeySpec.TryParse(entry.BoxedValue as string, out var ks) && !ks.IsNone)
                        bindings.Add(new Binding { Owner = info.Metadata.Name + ": " + def.Key, Spec = ks });
                }
            }
        }

        // Heuristic: section or key name mentions a key/shortcut.
        internal static bool LooksLikeHotkey(ConfigDefinition def)
        {
            var sec = def.Section ?? "";
            var key = def.Key ?? "";
            // Section names must match exactly; any key name ending in "key" also counts.
            if (sec.ToLowerInvariant() is "keys" or "hotkeys" or "keybinds" or "keybindings" or "shortcuts" or "bindings") return true;
            var kl = key.ToLowerInvariant();
            return kl.Contains("hotkey") || kl.Contains("shortcut") || kl.Contains("keybind") || kl.EndsWith("key");
        }

        private static readonly HashSet<ConfigFile> _watched = new HashSet<ConfigFile>();
    }
}
