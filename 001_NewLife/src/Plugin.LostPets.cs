using System;
using System.Linq;
using BepInEx;
using Il2CppInterop.Runtime.Injection;
using Il2CppTMPro;
using SodApi;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    // pick a home pet that is missing somewhere: someone there wants it found
    bool PickLostPet(ClientCase c)
    {
        if (_petsOn == null || !_petsOn.Value) { return false; }
        {
            // Both lists are built once and cached. A lookup that throws just leaves that address
            // out. An empty list is kept too and never rebuilt.
            _residences ??= [.. SodApi.Sod.World.Addresses.Where(a => { try { return a != null && a.residence != null && !a.isOutside; } catch { return false; } })];
            _outsides ??= [.. SodApi.Sod.World.Addresses.Where(a => { try { if (a == null || a.residence != null || a.company != null) { return false; } var n = a.addressPreset?.name ?? ""; return !n.Contains("roof", StringComparison.OrdinalIgnoreCase) && (a.isOutside || OutdoorKinds.IsMatch(n)); } catch { return false; } })];
            // With no homes or no outdoor places, no lost pet case can be made.
            if (_residences.Count == 0 || _outsides.Count == 0) { return false; }
            var here = SodApi.Sod.Player.Home;
            // Up to 60 random tries. If none of them fits, no case is made.
            for (var i = 0; i < 60; i++)
            {
                var h = _residences[_rng.Next(_residences.Count)];
                var p = HomePetOf(h);
                if (p == null || !p.Value.Kind.Roams || PetAway(h.id)) { continue; }     // no pet, a pet without an outdoor habit, or away: nothing to look for
                // Never the player's own home.
                if (here.IsValid && here.Id == h.id) { continue; }
                var people = SodApi.Sod.World.Residents((AddressRef)h).Where(x => x != null && !x.isDead).ToList();
                if (people.Count == 0) { continue; }     // nobody lives there, nobody would follow the pet back
                var home = Anchor(h); if (home == null) { continue; }
                // an outdoor spot near the home (and away from it) where the pet "was seen last"
                var spot = _outsides.Select(o => (o, at: Anchor(o))).Where(x => x.at != null)
                    .Select(x => (o: x.o, d: (x.at!.Value - home.Value).magnitude)).Where(x => x.d > 15f).OrderBy(x => x.d).Take(3).ToList();
                if (spot.Count == 0) { continue; }
                var address = spot[_rng.Next(spot.Count)].o;
                var host = people[_rng.Next(people.Count)];
                // The case is filled in only after every check has passed, so a false return
                // leaves it untouched.
                c.ClientId = host.humanID; c.ClientName = SodApi.GameExtensions.DisplayName(host);
                c.HomeId = h.id; c.HomeName = h.name;
                c.AddressId = address.id; c.AddressName = address.name;
                c.PetKind = p!.Value.Kind.Id; c.PetName = p.Value.Name;
                return true;
            }
            return false;
        }
    }

    // lost pet cases: the pet waits near the place it was seen; once found it follows the player home
    void LostPetScan(Vector3 me)
    {
        // City lost pets stay. They are handled apart from the agency's.
        if (!HasOffice)
        {
            // no office: the agency's lost pets go
            RemoveActors(x => x.Role == "lost" && !x.CaseId.StartsWith("city:"));
            return;
        }
        var open = OpenCases().Where(c => c.Kind == "pet").ToList();
        // agency lost pets only (city requests are their own thing): a pet whose case is no longer open goes
        RemoveActors(x => x.Role == "lost" && !x.CaseId.StartsWith("city:") && !open.Any(c => c.Id == x.CaseId));
        foreach (var c in open)
        {
            var a = _actors.FirstOrDefault(x => x.Role == "lost" && x.CaseId == c.Id);
            if (c.PetFollows)
            {
                // A following pet with no actor, for instance after a reload, is spawned again as
                // a follower.
                if (a == null) { var look = LostPetLook(c); SpawnFollower(SpeciesOf(c.PetKind), c.PetName, "lost", c.Id, LostPetScale(c), "", look.loadout, look.custom); continue; }
                // back at the owner's home with the player
                var at = SodApi.Sod.Player.Address;
                // Standing anywhere at the owner's address while the pet follows solves the case.
                if (at.IsValid && at.Id == c.HomeId) { PetBroughtHome(c); }
                continue;
            }
            if (a == null)
            {
                var near = AddressById(c.AddressId).Native; var at2 = Anchor(near); if (at2 == null) { continue; }
                // Spawns only within 70 units. Comparing squared lengths avoids a square root.
                if ((at2.Value - me).sqrMagnitude > 70f * 70f) { continue; }
                // The retry key is negated and shifted. For address ids of 0 or more it is -10 or
                // below, so it stays apart from keys stored under a plain id.
                if (_retryAt.TryGetValue(-c.AddressId - 10, out var retry) && Time.realtimeSinceStartup < retry) { continue; }
                var spots = FreePoints(near, 0.3f, null, 9999f, 0.35f);
                // With no free floor points yet, wait 15 seconds before looking again instead of
                // every scan.
                if (spots.Count == 0) { _retryAt[-c.AddressId - 10] = Time.realtimeSinceStartup + 15f; continue; }
                // Seeded from the case id, so the same case picks the same index into the spot
                // list each time.
                var rng = new System.Random(Hash(StableHash(c.Id), 7));
                var (spot, _) = spots[rng.Next(spots.Count)];
                var root = new GameObject("NewLife lost pet " + c.PetName);
                var look = LostPetLook(c);
                var actor = MakeActor(SpeciesOf(c.PetKind), c.PetName, "lost", root, spot, LostPetScale(c), look.loadout, look.custom);
                // Drops the empty root so a failed spawn leaves nothing behind.
                if (actor == null) { UnityEngine.Object.Destroy(root); continue; }
                actor.CaseId = c.Id;
                actor.Speed *= 0.6f;                 // a lost little thing, not a dog on a walk
                LightLike(root, (near as Component)?.transform, spot);
                // Wandering spots are limited to those near the spawn point. 64 is compared
                // with a squared distance, so that is 8 m.
                actor.Spots.AddRange(spots.Where(f => (f.pos - spot).sqrMagnitude < 64f).Select(f => f.pos));
            }
        }
    }

    // a lost pet's look: its home pet's loadout and custom colours
    (string loadout, string custom) LostPetLook(ClientCase c)
    {
        // Any failure falls back to the default look.
        try
        {
            var at = AddressById(c.HomeId).Native;
            var p = at == null ? null : HomePetOf(at);
            return p == null ? ("", "") : (p.Value.Loadout, p.Value.Custom);
        }
        catch { return ("", ""); }
    }

    // …and its home pet's size
    float LostPetScale(ClientCase c)
    {
        // Any failure falls back to normal size.
        try
        {
            var at = AddressById(c.HomeId).Native;
            var p = at == null ? null : HomePetOf(at);
            return p == null ? 1f : p.Value.Scale;
        }
        catch { return 1f; }
    }

    // the player has found a lost pet: it follows them until it is home
    void FoundLostPet(PetActor a)
    {
        if (a.CaseId.StartsWith("city:")) { CityLostFound(a); return; }    // city requests have their own rule
        var c = OpenCases().FirstOrDefault(x => x.Id == a.CaseId);
        if (c == null) { return; }
        // Following replaces the waiting pet's own wandering.
        a.Follow = true;      // the pet stays in the world and walks along until it is back home
        a.Moving = false;
        // SeenHome is set as well, so the "look around here" hint can't show after the pet is
        // found.
        _office.Update(o => { c.PetFollows = true; c.SeenHome = true; return o; });
        AgencyNotify(Lang.F($"You found {c.PetName}! It follows you – take it home to {c.ClientName} at {c.HomeName}."), NotifyStyle.Positive);
        // The board objective is extra. A failure there doesn't undo finding the pet.
        try
        {
            var board = SodApi.Sod.Cases.Find(CaseBoardName(c));
            if (board != null && _objPetHome != null) { _objPetHome.AddOnceTo(board, ObjectiveGoal.ReachAddress(AddressById(c.HomeId)), c.HomeName, c.Id); }
        }
        catch { }
        Mod.Log.Info($"Pets: found {c.PetName} ({c.PetKind}) for '{CaseShort(c)}'");
    }

    // the pet is back at its owner's home: the return is thanked like a solved job
    void PetBroughtHome(ClientCase c)
    {
        // Only an open case with a following pet is solved, so a second arrival can't solve it
        // twice.
        if (c.Status != "open" || !c.PetFollows) { return; }
        RemoveActors(x => x.Role == "lost" && x.CaseId == c.Id);   // the following pet goes with it
        _retryAt.Remove(c.HomeId);
        SolveCase(c, Lang.F($"You brought {c.PetName} home."), null, false);
    }

    // at the place a lost pet was last seen: a hint to look around
    void LostPetPlaceSeen(ClientCase c)
    {
        if (c.Kind != "pet" || c.SeenHome) { return; }
        _office.Update(o => { c.SeenHome = true; return o; });
        AgencyNotify(Lang.F($"{c.PetName} must be somewhere around here. Look for a {PetWord(c.PetKind)} – it comes to you once you're close."));
    }

    // ===== dump =====
    string DumpPets()
    {
        var sb = new System.Text.StringBuilder("== Pets\n");
        try
        {
            sb.AppendLine($"  in homes {((_petsOn?.Value ?? false) ? "on" : "off")}, strays {((_straysOn?.Value ?? false) ? "on" : "off")}; strays {StrayCap()} at most (amount {_strayAmount?.Value ?? 100} %); your pets ({OwnedCount} of {MaxPets}): {(HasPet ? string.Join(", ", MyPets.Select(p => $"{p.Name} ({p.Kind} {p.Look}, ×{p.Scale:0.00}{(p.Collar.Length > 0 ? ", " + p.Collar + " collar" : "")}{(p.Hurt ? ", hurt" : "")}{(p.Sitting ? ", sitting for " + p.SitOwner : "")}{(p.HasPhoto ? ", photo" : "")}){(p.Follows ? " with you" : " at home")}")) : "none")}");
            sb.Append(PetModels.Info);
            sb.Append(PetDecor.Info);
            sb.Append(PetFurnitureLine());
            sb.Append(SoundLine());
            sb.Append(PetInteractLine());
            sb.Append(CityLine());
            sb.Append(NightLine());
            sb.Append(PerchLine());
            sb.Append(VoicePetsLine());
            sb.Append(PetCareLine());
            sb.Append(PetItemsLine());
            sb.Append(LeashLine());
            sb.Append(ShelterPlaceLine());
            sb.Append(PlaceSpecsLine());
            sb.Append(DetectiveOfficeLine());
            sb.Append(HobbiesLine());
            sb.Append(FishingRodLine());
            sb.Append(GymMachinesLine());
            sb.Append(PlacesLine());
            sb.Append(MoreLine());
            sb.Append(StoriesLine());
            sb.Append(UsefulLine());
            sb.Append(FunLine());
            sb.Append(ShopLine());
            sb.Append(NetLine());
            sb.AppendLine($"  trash near you: {_trash.Count} (names seen: {(_trashNames.Count > 0 ? string.Join(", ", _trashNames) : "none")}); raccoons rummaging: {_actors.Count(x => x.Rummaging)}");
            sb.AppendLine($"  flats known {_residences?.Count ?? 0}, anchors {_anchors.Count}, places outside {_outsides?.Count ?? 0}; spawned {_spawned}, failed {_spawnFailed}{(_petInfo.Length > 0 ? ", last problem: " + _petInfo : "")}");
            var me = Sod.Player.IsReady ? Sod.Player.Position : Vector3.zero;
            // Capped so the report stays readable.
            foreach (var a in _actors.Take(40))
            {
                var d = a.Root == null ? "gone" : $"{(a.Root.transform.position - me).magnitude:0.0} m away, {(a.Root.activeInHierarchy ? "shown" : "hidden")}";
                sb.AppendLine($"  {a.Role} {a.Kind} '{a.Name}' at #{a.AddressId}: {d}{(a.Follow ? ", following" : "")}{(a.Caged ? ", in its cage" : $", {a.Spots.Count} spots")}");
            }
            if (Sod.Player.IsReady && _residences != null)
            {
                // The 25 nearest flats that have a home pet and an anchor.
                var near = _residences.Select(x => (a: x, at: Anchor(x), pet: HomePetOf(x)))
                    .Where(x => x.at != null && x.pet != null)
                    .Select(x => (a: x.a, p: x.pet, d: (x.at!.Value - me).magnitude, height: x.at!.Value.y)).OrderBy(x => x.d).Take(25).ToList();
                sb.AppendLine($"  flats with a pet near you ({near.Count}):");
                foreach (var n in near)
                {
                    var building = ((AddressRef)n.a).Building.IsValid ? ((AddressRef)n.a).Building.Name : "?";
                    var empty = Sod.World.Residents((AddressRef)n.a).Count == 0;     // empty flat: no pet shows
                    sb.AppendLine($"    {n.a.name} ({building}): {n.p!.Value.Name} the {n.p.Value.Kind.Id} (size ×{n.p.Value.Scale:0.00}) – {n.d:0} m away, height {n.height:0.0}{(empty ? ", nobody lives there (no pet shown)" : "")}{(PetAway(n.a.id) ? ", away (lost pet request / your place)" : "")}");
                }
            }
            if (Sod.Player.IsReady && !Sod.Player.IsOnStreet)
            {
                // nodes and free floor points of the current place
                var here = Sod.Player.Address.Native;
                if (here != null)
                {
                    var spots = FreePoints(here, 0.15f, null, 9999f, 0.1f);
                    sb.AppendLine($"  here ({here.name}): {NodesOf(here).Count()} nodes, {spots.Count} free floor points, home pet: {(HomePetOf(here) is { } hp ? hp.Name + " (" + hp.Kind.Id + ")" : "none")}");
                }
            }
        }
        catch (Exception e) { sb.AppendLine($"  error: {e.Message}"); }
        return sb.ToString();
    }

    // ===== shop =====
    int Treats { get { return _pets?.Value?.Treats ?? 0; } }
    bool HaveBall => _pets?.Value?.HasBall ?? false;

    // a purchase: the money comes off first; refusing is free (false before touching the wallet)
    bool Pay(int price)
    {
        // If the balance can't be read it counts as 0, so the purchase is refused.
        var m = 0; try { m = Sod.Player.Money; } catch { }
        if (m < price) { Sod.Hud.Notify(Lang.F($"Not enough money – that costs {price} Crows."), NotifyStyle.Negative); return false; }
        // If taking the money fails, the purchase counts as refused.
        try { OwnMoney(-price, true); } catch { return false; }
        return true;
    }
}
