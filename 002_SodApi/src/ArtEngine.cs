using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO;
using System.Globalization;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Il2Cpp = Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using Il2CppObject = Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase;

namespace SodApi
{
    /// <summary>
    /// Picture frames start in the citizens' flats, galleries and shops: they spin the game's own upright
    /// <c>ArtPreset</c> over their furniture spot and draw whatever is in the spot's save slot. Mods add their
    /// own pictures the same way, from a PNG next to the dll.
    /// </summary>
    /// <remarks>
    /// A picture is three things the game already has a name for: a repeating material with the texture, the
    /// preset that hangs it, and the orientation that says which frame fits. So declaring one copies all
    /// three from a game picture of that orientation, takes the texture from the PNG, and registers the
    /// preset in <c>Toolbox.allArt</c>.
    /// Copying the game's own material keeps its shading and reflection settings.
    ///
    /// What a hung picture is recorded as lives under <c>art.spots</c>: furniture id → the art's key, so a
    /// replaced frame stays replaced and tells the store it is taken. A game picture named in a declaration's
    /// replace list shows the declared texture while the declaration is live, and gets its own back after.
    /// </remarks>
    internal static partial class ArtEngine
    {
        /// <summary>Furniture id multiplier per room, the same arithmetic <c>WorldOps.Isolate</c> uses.</summary>
        internal const int IdPerRoom = 10000;

        /// <summary>The URP/HDRP property the picture goes in.</summary>
        private const string Tex = "_BaseColorMap";
        /// <summary>
        /// Limits on what a mod may load or store: the PNG is capped at 16 MB on disk and 4096
        /// pixels per side, the save holds at most 2000 hung spots, and painted text keeps at most
        /// 120 characters.
        /// </summary>
        private const long MaxFile = 16L * 1024 * 1024;
        private const int MaxSide = 4096;
        private const int MaxSpots = 2000;
        private const int MaxText = 120;

        /// <summary>
        /// Keys are "modId/artId" compared case-insensitively, so "Mod/Cat" and "mod/cat" are the
        /// same declaration.
        /// </summary>
        private static readonly Dictionary<string, ArtPiece> _pieces = new Dictionary<string, ArtPiece>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Furniture id → the preset the spot wore before our art replaced it. The value may be
        /// null when the spot had nothing. Only the first replacement of a spot records here.
        /// </summary>
        private static readonly Dictionary<int, ArtPreset> _orig = new Dictionary<int, ArtPreset>();

        /// <summary>Game preset pointer → (preset, the material the game had on it, its scale).</summary>
        private static readonly Dictionary<IntPtr, (ArtPreset P, Material Mat, float Scale)> _replaced
            = new Dictionary<IntPtr, (ArtPreset, Material, float)>();

        private static SaveSlot<Dictionary<string, string>> _slot;
        private static System.Reflection.MethodInfo _create;
        private static Type _decal;
        private static bool _decalSearched;
        private static IntPtr _box;
        /// <summary>
        /// Volatile, so a value set by Declare on another thread is seen by the thread that reads
        /// it.
        /// </summary>
        private static volatile bool _pending;
        internal static bool Ready;

        // ------------------------------------------------------------------ lifecycle

        internal static void Init()
        {
            _slot = Kit.Self.Save.Slot("art.spots", () => new Dictionary<string, string>());
            // Any change to the saved map re-runs the reconcile, so hanging, resetting or loading
            // a save takes effect at once.
            _slot.Changed.Subscribe(Kit.Self, _ => { ApplySpots(); });

            Sod.Game.MainMenuReady.Once(Kit.Self, _ => Register());
            Sod.Game.WorldReady.Subscribe(Kit.Self, _ => ApplySpots());
            // The ids in _orig belong to the world that is going away; keeping them would restore
            // presets onto spots in the next world.
            Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => _orig.Clear());
            // Turning a mod on or off changes which declarations are live, so both replaced
            // presets and hung spots are reconciled again.
            Sod.Session.ModsChangedEvent.Subscribe(Kit.Self, _ => { ApplyReplacements(); ApplySpots(); });
            Kit.Self.Ticks.Every(1.0, "Art", Register);
        }

        // ------------------------------------------------------------------ declaring

        internal static ArtPiece Declare(ModContext mod, string id, string png, Action<ArtBuilder> configure)
        {
            // The id ends up in saved keys, so only characters that survive that storage are
            // allowed.
            foreach (var ch in id)
                if (!(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch == '.'))
                    throw new ArgumentException("Art id '" + id + "': use letters, digits, '-', '_' and '.' only "
                        + "(cities store it under this id).", nameof(id));
            // The path must end in .png and stay inside the mod's own folder.
            if (string.IsNullOrWhiteSpace(png)
                || !png.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                || !ModelCache.IsContained(mod, png))
                throw new ArgumentException($"Art '{id}': '{png}' must be a .png file inside the mod's folder, "
                    + "given by a relative path.", nameof(png));

            string key = mod.Id + "/" + id;
            // Declaring the same id twice returns the first piece; the second configure callback
            // never runs.
            lock (_pieces) if (_pieces.TryGetValue(key, out var existing)) return existing;
            var a = new ArtPiece(mod, id, png.Trim());
            // The configure callback runs outside the lock, before the piece is published, so
            // other readers never see a half-configured piece.
            configure?.Invoke(new ArtBuilder(a));
            lock (_pieces) _pieces[key] = a;
            _pending = true;
            return a;
        }

        internal static ArtPiece Find(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            lock (_pieces) return _pieces.TryGetValue(key, out var a) ? a : null;
        }

        internal static List<ArtPiece> All() { lock (_pieces) return new List<ArtPiece>(_pieces.Values); }

        /// <summary>A declaration lives only while its mod is on (session) and not disabled (save).</summary>
        private static bool Live(ArtPiece a)
            => a != null && !a.Mod.IsDisabled && !a.Mod.IsSessionOff && IsLive(a);

        // ------------------------------------------------------------------ the game's own catalogue

        /// <summary>The game's texture on a preset, or null.</summary>
        internal static Texture TextureOf(ArtPreset p)
        {
            try
            {
                var m = p.material;
                return m != null && m.HasProperty(Tex) ? m.GetTexture(Tex) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Every picture `Toolbox.allArt` ships with, ours excluded, in the game's own order. Read on the
        /// game's thread only; elsewhere the list comes back empty.
        /// </summary>
        internal static List<ArtInfo> GameArt()
        {
            var list = new List<ArtInfo>();
            if (!MainThreadQueue.IsMain) return list;
            try
            {
                var all = Toolbox.Instance?.allArt;
                if (all == null) return list;
                for (int i = 0; i < all.Count; i++)
                {
                    var p = all[i];
                    // Presets whose names start with "sodapi." are excluded, so the list holds
                    // only the game's own art.
                    if (p == null || p.name.StartsWith("sodapi.", StringComparison.Ordinal)) continue;
                    list.Add(new ArtInfo(p));
                }
            }
            catch { }
            return list;
        }

        // ------------------------------------------------------------------ injection

        /// <summary>
        /// Adds declared pictures the live Toolbox does not have yet, once it lists the game's
        /// own art. A new Toolbox gets every picture again; a failed picture is not retried.
        /// </summary>
        private static void Register()
        {
            if (!MainThreadQueue.IsMain) return;
            var tb = Toolbox.Instance;
            if (tb == null || tb.allArt == null || tb.allArt.Count == 0) return;
            if (tb.Pointer != _box) { _box = tb.Pointer; _pending = true; }
            if (!_pending) return;
            _pending = false;
            int added = 0;
            foreach (var a in All())
            {
                if (a.Failed || a.RegisteredIn == tb.Pointer) continue;
                try { Add(tb, a); if (a.RegisteredIn == tb.Pointer) added++; }
                catch (Exception e) { a.Failed = true; a.Mod.Log.Error($"Art '{a.Id}' could not be added to the game: {Guard.Unwrap(e).Message}"); }
            }
            Ready = true;
            if (added == 0) return;
            ApplyReplacements();
            Kit.Log?.LogInfo($"Art: {added} picture(s) added to the game.");
        }

        /// <summary>Whether the picture's preset is in the Toolbox that is live now.</summary>
        internal static bool IsLive(ArtPiece a)
        {
            var tb = Toolbox.Instance;
            return a != null && a.GamePreset != null && tb != null && a.RegisteredIn == tb.Pointer;
        }

        /// <summary>Put a declared picture into the game's catalogue, building its preset on first use.</summary>
        private static void Add(Toolbox tb, ArtPiece a)
        {
            // The preset is looked up by name first, so it is built once and reused if the
            // catalogue is injected again.
            var p = PresetIndex.Get<ArtPreset>(a.PresetName);
            if (p == null)
            {
                var tex = LoadTexture(a);
                if (tex == null) { a.Failed = true; return; }

                var o = a.OrientationValue ?? Auto(tex.width, tex.height);
                var baseP = BaseFor(tb, o);
                if (baseP == null)
                {
                    a.Failed = true;
                    a.Mod.Log.Once("art-base:" + a.Id,
                        $"Art '{a.Id}': the game has no art of orientation {o} to copy; it is not added.", LogLevel.Error);
                    return;
                }

                // A material of its own, copied from the game's: the mod writes the texture through it, so
                // the game's pictures are never touched.
                var mat = UnityEngine.Object.Instantiate(baseP.material);
                mat.name = a.PresetName;
                // DontUnloadUnusedAsset keeps the material when Unity unloads unused assets, even
                // while nothing in the scene shows it.
                mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
                mat.SetTexture(Tex, tex);
                // Also set _MainTex when the shader has one, so both texture slots show the same
                // image.
                if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);

                p = UnityEngine.Object.Instantiate(baseP);
                p.name = a.PresetName;
                p.presetName = a.PresetName;
                p.hideFlags = HideFlags.DontUnloadUnusedAsset;
                p.disable = false;
                p.material = mat;
                p.texturePreview = tex;
                var list = new Il2CppSystem.Collections.Generic.List<ArtPreset.ArtOrientation>();
                list.Add(o);
                p.orientationCompatibility = list;
                // The copied scale is per the original texture's pixels; keep the size if the image changed,
                // unless WidthMeters asked for a size outright.
                var baseTex = TextureOf(baseP);
                // Keeps the physical width of the copied picture. For example, a base texture 512
                // px wide at 0.002 is 1.024 m; a 1024 px image then gets 512 × 0.002 / 1024 =
                // 0.001, which is still 1.024 m.
                var scale = baseTex != null ? baseTex.width * baseP.pixelScaleMultiplier / tex.width : baseP.pixelScaleMultiplier;
                // WidthMeters sets the size outright: 1.5 m over a 750 px image gives 0.002 per
                // pixel.
                p.pixelScaleMultiplier = a.WidthMeters > 0 ? a.WidthMeters / tex.width : scale;
                p.allowInResidential = a.Residential;
                p.allowInCommerical = a.Commercial;
                p.allowInLobby = a.Lobby;
                p.allowOnStreet = a.Street;
                p.basePriority = a.PriorityValue;
                p.minimumWealth = a.MinWealth;
                p.maximumWealth = a.MaxWealth;
                p.modernity = a.Modernity;
                p.cleanness = a.Cleanness;
                p.loudness = a.Loudness;
                p.emotive = a.Emotive;
                // Copied traits would hide it for anyone the trait chart doesn't favour; a mod's art declares
                // its audience through Wealth and the personality flags instead.
                p.mustRequireTraitFromBelow = false;
                p.traitModifiers = new Il2CppSystem.Collections.Generic.List<ArtPreset.ArtPreference>();
                p.useDynamicText = false;

                PresetInject.Add(tb, p, tb.allArt);
                // Art kept out of the pool stays registered and can be hung by a mod, but it is no
                // longer in allArt for the game to choose from.
                if (!a.InPool) Remove(tb.allArt, p);

                a.Width = tex.width;
                a.Height = tex.height;
                a.Orientation = o;
            }

            a.GamePreset = p;
            a.RegisteredIn = tb.Pointer;
        }

        private static void Remove(Il2CppSystem.Collections.Generic.List<ArtPreset> list, ArtPreset p)
        {
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var e = list[i];
                // Entries are matched by native pointer, not by wrapper. Walking backwards keeps
                // indices valid while removing.
                if (e != null && e.Pointer == p.Pointer) list.RemoveAt(i);
            }
        }

        // ------------------------------------------------------------------ the picture

        private static Texture2D LoadTexture(ArtPiece a)
        {
            try
            {
                var path = Path.Combine(a.Mod.PluginDir, a.File);
                var fi = new FileInfo(path);
                if (!fi.Exists)
                { a.Mod.Log.Once("art-file:" + a.Id, $"Art '{a.Id}': the file '{a.File}' was not found next to the mod.", LogLevel.Error); return null; }
                if (fi.Length > MaxFile)
                { a.Mod.Log.Once("art-big:" + a.Id, $"Art '{a.Id}': the file is over {MaxFile / 1048576L} MB.", LogLevel.Error); return null; }

                var bytes = File.ReadAllBytes(path);
                // A 2×2 placeholder; LoadImage resizes it to the PNG. It has mipmaps and is not
                // linear, so colours are treated as sRGB.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
                if (!ImageConversion.LoadImage(tex, bytes, false))
                { a.Mod.Log.Once("art-png:" + a.Id, $"Art '{a.Id}': '{a.File}' is not a readable PNG.", LogLevel.Error); return null; }
                // The size is only known after decoding, so the oversized texture has to be
                // destroyed here.
                if (tex.width > MaxSide || tex.height > MaxSide)
                {
                    UnityEngine.Object.Destroy(tex);
                    a.Mod.Log.Once("art-side:" + a.Id, $"Art '{a.Id}': the image is larger than {MaxSide} pixels.", LogLevel.Error);
                    return null;
                }

                tex.name = a.PresetName;
                // Clamp stops the opposite edge from bleeding into the frame's border.
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.anisoLevel = 4;
                tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // Builds the mipmaps and keeps the pixels readable on the CPU.
                tex.Apply(true, false);
                return tex;
            }
            catch (Exception e) { a.Mod.Log.Warning("Art '" + a.Id + "': " + Guard.Unwrap(e).Message); return null; }
        }

        /// <summary>Square-ish → picture, tall → portrait, wide → landscape, matching how the game names them.</summary>
        private static ArtPreset.ArtOrientation Auto(int w, int h)
        {
            // Math.Max guards a zero height. Examples: 1920×1080 gives a ratio of 1.78, so
            // landscape; 600×800 gives 0.75, so portrait; 1000×1000 gives 1.0, so picture.
            float r = (float)w / Math.Max(1, h);
            if (r > 1.2f) return ArtPreset.ArtOrientation.landscape;
            if (r < 0.84f) return ArtPreset.ArtOrientation.portrait;
            return ArtPreset.ArtOrientation.picture;
        }

        /// <summary>The first game picture of this orientation with a material and a texture.</summary>
        private static ArtPreset BaseFor(Toolbox tb, ArtPreset.ArtOrientation o)
        {
            var all = tb.allArt;
            for (int i = 0; i < all.Count; i++)
            {
                var p = all[i];
                // Presets that draw dynamic text are never used as a base, nor are ones without a
                // texture.
                if (p == null || p.useDynamicText) continue;
                if (p.name.StartsWith("sodapi.", StringComparison.Ordinal)) continue; // never copy our own
                if (TextureOf(p) == null) continue;
                var list = p.orientationCompatibility;
                for (int j = 0; list != null && j < list.Count; j++)
                    if (list[j] == o) return p;
            }
            return null;
        }

        // ------------------------------------------------------------------ replaced game pictures

        private static void ApplyReplacements()
        {
            if (!MainThreadQueue.IsMain) return;
            var want = new Dictionary<IntPtr, ArtPiece>();
            foreach (var a in All())
            {
                if (a.ReplaceList.Count == 0 || !IsLive(a)) continue;
                foreach (var name in a.ReplaceList)
                {
                    var original = PresetIndex.Get<ArtPreset>(name);
                    if (original == null)
                    { a.Mod.Log.Once("art-rep:" + name, $"Art '{a.Id}': the game has no art named '{name}' (see Sod.Art.GameArt).", LogLevel.Warning); continue; }
                    if (original.useDynamicText)
                    { a.Mod.Log.Once("art-dyn:" + name, $"Art '{a.Id}': '{name}' draws a password on itself and can't be replaced.", LogLevel.Warning); continue; }
                    // The game's own material and scale are recorded only the first time. A later
                    // pass would otherwise record a mod's material as the original.
                    if (!_replaced.ContainsKey(original.Pointer))
                        _replaced[original.Pointer] = (original, original.material, original.pixelScaleMultiplier);
                    // Disabled or session-off mods still get their targets recorded, so the loop
                    // below hands those targets their own material back.
                    if (Live(a)) want[original.Pointer] = a;
                }
            }
            // Every preset ever replaced is visited: wanted ones wear the mod's material, all
            // others get back what they had.
            foreach (var kv in _replaced)
            {
                var (p, mat, scale) = kv.Value;
                if (want.TryGetValue(kv.Key, out var pic))
                {
                    p.material = pic.GamePreset.material;
                    var tx = TextureOf(pic.GamePreset);
                    var src = mat.HasProperty(Tex) ? mat.GetTexture(Tex) : null;
                    // Keeps the game's physical size. For example, an original 1024 px at 0.001 is
                    // 1.024 m; a 512 px replacement becomes 1024 × 0.001 / 512 = 0.002.
                    p.pixelScaleMultiplier = tx != null && src != null ? src.width * scale / tx.width : scale;
                }
                else
                {
                    p.material = mat;
                    p.pixelScaleMultiplier = scale;
                }
            }
        }

        // ------------------------------------------------------------------ placed pictures

        /// <summary>A furniture spot by its global id, wherever its room lives: rooms are laid out 10000 apart.</summary>
        private static FurnitureLocation FindFurniture(int id)
        {
            // For example, id 1230045 lives in room 123.
            var room = Lookup.RoomById(id / IdPerRoom);
            var l = room != null ? room.individualFurniture : null;
            if (l == null) return null;
            for (int i = 0; i < l.Count; i++)
            {
                var f = l[i];
                if (f != null && f.id == id) return f;
            }
            return null;
        }

        private static bool IsSpot(FurnitureLocation f)
        {
            try { return f != null && f.furniture != null && f.furniture.isArt; }
            catch { return false; }
        }

        private static List<FurnitureLocation> SpotsIn(NewGameLocation loc)
        {
            var list = new List<FurnitureLocation>();
            var rooms = loc != null ? loc.rooms : null;
            for (int i = 0; rooms != null && i < rooms.Count; i++)
            {
                var fl = rooms[i] != null ? rooms[i].individualFurniture : null;
                for (int k = 0; fl != null && k < fl.Count; k++)
                    if (IsSpot(fl[k])) list.Add(fl[k]);
            }
            return list;
        }

        private static string KeyAt(int id)
        {
            var map = _slot?.Value;
            // Saved keys are furniture ids written as decimal strings.
            return map != null && map.TryGetValue(id.ToString(), out var key) ? key : null;
        }

        internal static List<ArtSpot> Spots(AddressRef address)
        {
            var list = new List<ArtSpot>();
            if (!MainThreadQueue.IsMain || !GameState.WorldReady) return list;
            try { foreach (var f in SpotsIn(address.Native)) list.Add(new ArtSpot(f, KeyAt(f.id))); }
            catch (Exception e) { Kit.Self.Log.Once("art-spots", "Art: the spots could not be read: " + Guard.Unwrap(e).Message, LogLevel.Warning); }
            return list;
        }

        internal static int HangIn(ArtPiece a, AddressRef address, int count)
        {
            if (count <= 0 || !WorldOps.Writable(a.Mod, "ArtPiece.HangIn")) return 0;
            if (!Live(a)) return 0;

            var free = new List<FurnitureLocation>();
            foreach (var f in SpotsIn(address.Native))
                if (f.furniture.artOrientation == a.Orientation && KeyAt(f.id) == null) free.Add(f);
            int n = Math.Min(count, free.Count);
            // All or nothing under the cap: with 1999 saved and n = 3, nothing is hung.
            if (n == 0 || _slot.Value.Count + n > MaxSpots) return 0;

            _slot.Update(map =>
            {
                for (int i = 0; i < n; i++) // n free spots picked at random
                {
                    // The upper bound is exclusive, and the pick is removed below, so no spot is
                    // chosen twice.
                    int k = UnityEngine.Random.Range(0, free.Count);
                    map[free[k].id.ToString()] = a.Key;
                    free.RemoveAt(k);
                }
                return map;
            });
            return n;
        }

        internal static bool Hang(ArtPiece a, ArtSpot spot)
        {
            if (a == null || spot == null || !WorldOps.Writable(a.Mod, "ArtSpot.Hang")) return false;
            if (!Live(a)) return false;
            if (a.Orientation != spot.Orientation)
            { a.Mod.Log.Once("art-fit:" + a.Id, $"Art '{a.Id}' is {a.Orientation}, the spot needs {spot.Orientation}.", LogLevel.Warning); return false; }
            // At the cap a spot that already has a key can still be changed, since that does not
            // grow the map.
            if (_slot.Value.Count >= MaxSpots && KeyAt(spot.Id) == null) return false;

            _slot.Update(map => { map[spot.Id.ToString()] = a.Key; return map; });
            return true;
        }

        internal static bool Reset(ArtSpot spot)
        {
            if (spot == null || !WorldOps.Writable(Kit.Self, "ArtSpot.Reset")) return false;
            // Returns false when the spot has no saved key, so there is nothing to reset.
            if (KeyAt(spot.Id) == null) return false;
            _slot.Update(map => { map.Remove(spot.Id.ToString()); return map; });
            return true;
        }

        /// <summary>Reconcile every spot with the save: a saved key hangs, a missing or unknown one puts the game's own picture back.</summary>
        private static void ApplySpots()
        {
            if (!GameState.WorldReady || !MainThreadQueue.IsMain) return;
            var map = _slot?.Value;
            if (map == null) return;
            Register();

            // Restores run first, over a copy of the keys because Restore removes entries. A saved
            // key that is gone or no longer live gets the game's picture back.
            foreach (var id in new List<int>(_orig.Keys))
                if (!map.TryGetValue(id.ToString(), out var key) || !Live(Find(key))) Restore(id);

            foreach (var kv in map)
            {
                var a = Find(kv.Value);
                // Keys that are not numbers and pieces that are not live are skipped without
                // logging.
                if (!Live(a) || !int.TryParse(kv.Key, out int id)) continue;
                try
                {
                    var f = FindFurniture(id);
                    if (!IsSpot(f)) continue;
                    var cur = f.art;
                    // The spot already shows this art, so nothing is recorded or redrawn.
                    if (cur != null && cur.Pointer == a.GamePreset.Pointer) continue;
                    // Records only the first time, so moving a spot from one mod's art to another
                    // still restores the game's picture later.
                    if (!_orig.ContainsKey(id)) _orig[id] = cur;
                    Show(f, a.GamePreset);
                }
                catch (Exception e)
                {
                    Kit.Self.Log.Once("art-hang:" + id, $"Art: spot {id} could not be changed: {Guard.Unwrap(e).Message}", LogLevel.Warning);
                }
            }
        }

        private static void Restore(int id)
        {
            // The entry is dropped even if the restore throws, so a broken spot is not retried on
            // every pass.
            try { var f = FindFurniture(id); if (f != null) Show(f, _orig[id]); }
            catch (Exception e) { Kit.Self.Log.Once("art-restore:" + id, $"Art: spot {id} could not be restored: {Guard.Unwrap(e).Message}", LogLevel.Warning); }
            _orig.Remove(id);
        }

        /// <summary>Put a preset on a spot and wear it: the spawned frame's quad changes material, a decal changes projector.</summary>
        private static void Show(FurnitureLocation f, ArtPreset art)
        {
            f.art = art;
            // Marks the spot's art as already chosen.
            f.pickedArt = true;
            var go = f.spawnedObject;
            if (go == null || art == null) return;
            var t = go.transform;
            for (int i = 0; i < t.childCount; i++)
            {
                var child = t.GetChild(i);
                // Only the first child tagged "Art" is changed. A quad takes the material;
                // anything else is tried as a decal.
                if (!child.CompareTag("Art")) continue;
                var mr = child.GetComponent<MeshRenderer>();
                // sharedMaterial swaps the material without creating a per-renderer copy.
                if (mr != null) { mr.sharedMaterial = art.material; return; }
                ShowDecal(child, art);
                return;
            }
        }

        /// <summary>Graffiti sits on a decal projector, not a texture: point it at the new texture and resize.</summary>
        private static void ShowDecal(Transform child, ArtPreset art)
        {
            // The type search runs once; if no projector type is found, decals are never updated
            // afterwards.
            if (!_decalSearched)
            {
                _decalSearched = true;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    _decal = asm.GetType("UnityEngine.Rendering.HighDefinition.DecalProjector", false);
                    if (_decal != null) break;
                }
            }
            var comp = _decal != null ? child.GetComponent(Il2Cpp.Il2CppType.From(_decal)) : null;
            if (comp == null) return;
            var dec = Il2CppCast.To(comp, _decal);
            var tex = TextureOf(art);
            Sod.Reflect.Set(dec, "material", art.material);
            // Width and height in metres are pixels × scale, e.g. 512 × 0.002 = 1.024 m. The depth
            // is fixed at 0.13.
            if (tex != null) Sod.Reflect.Set(dec, "size", new Vector3(tex.width * art.pixelScaleMultiplier, tex.height * art.pixelScaleMultiplier, 0.13f));
        }

        // ------------------------------------------------------------------ painting on a wall

        internal static InteractableRef Paint(ArtPiece a, Vector3 position, Vector3 euler)
        {
            if (!WorldOps.Writable(a.Mod, "ArtPiece.Paint")) return default;
            if (!Live(a)) return default;
            if (a.Orientation != ArtPreset.ArtOrientation.graffiti)
            { a.Mod.Log.Once("art-paint:" + a.Id, $"Art '{a.Id}': only art declared with Orientation(ArtOrientation.graffiti) paints on a wall.", LogLevel.Warning); return default; }
            // A non-finite position is refused before anything is spawned.
            if (!float.IsFinite(position.x) || !float.IsFinite(position.y) || !float.IsFinite(position.z)) return default;
            var g = MurderMORegistry.GraffitiTemplate();
            if (g == null)
            {
                a.Mod.Log.Once("art-paint-t", "Art: no game killer style paints on walls on this build, so there is no decal to copy.", LogLevel.Warning);
                return default;
            }

            var passed = new Il2CppSystem.Collections.Generic.List<Interactable.Passed>();
            // The path value carries the preset's name, which says what the copied decal shows.
            passed.Add(new Interactable.Passed(Interactable.PassedVarType.path, 0f, a.GamePreset.name));
            var it = Create(g.preset, null, position, euler, passed);
            CoopWorld.Spawned(it);
            return InteractableRef.From(it);
        }

        /// <summary>A painting on a random free wall of a spot its address resolves to.</summary>
        internal static InteractableRef Paint(ArtPiece a, AddressRef address)
        {
            if (!WorldOps.Writable(a.Mod, "ArtPiece.Paint")) return default;
            var w = PickWall(address.Native);
            if (w == null) { a.Mod.Log.Info($"Art '{a.Id}': no free wall at {address}."); return default; }
            return Paint(a, w.node.position, w.localEulerAngles);
        }

        /// <summary>Words on a wall: text, color, size and the hand they are written in.</summary>
        internal static InteractableRef Graffiti(ModContext mod, AddressRef address, LocalizedText text, Color? color,
            float size, CitizenRef writer)
        {
            if (text == null || !WorldOps.Writable(mod, "ModArt.Graffiti")) return default;
            var g = MurderMORegistry.GraffitiTemplate();
            if (g == null)
            {
                mod.Log.Once("art-paint-t", "Art: no game killer style paints on walls on this build, so there is no paint to copy.", LogLevel.Warning);
                return default;
            }
            var w = PickWall(address.Native);
            if (w == null) { mod.Log.Info($"Graffiti: no free wall at {address}."); return default; }

            try
            {
                // Text, font, size and color travel as one '|'-separated value.
                string str = (text.Resolve() ?? "").Replace('|', '/');
                if (str.Length > MaxText) str = str.Substring(0, MaxText);
                // A missing, zero, negative or non-finite size falls back to the template's. The
                // size is then rounded, e.g. 2.6 is sent as "3".
                float s = float.IsFinite(size) && size > 0 ? size : g.size;
                // The colour is six hex digits with no '#' and no alpha.
                string data = str + "|" + FontOf(writer) + "|" + ((int)Math.Round(s)).ToString(CultureInfo.InvariantCulture)
                           + "|" + ColorUtility.ToHtmlStringRGB(color ?? g.color);

                var passed = new Il2CppSystem.Collections.Generic.List<Interactable.Passed>();
                passed.Add(new Interactable.Passed(Interactable.PassedVarType.text, 0f, data));
                var it = Create(g.preset, writer.Native, w.node.position, w.localEulerAngles, passed);
                CoopWorld.Spawned(it);
                return InteractableRef.From(it);
            }
            catch (Exception e) { return WorldGuard.Fail(e, default(InteractableRef), "ModArt.Graffiti"); }
        }

        /// <summary>The writer's own hand, else the game's first handwriting.</summary>
        private static string FontOf(CitizenRef writer)
        {
            try
            {
                var h = writer.Native;
                if (h != null && h.handwriting != null) return h.handwriting.fontAsset.name;
            }
            catch { }
            // If the writer has no handwriting, the game's first font is used; if there is none,
            // the font is empty.
            try { return Toolbox.Instance.allHandwriting[0].fontAsset.name; } catch { return ""; }
        }

        private static Interactable Create(InteractablePreset preset, Human owner, Vector3 pos, Vector3 euler,
            Il2CppSystem.Collections.Generic.List<Interactable.Passed> passed)
        {
            var ic = InteractableCreator.Instance;
            if (_create == null)
                _create = Sod.Reflect.Method(typeof(InteractableCreator), "CreateWorldInteractable", "preset", "worldPos");
            if (ic == null || _create == null || preset == null) return null;
            // The argument order must match the resolved method; owner is passed in two places.
            var result = Sod.Reflect.Invoke(ic, _create, preset, owner, owner, pos, euler, passed, "");
            if (result is Interactable interactable) return interactable;
            // The result may come back as a base wrapper, so it is cast to Interactable.
            return result is Il2CppObject obj ? obj.TryCast<Interactable>() : null;
        }

        /// <summary>A random wall in the location's own rooms, on a node without tall furniture.</summary>
        private static NewWall PickWall(NewGameLocation loc)
        {
            var rooms = loc != null ? loc.rooms : null;
            var pool = new List<NewWall>();
            for (int i = 0; rooms != null && i < rooms.Count; i++)
            {
                var set = rooms[i] != null ? rooms[i].nodes : null;
                if (set == null) continue;
                var it = set.GetEnumerator();
                while (it.MoveNext())
                {
                    var node = it.Current;
                    var walls = node?.walls;
                    // Nodes holding tall furniture are skipped so the paint is not hidden behind
                    // it.
                    if (walls == null || HasTall(node)) continue;
                    for (int k = 0; k < walls.Count; k++)
                    {
                        var w = walls[k];
                        try // `preset` is only defined on walls an entrance didn't take
                        {
                            var cls = w.preset.sectionClass;
                            // Holes and cutaways are not solid wall and cannot take paint.
                            if (cls != DoorPairPreset.WallSectionClass.hole && cls != DoorPairPreset.WallSectionClass.cutaway) pool.Add(w);
                        }
                        catch { }
                    }
                }
            }
            return pool.Count > 0 ? pool[UnityEngine.Random.Range(0, pool.Count)] : null;
        }

        private static bool HasTall(NewNode n)
        {
            try
            {
                var l = n.individualFurniture;
                for (int i = 0; l != null && i < l.Count; i++)
                {
                    var fc = l[i].furnitureClasses;
                    // Only a piece's first furniture class decides whether it counts as tall.
                    if (fc != null && fc.Count > 0 && fc[0].tall) return true;
                }
            }
            catch { }
            return false;
        }
    }
}
