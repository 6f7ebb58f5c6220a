using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using SodApi;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    // --------------------------------------------------------------- pets

    /// <summary>Every free spot on a floor's patches (rooms), with the
    /// height of the floor there — in the city, and at home.</summary>
    private static List<(Vector3 pos, Component onto)> FreePoints(
        object location, float r, Vector3? near = null, float within = 9999f, float slope = 0.1f)
    {
        var all = new List<(Vector3 pos, Component onto, float y)>();
        foreach (var (pos, onto) in NodesOf(location))
        {
            // A floor's patches, walked out from its centre: a centre with
            // walls on it has no floor to find, and its own patches do.
            if (near.HasValue && (pos - near.Value).sqrMagnitude > within * within)
                continue;
            // Three probes per node, its centre and two diagonal offsets. A probe is kept only if
            // its floor lies less than 1.5 below the node, so a lower storey does not count.
            foreach (var off in new[] { Vector3.zero, new Vector3(0.45f, 0, 0.45f), new Vector3(-0.45f, 0, -0.45f) })
                if (FloorAt(pos + off, 1f, out var f) && f.y > pos.y - 1.5f)
                    all.Add((f, onto, pos.y));
        }
        var free = new List<(Vector3, Component)>();
        if (all.Count == 0) return free;
        // For each storey, only the points level with its most common floor
        // height count.
        foreach (var storey in all.GroupBy(p => Mathf.Round(p.y)))
        {
            // Floor heights are bucketed to 0.05. For example, 3.02 rounds to bucket 60, which is
            // level 3.0. The most common bucket sets the storey's level, and points off it by more
            // than slope are dropped.
            var level = storey.GroupBy(p => Mathf.Round(p.pos.y * 20f))
                .OrderByDescending(g => g.Count()).First().Key / 20f;
            foreach (var p in storey)
                if (Mathf.Abs(p.pos.y - level) <= slope && SpaceFree(p.pos, r))
                    free.Add((p.pos, p.onto));
        }
        return free;
    }

    private static int StableHash(string text)
    {
        // A hand-rolled hash because string.GetHashCode is randomised per process in .NET, so it
        // would not give the same value from run to run. Overflow wraps silently and the result
        // may be negative; the empty string and null give 17.
        var h = 17;
        foreach (var ch in text ?? "")
            h = h * 31 + ch;
        return h;
    }

    /// <summary>
    /// Overflow wraps, and masking off the sign bit keeps the seed non-negative. Equal (a, b)
    /// always give the same seed, so every spawn from one address draws the same numbers.
    /// </summary>
    private static int Hash(int a, int b) => (a * 73856093 ^ b * 19349663) & int.MaxValue;

    private static float SizeFactor(string kind, System.Random r, string look = "")
    {
        // A base spread of 0.88 to 1.12. For cats and dogs, a 12% draw then makes a small one, for
        // example 1.0 becomes 0.6.
        var size = 0.88f + (float)r.NextDouble() * 0.24f;
        if (kind == "dog") size *= BreedSize(look);
        if ((kind == "cat" || kind == "dog") && r.Next(100) < 12) size *= 0.6f;
        return size;
    }

    /// <summary>Pet for this house, stable: settled by a Hash of the address,
    /// not by the order residents happen to answer in. About a third of the
    /// addresses have one; species, name, look, size and collar all come
    /// from that same stream.</summary>
    private (Species Kind, string Name, float Scale, string Loadout, string Custom)? HomePetOf(NewAddress a)
    {
        if (a == null || a.residence == null || a.isOutside) return null;
        // Seeded by the address id alone, so a house always gets the same pet. The order of the
        // r.Next calls below is part of that result: adding, removing or reordering a draw changes
        // the name, look, size and collar at every address.
        var r = new System.Random(Hash(a.id, 4242));
        if (r.Next(100) >= 100 * 100 / 300) return null; // a third get a pet
        var weights = AllSpecies.Sum(s => s.Weight);
        // Weighted pick. With weights 5, 3 and 2 the sum is 10, and a pick of 6 gives 6 - 5 = 1,
        // which is below 3, so the second species wins.
        var pick = r.Next(weights);
        var sp = AllSpecies[0];
        foreach (var s in AllSpecies)
        {
            if (pick < s.Weight) { sp = s; break; }
            pick -= s.Weight;
        }
        var name = sp.Names[r.Next(sp.Names.Length)];
        var look = PickLook(sp.Id, r);
        // Seven roaming pets in ten wear a collar; the rest read as strays.
        var collar = sp.Roams && r.Next(100) < 70
            ? CollarColours[r.Next(CollarColours.Length)].Item1 : "";
        return (sp, name, SizeFactor(sp.Id, r, look), look, collar);
    }

    /// <summary>An address hosts no free pet while it is your office or
    /// business, or while its pet is elsewhere: out on a walk, sitting with
    /// you, lost in the city, handled as an orphan, or an open client
    /// case.</summary>
    private bool PetAway(int addressId)
    {
        if (addressId == OwnedOfficeId || addressId == OwnedBusinessId) return true;
        if (_actors.Any(x => x.Role == "walk" && x.AddressId == addressId)) return true;
        if (MyPets.Any(p => p.Sitting && p.SitHome == addressId)) return true;
        if (LostInCity.Any(l => l.HomeId == addressId)) return true;
        if (OrphanHandled(addressId)) return true;
        return HasOffice && _office.Value.Offers.Concat(_office.Value.Cases)
            .Any(c => c.Kind == "pet" && c.HomeId == addressId
                && (c.Status == "open" || c.Status == "offer"));
    }

    private void PetScan()
    {
        if (!Sod.Game.IsWorldReady || !Sod.Player.IsReady) return;
        try
        {
            // Built once and then reused. An address that throws while being read is dropped from
            // the list rather than ending the scan.
            _residences ??= Sod.World.Addresses.Where(a =>
            {
                try { return a != null && a.residence != null && !a.isOutside; }
                catch { return false; }
            }).ToList();
            var pos = Sod.Player.Position;
            var onStreet = !Sod.Player.IsOnStreet;
            var home = Sod.Player.Home;
            var homeAddr = home.IsValid ? home.Native : null;
            // Your own pet furniture is restored and recorded on every pass.
            var furn = PetFurnitureIn(homeAddr);
            RestorePetFurniture(furn);
            RecordPetFurniture(homeAddr, furn);
            OwnPetFurniture(onStreet ? homeAddr : null);
            var want = new HashSet<int>();
            if (onStreet)
            {
                var checkedCount = 60;
                foreach (var a in _residences)
                {
                    // The anchor is a static, read-only landmark; once found
                    // it stays cached. Only still-unknown addresses spend
                    // the per-scan probe budget.
                    if (!_anchors.ContainsKey(a.id))
                    {
                        // At most 60 addresses without a cached anchor are probed per pass. The
                        // rest wait for later passes, so a full city fills in over several scans.
                        if (checkedCount-- <= 0) continue;
                    }
                    var anchor = Anchor(a);
                    if (anchor == null) continue;
                    // Only addresses near the player get their pets.
                    var diff = anchor.Value - pos;
                    // Only addresses within 2.6 units vertically and 35 units horizontally of the
                    // player are considered.
                    if (Mathf.Abs(diff.y) > 2.6f) continue;
                    if (new Vector2(diff.x, diff.z).sqrMagnitude > 35f * 35f) continue;
                    if (home.IsValid && a.id == home.Id)
                    {
                        // At your own home, every pet you keep that isn't
                        // following you is placed here.
                        var mine = MyPets.Where(p => !p.Follows).ToList();
                        if (mine.Count == 0) continue;
                        want.Add(a.id);
                        // An address that failed recently is skipped until its retry time, but it
                        // stays in want, so its existing actors are not removed.
                        if (_retryAt.TryGetValue(a.id, out var at2) && Time.realtimeSinceStartup < at2) continue;
                        var failed = false;
                        foreach (var p in mine)
                        {
                            // Only pets with no home actor yet are spawned. One failure delays the
                            // whole address, including pets that did spawn.
                            if (!_actors.Any(x => x.Role == "mine" && !x.Follow && x.PetId == p.Id)
                                && !SpawnHomePet(a, p))
                                failed = true;
                        }
                        if (failed) _retryAt[a.id] = Time.realtimeSinceStartup + 20f;
                        continue;
                    }
                    if (!_petsOn.Value) continue;
                    if (PetAway(a.id)) continue;
                    if (!HomePetOf(a).HasValue) continue;
                    want.Add(a.id);
                    // Already out there: caged, roaming, or orphaned.
                    if (_actors.Any(x => x.AddressId == a.id
                        && (x.Role == "home" || x.Role == "caged" || x.Role == "orphan"))) continue;
                    if (_retryAt.TryGetValue(a.id, out var at) && Time.realtimeSinceStartup < at) continue;
                    if (!SpawnHomePet(a, null)) _retryAt[a.id] = Time.realtimeSinceStartup + 20f;
                }
            }
            // Any home, cage, orphan, guard or resting own-pet actor whose address is not wanted
            // this pass is removed. When the want branch did not run, the set is empty and all of
            // them go.
            RemoveActors(x => (x.Role is "home" or "caged" || (x.Role == "orphan" && !x.Follow) || x.Role == "guardpet" || (x.Role == "mine" && !x.Follow))
                && !want.Contains(x.AddressId));
            // Owned pets that follow you each get a follower actor.
            var pets = MyPets;
            // A follower is dropped when its pet is gone, its follow setting changed, or it was
            // renamed. It is then respawned in its new form, here or at home.
            RemoveActors(x => x.Role == "mine"
                && !pets.Any(p => p.Id == x.PetId && p.Follows == x.Follow && p.Name == x.Name));
            foreach (var p in pets.Where(p => p.Follows))
                if (!_actors.Any(x => x.Role == "mine" && x.Follow && x.PetId == p.Id))
                {
                    SpawnFollower(SpeciesOf(p.Kind), p.Name, "mine", "", p.Scale > 0.1f ? p.Scale : 1f, p.Id, p.Look, p.Collar);
                    // The newest actor carrying this pet id receives the stored hurt state.
                    SetHurt(_actors.LastOrDefault(x => x.PetId == p.Id), p.Hurt);
                }
            StrayScan(pos);
            StrayFollowers();
            LostPetScan(pos);
            CityPetsTick(pos);
            UsefulPetsTick(pos);
            FunPetsTick(pos, homeAddr, onStreet);
            StoriesTick(pos);
            RelightMovers();
        }
        catch (Exception ex) { _petInfo = "scan: " + ex.Message; }
    }

    /// <summary>Matches an object's lighting to what lies under the point,
    /// or else to the place it stands in.</summary>
    private static void LightLike(GameObject g, Transform place, Vector3 at)
    {
        if (!PetModels.MatchUnder(g, at)) PetModels.MatchPlace(g, place);
    }

    /// <summary>Re-matches the lighting of every uncaged, active pet to
    /// where it stands now.</summary>
    private void RelightMovers()
    {
        foreach (var a in _actors)
            if (a.Root != null && !a.Caged && a.Root.activeInHierarchy)
                PetModels.MatchUnder(a.Root, a.Root.transform.position);
    }

    private static List<FurnitureLocation> PetFurnitureIn(NewAddress home)
    {
        var found = new List<FurnitureLocation>();
        if (home == null) return found;
        try
        {
            foreach (var room in Native.Items(Native.Get(home, "rooms")))
                foreach (var f in Native.Items(Native.Get(room, "individualFurniture")))
                    if (f is FurnitureLocation flin && flin.furniture != null
                        && PetDecor.IsModFurniture(flin.furniture.name))
                        found.Add(flin);
        }
        catch { }
        return found;
    }

    /// <summary>Pets in YOUR furniture: each placed cage or tank of a
    /// species' home gets its pet, and beds, bowls and toys are noted as
    /// spots for your pets.</summary>
    private void OwnPetFurniture(NewAddress home)
    {
        // Cleared every pass, so moved or removed furniture stops being a spot. With no home, the
        // list stays empty.
        _homeFurnSpots.Clear();
        if (home == null) return;
        try
        {
            foreach (var room in Native.Items(Native.Get(home, "rooms")))
                foreach (var f in Native.Items(Native.Get(room, "individualFurniture")))
                    if (f is FurnitureLocation pf && pf.furniture != null && PetDecor.IsModFurniture(pf.furniture.name))
                    {
                        var go = pf.spawnedObject;
                        if (go == null) continue;
                        // Instance ids make sure each spawned piece is relit only once, not on
                        // every scan.
                        if (_litFurniture.Add(go.GetInstanceID()))
                            LightLike(go, (room as UnityEngine.Component)?.transform, go.transform.position);
                        var model = PetDecor.ModelOf(pf.furniture.name);
                        var bareSpecies = AllSpecies.FirstOrDefault(x => x.Home == model);
                        // One pet per placed cage or tank, recognised by a holder already parented
                        // to that object.
                        if (bareSpecies != null
                            && !_actors.Any(x => x.Role == "owncage" && x.Root != null && x.Group != null
                                && x.Group.transform.parent == go.transform))
                            SpawnInPlacedCage(bareSpecies, pf.id, go, (room as UnityEngine.Component)?.transform);
                        if (model == "pet_bed" || model == "dog_house" || model == "cat_tower"
                            || model == "scratching_post" || model == "food_bowl" || model == "toys")
                            _homeFurnSpots.Add(go.transform.position);
                    }
        }
        catch (Exception ex) { _petInfo = "own furniture: " + ex.Message; }
    }

    private void SpawnInPlacedCage(Species sp, int furnitureId, GameObject cage, Transform room)
    {
        try
        {
            // Seeded by the furniture id, so the same placed cage gives back the same name and
            // size when it respawns.
            var r = new System.Random(Hash(furnitureId, 777));
            var name = sp.Names[r.Next(sp.Names.Length)];
            var size = SizeFactor(sp.Id, r);
            var group = new GameObject("NewLife pet in your " + sp.Home);
            group.transform.SetParent(cage.transform, false);
            // Counter-scales the holder so the pet keeps its own world size. A cage scaled by 2
            // gives a holder of 0.5. A zero or near-zero scale is treated as 1 to avoid dividing
            // by it.
            var parentScale = cage.transform.localScale.x;
            if (parentScale <= 0.0001f) parentScale = 1f;
            group.transform.localScale = Vector3.one / parentScale;
            var a = MakeActor(sp, name, "owncage", group, cage.transform.position, size, "", "");
            if (a == null) { UnityEngine.Object.Destroy(group); return; }
            PutInCage(a, sp, null, group.transform);
            ExtraFish(sp, name, "owncage", group, null, cage.transform.position, furnitureId);
            LightLike(group, room, cage.transform.position);
            Mod.Log.Info($"Pets: {name} the {sp.Id} moved into your {PetDecor.DisplayName(cage.name.Replace("(Clone)", "").Trim())}");
        }
        catch (Exception ex) { _petInfo = "placed cage: " + ex.Message; }
    }

    /// <summary>Builds the pet of an address — its free pet, or one of
    /// yours — roaming with its furniture, or in its cage.</summary>
    private bool SpawnHomePet(NewAddress a, PetState own)
    {
        try
        {
            var mine = own != null;
            Species sp;
            string name;
            float size;
            var look = "";
            string collar;
            var freshOrphan = false;
            if (mine)
            {
                sp = SpeciesOf(own.Kind);
                name = own.Name;
                size = own.Scale > 0.1f ? own.Scale : 1f;
                look = own.Look;
                collar = own.Collar;
            }
            else
            {
                var pet = HomePetOf(a);
                (sp, name, size, look, collar) = pet.Value;
                var tenants = Sod.World.Residents((SodApi.AddressRef)a);
                if (tenants.Count == 0)
                {
                    // Nobody lives here: ask again only much later.
                    _retryAt[a.id] = Time.realtimeSinceStartup + 600f;
                    return true;
                }
                // Only a roaming cat or dog whose residents are all dead or missing becomes a
                // fresh orphan, and only once per address.
                freshOrphan = sp.Roams && sp.Id is "cat" or "dog"
                    && tenants.All(h => h == null || h.isDead)
                    && !OrphanHandled(a.id);
            }
            if (sp == null) return false;
            // Free pets use StableHash("") here. Own pets mix in their id, so two pets at one
            // address lay out differently, yet each one is the same on every spawn.
            var rng = new System.Random(Hash(a.id ^ StableHash(own?.Id ?? ""), 99));
            var host = (a as Component)?.transform;
            if (sp.Roams)
            {
                var points = FreePoints(a, sp.Size * 0.35f);
                // A roaming pet needs at least two free spots. Otherwise it counts as a failed
                // spawn and the caller sets a retry.
                if (points.Count < 2) { _spawnFailed++; return false; }
                var group = new GameObject("NewLife pets: " + name);
                // Under its own building's root.
                if (host != null) group.transform.SetParent(host, true);
                var furn = new List<(string id, float size)>();
                if (sp.Id == "tortoise")
                    furn.Add(("food_bowl", 0.18f));
                else if (sp.Id == "cat")
                {
                    furn.Add(("pet_bed", 0.55f));
                    furn.Add(("food_bowl", 0.18f));
                    furn.Add(rng.Next(2) == 0
                        ? ("cat_tower", 1.3f)
                        : ("scratching_post", 0.55f));
                }
                else
                {
                    furn.Add(rng.Next(3) == 0
                        ? ("dog_house", 1f)
                        : ("pet_bed", 0.75f));
                    furn.Add(("food_bowl", 0.2f));
                    furn.Add(("toys", 0.22f));
                }
                var used = new List<Vector3>();
                // Your own pets bring no furniture.
                if (mine) furn.Clear();
                foreach (var (fid, size0) in furn)
                {
                    // Beds and dog houses follow the pet's size, within limits.
                    var fsize = fid is "pet_bed" or "dog_house"
                        ? size0 * Mathf.Clamp(size, 0.7f, 1.3f) : size0;
                    // Near — but never ON — one another.
                    var p = points.Where(f => used.All(u => (u - f.pos).sqrMagnitude > 0.8f)
                        && SpaceFree(f.pos, fsize * 0.4f)).OrderBy(_ => rng.Next()).ToList();
                    var spot = p.FirstOrDefault();
                    // A default tuple means no spot was left, so the piece is skipped rather than
                    // placed at the origin.
                    if (spot.onto == null && spot.pos == Vector3.zero) continue;
                    var piece = PetModels.Build(fid, fsize, group.transform, name, false);
                    if (piece == null) continue;
                    piece.transform.position = spot.pos;
                    piece.transform.rotation = Quaternion.Euler(0, rng.Next(4) * 90f, 0);
                    used.Add(spot.pos);
                    LightLike(piece, host, spot.pos);
                }
                var spawnAt = points[rng.Next(points.Count)].pos;
                var roamer = MakeActor(sp, name, mine ? "mine" : freshOrphan ? "orphan" : "home", group, spawnAt, size, look, collar);
                if (roamer != null && freshOrphan)
                {
                    roamer.Friend = true;
                    roamer.Trust = 3f;
                }
                if (roamer != null && mine) SetHurt(roamer, own.Hurt);
                if (roamer == null) { UnityEngine.Object.Destroy(group); return false; }
                roamer.AddressId = a.id;
                roamer.PetId = own?.Id ?? "";
                // Every free spot is kept as somewhere the pet can roam.
                roamer.Spots.AddRange(points.Select(f => f.pos));
                return true;
            }
            var height = sp.HomeSize * 0.32f;
            var cagePoints = FreePoints(a, height);
            if (cagePoints.Count == 0) { _spawnFailed++; return false; }
            var pick = cagePoints[rng.Next(cagePoints.Count)];
            var cage = new GameObject("NewLife pets: " + name);
            // The cage holder goes under the object whose floor was found, falling back to the
            // building.
            cage.transform.SetParent(pick.onto != null ? pick.onto.transform : host, true);
            cage.transform.position = pick.pos;
            cage.transform.rotation = Quaternion.Euler(0, rng.Next(4) * 90f, 0);
            var cageGo = PetModels.Build(sp.Home, sp.HomeSize, cage.transform, name, false);
            if (cageGo == null)
            {
                // A species whose home can't be built gets no shell at all.
                UnityEngine.Object.Destroy(cage);
                _spawnFailed++;
                return false;
            }
            cageGo.transform.localPosition = Vector3.zero;
            cageGo.transform.localRotation = Quaternion.identity;
            var indoor = MakeActor(sp, name, mine ? "mine" : "caged", cage, pick.pos, size, "", "");
            if (indoor == null) { UnityEngine.Object.Destroy(cage); return false; }
            indoor.AddressId = a.id;
            indoor.PetId = own?.Id ?? "";
            PutInCage(indoor, sp, cageGo, cage.transform);
            ExtraFish(sp, name, mine ? "mine" : "caged", cage, cageGo, pick.pos, a.id);
            LightLike(cage, cage.transform.parent, pick.pos);
            return true;
        }
        catch (Exception ex)
        {
            _petInfo = $"spawn at #{a?.id}: {ex.Message}";
            _spawnFailed++;
            return false;
        }
    }

    /// <summary>A tank of tropical fish gets four more fish of mixed looks,
    /// each started at a random spot on the bottom of its box.</summary>
    private void ExtraFish(Species sp, string name, string role, GameObject group, GameObject cage, Vector3 at, int seed)
    {
        if (sp.Id != "tropical fish") return;
        // Yellow is listed twice. Fish i takes look i or i + 1, so with four fish the index never
        // passes 4.
        var looks = new[] { "fish_yellow", "fish_angel", "fish_red", "fish_neon", "fish_yellow" };
        var r = new System.Random(Hash(seed, 555));
        for (var i = 0; i < 4; i++)
        {
            var fish = MakeActor(sp, name, role, group, at, 0.8f + (float)r.NextDouble() * 0.4f,
                looks[(i + r.Next(2)) % looks.Length], "");
            // Creation stops at the first failure, and fish already made stay in the tank.
            if (fish == null) return;
            PutInCage(fish, sp, cage, group.transform);
            fish.Root.transform.localPosition = new Vector3(
                Mathf.Lerp(fish.BoxMin.x, fish.BoxMax.x, (float)r.NextDouble()),
                fish.BoxMin.y,
                Mathf.Lerp(fish.BoxMin.z, fish.BoxMax.z, (float)r.NextDouble()));
            // The goal starts where the fish starts.
            fish.Goal = fish.Root.transform.localPosition;
        }
    }
}
