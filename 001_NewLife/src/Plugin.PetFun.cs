/*
 * Runs the plugin's small animal behaviours: birds that wander, land, perch and scatter, cats and
 * dogs using furniture, pets chasing each other, and a thrown ball for fetch. PigeonMove and
 * FetchMove are per-frame steps that read and write a PetActor's flags, so each call carries on
 * from the state the last one left. FunPetsTick runs at most once per real-time second, drives the
 * chase and photo ticks, and removes a ball left far away. One shared ball (_ball with _ballBody)
 * and a per-address furniture cache live in fields, and the handler DeclarePetFun registers clears
 * both when the world unloads. FurnitureSpots feeds ComfyChoice, and PawAtThings knocks loose
 * objects off tables.
 */
using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SodApi;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    /// <summary>
    /// Checks its cases in a fixed order: free flight away, a targeted landing flight, perched,
    /// scare checks, then walking or waiting; every branch that acts returns, so only one runs per
    /// call.
    /// </summary>
    private void PigeonMove(PetActor a, Vector3 me, float dt)
    {
        Transform t = a.Root.transform;
        Vector3 pos = t.position;
        if (a.Flying && !a.FlyTo)
        {
            // FlyT counts seconds of free flight. The bird moves 6 m/s along FlyDir while its
            // climb rate falls from 2.2 m/s to 1.15 m/s at 3.5 s, when the actor is removed, so
            // scattered birds never come back.
            a.FlyT += dt;
            t.position = pos + (a.FlyDir * 6f + Vector3.up * (2.2f - a.FlyT * 0.3f)) * dt;
            Face(a, a.FlyDir, dt, 720f);
            if (a.FlyT > 3.5f) RemoveActors(x => x == a);
            return;
        }
        if (a.FlyTo)
        {
            Vector3 to = a.Goal - pos; Vector3 hz = new Vector3(to.x, 0, to.z);
            float d2 = hz.magnitude;
            // Landing needs both 0.15 m horizontally and 0.35 m vertically; the position then
            // snaps onto Goal exactly.
            if (d2 < 0.15f && Mathf.Abs(pos.y - a.Goal.y) < 0.35f)
            {
                a.FlyTo = false; a.Flying = false; a.Moving = false;
                t.position = a.Goal; a.Wait = UnityEngine.Random.Range(2f, 6f);
                if (a.ToPerch)
                {
                    // Pause between the swoop and settling onto the roof
                    a.Perched = true; a.PerchAt = a.Goal; a.ToPerch = false;
                    a.Wait = UnityEngine.Random.Range(20f, 60f);
                }
                if (a.Role == "gull") PetSay(a, "gull", 25, 0.8f);
                return;
            }
            // The bird aims above its goal by 0.4 of the horizontal distance, capped at 2 m: from
            // 10 m it aims 2 m high, from 2.5 m 1 m high, so it drops in as it closes. The d2
            // guard avoids dividing by zero, and Min keeps a 5 m/s step from overshooting.
            float loop = Mathf.Min(2f, d2 * 0.4f);
            Vector3 nxt = d2 > 0.001f ? pos + hz / d2 * Mathf.Min(d2, 5f * dt) : pos;
            float target = a.Goal.y + loop;
            nxt.y = Mathf.MoveTowards(pos.y, target, (a.ToPerch ? 6f : 4f) * dt);
            t.position = nxt; a.Flying = true; a.Moving = true;
            Face(a, hz, dt, 540f); return;
        }
        if (a.Perched) { PerchedMove(a, me, dt); return; }
        // Horizontal distance to the player; height is checked separately before scattering.
        float dp = new Vector2(me.x - pos.x, me.z - pos.z).magnitude;
        bool crow = a.Role == "crow";
        bool chicken = a.Role == "chicken";
        // Scare radius by role, smaller when the player crouches: crows and gulls 5.5 m (3),
        // chickens 2.5 m (1.2), other birds 3.6 m (1.6).
        float scare = crow || a.Role == "gull" ? (Sod.Player.IsCrouched ? 3f : 5.5f)
            : chicken ? (Sod.Player.IsCrouched ? 1.2f : 2.5f)
            : (Sod.Player.IsCrouched ? 1.6f : 3.6f);
        if (chicken && dp < scare && !a.Fleeing && a.Spots.Count > 0)
        {
            // A spot qualifies only if its squared distance from the player beats the chicken's by
            // more than 4: a chicken 2 m away (4) needs a spot beyond about 2.83 m. One of the
            // three farthest is picked at random.
            var bolt = a.Spots.Where(s => (s - me).sqrMagnitude > (pos - me).sqrMagnitude + 4f)
                .OrderByDescending(s => (s - me).sqrMagnitude).Take(3).ToList();
            if (bolt.Count > 0)
            {
                a.Goal = bolt[UnityEngine.Random.Range(0, bolt.Count)];
                a.Moving = true; 
                a.Fleeing = true; a.PawT = 1.5f;
                PetSay(a, "cluck", 12f, 0.8f);
            }
        }
        // Chickens run on foot instead, so their distance is pushed past any scare radius to keep
        // them out of the flock scatter below.
        if (chicken) dp = 999f;
        // Near a raccoon, crows drive it off with a caw
        PetActor raccoon = crow ? _actors.FirstOrDefault(x => x.Kind == "raccoon"
            && x.Root != null && (x.Root.transform.position - pos).sqrMagnitude < 3f * 3f) : null;
        if (raccoon != null) { PetSay(a, "caw", 20, 0.9f); PetSay(raccoon, "chitter", 12, 0.7f); }
        // One call scatters every bird of the same kind around
        if (raccoon != null || (dp < scare && Mathf.Abs(me.y - pos.y) < 2.5f))
        {
            // Only the first bird scattered plays sounds, so a flock gives one flutter and at most
            // one caw.
            bool called = false;
            // The list includes this bird itself and every same-role bird within 7 m that is not
            // already flying; ToList takes a snapshot before the flags change.
            foreach (PetActor o in _actors.Where(x => x.Role == a.Role && !x.Flying
                && x.Root != null && (x.Root.transform.position - pos).sqrMagnitude < 7f * 7f).ToList())
            {
                Vector3 away = o.Root.transform.position - me; away.y = 0;
                // A bird standing exactly on the player would have no direction, so it falls back
                // to world forward.
                if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
                // Each bird flees away from the player with a random turn of up to 35 degrees
                // either side. Setting Flying without FlyTo sends it into the free-flight branch,
                // which removes it.
                o.FlyDir = Quaternion.Euler(0, UnityEngine.Random.Range(-35f, 35f), 0) * away.normalized;
                o.Flying = true; o.Moving = true; o.FlyT = 0;
                if (!called) { PetSay(o, "flutter", 16, 0.9f); if (crow && raccoon == null) PetSay(o, "caw", 22, 0.8f); called = true; }
            }
            return;
        }
        if (a.Moving)
        {
            Vector3 to = a.Goal - pos; to.y = 0;
            float rem = to.magnitude;
            if (rem < 0.04f)
            {
                a.Moving = false; a.Fleeing = false;
                a.Wait = UnityEngine.Random.Range(1f, 5f);
                return;
            }
            // A fleeing walk drops back to normal pace within its last 0.1 m.
            if (rem < 0.04f || (a.Fleeing && rem < 0.1f)) a.Fleeing = false;
            Vector3 nx;
            // Fleeing multiplies the walking speed by 6, and the step is capped at the remaining
            // distance. A refused step ends the walk with a 1 to 3 s pause instead of pushing
            // against the obstacle.
            if (!TryStep(a, pos, pos + to / rem * Mathf.Min(rem, a.Speed * (a.Fleeing ? 6f : 1f) * dt), false, dt, out nx))
            {
                a.Moving = false; a.Fleeing = false;
                a.Wait = UnityEngine.Random.Range(1f, 3f); return;
            }
            t.position = nx; Face(a, to, dt, 300f);
        }
        else
        {
            a.Wait -= dt;
            if (a.Wait > 0) return;
            // Once the wait runs out, MaybeFlyUp gets the first chance to take the bird into the
            // air.
            if (MaybeFlyUp(a, me)) return;
            var near = a.Spots.Where(p => (p - pos).sqrMagnitude < 2.5f * 2.5f).ToList();
            // Picks a known spot within 2.5 m, or the current position if there is none, then adds
            // up to 0.5 m of jitter on each axis.
            Vector3 next = near.Count > 0 ? near[UnityEngine.Random.Range(0, near.Count)] : pos;
            next += new Vector3(UnityEngine.Random.Range(-.5f, .5f),
                0, UnityEngine.Random.Range(-.5f, .5f));
            a.Goal = next; a.Moving = true;
        }
    }

    /// <summary>
    /// Builds one status line; the walker and pigeon figures are counted from the live actor list
    /// on each call.
    /// </summary>
    private string CityLine() =>
        $"  city: {_reactions} reactions to your pets, "
        + $"{_walksStarted} dog walks seen ({_actors.Count(x => x.Role == "walk")} out now), "
        + $"{_flocks} pigeon flocks ({_actors.Count(x => x.Role == "pigeon")} pigeons now)\n";


    // ---- Pet fun ---------------------------------------------------------

    private void DeclarePetFun()
    {
        // Cached furniture spots are keyed only by address id, so they are dropped when the world
        // goes. Each destroy has its own try so one failure cannot stop the rest.
        Sod.Game.WorldUnloaded += _ => {
            _furnSpots.Clear();
            foreach (GameObject f in _photoFrames.Values)
                try { if (f != null) UnityEngine.Object.Destroy(f); } catch { }
            _photoFrames.Clear();
            try { if (_ball != null) UnityEngine.Object.Destroy(_ball); } catch { }
            // _ballBody is cleared with _ball because the fetch code uses both.
            _ball = null; _ballBody = null;
        };
    }

    private void FunPetsTick(Vector3 me, NewAddress home, bool inside)
    {
        // Real time keeps the one-second throttle independent of the game's time scale.
        if (Time.realtimeSinceStartup < _funCheck) return;
        _funCheck = Time.realtimeSinceStartup + 1f;
        AddressRef pAddr = Sod.Player.Address;
        bool atHome = home != null && pAddr.IsValid && pAddr.Id == home.id;
        // Each sub-tick has its own try, so a chase failure does not skip the photo tick; the
        // message is kept for display.
        try { ChaseTick(atHome); } catch (Exception ex) { _petInfo = "chase: " + ex.Message; }
        try { PetPhotoTick(home, atHome); } catch (Exception ex) { _photoInfo = "photo: " + ex.Message; }
        // A ball left far behind the player is removed
        if (_ball != null && (_ball.transform.position - me).sqrMagnitude > 60f * 60f)
        { UnityEngine.Object.Destroy(_ball); _ball = null; _ballBody = null; }
    }

    // A transform's name tells the kind of surface, or it is not our business:
    // a table to climb, a piece of furniture to sit on, a sill to perch on,
    // a rug to lie on.
    private static char FurnKind(string n)
    {
        // A blank result means "not furniture". The checks run in order, so "bedside table"
        // contains "bed" but is caught as a table first.
        if (string.IsNullOrEmpty(n)) return ' ';
        string l = n.ToLowerInvariant();
        if (l.StartsWith("newlife")) return ' ';  // our own models aren't furniture
        if (l.Contains("sill")) return 's';
        if (l.Contains("table") || l.Contains("desk") || l.Contains("counter")
            || l.Contains("shelf") || l.Contains("shelves") || l.Contains("dresser")
            || l.Contains("drawer") || l.Contains("sideboard") || l.Contains("nightstand")
            || l.Contains("cabinet")) return 't';
        if (l.Contains("sofa") || l.Contains("couch") || l.Contains("armchair")
            || l.Contains("bed") || l.Contains("cushion") || l.Contains("beanbag")
            || l.Contains("ottoman")) return 'c';
        if (l.Contains("rug")) return 'r';
        return ' ';
    }

    // What the pets can use: collider tops near a point, sorted by kind.
    // Each collider's own transform name decides; its first two parents'
    // names only judge colliders that don't say anything themselves.
    // The spots are cached per address until the world unloads.
    private List<(Vector3 pos, char kind)> FurnitureSpots(int addressId, Vector3 around)
    {
        List<(Vector3 pos, char kind)> spots;
        if (_furnSpots.TryGetValue(addressId, out spots)) return spots;
        spots = new List<(Vector3 pos, char kind)>();
        try
        {
            // The same collider is judged only once, by instance id.
            var seen = new HashSet<int>();
            foreach (Collider c in Physics.OverlapSphere(around, 16f,
                ~0, QueryTriggerInteraction.Ignore))
            {
                if (c == null || !seen.Add(c.GetInstanceID())) continue;
                char kind = ' ';
                Transform up = c.transform;
                // Tries the collider's own name, then its parent's, then its grandparent's,
                // stopping at the first that gives a kind.
                for (int i = 0; i < 3 && up != null && kind == ' '; i++, up = up.parent)
                    kind = FurnKind(up.name);
                if (kind == ' ') continue;
                Bounds b = c.bounds;
                // Colliders over 2.5 m tall or centred more than 2.5 m above or below the point
                // are skipped, which keeps other floors out.
                if (b.size.y > 2.5f || Mathf.Abs(b.center.y - around.y) > 2.5f) continue;
                // A downward ray from 0.3 m above the top, reaching 0.3 m below the bottom, finds
                // the surface point a pet would stand on.
                if (!Physics.Raycast(new Vector3(b.center.x, b.max.y + 0.3f, b.center.z),
                    Vector3.down, out RaycastHit hit, b.size.y + 0.6f,
                    ~0, QueryTriggerInteraction.Ignore)) continue;
                // Spots within 0.6 m of one already kept are merged, and at most 40 are collected.
                if (spots.Any(s => (s.pos - hit.point).sqrMagnitude < 0.6f * 0.6f)) continue;
                spots.Add((hit.point, kind));
                if (spots.Count >= 40) break;
            }
        }
        catch { }
        // An empty or partial list is cached too, so the address is not scanned again until the
        // world unloads.
        _furnSpots[addressId] = spots;
        return spots;
    }

    // Chance to use the furniture: a house cat may climb a table to paw at
    // things, cats and dogs nap on sofas, sills and rugs.
    // Returns whether the actor took a spot.
    private bool ComfyChoice(PetActor a, Vector3 pos)
    {
        if (a.Kind != "cat" && a.Kind != "dog") return false;
        // Only the player's own pets or home pets with a known address, and never while following.
        if (a.Follow || (a.Role != "mine" && a.Role != "home")
            || (a.Role == "home" && a.AddressId < 0)) return false;
        float dice = UnityEngine.Random.value;
        bool cat = a.Kind == "cat";
        // One roll picks the action: an owned cat climbs a table below 0.08 and naps below 0.33
        // (25%), a home cat naps 33% of the time, a dog 12%.
        bool toTable = cat && a.Role == "mine" && dice < 0.08f;
        bool comfy = !toTable && dice < (cat ? 0.33f : 0.12f);
        if (!toTable && !comfy) return false;
        // Home pets use their own address; owned pets fall back to the player's home.
        int fa = a.AddressId >= 0 ? a.AddressId
            : Sod.Player.Home.IsValid ? Sod.Player.Home.Id : -1;
        if (fa < 0) return false;
        foreach ((Vector3 spot, char kind) in FurnitureSpots(fa, pos)
            .Where(s => {
                float up = s.pos.y - pos.y;
                if ((s.pos - pos).sqrMagnitude > 12f * 12f) return false;
                // Height windows are measured from the pet's feet: tables 0.45 to 1.3 m, sills
                // 0.35 to 1.4 m for cats only, rugs within about floor level, seats 0.15 m up to 1
                // m for cats or 0.7 m for dogs. Up to five spots within 12 m are tried in random
                // order.
                return toTable ? (s.kind == 't' && up > 0.45f && up < 1.3f)
                    : s.kind == 's' ? (cat && up > 0.35f && up < 1.4f)
                    : s.kind == 'r' ? (up > -0.1f && up < 0.15f)
                    : (s.kind == 'c' && up > 0.15f && up < (cat ? 1f : 0.7f));
            }).OrderBy(_ => UnityEngine.Random.value).Take(5))
        {
            Vector3 far = spot;
            // A spot is taken only if one of the actor's walkable spots lies within about 1.05 m
            // of it horizontally and a walk line reaches that spot from the pet.
            if (!a.Spots.Any(f => new Vector2(f.x - far.x, f.z - far.z).sqrMagnitude < 1.1f
                && WalkLine(pos, f, 0.25f))) continue;
            a.Goal = far; a.Moving = true;
            a.Resting = true;
            if (toTable) { a.PawPending = true; }
            else { a.NapPending = true; _naps++; }
            return true;
        }
        return false;
    }

    // A cat on a table knocks a light loose object off it.
    private void PawAtThings(PetActor a)
    {
        // The paw timer runs even when nothing nearby can be pushed.
        a.PawT = 1.2f;
        try
        {
            Vector3 pos = a.Root.transform.position;
            foreach (Collider c in Physics.OverlapSphere(pos + Vector3.up * 0.15f, 0.6f, ~0, QueryTriggerInteraction.Ignore))
            {
                Rigidbody rb = c != null ? c.attachedRigidbody : null;
                if (rb == null || rb == _ballBody) continue;
                // The ball, the plugin's own objects and anything over 4 kg stay put.
                if (((rb.name ?? "").StartsWith("NewLife") || rb.mass > 4f)) continue;
                Vector3 away = rb.position - pos; away.y = 0;
                if (away.sqrMagnitude < 0.0001f) away = a.Root.transform.forward;
                rb.isKinematic = false; rb.useGravity = true;
                rb.WakeUp();
                // The impulse scales with mass, so most objects get the same speed change: 1.4 m/s
                // sideways and 0.6 m/s up. Below 0.2 kg the floor on the factor makes them fly
                // faster, for example 2.8 m/s sideways at 0.1 kg.
                rb.AddForce((away.normalized * 1.4f + Vector3.up * 0.6f)
                    * Mathf.Max(0.2f, rb.mass), ForceMode.Impulse);
                PetSay(a, "clatter", 14, 0.8f); _paws++;
                // Only the first eligible object is knocked off.
                return;
            }
        }
        catch { }
    }

    // ---- Chasing ---------------------------------------------------------

    private void ChaseTick(bool atHome)
    {
        if (!atHome || Time.realtimeSinceStartup < _chaseNext) return;
        // The next attempt is scheduled before any check, so a failed attempt still waits the full
        // 35 to 90 s.
        _chaseNext = Time.realtimeSinceStartup + UnityEngine.Random.Range(35f, 90f);
        List<PetActor> pets = _actors.Where(x => x.Role == "mine" && !x.Follow
            && (x.Kind == "cat" || x.Kind == "dog")
            && x.Root != null && x.Fetch == 0 && x.ChaseT <= 0f).ToList();
        // A chase needs two idle pets: not following, not fetching, not already chasing.
        if (pets.Count < 2) return;
        PetActor chaser = pets[UnityEngine.Random.Range(0, pets.Count)];
        // The target must be within 8 m and on the same floor, within 1 m of height.
        PetActor target = pets.Where(x => x != chaser
            && (x.Root.transform.position - chaser.Root.transform.position).sqrMagnitude < 8f * 8f
            && Mathf.Abs(x.Root.transform.position.y - chaser.Root.transform.position.y) < 1f)
            .OrderBy(_ => UnityEngine.Random.value).FirstOrDefault();
        if (target == null || target.Spots.Count == 0) return;
        Vector3 cp = chaser.Root.transform.position, tp = target.Root.transform.position;
        // Flee spots lie within 9 m of the target and clearly farther from the chaser than the
        // target is; of the six farthest, up to three with a clear walk line are kept.
        var away = target.Spots.Where(s => (s - tp).sqrMagnitude < 9f * 9f
            && (s - cp).sqrMagnitude > (tp - cp).sqrMagnitude + 4f)
            .OrderByDescending(s => (s - cp).sqrMagnitude).Take(6)
            .Where(s => WalkLine(tp, s, 0.25f)).Take(3).ToList();
        // The chaser also needs a clear walk line to the target.
        if (away.Count == 0 || !WalkLine(cp, tp, 0.25f)) return;
        // The target runs for a spot away from the chaser
        target.Goal = away[UnityEngine.Random.Range(0, away.Count)];
        target.Moving = true; target.Fleeing = true;
        target.Lying = false; target.Resting = false;
        // ChaseT gives the chase 7 seconds.
        chaser.ChaseOf = target; chaser.ChaseT = 7f;
        chaser.Lying = false; chaser.Resting = false;
        PetSay(chaser, chaser.Kind == "dog" ? "bark" : "meow", 12f, 0.6f);
        _chases++;
    }

    // ---- Fetch -----------------------------------------------------------

    private void ThrowBall(PetActor a)
    {
        Camera cam = Camera.main;
        if (cam == null) return;
        // The ball is created once and reused for every throw: an 8 cm sphere of 0.1 kg.
        if (_ball == null)
        {
            _ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _ball.name = "NewLife ball";
            _ball.transform.localScale = Vector3.one * 0.08f;
            _ballBody = _ball.AddComponent<Rigidbody>();
            _ballBody.mass = 0.1f; _ballBody.drag = 0.4f; _ballBody.angularDrag = 0.6f;
            try
            {
                var src = PetModels.Get("toys")?.Material ?? PetModels.Get(a.Look)?.Material;
                MeshRenderer mr = _ball.GetComponent<MeshRenderer>();
                if (src != null && mr != null)
                {
                    var m = new Material(src) { name = "NewLife ball" };
                    // The copied material loses its textures and gets a red colour on whichever
                    // property names the shader has.
                    foreach (string p in new[] { "_BaseColorMap", "_MainTex", "_BaseMap" })
                        if (m.HasProperty(p)) m.SetTexture(p, null);
                    foreach (string p in new[] { "_BaseColor", "_Color" })
                        if (m.HasProperty(p)) m.SetColor(p, new Color(0.85f, 0.15f, 0.12f));
                    mr.sharedMaterial = m;
                }
            }
            catch { }
        }
        // A ball still in a dog's mouth is detached first.
        if (_ball.transform.parent != null) _ball.transform.SetParent(null, true);
        _ballBody.isKinematic = false;
        _ball.transform.position = cam.transform.position + cam.transform.forward * 0.6f + Vector3.down * 0.2f;
        // Launched 0.6 m ahead of and 0.2 m below the camera, at 7 m/s forward plus 1.5 m/s up.
        _ballBody.velocity = cam.transform.forward * 7f + Vector3.up * 1.5f;
        // The throw time drives the 25 s timeout and the half-second watch in FetchMove.
        _ballAt = Time.realtimeSinceStartup;
        PetModels.MatchUnder(_ball, Sod.Player.Position);
        // Fetch 1 means going for the ball; a dog that picks it up moves on to 2.
        a.Fetch = 1; a.Moving = true; a.Lying = false; a.Resting = false;
        a.PawT = 0; a.Wait = 0; a.Barks = 0; _throws++;
        PetSays(Lang.F($"You throw the ball for {a.Name}."));
    }

    private void FetchMove(PetActor a, Vector3 me, float dt)
    {
        // Ends the game if the ball is gone or 25 s have passed since the throw.
        if (_ball == null || Time.realtimeSinceStartup - _ballAt > 25f)
        { DropBall(a, me); a.Fetch = 0; return; }   // safety net: never lost
        Transform t = a.Root.transform;
        Vector3 pos = t.position;
        bool dog = a.Kind == "dog";
        // A carrying dog heads for a point 0.9 m from the player on the dog's side; a cat always
        // heads for the ball.
        Vector3 target = a.Fetch == 2 && dog ? me + Vector3.ProjectOnPlane(pos - me, Vector3.up).normalized * 0.9f
            : _ball.transform.position;
        Vector3 to = target - pos; to.y = 0;
        float d = to.magnitude;
        // Pickup needs 0.35 m horizontally and the ball no more than 0.6 m above the pet's feet.
        if (a.Fetch == 1 && d < 0.35f && _ball.transform.position.y - pos.y < 0.6f)
        {
            if (dog)
            {
                _ballBody.isKinematic = true;
                // The ball is held kinematic under the head bone, or under the root if there is
                // none, and placed ahead of and above the root in proportion to species size and
                // scale.
                _ball.transform.SetParent(a.Rig.Head != null ? a.Rig.Head : t, true);
                _ball.transform.position = t.position + t.forward * a.Sp.Size * a.Scale * 0.55f
                    + Vector3.up * a.Sp.Size * a.Scale * 0.45f;
                a.Fetch = 2; PetSay(a, "pant", 6f, 0.6f);
            }
            else
            {
                Vector3 kick = new Vector3(UnityEngine.Random.Range(-1f, 1f), 0.3f,
                    UnityEngine.Random.Range(-1f, 1f)).normalized;
                _ballBody.AddForce(kick * (0.35f), ForceMode.Impulse);
                a.PawT = 0.8f; a.Petted++;
                // Petted is shared with other uses, so the cat quits on whichever swat brings it
                // to a multiple of three: from 7 it swats at 8 and quits at 9.
                if (a.Petted % 3 == 0) { a.Fetch = 0;
                    PetSays(Lang.F($"{a.Name} has had enough of the ball."));
                }
            }
            return;
        }
        if (a.Fetch == 2 && d < 0.3f)
        {
            DropBall(a, me);
            a.Fetch = 0; a.PetT = 1.5f;
            PetSays(Lang.F($"{a.Name} drops the ball at your feet."));
            return;
        }
        // Watch the ball in flight for a moment before running after it
        if (a.Fetch == 1 && _ballBody.velocity.magnitude > 4f
            && Time.realtimeSinceStartup - _ballAt < 0.5f)
        { Face(a, to, dt, 540f); return; }
        a.Moving = d > 0.05f;
        if (!a.Moving) return;
        float speed = dog ? 4.2f : 3.2f;
        Vector3 nx;
        if (!TryStep(a, pos, pos + to / d * Mathf.Min(d, speed * dt), false, dt, out nx))
        {
            // Blocked time adds up across frames and resets on any good step; after 2 s blocked
            // the pet drops the ball and gives up.
            a.Blocked += dt;                 // wedged by furniture: give up, don't orbit
            if (a.Blocked > 2f) { DropBall(a, me); a.Fetch = 0; a.Moving = false; a.Blocked = 0; }
            return;
        }
        a.Blocked = 0f;
        t.position = nx;
        Face(a, to, dt, 720f);
    }

    private void DropBall(PetActor a, Vector3 me)
    {
        if (_ball == null) return;
        // Only a carried ball is released, with its velocity zeroed so it drops from the mouth; a
        // ball already loose keeps moving.
        if (_ball.transform.parent != null)
        {
            _ball.transform.SetParent(null, true);
            _ballBody.isKinematic = false;
            _ballBody.velocity = Vector3.zero;
        }
    }
}
