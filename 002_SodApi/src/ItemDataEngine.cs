/*
 * Keeps string values that mods attach to world items in one save slot, keyed by item id and then
 * by mod id joined to the key with a newline. A non-authority peer sends each write to the host as
 * a JSON array over a reliable channel, and the host checks it, rate-limits it and stores it. The
 * authority stores its own writes directly. Each slot change runs Diff, which compares the map
 * with a snapshot to raise change events and recounts the stored size that caps remote writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using SodApi.Net.Abstractions;

namespace SodApi
{
    internal static class ItemDataEngine
    {
        private const string Channel = "sodapi.itemdata";
        /// <summary>
        /// Limits in characters: values may hold up to 4096 and keys up to 64. They apply to local
        /// writes and to requests received from clients.
        /// </summary>
        private const int MaxValue = 4096, MaxKey = 64;
        /// <summary>
        /// Character cap that a new remote value may not push _size past. Diff recounts _size as
        /// item id plus composite key plus value lengths over every row.
        /// </summary>
        private const long MaxRemoteTotal = 2 * 1024 * 1024;
        private static long _size;
        private static SaveSlot<Dictionary<string, Dictionary<string, string>>>? _slot;

        internal static void Init()
        {
            _slot = Kit.Self.Save.Slot("items.data", () => new Dictionary<string, Dictionary<string, string>>(), 1);
            // Diff has to run after each slot change so that events fire and _size stays current.
            _slot.Changed.Subscribe(Kit.Self, _ => Diff());
            // Clearing the snapshot on world unload makes the next Diff report every stored row as
            // changed.
            Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => _last = new());
            KitChannels.On(Channel, OnReceive, Kit.Self);
        }

        /// <summary>
        /// Composite inner key: mod "alpha" with key "color" gives "alpha\ncolor", so one item can
        /// hold rows from several mods.
        /// </summary>
        private static string K(ModContext mod, string key) => mod.Id + "\n" + key;

        internal static string? Raw(ModContext mod, int id, string key)
        {
            if (mod == null || id < 0 || string.IsNullOrEmpty(key)) return null;
            var map = _slot?.Value;
            return map != null && map.TryGetValue(id.ToString(CultureInfo.InvariantCulture), out var items)
                && items.TryGetValue(K(mod, key), out var raw)
                ? raw : null;
        }

        internal static IReadOnlyList<string> Keys(ModContext mod, int id)
        {
            var keys = new List<string>();
            var map = _slot?.Value;
            if (mod == null || map == null || !map.TryGetValue(id.ToString(CultureInfo.InvariantCulture), out var items)) return keys;
            var prefix = mod.Id + "\n";
            // Only this mod's rows are counted, and the prefix is cut off, so "alpha\ncolor" is
            // returned as "color".
            foreach (var key in items.Keys) if (key.StartsWith(prefix, StringComparison.Ordinal)) keys.Add(key[prefix.Length..]);
            return keys;
        }

        internal static IReadOnlyList<int> ItemsOf(ModContext mod)
        {
            var items = new List<int>();
            var map = _slot?.Value;
            if (mod == null || map == null) return items;
            var prefix = mod.Id + "\n";
            foreach (var entry in map)
            {
                foreach (var key in entry.Value.Keys)
                {
                    if (!key.StartsWith(prefix, StringComparison.Ordinal)) continue;
                    // Item keys that are not integers are skipped. Each item is added once,
                    // converted with CoopWorld.ToLocal, on its first row for the mod.
                    if (!int.TryParse(entry.Key, out var stored)) break;
                    items.Add(CoopWorld.ToLocal(stored));
                    break;
                }
            }
            return items;
        }

        internal static void Write(ModContext mod, int id, string key, string? raw)
        {
            // A null raw means removal. Invalid ids, empty or over-long keys, and mods whose
            // session is off are dropped silently.
            if (mod == null || mod.IsSessionOff || id < 0 || string.IsNullOrEmpty(key) || key.Length > MaxKey) return;
            // An over-long value is refused, with a warning logged once per key.
            if (raw != null && raw.Length > MaxValue) { mod.Log.Once("itemdata-big:" + key, $"Item data '{key}': values are limited to {MaxValue} characters.", LogLevel.Warning); return; }
            // Off the main thread the whole call is reposted, so the checks below and the slot
            // access run on the main thread.
            if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(mod, () => Write(mod, id, key, raw)); return; }
            // Writing the value already stored does nothing, which avoids a network message or a
            // slot update and its Diff.
            if (Raw(mod, id, key) == raw) return;
            // A non-authority peer sends [modId, id, key, raw] to the host, with a null raw asking
            // for removal, and leaves its own slot untouched. Send errors are swallowed.
            if (!Sod.Session.IsAuthority) { try { KitChannels.Send(Channel, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new[] { mod.Id, id.ToString(CultureInfo.InvariantCulture), key, raw! }), reliable: true); } catch { } return; }
            Store(mod.Id, id, key, raw);
        }

        private static void Store(string modId, int id, string key, string? raw)
        {
            // An item entry is created only for a non-null value, and removing its last row also
            // removes the entry, so no empty item stays in the map.
            _slot!.Update(map =>
            {
                var sid = id.ToString(CultureInfo.InvariantCulture);
                if (!map.TryGetValue(sid, out var items))
                {
                    if (raw == null) return map;
                    map[sid] = items = new();
                }

                if (raw == null) items.Remove(modId + "\n" + key);
                else items[modId + "\n" + key] = raw;
                if (items.Count == 0) map.Remove(sid);
                return map;
            });
        }

        /// <summary>
        /// Per-sender rate window: the start time and the message count.
        /// </summary>
        private static readonly Dictionary<ushort, (double Time, int Count)> _rate = new();
        private static void OnReceive(PlayerRef from, byte[]? data)
        {
            // Only the host handles requests, and only from remote players with payloads of at
            // most 4608 bytes.
            if (data == null || data.Length > 4608 || from.IsLocal || !Sod.Session.IsHost) return;
            if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, () => OnReceive(from, data)); return; }
            var now = Ticks.Now;
            // A sender gets at most 60 requests within 5 Ticks.Now units of the window start.
            // After that span, the next request starts a new window with count 1.
            if (_rate.TryGetValue(from.Id, out var seen) && now - seen.Time < 5) { if (seen.Count >= 60) return; _rate[from.Id] = (seen.Time, seen.Count + 1); }
            else _rate[from.Id] = (now, 1);
            try
            {
                var v = System.Text.Json.JsonSerializer.Deserialize<string[]>(data);
                // The mod must be registered and the id must be a non-negative integer. Any parse
                // error lands in the empty catch and drops the request.
                if (v == null || v.Length != 4 || ModRegistry.Find(v[0]) == null || !int.TryParse(v[1], out var id) || id < 0) return;
                if (string.IsNullOrEmpty(v[2]) || v[2].Length > MaxKey || (v[3] != null && v[3].Length > MaxValue)) return;
                // A new value is refused if the recorded size plus this key and value would exceed
                // MaxRemoteTotal. Removals always pass this check.
                if (v[3] != null && _size + v[2].Length + v[3].Length > MaxRemoteTotal) return;
                // JsonDocument.Parse throws on anything that is not valid JSON, so such values
                // never reach Store.
                if (v[3] != null) using (var json = System.Text.Json.JsonDocument.Parse(v[3])) { }
                Store(v[0], id, v[2], v[3]);
            }
            catch { }
        }

        private static Dictionary<string, Dictionary<string, string>> _last = new();
        private static void Diff()
        {
            var now = _slot!.Value ?? new();
            // Events are computed only when someone listens and the world is ready. The snapshot
            // is refreshed either way, so unheard changes are never reported later.
            if (Sod.Content.Items.DataChangedEvent.HasSubscribers && GameState.WorldReady)
            {
                foreach (var item in now)
                {
                    _last.TryGetValue(item.Key, out var old);
                    // New rows and rows whose value differs raise changes. Rows now missing raise
                    // removals, and so does every row of an item that vanished entirely.
                    foreach (var row in item.Value) if (old == null || !old.TryGetValue(row.Key, out var prev) || prev != row.Value) Raise(item.Key, row.Key, false);
                    if (old != null) foreach (var key in old.Keys) if (!item.Value.ContainsKey(key)) Raise(item.Key, key, true);
                }
                foreach (var old in _last) if (!now.ContainsKey(old.Key)) foreach (var key in old.Value.Keys) Raise(old.Key, key, true);
            }

            var copy = new Dictionary<string, Dictionary<string, string>>();
            long size = 0;
            foreach (var item in now)
            {
                // Inner dictionaries are copied so that later edits to the slot's map cannot alter
                // the snapshot.
                copy[item.Key] = new(item.Value);
                // Example: item "12" with key "alpha\ncolor" (11 characters) and a 5-character
                // value adds 2 + 11 + 5 = 18.
                foreach (var row in item.Value) size += item.Key.Length + row.Key.Length + (row.Value?.Length ?? 0);
            }
            _last = copy; _size = size;
        }

        private static void Raise(string sid, string modKey, bool removed)
        {
            // The key splits at its first newline into mod id and key. Rows without a newline, or
            // with a non-numeric item id, raise nothing.
            var split = modKey.IndexOf('\n');
            if (split < 0 || !int.TryParse(sid, out var id)) return;
            Sod.Content.Items.DataChangedEvent.Raise(new ItemDataChangedArgs
            {
                ItemId = CoopWorld.ToLocal(id),
                ModId = modKey[..split],
                Key = modKey[(split + 1)..],
                Removed = removed,
            });
        }
    }

    internal sealed class ItemDataKitModule : IKitModule
    {
        public int Order => 52;
        public void Init() => ItemDataEngine.Init();
    }
}
