/*
 * Keeps a save-wide map of build pieces (furniture, items, models and hidden native objects) and
 * makes the loaded world match it. Writes go through Place, Hide, Edit, Remove and SyncLayer. On
 * the authority they change the world and the map at once. Other peers send a BuildOp to the host,
 * which checks it in OnReceive and applies it there. Map changes feed Diff, which raises per-piece
 * change events, and Reconcile, which compares each record's version with what this peer has
 * realised. Reconcile then creates, updates or drops the local objects.
 */
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Il2CppInterop.Runtime.Injection;
using SodApi.Net.Abstractions;

namespace SodApi;

/// <summary>
/// The building engine. Pieces live in the profile (SaveSlot, one typed map for
/// everyone). Layer pieces belong to the mod that sent them and are synchronized
/// by SyncLayer.
/// </summary>
internal static class BuildEngine
{
    /// <summary>
    /// Channel name shared by Send and the KitChannels handler registered in Init, so both ends of
    /// a build message meet on it.
    /// </summary>
    private const string Channel = "sodapi.build";
    /// <summary>
    /// Limits enforced on the authority: MaxPieces caps the whole map in Submit, MaxClientPieces
    /// caps pieces owned by one remote player, and MaxReach is the distance used by Near.
    /// </summary>
    private const int MaxPieces = 20000;
    private const int MaxClientPieces = 2000;
    private const float MaxReach = 30f;

    // ---------------- profile map ----------------

    private static SaveSlot<Dictionary<string, BuildRecord>>? _slot;

    /// <summary>
    /// Raised only from Diff, once per piece that was added, had its version changed or disappeared
    /// since the previous Diff.
    /// </summary>
    internal static readonly SodEvent<BuildChangedArgs> ChangedEvent =
        new("Build.Changed", null, null);

    /// <summary>
    /// Per-peer realisation state keyed by piece id; it is never saved and is rebuilt by Reconcile
    /// from the map.
    /// </summary>
    private static readonly Dictionary<string, Local> _local = new(StringComparer.Ordinal);

    /// <summary>
    /// Null until Init has created the slot, so every reader checks for a missing map.
    /// </summary>
    private static Dictionary<string, BuildRecord>? Map => _slot?.Value;
    /// <summary>
    /// Returns null for a null or empty id, a missing map or an unknown id.
    /// </summary>
    internal static BuildRecord? Get(string? id) =>
        string.IsNullOrEmpty(id) || Map?.TryGetValue(id!, out BuildRecord? r) != true ? null : r;

    /// <summary>
    /// Must run before any other member, because _slot is dereferenced with ! on the write paths.
    /// </summary>
    internal static void Init()
    {
        // The factory gives an empty ordinal-keyed map, so ids compare byte for byte.
        _slot = Kit.Self.Save.Slot("build",
            () => new Dictionary<string, BuildRecord>(StringComparer.Ordinal), version: 1);
        // Every map change first raises events against the previous snapshot, then schedules one
        // coalesced reconcile.
        _slot.Changed.Subscribe(Kit.Self, _ => { Diff(); QueueReconcile(); });
        // On world load, reconciling with afterLoad set lets host-side furniture be rebuilt and a
        // summary logged.
        Sod.Game.WorldReadyEvent.Subscribe(Kit.Self, _ => { NativeFurniture.Reset(); Reconcile(true); });
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ =>
        {
            // On unload, model objects are destroyed and all local state forgotten. Resetting
            // _lastV means the first Diff after the next load reports every piece as added.
            foreach (Local l in _local.Values)
                if (l.Go != null) 
                { try 
                    { UnityEngine.Object.Destroy(l.Go); } 
                    catch { 
                } }
            _local.Clear(); _lastV = new Dictionary<string, int>(StringComparer.Ordinal);
            ModelCache.Clear();
        });
        KitChannels.On(Channel, OnReceive, Kit.Self);
    }

    /// <summary>
    /// What this peer has made for one piece: F for furniture, Item as a local item id, Go for a
    /// model, Done once a concealment has been applied.
    /// </summary>
    private sealed class Local
    {
        public FurnitureLocation? F;
        public int Item;
        public UnityEngine.GameObject? Go;
        public bool Done;
        /// <summary>
        /// Version last realised. Starting at -1 makes the first Reconcile differ from any version
        /// of zero or more.
        /// </summary>
        public int V = -1;
    }

    // ---------------- reading ----------------

    /// <summary>Whether a piece is in place; for a model this is whether its
    /// asset has been turned into an object yet.</summary>
    internal static bool IsLoaded(string id)
    {
        // True when any native handle is present; only when none exists does Done decide, which
        // covers concealment pieces.
        if (string.IsNullOrEmpty(id) || !_local.TryGetValue(id, out Local? l)) return false;
        if (l.Go == null && l.F == null && (l.Item == 0 || !new InteractableRef(l.Item).IsLoaded))
            return l.Done;
        return true;
    }

    internal static UnityEngine.GameObject? ModelObject(string id) =>
        id != null && _local.TryGetValue(id, out Local? l) ? l.Go : null;
    internal static FurnitureLocation? FurnitureOf(string id) =>
        id != null && _local.TryGetValue(id, out Local? l) ? l.F : null;
    internal static InteractableRef ItemOf(string id) =>
        id != null && _local.TryGetValue(id, out Local? l) ? new InteractableRef(l.Item) : default;

    /// <summary>
    /// A null mod or tag and a room of zero or less each mean that filter is not applied; the
    /// result is a fresh list of matching ids.
    /// </summary>
    internal static IReadOnlyList<BuildRef> List(string? mod = null, string? tag = null, int room = 0)
    {
        Dictionary<string, BuildRecord>? m = Map;
        List<BuildRef> r = new();
        if (m == null) return r;
        foreach (KeyValuePair<string, BuildRecord> kv in m)
            if ((mod == null || kv.Value.Mod == mod) && (tag == null || kv.Value.T == tag)
                && (room <= 0 || kv.Value.Room == room))
                r.Add(new BuildRef(kv.Key));
        return r;
    }

    /// <summary>
    /// Unlike List, both mod and layer must match exactly, since SyncLayer owns pieces per mod and
    /// layer.
    /// </summary>
    internal static IReadOnlyList<BuildRef> ListLayer(string mod, string layer)
    {
        List<BuildRef> r = new();
        Dictionary<string, BuildRecord>? m = Map;
        if (m != null)
            foreach (KeyValuePair<string, BuildRecord> kv in m)
                if (kv.Value.Mod == mod && kv.Value.L == layer) r.Add(new BuildRef(kv.Key));
        return r;
    }

    /// <summary>
    /// Builds a 12-character base-36 id from the first 8 bytes of a new GUID, least significant
    /// digit first. Example: v = 37 gives "11" followed by ten "0"s, since 37 % 36 = 1 and 1 % 36 =
    /// 1. Any part of v above 36^12 is dropped.
    /// </summary>
    internal static string NewId()
    {
        byte[] b = Guid.NewGuid().ToByteArray();
        ulong v = BitConverter.ToUInt64(b, 0);
        const string A = "0123456789abcdefghijklmnopqrstuvwxyz";
        char[] s = new char[12];
        for (int i = 0; i < s.Length; i++) { s[i] = A[(int)(v % 36UL)]; v /= 36UL; }
        return new string(s);
    }

    // ---------------- placement ----------------

    private static bool CanWrite(ModContext? mod, string what)
    {
        mod ??= ModRegistry.Unknown;
        if (!MainThreadQueue.IsMain)
        { mod.Log.Once("build-offmain:" + what,
            what + " must be called on the main thread; the call was ignored.", BepInEx.Logging.LogLevel.Warning);
            return false; }
        if (!GameState.WorldReady)
        { mod.Log.Once("build-notready:" + what,
            what + " was called before the world was ready; the call was ignored. Use Sod.Game.WhenWorldReady.",
            BepInEx.Logging.LogLevel.Warning);
            return false; }
        if (mod.IsSessionOff) return false;
        return true;
    }

    internal static BuildRef Place(BuildPlacement p)
    {
        // Checks run from cheapest to preset lookups: position, numeric validity, then the
        // kind-specific preset or model existence. Each failure logs and returns a default
        // BuildRef.
        ModContext mod = p.Mod ?? ModRegistry.Unknown;
        if (!CanWrite(mod, "Sod.Build.Place")) return default;
        BuildRecord r = p.R;
        if (!p.HasPosition || r.P == null)
        { mod.Log.Warning($"Sod.Build: '{r.Src}' has no position: call At(...) before Place()."); return default; }
        if (!r.Valid())
        { mod.Log.Warning($"Sod.Build: '{r.Src}' has invalid values (position, rotation or scale)."); return default; }
        BuildKind kind = (BuildKind)r.K;
        if (kind == BuildKind.Furniture && NativeFurniture.Preset(r.Src) == null)
        { mod.Log.Warning($"Sod.Build: there is no furniture preset named '{r.Src}' (see Sod.Build.FurnitureTypes)."); return default; }
        if (kind == BuildKind.Item && PresetIndex.Interactable(r.Src) == null)
        { mod.Log.Warning($"Sod.Build: there is no item preset named '{r.Src}'."); return default; }
        if (kind == BuildKind.Model && !ModelCache.Exists(mod, r.Src, out string? why))
        { mod.Log.Warning($"Sod.Build: model '{r.Src}': {why}"); return default; }
        // A room of zero or less is filled from the navigation node at the position, or stays 0
        // when no node or room is found.
        if (r.Room <= 0)
        { NewNode? n = WorldOps.NodeAt(r.P != null ? BuildRecord.V3(r.P) : UnityEngine.Vector3.zero);
            r.Room = n != null && n.room != null ? n.room.roomID : 0; }
        // Bit 128 of C marks a forced placement. CreateNative passes it to NativeFurniture.Place,
        // and Same masks it out with 127.
        if (p.Forced) r.C |= 128;
        string id = NewId();
        if (!Submit(mod, id, r)) return default;
        return new BuildRef(id);
    }

    /// <summary>
    /// On the authority the piece is created natively, stored and reconciled immediately. Elsewhere
    /// it is only sent, so the return value means "sent", not "placed", and the caller already
    /// holds the id it chose.
    /// </summary>
    private static bool Submit(ModContext mod, string id, BuildRecord r)
    {
        if (Sod.Session.IsAuthority)
        {
            Dictionary<string, BuildRecord>? m = Map;
            if (m != null && m.Count >= MaxPieces)
            { mod.Log.Once("build-max", $"Sod.Build: a save holds at most {MaxPieces} pieces.", BepInEx.Logging.LogLevel.Warning); return false; }
            // Created in the world before it is remembered, so that a remembered piece exists.
            if (!CreateNative(r, mod, out string? why))
            { mod.Log.Warning($"Sod.Build: '{r.Src}' was not placed: {why}."); return false; }
            // CreateNative has already written the native id, room and actual pose into r, so the
            // stored record reflects what the game made.
            _slot!.Update(map => { map[id] = r; return map; });
            Reconcile(false);
        }
        else Send(new BuildOp { Op = "place", Id = id, Rec = r });
        return true;
    }

    /// <summary>
    /// Records a concealment instead of creating anything: Src "f" with a furniture id, or "i" with
    /// the item id converted to the host's numbering. Reconcile then removes the target on each
    /// peer through ApplyHide.
    /// </summary>
    internal static BuildRef Hide(ModContext? mod, FurnitureLocation? f, InteractableRef item)
    {
        mod ??= ModRegistry.Unknown;
        if (!CanWrite(mod, "Sod.Build.Hide")) return default;
        BuildRecord r = new() { K = (int)BuildKind.Hide, Mod = mod.Id };
        if (f != null)
        {
            if (f.id <= 0) { mod.Log.Warning("Sod.Build.Hide: this furniture has no id yet."); return default; }
            r.Src = "f"; r.N = f.id;
            // When the anchor node has no room, the room falls back to f.id / 10000.
            r.Room = f.anchorNode != null && f.anchorNode.room != null ? f.anchorNode.room.roomID : f.id / 10000;
            r.P = BuildRecord.A(NativeFurniture.PositionOf(f));
            // For concealments T holds the target's preset or furniture name rather than a caller
            // tag.
            r.T = f.furniture != null ? f.furniture.name : "";
        }
        else if (item.IsValid)
        {
            Interactable? it = item.Native;
            if (it == null) { mod.Log.Warning("Sod.Build.Hide: the item is not loaded."); return default; }
            r.Src = "i"; r.N = CoopWorld.ToHost(item.Id);
            r.P = BuildRecord.A(it.wPos);
            NewNode? n = WorldOps.NodeAt(it.wPos);
            r.Room = n != null && n.room != null ? n.room.roomID : 0;
            r.T = it.preset != null ? it.preset.name : "";
        }
        else return default;
        // The map already conceals this piece: return the existing one.
        Dictionary<string, BuildRecord>? m = Map;
        // A concealment of the same kind, source letter and target id is deduplicated, so hiding
        // the same object twice returns the first piece's id.
        if (m != null)
            foreach (KeyValuePair<string, BuildRecord> kv in m)
                if (kv.Value.K == r.K && kv.Value.Src == r.Src && kv.Value.N == r.N)
                    return new BuildRef(kv.Key);
        string id = NewId();
        // Concealments skip CreateNative and the MaxPieces check; the authority stores them
        // directly.
        if (Sod.Session.IsAuthority)
        {
            _slot!.Update(map => { map[id] = r; return map; });
            Reconcile(false);
        }
        else Send(new BuildOp { Op = "place", Id = id, Rec = r });
        return new BuildRef(id);
    }

    // ---------------- editing ----------------

    internal static bool Edit(ModContext? mod, string id, UnityEngine.Vector3? pos, UnityEngine.Vector3? euler, UnityEngine.Vector3? scale)
    {
        // Only the given components change. Concealment pieces cannot be edited, and the change is
        // made on a copy so a failed Valid check leaves the stored record untouched.
        mod ??= ModRegistry.Unknown;
        if (!CanWrite(mod, "BuildRef.Move")) return false;
        BuildRecord? cur = Get(id);
        if (cur == null || cur.K == (int)BuildKind.Hide) return false;
        BuildRecord r = cur.Copy();
        // The room follows the new position when a node with a room is found there; otherwise it
        // keeps its old value.
        if (pos != null) { r.P = BuildRecord.A(pos.Value); NewNode? n = WorldOps.NodeAt(pos.Value); r.Room = n != null && n.room != null ? n.room.roomID : r.Room; }
        if (euler != null) r.R = BuildRecord.A(euler.Value);
        if (scale != null) r.S = BuildRecord.A(scale.Value);
        if (!r.Valid()) return false;
        return SubmitEdit(id, r);
    }

    /// <summary>
    /// On a non-authority peer the edit is just forwarded, and true means it was sent. On the
    /// authority the version is bumped so every peer's Reconcile sees the record as changed.
    /// </summary>
    private static bool SubmitEdit(string id, BuildRecord r)
    {
        if (!Sod.Session.IsAuthority)
        { Send(new BuildOp { Op = "edit", Id = id, Rec = r }); return true; }
        BuildRecord? cur = Get(id);
        if (cur == null) return false;
        r.V = cur.V + 1;
        BuildKind k = (BuildKind)r.K;
        // Moving a furniture is delete and place: the game has no move operation
        // and the record id belongs to the save, so the native id may change.
        if (k == BuildKind.Furniture || k == BuildKind.Item)
        {
            // N is cleared so CreateNative fills in the id of the newly made object rather than
            // keeping the deleted one.
            DeleteNative(cur); r.N = 0;
            if (!CreateNative(r, ModRegistry.Find(r.Mod) ?? ModRegistry.Unknown, out string? why))
            { (ModRegistry.Find(r.Mod) ?? ModRegistry.Unknown).Log.Warning($"Sod.Build: '{r.Src}' could not be moved there ({why}); it was put back.");
                // If the new pose fails, the previous record is recreated and still saved with a
                // higher version, so peers rebuild it as well.
                r = cur.Copy(); r.N = 0; r.V = cur.V + 1; CreateNative(r, ModRegistry.Unknown, out _); }
        }
        _slot!.Update(map => { map[id] = r; return map; });
        Reconcile(false);
        return true;
    }

    /// <summary>
    /// Only existence in the local map is checked here; the host checks ownership again in
    /// OnReceive.
    /// </summary>
    internal static bool Remove(ModContext? mod, string id)
    {
        mod ??= ModRegistry.Unknown;
        if (!CanWrite(mod, "BuildRef.Remove")) return false;
        if (Get(id) == null) return false;
        if (!Sod.Session.IsAuthority)
        { Send(new BuildOp { Op = "remove", Id = id }); return true; }
        return RemoveHost(id);
    }

    /// <summary>
    /// Deletes the native object (concealments have none of their own) and any local model, then
    /// removes the record. Reconcile later sees the id missing and drops what is left.
    /// </summary>
    private static bool RemoveHost(string id)
    {
        BuildRecord? cur = Get(id);
        if (cur == null) return false;
        if (cur.K != (int)BuildKind.Hide) DeleteNative(cur);
        if (_local.TryGetValue(id, out Local? l))
        { if (l.Go != null) UnityEngine.Object.Destroy(l.Go); _local.Remove(id); }
        _slot!.Update(map => { map.Remove(id); return map; });
        return true;
    }

    /// <summary>
    /// Counts the caller's pieces in the local map. A client returns that count after sending one
    /// "clear" op, while the host removes only the ones that peer owns.
    /// </summary>
    internal static int RemoveAll(ModContext? mod)
    {
        mod ??= ModRegistry.Unknown;
        if (!CanWrite(mod, "Sod.Build.RemoveMine")) return 0;
        List<string> ids = new();
        Dictionary<string, BuildRecord>? m = Map;
        if (m != null) foreach (KeyValuePair<string, BuildRecord> kv in m)
            if (kv.Value.Mod == mod.Id) ids.Add(kv.Key);
        if (!Sod.Session.IsAuthority)
        { Send(new BuildOp { Op = "clear", Mod = mod.Id }); return ids.Count; }
        foreach (string id in ids) RemoveHost(id);
        return ids.Count;
    }

    // ---------------- layer synchronisation ----------------

    internal static void SyncLayer(ModContext mod, string layer, List<BuildRecord> wanted,
        out int added, out int changed, out int removed)
    {
        // Makes a mod's layer equal to the wanted list, matching pieces by tag (T). Unchanged
        // pieces are skipped. Same kind and source are edited in place, keeping the native id.
        // Anything else is removed and recreated. Existing pieces absent from the list are
        // removed. Example: existing tags a and b, wanted a (moved) and c, gives changed 1, added
        // 1, removed 1. Only the authority does anything.
        added = changed = removed = 0;
        Dictionary<string, BuildRecord>? m = Map;
        if (m == null || !Sod.Session.IsAuthority) return;
        Dictionary<string, string> mine = new(StringComparer.Ordinal);
        foreach (KeyValuePair<string, BuildRecord> kv in m)
            if (kv.Value.Mod == mod.Id && kv.Value.L == layer)
                mine[kv.Value.T ?? ""] = kv.Key;
        HashSet<string> keep = new(StringComparer.Ordinal);
        foreach (BuildRecord w0 in wanted)
        {
            // w is the caller's own record object, so the owning mod and layer are written into
            // the caller's list.
            BuildRecord w = w0; w.Mod = mod.Id; w.L = layer;
            if (!w.Valid()) continue;
            if (mine.TryGetValue(w.T ?? "", out string? old))
            {
                keep.Add(old);
                BuildRecord? o = Get(old);
                if (o != null && Same(o, w)) continue;            // unchanged
                if (o != null && o.K == w.K && o.Src == w.Src)
                { w.N = o.N; SubmitEdit(old, w); changed++; continue; }
                RemoveHost(old);                                  // different: replace
            }
            // New pieces without a room take it from the node at their position, as Place does.
            if (w.Room <= 0)
            { NewNode? n = WorldOps.NodeAt(BuildRecord.V3(w.P));
                w.Room = n != null && n.room != null ? n.room.roomID : 0; }
            string id = NewId();
            // Concealments are stored without Submit because they have no native object to create.
            if (w.K == (int)BuildKind.Hide)
            { _slot!.Update(map => { map[id] = w; return map; }); added++; keep.Add(id); }
            else if (Submit(mod, id, w)) { added++; keep.Add(id); }
        }
        // Every piece that matched a wanted tag or was just added is in keep; the rest of this
        // layer goes.
        foreach (string old in mine.Values)
            if (!keep.Contains(old)) { RemoveHost(old); removed++; }
    }

    /// <summary>
    /// Ignores the forced bit and version, and compares the three pose vectors within 0.001 per
    /// component.
    /// </summary>
    private static bool Same(BuildRecord a, BuildRecord b) =>
        a.K == b.K && a.Src == b.Src && (a.C & 127) == (b.C & 127)
        && Eq(a.P, b.P) && Eq(a.R, b.R) && Eq(a.S, b.S);
    /// <summary>
    /// Two nulls are equal and one null is not; only the first three entries are compared.
    /// </summary>
    private static bool Eq(float[]? a, float[]? b)
    {
        if (a == null || b == null) return a == b;
        for (int i = 0; i < 3; i++) if (System.Math.Abs(a[i] - b[i]) > 0.001f) return false;
        return true;
    }

    // ---------------- native realisation ----------------

    /// <summary>Creates the piece in the world. The record is filled with the
    /// identifiers of what the game created.</summary>
    private static bool CreateNative(BuildRecord r, ModContext mod, out string why)
    {
        // why stays empty on success and on the model and concealment paths.
        why = "";
        BuildKind k = (BuildKind)r.K;
        UnityEngine.Vector3 p = BuildRecord.V3(r.P);
        // Only the yaw of the rotation is used for furniture, and the stored rotation is rewritten
        // to { 0, angle, 0 }.
        float yaw = BuildRecord.V3(r.R).y;
        if (k == BuildKind.Furniture)
        {
            FurniturePreset? fp = NativeFurniture.Preset(r.Src);
            if (fp == null) { why = "no such furniture preset"; return false; }
            FurnitureLocation? f = NativeFurniture.Place(fp, p, yaw,
                (r.C & 128) != 0, out why);
            if (f == null) return false;
            // Room, id and position come back from the game, so a record may differ from what the
            // caller asked for.
            r.N = f.id; r.Room = f.anchorNode!.room.roomID;
            r.P = BuildRecord.A(NativeFurniture.PositionOf(f));
            r.R = new float[] { 0, f.angle, 0 };
            return true;
        }
        if (k == BuildKind.Item)
        {
            InteractablePreset? ip = PresetIndex.Interactable(r.Src);
            if (ip == null) { why = "no such item preset"; return false; }
            // Items get the full rotation vector, and the new object is announced to CoopWorld
            // before its id is stored.
            Interactable? it = WorldOps.CreateWorld(ip, null, p, BuildRecord.V3(r.R));
            if (it == null) { why = "the game did not create it"; return false; }
            CoopWorld.Spawned(it);
            r.N = it.id;
            return true;
        }
        return true;                          // model and hide carry no native object
    }

    /// <summary>
    /// Failures are logged, not thrown, so callers such as SubmitEdit and RemoveHost carry on with
    /// their map update.
    /// </summary>
    private static void DeleteNative(BuildRecord r)
    {
        try
        {
            BuildKind k = (BuildKind)r.K;
            if (k == BuildKind.Furniture)
                NativeFurniture.Delete(NativeFurniture.Find(r.Room, r.N, r.Src));
            else if (k == BuildKind.Item && r.N != 0)
            {
                // N holds the host-side item id; it is mapped to this peer's id before lookup.
                Interactable? it = new InteractableRef(CoopWorld.ToLocal(r.N)).Native;
                if (it != null) { int local = it.id; it.SafeDelete(true); CoopWorld.Destroyed(local); }
            }
        }
        catch (Exception e) { Kit.Self.Log.Warning("Sod.Build: removing '" + r.Src + "' failed: " + Guard.Unwrap(e).Message); }
    }

    // ---------------- reconciler ----------------

    private static bool _reconcileQueued, _inReconcile;

    /// <summary>
    /// Several map changes before the next main-thread tick produce only one posted Reconcile,
    /// because the flag stays set until that pass runs.
    /// </summary>
    private static void QueueReconcile()
    {
        if (_reconcileQueued || !GameState.WorldReady) return;
        _reconcileQueued = true;
        MainThreadQueue.Post(Kit.Self, () => { _reconcileQueued = false; Reconcile(false); });
    }

    /// <summary>
    /// Returns at once when already running, before the world is ready or off the main thread. The
    /// guard stops a nested call, such as one set off by the map write at the end, from enumerating
    /// the map while this pass uses it.
    /// </summary>
    private static void Reconcile(bool afterLoad)
    {
        if (_inReconcile || !GameState.WorldReady || !MainThreadQueue.IsMain) return;
        Dictionary<string, BuildRecord>? m = Map;
        if (m == null) return;
        _inReconcile = true;
        int done = 0, rebuilt = 0, lost = 0;
        // Host repairs are collected here and written after the loop, because updating the slot
        // inside it would change the dictionary being enumerated.
        List<KeyValuePair<string, BuildRecord>> fix = new();
        try
        {
            bool host = Sod.Session.IsAuthority;
            foreach (KeyValuePair<string, BuildRecord> kv in m)
            {
                done++;
                BuildRecord r = kv.Value;
                if (!_local.TryGetValue(kv.Key, out Local? l)) _local[kv.Key] = l = new Local();
                // A piece is skipped only when this peer realised the same version and its native
                // object still exists. A new version first drops what was realised before.
                if (l.V == r.V && Alive(l, r)) continue;
                if (l.V != r.V) DropLocal(l, r, host);
                try
                {
                    switch ((BuildKind)r.K)
                    {
                        case BuildKind.Furniture:
                            l.F = NativeFurniture.Find(r.Room, r.N, r.Src);
                            // Only the host recreates missing furniture. It works on a copy, so
                            // the map entry changes only through the fix list. Clients wait for
                            // the host's record with the new id.
                            if (l.F == null && host)
                            {
                                BuildRecord copy = r.Copy();
                                if (CreateNative(copy, ModRegistry.Unknown, out string? why))
                                { l.F = NativeFurniture.Find(copy.Room, copy.N, copy.Src);
                                    fix.Add(new KeyValuePair<string, BuildRecord>(kv.Key, copy));
                                    // Counted as rebuilt only after a load, and only for records
                                    // that already had a native id.
                                    if (afterLoad && r.N != 0) rebuilt++; }
                                else { lost++; Kit.Self.Log.Warning($"Sod.Build: furniture '{r.Src}' ({kv.Key}) could not be restored: {why}."); }
                            }
                            break;
                        case BuildKind.Item:
                            l.Item = r.N != 0 ? CoopWorld.ToLocal(r.N) : 0;
                            break;
                        case BuildKind.Model:
                            if (l.Go == null)
                            {
                                l.Go = ModelCache.Instantiate(ModRegistry.Find(r.Mod), r, out string? why);
                                if (l.Go == null) { lost++; Kit.Self.Log.Once("build-model:" + r.Src, $"Sod.Build: model '{r.Src}' of {r.Mod}: {why}", BepInEx.Logging.LogLevel.Warning); }
                            }
                            else ModelCache.Apply(l.Go, r);
                            break;
                        case BuildKind.Hide:
                            ApplyHide(r); l.Done = true;
                            break;
                    }
                }
                catch (Exception e) { lost++; Kit.Self.Log.Warning($"Sod.Build: piece {kv.Key} ('{r.Src}') failed: {Guard.Unwrap(e).Message}"); }
                // The version is stored even when realisation failed, so a failing piece is not
                // retried until its record changes or its object is found missing.
                l.V = r.V;
            }
            // Anything that no longer belongs to the map disappears.
            List<string> gone = new();
            foreach (KeyValuePair<string, Local> kv in _local)
                if (!m.ContainsKey(kv.Key)) gone.Add(kv.Key);
            // Passing null as the record tells DropLocal the piece has left the map, which lets
            // clients delete its furniture.
            foreach (string id in gone) { DropLocal(_local[id], null, host); _local.Remove(id); }
        }
        finally { _inReconcile = false; }
        if (fix.Count > 0)
            _slot!.Update(map =>
            {
                foreach (KeyValuePair<string, BuildRecord> kv in fix)
                    if (map.ContainsKey(kv.Key)) map[kv.Key] = kv.Value;
                return map;
            });
        // done counts every record, so "in place" is done minus lost. Example: 10 pieces with 2
        // lost and 1 rebuilt logs "10 pieces in this save, 8 in place (1 rebuilt), 2 could not be
        // placed."
        if (afterLoad && done > 0)
            Kit.Self.Log.Info($"Sod.Build: {done} pieces in this save, {done - lost} in place" +
                (rebuilt > 0 ? $" ({rebuilt} rebuilt)" : "") + (lost > 0 ? $", {lost} could not be placed" : "") + ".");
    }

    /// <summary>Whether the native object of a piece still exists.</summary>
    private static bool Alive(Local l, BuildRecord r)
    {
        // Items are always treated as alive, so an item piece is re-resolved only when its version
        // changes.
        switch ((BuildKind)r.K)
        {
            case BuildKind.Furniture: return l.F != null && NativeFurniture.Find(r.Room, r.N, r.Src) != null;
            case BuildKind.Model:
                // Casting to UnityEngine.Object uses Unity's overloaded comparison, which also
                // reports a destroyed object as null.
                return l.Go != null && (UnityEngine.Object)l.Go != (UnityEngine.Object)null;
            case BuildKind.Hide: return l.Done;
            default: return true;
        }
    }

    /// <summary>
    /// Destroys any model and forgets the furniture and done state. Clients delete the furniture
    /// themselves only when the piece has left the map, because the host removes it natively in
    /// RemoveHost. Item stays set.
    /// </summary>
    private static void DropLocal(Local l, BuildRecord? r, bool host)
    {
        if (l.Go != null) { try { UnityEngine.Object.Destroy(l.Go); } catch { } l.Go = null; }
        if (!host && l.F != null && r == null)
        { try { NativeFurniture.Delete(l.F); } catch { } }
        l.F = null; l.Done = false;
    }

    private static void ApplyHide(BuildRecord r)
    {
        // Furniture is looked up by room and id with no preset name, since the concealed piece can
        // be of any type.
        if (r.Src == "f")
        {
            FurnitureLocation? f = NativeFurniture.Find(r.Room, r.N, null);
            if (f != null) { NativeFurniture.Delete(f); return; }
        }
        else if (r.Src == "i")
        {
            Interactable? it = new InteractableRef(CoopWorld.ToLocal(r.N)).Native;
            // Every peer deletes its own copy of the item, but only the authority reports the
            // deletion to CoopWorld.
            if (it != null) { int local = it.id; it.SafeDelete(true); if (Sod.Session.IsAuthority) CoopWorld.Destroyed(local); }
        }
    }

    // ---------------- change events ----------------

    private static Dictionary<string, int> _lastV = new(StringComparer.Ordinal);

    /// <summary>
    /// Compares each record's version with the snapshot from the previous call. The snapshot is
    /// refreshed even when nobody listens or the world is not ready, so events only cover changes
    /// since the last Diff.
    /// </summary>
    private static void Diff()
    {
        Dictionary<string, BuildRecord> m = Map ?? new Dictionary<string, BuildRecord>();
        if (ChangedEvent.HasSubscribers && GameState.WorldReady)
        {
            foreach (KeyValuePair<string, BuildRecord> kv in m)
            {
                if (!_lastV.TryGetValue(kv.Key, out int v))
                    ChangedEvent.Raise(new BuildChangedArgs { Piece = new BuildRef(kv.Key), Added = true });
                else if (v != kv.Value.V)
                    ChangedEvent.Raise(new BuildChangedArgs { Piece = new BuildRef(kv.Key) });
            }
            foreach (KeyValuePair<string, int> kv in _lastV)
                if (!m.ContainsKey(kv.Key))
                    ChangedEvent.Raise(new BuildChangedArgs { Piece = new BuildRef(kv.Key), Removed = true });
        }
        _lastV = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, BuildRecord> kv in m) _lastV[kv.Key] = kv.Value.V;
    }

    // ---------------- transport ----------------

    internal sealed class BuildOp
    {
        /// <summary>
        /// Wire message from a client: Op is "place", "edit", "remove" or "clear". Mod is read only
        /// for "clear", and Rec only for "place" and "edit".
        /// </summary>
        public string Op { get; set; } = "";
        public string Id { get; set; } = "";
        public string Mod { get; set; } = "";
        public BuildRecord? Rec { get; set; }
    }

    private static void Send(BuildOp op)
    {
        // Send failures are swallowed; the caller has already reported success.
        try { KitChannels.Send(Channel, JsonSerializer.SerializeToUtf8Bytes(op, SaveJson.Options)); } catch { }
    }

    /// <summary>
    /// Per-sender window start and message count used by OnReceive.
    /// </summary>
    private static readonly Dictionary<ushort, (double at, int n)> _rate = new();

    private static void OnReceive(PlayerRef from, byte[] data)
    {
        // Only the host handles messages, and only from remote players with at most 8192 bytes.
        // Messages arriving off the main thread are re-posted so all map and world work happens
        // there.
        if (data == null || data.Length > 8192 || from.IsLocal || !Sod.Session.IsHost) return;
        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, () => OnReceive(from, data)); return; }
        if (!GameState.WorldReady) return;
        double now = Ticks.Now;
        (double at, int n) r;
        // Each player gets at most 100 messages per window of 5 Ticks.Now units. The window
        // restarts with the first message after it expires, and the 101st message inside it is
        // dropped.
        if (_rate.TryGetValue(from.Id, out r) && now - r.at < 5)
        { if (r.n >= 100) return; _rate[from.Id] = (r.at, r.n + 1); }
        else _rate[from.Id] = (now, 1);
        try
        {
            BuildOp? op = JsonSerializer.Deserialize<BuildOp>(data, SaveJson.Options);
            // An empty op, a missing id or an id longer than 32 characters ends handling silently;
            // any exception below is also swallowed.
            if (op == null || string.IsNullOrEmpty(op.Op) || op.Id == null || op.Id.Length > 32) return;
            switch (op.Op)
            {
                case "place":
                    BuildRecord? ra = op.Rec;
                    // A client placement must be valid, keep every scale component within 50, use
                    // an unused id and name a known mod. The sender may own at most
                    // MaxClientPieces pieces.
                    if (ra == null || !ra.Valid() || !SmallScale(ra.S) || Get(op.Id) != null) return;
                    ModContext? mod = ModRegistry.Find(ra.Mod);
                    if (mod == null || Owned(from.Id) >= MaxClientPieces) return;
                    // The host resets the version, records the sender as owner and clears native
                    // ids, so a client cannot point a piece at an existing object. Concealments
                    // keep N because it names their target.
                    ra.V = 0; ra.O = from.Id; ra.N = ra.K == (int)BuildKind.Hide ? ra.N : 0;
                    ra.L = ra.L ?? "";
                    if (ra.K == (int)BuildKind.Model && (!ModelCache.IsContained(mod, ra.Src) || !ModelCache.Exists(mod, ra.Src, out _))) return;
                    // A concealment is accepted only if its target exists and is within MaxReach
                    // of the sender. Its position is replaced by the target's real position before
                    // storing.
                    if (ra.K == (int)BuildKind.Hide)               // reachability: the piece must be close
                    { if (!HideTarget(ra, out UnityEngine.Vector3 at) || !Near(from, at)) return;
                      ra.P = BuildRecord.A(at);
                      _slot!.Update(map => { map[op.Id] = ra; return map; });
                      return; }
                    Submit(mod, op.Id, ra);
                    break;
                case "edit":
                    BuildRecord? rb = op.Rec;
                    BuildRecord? cur = Get(op.Id);
                    // Only the piece's owner may edit it. Pose fields missing from the message
                    // keep their current values, and the kind, source and owner always come from
                    // the stored record.
                    if (rb == null || cur == null || cur.O != from.Id || !rb.Valid() || !SmallScale(rb.S)) return;
                    BuildRecord ed = cur.Copy();
                    ed.P = rb.P ?? cur.P; ed.R = rb.R ?? cur.R; ed.S = rb.S ?? cur.S;
                    if (rb.Room > 0) ed.Room = rb.Room;
                    SubmitEdit(op.Id, ed);
                    break;
                case "remove":
                    BuildRecord? cr = Get(op.Id);
                    if (cr != null && cr.O == from.Id) RemoveHost(op.Id);
                    break;
                case "clear":
                    // Removes only the pieces of the named mod that this sender owns, whatever the
                    // mod id it claims.
                    if (ModRegistry.Find(op.Mod) == null) return;
                    List<string> mine = new();
                    Dictionary<string, BuildRecord>? mm = Map;
                    if (mm != null) foreach (KeyValuePair<string, BuildRecord> kv in mm)
                        if (kv.Value.Mod == op.Mod && kv.Value.O == from.Id) mine.Add(kv.Key);
                    foreach (string id in mine) RemoveHost(id);
                    break;
            }
        }
        catch { }
    }

    /// <summary>
    /// Counts pieces owned by a player across all mods and layers, used against MaxClientPieces.
    /// </summary>
    private static int Owned(ushort player)
    {
        int n = 0;
        Dictionary<string, BuildRecord>? m = Map;
        if (m != null) foreach (KeyValuePair<string, BuildRecord> kv in m)
                if (kv.Value.O == player) n++;
        return n;
    }

    /// <summary>
    /// A missing scale passes; otherwise every component's magnitude must be 50 or less.
    /// </summary>
    private static bool SmallScale(float[]? s)
    {
        if (s == null) return true;
        foreach (float v in s) if (System.Math.Abs(v) > 50f) return false;
        return true;
    }

    /// <summary>Where a client-proposed concealment sits, or false when its target does not exist.</summary>
    private static bool HideTarget(BuildRecord r, out UnityEngine.Vector3 at)
    {
        // Furniture is found by room and id; an item must be resolvable on the host and not held
        // in an inventory.
        at = default;
        if (r.Src == "f")
        {
            FurnitureLocation? f = NativeFurniture.Find(r.Room, r.N, null);
            if (f == null) return false;
            at = NativeFurniture.PositionOf(f); return true;
        }
        if (r.Src != "i") return false;
        Interactable? it = new InteractableRef(CoopWorld.ToLocal(r.N)).Native;
        if (it == null || it.inInventory != null) return false;
        at = it.wPos; return true;
    }

    /// <summary>
    /// Compares squared distances to avoid a square root, with 30 × 30 = 900. A player with no
    /// loaded character is never near.
    /// </summary>
    private static bool Near(PlayerRef p, UnityEngine.Vector3 at)
    {
        Human? h = p.Native;
        if (h == null) return false;
        UnityEngine.Vector3 d = h.transform.position - at;
        return d.x * d.x + d.y * d.y + d.z * d.z <= MaxReach * MaxReach;
    }
}
