using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using SodApi.Net.Abstractions;
using UnityEngine;

namespace SodApi;

/// <summary>
/// What mods do with forensics: the prints, footprints and blood they put in the game, where players have been
/// scanning, and the things they know about.
///
/// A mark in the world is stored as data (<see cref="ForensicsEngine"/>, its save slot) and turned back into the game's own shape
/// whenever the place it belongs to is there - a print on its item, a footprint on its room's floor, a blood pattern
/// in its room. It is remembered and given back when anyone share a world.
///
/// A player scanning a print, footprint or blood pattern that a mod planted is told about through
/// <see cref="Forensics.Scanned"/>. Working out whose mark it is - the thing the scanner keeps for itself - still
/// needs the game's scan, and the print owner pool; none of that is touched for a mark the game could not itself have
/// put there.
/// </summary>
internal static class ForensicsEngine
{
    /// <summary>
    /// The one-letter property names are the keys in the saved JSON. Renaming one loses that field
    /// in existing saves.
    /// </summary>
    internal sealed class TraceDto
    {
        public int I      { get; set; }     // trace id
        public string M      { get; set; } = "";
        public string? G { get; set; }
        public int K     { get; set; }     // TraceKind
        public int O    { get; set; }     // citizen\human id the mark belongs to (0, anonymous, for blood)
        public int A     { get; set; }     // interactable id (prints)
        public int R    { get; set; }     // room id (footprints, blood)
        public float X { get; set; }   // position: a print's spot, a footprint's \ blood's world position
        public float Y { get; set; }
        public float Z { get; set; }
        public float U { get; set; }   // imprint / step direction (footprint, blood)
        public float V { get; set; }
        public float W { get; set; }
        public float D    { get; set; }     // how visible: a print's dirt, a footprint's dirt, blood's intensity
        public float B      { get; set; }     // footprint blood
        public string? S  { get; set; }      // a print's deterministic line pattern ; a blood pattern's name
        public long C   { get; set; }     // absolute game-minute it was put there
        /// <summary>
        /// -1 means the mark never expires, and E holds it unless a lifetime was given.
        /// </summary>
        public long E   { get; set; } = -1;  // absolute game-minute it goes, or -1
        public bool F       { get; set; }     // someone has scanned it
    }

    internal sealed class StoreDto
    {
        public List<TraceDto> L { get; set; } = new List<TraceDto>();
        /// <summary>
        /// Starts at 1, so 0 is never a trace id.
        /// </summary>
        public int Next { get; set; } = 1;
    }

    // ============================================================================================ lifecycle

    private const int MaxTraces = 512;
    private const int MaxTag = 64;

    private const float BloodRange = 4f;
    private const float BloodRangeY = 2.5f;

    internal static readonly SodEvent<PrintScannedArgs> ScannedEvent = new("Forensics.PrintScanned");
    internal static readonly SodEvent<TraceFoundArgs> FoundEvent = new("Forensics.TraceFound");

    private static readonly Dictionary<int, TraceDto> _local = new Dictionary<int, TraceDto>();

    private static SaveSlot<StoreDto> _slot = null!;
    private static bool _patched;
    internal static bool PatchOk;

    internal static void Init()
    {
        _slot = Kit.Self.Save.Slot("forensics", () => new StoreDto());
        KitChannels.On(CleanChannel, OnClean, Kit.Self);
        _slot.Changed.Subscribe(Kit.Self, _ => Sync());
        Kit.Self.Ticks.Every(2, "Forensics", Tick);
        Sod.Game.MainMenuReady.Once(Kit.Self, _ => EnsurePatch());
        Sod.Game.WorldReady.Subscribe(Kit.Self, _ => Sync());
        // The game objects go with the world, so forgetting them makes the next WorldReady sync
        // place every mark again.
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => _local.Clear());
    }

    private static void EnsurePatch()
    {
        if (_patched) return;
        // Set before trying, so a failed patch is not attempted again.
        _patched = true;
        try
        {
            var finger = typeof(InteractableCreator).GetMethod(nameof(InteractableCreator.CreateFingerprintInteractable), BindingFlags.Public | BindingFlags.Instance);
            var foot   = typeof(InteractableCreator).GetMethod(nameof(InteractableCreator.CreateFootprintInteractable), BindingFlags.Public | BindingFlags.Instance);
            var a = Kit.Self.Patch.Method(finger, null, new HarmonyMethod(typeof(ForensicsEngine), nameof(FingerPostfix)));
            var b = Kit.Self.Patch.Method(foot, null, new HarmonyMethod(typeof(ForensicsEngine), nameof(FootPostfix)));
            // True only if both kinds of scan can be seen.
            PatchOk = a.Ok && b.Ok;
            if (!a.Ok) Kit.Log?.LogWarning($"Forensics: fingerprint scans can't be seen on this game build ({a.Outcome} {a.Detail}).");
            if (!b.Ok) Kit.Log?.LogWarning($"Forensics: footprint scans can't be seen on this game build ({b.Outcome} {b.Detail}).");
        }
        catch (Exception e) { Kit.Log?.LogWarning($"Forensics: {Guard.Unwrap(e).Message}"); }
    }

    private static bool Live(TraceDto d)
    {
        var m = ModRegistry.Find(d.M);
        return m != null && !m.IsDisabled && !m.IsSessionOff;
    }

    // Reads only on the main thread; a failure gives the fallback.
    private static T Read<T>(Func<T> f, T fallback, [CallerMemberName] string what = "")
    {
        // Off the main thread, nothing is read or queued and the caller gets the fallback at once.
        if (!MainThreadQueue.IsMain) return fallback;
        try { return f(); }
        catch (Exception e) { return WorldGuard.Fail<T>(e, fallback, $"Sod.Forensics.{what}"); }
    }

    private static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
    // two decimals, which turns 7.5000005 back into 7.5
    private static float Round2(float v) => (float)Math.Round(v, 2);
    /// <summary>
    /// A longer tag is cut to 64 characters: from 70 in, the first 64 are kept.
    /// </summary>
    private static string? CleanTag(string? tag) => tag == null || tag.Length <= MaxTag ? tag : tag[..MaxTag];

    private static long Now => Sod.Time.Now.AbsoluteMinute;
    private static bool Expired(TraceDto d, long now) => d.E >= 0 && now >= d.E;

    // A forensic mark is a trail someone else left: the owner has to be a citizen, and one that is really here -
    // the game looks its owner up by id when it wakes the mark.
    private static Human? Npc(ModContext mod, CitizenRef owner, string what)
    {
        if (!owner.IsValid || owner.IsPlayer)
        {
            mod.Log.Once($"forensics-owner:{what}", $"{what}: traces belong to citizens; the game keeps none of players.", LogLevel.Warning);
            return null;
        }
        return owner.Native;
    }

    private static bool HasSpace(ModContext mod, string what)
    {
        var s = _slot.Value;
        // A missing store counts as full.
        if (s != null && s.L.Count < MaxTraces) return true;
        mod.Log.Once("forensics-full", $"{what}: the world already holds {MaxTraces} planted traces; remove some first.", LogLevel.Warning);
        return false;
    }

    private static ForensicTrace Store(TraceDto d)
    {
        // Ids come from Next inside the update, and Next only grows, so one store never hands out
        // an id twice. d.I is set before the wrapper is made.
        _slot.Update(p => { d.I = p.Next++; p.L.Add(d); return p; });
        return new ForensicTrace(d);
    }
    // ============================================================================================ planting

    /// <summary>A fingerprint a mod puts on an item, someone's fingerprints being the thing the game tracks.</summary>
    internal static ForensicTrace? PlantPrint(ModContext mod, InteractableRef item, CitizenRef owner, string? tag, GameSpan? lasts)
    {
        const string what = "Mod.Forensics.Print";
        if (!WorldOps.Writable(mod, what, hostOnly: false) || !HasSpace(mod, what)) return null;
        try
        {
            var i = item.Native;
            var h = Npc(mod, owner, what);
            if (i == null || h == null) return null;
            var pos = i.GetWorldPosition(true);
            long at = Now;
            var d = new TraceDto
            {
                M = mod.Id, G = CleanTag(tag), K = (int)TraceKind.Fingerprint,
                O = h.humanID, A = i.id, X = pos.x, Y = pos.y, Z = pos.z,
                C = at, E = lasts != null ? at + Math.Max(1, lasts.Value.TotalMinutes) : -1,
            };
            if (!AddPrint(i, h, d))
            {
                mod.Log.Once($"forensics-print:{i.id}", $"{what}: {i.GetName()} takes no more prints from this citizen.", LogLevel.Warning);
                return null;
            }
            return Store(d);
        }
        catch (Exception e) { return WorldGuard.Fail<ForensicTrace?>(e, null, what); }
    }

    /// <summary>A footprint in the dirt of the named floor, as if a citizen had walked it.</summary>
    internal static ForensicTrace? PlantFootprint(ModContext mod, Vector3 position, CitizenRef owner, float yaw, float dirt, float blood, string? tag)
    {
        const string what = "Mod.Forensics.Footprint";
        if (!WorldOps.Writable(mod, what, hostOnly: false) || !HasSpace(mod, what)) return null;
        // Non-finite input is refused before anything is looked up or logged.
        if (!Finite(position) || !float.IsFinite(yaw) || !float.IsFinite(dirt) || !float.IsFinite(blood)) return null;
        try
        {
            var h = Npc(mod, owner, what);
            var node = WorldOps.NodeAt(position);
            var room = node?.room;
            if (h == null || room == null || !RoomRef.From(room).IsValid || room.gameLocation == null || room.gameLocation.thisAsAddress == null)
            {
                mod.Log.Once("forensics-floor", $"{what}: footprints go on floors indoors.", LogLevel.Warning);
                return null;
            }
            // The footprint goes no higher than the node's floor height: planted at 0.3 above a
            // floor at 0, it lands at 0.
            float y = Math.Min(position.y, node!.position.y);
            // a footprint is always *some* dirt - a totally empty one is what the game cleans away
            float dr = Math.Max(Round2(Math.Clamp(dirt, 0f, 1f)), 0.2f);
            float bl = Round2(Math.Clamp(blood, 0f, 1f));
            long at = Now;
            var d = new TraceDto
            {
                M = mod.Id, G = CleanTag(tag), K = (int)TraceKind.Footprint,
                O = h.humanID, R = room.roomID, X = position.x, Y = y, Z = position.z,
                V = yaw, D = dr, B = bl,
                C = at, E = at + (long)((Math.Max(dr, bl) - 0.1f) * 720f),
            };
            return ApplyFootprint(d) ? Store(d) : null;
        }
        catch (Exception e) { return WorldGuard.Fail<ForensicTrace?>(e, null, what); }
    }

    /// <summary>Blood put on the floors: an amount of it, towards somewhere, in a named pattern or else the game's bleeding drops.</summary>
    internal static ForensicTrace? PlantBlood(ModContext mod, Vector3 position, CitizenRef owner, float amount, Vector3? towards, string? pattern, string? tag, GameSpan? lasts)
    {
        const string what = "Mod.Forensics.Blood";
        if (!WorldOps.Writable(mod, what, hostOnly: false) || !HasSpace(mod, what)) return null;
        if (!Finite(position) || !float.IsFinite(amount) || (towards.HasValue && !Finite(towards.Value))) return null;
        try
        {
            // Without a direction, the blood starts one unit above the spot and falls onto it.
            // With one, it starts at the spot. X/Y/Z keep this start and U/V/W the point it is
            // aimed at.
            var target = towards.HasValue ? position : new Vector3(position.x, position.y + 1f, position.z);   // straight down, like a bleed
            var dir = towards ?? position;
            var node = WorldOps.NodeAt(target);
            var room = node?.room;
            if (room == null || !RoomRef.From(room).IsValid)
            {
                mod.Log.Once("forensics-blood", $"{what}: there is no room at {position}.", LogLevel.Warning);
                return null;
            }
            if (!string.IsNullOrEmpty(pattern) && PresetIndex.Get<SpatterPatternPreset>(pattern) == null)
                mod.Log.Once($"forensics-pattern:{pattern}", $"{what}: there is no spatter pattern '{pattern}'; the game's bleeding drops are used.", LogLevel.Warning);
            long at = Now;
            var d = new TraceDto
            {
                M = mod.Id, G = CleanTag(tag), K = (int)TraceKind.Blood,
                O = owner.IsValid && !owner.IsPlayer ? owner.Id : 0, R = room.roomID,
                X = target.x, Y = target.y, Z = target.z, U = dir.x, V = dir.y, W = dir.z, D = Math.Clamp(amount, 0.05f, 5f),
                S = pattern,
                C = at, E = lasts != null ? at + Math.Max(1, lasts.Value.TotalMinutes) : -1,
            };
            return ApplyBlood(d) ? Store(d) : null;
        }
        catch (Exception e) { return WorldGuard.Fail<ForensicTrace?>(e, null, what); }
    }
    // ============================================================================================ cleaning

    private const string CleanChannel = "sodapi.forensics";

    /// <summary>
    /// Removes every footprint and blood stain in a room, the mods' own with the game's: the host deletes the
    /// game's, and everyone is asked to delete theirs too - a blood stain is made on each machine that enters the
    /// room, so only one of them could never be the whole room. Returns how many were there.
    /// </summary>
    /// <remarks>
    /// Only the host asks, because a floor is one thing - and a mark in it is only a mark while someone can
    /// trample it or slip in it, and that is decided where it happens. Somebody else's "that is not real to me"
    /// cannot undo it for everybody, and the game's own footprints could not be caught out the same way.
    /// </remarks>
    internal static int CleanRoom(NewRoom room)
    {
        int id = RoomRef.From(room).Id;
        int n = CleanHere(room);
        // Only the room's footprints and blood are dropped from the store; planted prints on items
        // there stay.
        _slot?.Update(p => { p.L.RemoveAll(x => x != null && x.R == id && (TraceKind)x.K is TraceKind.Footprint or TraceKind.Blood); return p; });
        // The room id goes out as the 4 bytes from BitConverter, and OnClean accepts exactly that
        // length.
        KitChannels.Send(CleanChannel, BitConverter.GetBytes(id), Target.Others, 0, true);
        return n;
    }

    private static void OnClean(PlayerRef from, byte[] data)
    {
        // This machine's own echo and anything not sent by the host are ignored.
        if (data == null || data.Length != 4 || from.IsLocal || !from.IsHost) return;
        // When the message arrives off the main thread, it is handled again on the main thread.
        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, () => OnClean(from, data)); return; }
        var room = Lookup.RoomById(BitConverter.ToInt32(data, 0));
        if (room != null) CleanHere(room);
    }

    /// <summary>This machine's own footprints and stains in the room - the game's and anybody's.</summary>
    private static int CleanHere(NewRoom room)
    {
        int n = 0;
        var prints = FootprintsOf(room);
        if (prints != null && prints.Count > 0)
        {
            var list = GameplayController.Instance.footprintsList;
            // Walked backwards so RemoveAt never shifts an entry not yet visited. Each footprint
            // also leaves the game's global list.
            for (int i = prints.Count - 1; i >= 0; i--) { list.Remove(prints[i]); prints.RemoveAt(i); n++; }
            room.QueueFootprintUpdate();
        }
        // copying first: taking one off the room changes the list it is being walked through
        var stains = room.spatter;
        if (stains != null)
        {
            var copy = new List<SpatterSimulation>();
            for (int i = 0; i < stains.Count; i++)
                if (stains[i] != null) copy.Add(stains[i]);
            foreach (var s in copy) { s.Remove(); n++; }
        }
        return n;
    }
    // ============================================================================================ taking away

    internal static bool Remove(ModContext mod, int id)
    {
        if (!WorldOps.Writable(mod, "ForensicTrace.Remove", hostOnly: false)) return false;
        bool hit = false;
        _slot.Update(p => { hit = p.L.RemoveAll(x => x.I == id) > 0; return p; });
        return hit;
    }

    internal static List<ForensicTrace> Traces(string? modId = null)
    {
        var list = new List<ForensicTrace>();
        // Walked from the end, so the newest marks come first.
        var traces = _slot?.Value?.L;
        if (traces == null) return list;
        for (int i = traces.Count - 1; i >= 0; i--)
            if (traces[i] != null && (modId == null || traces[i].M == modId)) list.Add(new ForensicTrace(traces[i]));
        return list;
    }

    /// <summary>Whether somebody has scanned this mark, which is the line its owner uses to notice it.</summary>
    internal static bool IsFound(int id)
    {
        var traces = _slot?.Value?.L;
        if (traces == null) return false;
        foreach (var d in traces)
            if (d != null && d.I == id) return d.F;
        return false;
    }

    // ============================================================================================ putting it in

    /// <summary>Makes the store match the world: every mark from every mod made real, anything that has gone missing put back.</summary>
    private static void Sync()
    {
        if (!GameState.WorldReady || !MainThreadQueue.IsMain) return;
        var store = _slot?.Value;
        if (store == null) return;
        long now = Now;
        var keep = new HashSet<int>();
        foreach (var d in store.L)
        {
            if (d == null) continue;
            keep.Add(d.I);
            // Marks already in the world or past their end are skipped. One that fails to place
            // stays out of _local and is tried again on the next sync.
            if (_local.ContainsKey(d.I) || Expired(d, now)) continue;
            try { if (Apply(d)) _local[d.I] = d; }
            catch (Exception e) { _local[d.I] = d; Kit.Self.Log.Once("forensics-apply", $"Forensics: a trace could not be placed: {Guard.Unwrap(e).Message}", LogLevel.Warning); }
        }
        if (_local.Count == 0) return;
        List<int>? gone = null;
        foreach (var kv in _local)
            if (!keep.Contains(kv.Key)) (gone ??= new List<int>()).Add(kv.Key);
        if (gone == null) return;
        foreach (int id in gone)
        {
            // A failed wipe still drops the entry, so a mark that cannot be taken out is not tried
            // again.
            try { Wipe(_local[id]); } catch { }
            _local.Remove(id);
        }
    }

    private static bool Apply(TraceDto d)
    {
        switch ((TraceKind)d.K)
        {
            case TraceKind.Fingerprint:
                var item = Lookup.InteractableById(CoopWorld.ToLocal(d.A));
                var h = Lookup.HumanById(d.O);
                if (item == null || h == null) return false;
                // Counted as placed whatever AddPrint returns, so an item refusing the print is
                // not retried on every sync.
                AddPrint(item, h, d);
                return true;
            case TraceKind.Footprint:
                return ApplyFootprint(d);
            case TraceKind.Blood:
                return ApplyBlood(d);
        }
        // A kind this switch does not know counts as placed and is left alone.
        return true;
    }

    private static Interactable.DynamicFingerprint? FindPrint(Interactable i, TraceDto d)
    {
        var dfs = i.df;
        if (dfs == null || d.S == null) return null;
        for (int n = 0; n < dfs.Count; n++)
        {
            var df = dfs[n];
            // Owner and seed together pick out this mark among the owner's other prints on the
            // item.
            if (df != null && df.id == d.O && df.seed == d.S) return df;
        }
        return null;
    }

    /// <summary>A print added to an item, its seed pinned to the one the host made, so every copy draws the same lines.</summary>
    private static bool AddPrint(Interactable i, Human h, TraceDto d)
    {
        // If the print is already on the item, repeat syncs add nothing.
        if (FindPrint(i, d) != null) return true;
        int before = i.df?.Count ?? 0;
        // The new print is recognised by the list growing and is taken as the last entry. No
        // growth means the item refused it.
        i.AddNewDynamicFingerprint(h, Interactable.PrintLife.Persistent);
        var dfs = i.df;
        if (dfs == null || dfs.Count <= before) return false;
        var made = dfs[dfs.Count - 1];
        // A stored seed is pinned onto the new print. On first planting, the game's seed is copied
        // into d before Store saves it, and FindPrint later matches on that seed.
        if (d.S != null) made.seed = d.S; else d.S = made.seed;
        return true;
    }

    private static GameplayController.Footprint? FindFootprint(Il2CppSystem.Collections.Generic.List<GameplayController.Footprint>? list, TraceDto d)
    {
        if (list == null) return null;
        for (int n = 0; n < list.Count; n++)
        {
            var f = list[n];
            if (f == null) continue;
            var wp = f.wP;
            // A footprint is known only by its position, within 0.001 on each axis, so two marks
            // planted on the same spot count as one.
            if (Math.Abs(wp.x - d.X) < 0.001f && Math.Abs(wp.y - d.Y) < 0.001f && Math.Abs(wp.z - d.Z) < 0.001f) return f;
        }
        return null;
    }

    private static Il2CppSystem.Collections.Generic.List<GameplayController.Footprint>? FootprintsOf(NewRoom? room)
    {
        var map = GameplayController.Instance != null ? GameplayController.Instance.activeFootprints : null;
        Il2CppSystem.Collections.Generic.List<GameplayController.Footprint>? list = null;
        return map != null && room != null && map.TryGetValue(room, out list) ? list : null;
    }

    private static bool ApplyFootprint(TraceDto d)
    {
        var room = Lookup.RoomById(d.R);
        var h = Lookup.HumanById(d.O);
        if (room == null || h == null) return false;
        if (FindFootprint(FootprintsOf(room), d) != null) return true;
        var f = new GameplayController.Footprint(h, new Vector3(d.X, d.Y, d.Z), new Vector3(d.U, d.V, d.W), d.D, d.B, room);
        // both, as the game does: its own test for keeping a footprint reads this one, and it is what decays
        f.str = d.D; f.bl = d.B;
        return true;
    }

    private static SpatterSimulation? FindBlood(NewRoom room, TraceDto d)
    {
        var ss = room.spatter;
        if (ss == null) return null;
        for (int n = 0; n < ss.Count; n++)
        {
            var s = ss[n];
            if (s == null) continue;
            var o = s.worldOrigin;
            if (Math.Abs(o.x - d.X) < 0.001f && Math.Abs(o.y - d.Y) < 0.001f && Math.Abs(o.z - d.Z) < 0.001f) return s;
        }
        return null;
    }

    private static SpatterPatternPreset? Pattern(string? name)
    {
        var p = string.IsNullOrEmpty(name) ? null : PresetIndex.Get<SpatterPatternPreset>(name);
        if (p != null) return p;
        var gc = GameplayControls.Instance;
        return gc != null ? gc.bleedingSpatter : null;
    }

    private static bool ApplyBlood(TraceDto d)
    {
        var room = Lookup.RoomById(d.R);
        if (room == null) return false;
        if (FindBlood(room, d) != null) return true;
        var p = Pattern(d.S);
        // With neither a named pattern nor the game's bleeding pattern, there is nothing to place.
        if (p == null) return false;
        // constructing one puts it on the walls and floors of its room by itself
        return new SpatterSimulation(new Vector3(d.X, d.Y, d.Z), new Vector3(d.U, d.V, d.W), p, SpatterSimulation.EraseMode.Clock, d.D, false).room != null;
    }
    // ============================================================================================ taking it out

    private static void Wipe(TraceDto d)
    {
        switch ((TraceKind)d.K)
        {
            case TraceKind.Fingerprint:
                var i = Lookup.InteractableById(CoopWorld.ToLocal(d.A));
                var df = i != null ? FindPrint(i, d) : null;
                if (df != null) i!.RemoveDynamicPrint(df);
                break;
            case TraceKind.Footprint:
                var room = Lookup.RoomById(d.R);
                var prints = FootprintsOf(room);
                var f = FindFootprint(prints, d);
                if (f != null)
                {
                    prints!.Remove(f);
                    GameplayController.Instance.footprintsList.Remove(f);
                    room!.QueueFootprintUpdate();
                }
                break;
            case TraceKind.Blood:
                var r = Lookup.RoomById(d.R);
                var s = r != null ? FindBlood(r, d) : null;
                if (s != null) s.Remove();
                break;
        }
    }
    // ============================================================================================ going off

    // Every couple of seconds: take down what has run out, and see whether someone is stood in any blood.
    private static void Tick()
    {
        if (!GameState.WorldReady) return;
        var store = _slot?.Value;
        if (store == null || store.L.Count == 0) return;
        // Differing counts mean a mark was added, removed or could not be placed. The world is
        // then synced again on each tick until the counts agree.
        if (_local.Count != store.L.Count) Sync();
        // Only the authority expires marks and checks for blood. The others follow through the
        // slot's Changed event, which syncs and wipes what went.
        if (!Sod.Session.IsAuthority) return;
        long now = Now;
        bool takeDown = false, blood = false;
        foreach (var d in store.L)
        {
            if (d == null) continue;
            if (Expired(d, now)) { takeDown = true; continue; }
            if ((TraceKind)d.K == TraceKind.Blood && !d.F) blood = true;
        }
        if (takeDown) _slot.Update(p => { p.L.RemoveAll(x => x == null || Expired(x, now)); return p; });
        if (blood) BloodCheck(store);
    }

    private static void BloodCheck(StoreDto s)
    {
        List<(int Id, PlayerRef By)>? hits = null;
        foreach (var pl in Sod.Session.Players)
        {
            Vector3 at;
            try
            {
                var h = pl.Native;
                if (h == null) continue;
                at = h.transform.position;
            }
            catch { continue; }
            foreach (var d in s.L)
            {
                if (d == null || (TraceKind)d.K != TraceKind.Blood || d.F) continue;
                // Measured against U/V/W, the aimed-at point, not the start. A player 3 across and
                // 2 along gives 9 + 4 = 13 against 16 and counts, provided they are also within
                // 2.5 in height.
                float dx = d.U - at.x, dz = d.W - at.z;
                if (Math.Abs(d.V - at.y) <= BloodRangeY && dx * dx + dz * dz <= BloodRange * BloodRange)
                    (hits ??= new List<(int, PlayerRef)>()).Add((d.I, pl));
            }
        }
        if (hits == null) return;
        // Raised only after the loops, because MarkFound updates the slot whose list is being
        // walked. Two players in the same stain both land here, but only the first is credited:
        // the second finds it already found.
        foreach (var (id, by) in hits) MarkFound(id, by);
    }

    // Somebody is stood in this one's blood, or scanned it: they know it is there, and stop counting as not knowing.
    private static void MarkFound(int id, PlayerRef who)
    {
        TraceDto? d = null;
        // Only a mark not yet found is flipped. On a repeat d stays null, so the event fires once
        // per mark.
        _slot.Update(p => { foreach (var x in p.L) if (x != null && x.I == id && !x.F) { x.F = true; d = x; } return p; });
        // A mark of a disabled or switched-off mod is still flagged found, but nobody is told.
        if (d == null || !Live(d)) return;
        var args = new TraceFoundArgs { Trace = new ForensicTrace(d!), Player = who }.Stamp(Origin.Local, who, true);
        FoundEvent.Raise(args);
        var mod = ModRegistry.Find(d!.M);
        if (mod != null && mod.TryGetFacet<ModForensics>(out var f)) f.FoundEvent.Raise(args);
    }
    // ============================================================================================ scanning

    private static TraceDto? Match(TraceKind kind, int owner, Vector3 pos, int surface)
    {
        var traces = _slot?.Value?.L;
        if (traces == null) return null;
        TraceDto? firstSurface = null;
        foreach (var d in traces)
        {
            if (d == null || (TraceKind)d.K != kind) continue;
            if (kind == TraceKind.Footprint)
            {   // a footprint is a press in a floor; standing elsewhere scans nothing
                var dx = d.X - pos.x; var dy = d.Y - pos.y; var dz = d.Z - pos.z;
                // 0.0025 is 0.05 squared, so a footprint scan matches a mark within 5 cm of it,
                // whoever it belongs to.
                if (dx * dx + dy * dy + dz * dz < 0.0025f) return d;
            }
            else if (d.O == owner && surface != 0 && CoopWorld.ToLocal(d.A) == surface)
            {
                // an unseen one first, so one already found never shadows one that is not
                if (!d.F) return d;
                firstSurface = d;
            }
        }
        return firstSurface;   // otherwise one that was already found
    }

    private static void FingerPostfix(Human belongsTo, Vector3 worldPos, FingerprintScannerController.Print print, Interactable __result)
    {
        try { OnScan(TraceKind.Fingerprint, belongsTo, worldPos, print?.interactable, __result); }
        catch (Exception e) { Kit.Self.Log.Once("forensics-scan", $"Forensics: a scan could not be read: {Guard.Unwrap(e).Message}", LogLevel.Warning); }
    }

    private static void FootPostfix(Human belongsTo, Vector3 worldPos, Interactable __result)
    {
        try { OnScan(TraceKind.Footprint, belongsTo, worldPos, null, __result); }
        catch (Exception e) { Kit.Self.Log.Once("forensics-scan", $"Forensics: a scan could not be read: {Guard.Unwrap(e).Message}", LogLevel.Warning); }
    }

    private static void OnScan(TraceKind kind, Human owner, Vector3 pos, Interactable? surface, Interactable? made)
    {
        if (!Evt.Live || made == null || owner == null) return;
        if (pos.x == 0 && pos.y == 0 && pos.z == 0) return;   // all of them zero means the scan caught nothing
        var d = Match(kind, owner.humanID, pos, surface != null ? surface.id : 0);
        var args = new PrintScannedArgs
        {
            Kind = kind,
            Owner = Who.CitizenOf(owner),
            Position = pos,
            Surface = InteractableRef.From(surface),
            Item = InteractableRef.From(made),
            Trace = d != null ? new ForensicTrace(d) : null,
        };
        args = Evt.World(args, CoopReplay.IsRemote() ? null : Player.Instance);   // the scanner is the one at the machine
        ScannedEvent.Raise(args);
        // Only the authority flags a scanned mark found, and MarkFound also notifies the owning
        // mod.
        if (d != null && Sod.Session.IsAuthority) MarkFound(d.I, args.By);
    }

    // ============================================================================================ reading

    internal static List<ItemPrint> PrintsOn(InteractableRef item) => Read(() =>
    {
        var list = new List<ItemPrint>();
        var i = item.Native;
        var dfs = i?.df;
        if (dfs == null) return list;
        for (int n = 0; n < dfs.Count; n++)
        {
            var df = dfs[n];
            if (df != null) list.Add(new ItemPrint { Owner = new CitizenRef(df.id), MadeAt = GameDate.FromGameTime(df.created), IsPermanent = df.life == Interactable.PrintLife.Persistent });
        }
        return list;
    }, new List<ItemPrint>());

    internal static bool TakesPrints(InteractableRef item) => Read(() =>
    {
        var p = item.Native?.preset;
        return p != null && p.fingerprintsEnabled && p.enableDynamicFingerprints;
    }, false);

    internal static List<CitizenRef> PossibleOwners(InteractableRef item) => Read(() =>
    {
        var list = new List<CitizenRef>();
        var i = item.Native;
        var p = i?.preset;
        if (p == null || !p.fingerprintsEnabled) return list;
        var pool = Toolbox.Instance.GetFingerprintOwnerPool(null, null, i, p.printsSource, Vector3.zero, false);
        if (pool == null) return list;
        var seen = new HashSet<int>();
        for (int n = 0; n < pool.Count; n++)
        {
            var h = pool[n];
            if (h != null && seen.Add(h.humanID)) list.Add(CitizenRef.From(h));
        }
        return list;
    }, new List<CitizenRef>());

    internal static List<FootprintInfo> Footprints(RoomRef room) => Read(() =>
    {
        var list = new List<FootprintInfo>();
        var prints = FootprintsOf(room.Native);
        if (prints == null) return list;
        for (int n = 0; n < prints.Count; n++)
        {
            var f = prints[n];
            if (f == null) continue;
            var r = f.eU;
            // The yaw is read from the y of eU.
            list.Add(new FootprintInfo { Owner = new CitizenRef(f.hID), Position = f.wP, Yaw = r.y, Dirt = f.str, Blood = f.bl, MadeAt = GameDate.FromGameTime(f.t), Room = room });
        }
        return list;
    }, new List<FootprintInfo>());

    internal static List<BloodInfo> Blood(RoomRef room) => Read(() =>
    {
        var list = new List<BloodInfo>();
        var r = room.Native;
        var stains = r != null ? r.spatter : null;
        if (stains == null) return list;
        for (int n = 0; n < stains.Count; n++)
        {
            var s = stains[n];
            if (s == null) continue;
            var drops = s.decalsSpawned;
            list.Add(new BloodInfo { Pattern = s.presetStr ?? "", Origin = s.worldOrigin, Target = s.worldTarget, Room = room, MadeAt = GameDate.FromGameTime(s.createdAt), Drops = drops != null ? drops.Count : 0 });
        }
        return list;
    }, new List<BloodInfo>());

    internal static List<ScannedPrint> Scanned() => Read(() =>
    {
        var list = new List<ScannedPrint>();
        var gc = GameplayController.Instance;
        if (gc == null) return list;
        AddScanned(list, gc.confirmedPrints, TraceKind.Fingerprint);
        AddScanned(list, gc.confirmedFootprints, TraceKind.Footprint);
        return list;
    }, new List<ScannedPrint>());

    private static void AddScanned(List<ScannedPrint> into, Il2CppSystem.Collections.Generic.Dictionary<Vector3, Interactable>? map, TraceKind kind)
    {
        if (map == null) return;
        var e = map.GetEnumerator();
        while (e.MoveNext())
        {
            var i = e.Current.Value;
            if (i == null) continue;
            var prints = i.print;
            // Uses the first print's spot if the item has one, otherwise the item's own position.
            var pos = prints != null && prints.Count > 0 ? prints[0].worldPos : i.wPos;
            into.Add(new ScannedPrint { Kind = kind, Owner = CitizenRef.From(i.belongsTo), Position = pos, Item = InteractableRef.From(i) });
        }
    }

    internal static string PrintType(CitizenRef citizen) => Read(() =>
    {
        var h = citizen.Native;
        // A negative loop gives an empty string.
        return h != null && h.fingerprintLoop >= 0 ? Toolbox.Instance.ToBase26(h.fingerprintLoop) ?? "" : "";
    }, "");

    /// <summary>Whether the citizen has been confirmed against their judicial record.</summary>
    internal static bool IsIdentified(CitizenRef citizen) => Read(() =>
    {
        var w = citizen.Native?.evidenceEntry;
        var keys = w != null ? w.GetTiedKeys(Evidence.DataKey.photo) : null;
        return keys != null && keys.Contains(Evidence.DataKey.name);
    }, false);

    /// <summary>
    /// Identifies the citizen: merges their appearance and their name into one piece of evidence, as the game does
    /// once they have been matched to a record.
    /// </summary>
    internal static bool Identify(ModContext mod, CitizenRef citizen)
    {
        const string plumb = "Sod.Forensics.Identify";
        if (!WorldOps.Writable(mod, plumb, hostOnly: false)) return false;
        try
        {
            var w = citizen.Native?.evidenceEntry;
            if (w == null) return false;
            w.MergeDataKeys(Evidence.DataKey.photo, Evidence.DataKey.name);
            return true;
        }
        catch (Exception e) { return WorldGuard.Fail<bool>(e, false, plumb); }
    }
    // the facts that live in some of the world's evidence, as the game keeps them - bodies, weapons, rooms

    internal static List<Fact> Facts(Evidence evidence) => Read(() =>
    {
        var list = new List<Fact>();
        var d = evidence != null ? evidence.factDictionary : null;
        if (d == null) return list;
        // Deduplicated by native pointer, so a fact reachable through several entries is listed
        // once.
        var seen = new HashSet<IntPtr>();
        var e = d.GetEnumerator();
        while (e.MoveNext())
        {
            var links = e.Current.Value;
            if (links == null) continue;
            for (int i = 0; i < links.Count; i++)
            {
                var f = links[i] != null ? links[i].fact : null;
                if (f != null && seen.Add(f.Pointer)) list.Add(f);
            }
        }
        return list;
    }, new List<Fact>());
}
