/*
 * Clears and refurnishes the rooms of a unit, spawns and adopts shelter animals, and picks the
 * game furniture used for counters and shop surfaces. ClearMainRoom and PlaceMainRoom prepare a
 * room, and FurnishMoreRooms repeats the layout in further rooms, appending its result to
 * _layoutInfo. ShelterAnimals runs while the player is near the shelter: it counts placed kennels,
 * fills them, and tops up wandering animals, keyed per three-day batch, through
 * SpawnShelterAnimal. AdoptShelterActor turns such an actor into a saved pet and records its key
 * in ShelterTaken so it is not spawned again. ShopPiece caches its picks in _shopPiece, and
 * ShelterSurfaces dresses the surfaces in _surfaces once their game piece has spawned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SodApi;
using UnityEngine;

namespace NewLife
{
    public sealed partial class Plugin : SodPlugin<Plugin>
    {
        /// <summary>
        /// Checks for a wall at head height: a ray starts 2.1 above the point and runs 1.4 along
        /// the wall direction. Any hit counts as a wall, and so does a failed cast, so errors lean
        /// towards treating the side as blocked.
        /// </summary>
        private static bool TallWallAt(Vector3 at, (int x, int z) wallDir)
        {
            try
            {
                var side = new Vector3(wallDir.x, 0f, wallDir.z);
                return Physics.Raycast(at + Vector3.up * 2.1f, side, 1.4f, Physics.AllLayers,
                    QueryTriggerInteraction.Ignore);
            }
            catch { return true; }
        }

        /// <summary>One of our own counter pieces (ours are named "NewLife ...").</summary>
        private static bool IsOurs(string n)
        {
            // Unity appends "(Clone)" to instantiated copies, so it is removed to compare base
            // names. A null name becomes empty.
            n = (n ?? "").Replace("(Clone)", "").Trim();
            // A piece is ours if its name carries the mod prefix or PetDecor knows it as a decor
            // item.
            return n.StartsWith("NewLife") || PetDecor.ItemOf(n) != null;
        }

        /// <summary>Something that sticks out over the shop's own counter, the one you'd lean over to reach it.</summary>
        private static bool WallInTheWay(Vector3 at, (int x, int z) side)
        {
            // A failed raycast is swallowed and the method reports no obstruction.
            try
            {
                var move = new Vector3(side.x, 0f, side.z);
                // Casts at one height, 1.2 up, both ways along the side for 0.6. The first hit on
                // a collider that is not ours returns true, and hits on our own pieces are
                // ignored.
                foreach (var up in new[] { 1.2f })
                    foreach (var dir in new[] { move, -move })
                        if (Physics.Raycast(at + Vector3.up * up, dir, out var hit, 0.6f,
                                Physics.AllLayers, QueryTriggerInteraction.Ignore) && hit.collider != null)
                        {
                            if (!IsOurs(hit.collider.gameObject.name)) return true;
                        }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Empty the MAIN room first – the shelter comes with all its seats stacked there, and
        /// only deleting them frees the room for the new layout.
        /// </summary>
        private int ClearMainRoom(NewAddress a, NewRoom room, bool keepCounter)
        {
            // Shops you own keep every fitting and report zero pieces removed.
            if (room == null) return 0;
            if (a.id == OwnedBusinessId || a.id == OwnedBranchId) return 0;   // YOUR shop: its fittings stay
            var n = 0;
            // The list is copied first so that deleting pieces does not change the collection
            // being walked.
            foreach (var o in Native.Items(Native.Get(room, "individualFurniture")).ToList())
            {
                if (!(o is FurnitureLocation f) || f.furniture == null) continue;
                var fn = f.furniture.name ?? "";
                if (KeepFurniture.IsMatch(fn)) continue;
                // Game pieces that are work positions stay, so staff still have their spots, and
                // they are counted in _workSpotsKept. If reading the flag throws, the piece goes
                // on to the later checks.
                try { if (!PetDecor.IsModFurniture(fn) && f.furniture.isWorkPosition) { _workSpotsKept++; continue; } } catch { }
                // With keepCounter set, game counters (SurfaceKind 1) stay too. Mod counters are
                // still removed.
                if (keepCounter && !PetDecor.IsModFurniture(fn) && SurfaceKind(fn) == 1) continue;
                try { if (f.furniture.decorClass == FurniturePreset.DecorClass.crucial) continue; } catch { }
                // Only deletions that succeed are counted in the result.
                if (DeleteFurniture(f)) n++;
            }
            return n;
        }

        /// <summary>The room to fill: a big proper room (4 or more squares) if there is one, else the main room.</summary>
        private static NewRoom PlaceMainRoom(NewAddress a, PlaceDef def)
        {
            try
            {
                // The largest room not excluded by NotForPlace and not literally named "null" is
                // taken if it has at least 4 squares.
                var big = Native.Items(Native.Get(a, "rooms")).OfType<NewRoom>()
                    .Where(r => r.name != "null" && !NotForPlace(r)).OrderByDescending(r => RoomSize(r)).FirstOrDefault();
                if (big != null && RoomSize(big) >= 4) return big;
                // The second pass also drops back, service and circulation rooms by room or preset
                // name, and it too needs 4 squares.
                var alt = Native.Items(Native.Get(a, "rooms")).OfType<NewRoom>()
                    .Where(r => r.name != "null" && !NotForPlace(r))
                    .Where(r => !System.Text.RegularExpressions.Regex.IsMatch(r.name + " " + NameOfObj(Native.Get(r, "preset")),
                        "back|store|stock|staff|office|bath|toilet|washroom|kitchen|stair|hall|corridor|lift|null",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    .OrderByDescending(r => RoomSize(r)).FirstOrDefault();
                if (alt != null && RoomSize(alt) >= 4) return alt;
            }
            catch { }
            // Reached on error too, so a room is returned whenever MainRoom finds one. It can be
            // null when the unit has no usable room.
            return MainRoom(a);
        }

        /// <summary>
        /// With AISLES on, the other rooms of the unit get the same layout.
        /// </summary>
        private int FurnishMoreRooms(NewAddress a, NewRoom main, ShopLayout layout, bool clear)
        {
            // Extra rooms are only furnished when aisles are on and the game's own furniture is
            // not being kept.
            if (layout == null || layout.KeepGameFurniture || !layout.Aisles) return 0;
            // Without a MoreRooms plan, the other rooms get only the aisle layout of the main one.
            // Desk, plants and all item lists are emptied.
            var second = layout.MoreRooms ?? new ShopLayout
            {
                PlaceId = layout.PlaceId, Aisles = true, RowsAcross = layout.RowsAcross,
                Desk = false, Plants = false, WallRun = layout.WallRun, Center = layout.Center,
                Floor = new string[0], Counter = new string[0], Tables = new string[0][], Shelves = new string[0][],
            };
            // A dedicated MoreRooms plan may go into staff or office rooms and needs only 4
            // squares. The copied aisle layout avoids back and staff rooms and needs 8 squares.
            var notThese = layout.MoreRooms != null
                ? "store|stock|bath|toilet|washroom|kitchen|stair|hall|corridor|lift|null"
                : "back|store|staff|office|employee|break|manager|stock";
            var minSize = layout.MoreRooms != null ? 4 : 8;
            var n = 0;
            var rooms = 0;
            var src = _layoutInfo;
            // Staff-like rooms come first and larger rooms after them. Example: with MoreRooms
            // set, a 6-square "staff" room beats a 10-square sales room, and the break below stops
            // after it.
            foreach (var room in Native.Items(Native.Get(a, "rooms")).OfType<NewRoom>()
                         .Where(r => r.name != "null" && r != main && RoomSize(r) >= minSize)
                         .Where(r => !Regex.IsMatch(r.name + " " + NameOfObj(Native.Get(r, "preset")), notThese, RegexOptions.IgnoreCase))
                         .OrderByDescending(r => Regex.IsMatch(r.name + " " + NameOfObj(Native.Get(r, "preset")), "staff|office|employee|break|manager", RegexOptions.IgnoreCase))
                         .ThenByDescending(r => RoomSize(r))
                         .ToList())
            {
                // Cleared rooms keep their game counters (keepCounter true).
                if (clear) ClearMainRoom(a, room, true);
                n += FurnishShelter(a, out _, null, room, null, true, second, true);
                rooms++;
                if (layout.MoreRooms != null) break;        // the staff room only needs one floor plan
            }
            // with no other room, the second layout goes into the main room
            if (rooms == 0 && layout.MoreRooms != null && main != null)
            {
                n += FurnishShelter(a, out _, null, main, null, true, second, true);
                // The text saved before the loop stays as the prefix, so the main layout's summary
                // comes first.
                _layoutInfo = src + $" + no second room: {n} more pieces in the main room";
                return n;
            }
            // Nothing is appended when no extra room was furnished.
            _layoutInfo = src + (rooms > 0 ? $" + {rooms} more rooms: {n} pieces" : "");
            return n;
        }

        /// <summary>What a validation logs for each room occupied: size, name and floor area.</summary>
        private static string RoomsLine(NewAddress a)
        {
            try
            {
                // Each room becomes "size preset extent", and the rooms are joined with "; ".
                return string.Join("; ", Native.Items(Native.Get(a, "rooms")).OfType<NewRoom>().Select(r =>
                {
                    try
                    {
                        // The extent spans the node positions. X at 3, 4, 5 and z at 7, 8 give
                        // 5-3+1 by 8-7+1 = "3x2". With a single row or column, the counts of
                        // distinct values are printed instead.
                        var loc = (NewNode.NodeAccess[])r.location;
                        var xs = loc.Select(n => ((Vector3)n.position).x).Distinct().ToList();
                        var zs = loc.Select(n => ((Vector3)n.position).z).Distinct().ToList();
                        return RoomSize(r) + " " + NameOfObj(Native.Get(r, "preset")) +
                               " " + (xs.Count > 1 && zs.Count > 1
                                   ? $"{xs.Max() - xs.Min() + 1}x{zs.Max() - zs.Min() + 1}"
                                   : xs.Count + "x" + zs.Count);
                    }
                    catch { return RoomSize(r) + " " + NameOfObj(Native.Get(r, "preset")); }
                }));
            }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>The main room – the one the player walks into (not a back room).</summary>
        private static NewRoom MainRoom(NewAddress a)
        {
            // Unlike PlaceMainRoom, rooms named "null" are not filtered here. The result is null
            // when every room is excluded.
            return Native.Items(Native.Get(a, "rooms")).OfType<NewRoom>()
                .Where(r => !NotForPlace(r))
                .OrderByDescending(r => RoomSize(r)).FirstOrDefault();
        }

        /// <summary>
        /// Returns the flat (x/z) distance from p to the nearest node that is both in free and in
        /// used. Returns float.MaxValue when no free node is used yet.
        /// </summary>
        private static float MinDistToUsed(Vector3 p, HashSet<NewNode> used,
            List<(NewNode n, Vector3 p, NewRoom r)> free)
        {
            var best = float.MaxValue;
            foreach (var f in free) if (used.Contains(f.n))
                best = Mathf.Min(best, new Vector2(f.p.x - p.x, f.p.z - p.z).magnitude);
            return best;
        }

        /// <summary>
        /// Builds a location for one preset on a single node at the given angle. It returns the
        /// room's stored location, or null on failure.
        /// </summary>
        private FurnitureLocation PlaceGameFurniture(FurniturePreset preset, NewNode node, NewRoom room, int angle)
        {
            try
            {
                // The preset's classes are copied into an Il2Cpp list because that is the type the
                // FurnitureLocation constructor takes.
                var classes = new Il2CppSystem.Collections.Generic.List<FurnitureClass>();
                foreach (var c in preset.classes) classes.Add(c);
                var nodes = new Il2CppSystem.Collections.Generic.List<NewNode>();
                nodes.Add(node);

                var loc = new FurnitureLocation(classes, angle, node, nodes, false, Vector2.zero, 0,
                    Vector3.one, true, Vector3.zero);
                loc.furniture = preset;
                // The room's returned location is preferred, with the locally built one as the
                // fallback.
                var added = room.AddFurnitureCustom(loc) ?? loc;
                // A spawn failure is ignored. The location is still returned, without an object.
                if (added.spawnedObject == null)
                    try { added.SpawnObject(true); }
                    catch { }
                return added;
            }
            catch (Exception e)
            {
                // The error is kept for the status line rather than thrown.
                _shelterInfo = "placing: " + e.Message;
                return null;
            }
        }

        /// <summary>
        /// Shelter animals at the animal shelter = wandering animal actors (reachable from
        /// anywhere in the room). Placed kennels get the real animal.
        /// </summary>
        private void ShelterAnimals()
        {
            var a = ShelterUnit;
            if (a == null) return;
            var b = ((AddressRef)a).Building;
            // With no valid building, or the player 60 or more units away, all shelter actors are
            // removed and nothing is spawned.
            if (!b.IsValid || Vector3.Distance(Sod.Player.Position, b.Position) >= 60f)
            {
                RemoveActors(x => x.Role == "shelter");
                return;
            }

            var rooms = Native.Items(Native.Get(a, "rooms")).ToList();
            int dogCages = 0, catCages = 0;
            foreach (var r in rooms)
            foreach (var o in Native.Items(Native.Get(r, "individualFurniture")))
            {
                if (!(o is FurnitureLocation f) || f.furniture == null) continue;
                if (!PetDecor.IsPetFurniture(f.furniture.name)) continue;
                var spawned = f.spawnedObject;
                if (spawned == null) continue;
                // _litFurniture holds instance IDs so each spawned kennel is lit only once.
                if (_litFurniture.Add(spawned.GetInstanceID())) LightLike(spawned, (r as UnityEngine.Component)?.transform, spawned.transform.position);
                var model = PetDecor.ModelOf(f.furniture.name);
                if (model == "dog_house") dogCages++;
                if (model == "cat_tower") catCages++;
                // The kennel's model names the species that lives in it. Models with no matching
                // species only count towards the totals.
                var s = AllSpecies.FirstOrDefault(x => x.Home == model);
                if (s == null) continue;
                // A kennel already has its animal when some actor's group is parented to the
                // kennel's object.
                if (_actors.Any(x => x.Root != null && x.Group != null && x.Group.transform.parent == spawned.transform)) continue;
                SpawnInPlacedCage(s, f.id, spawned, (r as UnityEngine.Component)?.transform);
            }

            // Keys of animals already adopted, kept in the saved pet state.
            var taken = _pets?.Value?.ShelterTaken ?? new List<string>();
            // Aim for one more wanderer than there are kennels, so a shelter with no kennels still
            // has one dog and one cat. Every slot is walked, and a slot that already has an actor
            // is not spawned again.
            for (var n = 0; n < dogCages + 1; n++) SpawnShelterAnimal(a, "dog", n, taken);
            for (var n = 0; n < catCages + 1; n++) SpawnShelterAnimal(a, "cat", n, taken);
        }

        private void SpawnShelterAnimal(NewAddress a, string kind, int n, List<string> taken)
        {
            // Every day with the same DayIndex / 3 shares a batch, and the key names kind, slot
            // and batch.
            var key = $"place:{kind}:{n}:{Sod.Time.Now.DayIndex / 3}";   // a new batch every 3 days
            // An adopted animal's key blocks that slot for the rest of its batch.
            if (taken.Contains(key)) return;
            // The prefix leaves out the batch, so a live actor for this slot, even from an earlier
            // batch, stops a second one.
            if (_actors.Any(x => x.Role == "shelter" && (x.ShelterKey ?? "").StartsWith($"place:{kind}:{n}:"))) return;

            var s = SpeciesOf(kind);
            if (s == null) return;
            // reachable anywhere in the room, not just x metres from the kennel
            var pts = FreePoints(a, s.Size * 0.35f, null, 9999f, 0.1f);   // any reachable point in the unit
            // At least two reachable points are needed before an animal is spawned.
            if (pts.Count < 2) return;
            // The seed comes from unit id, slot, kind and batch, so name and look repeat whenever
            // the same slot is respawned in one batch.
            var rnd = new System.Random(Hash(a.id * 31 + n, kind == "dog" ? 11 : 22) ^ (int)(Sod.Time.Now.DayIndex / 3));
            var name = s.Names[rnd.Next(s.Names.Length)];
            var look = PickLook(kind, rnd);
            var look_ = SizeFactor(kind, rnd, look);
            var spot = pts[rnd.Next(pts.Count)];

            var go = new GameObject("NewLife shelter " + kind);
            var act = MakeActor(s, name, "shelter", go, spot.Item1, look_, look, "");
            // A failed actor leaves no empty GameObject behind.
            if (act == null) { UnityEngine.Object.Destroy(go); return; }
            act.AddressId = a.id;
            act.ShelterKey = key;
            act.Friend = true;                                  // loves you already
            // Every reachable point becomes a roaming spot, so the animal can wander the whole
            // unit.
            act.Spots.AddRange(pts.Select(p => p.Item1));
            LightLike(go, spot.Item2?.transform, spot.Item1);
        }

        private void AdoptShelterActor(Plugin.PetActor a)
        {
            // Every refusal comes before Pay(60), so the player is only charged once adoption is
            // certain.
            if (MaxPets == 0) { PetSays(Lang.T("Keeping pets is off in the settings (MaxPets).")); return; }
            if (OwnedCount >= MaxPets)
            { PetSays(Lang.F($"You can't keep more pets ({MaxPets} at most – setting MaxPets).")); return; }
            if (!Sod.Player.Home.IsValid) { PetSays(Lang.T("You need a home to keep a pet.")); return; }

            var clerk = ShelterClerk(out var deny);
            if (clerk == null) { PetSays(deny); return; }
            if (!Pay(60)) return;

            var pet = new PetState
            {
                Id = NewPetId(), Kind = a.Kind, Name = a.Name, Follows = true, Since = Sod.Time.Now.DayIndex,
                Scale = a.Scale, Look = a.Look, Happy = 70,
            };
            // The key is read before the actor is removed below.
            var key = a.ShelterKey;
            _pets.Update(x =>
            {
                x.Pets.Add(pet);
                (x.ShelterTaken ??= new List<string>()).Add(key);
                return x;
            });

            RemoveActors(x => x == a);
            _retryAt.Clear();
            _shelterAdopted++;
            // An empty clerk name gives the notice without the paperwork line.
            if (clerk.Length > 0)
                Sod.Hud.Notify(
                    Lang.F($"{clerk} does the paperwork: {pet.Name} the {PetWord(pet.Kind)} is yours – and comes home with you."),
                    NotifyStyle.Positive);
            else
                Sod.Hud.Notify(
                    Lang.F($"{pet.Name} the {PetWord(pet.Kind)} is yours – and comes home with you."),
                    NotifyStyle.Positive);
            Mod.Log.Info($"Shelter: adopted {pet.Name} ({pet.Kind}) at the shelter");
        }

        /// <summary>Plot the game's own computer to the pets' home.</summary>
        private void RouteToShelter()
        {
            // With no shelter unit, the player is told and no route is plotted.
            var a = ShelterUnit;
            if (a == null)
            {
                Sod.Hud.Notify(Lang.T("There's no animal shelter in this city."), NotifyStyle.Neutral);
                return;
            }
            PlotRoute(a, a.name);
        }

        /// <summary>Where the animals sit, and how many are there now.</summary>
        private string ShelterPlaceLine() =>
            $"  shelter place: {(_shelterPlaceOn?.Value ?? false ? "on" : "off")}, {_shelterInfo}, " +
            $"{ShelterShopLine}, " +
            $"animals there {_actors.Count(x => x.Role == "shelter")}\n" +
            ShelterStaffLine();

        /// <summary>
        /// The pieces the game's display counter is made of, the place's own art first.
        /// </summary>
        private static List<FurniturePreset> CounterParts(string placeId = "NewLifeAnimalShelter")
        {
            // Stays empty if the toolbox has no "DisplayCounter" cluster or reading it fails.
            var parts = new List<FurniturePreset>();
            try
            {
                FurnitureCluster dc = null;
                foreach (var c in Toolbox.Instance.allFurnitureClusters)
                    if (c != null && c.name == "DisplayCounter") { dc = c; break; }
                if (dc == null) return parts;      // cluster not in the toolbox yet
                // One preset per cluster element, in the cluster's own order.
                foreach (var ce in Native.Items(Native.Get(dc, "clusterElements")))
                {
                    var fc = Native.Get(ce, "furnitureClass") as FurnitureClass;
                    if (fc == null) continue;
                    // the place's own part first, the plain one as the fallback
                    var p = BaseFurnitureOf(placeId).FirstOrDefault(x => x != null && x.classes.Contains(fc));
                    if (p == null)
                        foreach (var x in Toolbox.Instance.allFurniture)
                            if (x.classes.Contains(fc)) { p = x; break; }
                    if (p != null) parts.Add(p);
                }
            }
            catch { }
            // The summary is written even when nothing was found.
            _counterInfo = parts.Count == 0 ? "no display counter"
                : "display counter " + string.Join(" + ", parts.Select(p => p.name));
            return parts;
        }

        /// <summary>The smallest gap between two strip nodes (a few centimetres is the same edge).</summary>
        private static float NodeStep(List<(NewNode n, Vector3 p, NewRoom r)> free)
        {
            // Pairs closer than 0.3 are the same edge and are ignored. Only the first 40 points
            // start a pair, which caps the work, but each is compared with every later point.
            // Points at 0, 0.05 and 1.0 give 0.95.
            var best = float.MaxValue;
            for (var i = 0; i < free.Count && i < 40; i++)
                for (var j = i + 1; j < free.Count; j++)
                {
                    var d = new Vector2(free[i].p.x - free[j].p.x, free[i].p.z - free[j].p.z).magnitude;
                    if (d > 0.3f && d < best) best = d;
                }           // < 0.3m is the same edge's points, floor to ceiling
            // Returns 1.8 when no pair is far enough apart.
            return best != float.MaxValue ? best : 1.8f;
        }

        /// <summary>
        /// Returns 1 for counter, 2 for table, 3 for shelf and 0 otherwise. A name has to match a
        /// kind's pattern and not its exclusion. The first kind that fits wins, so a name fitting
        /// both counter and table is a counter.
        /// </summary>
        private static int SurfaceKind(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            if (ShopKinds["counter"].Item2.IsMatch(name) && !ShopKinds["counter"].Item3.IsMatch(name)) return 1;
            if (ShopKinds["table"].Item2.IsMatch(name) && !ShopKinds["table"].Item3.IsMatch(name)) return 2;
            if (ShopKinds["shelf"].Item2.IsMatch(name) && !ShopKinds["shelf"].Item3.IsMatch(name)) return 3;
            return 0;
        }

        /// <summary>Walk the shop's surfaces and dress the ones whose game piece has spawned.</summary>
        private void ShelterSurfaces()
        {
            var n = 0;
            foreach (var s in _surfaces)
            {
                if (s.TooHigh) continue;
                // A surface whose pieces all still exist is counted and left alone.
                if (s.Made.Count > 0 && s.Made.All(g => g != null)) { n += s.Made.Count; continue; }
                // If any piece is gone, all of them are destroyed and rebuilt, so a surface is
                // never half dressed.
                foreach (var g in s.Made) if (g != null) UnityEngine.Object.Destroy(g);
                s.Made.Clear();
                GameObject host = null;
                try { host = s.Fl?.spawnedObject; } catch { }
                if (host == null || !host.activeInHierarchy) continue;     // not spawned yet
                if (!TopOf(host, out var top)) continue;
                if (top.size.sqrMagnitude < 0.01f) continue;
                // Tops more than 1.35 above the floor are marked TooHigh once and skipped from
                // then on.
                if (top.max.y - s.Floor > 1.35f) { s.TooHigh = true; continue; }  // not a face you can put something on
                PutOnTop(s, host, top);
                n += s.Made.Count;
            }
            _shopOnTop = n;
        }

        /// <summary>The game piece for a shop kind – by name first, then by pattern, the place's own art before the rest.</summary>
        private static FurniturePreset ShopPiece(string kind, string placeId = "NewLifeAnimalShelter")
        {
            // The cache is keyed by place and kind, and a failed lookup is cached as null so it is
            // not searched again.
            var key = placeId + "/" + kind;
            if (_shopPiece.TryGetValue(key, out var hit)) return hit;
            FurniturePreset best = null;
            try
            {
                var (stands, like, bad) = ShopKinds[kind];
                var pool = new List<FurniturePreset>();
                foreach (var p in Toolbox.Instance.allFurniture)
                {
                    // The pool holds game pieces only: ones with a prefab and classes, and at most
                    // 2 on the first class's x and y size.
                    if (p == null || p.prefab == null || p.classes == null || p.classes.Count == 0) continue;
                    if (PetDecor.IsModFurniture(p.name)) continue;
                    var s = p.classes[0].objectSize;
                    if (s.x > 2f || s.y > 2f) continue;
                    pool.Add(p);
                }

                // What this place's base art actually uses wins over the generic fallbacks.
                var baseIds = new HashSet<int>(
                    BaseFurnitureOf(placeId).Where(x => x != null).Select(x => x.GetInstanceID()));
                var fromBase = pool.Where(f => baseIds.Contains(f.GetInstanceID())).ToList();
                // The place's base art is tried first and the whole pool second. The first tier
                // that yields a piece wins.
                foreach (var tier in new[] { fromBase, pool })
                {
                    // Exact names are tried in the listed order before any pattern match.
                    foreach (var n in stands)
                    {
                        best = tier.FirstOrDefault(f => f.name == n);
                        if (best != null) break;
                    }
                    // Among pattern matches, the smallest footprint wins.
                    if (best == null)
                        best = tier.Where(f => like.IsMatch(f.name) && !bad.IsMatch(f.name))
                            .OrderBy(f => f.classes[0].objectSize.x * f.classes[0].objectSize.y).FirstOrDefault();
                    if (best != null) break;
                }
            }
            catch { }
            _shopPiece[key] = best;
            // Lists every cached pick for the status output.
            _shopPicks = string.Join(", ", _shopPiece.Select(kv => kv.Key + " " + (kv.Value != null ? kv.Value.name : "none")));
            return best;
        }

        /// <summary>The bounds of the game's own visible renderers under <paramref name="host"/>.</summary>
        private static bool TopOf(GameObject host, out Bounds b)
        {
            // Without any enabled renderer, b stays default and the method returns false.
            b = default;
            bool have = false;
            foreach (var r in host.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled) continue;
                if (r.gameObject.name.StartsWith("NewLife shelter decor")) continue;   // ours aren't the game's top
                // The bounds grow to enclose each renderer, so b covers the whole visible piece.
                if (!have) { b = r.bounds; have = true; } else b.Encapsulate(r.bounds);
            }
            return have;
        }
    }
}
