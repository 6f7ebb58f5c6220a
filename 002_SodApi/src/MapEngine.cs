/*
 * Keeps mod-placed markers on the game's city map and wraps the map's own controls: opening,
 * focusing, routes and room exploration. Each marker is an Entry in _live, keyed by KeyOf. Show
 * builds it through MapController.AddNewTrackedObject, Hide takes it down again, and Drop also
 * retires it for good. Local markers exist only in memory. Shared ones and shared reveals are
 * written into the "map" save slot first, and Sync rebuilds the view from that slot whenever it
 * changes or the world loads. Tick, every 0.2 s, retries markers that failed to build, polls the
 * route and keeps label scale and floor in step with the map. PressPostfix maps a clicked
 * ButtonController back to its Entry through _byButton.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SodApi
{
    // Markers on the city map. Own ones live until the run ends. Shared ones are the host's: they are saved and placed again
    // on every client. Clicks are caught by a postfix on the game's own MapController.PressTracked(ButtonController).
    internal static partial class MapEngine
    {
        /// <summary>
        /// Caps on counts. Local adds are refused once _live holds MaxLocal + MaxShared (700)
        /// entries of either kind. The shared list evicts its oldest entry past 200. Saved reveals
        /// stop being accepted, and stop being applied, past 4000.
        /// </summary>
        private const int MaxLocal = 500, MaxShared = 200, MaxRevealed = 4000;
        private const int MaxLabel = 120, MaxDetail = 400, MaxIcon = 64;
        /// <summary>
        /// Marker edge length used when none is set, or when the set value is not finite; Clean
        /// keeps sizes within 8 to 64.
        /// </summary>
        private const float DefaultSize = 24f;
        /// <summary>
        /// Seconds between Tick's passes that retry Show on every entry not yet built.
        /// </summary>
        private const double RetrySeconds = 3.0;

        internal sealed class MarkerDto
        {
            public string M { get; set; } = "";
            public string I { get; set; } = "";
            public int A { get; set; }
            public float X { get; set; }
            public float Y { get; set; }
            public float Z { get; set; }
            /// <summary>
            /// Text per key, produced by NewsEngine.Pack and read back with NewsEngine.Pick. Cut
            /// keeps 16 entries of up to 120 characters; D gets the same treatment with 400.
            /// </summary>
            public Dictionary<string, string> L { get; set; } = new();
            public Dictionary<string, string> D { get; set; } = new();
            public string Ic { get; set; } = "";
            /// <summary>
            /// Default tint is a red (0.85, 0.15, 0.12). Clean clamps each channel to 0..1 and
            /// turns NaN or infinity into 1.
            /// </summary>
            public float R { get; set; } = 0.85f;
            public float G { get; set; } = 0.15f;
            public float B { get; set; } = 0.12f;
            public float S { get; set; } = DefaultSize;
            /// <summary>
            /// When true, Show places the marker without its text label; the tooltip is still set.
            /// </summary>
            public bool H { get; set; }
        }

        /// <summary>
        /// Root object of the "map" save slot: the shared markers in insertion order, so index 0 is
        /// the oldest and is evicted first, plus the saved reveals keyed by address id as a decimal
        /// string.
        /// </summary>
        private sealed class MapDto
        {
            public List<MarkerDto> L { get; set; } = new();
            public Dictionary<string, int> R { get; set; } = new(); // address id → level, discovered by a player
        }

        // One marker; Show makes it real on the map and Handle is the public object for it.
        internal sealed class Entry
        {
            public MarkerDto D;
            /// <summary>
            /// Key is the KeyOf string the entry is filed under in _live. Sig is the JSON of D,
            /// which Sync compares to skip rebuilding unchanged markers.
            /// </summary>
            public string Key, Sig;
            /// <summary>
            /// Present goes false only in Drop, and after that Show refuses the entry, so a dropped
            /// handle stays dead. Built is true between a successful Show and the next Hide.
            /// </summary>
            public bool Present = true, Shared, Built;
            /// <summary>
            /// Map floor the marker sits on, computed in Show; UpdateLabels shows a label only when
            /// it matches the floor the map has loaded.
            /// </summary>
            public int Floor;
            public GameObject Anchor, Go, LabelGo;   // Anchor lives in overlayAll; Go is the image we made
            public RectTransform Rect, LabelRect;
            public IntPtr Button;                     // the ButtonController, for click matching
            public MapMarker Handle;
        }

        /// <summary>
        /// Host-owned persistent state; its Changed event drives Sync on host and clients alike.
        /// </summary>
        private static SaveSlot<MapDto> _slot;
        private static readonly Dictionary<string, string> _icons =
            new(StringComparer.OrdinalIgnoreCase);                      // "modId/icon" → mod-relative .png
        /// <summary>
        /// Every known marker, local and shared, built or not; keys come from KeyOf, so the same id
        /// can exist once as local and once as shared.
        /// </summary>
        private static readonly Dictionary<string, Entry> _live = new(StringComparer.Ordinal);
        /// <summary>
        /// Native pointer of a marker's ButtonController to its entry. Filled by Show, emptied by
        /// Hide and Unload, read by PressPostfix.
        /// </summary>
        private static readonly Dictionary<IntPtr, Entry> _byButton = new();
        private static readonly Dictionary<int, int> _revealed = new(); // address id → level we've shown
        private static Sprite _disc;
        private static Transform _root;
        /// <summary>
        /// Last label scale and floor applied. Setting _labelFloor to int.MinValue forces the next
        /// UpdateLabels to touch every label.
        /// </summary>
        private static float _labelScale = -1f;
        private static int _labelFloor = int.MinValue;
        private static IntPtr _route;                                // last route seen, for RouteChanged
        /// <summary>
        /// Ticks.Now time of the next retry pass; 0 at start, so the first tick with markers
        /// retries at once.
        /// </summary>
        private static double _retryAt;
        private static bool _patched;
        /// <summary>
        /// True once the click postfix was installed; stays false if patching failed or has not
        /// happened yet.
        /// </summary>
        internal static bool PatchOk;

        // Raised for every click on any of our markers (client and host); MapMarker.Clicked subscribes to it.
        internal static readonly SodEvent<MapMarkerArgs> AnyClicked = new("Map.MarkerClicked", null, null);
        // The route the primary marker follows changed (a mod or the player plotted or cleared one).
        internal static readonly SodEvent<MapRouteArgs> RouteEvent = new("Map.RouteChanged", null, null);

        internal static void Init()
        {
            // The factory gives a fresh empty MapDto when nothing has been saved yet.
            _slot = Kit.Self.Save.Slot("map", () => new MapDto());
            _slot.Changed.Subscribe(Kit.Self, _ => Sync());
            // Polled rather than event-driven, because neither label zoom nor route changes raise
            // an event here.
            Kit.Self.Ticks.Every(0.2, "Map", Tick);
            // Patching waits for the main menu, once, so the game's MapController type is
            // available.
            Sod.Game.MainMenuReady.Once(Kit.Self, _ => EnsurePatch());
            Sod.Game.WorldReady.Subscribe(Kit.Self, _ => Sync());
            Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => Unload());
        }

        private static void EnsurePatch()
        {
            if (_patched) return;
            // Set before trying, so a failed patch is logged once and not retried.
            _patched = true;
            try
            {
                var target = typeof(MapController).GetMethod("PressTracked",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                var post = new HarmonyMethod(typeof(MapEngine).GetMethod(nameof(PressPostfix),
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
                // No prefix, only the postfix: the game's own handling of the press runs unchanged
                // first.
                var r = Kit.Self.Patch.Method(target, null, post);
                PatchOk = r.Ok;
                if (!r.Ok) Kit.Log?.LogWarning($"Map: clicks on markers can't be caught on this game build ({r.Outcome} {r.Detail}).");
            }
            catch (Exception e) { Kit.Log?.LogWarning("Map: " + Guard.Unwrap(e).Message); }
        }

        /// <summary>
        /// Example: shared marker "pin" of mod "a" gives "S|a/pin"; the local one with that id
        /// gives "L|a/pin".
        /// </summary>
        private static string KeyOf(bool shared, string mod, string id) => (shared ? "S|" : "L|") + mod + "/" + id;

        private static bool Live(MarkerDto d)
        {
            // A marker whose mod is unknown, disabled or switched off for the session is never
            // built; Show checks this on every try.
            var m = ModRegistry.Find(d.M);
            return m != null && !m.IsDisabled && !m.IsSessionOff;
        }

        /// <summary>
        /// Example: Finite(100, 8, 64, 24) gives 64, and Finite(NaN, 8, 64, 24) gives 24.
        /// </summary>
        private static float Finite(float v, float min, float max, float fallback) =>
            float.IsFinite(v) ? Math.Clamp(v, min, max) : fallback;

        // Copy + cap the strings a marker may carry (live values and shared save files).
        private static Dictionary<string, string> Cut(Dictionary<string, string> d, int max)
        {
            // Always a new dictionary, so the caller's or the save's instance is never kept.
            var r = new Dictionary<string, string>();
            if (d == null) return r;
            foreach (var kv in d)
            {
                // At most 16 texts per marker; entries beyond that are silently left out.
                if (r.Count >= 16) break;
                if (kv.Key == null) break;
                var v = kv.Value ?? "";
                // Values longer than the cap are truncated to their first max characters; null
                // values become "".
                r[kv.Key] = v.Length > max ? v[..max] : v;
            }
            return r;
        }

        // Clamp one marker to its sanctioned shape (best-effort on the remote side; local values are validated strictly).
        private static bool Clean(MarkerDto d)
        {
            // Rejected markers are skipped by Sync and refused by Add. Note that Clean writes its
            // clamps back into the object it was given.
            if (d == null || string.IsNullOrEmpty(d.M) || string.IsNullOrEmpty(d.I) || d.M.Length > 128 || d.I.Length > 128) return false;
            if (!float.IsFinite(d.X) || !float.IsFinite(d.Y) || !float.IsFinite(d.Z)) return false;
            if (d.A < 0 || (d.Ic?.Length ?? 0) > MaxIcon) return false;
            d.L = Cut(d.L, MaxLabel); d.D = Cut(d.D, MaxDetail);
            // Colour channels outside 0..1 are clamped, not rejected; non-finite ones become 1.
            d.R = Finite(d.R, 0f, 1f, 1f); d.G = Finite(d.G, 0f, 1f, 1f); d.B = Finite(d.B, 0f, 1f, 1f);
            d.S = Finite(d.S, 8f, 64f, DefaultSize);
            return true;
        }

        // -------- mods --------

        internal static void DeclareIcon(ModContext mod, string id, string file)
        {
            if (string.IsNullOrWhiteSpace(id) || id.Length > MaxIcon)
                throw new ArgumentException("An icon needs an id of up to 64 characters.", nameof(id));
            if (!ModelCache.IsContained(mod, file))
                throw new ArgumentException("The icon '" + file + "' must be a relative path inside the mod's folder.", nameof(file));
            // The id is trimmed before it is stored; SpriteFor later looks icons up by mod id plus
            // the marker's icon name as written.
            lock (_icons) _icons[mod.Id + "/" + id.Trim()] = file;
        }

        internal static MapMarker Add(ModContext mod, string id, AddressRef address, Vector3 position,
            LocalizedText label, Action<MapMarkerBuilder> configure, bool shared)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("A marker id is required.", nameof(id));
            if (label == null) throw new ArgumentNullException(nameof(label));
            id = id.Trim();
            // Off the main thread the call is queued and returns null at once; the handle can be
            // fetched later with Get.
            if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(mod, () => Add(mod, id, address, position, label, configure, shared)); return null; }
            if (!GameState.WorldReady) { mod.Log.Once("map-notready", "Map: markers can be placed once the world is ready."); return null; }
            if (shared && !Sod.Session.IsAuthority)
            { mod.Log.Once("map-client", "Map: only the host places markers for everyone (run it with Run.Authority)."); return null; }

            var dto = new MarkerDto { M = mod.Id, I = id, A = address.Id, X = position.x, Y = position.y, Z = position.z, L = NewsEngine.Pack(label) };
            // The builder runs before Clean, so any values it sets are clamped or rejected like
            // everything else.
            configure?.Invoke(new MapMarkerBuilder(dto));
            if (!Clean(dto)) { mod.Log.Once("map-bad:" + id, $"Map: marker '{id}' has an invalid position, id or icon name."); return null; }

            var key = KeyOf(shared, dto.M, dto.I);
            if (shared)
            {   // persisted word first; Sync makes the view from it (so every client — and a re-load — gets the same thing)
                _slot.Update(m =>
                {
                    m.L.RemoveAll(x => x == null || (x.M == dto.M && x.I == dto.I));     // a marker with the same id is replaced
                    // At 200 entries the oldest one is evicted to make room, so adding a shared
                    // marker never fails for lack of space.
                    if (m.L.Count >= MaxShared) m.L.RemoveAt(0);
                    m.L.Add(dto);
                    return m;
                });
                // The view comes from Sync reacting to the slot change, so the handle is only
                // returned if the entry exists in _live by now; otherwise null.
                return _live.TryGetValue(key, out var made) ? made.Handle : null;
            }
            // Re-adding an existing local id drops the old entry first, so old handles go dead and
            // the new call returns a fresh handle.
            if (_live.TryGetValue(key, out var old)) Drop(old);
            else if (_live.Count >= (MaxLocal + MaxShared)) { mod.Log.Once("map-many", $"Map: too many markers (at most {MaxLocal} on one machine)."); return null; }
            var e = Create(dto, key, false);
            Show(e);
            return e.Handle;
        }

        private static Entry Create(MarkerDto d, string key, bool shared)
        {
            // Sig is taken after Clean, so Sync's comparisons are between cleaned values.
            var e = new Entry { D = d, Key = key, Shared = shared, Sig = JsonSerializer.Serialize(d) };
            e.Handle = new MapMarker(e);
            _live[key] = e;
            return e;
        }

        internal static MapMarker Get(ModContext mod, string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            id = id.Trim();
            // Local is looked up before shared, so when a mod uses the same id for both, the local
            // marker is returned.
            return _live.TryGetValue(KeyOf(false, mod.Id, id), out var e) || _live.TryGetValue(KeyOf(true, mod.Id, id), out e)
                ? e.Handle : null;
        }

        internal static List<MapMarker> Markers(string modId = null)
        {
            var r = new List<MapMarker>();
            // Filters by mod id only; built, unbuilt and shared entries are all included.
            foreach (var e in _live.Values) if (modId == null || e.D.M == modId) r.Add(e.Handle);
            return r;
        }

        internal static bool Remove(Entry e)
        {
            // Queued calls report true at once, even though the removal may later do nothing.
            if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, () => Remove(e)); return true; }
            // An entry already dropped returns false, so removing twice is harmless.
            if (!e.Present) return false;
            if (!e.Shared) { Drop(e); return true; }
            if (!Sod.Session.IsAuthority) return false;                 // shared markers are the host's; a client can't take them away
            // The host removes shared markers only from the save; the Changed event then lets Sync
            // drop them from every view.
            _slot.Update(m => { m.L.RemoveAll(x => x == null || (x.M == e.D.M && x.I == e.D.I)); return m; });
            return true;
        }

        internal static void Clear(ModContext mod)
        {
            if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(mod, () => Clear(mod)); return; }
            // The values are copied first because Drop removes from _live while the loop runs.
            foreach (var e in new List<Entry>(_live.Values)) if (!e.Shared && e.D.M == mod.Id) Drop(e);
            // Shared markers are cleared from the save only on the host with a loaded world; on a
            // client they stay.
            if (Sod.Session.IsAuthority && GameState.WorldReady)
                _slot.Update(m => { m.L.RemoveAll(x => x == null || x.M == mod.Id); return m; });
        }

        // -------- the map's surgery --------

        private static void Drop(Entry e)
        {
            // Order matters: Hide needs the entry's objects, and clearing Present makes any later
            // Show a no-op.
            Hide(e);
            e.Present = false;
            _live.Remove(e.Key);
        }

        private static void Sync()   // the host's word (slot) is the markers that the host and every client should have
        {
            if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, Sync); return; }
            if (!GameState.WorldReady) return;
            var m = _slot?.Value;
            if (m?.L == null) return;
            // Keys seen in the saved list during this pass; shared entries not among them are
            // dropped afterwards.
            var now = new HashSet<string>(StringComparer.Ordinal);
            var n = 0;
            foreach (var d in m.L)
            {
                // The cap counts only entries that pass Clean, so malformed ones do not use up the
                // 200 places.
                if (n >= MaxShared) break;
                // An invalid entry is skipped, and therefore also dropped from the view if it was
                // shown before.
                if (!Clean(d)) continue;
                n++;
                var key = KeyOf(true, d.M, d.I);
                now.Add(key);
                // If the list holds the same key twice, the second pass finds the first entry,
                // sees a different signature and rebuilds it, so the later entry wins.
                var sig = JsonSerializer.Serialize(d);
                if (_live.TryGetValue(key, out var e))
                {
                    if (e.Sig == sig) continue;             // same content: don't flicker, just keep the objects
                    Hide(e); e.D = d; e.Sig = sig;
                }
                else e = Create(d, key, true);
                Show(e);
            }
            // Snapshot first, because Drop changes _live.
            foreach (var e in new List<Entry>(_live.Values)) if (e.Shared && !now.Contains(e.Key)) Drop(e);
            // This also covers local markers whose earlier Show failed, for example because
            // MapController was not ready yet.
            foreach (var e in _live.Values) if (!e.Built) Show(e);   // markers not built yet get another try
            // Reveals run after markers, so every Sync also applies any reveals saved since the
            // last one.
            ApplyRevealed(m);
        }

        internal static bool TryPosition(MarkerDto d, out Vector3 pos)
        {
            pos = new Vector3(d.X, d.Y, d.Z);
            // An address id of 0 or less means a free marker placed at its stored X/Y/Z.
            if (d.A <= 0) return true;
            try
            {
                var na = new AddressRef(d.A).Native;
                if (na == null) return false;
                var b = na.mapButton;
                if (b != null) { pos = b.roughWorldPosition; return true; }   // where the address's button is drawn
                // Without a map button, the address's destination node gives the position. Any
                // failure returns false, and Show retries later.
                var node = na.GetDestinationNode();
                if (node == null) return false;
                pos = node.position;
                return true;
            }
            catch { return false; }
        }

        // An image registered with < Icon("id") > (a png the mod ships), or a game sprite name; else the flat disc.
        private static Sprite SpriteFor(MarkerDto d)
        {
            if (!string.IsNullOrEmpty(d.Ic))
            {
                string file;
                lock (_icons) _icons.TryGetValue(d.M + "/" + d.Ic, out file);
                // A registered file is checked again for containment, and the PNG must load. If
                // either fails, the icon name is tried as a game sprite instead.
                if (file != null && ModRegistry.Find(d.M) is { } m && ModelCache.IsContained(m, file) && ItemRegistry.LoadPng(m, file) is { } s) return s;
                var g = ItemRegistry.GameSprite(d.Ic);
                if (g != null) return g;
            }
            return Disc();
        }

        private static Sprite Disc()
        {
            if (_disc.IsAlive()) return _disc;
            // A 48 by 48 texture, made once and reused for as long as _disc is alive.
            const int n = 48; const float radius = n / 2f;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            for (var y = 0; y < n; y++)
                for (var x = 0; x < n; x++)
                {
                    // Distance from the pixel's centre to the texture centre, which is 24 for the
                    // 48-pixel texture.
                    var d = Mathf.Sqrt((x + 0.5f - radius) * (x + 0.5f - radius) + (y + 0.5f - radius) * (y + 0.5f - radius));
                    // Shade is 1 up to distance 18, then falls to 0.1 by distance 19.5. Example:
                    // distance 19 gives (19-18)/1.5 = 0.67, so the shade is about 0.4.
                    var shade = Mathf.Lerp(1f, 0.1f, Mathf.Clamp01((d - (radius - 6f)) / 1.5f));   // a small darker band at the rim
                    // Alpha is the radius minus the distance, clamped to 0..1: fully opaque inside
                    // distance 23, with a one-pixel soft edge out to 24. Example: distance 23.6
                    // gives alpha 0.4.
                    tex.SetPixel(x, y, new Color(shade, shade, shade, Mathf.Clamp01(radius - d)));
                }
            tex.Apply();
            // Pivot in the centre, at 100 pixels per unit.
            _disc = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
            _disc.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return _disc;
        }

        private static void Show(Entry e)
        {
            // Shared early exit for Sync, Tick and Add: a built, dropped or mod-disabled entry is
            // left untouched.
            if (e.Built || !e.Present || !Live(e.D)) return;
            GameObject anchor = null;
            try
            {
                var mc = MapController.Instance;
                if (mc == null || mc.overlayAll == null || !TryPosition(e.D, out var pos)) return;
                var d = e.D;
                var col = new Color(d.R, d.G, d.B, 1f);

                anchor = new GameObject("SodApi_MapMarker");
                anchor.transform.position = pos;
                var t = anchor.transform;
                // The map creates the image under its overlay and records it in
                // staticTrackedObjects under the anchor's transform; the entry is read back from
                // there.
                mc.AddNewTrackedObject(t, SpriteFor(d), new Vector2(d.S, d.S), col, false, null);  // tints + positions
                if (!mc.staticTrackedObjects.TryGetValue(t, out var list) || list == null || list.Count == 0)
                { UnityEngine.Object.Destroy(anchor); return; }
                var rt = list[list.Count - 1];                 // the image this call made (children only ever added)
                var image = rt.gameObject;
                e.Anchor = anchor; e.Rect = rt; e.Go = image;
                // Floor index is the height divided by the pathfinder's vertical node size,
                // rounded down. Example: y = 7.5 with a node height of 3 gives floor 2.
                e.Floor = Mathf.FloorToInt(pos.y / PathFinder.Instance.nodeSize.z);
                e.Built = true;

                var img = image.GetComponent<Image>();
                if (img != null) img.color = col;              // tint the image in the marker's colour
                var bc = image.GetComponent<ButtonController>();
                // The native pointer, not the wrapper, is the key, because PressPostfix receives a
                // different managed wrapper for the same button.
                if (bc != null) { e.Button = bc.Pointer; _byButton[e.Button] = e; }

                var main = NewsEngine.Pick(d.L);
                var tip = image.GetComponent<TooltipController>();
                if (tip != null)
                {
                    tip.mainText = main;
                    tip.detailText = NewsEngine.Pick(d.D);
                    tip.parentOverride = mc.tooltipOverride;
                }

                // No label when H is set or the picked text is empty.
                if (!d.H && main.Length > 0) AddLabel(e, main);
                _labelFloor = int.MinValue;                    // re-apply the scale and floor to all labels
            }
            catch (Exception ex)
            {
                Kit.Self.Log.Once("map-marker", "Map: a marker could not be placed: " + Guard.Unwrap(ex).Message);
                // Only an anchor not yet handed to the entry is destroyed here; once Built is
                // true, a later failure leaves the built objects to Hide.
                if (!e.Built && anchor != null) { try { UnityEngine.Object.Destroy(anchor); } catch { } }
            }
        }

        /// <summary>Takes a built marker off the map: the map stops tracking it and its objects go; the entry stays for a later Show.</summary>
        private static void Hide(Entry e)
        {
            // Unregistered first, so a click arriving during teardown finds nothing.
            if (e.Button != IntPtr.Zero) _byButton.Remove(e.Button);
            try
            {
                var mc = MapController.Instance;
                // The transform is removed from the map's tracking before the anchor is destroyed,
                // so the map does not hold a dead key.
                if (mc != null && e.Anchor.IsAlive() && mc.staticTrackedObjects != null) mc.staticTrackedObjects.Remove(e.Anchor.transform);
            }
            catch { }
            // The label is a child of the image, so it goes with it.
            try { if (e.Go.IsAlive()) UnityEngine.Object.Destroy(e.Go); } catch { }
            try { if (e.Anchor.IsAlive()) UnityEngine.Object.Destroy(e.Anchor); } catch { }
            // The entry keeps D, Key and Handle, so Show can rebuild it after Sync or Tick.
            e.Anchor = e.Go = e.LabelGo = null;
            e.Rect = e.LabelRect = null;
            e.Button = IntPtr.Zero;
            e.Built = false;
        }

        /// <summary>Raises RouteChanged when the player's route is another object than last seen (plotted, replaced or cleared).</summary>
        private static void PollRoute(MapController mc)
        {
            MapController.MapRoute r = null;
            try { r = mc.playerRoute; } catch { }
            // The native pointer identifies the route object; a new route object means a new event
            // even if it goes to the same place.
            var ptr = r != null ? r.Pointer : IntPtr.Zero;
            if (ptr == _route) return;
            _route = ptr;
            // Destination and text are read through Route, which returns null off the main thread,
            // so they are filled only because Tick runs on the main thread.
            RouteEvent.Raise(new MapRouteArgs { HasRoute = r != null, Destination = RouteDestination(), Text = RouteText() }
                .Stamp(Origin.Local, PlayerRef.Local, true));
        }

        private static void AddLabel(Entry e, string text)
        {
            try
            {
                // The label is parented to the marker image, so it moves and zooms with it and is
                // destroyed along with it.
                var node = WidgetFactory.Node("SodApi_MarkerLabel", e.Rect);
                var rt = node.GetComponent<RectTransform>();
                // Anchored to the image's top centre with a bottom pivot, so the label sits 4
                // units above the marker.
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 0f);
                rt.anchoredPosition = new Vector2(0f, 4f);
                var back = node.AddComponent<Image>();
                back.color = new Color(0f, 0f, 0f, 0.65f);
                // Neither the backing nor the text catches raycasts, so clicks on a label fall
                // through to the marker's button.
                back.raycastTarget = false;

                var child = WidgetFactory.Node("Text", rt);
                var crt = child.GetComponent<RectTransform>();
                crt.anchorMin = Vector2.zero; crt.anchorMax = Vector2.one;
                crt.offsetMin = crt.offsetMax = Vector2.zero;
                var tm = child.AddComponent<TextMeshProUGUI>();
                UiSkin.DressLabel(tm);
                tm.alignment = TextAlignmentOptions.Center;
                // Rich text is off, so markup in a mod's label shows as literal text.
                tm.richText = false;
                tm.raycastTarget = false;
                tm.enableWordWrapping = false;
                tm.fontSize = 18f;
                tm.color = new Color(e.D.R, e.D.G, e.D.B, 1f);
                tm.text = text;
                // Fallback of 9 per character by 22 is used only if measuring throws. Example:
                // "Bar" gives 27 by 22, padded to 41 by 26.
                var size = new Vector2(9f * text.Length, 22f);
                try { size = tm.GetPreferredValues(text); } catch { }
                rt.sizeDelta = new Vector2(size.x + 14f, size.y + 4f);

                e.LabelGo = node;
                e.LabelRect = rt;
            }
            catch (Exception ex) { Kit.Self.Log.Once("map-label", "Map: a marker's label could not be made: " + Guard.Unwrap(ex).Message); }
        }

        private static void Unload()
        {
            foreach (var e in new List<Entry>(_live.Values)) Drop(e);   // the anchors die with the map scene; nothing to destroy
            // Emptied again after the Drop loop, even though each Hide already unregistered its
            // button.
            _byButton.Clear();
            // Clearing this makes ApplyRevealed apply every saved reveal again when the next world
            // loads.
            _revealed.Clear();
            _route = IntPtr.Zero;
            _root = null;
            _labelFloor = int.MinValue;
        }

        private static void Tick()
        {
            if (!GameState.WorldReady) return;
            var mc = MapController.Instance;
            if (mc == null) return;
            // Only polled while someone listens, so _route may be stale when the first subscriber
            // arrives; the next poll then raises for the current route.
            if (RouteEvent.HasSubscribers) PollRoute(mc);
            if (_live.Count == 0) return;
            if (Ticks.Now >= _retryAt)
            {
                _retryAt = Ticks.Now + RetrySeconds;
                foreach (var e in _live.Values) if (!e.Built) Show(e);
            }
            if (mc.enabled) UpdateLabels(mc);   // the game zooms by setting overlayAll's scale: keep ours at its proportion
        }

        private static void UpdateLabels(MapController mc)
        {
            // Ratio stays 1 if the canvas or scales can't be read.
            var ratio = 1f;
            // The floor the map currently shows.
            var floor = mc.load;
            try
            {
                var ov = mc.overlayAll;
                if (_root == null)
                {
                    var canvas = ov.GetComponentInParent<Canvas>();
                    if (canvas != null) _root = canvas.rootCanvas.transform;
                }
                var our = ov.lossyScale.x;
                // Root canvas scale divided by the overlay's scale. Example: overlay zoomed to
                // twice the root gives 0.5, which keeps labels the same size on screen.
                if (_root != null && our > 0.0001f) ratio = _root.lossyScale.x / our;
            }
            catch { }
            // Nothing to do while floor and zoom are unchanged within 0.001.
            if (floor == _labelFloor && Math.Abs(ratio - _labelScale) < 0.001f) return;
            _labelFloor = floor;
            _labelScale = ratio;
            foreach (var e in _live.Values)
            {
                if (!e.LabelGo.IsAlive()) continue;
                // Labels are shown only for markers on the displayed floor; others are hidden but
                // kept.
                var visible = e.Floor == floor;
                if (e.LabelGo.activeSelf != visible) e.LabelGo.SetActive(visible);
                if (visible) e.LabelRect.localScale = new Vector3(ratio, ratio, 1f);
            }
        }

        // Runs after MapController.PressTracked; we only look at the pressed button.
        private static void PressPostfix(ButtonController pressedButton)
        {
            try
            {
                if (pressedButton == null || !_byButton.TryGetValue(pressedButton.Pointer, out var e)) return;
                var m = ModRegistry.Find(e.D.M);
                // Clicks on markers of an unknown or inactive mod are ignored, even though the
                // marker is still registered.
                if (m == null || !m.IsActive) return;
                var args = new MapMarkerArgs { Marker = e.Handle }.Stamp(Origin.Local, PlayerRef.Local);
                // The owning mod's event fires first, then the global one, with the same args
                // object.
                m.Map.ClickedEvent.Raise(args);
                AnyClicked.Raise(args);
            }
            catch (Exception ex) { Kit.Self.Log.Once("map-click", "Map: a click on a marker failed: " + Guard.Unwrap(ex).Message); }
        }

        // -------- the real map --------

        // Whether the game's own map is the thing on screen.
        internal static bool IsOpen
        {
            get
            {
                // Off the main thread this reports false instead of touching Unity objects.
                if (!GameState.WorldReady || !MainThreadQueue.IsMain) return false;
                try { var mc = MapController.Instance; return mc != null && mc.enabled; } catch { return false; }
            }
        }

        // Shows the map: in desktop mode just the map panel, else pause the game and switch to desktop mode.
        internal static bool Open()
        {
            if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, () => Open()); return true; }
            if (!GameState.WorldReady) return false;
            try
            {
                var ic = InterfaceController.Instance;
                var session = SessionData.Instance;
                if (ic == null || session == null) return false;
                // Already in desktop mode, only the map panel is switched on.
                if (ic.desktopMode)
                {
                    if (!ic.showDesktopMap) ic.SetShowDesktopMap(true, true);
                    return true;
                }
                // Otherwise the map is set up, the game is paused, and desktop mode is entered.
                // The result is whether desktop mode is on afterwards.
                ic.SetShowDesktopMap(true, false);
                session.PauseGame(true, true, true);
                if (!ic.desktopMode) ic.SetDesktopMode(true, true);
                return ic.desktopMode;
            }
            catch (Exception e) { Kit.Self.Log.Once("map-open", "Map: the map could not be opened: " + Guard.Unwrap(e).Message); return false; }
        }

        internal static bool Close()
        {
            if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, () => Close()); return true; }
            if (!GameState.WorldReady) return false;
            try
            {
                var ic = InterfaceController.Instance;
                // False when the map panel is not showing, so closing twice reports false the
                // second time.
                if (ic == null || !ic.showDesktopMap) return false;
                ic.SetShowDesktopMap(false, true);
                return true;
            }
            catch { return false; }
        }

        // Opens the map and moves it to an address.
        internal static bool Focus(AddressRef address)
        {
            if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, () => Focus(address)); return true; }
            if (!GameState.WorldReady) return false;
            try
            {
                // Addresses without an evidence entry can't be located, and the map is then not
                // opened.
                var evidence = address.Native?.evidenceEntry;
                if (evidence == null || !Open()) return false;
                MapController.Instance.LocateEvidenceOnMap(evidence);
                return true;
            }
            catch (Exception e) { Kit.Self.Log.Once("map-focus", "Map: the map could not be moved: " + Guard.Unwrap(e).Message); return false; }
        }

        // Opens the map and centres it on a point of the world.
        internal static bool Focus(Vector3 position)
        {
            if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, () => Focus(position)); return true; }
            if (!GameState.WorldReady || !float.IsFinite(position.x) || !float.IsFinite(position.y) || !float.IsFinite(position.z)) return false;
            try
            {
                var city = CityData.Instance;
                if (city == null || !Open()) return false;
                // The world point is converted to a node coordinate, because the map centres on
                // node coordinates.
                MapController.Instance.CentreOnNodeCoordinate(city.RealPosToNode(position), false, true);
                return true;
            }
            catch (Exception e) { Kit.Self.Log.Once("map-focus", "Map: the map could not be moved: " + Guard.Unwrap(e).Message); return false; }
        }

        // Opens the map on a marker's floor and centres it there; a marker not built yet is found by its position.
        internal static bool FocusMarker(Entry e)
        {
            if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, () => FocusMarker(e)); return true; }
            if (!GameState.WorldReady || !e.Present) return false;
            // An unbuilt marker has no image to centre on, so its resolved position is used; that
            // path does not set the floor.
            if (!e.Built || !e.Rect.IsAlive()) return TryPosition(e.D, out var pos) && Focus(pos);
            try
            {
                if (!Open()) return false;
                var mc = MapController.Instance;
                // The floor is set first, so the marker's image is on the layer being shown.
                mc.SetFloorLayer(e.Floor, false);
                mc.CentreOnObject(e.Rect, false, true);
                return true;
            }
            catch (Exception ex) { Kit.Self.Log.Once("map-focus", "Map: the map could not be moved: " + Guard.Unwrap(ex).Message); return false; }
        }

        // A route needs the world, the map and the player standing on a node.
        private static bool CanRoute()
        {
            var p = Player.Instance;
            // Without the player's current node there is no start for a route.
            return GameState.WorldReady && MapController.Instance != null && p != null && p.currentNode != null;
        }

        /// <summary>
        /// True whenever any route is set, so after a plot it means a route exists, not necessarily
        /// the one just asked for.
        /// </summary>
        private static bool Routed() => MapController.Instance.playerRoute != null;

        internal static bool PlotRoute(AddressRef address)
        {
            if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, () => PlotRoute(address)); return true; }
            try
            {
                var na = address.Native;
                if (na == null || !CanRoute()) return false;
                MapController.Instance.PlotPlayerRoute(na);
                // False if the game did not produce a route.
                return Routed();
            }
            catch (Exception e) { Kit.Self.Log.Once("map-route", "Map: the route could not be plotted: " + Guard.Unwrap(e).Message); return false; }
        }

        internal static bool PlotRoute(StreetRef street)
        {
            if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, () => PlotRoute(street)); return true; }
            try
            {
                var sc = street.Native;
                if (sc == null || !CanRoute()) return false;
                MapController.Instance.PlotPlayerRoute(sc);
                return Routed();
            }
            catch (Exception e) { Kit.Self.Log.Once("map-route", "Map: the route could not be plotted: " + Guard.Unwrap(e).Message); return false; }
        }

        // a place: the node at or nearest that point of the map
        internal static bool PlotRoute(Vector3 position)
        {
            if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, () => PlotRoute(position)); return true; }
            if (!float.IsFinite(position.x) || !float.IsFinite(position.y) || !float.IsFinite(position.z)) return false;
            try
            {
                if (!CanRoute()) return false;
                // An exact node at the point is preferred; otherwise the nearest valid node found
                // by the game's search is used.
                var node = WorldOps.NodeAt(position)
                           ?? Toolbox.Instance.FindClosestValidNodeToWorldPosition(position, false, true, false, default, false, 0, false, 200);
                if (node == null) return false;   // no node near that point
                MapController.Instance.PlotPlayerRoute(node, true, null);
                return Routed();
            }
            catch (Exception e) { Kit.Self.Log.Once("map-route", "Map: the route could not be plotted: " + Guard.Unwrap(e).Message); return false; }
        }

        internal static void ClearRoute()
        {
            if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, ClearRoute); return; }
            if (!GameState.WorldReady) return;
            try { MapController.Instance?.RemovePlayerRoute(); } catch { }
        }

        internal static MapController.MapRoute Route()
        {
            if (!GameState.WorldReady || !MainThreadQueue.IsMain) return null;
            try { return MapController.Instance?.playerRoute; } catch { return null; }
        }

        // where the route ends right now (null when there is none, or the game has ended it)
        internal static AddressRef RouteDestination()
        {
            // Empty AddressRef when there is no route, off the main thread, or on any error.
            try { var r = Route(); return r == null ? default : AddressRef.From(r.GetDestinationLocation()); } catch { return default; }
        }

        // the same route, as the game words it on its map screen
        internal static string RouteText()
        {
            try { return Route()?.GetDestinationText() ?? ""; } catch { return ""; }
        }

        private static void RevealRooms(NewAddress address, int level)
        {
            // Levels only rise: rooms already explored at least as far are left as they are.
            foreach (var r in ((NewGameLocation)address).rooms)
                if (r != null && r.explorationLevel < level) r.SetExplorationLevel(level);
        }

        // One address's contents. The game refreshes it the next time the address draws.
        internal static bool Reveal(AddressRef address, MapKnowledge level)
        {
            if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, () => Reveal(address, level)); return true; }
            if (!GameState.WorldReady) return false;
            // Levels are clamped to 1..2, so revealing with level 0 still reveals at level 1.
            var lv = Math.Clamp((int)level, 1, 2);
            try
            {
                var na = address.Native;
                if (na == null) return false;
                RevealRooms(na, lv);
                return true;
            }
            catch (Exception e) { Kit.Self.Log.Once("map-reveal", "Map: an address could not be revealed: " + Guard.Unwrap(e).Message); return false; }
        }

        // Everybody's, kept in the host's save and shown again on every client. Only the host does this.
        internal static bool RevealForAll(ModContext mod, AddressRef address, MapKnowledge level)
        {
            if (!Sod.Session.IsAuthority)
                { mod.Log.Once("map-reveal-client", "Map: only the host reveals addresses for everyone (run it with Run.Authority)."); return false; }
            if (!GameState.WorldReady || !address.IsValid) return false;
            var lv = Math.Clamp((int)level, 1, 2);
            // The reveal is saved under the address id as a decimal string; ApplyRevealed parses
            // it back.
            var key = address.Id.ToString();
            _slot.Update(m =>
            {
                if (m.R.TryGetValue(key, out var known) && known >= lv) return m;     // nothing new learned: no add, no sync
                // At 4000 saved reveals new addresses are refused, but known ones can still be
                // raised. The call returns true either way.
                if (m.R.Count < MaxRevealed || m.R.ContainsKey(key)) m.R[key] = lv;
                return m;
            });
            return true;
        }

        // Walk the saved reveals; _revealed is what this machine has already shown, so only new or higher levels are applied.
        private static void ApplyRevealed(MapDto m)
        {
            if (m.R == null) return;
            var n = 0;
            foreach (var kv in m.R)
            {
                // Entries past the 4000th are not applied.
                if (++n > MaxRevealed) return;
                // Keys that don't parse, and ids of 0 or less, are skipped.
                if (!int.TryParse(kv.Key, out var id) || id <= 0) continue;
                var lv = Math.Clamp(kv.Value, 1, 2);
                if (_revealed.TryGetValue(id, out var had) && had >= lv) continue;
                // Sync runs on the main thread, so Reveal acts immediately; only a successful
                // reveal is remembered, and a failed one is tried again on the next Sync.
                if (Reveal(new AddressRef(id), (MapKnowledge)lv)) _revealed[id] = lv;
            }
        }

        /// <summary>
        /// Out-of-range levels from the game are clamped into 0..2 before the cast.
        /// </summary>
        private static MapKnowledge Level(int level) => (MapKnowledge)Math.Clamp(level, 0, 2);

        // Known for the most-explored room in the address.
        internal static MapKnowledge Knowledge(AddressRef address)
        {
            if (!GameState.WorldReady || !MainThreadQueue.IsMain) return MapKnowledge.Unknown;
            try
            {
                var na = address.Native;
                if (na == null) return MapKnowledge.Unknown;
                // Starts at 0; rooms with negative levels can't lower it, so an address without
                // rooms reports level 0.
                var lv = 0;
                foreach (var r in ((NewGameLocation)na).rooms)
                    if (r != null && r.explorationLevel > lv) lv = r.explorationLevel;
                return Level(lv);
            }
            catch { return MapKnowledge.Unknown; }
        }

        internal static MapKnowledge Knowledge(RoomRef room)
        {
            if (!GameState.WorldReady || !MainThreadQueue.IsMain) return MapKnowledge.Unknown;
            try { var r = room.Native; return r != null ? Level(r.explorationLevel) : MapKnowledge.Unknown; } catch { return MapKnowledge.Unknown; }
        }

        // Every address that is known at least a little.
        internal static List<AddressRef> Discovered()
        {
            var r = new List<AddressRef>();
            // Knowledge reports Unknown off the main thread or before the world is ready, so the
            // list is then empty.
            foreach (var na in WorldCache.Addresses)
            {
                var a = AddressRef.From(na);
                if (Knowledge(a) != MapKnowledge.Unknown) r.Add(a);
            }
            return r;
        }
    }
}
