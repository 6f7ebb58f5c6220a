/*
 * Runs the pet stories from a one-second throttled tick: orphaned pets that can be led to
 * relatives, dogs that react to killers and trespassers, night guard dogs at some workplaces, and
 * city pets that stray and can be returned for a reward. Lost-city records persist in the _pets
 * store and are changed only through _pets.Update, while spawned animals live in _actors and are
 * matched back to their records by a CaseId of "city:" plus the record Id. CityLostHour creates
 * and sweeps records, CityLostScan turns records into actors or pays out, CityLostFound switches a
 * record to following, and PosterInfos builds poster text from the same records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using BepInEx;
using HarmonyLib;
using SodApi;

namespace NewLife
{
    public sealed partial class Plugin : SodPlugin<Plugin>
    {
        // '''Stories''': orphaned pets and their new families, dogs barking at
        // trespassers, guard dogs at night, and the ''city lost pets'' whose posters
        // you can follow. Driven by a 1s tick.
        void StoriesTick(Vector3 me)
        {
            // Throttle: the features below run at most once per real-time second, whatever the
            // caller's frame rate.
            if (Time.realtimeSinceStartup < _storyCheck) return;
            _storyCheck = Time.realtimeSinceStartup + 1f;
            // Each feature has its own try/catch, so one that throws only writes its message to
            // _petInfo and the later features still run that tick.
            try { OrphanTick(me); } catch (Exception e) { _petInfo = "orphans: " + e.Message; }
            try { CrimeDogs(me); } catch (Exception e) { _petInfo = "crime dogs: " + e.Message; }
            try { CityLostScan(me); } catch (Exception e) { _petInfo = "lost pets: " + e.Message; }
            try { Posters(me); } catch (Exception e) { _petInfo = "posters: " + e.Message; }
            float now = Time.realtimeSinceStartup;
            // Entries older than 240 seconds are expired; the ToList copy lets the loop remove
            // entries from _prints while iterating.
            foreach (var pr in _prints.Where(x => now - x.Item2 > 240f).ToList())
            {
                // The Unity truthiness check skips objects already destroyed elsewhere; the entry
                // is removed either way.
                try { if (pr.Item1) Object.Destroy(pr.Item1); } catch { }
                _prints.Remove(pr);
            }
        }
        void MarkOrphanHandled(int addressId)
        {
            // Creates the list on first use and skips an id that is already present, so marking
            // the same household twice stores it once.
            _pets.Update(x => { x.OrphansHandled ??= new(); if (!x.OrphansHandled.Contains(addressId)) x.OrphansHandled.Add(addressId); return x; });
        }
        void OrphanTick(Vector3 me)
        {
            float now = Time.realtimeSinceStartup;
            // Copied with ToList because RemoveActors below changes _actors during the loop;
            // Root's Unity truthiness drops actors whose object has been destroyed.
            foreach (var a in _actors.Where(x => x.Role == "orphan" && x.Root).ToList())
            {
                // For a following orphan, CaseId holds the destination address id written by
                // TakeToFamily; a non-numeric CaseId skips the delivery check.
                if (a.Follow && int.TryParse(a.CaseId, out int owner))
                {
                    var here = Sod.Player.Address;
                    // Delivery happens once the player stands inside the family's address, after
                    // which the actor is removed, the household is marked handled and 15 social
                    // credit is granted.
                    if (here.IsValid && here.Id == owner)
                    {
                        RemoveActors(x => x == a);
                        MarkOrphanHandled(a.AddressId);
                        _orphansHelped++;
                        try { Sod.Player.AddSocialCredit(15); } catch { }
                        Sod.Hud.Notify(Lang.F($"{a.Name} has a new home with the family. \"Thank you – they meant so much to us.\""), NotifyStyle.Good);
                        continue;
                    }
                }
                if (a.Kind == "dog")   // an orphaned dog growls at its owner's killer when it sees them
                {
                    try
                    {
                        var plan = Sod.Murders.Current;
                        var k = plan.IsKnown && plan.Killer.IsValid ? plan.Killer.Native : null;
                        // Needs a known, living killer within 8 units of the dog; otherwise this
                        // orphan is skipped for the tick.
                        if (k == null || !k.IsAlive() || (k.transform.position - a.Root.transform.position).magnitude > 8f) continue;
                        // Per-actor cooldown keyed by Nid: a given dog growls at the killer at
                        // most once every 600 seconds.
                        if (_killerGrowlAt.TryGetValue(a.Nid, out var at) && now - at < 600f) continue;
                        _killerGrowlAt[a.Nid] = now;
                        PetSay(a, "growl", 16f, 1f);
                        a.Barks = 4; a.NextSound = 0.8f; Face(a, k.transform.position - a.Root.transform.position, 1f, 720f);
                        // The sound and facing always happen, but the Hud message only appears if
                        // the player is within 25 units of the dog.
                        if ((a.Root.transform.position - me).magnitude < 25f) Sod.Hud.Notify(Lang.F($"{a.Name} growls and barks at {k.DisplayName()} – as if they know them."), NotifyStyle.Warning);
                    }
                    catch { }
                }
            }
        }
        void TakeToFamily(PetActor a)
        {
            var addr = AddressById(a.AddressId);
            // Casting to UnityEngine.Object uses Unity's null check, which also filters out
            // destroyed residents; an invalid address gives an empty list.
            var care = addr.IsValid ? Sod.World.Residents(addr).Where(h => (UnityEngine.Object)h != (UnityEngine.Object)null).ToList() : new List<Human>();
            // Take them to their own family – a partner living elsewhere, else someone with the same surname.
            Human target = null;
            // First choice is the first resident whose partner is alive and has a valid home at a
            // different address than the pet's.
            foreach (var v in care) { var p = Native.Get(v, "partner") as Human; if (p != null && p.IsAlive() && p.Home().IsValid && p.Home().Id != a.AddressId) { target = p; break; } }
            if (target == null)
            {
                // Surnames are the last space-separated word of each resident's name, e.g. "Ann
                // Smith" gives "Smith"; empty and one-letter results are dropped so they cannot
                // match everyone.
                var names = new HashSet<string>(care.Select(v => { var n = v.DisplayName() ?? ""; return n.Split(' ').Last(); }).Where(s => s.Length > 1));
                foreach (var c in Sod.World.Citizens)
                {
                    if (c == null || !c.IsAlive()) continue;
                    var nm = (c.DisplayName() ?? "").Split(' ').Last();
                    if (!names.Contains(nm)) continue;
                    // A citizen whose Home() throws is skipped rather than ending the search.
                    AddressRef ch; try { ch = c.Home(); } catch { continue; }
                    if (ch.IsValid && ch.Id != a.AddressId) { target = c; break; }
                }
            }
            // With neither a partner nor a same-surname citizen elsewhere, the pet stays put and
            // the player is told to adopt it.
            if (target == null) { PetSays(Lang.T("There's no family to take them in – adopt them yourself (F).")); return; }
            var fam = target.Home();
            // Setting Follow with CaseId set to the family's address id is what OrphanTick checks
            // to detect arrival.
            a.Follow = true; a.CaseId = fam.Id.ToString(); a.Moving = false;
            Sod.Hud.Notify(Lang.F($"{a.Name} follows you. Take them to {target.DisplayName()} at {fam.Name}."), NotifyStyle.Info);
        }

        // Parrot: a household's pet talks over the Hud – repeating a resident's name,
        // the passcode, or, where everyone living there has died, the killer's name.
        void ParrotTalk(PetActor a)
        {
            // PetCd acts as the cooldown; clicks while it is positive produce nothing, not even
            // the squawk.
            if (a.PetCd > 0f) return;                    // one chat per 2.5s
            a.PetCd = 2.5f; PetSay(a, "squawk", 12f, 0.7f);
            _parrotTalks++;
            // A negative AddressId means the pet belongs to the player, so the player's home is
            // used.
            AddressRef home = a.AddressId >= 0 ? AddressById(a.AddressId) : Sod.Player.Home;
            var res = home.IsValid ? Sod.World.Residents(home).Where(h => (UnityEngine.Object)h != (UnityEngine.Object)null).ToList() : new List<Human>();
            // True only when at least one resident is found and every one of them is dead; an
            // empty household never counts.
            bool measuredCold = res.Count > 0 && res.All(h => h.isDead);
            string killerFirst = ""; try { var p = Sod.Murders.Current; if (measuredCold && p.IsKnown && p.Killer.IsValid) killerFirst = (p.Killer.Name ?? "").Split(' ').First(); } catch { }
            string said;
            // One random draw picks the line. A known killer's first name wins regardless of the
            // draw: below 0.4 the full name, otherwise its first three letters plus an ellipsis
            // ("Victor" becomes "Vic…"). Otherwise below 0.4 spells out the passcode if one is
            // stored, below 0.75 greets the first resident, and anything else picks a stock
            // phrase.
            float which = UnityEngine.Random.value;
            // If everyone who lived here has died: the parrot – a witness – repeats the killer's name.
            if (killerFirst.Length > 1) { string s1 = which < 0.4f ? killerFirst : killerFirst.Substring(0, Math.Min(3, killerFirst.Length)) + "…"; said = Lang.F($"{s1}! {s1}! Squawk!"); }
            else if (which < 0.4f && home.IsValid && Codes.Read(home.Native, "passcode") is { Length: > 0 } pc) said = string.Join("… ", pc.Select(ch => ch.ToString())) + "! " + Lang.T("Squawk!");
            else if (which < 0.75f && res.Count > 0) said = Lang.F($"Hello, {(res[0].DisplayName() ?? "").Split(' ').First()}! Hello!");
            else { string[] ls = { "Pretty bird! Pretty bird!", "Who's there? Who's there?", "Don't tell anyone!", "Shut the door!", "Where's the money?", "Good night! Good night!" }; said = Lang.T(ls[UnityEngine.Random.Range(0, ls.Length)]); }
            PetSays(Lang.F($"{a.Name}: \"{said}\""));
            // Keeps the spoken line up for 5 seconds of real time.
            _petSayUntil = Time.realtimeSinceStartup + 5f;
        }
        void CrimeDogs(Vector3 me)
        {
            float now = Time.realtimeSinceStartup;
            // A throwing trespass query is treated as not trespassing.
            var here = Sod.Player.Address; bool trespassing = false; try { trespassing = Sod.Player.IsTrespassing; } catch { }
            // When you trespass, a dog living here barks and the people here may wake up.
            if (trespassing && here.IsValid && now - _crimeBarkAt > 90f)
            {
                // The barker must be a dog that lives at this address (home or orphan), within 10
                // units of the player with a clear path to them.
                var barker = _actors.FirstOrDefault(x => x.Kind == "dog" && (x.Role == "home" || x.Role == "orphan") && x.AddressId == here.Id && x.Root && (x.Root.transform.position - me).magnitude < 10f && PathClear(x.Root.transform.position, me));
                if (barker != null)
                {
                    // A single shared cooldown: trespass barking from any dog happens at most once
                    // every 90 seconds.
                    _crimeBarkAt = now;
                    barker.Barks = 5; barker.NextSound = 0f; barker.SoundCd = 0f;
                    PetSay(barker, "growl", 15f, 1f);
                    Face(barker, me - barker.Root.transform.position, 1f, 720f);
                    // WakeUp's count decides the message; zero woken citizens gives the plain bark
                    // text.
                    Sod.Hud.Notify(WakeUp(here, me) > 0
                        ? Lang.F($"{barker.Name} barks at you – the people here wake up!")
                        : Lang.F($"{barker.Name} barks at you!"), NotifyStyle.Warning);
                }
            }
            // '''Guard dog''': at night, some workplaces (a company, no residents) keep a big
            // dog. Intruders (trespass) get barked at and chased; otherwise it roams.
            int h = Sod.Time.Now.Hour; bool night = h >= 20 || h < 7;
            // Guards exist only while the player is at their address at night (20:00 to 06:59);
            // leaving or daybreak removes them.
            RemoveActors(x => x.Role == "guard" && (!here.IsValid || x.AddressId != here.Id || !night));
            if (!here.IsValid || !night || _petsOn == null || !_petsOn.Value) return;
            // At most one guard per address; an existing one stops a new spawn.
            if (_actors.Any(x => x.Role == "guard" && x.AddressId == here.Id)) return;
            bool workHere = false; try { workHere = here.Native != null && here.Native.company != null && here.Native.residence == null; } catch { }
            // Only workplaces with a company and no residence qualify, and the hash makes about a
            // quarter of them guarded, deterministically per address; the player's own business
            // and office are excluded.
            if (!workHere || Hash(here.Id, 404) % 4 != 0 || here.Id == OwnedBusinessId || here.Id == OwnedOfficeId) return;
            var spots = FreePoints(here.Native, 0.3f);
            if (spots.Count < 3) return;
            // Seeded from the address, so the same workplace always gets the same breed.
            var rng = new System.Random(Hash(here.Id, 405));
            string[] bigs = { "dog_lab", "dog_husky", "dog_dalmatian", "dog_golden" };
            string breed = bigs[rng.Next(bigs.Length)];
            // Prefers a spot more than 6 units from the player (36 is 6 squared), falling back to
            // the first spot if none is that far.
            var pos = spots.Select(f => f.Item1).Where(p => (p - me).sqrMagnitude > 36f).DefaultIfEmpty(spots[0].Item1).First();
            var gg = new GameObject("NewLife guard dog");
            var g = MakeActor(SpeciesOf("dog"), Lang.T("guard dog"), "guard", gg, pos, BreedSize(breed) * 1.05f, breed, "black");
            // If the actor cannot be built, the empty GameObject is destroyed so nothing is left
            // behind.
            if (g == null) { Object.Destroy(gg); return; }
            g.AddressId = here.Id; g.Spots.AddRange(spots.Select(f => f.Item1));
            LightLike(gg, here.Native is Component c ? c.transform : null, pos);
            _guardsMet++;
        }
        static int WakeUp(AddressRef where, Vector3 at)
        {
            int n = 0;
            try
            {
                // Nobody is woken unless citizen AI runs at this place; the result is then 0.
                if (!Sod.Citizens.IsAiRunningHere) return 0;
                foreach (var r in Sod.World.CitizensIn(where, includeDead: true))
                {
                    // Only living citizens are sent to investigate and counted, and one that
                    // throws is skipped.
                    if (r == null || !r.IsAlive()) continue;
                    try { CitizenOrders.Investigate(r, at); n++; } catch { }
                }
            }
            catch { }
            return n;
        }
        void GuardMove(PetActor a, Vector3 me, float dt)
        {
            var t = a.Root.transform; var pos = t.position;
            bool img = false; try { img = Sod.Player.IsTrespassing; } catch { }
            float d = (me - pos).magnitude;
            // The player counts as an intruder only while trespassing, not befriended by the
            // guard, within 14 units, on roughly the same floor (under 2.5 height difference) and
            // in clear line.
            bool intruder = img && !a.Friend && d < 14f && Mathf.Abs(me.y - pos.y) < 2.5f && PathClear(pos, me);
            if (!intruder) { a.Fleeing = false; FreeMove(a, me, dt); return; }
            // Chase the (trespassing) player, barking; every few seconds the barking wakes the building.
            if (a.Barks <= 0) { a.Barks = 3; a.NextSound = 0f; }
            // The guard's WakeUp call repeats at most every 5 seconds per dog while the chase
            // lasts.
            if (Time.realtimeSinceStartup - a.GuardCall > 5f)
            {
                a.GuardCall = Time.realtimeSinceStartup;
                if (WakeUp(AddressById(a.AddressId), me) > 0) PetSays(Lang.T("The guard dog's barking brings people running!"));
            }
            var to = me - pos; to.y = 0f; float dist = to.magnitude;
            if (dist > 1.3f)
            {
                // The step stops 1.2 units short of the player and is capped at 3.6 units per
                // second; with dist 5 and dt 0.02 it moves min(3.8, 0.072) = 0.072 units.
                if (TryStep(a, pos, pos + to / dist * Mathf.Min(dist - 1.2f, 3.6f * dt), false, dt, out var next)) { t.position = next; a.Moving = true; }
                else a.Moving = false;
            }
            else a.Moving = false;
            Face(a, to, dt, 720f);
        }

        // '''City lost pets''': now and then a city pet strays – posters (reward, last
        // seen place) go up, and bringing it home to its owner claims the reward.
        void CityLostHour(int hour)
        {
            if (!Sod.Game.IsWorldReady || _pets == null || _petsOn == null || !_petsOn.Value) return;
            long today = Sod.Time.Now.DayIndex;
            // Records from an earlier day that nobody is carrying home are flagged Swept in the
            // store.
            foreach (var g in LostInCity.Where(x => x.Day != today && !x.Follows).ToList())
                _pets.Update(x => { var r = x.Lost.Find(q => q.Id == g.Id); if (r != null) r.Swept = true; return x; });
            // New strays appear only at hour 10, only while fewer than two are lost, and only on a
            // 40% roll.
            if (hour != 10 || LostInCity.Count >= 2 || UnityEngine.Random.value > 0.4f) return;
            var c = new ClientCase();
            if (!PickLostPet(c)) return;
            // Random.Range with int arguments excludes the upper bound, so the reward is 50 to 175
            // Crows in steps of 25.
            var rec = new CityLost { Id = NewPetId(), HomeId = c.HomeId, HomeName = c.HomeName, Owner = c.ClientName, Kind = c.PetKind,
                Name = c.PetName, PlaceId = c.AddressId, PlaceName = c.AddressName, Reward = 50 + UnityEngine.Random.Range(0, 6) * 25, Day = today };
            _pets.Update(x => { x.Lost.Add(rec); return x; });
            Mod.Log.Info($"Pets: {rec.Owner}'s {rec.Kind} {rec.Name} is lost around {rec.PlaceName} (posters up)");
        }
        void CityLostScan(Vector3 me)
        {
            // Lost actors whose "city:" case is no longer in the list are removed before the list
            // is walked.
            var lost = LostInCity;
            // Lost pet actors whose case is gone are removed.
            RemoveActors(x => x.Role == "lost" && x.CaseId.StartsWith("city:") && !lost.Any(l => "city:" + l.Id == x.CaseId));
            foreach (var l in lost)
            {
                string key = "city:" + l.Id;
                var a = _actors.FirstOrDefault(x => x.Role == "lost" && x.CaseId == key);
                var home = HomePetOf(AddressById(l.HomeId).Native);
                if (l.Follows)                       // you're bringing them home – under your care
                {
                    // While following, a missing actor is respawned beside the player using the
                    // home pet's species and looks.
                    if (a == null && home != null) SpawnFollower(home.Value.Item1, l.Name, "lost", key, home.Value.Item3, "", home.Value.Item4, home.Value.Item5);
                    else if (Sod.Player.Address is var pah && pah.IsValid && pah.Id == l.HomeId) // got home: claim the reward
                    {
                        // Reaching the owner's address deletes the record, removes the actor and
                        // pays the reward.
                        _pets.Update(x => { x.Lost.RemoveAll(r => r.Id == l.Id); return x; });
                        RemoveActors(x => x.CaseId == key);
                        // Clears the retry entry kept for this home address.
                        _retryAt.Remove(l.HomeId);
                        try { OwnMoney(l.Reward); } catch { }
                        Sod.Hud.Notify(Lang.F($"{l.Owner} is overjoyed to have {l.Name} back – {l.Reward} Crows reward."), NotifyStyle.Good);
                    }
                }
                else if (a == null && home != null)   // loose in the city: spawn near where it was last seen
                {
                    var place = AddressById(l.PlaceId).Native;
                    // Strays are only spawned when their last-seen place is within 70 units of the
                    // player, keeping distant ones as records only.
                    var anchor = Anchor(place); if (!anchor.HasValue || (anchor.Value - me).sqrMagnitude > 70f * 70f) continue;
                    var spots = FreePoints(place, 0.3f);
                    if (spots.Count == 0) continue;
                    // Seeding with the record Id's stable hash puts the pet at the same spot each
                    // time it respawns.
                    var spot = spots[new System.Random(StableHash(l.Id)).Next(spots.Count)];
                    var gg = new GameObject("NewLife lost pet " + l.Name);
                    var g = MakeActor(home.Value.Item1, l.Name, "lost", gg, spot.Item1, home.Value.Item3, home.Value.Item4, home.Value.Item5);
                    if (g == null) { Object.Destroy(gg); continue; }
                    // Strays move at 60% of normal speed.
                    g.CaseId = key; g.Speed *= 0.6f;
                    LightLike(gg, place is Component pc ? pc.transform : null, spot.Item1);
                    // Wandering is limited to free points within 8 units of the spawn spot.
                    g.Spots.AddRange(spots.Where(f => (f.Item1 - spot.Item1).sqrMagnitude < 8f * 8f).Select(f => f.Item1));
                }
            }
        }
        void CityLostFound(PetActor a)              // picking up a found city-lost pet => follower
        {
            // Drops the five-character "city:" prefix to recover the record Id.
            string key = a.CaseId.Substring(5);
            var l = LostInCity.FirstOrDefault(x => x.Id == key); if (l == null) return;
            a.Follow = true; a.Moving = false;
            // Persisting Follows switches CityLostScan to its follower branch and removes the pet
            // from posters.
            _pets.Update(x => { var r = x.Lost.FirstOrDefault(y => y.Id == key); if (r != null) r.Follows = true; return x; });
            Sod.Hud.Notify(Lang.F($"You found {l.Name}! Take them home to {l.Owner} at {l.HomeName} for the reward."), NotifyStyle.Good);
        }

        // Posters: city lost pets not yet found, and (with an office) open pet cases.
        // Returns (key, kind, title, text, placeId, homeId).
        List<(string key, string kind, string title, string text, int place, int home)> PosterInfos()
        {
            var list = new List<(string key, string kind, string title, string text, int place, int home)>();
            // Pets already being carried home get no poster.
            foreach (var l in LostInCity.Where(x => !x.Follows))
            {
                var home = HomePetOf(AddressById(l.HomeId).Native);
                string pose = home != null ? LookWord(home.Value.Item4) : "";
                list.Add(("city:" + l.Id, l.Kind, Lang.F($"Lost {PetWord(l.Kind)}: {l.Name}"),
                    Lang.F($"{(pose.Length > 0 ? pose + " – " : "")}last seen around {l.PlaceName}. Reward: {l.Reward} Crows. Please bring {l.Name} home to {l.Owner}, {l.HomeName}."), l.PlaceId, l.HomeId));
            }
            // Office-only: open pet cases that are not following also get posters, keyed by their
            // own case Id without the "city:" prefix.
            if (HasOffice) foreach (var c in OpenCases().Where(c => c.Kind == "pet" && !c.PetFollows))
                list.Add((c.Id, c.PetKind, Lang.F($"Lost {PetWord(c.PetKind)}: {c.PetName}"),
                    Lang.F($"Last seen around {c.AddressName}. If you see {c.PetName}, please call {c.ClientName}, {c.HomeName}."), c.AddressId, c.HomeId));
            return list;
        }
    }
}
