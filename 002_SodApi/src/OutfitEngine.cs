using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using SodApi.Net.Abstractions;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace SodApi;

/// <summary>Layered clothing. Outfits are laid OVER the game's own outfit categories: a piece
/// replaces what the citizen wore on the anchors it covers, and whatever that left bare is
/// refilled from the citizen's bed and undressed layers.
/// </summary>
internal static partial class OutfitEngine
{
    private const string Channel = "sodapi.outfits";
    private const int MaxPieces = 24;
    private const int MaxName = 128;
    /// <summary>
    /// Caps the stored records summed over all mods, and is checked only against records sent by
    /// clients.
    /// </summary>
    private const int MaxRemote = 3000;
    /// <summary>
    /// Checked before deserialising, so oversized payloads are never parsed.
    /// </summary>
    private const int MaxBytes = 8192;

    // The categories an outfit is laid into when it names none.
    private static readonly ClothesPreset.OutfitCategory[] Everyday = new[]
    {
        ClothesPreset.OutfitCategory.casual,
        ClothesPreset.OutfitCategory.work,
        ClothesPreset.OutfitCategory.smart,
        ClothesPreset.OutfitCategory.outdoorsCasual,
        ClothesPreset.OutfitCategory.outdoorsWork,
        ClothesPreset.OutfitCategory.outdoorsSmart,
    };

    private static SaveSlot<Dictionary<string, Dictionary<string, OutfitDto>>>? _slot;

    // What was applied to one body, and the pieces the game had built for it.
    private sealed class Body
    {
        public nint Ptr;
        public nint Mark;
        public string? Sig;
        public Dictionary<int, List<CitizenOutfitController.OutfitClothes>> Snap = null!;
    }

    private static readonly Dictionary<string, Body> _bodies = new(StringComparer.Ordinal);
    // Enforced per sender.
    private static readonly Dictionary<ushort, (double at, int count)> _rate
        = new Dictionary<ushort, (double at, int count)>();
    private static Dictionary<string, OutfitDto> _merged = new(StringComparer.Ordinal);

    private static Color Neutral => new(0.30f, 0.30f, 0.35f, 1f);

    internal static void Init()
    {
        // Outfits are kept in the session save; any change re-applies them.
        _slot = Kit.Self.Save.Slot("outfits", () => new Dictionary<string, Dictionary<string, OutfitDto>>(), 1);
        _slot.Changed.Subscribe(Kit.Self, _ =>
        {
            if (GameState.WorldReady) ApplyAll();
        });
        KitChannels.On(Channel, OnReceive, Kit.Self);
        Sod.Game.WorldReady.Subscribe(Kit.Self, _ => ApplyAll());
        Sod.Session.ModsChangedEvent.Subscribe(Kit.Self, _ =>
        {
            if (GameState.WorldReady) ApplyAll();
        });
        // The map and cache do not survive a world; stale body references must not either.
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ =>
        {
            _bodies.Clear();
            _merged = new(StringComparer.Ordinal);
        });
        // Player outfits are re-applied every couple of seconds.
        Kit.Self.Ticks.Every(2.0, "Outfits", Tick);
    }

    // ---------------------------------------------------------------- catalog

    internal static bool Loaded
    {
        get
        {
            // Any exception while reading the dictionary counts as not loaded.
            try { var d = Toolbox.Instance?.clothesDictionary; return d != null && d.Count > 0; }
            catch { return false; }
        }
    }

    internal static List<T> Copy<T>(Il2CppSystem.Collections.Generic.List<T>? list)
    {
        var r = new List<T>();
        if (list != null) for (int i = 0; i < list.Count; i++) r.Add(list[i]);
        return r;
    }

    /// <summary>Exact lookup first, case-folded fallback. Null when not loaded or off the main thread.</summary>
    internal static ClothesPreset? Preset(string name)
    {
        if (string.IsNullOrEmpty(name) || !MainThreadQueue.IsMain) return null;
        var d = Toolbox.Instance?.clothesDictionary;
        if (d == null) return null;
        if (d.TryGetValue(name, out var v) && v != null) return v;
        // The case-folded scan is linear. It returns the first match in dictionary order when keys
        // differ only by case, and it also runs when the exact key maps to null.
        foreach (var kv in d) if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
        return null;
    }

    internal static List<ClothesInfo> All()
    {
        var r = new List<ClothesInfo>();
        if (!MainThreadQueue.IsMain) return r;
        var all = Toolbox.Instance?.allClothes;
        if (all != null) for (int i = 0; i < all.Count; i++) if (all[i] != null) r.Add(new ClothesInfo(all[i]));
        r.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        return r;
    }

    /// <summary>The occupations that have a work outfit, sorted.</summary>
    internal static List<string> Uniforms()
    {
        var r = new List<string>();
        if (!MainThreadQueue.IsMain) return r;
        foreach (var o in PresetIndex.All<OccupationPreset>())
            if (o != null && o.workOutfit != null && o.workOutfit.Count > 0) r.Add(((UnityEngine.Object)o).name);
        r.Sort(StringComparer.Ordinal);
        return r;
    }

    internal static List<ClothesInfo> UniformOf(string occupation)
    {
        var r = new List<ClothesInfo>();
        var o = MainThreadQueue.IsMain ? PresetIndex.Get<OccupationPreset>(occupation) : null;
        var w = o?.workOutfit;
        if (w != null) for (int i = 0; i < w.Count; i++) if (w[i] != null) r.Add(new ClothesInfo(w[i]));
        return r;
    }

    // ---------------------------------------------------------------- fit

    private static Human.Gender GenderOf(Human h)
    {
        var g = h.gender;
        // Non-binary folds to female or male by gender scale.
        return g == Human.Gender.nonBinary ? (h.genderScale < 0.5f ? Human.Gender.female : Human.Gender.male) : g;
    }

    internal static bool Fits(ClothesPreset p, Human h)
    {
        var d = h.descriptors;
        return p.suitableForGenders.Contains(GenderOf(h))
            && (d == null || p.suitableForBuilds.Contains(d.build));
    }

    // ---------------------------------------------------------------- pieces on the wire

    private sealed class Msg
    {
        public string M { get; set; } = "";   // the sender's mod id
        public int C { get; set; }             // 0 = the sender's own player
        public OutfitDto? E { get; set; }
    }

    internal sealed class OutfitDto
    {
        public List<PieceDto> P { get; set; } = new();
        public int[]? Ca { get; set; }        // null = the everyday categories
    }

    internal sealed class PieceDto
    {
        public string N { get; set; } = "";
        public uint[] C { get; set; } = new uint[4];   // base, colour1-3, packed RGBA8
    }

    // Bytes round, and NaN reads as 0.
    private static uint Pack(Color c)
    {
        // Red goes in the top byte and alpha in the bottom. E.g. (1, 0.5, 0, 1) packs to
        // 0xFF8000FF, since 0.5 * 255 = 127.5 rounds to the even 128. Unpacking gives 128 / 255 ≈
        // 0.502, so a colour does not round-trip exactly.
        return (B(c.r) << 24) | (B(c.g) << 16) | (B(c.b) << 8) | B(c.a);
    }
    /// <summary>
    /// NaN must be caught before the cast, because Math.Clamp passes NaN through and converting NaN
    /// to uint has no defined value.
    /// </summary>
    private static uint B(float v) => float.IsNaN(v) ? 0u : (uint)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
    private static Color Unpack(uint u) => new(((u >> 24) & 0xFF) / 255f, ((u >> 16) & 0xFF) / 255f,
                                               ((u >> 8) & 0xFF) / 255f, (u & 0xFF) / 255f);

    /// <summary>The colour for one slot, decided here on the sender's machine so every client
    /// paints the same pixels.</summary>
    private static Color Tone(Human h, ClothesPreset p, ClothesPreset.ClothingColourSource src,
        Il2CppSystem.Collections.Generic.List<ColourPalettePreset>? palettes, int slot, Color? tint)
    {
        switch (src)
        {
            case ClothesPreset.ClothingColourSource.NoneSelected: return Color.clear;
            case ClothesPreset.ClothingColourSource.NoColourChange: return Color.white;
            case ClothesPreset.ClothingColourSource.SkinColour: return h.descriptors?.skinColour ?? Neutral;
            case ClothesPreset.ClothingColourSource.HairColour: return h.descriptors?.hairColour ?? Neutral;
        }
        // A given tint wins over every other source.
        if (tint.HasValue) return tint.Value;
        // With no employer this falls through to the palette pick.
        if (src == ClothesPreset.ClothingColourSource.EmployerColour)
        {
            var emp = h.job?.employer;
            if (emp != null) return emp.uniformColour;
        }
        // Someone's pick is deterministic from their own data, never the clock: the same
        // person wears the same palette yesterday, today and on another machine.
        int seed = PresetInject.Hash(h.humanID + "|" + ((UnityEngine.Object)p).name + "|" + slot.ToString());
        if (palettes != null) for (int i = 0; i < palettes.Count; i++)
        {
            // Walks the palettes from the seed's position, wrapping round, until one holds
            // colours; the long sum keeps seed + i from overflowing int when seed is near
            // int.MaxValue.
            var pal = palettes[(int)(((long)seed + i) % palettes.Count)];
            var cs = pal?.colours;
            if (cs != null && cs.Count > 0) return cs[seed % cs.Count].colour;
        }
        // Reached when no palette is given or none holds a colour.
        return Neutral;
    }

    private static PieceDto Piece(Human h, ClothesPreset p, Color? tint) => new()
    {
        N = ((UnityEngine.Object)p).name,
        C = new[]
        {
            Pack(Tone(h, p, p.baseColourSource, p.colourBase, 0, tint)),
            Pack(Tone(h, p, p.colour1Source, p.colour1, 1, tint)),
            Pack(Tone(h, p, p.colour2Source, p.colour2, 2, tint)),
            Pack(Tone(h, p, p.colour3Source, p.colour3, 3, tint)),
        },
    };

    private static bool Ready(ModContext? mod, CitizenRef c, string what, out Human h)
    {
        h = null!;
        if (mod == null || !c.IsValid) return false;
        // Refusing is visible; silently queueing would not be.
        if (!GameState.WorldReady)
        {
            mod.Log.Once("notready:" + what, what + " was called before the world was ready; the call was ignored. Use " +
                "Sod.Game.WhenWorldReady.");
            return false;
        }
        h = c.Native;
        // Also false when the citizen has no live body.
        return h != null;
    }

    // ---------------------------------------------------------------- write

    /// <summary>Lays the given pieces onto the citizen. <paramref name="only"/> limits WHICH
    /// categories the outfit is laid into; null uses the everyday categories.</summary>
    internal static bool Wear(ModContext? mod, CitizenRef c, IEnumerable<string>? clothes,
        Color? tint, ClothesPreset.OutfitCategory[]? only)
    {
        if (clothes == null) return false;
        var names = clothes.ToList();   // materialised BEFORE the switch: the queued closure
        if (!MainThreadQueue.IsMain)    // must not hold a reference into the caller's collection
        { MainThreadQueue.Post(mod, () => Wear(mod, c, names, tint, only)); return true; }
        if (!Ready(mod, c, "Wear", out var h)) return false;

        var e = new OutfitDto();
        foreach (var name in names)
        {
            var p = Preset(name);
            if (p == null)
            {
                mod!.Log.Once("wear:" + name, "Wear: the game has no clothing named '" + name + "' (see Sod.Outfits.All).");
                continue;
            }
            // Pieces beyond MaxPieces are dropped silently; unknown names are logged once each and
            // skipped.
            if (e.P.Count < MaxPieces) e.P.Add(Piece(h, p, tint));
        }
        // When nothing is recognised the result is false, not a take-off; only a null record
        // removes.
        if (e.P.Count == 0) return false;
        // An empty array counts as null and uses the everyday categories.
        if (only != null && only.Length > 0) e.Ca = Array.ConvertAll(only, x => (int)x);
        return Edit(mod, c, e);
    }

    /// <summary>The work uniform for an occupation, laid down as ONE outfit.</summary>
    internal static bool WearUniform(ModContext? mod, CitizenRef c, string occupation, Color? tint)
    {
        if (!MainThreadQueue.IsMain)
        { MainThreadQueue.Post(mod, () => WearUniform(mod, c, occupation, tint)); return true; }
        if (!Ready(mod, c, "WearUniform", out var h)) return false;
        var o = PresetIndex.Get<OccupationPreset>(occupation);
        if (o == null || o.workOutfit == null || o.workOutfit.Count == 0)
        { mod!.Log.Once("uniform:" + occupation, "WearUniform: '" + occupation + "' has no uniform (see Sod.Outfits.Uniforms)."); return false; }

        var e = new OutfitDto();
        foreach (var p in PickUniform(o, h)) e.P.Add(Piece(h, p, tint));
        return e.P.Count > 0 && Edit(mod, c, e);
    }

    /// <summary>The uniform's work pieces that fit the citizen, at most one per anchor and
    /// never two that overlap. Which one joins when several fit is decided by who they are,
    /// never by chance.</summary>
    private static List<ClothesPreset> PickUniform(OccupationPreset o, Human h)
    {
        var v = new List<ClothesPreset>();
        var w = o.workOutfit;
        for (int i = 0; i < w.Count; i++)
        {
            var p = w[i];
            if (p != null && p.outfitCategories.Contains(ClothesPreset.OutfitCategory.work) && Fits(p, h)) v.Add(p);
        }
        var taken = new HashSet<int>();
        var r = new List<ClothesPreset>();
        // Anchors are claimed in enum order, so a piece covering several anchors competes at the
        // first of them still free.
        foreach (CitizenOutfitController.CharacterAnchor a in System.Enum.GetValues(typeof(CitizenOutfitController.CharacterAnchor)))
        {
            if (taken.Contains((int)a)) continue;
            var cands = v.FindAll(p => Anchors(p).Contains((int)a) && !Anchors(p).Overlaps(taken));
            if (cands.Count == 0) continue;
            // The same citizen gets the same choice per anchor on every call and every machine.
            var pick = cands[PresetInject.Hash(h.humanID + "|" + ((int)a).ToString()) % cands.Count];
            r.Add(pick);
            taken.UnionWith(Anchors(pick));
        }
        return r;
    }

    /// <summary>Copies what another citizen wears under one category onto this one, with
    /// their colours.</summary>
    internal static bool WearOutfitOf(ModContext? mod, CitizenRef c, CitizenRef other,
        ClothesPreset.OutfitCategory category)
    {
        if (!MainThreadQueue.IsMain)
        { MainThreadQueue.Post(mod, () => WearOutfitOf(mod, c, other, category)); return true; }
        if (!Ready(mod, c, "WearOutfitOf", out var h)) return false;
        var b = BodyOf(other);
        var outs = b != null && b.outfitController != null ? b.outfitController.outfits : null;
        var e = new OutfitDto();
        for (int i = 0; outs != null && i < outs.Count; i++)
        {
            var o = outs[i];
            if (o == null || o.category != category) continue;
            var cl = o.clothes;
            // The 24-piece cap spans every outfit of that category together, not each one.
            for (int k = 0; k < cl.Count && e.P.Count < MaxPieces; k++)
            {
                var p = Preset(cl[k].clothes);
                // Heads, and pieces coloured by skin or hair, belong to the body they are
                // worn on and are left out.
                if (p == null || p.isHead
                    || p.baseColourSource == ClothesPreset.ClothingColourSource.SkinColour
                    || p.baseColourSource == ClothesPreset.ClothingColourSource.HairColour) continue;
                // Colours are copied as worn, not recomputed by Tone for this citizen.
                e.P.Add(new PieceDto { N = ((UnityEngine.Object)p).name,
                    C = new[] { Pack(cl[k].baseColor), Pack(cl[k].color1), Pack(cl[k].color2), Pack(cl[k].color3) } });
            }
        }
        return e.P.Count > 0 && Edit(mod, c, e);
    }

    /// <summary>A player's outfit is keyed by the player's key; a citizen's by its id.</summary>
    private static string KeyOf(CitizenRef c) =>
        c.IsPlayer ? WorkEngine.KeyOf(c.Player) : c.Id.ToString();

    /// <summary>Runs on the main thread. The authority stores the record; a client sends it to
    /// the host. <c>e == null</c> takes the outfit off.</summary>
    internal static bool Edit(ModContext? mod, CitizenRef c, OutfitDto? e)
    {
        if (mod == null || mod.IsSessionOff || !c.IsValid) return false;
        if (!MainThreadQueue.IsMain)
        { MainThreadQueue.Post(mod, () => Edit(mod, c, e)); return true; }
        if (!GameState.WorldReady) return false;
        // The authority stores directly, without Sane, the cap or the rate limit the host applies
        // to clients.
        if (Sod.Session.IsAuthority) { Store(mod.Id, KeyOf(c), e); return true; }
        // A client may only dress its own player.
        if (c.IsPlayer && !c.Player.IsLocal)
        {
            mod.Log.Once("outfit-other", "Outfits: a client can only dress its own player; dress other players on the host.");
            return false;
        }
        try
        {
            return KitChannels.Send(Channel,
                JsonSerializer.SerializeToUtf8Bytes(new Msg { M = mod.Id, C = c.IsPlayer ? 0 : c.Id, E = e }),
                Target.Host);
        }
        catch { return false; }
    }

    /// <summary>Empty records are REMOVED, never stored: an empty record applies nothing,
    /// and keeping one would grow save and wire by one entry per key.</summary>
    private static void Store(string modId, string key, OutfitDto? e) => _slot!.Update(map =>
    {
        if (!map.TryGetValue(modId, out var m)) map[modId] = m = new(StringComparer.Ordinal);
        if (e == null) m.Remove(key); else m[key] = e;
        // A mod left with no records is removed too, so the save holds no empty maps.
        if (m.Count == 0) map.Remove(modId);
        return map;
    });

    /// <summary>Host side. Every claim is re-checked.</summary>
    private static void OnReceive(PlayerRef from, byte[] data)
    {
        // The cheap checks run before the post to the main thread, so oversized payloads and
        // anything arriving at a non-host are never queued.
        if (data == null || data.Length > MaxBytes || from.IsLocal || !Sod.Session.IsHost) return;
        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, () => OnReceive(from, data)); return; }
        var now = Ticks.Now;
        // One fixed window per sender. The first message opens a 5 s window that takes at most 30
        // messages. Later messages do not slide it, and it restarts only with the first message at
        // or after 5 s. E.g. with messages from 0 s to 4 s the 31st is dropped, and one at 5.1 s
        // opens a new window with count 1.
        if (_rate.TryGetValue(from.Id, out var at) && now - at.at < 5.0)
        {
            if (at.count >= 30) return;
            _rate[from.Id] = (at.at, at.count + 1);
        }
        else _rate[from.Id] = (now, 1);
        Msg? m;
        try { m = JsonSerializer.Deserialize<Msg>(data); } catch { return; }
        if (m == null || string.IsNullOrEmpty(m.M) || m.M.Length > MaxName) return;
        if (ModRegistry.Find(m.M) == null || !GameState.WorldReady) return;
        // The sender picks their OWN player (C == 0) or an existing citizen that is not a
        // player's body.
        string key;
        // The key comes from the connection, not the message, so C == 0 can only ever name the
        // sender's own player.
        if (m.C == 0) key = WorkEngine.KeyOf(from);
        else
        {
            // Negative ids are refused, and so are player bodies, since players are keyed by
            // player key.
            var h = m.C > 0 ? Lookup.HumanById(m.C) : null;
            if (h == null || CitizenGame.IsPlayerBody(h)) return;
            key = m.C.ToString();
        }
        // Removal runs before Sane and the cap, so a client can always take an outfit off.
        if (m.E == null) { Store(m.M, key, null); return; }          // taken off
        if (!Sane(m.E)) return;
        int total = 0;
        foreach (var pair in _slot!.Value) total += pair.Value.Count;
        // The cap counts every stored record of every mod, the host's own included. Once 3000 are
        // held, a client's new record and its update to an existing key are both refused, while
        // removals above still go through.
        if (total < MaxRemote) Store(m.M, key, m.E);
    }

    private static bool Sane(OutfitDto e)
    {
        // Empty records are refused, so the wire never stores one; taking off uses a null record
        // instead.
        if (e == null || e.P == null || e.P.Count == 0 || e.P.Count > MaxPieces) return false;
        foreach (var p in e.P)
        {
            if (p == null || string.IsNullOrEmpty(p.N) || p.N.Length > MaxName || p.C == null || p.C.Length != 4) return false;
            // Unknown names are refused.
            if (Preset(p.N) == null) return false;
        }
        // Nine categories (0..8).
        if (e.Ca != null)
        {
            // Duplicates pass; with each value in 0..8, a list longer than nine could only repeat
            // entries.
            if (e.Ca.Length > 9) return false;
            foreach (var v in e.Ca) if (v < 0 || v > 8) return false;
        }
        return true;
    }

    // ---------------------------------------------------------------- broadcast

    private static Human? BodyOf(PlayerRef p)
    {
        if (!p.IsValid) return null;
        // Remote players are reached through their own Native body, the local player through the
        // model controller.
        if (!p.IsLocal) return p.Native;
        var pmc = PlayerModelController.Instance;
        return pmc != null ? pmc.playerCitizen : null;
    }
    private static Human? BodyOf(CitizenRef c) => c.IsPlayer ? BodyOf(c.Player) : c.Native;
    /// <summary>A merged record's key is a player key (never parses) or a citizen id.</summary>
    private static Human? BodyOf(string key)
        => int.TryParse(key, out var id)
            ? (Lookup.HumanById(id) is var h && h != null && !CitizenGame.IsPlayerBody(h) ? h : null)
            : BodyOf(WorkEngine.PlayerOf(key));

    private static System.IntPtr MarkOf(CitizenOutfitController oc)
    {
        var outs = oc.outfits;
        for (int i = 0; outs != null && i < outs.Count; i++)
            if (outs[i] != null && outs[i].category == ClothesPreset.OutfitCategory.casual) return outs[i].Pointer;
        return System.IntPtr.Zero;
    }

    private static void ApplyAll()
    {
        var m = new Dictionary<string, OutfitDto>(StringComparer.Ordinal);
        var s = _slot?.Value;
        if (s != null) foreach (var modId in s.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            // A mod that is off contributes nothing.
            var owner = ModRegistry.Find(modId);
            if (owner == null || owner.IsSessionOff) continue;
            // Mod ids are visited in ordinal order and a key holds one record, so the last mod id
            // in that order wins a shared key; records are not combined.
            foreach (var e in s[modId]) m[e.Key] = e.Value;   // later ids replace earlier per key
        }
        _merged = m;
        // A key that left the merged map un-dresses what was applied.
        foreach (var k in _bodies.Keys.ToList())
            if (!m.ContainsKey(k)) Undress(k);
        foreach (var e in m) Apply(e.Key, e.Value);
    }

    private static void Tick()
    {
        // Only player keys (names, never ids) are re-applied on the timer.
        if (!GameState.WorldReady) return;
        foreach (var e in _merged)
            if (!int.TryParse(e.Key, out _)) Apply(e.Key, e.Value);
    }

    /// <summary>Lays one merged record on its body. The game's own pieces are snapshotted the first
    /// time (and again when the body or its outfits are new); a changed record is laid over that
    /// snapshot, an unchanged one is left alone.</summary>
    private static void Apply(string key, OutfitDto e)
    {
        var h = BodyOf(key);
        var oc = h != null ? h.outfitController : null;
        if (oc == null || oc.outfits == null) return;
        var sig = JsonSerializer.Serialize(e);
        var mark = MarkOf(oc);
        if (!_bodies.TryGetValue(key, out var r) || r.Ptr != ((Il2CppObjectBase)h!).Pointer || r.Mark != mark)
            _bodies[key] = r = new Body { Ptr = ((Il2CppObjectBase)h!).Pointer, Mark = mark, Snap = Snapshot(oc) };
        else if (r.Sig == sig) return;
        else Rewind(oc, r);
        Dress(oc, r, e);
        r.Sig = sig;
        Reload(h);
    }

    /// <summary>Takes a record off: the body gets the game's own pieces back, if it still wears
    /// the outfits they were taken from.</summary>
    private static void Undress(string key)
    {
        if (!_bodies.TryGetValue(key, out var r)) return;
        _bodies.Remove(key);
        var h = BodyOf(key);
        var oc = h != null ? h.outfitController : null;
        if (oc == null || ((Il2CppObjectBase)h!).Pointer != r.Ptr || MarkOf(oc) != r.Mark) return;
        Rewind(oc, r);
        Reload(h);
    }

    /// <summary>Every outfit category's pieces as the game built them, keyed by category.</summary>
    private static Dictionary<int, List<CitizenOutfitController.OutfitClothes>> Snapshot(CitizenOutfitController oc)
    {
        var s = new Dictionary<int, List<CitizenOutfitController.OutfitClothes>>();
        var outs = oc.outfits;
        // Copied, not shared: Rewind clears each outfit's list and refills it from here, which
        // would empty a snapshot holding the same list.
        for (int i = 0; i < outs.Count; i++) if (outs[i] != null) s[(int)outs[i].category] = Copy(outs[i].clothes);
        return s;
    }

    /// <summary>Replaces each snapshotted category's pieces in place. Does NOT reload.</summary>
    private static void Rewind(CitizenOutfitController oc, Body r)
    {
        var outs = oc.outfits;
        for (int i = 0; i < outs.Count; i++)
        {
            var o = outs[i];
            if (o == null || !r.Snap.TryGetValue((int)o.category, out var want)) continue;
            o.clothes.Clear();
            foreach (var cl in want) o.clothes.Add(cl);
        }
    }

    /// <summary>The anchors a garment covers.</summary>
    private static HashSet<int> Anchors(ClothesPreset p)
    {
        var s = new HashSet<int>();
        var l = p.covers;
        for (int i = 0; l != null && i < l.Count; i++) s.Add((int)l[i]);
        return s;
    }

    /// <summary>Lays the outfit's pieces into the chosen categories (or the everyday ones).</summary>
    private static void Dress(CitizenOutfitController oc, Body r, OutfitDto e)
    {
        var pieces = new List<(ClothesPreset p, PieceDto d)>();
        var covered = new HashSet<int>();
        foreach (var d in e.P)
        {
            var p = Preset(d.N);
            if (p == null) continue;
            pieces.Add((p, d));
            covered.UnionWith(Anchors(p));
        }
        var outs = oc.outfits;
        for (int i = 0; i < outs.Count; i++)
        {
            var o = outs[i];
            if (o == null) continue;
            int cat = (int)o.category;
            // A category list replaces the everyday set entirely and may name bed or undressed.
            bool want = e.Ca != null ? Array.IndexOf(e.Ca, cat) >= 0 : Array.IndexOf(Everyday, o.category) >= 0;
            if (want) Overlay(o, pieces, covered, r);
        }
    }

    /// <summary>Strips every piece of the layer that covers any anchor the outfit covers,
    /// puts the outfit's pieces in front, and refills the anchors the stripped pieces
    /// covered that the outfit does not.</summary>
    private static void Overlay(CitizenOutfitController.Outfit o,
        List<(ClothesPreset p, PieceDto d)> pieces, HashSet<int> covered, Body r)
    {
        var lost = new HashSet<int>();
        // Runs backwards so RemoveAt does not shift entries not yet visited. Pieces the game does
        // not know, or that cover no anchor, stay.
        for (int k = o.clothes.Count - 1; k >= 0; k--)
        {
            var p = Preset(o.clothes[k].clothes);
            if (p == null) continue;
            var anchors = Anchors(p);
            if (!anchors.Overlaps(covered)) continue;
            lost.UnionWith(anchors);
            o.clothes.RemoveAt(k);
        }
        // Anchors the outfit itself covers are not bare.
        lost.ExceptWith(covered);
        // Inserting in reverse at index 0 keeps the outfit's pieces at the front in their given
        // order.
        for (int i = pieces.Count - 1; i >= 0; i--) o.clothes.Insert(0, New(pieces[i].p, pieces[i].d));
        if (lost.Count > 0) Fill(o, lost, covered, r);
    }

    /// <summary>Refills what the removal left bare from the bed and undressed layers, taking
    /// only pieces that cover something lost and nothing already covered.</summary>
    private static void Fill(CitizenOutfitController.Outfit o, HashSet<int> lost, HashSet<int> covered, Body r)
    {
        // Seeded with the outfit's anchors, so a donor piece never overlaps the outfit or an
        // earlier donor. Bed is tried before undressed.
        var done = new HashSet<int>(covered);
        var donors = new[] { ClothesPreset.OutfitCategory.bed, ClothesPreset.OutfitCategory.undressed };
        foreach (var cat in donors)
        {
            // Donors come from the snapshot, the pieces the game built, not from the current lists
            // that may already hold overlaid pieces.
            if (!r.Snap.TryGetValue((int)cat, out var src)) continue;
            foreach (var cl in src)
            {
                if (lost.Count == 0) return;
                var p = Preset(cl.clothes);
                if (p == null) continue;
                var anchors = Anchors(p);
                if (!anchors.Overlaps(lost) || anchors.Overlaps(done)) continue;
                o.clothes.Add(Clone(cl));
                done.UnionWith(anchors);
                lost.ExceptWith(anchors);
            }
        }
    }

    private static CitizenOutfitController.OutfitClothes New(ClothesPreset p, PieceDto d)
    {
        var o = new CitizenOutfitController.OutfitClothes { clothes = ((UnityEngine.Object)p).name };
        var t = p.tags;
        for (int i = 0; t != null && i < t.Count; i++) o.tags.Add(t[i]);
        o.rank = p.priority;
        o.baseColor = Unpack(d.C[0]); o.color1 = Unpack(d.C[1]); o.color2 = Unpack(d.C[2]); o.color3 = Unpack(d.C[3]);
        return o;
    }

    private static CitizenOutfitController.OutfitClothes Clone(CitizenOutfitController.OutfitClothes s)
    {
        var o = new CitizenOutfitController.OutfitClothes { clothes = s.clothes };
        var t = s.tags;
        for (int i = 0; t != null && i < t.Count; i++) o.tags.Add(t[i]);
        o.rank = s.rank;
        o.baseColor = s.baseColor; o.color1 = s.color1; o.color2 = s.color2; o.color3 = s.color3;
        // Set only on refilled pieces, never on the outfit's own.
        o.borrowed = true;
        return o;
    }

    /// <summary>Forces the game to rebuild the body's renderers from its outfits. Invisible
    /// citizens and ragdolled bodies are left alone; the player's own mesh renderers are
    /// switched off again afterwards.</summary>
    private static void Reload(Human h)
    {
        var oc = h.outfitController;
        // Set before the early returns, so it changes even when no rebuild happens here.
        oc.loadedOutfit = ClothesPreset.OutfitCategory.undressed;
        bool player = CitizenGame.IsPlayerBody(h);
        var pm = PlayerModelController.Instance;
        if (player && pm != null && pm.isPutInChair) return;
        // The player is rebuilt even when not visible; other invisible citizens are not.
        if (!((Actor)h).visible && !player) return;
        var ai = ((Actor)h).ai;
        if (ai != null && ai.isRagdoll) return;
        oc.LoadCurrentOutfit(false, false);
        h.UpdateMeshList();
        var pc = PlayerModelController.Instance;
        // Pointers are compared because two interop wrappers can stand for the same native object.
        if (pc != null && pc.playerCitizen != null && ((Il2CppObjectBase)pc.playerCitizen).Pointer == ((Il2CppObjectBase)h).Pointer)
            pc.DisableMeshRenderers();
    }

    // ---------------------------------------------------------------- read

    internal static IReadOnlyList<WornPiece> Worn(CitizenRef c)
    {
        var r = new List<WornPiece>();
        if (!MainThreadQueue.IsMain) return r;
        try
        {
            var oc = BodyOf(c)?.outfitController;
            var outs = oc != null ? oc.outfits : null;
            // The pieces of the outfit category currently worn.
            for (int i = 0; outs != null && i < outs.Count; i++)
            {
                // Only the first outfit of the current category is read.
                if (outs[i] == null || outs[i].category != oc!.currentOutfit) continue;
                var cl = outs[i].clothes;
                for (int k = 0; k < cl.Count; k++) if (cl[k] != null) r.Add(new WornPiece(cl[k]));
                break;
            }
        }
        catch { }
        return r;
    }

    internal static ClothesPreset.OutfitCategory? CategoryOf(CitizenRef c)
    {
        if (!MainThreadQueue.IsMain) return null;
        try { var oc = BodyOf(c)?.outfitController; return oc != null ? oc.currentOutfit : (ClothesPreset.OutfitCategory?)null; }
        catch { return null; }
    }
}
