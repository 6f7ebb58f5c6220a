/*
 * Builds custom shop places by cloning a base address preset, its room configuration, room class,
 * room-type filter, company and a furniture-cluster template, then wiring the clones into the
 * game's lists and look-ups. MakePlace does the building once per place id and caches the result
 * in _madePlaces. RegisterPlaces is polled every second through DeclareCustomPlaces; once Toolbox
 * holds address presets, it calls MakePlace for each definition in AllPlaces and adds each address
 * to Toolbox.allAddressPresets. FurnishAsPlace reuses the cached place to reconfigure a unit's
 * largest eligible room and asks the game's generation controller to furnish it. Status text
 * passes through _placesInfo, which RegisterPlaces copies per id right after each MakePlace call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime;
using SodApi;
using UnityEngine;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    /// <summary>one place of its own: the base's rooms with its own room kind and
    /// clusters, its own company, stock and name</summary>
    private MadePlace MakePlace(PlaceDef def)
    {
        // Repeat calls from RegisterPlaces and FurnishAsPlace get the same objects back. A null
        // result is not cached, so a failed place is rebuilt on the next call.
        if (_madePlaces.TryGetValue(def.Id, out var existing)) return existing;
        // Notes on how the place was built; only the first six reach the status text.
        var log = new List<string>();
        try
        {
            // The base address is looked up in three steps: the exact name first, then the
            // BaseAddressLike pattern, then FallbackAddress.
            var baseAddr = FindPreset<AddressPreset>(def.BaseAddress);
            // by a pattern, for a base whose name varies: the first that reads
            // like what it'd stand in for, not one of our own
            if (baseAddr == null && def.BaseAddressLike != null)
                foreach (var a in Resources.FindObjectsOfTypeAll<AddressPreset>())
                    if (a != null && Regex.IsMatch(a.name ?? "", def.BaseAddressLike, RegexOptions.IgnoreCase) &&
                        !(a.name ?? "").StartsWith("NewLife"))
                    {
                        // The first match in FindObjectsOfTypeAll order wins. Names starting with
                        // "NewLife" are skipped so that a clone made earlier never becomes a base.
                        baseAddr = a;
                        log.Add($"base {a.name} (for {def.BaseAddress})");
                        break;
                    }
            // The fallback is tried only when both the exact name and the pattern found nothing.
            if (baseAddr == null && def.FallbackAddress != null)
            {
                log.Add($"no {def.BaseAddress} – {def.FallbackAddress} instead");
                baseAddr = FindPreset<AddressPreset>(def.FallbackAddress);
            }

            RoomConfiguration baseRoom = FindPreset<RoomConfiguration>(def.BaseRoom);
            // When a substitute base was picked and the base room is named after the original
            // address, that room cannot belong to the substitute. It is dropped so the shop-floor
            // search below picks one from the substitute's own rooms.
            if (baseAddr != null && baseAddr.name != def.BaseAddress && def.BaseRoom == def.BaseAddress)
                baseRoom = null;
            // For the music bar on its fallback base, the bar's dining room is used as the room.
            if (baseAddr != null && baseAddr.name == def.FallbackAddress && def.Id == "NewLifeMusicBar")
                baseRoom = FindPreset<RoomConfiguration>("BarDiningRoom");

            // the shop floor: the base's room named like the address, else the
            // first one that is not a back room
            if (baseAddr != null && (baseRoom == null || !baseAddr.roomConfig.Contains(baseRoom)) &&
                def.BaseRoom == def.BaseAddress)
            {
                // This search runs only when the room is tied to the address name and is missing
                // or not among the base's rooms. A room sharing the base address's name is
                // preferred.
                RoomConfiguration floor = null;
                foreach (var co in baseAddr.roomConfig)
                    if (co != null && co.name == baseAddr.name) { floor = co; break; }
                // Second pass: SkipRooms, or the default list, is matched case-insensitively as a
                // substring, so a room named "StoreRoom" or "BackOffice" is passed over.
                if (floor == null)
                    foreach (var co in baseAddr.roomConfig)
                        if (co != null && !Regex.IsMatch(co.name,
                                def.SkipRooms ?? "back|store|office|storage|bath|toilet|washroom|kitchen|stair|lift|corridor|hall",
                                RegexOptions.IgnoreCase))
                        { floor = co; break; }
                // If neither pass finds a room, baseRoom keeps its earlier value, possibly null,
                // and the check below then aborts.
                if (floor != null)
                {
                    baseRoom = floor;
                    log.Add($"shop floor {floor.name} (rooms: {string.Join(", ", Native.Items(baseAddr.roomConfig).Select(x => NameOfObj(x)))})");
                }
            }

            var template = FindPreset<FurnitureCluster>(def.ClusterTemplate);
            // Nothing has been cloned yet at this point, so an abort here leaves no objects
            // behind. The status records which of the three presets was missing.
            if (baseAddr == null || baseRoom == null || template == null)
            {
                _placesInfo = $"{def.Id}: base presets missing ({def.BaseAddress} {baseAddr != null}, {def.BaseRoom} {baseRoom != null}, {def.ClusterTemplate} {template != null})";
                return null;
            }
            if (baseRoom != null) _baseRoomName[def.Id] = baseRoom.name;

            // The room class is cloned and renamed to the place id. The result of MakeOwnIdentity
            // is logged.
            var roomClass = UnityEngine.Object.Instantiate(baseRoom.roomClass);
            roomClass.name = def.Id;
            log.Add("class id: " + PetDecor.MakeOwnIdentity(roomClass, baseRoom.roomClass, def.Id));
            // With no filter named after the base room, any existing filter is used as the
            // template.
            var baseFilter = FindPreset<RoomTypeFilter>(def.BaseRoom) ??
                             Resources.FindObjectsOfTypeAll<RoomTypeFilter>().FirstOrDefault();
            var filter = UnityEngine.Object.Instantiate(baseFilter);
            filter.name = def.Id;
            PetDecor.MakeOwnIdentity(filter, baseFilter, def.Id);
            // The new filter lists only the new room class.
            var classes = new Il2CppSystem.Collections.Generic.List<RoomClassPreset>();
            classes.Add(roomClass);
            filter.roomClasses = classes;

            // The configuration clone points at the new class, so a room given this configuration
            // counts as the new kind.
            var config = UnityEngine.Object.Instantiate(baseRoom);
            config.name = def.Id;
            PetDecor.MakeOwnIdentity(config, baseRoom, def.Id);
            config.roomClass = roomClass;
            // the place's pieces, each with its own rule
            var allowed = def.Furniture
                .Select(f => (f, PetDecor.Presets.FirstOrDefault(p => p != null && p.name == f.Item1)))
                .Where(x => x.Item2 != null).ToList();
            // Furniture rules whose name matches no PetDecor preset were dropped above. Each
            // remaining preset gets the new filter once; the Contains check keeps repeat builds
            // from adding it twice.
            foreach (var (_, preset) in allowed)
                try
                {
                    preset.allowedRoomFilters ??= new Il2CppSystem.Collections.Generic.List<RoomTypeFilter>();
                    if (!preset.allowedRoomFilters.Contains(filter)) preset.allowedRoomFilters.Add(filter);
                }
                catch (Exception e) { log.Add($"filter on {preset.name}: {e.Message}"); }
            // our kind goes into every room-kind list that holds the base room's
            // kind, so a piece the base's lists allow also shows up on ours
            int lists = 0, total = 0;
            // Scans every room-type filter in memory, including the game's own.
            foreach (var f in Resources.FindObjectsOfTypeAll<RoomTypeFilter>())
                try
                {
                    if (f == null || f == filter || f.roomClasses == null) continue;
                    var mine = false; var ours = false;
                    foreach (var c in f.roomClasses)
                        if (c != null)
                        {
                            // A base-class match counts by native pointer or by name, so a
                            // differently loaded copy of the base class also matches.
                            if (c.Pointer == baseRoom.roomClass.Pointer || c.name == baseRoom.roomClass.name) mine = true;
                            if (c.Pointer == roomClass.Pointer) ours = true;
                        }
                    total++;
                    // The ours flag keeps the new class from being added twice to one list. total
                    // counts only the filters that were checked.
                    if (mine && !ours) { f.roomClasses.Add(roomClass); lists++; }
                }
                catch { }
            log.Add($"like {baseRoom.name} ({baseRoom.roomClass.name}) in {lists} of {total} furniture lists");
            // Holds only the count from the most recently built place.
            _likeBase = lists;
            // Only the presets that matched a rule are passed on as the place's own pieces.
            RegisterRoomFurniture(def.Id, roomClass, baseRoom.roomClass, allowed.ConvertAll(x => x.Item2), log);

            // the clusters: the template's own, only for our kind, one piece each
            var made = 0; var clusters = new List<UnityEngine.Object>();
            // One cluster is built per allowed piece. In each rule, Item2 is the per-room maximum,
            // Item3 the essential flag and Item4 the room priority.
            foreach (var (rule, preset) in allowed)
                try
                {
                    var c = UnityEngine.Object.Instantiate(template);
                    // Spaces are stripped from the name, so place "Shop" with piece "Cat Bed"
                    // gives "Shop_CatBed".
                    c.name = def.Id + "_" + preset.name.Replace(" ", "");
                    PetDecor.MakeOwnIdentity(c, template, c.name);
                    var roomFilters = new Il2CppSystem.Collections.Generic.List<RoomTypeFilter>();
                    // only our kind
                    roomFilters.Add(filter);
                    c.allowedRoomFilters = roomFilters;
                    c.essentialFurniture = rule.Item3;
                    c.roomPriority = rule.Item4;
                    // A chance of 1 means the cluster is always tried, limited only by
                    // maximumPerRoom.
                    c.placementChance = 1f;
                    c.limitPerRoom = true;
                    c.maximumPerRoom = rule.Item2;
                    c.allowInCompanies = true;
                    c.allowInResidential = false;
                    c.allowOnStreets = false;
                    c.skipIfNoAddressInhabitants = false;
                    // the piece's class goes into the cluster's elements
                    var cls = preset.classes != null && preset.classes.Count > 0 ? preset.classes[0] : null;
                    var rules = 0;
                    // Each element is probed under three candidate field names. The first that
                    // currently holds a FurnitureClass and accepts the write counts, and rules
                    // tallies the rewritten elements.
                    foreach (var el in Native.Items(Native.Get(c, "clusterElements")))
                        foreach (var f in new[] { "furnitureClass", "furnClass", "furniture" })
                            if (Native.Get(el, f) is FurnitureClass && cls != null)
                                if (Native.Set(el, f, cls)) { rules++; break; }
                    // A cluster with no rewritten element is logged with its element's fields and
                    // never added to Toolbox.
                    if (rules == 0)
                        log.Add($"cluster {c.name}: no class field ({RuleFields(c)})");
                    else
                    {
                        try
                        {
                            // zeroNodeClasses gets the piece's class. A failure here is logged,
                            // but the cluster is still registered.
                            var zeroNode = new Il2CppSystem.Collections.Generic.List<FurnitureClass>();
                            zeroNode.Add(cls);
                            c.zeroNodeClasses = zeroNode;
                            c.updatePreCalculated = true;
                        }
                        catch (Exception e) { log.Add($"cluster {c.name} walls: {e.Message}"); }
                        // Only registered clusters are counted in made and kept for the MadePlace.
                        Toolbox.Instance.allFurnitureClusters.Add(c);
                        clusters.Add(c); made++;
                    }
                }
                catch (Exception e) { log.Add($"cluster {preset.name}: {e.Message}"); }

            var address = UnityEngine.Object.Instantiate(baseAddr);
            address.name = def.Id;
            PetDecor.MakeOwnIdentity(address, baseAddr, def.Id);
            var configs = new Il2CppSystem.Collections.Generic.List<RoomConfiguration>();
            // KeepBaseRoom decides whether the unit's first room is the base room itself or the
            // new configuration.
            configs.Add(def.KeepBaseRoom ? baseRoom : config);
            // the base's other rooms stay part of the unit
            foreach (var co in baseAddr.roomConfig)
                if (co != null && co != baseRoom && co.name != def.BaseAddress &&
                    co.name != baseAddr.name)
                    configs.Add(co);
            address.roomConfig = configs;
            // Limits the game to a single instance of this address.
            address.maxInstances = 1;
            // Set by field name; a failure is ignored.
            try { Native.Set(address, "presetName", def.Id); } catch { }

            // one company is one shop, with its own stock
            try
            {
                // Without a base company, the address gets no company of its own.
                if (baseAddr.company != null)
                {
                    var comp = UnityEngine.Object.Instantiate(baseAddr.company);
                    comp.name = def.Id;
                    PetDecor.MakeOwnIdentity(comp, baseAddr.company, def.Id);
                    try { Native.Set(comp, "presetName", def.Id); } catch { }
                    MenuPreset menu = null;
                    // With KeepMenus, the cloned company's menus are left untouched.
                    if (def.KeepMenus)
                        log.Add("menu: the base's own");
                    else
                    {
                        // MakeMenu is called only when Sells has entries.
                        if (def.Sells is { Length: > 0 })
                            menu = MakeMenu(def, comp, log);
                        // Menus are cleared either way. Selling stays on when Sells has entries,
                        // even if MakeMenu returned null.
                        ClearList(comp, "menus");
                        comp.enableSelling = menu != null || (def.Sells is { Length: > 0 });
                        if (menu != null)
                        {
                            comp.menus.Add(menu);
                            _placeMenus[def.Id] = menu;
                        }
                    }
                    // no fake sales records
                    comp.recordSalesData = false;
                    comp.previousFakeSalesRecords = 0;
                    try
                    {
                        // the base's sales ledger goes
                        var si = Native.Get(comp, "specialItems");
                        // Items whose name contains "SalesLedger" are removed. The list is rebuilt
                        // through its own Add method only when something was actually removed.
                        var kept = Native.Items(si).Where(x => !(NameOfObj(x) ?? "").Contains("SalesLedger")).ToList();
                        if (kept.Count != Native.Items(si).Count())
                        {
                            ClearList(comp, "specialItems");
                            var add = si?.GetType().GetMethod("Add");
                            foreach (var k in kept) add?.Invoke(si, new object[] { k });
                        }
                    }
                    catch { }
                    // This is set last, so an exception above leaves the address with the company
                    // reference the clone already carried.
                    address.company = comp;
                }
            }
            catch (Exception e) { log.Add($"company: {e.Message}"); }

            // Clusters holds the count of registered clusters, not the clusters themselves.
            var made2 = new MadePlace { Address = address, Room = config, Filter = filter, Class = roomClass, Clusters = made };
            // All gathers every object handed to RegisterInGameCaches.
            made2.All.AddRange(new UnityEngine.Object[] { address, config, filter, roomClass });
            foreach (var extra in def.ExtraRooms ?? Array.Empty<string>())
                try
                {
                    // Extra rooms are cloned from the new configuration and share the new class.
                    // They go only into All, not into the address's room list.
                    var next = UnityEngine.Object.Instantiate(config);
                    next.name = extra;
                    PetDecor.MakeOwnIdentity(next, config, extra);
                    next.roomClass = roomClass;
                    made2.All.Add(next);
                    log.Add("room " + extra);
                }
                catch (Exception e) { log.Add($"room {extra}: {e.Message}"); }
            if (address.company != null) made2.All.Add(address.company);
            // All PetDecor classes and presets are included; the Contains checks skip duplicates.
            foreach (var c in PetDecor.OwnClasses)
                if (c != null && !made2.All.Contains(c)) made2.All.Add(c);
            foreach (var p in PetDecor.Presets)
                if (p != null && !made2.All.Contains(p)) made2.All.Add(p);
            // The menu made above, if any, found through _placeMenus.
            if (_placeMenus.TryGetValue(def.Id, out var mine0)) made2.All.Add(mine0);
            made2.All.AddRange(clusters);
            // The place is cached before the caches are registered, so a later call returns it.
            _madePlaces[def.Id] = made2;
            RegisterInGameCaches(made2.All, log);
            // Only the first six log notes are appended to keep the status short.
            _placesInfo = $"{def.Id}: made from {def.BaseAddress} – {allowed.Count} pieces allowed, {made} furniture groups, {_cacheInfo}" +
                          (log.Count > 0 ? $" – {string.Join("; ", log.Take(6))}" : "");
            Mod.Log.Info("Places: " + _placesInfo);
            return made2;
        }
        catch (Exception e)
        {
            // Anything thrown during building ends here. The place stays uncached, so the next
            // MakePlace call starts over.
            _placesInfo = $"{def.Id}: making failed – {e.Message}";
            Mod.Log.Warning("Places: " + _placesInfo);
            return null;
        }
    }

    /// <summary>
    /// Returns true for null, for outside rooms, and for rooms whose describing text matches
    /// NotPlaceRoom. That text is a "Null" marker taken from the name, then the room type's name,
    /// then the preset's name. When those parts come out blank, the room's own name is matched
    /// instead.
    /// </summary>
    internal static bool NotForPlace(object room)
    {
        if (room == null) return true;
        try
        { if (Native.Get(room, "isOutside") is bool b && b) return true; }
        catch { }
        var key = (room as UnityEngine.Object)?.name ?? "";
        var sub = key.EndsWith(" Null") || key == "Null" ? "Null" : "";
        try { sub = sub + " " + Native.Get(Native.Get(room, "roomType"), "name") + " " + Native.Get(Native.Get(room, "preset"), "name"); }
        catch { }
        if (sub.Trim().Length == 0) sub = key;
        return NotPlaceRoom.IsMatch(sub);
    }

    /// <summary>
    /// Room size is the count of its nodes; 0 when the nodes are missing or reading them fails.
    /// FurnishAsPlace uses it to pick the largest room.
    /// </summary>
    internal static int RoomSize(object room)
    {
        try { var nodes = Native.Get(room, "nodes"); return nodes == null ? 0 : Convert.ToInt32(Native.Get(nodes, "Count") ?? 0); }
        catch { return 0; }
    }

    /// <summary>
    /// Diagnostic text for the log: up to 30 public property types and names of the cluster's first
    /// element, "no rules" when it has none, or "?" on failure.
    /// </summary>
    private static string RuleFields(FurnitureCluster c)
    {
        try
        {
            var el = Native.Items(Native.Get(c, "clusterElements")).FirstOrDefault();
            return el == null ? "no rules" :
                string.Join(", ", el.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Select(p => p.PropertyType.Name + " " + p.Name).Take(30));
        }
        catch { return "?"; }
    }

    /// <summary>
    /// Returns the list stored by RegisterRoomFurniture. An unknown or null id gets a fresh empty
    /// list that is not stored.
    /// </summary>
    internal static List<FurniturePreset> BaseFurnitureOf(string placeId) =>
        placeId != null && _baseFurniture.TryGetValue(placeId, out var l) ? l : new();

    /// <summary>our room kind's furniture look-up list holds the base kind's
    /// pieces and the place's own</summary>
    private static void RegisterRoomFurniture(string placeId, RoomClassPreset cls, RoomClassPreset baseCls,
        List<FurniturePreset> pieces, List<string> log)
    {
        try
        {
            // Read by name. It must be a generic type with two arguments, key and value, and a new
            // value of that value type is built for the new class.
            var look = Native.Get(Toolbox.Instance, "furnitureRoomTypeRef");
            if (look == null) { log.Add("no furnitureRoomTypeRef"); return; }
            var gen = look.GetType().GetGenericArguments();
            if (gen.Length != 2) { log.Add("furnitureRoomTypeRef: " + look.GetType().Name); return; }
            var own = Activator.CreateInstance(gen[1]);
            var add = gen[1].GetMethod("Add");
            var ours = new List<FurniturePreset>();
            // Stored before filling, so a place whose base lookup fails still has an empty list
            // registered.
            _baseFurniture[placeId] = ours;
            try
            {
                object key = null; var n = 0;
                // n counts the keys seen, for the log. A key matches the base class by native
                // pointer or by name.
                foreach (var k in EnumerateAll(look.GetType().GetProperty("Keys")?.GetValue(look)))
                {
                    n++;
                    if (k is RoomClassPreset rc && baseCls != null &&
                        (rc.Pointer == baseCls.Pointer || rc.name == baseCls.name)) { key = k; break; }
                }
                if (key != null)
                {
                    // The base class's pieces are copied into both the game's new value and the
                    // managed list.
                    foreach (var f in Native.Items(look.GetType().GetMethod("get_Item").Invoke(look, new[] { key }))
                                 .OfType<FurniturePreset>())
                    { add.Invoke(own, new object[] { f }); ours.Add(f); }
                }
                else log.Add($"{n} room kinds in the furniture look-up, not {baseCls?.name}");
            }
            catch (Exception e) { log.Add("base room furniture: " + ((e.InnerException ?? e).Message)); }
            log.Add($"{ours.Count} pieces from {(baseCls != null ? baseCls.name : "?")}");
            // The place's own pieces are appended after the base's, and the result becomes the
            // entry for the new class, replacing any entry already there.
            foreach (var f in pieces) add.Invoke(own, new object[] { f });
            look.GetType().GetMethod("set_Item").Invoke(look, new[] { cls, own });
        }
        catch (Exception e) { log.Add("room furniture: " + ((e.InnerException ?? e).Message)); }
    }

    private bool FurnishAsPlace(NewAddress unit, PlaceDef def, out string how, out NewRoom main)
    {
        how = ""; main = null;
        // The place comes from the cache when it already exists. Otherwise it is built here, and
        // its status text becomes the reason on failure.
        var made = MakePlace(def);
        if (made == null) { how = _placesInfo; return false; }
        try
        {
            var rooms = Native.Items(Native.Get(unit, "rooms")).OfType<NewRoom>()
                .Where(r => !NotForPlace(r)).ToList();
            // The room with the most nodes becomes the main room; on a tie, the first in unit
            // order wins.
            main = rooms.OrderByDescending(RoomSize).FirstOrDefault();
            if (main == null) { how = "no room"; return false; }
            main.SetConfiguration(made.Room);
            // Both the controller and FurnishRoom are found by reflection, so a missing type or
            // method is reported rather than thrown.
            var gen = GameType("GenerationController")?
                .GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            var m = gen?.GetType().GetMethod("FurnishRoom");
            if (m == null) { how = "no GenerationController.FurnishRoom"; return false; }
            m.Invoke(gen, new object[] { main });
            var ours = 0; var all = 0;
            // Counts all placed pieces and those that are pet furniture. Pet pieces not yet
            // spawned are spawned, and spawn errors are ignored.
            foreach (var x in Native.Items(Native.Get(main, "individualFurniture")))
                if (x is FurnitureLocation loc && loc.furniture != null)
                {
                    all++;
                    if (PetDecor.IsPetFurniture(loc.furniture.name))
                    {
                        ours++;
                        if (loc.spawnedObject == null) { try { loc.SpawnObject(true); } catch { } }
                    }
                }
            how = $"the game furnished '{main.name}': {ours} of ours, {all} pieces in all";
            // The unit counts as furnished only with at least four pet pieces, e.g. 3 of ours
            // gives false.
            return ours >= 4;
        }
        catch (Exception e) { how = "furnishing failed: " + ((e.InnerException ?? e).Message); return false; }
    }

    /// <summary>the places are registered once Toolbox has its address presets,
    /// checked every second</summary>
    private void DeclareCustomPlaces()
    {
        // The tick keeps firing after registration; RegisterPlaces then returns at once.
        Mod.Ticks.Every(1.0, "custom places", RegisterPlaces);
    }

    private void RegisterPlaces()
    {
        // Waits for PetDecor presets, which supply every place's pieces.
        if (_placesRegistered || PetDecor.Presets.Count == 0) return;
        Toolbox tb;
        try { tb = Toolbox.Instance; } catch { return; }
        if (tb == null || tb.allAddressPresets == null || tb.allAddressPresets.Count == 0) return;
        // Set before the loop, so a definition that fails here is not tried again by later ticks.
        _placesRegistered = true;
        var log = new List<string>();
        foreach (var def in AllPlaces)
            try
            {
                var made = MakePlace(def);
                _placeInfos[def.Id] = _placesInfo;
                if (made == null) { log.Add(def.Id + " not made"); continue; }
                var address = made.Address;
                // unless offered to cities, a place only goes into reserved units
                if (_placesInCities == null || !_placesInCities.Value)
                {
                    address.baseScore = 0;
                    ClearList(address, "compatible");
                }
                // not offered for bar/restaurant units, bar the music bar itself
                var drop = def == MusicBarDef ? 0 : RemoveFromList(address, "compatible",
                    o => EateryUnit.IsMatch(NameOfObj(o) ?? ""));
                if (drop > 0) Mod.Log.Info($"Places: {def.Id}: not offered for bar/restaurant units ({drop})");
                address.maxInstances = 1;
                // The pet shop and places marked OnlyReserved are always restricted this way,
                // whatever the city option says.
                if (def == PetShopDef || def.OnlyReserved)
                {
                    address.baseScore = 0;
                    ClearList(address, "compatible");
                }
                try
                {
                    var mf = address.minMaxFloors;
                    // Floors are clamped so x is at least 0 and y is at least the clamped x: (-1,
                    // -2) becomes (0, 0) and (2, 1) becomes (2, 2).
                    address.minMaxFloors = new Vector2(Mathf.Max(0f, mf.x), Mathf.Max(Mathf.Max(0f, mf.x), mf.y));
                }
                catch { }
                // The Contains check keeps an address from being listed twice.
                if (!tb.allAddressPresets.Contains(address)) tb.allAddressPresets.Add(address);
                log.Add(def.Id);
            }
            catch (Exception e) { log.Add(def.Id + " failed: " + e.Message); Mod.Log.Warning("Places: " + def.Id + " register failed: " + e.Message); }
        _placesRegInfo = $"{string.Join(", ", log)} registered ({tb.allAddressPresets.Count} address presets) – " +
                         (_placesInCities?.Value == true ? "offered to new cities (one of each) and reserved units" : "only for reserved units");
        Mod.Log.Info("Places: " + _placesRegInfo);
    }

    /// <summary>Il2Cpp lists: removes what a predicate says</summary>
    private static int RemoveFromList(object owner, string field, Func<object, bool> match)
    {
        // Rebuilds the list through its own Clear and Add methods and returns how many items were
        // removed. Returns 0 when the list is null, when nothing matches or when anything throws.
        try
        {
            var list = Native.Get(owner, field);
            if (list == null) return 0;
            var keep = Native.Items(list).Where(o => !match(o)).ToList();
            var before = Native.Items(list).Count();
            if (keep.Count == before) return 0;
            list.GetType().GetMethod("Clear")?.Invoke(list, null);
            var add = list.GetType().GetMethod("Add");
            foreach (var k in keep) add?.Invoke(list, new[] { k });
            return before - keep.Count;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Clears the list if it exists; a missing field or a failed call is ignored.
    /// </summary>
    private static void ClearList(object owner, string field)
    {
        try
        {
            var list = Native.Get(owner, field);
            list?.GetType().GetMethod("Clear")?.Invoke(list, null);
        }
        catch { }
    }
}
