/*
 * Runs the street birds and the night owl once they are up high, spawns birds onto perches, keeps
 * the saved list of your own pets, and holds the physics probes that move pets over floors. Every
 * creature is a PetActor in the shared _actors list, and all removal goes through RemoveActors,
 * which also destroys the actor's Group object. Bird behaviour is a set of flags (Perched, Flying,
 * FlyTo, ToPerch, Moving) plus a Wait timer, and the per-frame movers read and set them.
 * DeclarePets registers the save slots, switch handlers, ticks and the world-unload cleanup. The
 * flight and catch counters feed the PerchLine status text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using BepInEx;
using Il2CppInterop.Runtime;
using SodApi;
using UnityEngine;

namespace NewLife;

public sealed partial class Plugin
{
    /// <summary>
    /// Bird on a perch: if you come within its shy distance, its whole flock flies off; otherwise
    /// it idles and now and then flies somewhere on a timer. The shy distance is 2.5 m for pigeons
    /// and 4 m for other roles, and crouching shortens it, so 4 m becomes 2.4 m.
    /// </summary>
    void PerchedMove(PetActor a, Vector3 me, float dt) {
        var pos = a.Root.transform.position;
        var to = (me - pos).magnitude;
        float shy = a.Role == "pigeon" ? 2.5f : 4f;
        if (Sod.Player.IsCrouched) shy *= 0.6f;          // you creep up on them
        if (to < shy) {                                  // you're coming - up and off
            bool talked = false;
            // Takes every perched bird of the same role within 3 m (squared 9), which includes a
            // itself. ToList takes a copy of the matches before their flags are changed.
            foreach (var b in _actors.Where(x => x.Role == a.Role && x.Perched
                     && x.Root != null && (x.Root.transform.position - pos).sqrMagnitude < 9f).ToList()) {
                var away = b.Root.transform.position - me;
                away.y = 0;
                // If you stand right on the bird, the flat direction is near zero and cannot be
                // normalized, so it flies forward instead.
                if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
                b.Perched = false;
                // Flies straight away from you, turned by up to 35 degrees either way so the flock
                // scatters.
                b.FlyDir = Quaternion.Euler(0, UnityEngine.Random.Range(-35f, 35f), 0) * away.normalized;
                b.Flying = true; b.Moving = true; b.FlyT = 0f;
                // Only the first bird that lifts off makes the flutter and any caw, so a big flock
                // is not one loud burst.
                if (!talked) {
                    PetSay(b, "flutter", 3f, 0.9f);
                    if (b.Role == "crow") PetSay(b, "caw", 22f, 0.6f);
                    talked = true;
                }
            }
            return;
        }
        a.Moving = false;
        a.Wait -= dt;
        if (a.Wait > 0f) return;
        // The next wait is set before the dice roll, so a roll that leads to nothing still waits a
        // full 10 to 70 seconds.
        a.Wait = UnityEngine.Random.Range(10f, 70f);
        float r = UnityEngine.Random.value;
        // If Spots is empty, this test fails and r below 0.35 drops into the branch below. Such a
        // bird takes the short flight 55% of the time; one with spots has a 35% chance of a spot
        // and 20% of a short flight.
        if (r < 0.35f && a.Spots.Count > 0) {             // fly to another level
            a.Goal = a.Spots[UnityEngine.Random.Range(0, a.Spots.Count)];
            a.Perched = false; a.ToPerch = false; a.FlyTo = true; a.Moving = true;
            _perchFlights++;
        }
        else if (r < 0.55f) {                            // a little bird flight
            var c = PickPerch(me, a.Role == "gull" ? GullPerches : PigeonPerches, 5f, 40f, pos, 10f);
            // A flight only starts if the chosen perch is more than 2 m (squared 4) from where the
            // bird sits.
            if (c.HasValue && (c.Value.pos - pos).sqrMagnitude > 4f) {
                a.Goal = c.Value.pos;
                a.Perched = false; a.ToPerch = true; a.FlyTo = true; a.Moving = true;
                _perchFlights++;
            }
        }
    }
    /// <summary>A street bird gets restless now and then - flies to a roof or a pole. False if it didn't (or didn't want to).</summary>
    bool MaybeFlyUp(PetActor a, Vector3 me) {
        // A 2.5% roll on each call, so this only fires now and then however often it is asked.
        // Chickens are never sent up.
        if (a.Role == "chicken" || UnityEngine.Random.value > 0.025f) return false;   // chickens don't fly
        var pos = a.Root.transform.position;
        var c = PickPerch(me, a.Role == "gull" ? GullPerches : (a.Role == "crow" ? CrowPerches : PigeonPerches), 4f, 45f, pos, 3f);
        if (c == null) return false;
        a.Goal = c.Value.pos; a.ToPerch = true; a.FlyTo = true; a.Moving = true;
        // The first perch flight stores the ground position as a Spot, which PerchedMove's 35%
        // branch can fly back to later.
        if (a.Spots.Count == 0) a.Spots.Add(pos);          // his patch - he comes back to it
        _perchFlights++;
        return true;
    }
    /// <summary>A look-up-high guest is dropped and left to idle at a level of its own.</summary>
    bool SpawnBirdUpHigh(Species sp, string role, string[] kinds, Vector3 me, float chance, int count) {
        if (UnityEngine.Random.value > chance) return false;
        FindPerches(me);
        var pp = PickPerch(me, kinds, 8f, 40f);
        if (pp == null) return false;
        // Lamp tops take at most two birds, so a count of 5 spawns 2.
        int n = pp.Value.where == "lamp" ? Mathf.Min(count, 2) : count;     // lamp tops are small
        for (int i = 0; i < n; i++)
            if (SpawnPerched(sp, role, pp.Value, me) == null) break;
        return true;
    }
    // ---------------- owl: out at night, sits up somewhere he can see  ------------------
    void OwlScan(Vector3 me, bool street) {
        // Checks at most once every 5 real-time seconds.
        if (Time.realtimeSinceStartup < _owlCheck) return;
        _owlCheck = Time.realtimeSinceStartup + 5f;
        int hour = Sod.Time.Now.Hour;
        // Removes owls that are not mid-flight when you leave the street, when it is no longer a
        // night hour, or when they are more than 65 m away.
        RemoveActors(x => x.Role == "owl" && x.Root != null && !x.FlyTo &&      // home for the night (flights survive the timer)
            (!street || !NightHour(hour) || (x.Root.transform.position - me).sqrMagnitude > 65f * 65f));
        if (!street || !NightHour(hour) || _straysOn == null || !_straysOn.Value) return;
        // A second owl is allowed only when StrayCap() is 15 or more. Even below the cap, only 12%
        // of the checks spawn one.
        int max = StrayCap() >= 15 ? 2 : 1;                    // a busy street holds two
        if (_actors.Count(x => x.Role == "owl") >= max || UnityEngine.Random.value > 0.12f) return;
        FindPerches(me);
        // 75% of the time only the first three OwlPerches kinds can be picked, otherwise the first
        // four.
        var pp = PickPerch(me, OwlPerches.Take(UnityEngine.Random.value < 0.75f ? 3 : 4).ToArray(), 15f, 42f);
        if (pp == null) return;
        var o = SpawnPerched(Owl, "owl", pp.Value, me);
        if (o == null) return;
        o.Spots.Clear();                                      // he lives in his tree - no sidling to other poles
        o.Wait = UnityEngine.Random.Range(10f, 40f);
        o.NextSound = UnityEngine.Random.Range(3f, 15f);
        _owlsSeen++;
        Mod.Log.Info($"Pets: an owl on a {pp.Value.where} at {pp.Value.pos}");
    }
    // ---------- owl: up at his level, watching; swoops the invading birds ----------
    void OwlMove(PetActor a, Vector3 me, float dt) {
        var t = a.Root.transform;
        var pos = t.position;
        if (a.Flying && !a.FlyTo) {                            // the near-escape flap away
            a.FlyT += dt;
            // Flies 7 m/s along FlyDir. The climb starts at 1.2 m/s and drops by 0.25 m/s each
            // second, so it levels off at 4.8 s and the owl is removed at 5 s.
            t.position = pos + (a.FlyDir * 7f + Vector3.up * (1.2f - a.FlyT * 0.25f)) * dt;
            Face(a, a.FlyDir, dt, 360f);
            if (a.FlyT > 5f) RemoveActors(x => x == a);
            return;
        }
        if (a.FlyTo) {                                        // a swoop or a flight between levels
            if (a.Prey != null) {                              // swooping the intruder - goal follows it
                // If the prey has been destroyed or removed from the actors, the swoop becomes a
                // flight back to PerchAt.
                if (a.Prey.Root == null || !_actors.Contains(a.Prey)) { a.Prey = null; a.Goal = a.PerchAt; a.ToPerch = true; }
                else a.Goal = a.Prey.Root.transform.position;
            }
            var d = a.Goal - pos;
            // Within 0.25 m of the goal counts as arriving: with prey the prey is caught,
            // otherwise the owl lands.
            if (d.magnitude < 0.25f) {
                if (a.Prey != null) {                          // tagged it
                    var prey = a.Prey; a.Prey = null;
                    PetSay(prey, "squeak", 8f, 0.6f);
                    RemoveActors(x => x == prey);
                    _owlCatches++;
                    // FlyTo stays set, so the owl flies back. It lands on the next arrival because
                    // Prey is now null.
                    a.Goal = a.PerchAt; a.ToPerch = true;       // back to his perch after the swoop
                } else {
                    t.position = a.Goal;
                    a.FlyTo = false; a.Flying = false; a.Moving = false; a.Perched = true;
                    a.PerchAt = a.Goal;
                    a.Wait = UnityEngine.Random.Range(25f, 70f);
                }
            }
            else {
                // Aims above the goal by 0.15 times the distance, up to 1.5 m, so the flight dips
                // as it closes. At 4 m it aims 0.6 m high, at 20 m 1.5 m, moving 6.5 m/s.
                t.position = Vector3.MoveTowards(pos, a.Goal + Vector3.up * Mathf.Min(1.5f, d.magnitude * 0.15f), 6.5f * dt);
                a.Flying = true; a.Moving = true;
                Face(a, d, dt, 70f);                            // head goes round ahead of the turn
            }
            return;
        }
        var to = (me - pos).magnitude;
        float alert = Sod.Player.IsCrouched ? 4f : 7f;        // a quiet sneak gets close
        if (to < alert) {                                    // you're under the tree - he's up and away
            // Crouching lets you get within 4 m instead of 7 m. If no far perch is found, the owl
            // falls back to the escape flap above, which removes it after 5 s.
            var away = PickPerch(me, OwlPerches, 10f, 45f, pos, 35f);           // one he'd still see you at
            if (away != null) { a.Goal = away.Value.pos; a.FlyTo = true; a.ToPerch = true; a.Perched = false; return; }
            var d = pos - me; d.y = 0;
            a.FlyDir = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward;
            a.Flying = true; a.Perched = false; a.FlyT = 0f;
            return;
        }
        a.Moving = false;
        if (to < 30f) Face(a, me - pos, dt, 40f);             // he looks at you
        // The crow search runs every frame, but its result is only used once the wait runs out.
        var crow = _actors.FirstOrDefault(x => x.Role == "crow" && x.Root != null
            && (x.Root.transform.position - pos).sqrMagnitude < 12f * 12f);     // a crow close by
        a.Wait -= dt;
        if (a.Wait > 0f) return;
        a.Wait = UnityEngine.Random.Range(10f, 60f);
        // A crow within 12 m caws. 60% of the time the owl then moves to a perch more than 25 m
        // away (squared 625).
        if (crow != null) {                                  // he's seen off - watches from a level higher
            PetSay(crow, "caw", 25f, 0.9f);
            if (UnityEngine.Random.value < 0.6f) {
                var up = PickPerch(me, OwlPerches, 10f, 45f, pos, 35f);
                if (up != null && (up.Value.pos - pos).sqrMagnitude > 625f) {
                    a.Goal = up.Value.pos; a.FlyTo = true; a.ToPerch = true; a.Perched = false;
                    return;
                }
            }
        }
        // Picks the nearest rat or mouse within 25 m measured flat, and only one at least 1 m
        // below the owl's height.
        var tag = _actors.Where(x => (x.Role == "rat" || x.Role == "mouse") && x.Root != null)
            .Select(x => { var sp = x.Root.transform.position;
                return (x, d: new Vector2(sp.x - pos.x, sp.z - pos.z).magnitude); })
            .Where(p => p.d < 25f && p.x.Root.transform.position.y < pos.y - 1f)
            .OrderBy(p => p.d).Select(p => p.x).FirstOrDefault();
        // A 60% chance to swoop. PerchAt keeps the current spot so the catch branch can fly back
        // to it.
        if (tag != null && UnityEngine.Random.value < 0.6f) {           // sees someone below
            a.Prey = tag; a.PerchAt = pos;
            a.Goal = tag.Root.transform.position;
            a.FlyTo = true; a.Perched = false;                 // straight off the perch to the swoop
        } else if (UnityEngine.Random.value < 0.2f) {                   // or just takes a look around
            var up = PickPerch(me, OwlPerches, 15f, 45f, pos, 30f);
            if (up != null && (up.Value.pos - pos).sqrMagnitude > 25f) {
                a.Goal = up.Value.pos; a.FlyTo = true; a.ToPerch = true; a.Perched = false;
            }
        }
    }
    // ---------------------------------- help ------------------------------------
    string PerchLine() {
        var by = _perches.GroupBy(p => p.kind).Select(g => $"{g.Count()} {g.Key}");
        var perched = _actors.Count(x => x.Perched);
        return $"  up high: {_perches.Count} perches ({string.Join(", ", by)}), {perched} birds perched ({_perchedSpawned} spawned, {_perchFlights} flights), owls {_actors.Count(x => x.Role == "owl")} ({_owlsSeen} seen, {_owlCatches} catches)\n";
    }

    /// <summary>
    /// Ids not listed here are looked up in AllSpecies by Id, and the result is null if none
    /// matches.
    /// </summary>
    static Species SpeciesOf(string id) => id switch {
        "raccoon" => Raccoon, "pigeon" => Pigeon, "crow" => Crow, "rat" => Rat, "moth" => Moth,
        "seagull" => Gull, "bat" => Bat, "owl" => Owl, "chicken" => Chicken, "cockroach" => Roach,
        "mouse" => Mouse,
        _ => AllSpecies.FirstOrDefault(s => s.Id == id)
    };
    /// <summary>
    /// Any kind not listed here gets the translated word for "pet".
    /// </summary>
    static string PetWord(string id) => id switch {
        "cat" => Lang.T("cat"), "dog" => Lang.T("dog"), "budgie" => Lang.T("budgie"), "parrot" => Lang.T("parrot"),
        "goldfish" => Lang.T("goldfish"), "hamster" => Lang.T("hamster"), "guinea pig" => Lang.T("guinea pig"),
        "rabbit" => Lang.T("rabbit"), "ferret" => Lang.T("ferret"), "turtle" => Lang.T("turtle"),
        "lizard" => Lang.T("lizard"), "snake" => Lang.T("snake"), "raccoon" => Lang.T("raccoon"),
        "pigeon" => Lang.T("pigeon"), "crow" => Lang.T("crow"), "rat" => Lang.T("rat"), "moth" => Lang.T("moth"),
        "seagull" => Lang.T("seagull"), "bat" => Lang.T("bat"), "owl" => Lang.T("owl"),
        "chicken" => Lang.T("chicken"), "cockroach" => Lang.T("cockroach"), "mouse" => Lang.T("mouse"),
        "tortoise" => Lang.T("tortoise"), "tropical fish" => Lang.T("tropical fish"), _ => Lang.T("pet")
    };

    // --------------------------- the home - what you brought with you ---------------------------
    /// <summary>Your animals - named, kept per save.</summary>
    List<PetState> MyPets {
        // This getter changes the save as it reads. It moves the old one-pet slot into the list,
        // fills in missing ids, and gives cats and dogs without a look a new one. When no pets
        // slot is declared, it returns a fresh empty list that no save holds.
        get {
            if (_pets == null) return new List<PetState>();
            // the old one-pet file becomes the first of the list
            var old = _pet?.Value;
            // The old slot is emptied first so the move happens only once, and a pet with the same
            // Kind and Name already in the list is not added twice.
            if (old != null && (old.Kind ?? "").Length > 0) { var moved = old; _pet.Value = new PetState();
                ChangePets(l => { if (!l.Any(x => x.Kind == moved.Kind && x.Name == moved.Name)) l.Insert(0, moved); });
                Mod.Log.Info("Pets: " + moved.Name + " moved into the list of your pets"); }
            var list = _pets.Value?.Pets;
            if (list == null) return new List<PetState>();
            // an id and a look for the ones that don't have one
            if (list.Any(x => string.IsNullOrEmpty(x.Id)))
                ChangePets(l => { foreach (var p in l) if (string.IsNullOrEmpty(p.Id)) p.Id = NewPetId(); });
            if (list.Any(x => string.IsNullOrEmpty(x.Look) && (x.Kind == "cat" || x.Kind == "dog")))
                ChangePets(l => { foreach (var p in l) if (string.IsNullOrEmpty(p.Look) && (p.Kind == "cat" || p.Kind == "dog"))
                    p.Look = PickLook(p.Kind, new System.Random(StableHash(p.Id))); });
            // Reads the slot again so the result includes the changes made above.
            return _pets.Value.Pets;
        }
    }
    bool HasPet => MyPets.Count > 0;
    /// <summary>Out and about - sitting pets stay home</summary>
    int OwnedCount => MyPets.Count(p => !p.Sitting);
    /// <summary>
    /// The limit is 3 when the setting is not declared.
    /// </summary>
    int MaxPets => _maxPets?.Value ?? 3;
    PetState PetById(string id) => MyPets.FirstOrDefault(x => x.Id == id);
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, and the first 8 are used.
    /// </summary>
    static string NewPetId() => System.Guid.NewGuid().ToString("N").Substring(0, 8);
    /// <summary>
    /// Creates the PetList and its Pets list if either is null, then passes the list to the change
    /// inside the slot's Update.
    /// </summary>
    void ChangePets(System.Action<List<PetState>> change) {
        _pets.Update(x => {
            x ??= new PetList();
            x.Pets ??= new List<PetState>();
            change(x.Pets);
            return x;
        });
    }
    /// <summary>
    /// Declares the old single-pet slot and the pets list slot first, then the other pet features.
    /// It wires the two on/off switches, the per-frame update, the once-a-second scan and the world
    /// cleanup.
    /// </summary>
    void DeclarePets() {
        _pet = Mod.Save.Slot<PetState>("pet", () => new PetState());
        _pets = Mod.Save.Slot<PetList>("pets", () => new PetList());
        DeclarePetFurnitureSave();
        DeclarePetSounds();
        DeclarePetInteract();
        DeclarePetJobs();
        DeclarePetFun();
        DeclarePetNet();
        DeclarePetMore();
        DeclarePetStories();
        DeclareVoicePets();
        DeclarePetCare();
        DeclarePetItems();
        DeclarePetLeash();
        DeclareShelterPlace();
        DeclarePlaces();
        DeclareHobbies();
        DeclareCustomPlaces();
        _petsOn.OnChanged(v => { if (!v) RemoveActors(a => a.Role == "home" || a.Role == "caged"); });
        // Turning strays off keeps any stray that is following you.
        _straysOn.OnChanged(v => { if (!v) RemoveActors(a => a.Role == "stray" && !a.Follow); });
        Mod.Ticks.Update("pets", PetFrame);
        Mod.Ticks.Every(1, Lang.T("pets nearby"), PetScan);
        // On world unload, all actors and the cached positions, places and lamps are cleared, so
        // nothing points into the old world.
        Sod.Game.WorldUnloaded += _ => { RemoveActors(x => true); _anchors.Clear(); _residences = null; _outsides = null; _retryAt.Clear(); _litFurniture.Clear(); _glows = 0;
            _homeFurnSpots.Clear(); _trash.Clear(); _trashIds.Clear(); _crowBodies.Clear(); _lamps.Clear(); };  // fresh each world
        // the pet furniture goes into Decor
        Mod.Ticks.Every(1, Lang.T("pet furniture in Decor"), PetDecor.TryRegister);
        // a new save - your pets are the save's pets
        WhenDataReady("pets", () => RemoveActors(a => a.Role == "mine"));
    }
    /// <summary>
    /// Works on a copy of the matches so _actors can be changed in the loop. A failed Destroy is
    /// ignored and the actor is still taken out of the list.
    /// </summary>
    void RemoveActors(Func<PetActor, bool> which) {
        foreach (var a in _actors.Where(which).ToList()) {
            try { if (a.Group != null) UnityEngine.Object.Destroy(a.Group); } catch { }
            _actors.Remove(a);
        }
    }
    // ------------------------- showing someone around ---------------------------
    Vector3? Anchor(NewAddress a) {
        if (a == null) return null;
        // A null result is cached too, so a location with no nodes is not looked up again for that
        // id.
        if (_anchors.TryGetValue(a.id, out var v)) return v;
        Vector3? anchor = null;
        try {
            // Only the first node is used as the anchor.
            foreach (var n in NodesOf(a)) { anchor = n.pos; break; }
        } catch { }
        _anchors[a.id] = anchor;
        return anchor;
    }
    /// <summary>Walk positions read as plain data - some locations are IL2CPP interface views found by name.</summary>
    static IEnumerable<(Vector3 pos, Component room)> NodesOf(object location) {
        // Skips any node whose position is not a Vector3.
        foreach (var it in Native.Items(Native.Get(location, "nodes"))) {
            if (Native.Get(it, "position") is not Vector3 p) continue;
            yield return (p, Native.Get(it, "room") as Component);
        }
    }
    /// <summary>
    /// Casts down from `above` metres over the point for above + 3 m. With above 2, that is a 5 m
    /// ray reaching 3 m below. On a miss, floor stays the given point.
    /// </summary>
    static bool FloorAt(Vector3 at, float above, out Vector3 floor) {
        floor = at;
        try {
            if (Physics.Raycast(at + Vector3.up * above, Vector3.down, out var hit, above + 3f, -1,
                    QueryTriggerInteraction.Ignore)) { floor = hit.point; return true; }
        } catch { }
        return false;
    }
    /// <summary>
    /// The sphere sits 6 cm clear of the floor so the floor itself does not count. If the check
    /// throws, the space counts as not free.
    /// </summary>
    static bool SpaceFree(Vector3 floor, float r) {
        try { return !Physics.CheckSphere(floor + Vector3.up * (r + 0.06f), r, -1,
                    QueryTriggerInteraction.Ignore); } catch { return false; }
    }
    /// <summary>
    /// Moves a pet one flat step and sets its height from the floor under the new point; returning
    /// false means the step is refused. For size times scale of 0.4, skin is 0.1 m and runHeight
    /// 0.12 m. Without climbing, the step is refused only if both the low ray and a ray at least
    /// 0.45 m high hit, so low obstacles can be stepped over.
    /// </summary>
    bool TryStep(PetActor a, Vector3 pos, Vector3 next, bool climb, float dt, out Vector3 placed) {
        placed = pos;
        var along = next - pos; along.y = 0;
        float step = along.magnitude;
        // A step of zero length succeeds and leaves the pet where it is.
        if (step < 0.0001f) return true;
        along /= step;
        float d = a.Sp.Size * a.Scale;
        float skin = Mathf.Clamp(d * 0.25f, 0.03f, 0.25f);     // keep clear of walls and doorframes
        float runHeight = Mathf.Clamp(d * 0.3f, 0.04f, 0.3f);  // ordinary steps can be walked over
        if (!climb && Hit(pos + Vector3.up * runHeight, along, step + skin)
                   && Hit(pos + Vector3.up * Mathf.Max(0.45f, runHeight + 0.2f), along, step + skin)) return false;
        // A climbing pet probes from above the higher of its own height and its goal, with a 2.5 m
        // reach. A walking pet probes 1 m down from 0.45 m above itself.
        float top = (climb ? Mathf.Max(pos.y, a.Goal.y) : pos.y) + 0.45f;
        // do not climb into the upstairs when the walk started downstairs
        if (!RayDown(new Vector3(next.x, top, next.z), climb ? 2.5f : 1f, out var floor)) return false;
        // When not climbing, a change in floor height of more than 0.45 m refuses the step.
        if (!climb && Mathf.Abs(floor.y - pos.y) > 0.45f) return false;
        // Height changes are eased: up to 4 m/s going up and 7 m/s going down.
        float newY = Mathf.MoveTowards(pos.y, floor.y, (floor.y > pos.y ? 4f : 7f) * dt);
        placed = new Vector3(next.x, newY, next.z);
        return true;
    }
    /// <summary>A ray that stops a pet counts props and people; balls are ignored.</summary>
    static bool Hit(Vector3 from, Vector3 dir, float dist) {
        try {
            if (!Physics.Raycast(from, dir, out var h, dist, -1, QueryTriggerInteraction.Ignore)) return false;
            // A hit with no collider still blocks.
            return h.collider == null || !(h.collider.name ?? "").StartsWith("NewLife ball");
        } catch { return false; }
    }
    static bool RayDown(Vector3 from, float dist, out Vector3 floor) {
        floor = from;
        try {
            if (!Physics.Raycast(from, Vector3.down, out var h, dist, -1, QueryTriggerInteraction.Ignore)) return false;
            floor = h.point; return true;
        } catch { return false; }
    }
    /// <summary>
    /// Also checks the floor every 0.5 m along the line: a 2.2 m line takes 5 samples. Each floor
    /// must be within 0.45 m of the one before, so gentle slopes and stairs pass, but a drop or
    /// wall does not.
    /// </summary>
    static bool WalkLine(Vector3 a, Vector3 b, float h = 0.25f) {
        if (!PathClear(a, b, h)) return false;
        var d = new Vector3(b.x - a.x, 0, b.z - a.z);
        float dist = d.magnitude;
        int samples = Mathf.Max(1, Mathf.CeilToInt(dist / 0.5f));
        float y = a.y;
        for (int s = 1; s <= samples; s++) {
            var p = a + d * (s / (float)samples);
            if (!RayDown(new Vector3(p.x, y + 0.45f, p.z), 1f, out var floor)) return false;
            if (Mathf.Abs(floor.y - y) > 0.45f) return false;
            y = floor.y;
        }
        return true;
    }
    static bool PathClear(Vector3 a, Vector3 b, float h = 0.3f) {
        // If the linecast throws, the path counts as clear, the opposite of what SpaceFree does on
        // an error.
        try { return !Physics.Linecast(a + Vector3.up * h, b + Vector3.up * h, -1, QueryTriggerInteraction.Ignore); }
        catch { return true; }
    }
}
