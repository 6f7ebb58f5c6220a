/*
 * Handles the player's pet-sitting jobs, hangs a staff photo board in shelter places, and builds a
 * text report of the game's place and furniture types for probing. Sitting pets are handed back
 * and paid for when the player stands at their home address on or after the due day, and feeding a
 * sat pet counts at most once per game day. EnsureStaffBoard looks for an existing board, then
 * tries rooms with HangBoard and fills the board with PinStaffPhotos. HangBoard records its first
 * failure reason in _lastBoardError, which EnsureStaffBoard reports and clears, and it reads
 * _shelterInfo after each PlaceGameFurniture attempt. DumpPlaces and its helpers AllOf and
 * NameOfObj only read game data through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using SodApi;
using TMPro;
using UnityEngine;
using Debug = System.Diagnostics.Debug;

namespace NewLife
{
    public sealed partial class Plugin : SodPlugin<Plugin>
    {
        /// <summary>
        /// Builds one status line ending in a newline. The scent is shown only while it is valid
        /// and the real-time clock is still before _scentUntil. Each sitting pet is listed with its
        /// owner, the day it is due back and how many days it was fed. _usefulInfo is appended only
        /// when it is non-empty.
        /// </summary>
        private string UsefulLine() =>
            $"  jobs: scent {(_scent.IsValid && Time.realtimeSinceStartup < _scentUntil ? _scent.Name : "none")}, " +
            $"bodies sniffed {_sniffed.Count}, " +
            $"sitting {string.Join(", ", MyPets.Where(p => p.Sitting).Select(p => p.Name + " for " + p.SitOwner + " until day " + p.SitUntil + ", fed " + p.SitFedDays))}" +
            (_usefulInfo.Length > 0 ? ", " + _usefulInfo : "") + "\n";

        /// <summary>
        /// Hands back sat pets once their time is up, but only while the player is at the pet's
        /// home address.
        /// </summary>
        private void SittingReturn()
        {
            AddressRef here = Sod.Player.Address;
            // Without a valid current address there is nothing to compare SitHome against, so
            // nothing happens.
            if (!here.IsValid) return;
            long today = Sod.Time.Now.DayIndex;
            // The list is copied because ChangePets removes pets from MyPets inside this loop.
            // Only pets whose SitHome is the current address are handled.
            foreach (var p in MyPets.Where(q => q.SitHome == here.Id).ToList())
            {
                // Early visits get a reminder at most once every 120 real seconds per pet. A pet
                // with no entry in _sitToldAt is told at once.
                if (today < p.SitUntil)
                {
                    if (!_sitToldAt.TryGetValue(p.Id, out float then) || Time.realtimeSinceStartup - then > 120f)
                    {
                        _sitToldAt[p.Id] = Time.realtimeSinceStartup;
                        Sod.Hud.Notify(Lang.F($"{p.SitOwner} isn't back yet – {p.Name} stays with you a little longer."));
                    }
                    continue;
                }
                // Full pay if the pet was fed on at least one day, otherwise half, rounded down by
                // integer division: a SitPay of 45 unfed gives 22.
                int pay = p.SitFedDays > 0 ? p.SitPay : p.SitPay / 2;
                // The pet leaves the saved list, its spawned actors are removed, and any retry
                // entry for its home address is dropped.
                ChangePets(l => l.RemoveAll(q => q.Id == p.Id));
                RemoveActors(a => a.PetId == p.Id);
                _retryAt.Remove(p.SitHome);
                // A failure while paying is swallowed, so the notice and the log line still
                // follow.
                try { OwnMoney(pay, true); } catch { }
                Sod.Hud.Notify(p.SitFedDays > 0
                    ? Lang.F($"{p.SitOwner} is happy to have {p.Name} back: {pay} Crows.")
                    : Lang.F($"{p.SitOwner} has {p.Name} back – \"Did you even feed them?\" Only {pay} Crows."),
                    NotifyStyle.Success);
                Mod.Log.Info($"Pets: gave {p.Name} back to {p.SitOwner} – {pay} Crows");
            }
        }

        /// <summary>
        /// Counts a feeding for a sat pet, at most once per game day; other pets are ignored.
        /// </summary>
        private void SatPetFed(PetActor actor)
        {
            PetState p = PetById(actor.PetId);
            if (p == null || !p.Sitting) return;
            long today = Sod.Time.Now.DayIndex;
            // A second feeding on the same day returns here, so SitFedDays grows by at most one
            // per day.
            if (p.SitFedDay == today) return;
            // The update is applied to the entry matched by Id inside ChangePets, not to the
            // object returned by PetById.
            ChangePets(l =>
            {
                PetState mine = l.FirstOrDefault(q => q.Id == p.Id);
                if (mine != null)
                {
                    mine.SitFedDay = today;
                    mine.SitFedDays++;
                }
            });
        }

        // ---- the board at the shelter -------------------------------------------------

        private void EnsureStaffBoard(NewAddress place, NewRoom main)
        {
            // Makes sure one staff board is up somewhere in the place. The outcome, including any
            // exception message, is only reported through _boardInfo.
            if (place == null) return;
            try
            {
                // Rooms are read from the native "rooms" field, keeping only NewRoom items.
                List<NewRoom> rooms = Native.Items(Native.Get(place, "rooms")).OfType<NewRoom>().ToList();
                foreach (NewRoom room in rooms)
                {
                    foreach (object o in Native.Items(Native.Get(room, "individualFurniture")))
                    {
                        // A board is recognised by its furniture name. Finding one in any room
                        // ends the method, so a second board is never hung.
                        if (o is FurnitureLocation fl && fl.furniture != null && fl.furniture.name == StaffBoardPreset)
                        {
                            _boardInfo = "a board is up in '" + room.name + "'";
                            return;
                        }
                    }
                }

                FurniturePreset board = null;
                // The preset is looked up by the same name among all furniture the game has
                // loaded.
                foreach (FurniturePreset fp in Toolbox.Instance.allFurniture)
                {
                    if (fp != null && fp.name == StaffBoardPreset)
                    {
                        board = fp;
                        break;
                    }
                }
                if (board == null)
                {
                    _boardInfo = "no EmployeePhotoBoard in this game version";
                    return;
                }

                // Null rooms are dropped and the main room is tried first. OrderBy is stable, so
                // the other rooms keep their order.
                foreach (NewRoom room in rooms.Where(r => r != null).OrderBy(r => r == main ? 0 : 1).ToList())
                {
                    // Rooms marked NotForPlace are skipped, unless one is the main room or its
                    // name contains back, staff or break in any case.
                    if (NotForPlace(room) && room != main && !Regex.IsMatch(room.name ?? "", "back|staff|break", RegexOptions.IgnoreCase))
                        continue;
                    FurnitureLocation hung = HangBoard(board, room);
                    // A room with no usable spot falls through to the next room.
                    if (hung == null) continue;
                    int photos = PinStaffPhotos(place, hung);
                    _boardInfo = $"board hung in '{room.name}', {photos} photos";
                    Mod.Log.Info("Places: " + place.name + ": staff " + _boardInfo);
                    return;
                }
                // When every room fails, the recorded reasons are shown, then cleared so the next
                // call starts with an empty error.
                _boardInfo = "no free wall for the board" + (_lastBoardError.Length > 0 ? " (" + _lastBoardError + ")" : "");
                _lastBoardError = "";
            }
            catch (Exception e) { _boardInfo = "board: " + e.Message; }
        }

        /// <summary>
        /// Looks for a free floor node beside a wall and away from doors, and tries to place the
        /// board there facing into the room. It returns the placement or null, leaving the reason
        /// in _lastBoardError.
        /// </summary>
        private FurnitureLocation HangBoard(FurniturePreset preset, NewRoom room)
        {
            var nodes = new List<(NewNode node, Vector3 pos, NewRoom room)>();
            foreach (object o in EnumerateAll(Native.Get(room, "nodes")))
            {
                if (o is NewNode node && NodePos(node) is Vector3 pos)
                    nodes.Add((node, pos, room));
            }
            if (nodes.Count == 0)
            {
                // Only the first error across all tried rooms is kept as the main reason.
                if (_lastBoardError.Length == 0) _lastBoardError = "'" + room.name + "': no floor spots";
                return null;
            }

            // step is the spacing between neighbouring nodes, used both for neighbour tests and
            // for door distance.
            float step = NodeStep(nodes);
            // The floor height is the most common node height, rounded to half units. A node at y
            // 0.03 rounds to 0, and one at 3.1 rounds to 3. Nodes more than 0.5 away from that
            // height are dropped, so other levels do not count as neighbours.
            float floor = nodes.GroupBy(x => Mathf.Round(x.pos.y * 2f)).OrderByDescending(g => g.Count()).First().Key / 2f;
            nodes = nodes.Where(x => Mathf.Abs(x.pos.y - floor) < 0.5f).ToList();

            // A neighbour exists if some kept node lies within half a step of the point on both x
            // and z.
            bool HasNode(Vector3 p) =>
                nodes.Any(n => Mathf.Abs(n.pos.x - p.x) < step / 2f && Mathf.Abs(n.pos.z - p.z) < step / 2f);

            // Nodes covered or anchored by existing furniture are collected by native pointer.
            // Each field is read in its own try, so one failing read does not lose the other.
            var occupied = new HashSet<IntPtr>();
            foreach (object o in Native.Items(Native.Get(room, "individualFurniture")))
            {
                if (o is not FurnitureLocation fl) continue;
                try
                {
                    foreach (object c in Native.Items(fl.coversNodes))
                        if (c is NewNode n) occupied.Add(n.Pointer);
                }
                catch { }
                try
                {
                    if (fl.anchorNode != null) occupied.Add(fl.anchorNode.Pointer);
                }
                catch { }
            }

            // Each entrance is reduced to the midpoint between its two nodes. Windows and
            // entrances that InnerEntrance accepts are ignored, and those with a door go to doors,
            // the rest to openings.
            var doors = new List<Vector3>();
            var openings = new List<Vector3>();
            try
            {
                foreach (object e in Native.Items(Native.Get(room, "entrances")))
                {
                    string kind = Native.Get(e, "accessType")?.ToString() + " " + NameOfObj(Native.Get(e, "door"));
                    if (kind.IndexOf("window", StringComparison.OrdinalIgnoreCase) >= 0 || InnerEntrance(e)) continue;
                    if (NodePos(Native.Get(e, "fromNode")) is not Vector3 from || NodePos(Native.Get(e, "toNode")) is not Vector3 to) continue;
                    (Native.Get(e, "door") != null ? doors : openings).Add((from + to) / 2f);
                }
            }
            catch { }
            // Doorless openings are avoided only when there are few of them: at most max(8,
            // nodes/4). With 40 nodes the limit is 10, so 12 openings would be ignored.
            if (openings.Count <= Math.Max(8, nodes.Count / 4)) doors.AddRange(openings);

            int covered = 0, nearDoor = 0, noWall = 0, tried = 0;
            // Nodes are scanned by x then z, so the first fitting spot is always the same for the
            // same room.
            foreach (var x in nodes.OrderBy(q => q.pos.x).ThenBy(q => q.pos.z))
            {
                if (occupied.Contains(x.node.Pointer)) { covered++; continue; }
                // Nodes closer than one step to a door midpoint, measured on the floor plane, are
                // skipped.
                if (doors.Any(d => Vector2.Distance(new Vector2(d.x, d.z), new Vector2(x.pos.x, x.pos.z)) < step)) { nearDoor++; continue; }

                bool wall = false;
                // A direction with no neighbouring node counts as a wall on that side.
                foreach (Vector3 dir in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                {
                    if (HasNode(x.pos + dir * step)) continue;
                    wall = true;
                    tried++;
                    // The board faces away from the missing neighbour, snapped to 90 degrees. Back
                    // gives 0, left 90, forward 180, and right gives -90, which becomes 270. The
                    // opposite angle is tried next.
                    int facing = ((int)Mathf.Round(Mathf.Atan2(-dir.x, -dir.z) * Mathf.Rad2Deg / 90f) * 90 + 360) % 360;
                    foreach (int angle in new[] { facing, (facing + 180) % 360 })
                    {
                        // _shelterInfo is cleared before each attempt, so a failure message read
                        // afterwards comes from that attempt.
                        _shelterInfo = "";
                        FurnitureLocation placed = PlaceGameFurniture(preset, x.node, room, angle);
                        if (placed != null) return placed;
                        if (_lastBoardError.Length == 0) _lastBoardError = _shelterInfo;
                    }
                }
                if (!wall) noWall++;
            }

            // The counters explain why no node worked, and they are appended when an earlier
            // reason is already recorded.
            if (_lastBoardError.Length == 0)
                _lastBoardError = $"'{room.name}': {nodes.Count} spots – {covered} taken, {nearDoor} by a door, {noWall} not by a wall, {tried} tried";
            else
                _lastBoardError += $" ('{room.name}': {covered} taken, {nearDoor} by a door, {tried} tried)";
            return null;
        }

        /// <summary>
        /// Pins one photo per staff member into the board's slots and returns how many were pinned.
        /// It stops when slots run out, at a worker without a Human, or on the first failed spawn.
        /// </summary>
        private int PinStaffPhotos(NewAddress place, FurnitureLocation board)
        {
            object photo = null;
            // The photo preset is the first of these names that resolves; lookup errors just move
            // on to the next name.
            foreach (string name in new[] { PhotoSlotDefault, "EmployeePhotograph", "StaffPhoto" })
            {
                try
                {
                    photo = Sod.Presets.Interactable(name);
                    if (photo != null) break;
                }
                catch { }
            }
            if (photo == null) return 0;

            List<object> slots = PhotoSlotsOf(board, PhotoSlotDefault);
            int pinned = 0;
            foreach (ShelterWorker worker in StaffAt(place))
            {
                if (pinned >= slots.Count) break;
                if (worker.Human == null) break;
                try
                {
                    // The board and the chosen slot are handed to the spawn call keyed by their
                    // types.
                    var passed = new Dictionary<Type, object>
                    {
                        [GameType("FurnitureLocation")] = board,
                        [slots[pinned].GetType()] = slots[pinned],
                    };
                    object spawned = Create("CreateFurnitureSpawnedInteractable", photo, worker.Human, Vector3.zero, Vector3.zero, passed);
                    if (spawned == null) break;
                    // A spawned photo is only counted after it has been loaded into the world.
                    CallFirst(spawned, new[] { "LoadInteractableToWorld" }, "spawnedObject");
                    pinned++;
                }
                catch (Exception e)
                {
                    Mod.Log.Info("Places: staff photo: " + e.Message);
                    break;
                }
            }
            return pinned;
        }

        /// <summary>
        /// Builds a text report of the game's place-related types, their member lists, example
        /// presets, the shelter unit's rooms and matching method signatures. An exception stops the
        /// report but keeps what was written so far.
        /// </summary>
        private string DumpPlaces()
        {
            StringBuilder sb = new("== Places (custom places probe, step 1)\n");
            try
            {
                Type[] types = GameTypes();
                // Types are matched by simple name, and the first match wins.
                Type FindGameType(string name) => types.FirstOrDefault(t => t.Name == name);

                foreach (string name in PlaceTypeNames)
                {
                    Type t = FindGameType(name);
                    if (t == null) { sb.AppendLine($"  -- {name}: not found"); continue; }
                    sb.AppendLine($"  -- {t.FullName} : {t.BaseType?.Name}");
                    // At most 200 members are listed per type, followed by any nested enums with
                    // their values.
                    foreach (MemberInfo m in OwnMembers(t).Take(200))
                        sb.AppendLine(MemberLine(m));
                    foreach (Type nested in t.GetNestedTypes().Where(x => x.IsEnum))
                        sb.AppendLine($"    enum {nested.Name}: {string.Join(", ", Enum.GetNames(nested))}");
                }

                // Living spaces, the way they are described.
                foreach (string name in new[] { "AddressPreset", "CompanyPreset", "RoomConfiguration", "RoomTypePreset", "RoomClassPreset", "RoomTypeFilter", "FurnitureCluster", "OccupationPreset" })
                {
                    Type t = FindGameType(name);
                    if (t == null) continue;
                    List<object> all = AllOf(t);
                    // At most 400 names are printed per preset type, while the count shows the
                    // full total.
                    sb.AppendLine($"  all {name} ({all.Count}): {string.Join(", ", all.Select(o => NameOfObj(o)).Take(400))}");
                }
                Type ap = FindGameType("AddressPreset");
                // An example address preset is picked by a shop-like name. Its company is read
                // from either of two field names.
                object example = ap == null ? null : AllOf(ap).FirstOrDefault(o => Regex.IsMatch(NameOfObj(o), "Pawn|Hardware|Shop|Diner|Chemist", RegexOptions.IgnoreCase));
                if (example != null)
                {
                    DumpValues(sb, "example AddressPreset", example);
                    object company = Native.Get(example, "company") ?? Native.Get(example, "companyPreset");
                    if (company != null) DumpValues(sb, "its CompanyPreset", company);
                    // Only the first four room configurations of the example are described.
                    foreach (object rc in Native.Items(Native.Get(example, "roomConfig")).Take(4))
                    {
                        DumpValues(sb, "its RoomConfiguration", rc);
                        object rt = Native.Get(rc, "roomType");
                        if (rt != null) DumpValues(sb, "  room type", rt);
                        object cls = Native.Get(rc, "roomClass");
                        if (cls != null) DumpValues(sb, "  room class", cls);
                    }
                }
                Type fc = FindGameType("FurnitureCluster");
                if (fc != null)
                {
                    List<object> all = AllOf(fc);
                    // A shop-like cluster is preferred, otherwise the first one found.
                    object ex = all.FirstOrDefault(o => Regex.IsMatch(NameOfObj(o), "Shop|Shelf|Counter|Display", RegexOptions.IgnoreCase)) ?? all.FirstOrDefault();
                    if (ex != null) DumpValues(sb, "example FurnitureCluster", ex);
                }

                Type filter = FindGameType("RoomTypeFilter");
                object example3 = filter == null ? null : AllOf(filter).FirstOrDefault();
                if (example3 != null) DumpValues(sb, "example RoomTypeFilter", example3);

                // A shelter unit that already exists is the best description available of its
                // own interior: what is in each room, and what the company and unit are.
                NewAddress unit = ShelterUnit;
                if (unit != null)
                {
                    sb.AppendLine($"  shelter unit #{unit.id} '{unit.name}': address preset {NameOfObj(unit.addressPreset)}, company {(unit.company != null ? unit.company.name : "none")}");
                    foreach (object rm in Native.Items(Native.Get(unit, "rooms")))
                    {
                        List<string> furn = Native.Items(Native.Get(rm, "individualFurniture"))
                            .OfType<FurnitureLocation>().Select(fl => fl.furniture != null ? fl.furniture.name : "?").ToList();
                        sb.AppendLine($"    room '{NameOfObj(rm)}': type {NameOfObj(Native.Get(rm, "roomType"))}, preset {NameOfObj(Native.Get(rm, "preset"))}, " +
                            $"nodes {RoomSize(rm)}, furniture {furn.Count}{(NotForPlace(rm) ? " (not for the place)" : "")}" +
                            (furn.Count > 0 ? ": " + string.Join(", ", furn.GroupBy(x => x).Select(g => g.Count() > 1 ? $"{g.Key} ×{g.Count()}" : g.Key)) : ""));
                    }
                }

                try
                {
                    // The clusters our furniture is filed under (named after it).
                    foreach (FurnitureCluster cluster in Toolbox.Instance.allFurnitureClusters)
                    {
                        // Only clusters whose names carry the shelter's id followed by an
                        // underscore are listed.
                        if (cluster == null || !cluster.name.StartsWith(ShelterDef.Id + "_")) continue;
                        object el = Native.Items(Native.Get(cluster, "clusterElements")).FirstOrDefault();
                        object cls = el == null ? null : Native.Get(el, "furnitureClass");
                        sb.AppendLine($"    group {cluster.name}: class {NameOfObj(cls)}, priority {cluster.roomPriority}, " +
                            $"essential {cluster.essentialFurniture}, most {cluster.maximumPerRoom}, min room {cluster.minimumRoomSize}, " +
                            $"zero-node walls {cluster.minimumZeroNodeWallCount}-{cluster.maximumZeroNodeWallCount} ({string.Join(", ", Native.Items(Native.Get(cluster, "zeroNodeClasses")).Select(NameOfObj))})");
                    }
                    // The first class of the first non-null pet decor preset is dumped as an
                    // example.
                    FurniturePreset example2 = PetDecor.Presets.FirstOrDefault(x => x != null);
                    FurnitureClass cls2 = example2?.classes != null && example2.classes.Count > 0 ? example2.classes[0] : null;
                    if (cls2 != null) DumpValues(sb, "pet furniture class", cls2);
                }
                catch (Exception e) { sb.AppendLine("    groups: " + e.Message); }

                // Who decides what is in a place: methods with the word in them, to read
                // instead (and to call if one will do).
                Regex useful = new("Furnish|GenerateRoom|SetupRoom|SetRoomType|SetConfig|AddRoom|AssignRoom|" +
                                   "CreateCompany|SetupCompany|AddCompany|GenerateInterior|Decorate|PlaceFurniture|" +
                                   "GetValidFurniture|FurnitureCluster|SetAddressPreset|CreateAddress", RegexOptions.IgnoreCase);
                int methods = 0;
                // Types outside System namespaces are scanned in name order. Method lines are
                // capped at 160 in total, and the outer break stops the scan once the cap is
                // reached.
                foreach (Type t in types.Where(t => t.Namespace == null || !t.Namespace.StartsWith("System")).OrderBy(t => t.Name))
                {
                    MethodInfo[] ms;
                    // Types whose method list cannot be read are skipped.
                    try { ms = t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly); }
                    catch { continue; }
                    foreach (MethodInfo m in ms.Where(m => useful.IsMatch(m.Name)))
                    {
                        sb.AppendLine($"  method {t.Name}.{m.Name}({string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name))}) : {m.ReturnType.Name}");
                        if (++methods >= 160) break;
                    }
                    if (methods >= 160) break;
                }

                // What those types read for, by name: usually enough to know what drives them.
                foreach (string name in new[] { "Toolbox", "CityData", "GenerationController", "CityConstructor", "InteriorCreator", "AssetLoader" })
                {
                    Type t = FindGameType(name);
                    if (t == null) continue;
                    // At most 60 fields or properties per type are listed, and only when their
                    // names match the keyword pattern.
                    List<MemberInfo> ms = OwnMembers(t).Where(m => (m is FieldInfo || m is PropertyInfo)
                        && Regex.IsMatch(m.Name, "room|furn|cluster|address|company|preset|occupation|filter", RegexOptions.IgnoreCase)).Take(60).ToList();
                    if (ms.Count > 0) sb.AppendLine("  " + name + ": " + string.Join("; ", ms.Select(m => MemberLine(m).Trim())));
                }
            }
            catch (Exception e) { sb.AppendLine("  probe failed: " + e.Message); }
            return sb.ToString();
        }

        /// <summary>
        /// Collects every loaded instance of a game type by wrapping each native pointer with the
        /// type's pointer constructor. Items that fail to wrap are dropped, and a failed search
        /// gives an empty list.
        /// </summary>
        private static List<object> AllOf(Type t)
        {
            var list = new List<object>();
            try
            {
                foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.From(t)))
                {
                    try { list.Add(Activator.CreateInstance(t, o.Pointer)); } catch { }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Gives "-" for null, the object's name property if it is a string, otherwise ToString,
        /// and "?" if reading throws.
        /// </summary>
        private static string NameOfObj(object o)
        {
            if (o == null) return "-";
            try { return o.GetType().GetProperty("name")?.GetValue(o) as string ?? o.ToString(); } catch { return "?"; }
        }
    }
}
