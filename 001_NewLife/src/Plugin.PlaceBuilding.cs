using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Attributes;
using SodApi;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace NewLife
{
    public sealed partial class Plugin : SodPlugin<Plugin>
    {
        // Water spots: the buildings whose names carry a water word, plus the scene objects named
        // like coast or pier pieces. Found once, then kept.
        List<Vector3> WaterSpots()
        {
            // This is built once and cached. A failed or partial scan is cached too, and every
            // later call returns that same list.
            if (_waterSpots != null) return _waterSpots;
            var spots = new List<Vector3>();
            var seen = new HashSet<string>();
            // 1) the named water buildings
            try
            {
                foreach (var a in Sod.World.Addresses)
                {
                    if (a == null || a.building == null) continue;
                    var names = (Native.Get(a.building, "name") as string) + " " + (Native.Get(Native.Get(a.building, "preset"), "name") as string);
                    // Spots are deduplicated by the combined name text, so two buildings with the
                    // same name and preset name add only the first one's spot.
                    if (!PlaceWaterWords.IsMatch(names) || !seen.Add(names)) continue;
                    var b = ((AddressRef)a).Building;
                    if (b.IsValid) spots.Add(b.Position);
                }
            } catch { }
            // 2) the coast and pier pieces of the loaded scenes, down to three levels below their roots
            try
            {
                int found = 0;
                void Look(Transform t, int depth)
                {
                    // The stop is checked on entry, so at most 401 pieces are taken, and
                    // children are not walked once the cap is passed.
                    if (t == null || found > 400) return;
                    if (WaterObject.IsMatch(t.name ?? "")) { spots.Add(t.position); found++; }
                    if (depth >= 3) return;
                    for (int i = 0; i < t.childCount; i++) Look(t.GetChild(i), depth + 1);
                }
                for (int s = 0; s < SceneManager.sceneCount; s++)
                { var sc = SceneManager.GetSceneAt(s); if (!sc.isLoaded) continue; foreach (var r in sc.GetRootGameObjects()) Look(r?.transform, 0); }
                // The buildings count is whatever was added before the scene walk, because found
                // counts only scene pieces.
                _waterInfo = $"{spots.Count - found} water buildings, {found} coast/pier pieces";
            }
            catch (Exception e) { _waterInfo = "scene: " + e.Message; }
            _waterSpots = spots;
            return spots;
        }

        // An existing firm of the place's kind to join, found on the map: not taken by another place,
        // not the player's own business; the biggest main room wins, a roof unit before all.
        NewAddress PickExistingFirm(PlaceSpec spec)
        {
            // its own old place first, if it is still a place of its kind and not taken
            if (_placesSlot.Value.Ids != null && _placesSlot.Value.Ids.TryGetValue(spec.Def.Id, out int forId))
            {
                var old = AddressOf(forId);
                if (old != null && FirmKind(old, spec) && !TakenByOtherPlace(old.id, spec)) return old;
                // This runs both when the old unit is taken and when it is no longer a firm of the
                // kind. RemovePlacePieces itself spares the player's addresses.
                if (old != null) RemovePlacePieces(old, spec);   // taken by another place: its pieces go with it
            }
            // The score starts at 0 and must beat it, so a firm with no main room and no roof is
            // never picked.
            NewAddress best = null; int bestScore = 0, any = 0;
            foreach (var a in Sod.World.Addresses)
            {
                if (a == null || !FirmKind(a, spec) || TakenByOtherPlace(a.id, spec)) continue;
                if (a.id == OwnedBusinessId || a.id == OwnedBranchId) continue;
                any++;
                var room = PlaceMainRoom(a, spec.Def);
                int sc = room == null ? 0 : RoomSize(room);
                if (Regex.IsMatch(a.addressPreset.name ?? "", "roof", RegexOptions.IgnoreCase)) sc += 1000;
                if (sc > bestScore) { bestScore = sc; best = a; }
            }
            if (best != null) RememberUnit(spec, best);
            else _pickInfo = $"{any} bars and restaurants";
            return best;
        }

        // The name above the door: CompanyPreset.shortName, and every TMP_Text under the building that
        // shows the old name (the text type is found by IL2CPP reflection); an all-caps sign stays all caps.
        void RenameSign(NewAddress a, string shortName)
        {
            if (a?.company == null || string.IsNullOrEmpty(shortName)) return;
            int n = 0; string old = "";
            try
            {
                old = Native.Get(a.company, "shortName") as string ?? "";
                // An unchanged name, or an empty old name below, returns before the log line, so
                // nothing is logged.
                if (old == shortName) return;
                Native.Set(a.company, "shortName", shortName);
                // The cast to object compares the reference itself, not Unity's own null test.
                if (old.Length == 0 || (object)(a.building as UnityEngine.Component) == null) return;
                // Every loaded assembly is searched, and the first one that defines TMP_Text
                // supplies the type.
                var tt = AppDomain.CurrentDomain.GetAssemblies().Select(x =>
                    { try { return x.GetType("TMPro.TMP_Text"); } catch { return null; } })
                    .FirstOrDefault(t => t != null);
                if (tt == null) return;
                // Il2CppObjectBase.Cast is made generic on that type, so its "text" property can
                // be read through the interop wrapper.
                var cast = typeof(Il2CppObjectBase).GetMethod("Cast")?.MakeGenericMethod(tt);
                var textP = tt.GetProperty("text");
                if (cast == null || textP == null) return;
                // The true also includes inactive texts.
                foreach (var tmp in (a.building as UnityEngine.Component).GetComponentsInChildren(Il2CppType.From(tt), true))
                {
                    var tc = cast.Invoke(tmp, null);
                    var s = textP.GetValue(tc) as string;
                    // Only texts equal to the old name are touched, ignoring surrounding spaces
                    // and case.
                    if (string.IsNullOrEmpty(s) || !string.Equals(s.Trim(), old.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                    textP.SetValue(tc, s == s.ToUpperInvariant() ? shortName.ToUpperInvariant() : shortName);    // keep the building's sign style
                    n++;
                }
            }
            catch (Exception e) { Mod.Log.Info("Places: sign of " + a.name + ": " + e.Message); }
            Mod.Log.Info($"Places: {a.name}: sign name '{old}' → '{shortName}' ({n} texts changed)");
        }

        static bool FirmKind(NewAddress a, PlaceSpec spec)
        {
            // Any exception, a missing company, or no preset counts as "not a firm of the kind".
            try { return a.company != null && a.addressPreset != null && spec.JoinExisting.IsMatch(a.addressPreset.name ?? ""); }
            catch { return false; }
        }

        // take this place's pieces out of an address that is no longer its place – whatever of the
        // kind stands in its rooms; the game's own pieces and the player's own addresses stay
        void RemovePlacePieces(NewAddress a, PlaceSpec spec)
        {
            // The player's business, branch and home are left untouched.
            if (a.id == OwnedBusinessId || a.id == OwnedBranchId || a.id == OwnHomeId) return;
            int cleared = 0;
            try
            {
                foreach (var room in Native.Items(Native.Get(a, "rooms")))
                    foreach (object fl in Native.Items(Native.Get(room, "individualFurniture")).ToList())
                        if (fl is FurnitureLocation f && f.furniture != null
                            && PetDecor.ItemOf(f.furniture.name)?.Kind == spec.Kind && DeleteFurniture(f)) cleared++;
            }
            catch { }
            if (cleared > 0) Mod.Log.Info($"Places: {spec.Def.Id}: {cleared} pieces taken out of {a.name} (#{a.id}) – not the place's unit any more");
        }

        // the shelter, or an address another place already holds, is taken
        bool TakenByOtherPlace(int addressId, PlaceSpec me)
            => addressId == ShelterAddressId || PlaceSpecs.Any(s => s != me && s.AddressId == addressId);

        // The place's unit: its own generated building if it has one, an existing firm if it joins one,
        // else the remembered unit if it still fits, else the best free shelter unit (size, spare
        // furniture nodes, not below ground, a roof, water nearby for a water place).
        NewAddress PickPlaceUnit(PlaceSpec spec)
        {
            // a place with its own generated building: that building is the unit
            var mine = GeneratedPlace(spec.Def.Id);
            // A generated building wins over joining a firm and over the remembered unit.
            if (mine != null)
            {
                spec.Generated = true;
                RememberUnit(spec, mine);
                return mine;
            }
            if (spec.JoinExisting != null) return PickExistingFirm(spec);      // ride along a firm already on the map
            int forId = -1;
            if (_placesSlot.Value.Ids != null && _placesSlot.Value.Ids.TryGetValue(spec.Def.Id, out forId) && forId >= 0)
            {
                var old = AddressOf(forId);                     // still a fitting unit?
                if (old != null && !TakenByOtherPlace(old.id, spec) && IsShelterUnit(old, false))
                    return old;
                if (old != null) RemovePlacePieces(old, spec);  // the remembered unit stands but is no longer a fit place
                // Both the unit and its original name are forgotten. The next RememberUnit stores
                // the new unit's current name as the original.
                _placesSlot.Update(s => { s.Ids?.Remove(spec.Def.Id); s.Originals?.Remove(spec.Def.Id); return s; });
            }
            // Water spots are looked up only for a water place. An empty list skips the distance
            // bonus.
            var water = spec.PreferWater ? WaterSpots() : new List<Vector3>();
            NewAddress best = null; int bestScore = int.MinValue, considered = 0, tooSmall = 0;
            // first round: water nearby demanded; then without it; then with a smaller main room allowed
            foreach (var (preferWater, minRoom) in new[] { (true, 12), (false, 12), (false, 6) })
            {
                // The counts are reset each round, so the failure report tells of the last,
                // loosest round.
                considered = 0; tooSmall = 0;
                foreach (var a in Sod.World.Addresses)
                {
                    if (a == null || TakenByOtherPlace(a.id, spec) || !IsShelterUnit(a, preferWater) || FreedOfficeIds.Contains(a.id)) continue;
                    considered++;
                    var room = MainRoom(a);
                    int sc = room == null ? 0 : RoomSize(room);
                    // A unit below the round's minimum counts as too small and is not scored.
                    if (sc < minRoom) { tooSmall++; continue; }
                    int u = UsableNodes(a);     // the furniture nodes its rooms offer
                    int floor = 0;
                    // If the floor can't be read it counts as 0, the ground floor.
                    try { floor = Convert.ToInt32(Native.Get(Native.Get(a, "floor"), "floor") ?? 0); } catch { }
                    if (floor < 0) continue;    // not below ground
                    // size first, then spare nodes, height and a roof
                    int score = Math.Min(sc, 50) * 2 + Math.Min(u - sc, 20) - Math.Abs(floor) * 25 + (Roofed(a) ? 40 : 0);
                    if (water.Count > 0)
                    {
                        try
                        {
                            var bref = ((AddressRef)a).Building;
                            if (bref.IsValid)
                            {
                                float dw = water.Min(w => Vector3.Distance(w, bref.Position));
                                // The water bonus is 80 up to 100 away and falls to 0 at 400.
                                // Worked example: at 250 away it is 80 − 150·80/300 = 40.
                                score += (int)Mathf.Clamp(80f - (dw - 100f) * 80f / 300f, 0f, 80f);   // best at the spot itself
                            }
                        }
                        catch { }
                    }
                    if (score > bestScore) { bestScore = score; best = a; }
                }
                if (best != null) break;      // good enough at this standard
            }
            if (best != null) RememberUnit(spec, best);
            else _pickInfo = $"{considered} empty units, {tooSmall} with a main room too small";
            return best;
        }

        // the place's unit and the name its door had there, remembered for the next save –
        // picking remembers *before* renaming, so the original name is never lost
        void RememberUnit(PlaceSpec spec, NewAddress a)
        {
            string old = a.name ?? "";
            _placesSlot.Update(s =>
            {
                s.Ids ??= new(); s.Originals ??= new();
                // The original name is written only when the unit is new or has changed.
                // Remembering the same unit again, after it already carries the place's name,
                // keeps the first original name.
                if (!s.Ids.TryGetValue(spec.Def.Id, out int prev) || prev != a.id) s.Originals[spec.Def.Id] = old;
                s.Ids[spec.Def.Id] = a.id; return s;
            });
        }

        // Build one place's unit: pick it, rename it everywhere (the sign too), lay out its furniture
        // and put up its staff board.
        void BuildPlace(PlaceSpec spec)
        {
        // With no shelter yet, Built stays false and the place is left for a later try.
        if (spec.InShelter && GeneratedPlace(spec.Def.Id) == null)
        {
            // a place inside the shelter: no unit of its own
            if (ShelterAddressId < 0) return;
            spec.Built = true;
            spec.AddressId = ShelterAddressId;
            spec.Info = $"part of the shelter (#{ShelterAddressId})";
            return;
        }
        NewAddress a = PickPlaceUnit(spec);
        // Built is set even when no unit is found.
        spec.Built = true;
        if (a == null) { spec.Info = "no empty unit for it (" + _pickInfo + ")"; Mod.Log.Info("Places: " + spec.Def.Id + ": " + spec.Info); return; }
        spec.AddressId = a.id;
        // A joined firm is not added to the special businesses, and its own names and furniture
        // stay.
        bool joined = !spec.Generated && spec.JoinExisting != null;   // a place inside another firm: its own room, its own sign
        if (!joined) PlaceAddressIds.Add(a.id);              // special business
        string name = Lang.T(spec.Name);
        // the new name everywhere the old names stood: the door (the address name), the company,
        // and the sign
        if (a.id != OwnedBusinessId && a.id != OwnedBranchId)
        {
            try
            {
                // Only the name saved by RememberUnit before any renaming is used, so a later
                // build still finds the old text.
                string orig = _placesSlot.Value.Originals != null && _placesSlot.Value.Originals.TryGetValue(spec.Def.Id, out var o) ? o : "";
                var baseNames = new[] { a.name, a.company?.name, orig }
                    .Where(s => !string.IsNullOrEmpty(s) && s != name).Distinct().ToList();
                RenameEverywhere(a, baseNames, name);
                a.name = name;
                if (a.company != null) a.company.name = name;
                RenameSign(a, spec.ShortName ?? name);          // CompanyPreset.shortName and the TMP signs
            }
            catch { }
        }
        int placed, left = 0;
        string extra;
        if (joined)
        {
            // a firm on the map: only the place's own room gets its pieces; the firm's furniture and staff stay
            var pr = PlaceMainRoom(a, spec.Def);
            ClearOwnPieces(pr, spec.Kind);
            if (!spec.InShelter) EnsureStaffBoard(a, pr);
            placed = pr == null ? 0 : FurnishShelter(a, out left, null, pr, null, shop: true, spec.GeneratedLayout ?? spec.Layout);
            extra = $"the city's {a.addressPreset?.name} – its furniture and staff stay; stage: {placed} placed, {left} left out ({_layoutInfo})";
            // the firm's jobs get the place's titles
            int renamed = TitleJobs(a, spec);
            extra += $", {renamed} jobs titled";
        }
        // a place with its own generated building
        else if (spec.Generated)
        {
            extra = LayOutGenerated(a, spec);
        }
        else
        {
            OpenPlaceDoors(a);
            int old = ClearUnit(a);
            if (!spec.InShelter) EnsureStaffBoard(a, MainRoom(a));  // the door sign names the job vacancies
            placed = FurnishShelter(a, out left, null, MainRoom(a), null, shop: true, spec.Layout);
            placed += FurnishMoreRooms(a, MainRoom(a), spec.Layout, false);
            extra = $"{old} old pieces cleared, NewLife's layout: {placed} placed, {left} left out ({_layoutInfo})";
        }
        // the staff board in the place's main room
        if (!spec.InShelter) { EnsureStaffBoard(a, PlaceMainRoom(a, spec.Def)); extra += ", staff board: " + _boardInfo; }
        spec.Info = $"{a.name} (#{a.id}, {((AddressRef)a).Building.Name}): {extra}, shop {_shopPieces} pieces; rooms: {RoomsLine(a)}";
        Mod.Log.Info("Places: " + spec.Def.Id + ": " + spec.Info);
        // Only a generated place has further units of the same preset.
        if (spec.Generated) BuildMoreUnits(spec, a);
        }

        // a generated place: its scattered pieces cleared (only the place's own ones where the layout
        // keeps the game's furniture), its own layout laid out, its jobs titled
        string LayOutGenerated(NewAddress a, PlaceSpec spec)
        {
            var shop = spec.GeneratedLayout ?? spec.Layout;
            var pr = PlaceMainRoom(a, spec.Def);
            // When the layout keeps the game's furniture, only this place's own pieces are
            // cleared.
            int old = shop.KeepGameFurniture ? ClearOwnPieces(pr, spec.Kind) : ClearMainRoom(a, pr, true);
            if (!spec.InShelter) EnsureStaffBoard(a, pr);           // the door sign names the job vacancies
            string note = $"made by the city generator, {old} scattered pieces cleared";
            if (pr != null)
            {
                int placed = FurnishShelter(a, out int left, null, pr, null, shop: true, shop);
                placed += FurnishMoreRooms(a, pr, shop, true);
                note += $" → NewLife's layout: {placed} placed, {left} left out ({_layoutInfo})";
            }
            note += $", {TitleJobs(a, spec)} jobs titled";
            // a church: chandeliers hung from the ceiling
            if (spec.Kind == "church" && pr != null)
                try { note += $", {HangChurchLights(a, pr)} chandeliers from the ceiling ({_churchLightInfo})"; }
                catch (Exception e) { note += $", chandeliers: {e.Message}"; }
            return note;
        }

        // The other units of a generated place: every address of the same preset, renamed (with the
        // place's further names where it has them), laid out, given a staff board and stocked
        void BuildMoreUnits(PlaceSpec spec, NewAddress first)
        {
            int i = 0;
            foreach (var a in Sod.World.Addresses)
            {
                if (a == null || a.id == first.id || a.addressPreset == null) continue;
                // A unit matches by either its preset's name or its presetName.
                if ((a.addressPreset.name != spec.Def.Id && (Native.Get(a.addressPreset, "presetName") as string) != spec.Def.Id)) continue;
                // MoreIds keeps a second call from rebuilding a unit, and i counts only the units
                // new in this call.
                if (spec.MoreIds.Contains(a.id)) continue;
                spec.MoreIds.Add(a.id);
                PlaceAddressIds.Add(a.id);
                // Once the further names run out, the place's main name is used.
                string nm = Lang.T(spec.MoreNames != null && i < spec.MoreNames.Length ? spec.MoreNames[i] : spec.Name);
                i++;
                try
                {
                    if (a.id != OwnedBusinessId && a.id != OwnedBranchId)
                    {
                        var thisOrigs = new[] { a.name, a.company?.name }.Where(s => !string.IsNullOrEmpty(s) && s != nm).Distinct().ToList();
                        RenameEverywhere(a, thisOrigs, nm);
                        a.name = nm;
                        if (a.company != null) a.company.name = nm;
                        RenameSign(a, nm);
                    }
                    string note = LayOutGenerated(a, spec);
                    if (!spec.InShelter) { EnsureStaffBoard(a, PlaceMainRoom(a, spec.Def)); note += ", staff board: " + _boardInfo; }
                    StockUnit(spec, a);
                    string line = $"{a.name} (#{a.id}, {((AddressRef)a).Building.Name}): {note}";
                    spec.Info += " | also " + line;
                    Mod.Log.Info("Places: " + spec.Def.Id + " (another unit): " + line);
                }
                catch (Exception e) { Mod.Log.Warning($"Places: {spec.Def.Id}: another unit #{a.id}: {e.Message}"); }
            }
        }

        // the firm's jobs get the place's titles: the first occupant and any senior the senior title,
        // the rest the staff title
        static int TitleJobs(NewAddress a, PlaceSpec spec)
        {
            int changed = 0;
            try
            {
                // The first occupant who isn't null gets the senior title whatever their rank. A
                // missing company throws and gives 0.
                bool first = true;
                foreach (var o in a.company.companyRoster)
                {
                    if (o == null) continue;
                    string want = Lang.T(first || IsSenior(o.employee) ? spec.SeniorTitle : spec.StaffTitle);
                    first = false;
                    // A job is counted only when its title differed and the write succeeded.
                    if ((Native.Get(o, "name") as string) != want && Native.Set(o, "name", want)) changed++;
                }
            }
            catch { }
            return changed;
        }

        // A place's counter: its goods in a picker, paid on the spot and given right away – only while
        // someone is serving, and only where the place is self-service.
        void ShowPlaceGoods(string placeId)
        {
            if (PopupBusy) return;
            var spec = SpecOf(placeId); var unit = PlaceUnit(placeId);
            if (spec?.Goods == null || unit == null) return;
            string clerk = ClerkAt(unit, out string hours);
            if (clerk == null)
            {
                Sod.Hud.Notify(Lang.F($"Nobody is serving right now – come back during opening hours ({hours})."));
                return;
            }
            if (!SelfService(placeId))
            {
                Sod.Hud.Notify(Lang.F($"Ask {clerk} at the counter – they sell it there."));
                return;
            }
            // Items that were never registered are left off the picker.
            var goods = spec.Goods(this).Where(g => g.item != null && g.item.IsRegistered).ToList();
            if (goods.Count == 0) { Sod.Hud.Notify(Lang.T("The shelves are empty – the goods couldn't be made on this game build."), NotifyStyle.Caution); return; }
            // An empty clerk name means someone is serving with no name to give, so the till line
            // is shown instead.
            string lead = clerk.Length > 0 ? Lang.F($"{clerk}: \"What can I get you?\"") : Lang.T("Help yourself – leave the money by the till.");
            PickFrom(Lang.T(spec.Name), lead, goods.Select(g => Lang.F($"{g.label} – {g.price} Crows")).ToList(), i =>
            {
                var g = goods[i];
                if (!Pay(g.price)) return;
                try { g.item.Give(); }
                catch (Exception e) { Mod.Log.Warning("Places: give: " + e.Message); }
                spec.Sold++;
                Sod.Hud.Notify(Lang.F($"You bought: {g.label} (−{g.price} Crows)."), NotifyStyle.Good);
            });
        }

        void VetVisit()
        {
            var place = PlaceUnit("NewLifeVetClinic");
            if (ClerkAt(place, out var hours) == null)
            {
                Sod.Hud.Notify(Lang.F($"The clinic is closed – the vet sees patients during opening hours ({hours})."));
                return;
            }
            ShowVet(VetVisitPrice, true);
        }

        // The place block of the status log: the settings, then each place with its unit, sales,
        // stock and staff, then the signs and the staff at their posts
        string PlaceSpecsLine()
        {
            var sb = new StringBuilder();
            // −1 water spots means they were never looked up.
            sb.Append($"  places: fishing shop {(_fishingPlaceOn?.Value == true ? "on" : "off")}, more places {(_morePlacesOn?.Value == true ? "on" : "off")}, in new cities {(_placesInCities?.Value == true ? "on" : "off")}, water spots {_waterSpots?.Count ?? -1}, terrace lights {_glows} ({_glowInfo}), staff work spots kept {_workSpotsKept}\n");
            foreach (var s in PlaceSpecs)
            {
                var a = AddressOf(s.AddressId);
                sb.Append($"    {s.Def.Id}: {s.Info}, sold {s.Sold}, the game's shop window sells it {PlaceSells(s.Def.Id)}, self-service {s.Goods != null && SelfService(s.Def.Id)}{StockLine(s)}");
                if (a != null)
                {
                    sb.Append(", staff " + string.Join(", ", StaffAt(a).Select(w => $"{w.Name} ({w.Job}, {w.Hours}{(w.Here ? ", here" : "")})")));
                }
                sb.Append('\n');
            }
            sb.Append(PlaceSignsLine());
            sb.Append(StaffAtPostLine());
            return sb.ToString();
        }

        // A place's goods: its own list if it has one, pet food and treats at the vet clinic, else nothing
        List<(ModItem item, string label, int price)> StockOf(PlaceSpec s)
            => s.Goods != null ? s.Goods(this)
                : s.Def.Id == "NewLifeVetClinic" ? new List<(ModItem, string, int)> { (_itemFood, Lang.T("Bag of pet food"), FoodPrice), (_itemTreats, Lang.T("Pet treats"), TreatsPrice) }
                : new List<(ModItem, string, int)>();

        // Put a place's goods on sale in its company's buy window: a price is set (by the authority
        // only) where none is set yet; an existing price is kept
        void StockPlace(PlaceSpec s)
        {
            // Stocked is set before the work. Only an exception clears it again, so "nothing to
            // sell" and "no company" are not retried.
            if (s.Stocked || s.AddressId < 0) return;
            s.Stocked = true;
            var goods = StockOf(s).Where(g => g.item != null && g.item.IsRegistered).ToList();
            if (goods.Count == 0) { _stockInfo[s.Def.Id] = "nothing to sell"; return; }
            try
            {
                var comp = ((AddressRef)s.AddressId).Company;
                if (!comp.IsValid) { _stockInfo[s.Def.Id] = "no company at the address"; return; }
                int set = 0, adjusted = 0;
                bool auth = Sod.Session.IsAuthority;
                foreach (var (item, _, price) in goods)
                {
                    string preset = item.PresetName;
                    // A price already above 0 is kept. Without authority only those are counted
                    // and none are set.
                    if (Sod.Economy.PriceAt(comp, preset) > 0) { adjusted++; continue; }
                    if (auth) { Sod.Economy.SetPrice(comp, preset, price); set++; }
                }
                // The place counts as stocked only if at least one good is on sale.
                if (set + adjusted > 0) _stockedPlaces.Add(s.Def.Id);
                _stockInfo[s.Def.Id] = $"{comp.Name}: {set} put on sale, {adjusted} already sold, {Sod.Economy.Assortment(comp)?.Count ?? -1} in the buy window";
                Mod.Log.Info("Places: " + s.Def.Id + ": buy window – " + _stockInfo[s.Def.Id]);
            }
            catch (Exception e) { _stockInfo[s.Def.Id] = "stock: " + e.Message; s.Stocked = false; }
        }

        // another unit of a place: its company's prices set by the same rule
        void StockUnit(PlaceSpec s, NewAddress u)
        {
            try
            {
                // Only the authority sets prices, and nothing marks the unit, so each call checks
                // the prices again.
                if (!Sod.Session.IsAuthority) return;
                var comp = ((AddressRef)u.id).Company;
                if (!comp.IsValid) return;
                foreach (var (item, _, price) in StockOf(s).Where(g => g.item != null && g.item.IsRegistered))
                {
                    string preset = item.PresetName;
                    if (Sod.Economy.PriceAt(comp, preset) <= 0) Sod.Economy.SetPrice(comp, preset, price);
                }
            }
            catch (Exception e) { Mod.Log.Warning($"Places: {s.Def.Id}: stock #{u.id}: {e.Message}"); }
        }
    }
}
