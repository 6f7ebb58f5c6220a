/*
 * Builds animal actors from species models, fits caged pets into their enclosure, spawns street
 * strays around the player, finds trash bins for raccoons, and moves every live actor each frame.
 * All actors share the _actors list: MakeActor adds to it, StrayScan culls and refills strays in
 * it, and PetFrame walks a copy of it. PetFrame picks one movement routine per actor by role and
 * state, then animates it. FreeMove is the default walker, covering landing, chasing, taming,
 * fleeing, arriving and choosing the next goal. Timers such as _strayCheck and _trashCheck
 * throttle the scans in real time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SodApi;
using UnityEngine;

namespace NewLife
{
    public sealed partial class Plugin : SodPlugin<Plugin>
    {
        /// <summary>
        /// Turns the enclosure model's floor part into a local box the pet may stand in. For
        /// example, floor bounds (-0.2,0,-0.2)..(0.2,0.05,0.2) at scale 2 give
        /// (-0.4,0,-0.4)..(0.4,0.1,0.4). With Size 0.5 the margin is 0.175, so x ends up in
        /// -0.225..0.225 at height 0.1.
        /// </summary>
        private void PutInCage(PetActor actor, Species sp, GameObject cage, Transform group)
        {
            var model = PetModels.Get(sp.Home);
            float scale = PetModels.ScaleFor(sp.Home, sp.HomeSize);
            // Tries the species' rest part first, then "floor", then "base"; with no model every
            // lookup is null.
            var floor = model?.Find(sp.Rest) ?? model?.Find("floor") ?? model?.Find("base");
            // Without a floor part, a 0.5 by 0.5 slab is used whose top sits at 0.2.
            Bounds b = floor != null
                ? floor.Bounds
                : new Bounds(new Vector3(0, 0.1f, 0), new Vector3(0.5f, 0.2f, 0.5f));
            // Bounds are in model space, so scaling them gives positions local to the cage group.
            Vector3 wmin = b.min * scale, wmax = b.max * scale;
            // the pet has volume: don't let it push partway through the glass
            float m = sp.Size * 0.35f;
            if (sp.Rest == "front")
            {
                // Open-fronted house: stand just outside the door, on the porch,
                // never on the raised floor (that reads as a pet ON the house).
                var door = model?.Find("door");
                // The porch goes on the door's side: a door with negative x puts the pet on the
                // left, otherwise on the right.
                float dx = door != null && door.Bounds.center.x < 0 ? -1 : 1;
                float hw = model != null ? model.Size.x / 2 * scale : 0.30f;
                float hd = model != null ? model.Size.z / 2 * scale : 0.40f;
                // a and c are the porch strip's inner and outer edges, pushed outward by dx. With
                // hw 0.3 and m 0.1 they are 0.46 and 0.75; Min/Max below keep them ordered when dx
                // is -1.
                float a = dx * (hw + 0.06f + m), c = dx * (hw + 0.45f);
                wmin = new Vector3(Mathf.Min(a, c), 0f, -hd * 0.7f);
                wmax = new Vector3(Mathf.Max(a, c), 0f, hd * 0.7f);
                // The margin is already inside a, so it must not shrink the strip again.
                m = 0f;
            }
            else if (sp.Rest == "water")
            {
                // Swimmers are sunk below the top of the water part by 45% of their size.
                wmin.y = wmax.y = wmax.y - sp.Size * 0.45f;
            }
            else
            {
                // Any other rest part is stood on: the box is flattened to its top face.
                wmin.y = wmax.y;
            }
            // Runs after the height was set to the top, so a perch also keeps the bar's height.
            if (sp.Rest == "perch")
            {
                // A wire bar, not a box: pace along it, keep the middle.
                m = 0f;
                // Both x and z collapse to a single value, the x midpoint and the floor's centre
                // z.
                wmin.x = wmax.x = (wmin.x + wmax.x) / 2;
                wmin.z = wmax.z = b.center.z * scale;
            }
            // Each side is clamped against the midpoint, so BoxMin never passes BoxMax when the
            // margin is more than half the box.
            actor.BoxMin = new Vector3(Mathf.Min(wmin.x + m, (wmin.x + wmax.x) / 2),
                wmin.y, Mathf.Min(wmin.z + m, (wmin.z + wmax.z) / 2));
            actor.BoxMax = new Vector3(Mathf.Max(wmax.x - m, (wmin.x + wmax.x) / 2),
                wmax.y, Mathf.Max(wmax.z - m, (wmin.z + wmax.z) / 2));
            actor.Caged = true;
            // Passing false keeps the local values, so the box and position are read in the
            // group's space.
            actor.Root.transform.SetParent(group.transform, false);
            actor.Root.transform.localPosition = (actor.BoxMin + actor.BoxMax) / 2;
            // Heading comes from the actor's random Seed, the same way MakeActor sets it.
            actor.Root.transform.localRotation = Quaternion.Euler(0, actor.Seed * 360f, 0);
            // The goal starts where the pet stands, so it has no target to walk to at first.
            actor.Goal = actor.Root.transform.localPosition;
        }

        /// <summary>
        /// Returns null, leaving group untouched, when species or group is missing or the model
        /// cannot be built. Callers that made a group for the actor must destroy it themselves.
        /// </summary>
        private PetActor MakeActor(Species sp, string name, string role,
            GameObject group, Vector3 at, float scale = 1f, string look = "", string collar = "")
        {
            if (sp == null || group == null) return null;
            var root = new GameObject("NewLife pet " + sp.Id);
            // Parenting with true keeps world space, and the next line places the root at the
            // world point at.
            root.transform.SetParent(group.transform, true);
            root.transform.position = at;
            // A custom look is used only if a model exists under that name; otherwise the species'
            // default model is used.
            var look2 = !string.IsNullOrEmpty(look) && PetModels.Get(look) != null ? look : sp.Model;
            var model = PetModels.Build(look2, sp.Size * scale, root.transform, name, false);
            if (model == null)
            {
                // A failed build must not leave an empty root under the group.
                UnityEngine.Object.Destroy(root);
                return null;
            }
            ApplyCollar(model, collar);
            LightLike(root, group.transform.parent, at);
            var rig = new Rig { Model = model.transform, ModelPos = model.transform.localPosition };
            float center = 0f;
            // Only direct children of the model are rigged, matched by name prefix.
            for (int i = 0; i < model.transform.childCount; i++)
            {
                var ch = model.transform.GetChild(i);
                var nm = ch.name.ToLowerInvariant();
                if (nm.StartsWith("leg") || nm.StartsWith("foot"))
                {
                    var p = ch.localPosition;
                    // Legs get a phase of 0 or π from their side and half. Front-left (z>0, x≥0)
                    // and back-right both get π, so diagonal pairs move together.
                    bool leftSide = p.z > 0, backHalf = p.x < center;
                    rig.Legs.Add((ch, leftSide == backHalf ? 0f : Mathf.PI));
                }
                else if (nm.StartsWith("tail")) rig.Tail = ch;
                else if (nm.StartsWith("head")) rig.Head = ch;
                else if (nm.StartsWith("wing")) rig.Wings.Add((ch, ch.localPosition.x < 0 ? -1f : 1f));
            }
            // Nid comes from a counter that only goes up, so ids are not reused. Speed falls back
            // to 0.5 if the species has none and scales with the square root of size: scale 4
            // doubles it.
            var a = new PetActor
            {
                Kind = sp.Id, Name = name, Role = role, Sp = sp, Group = group,
                Root = root, Rig = rig,
                Look = look ?? "", Collar = collar ?? "",
                Nid = ++_nextNid,
                Speed = (sp.Speed > 0 ? sp.Speed : 0.5f) * Mathf.Sqrt(scale),
                Seed = UnityEngine.Random.value, Wait = UnityEngine.Random.Range(0.5f, 4f),
                Scale = scale,
            };
            // Sets the starting world heading from the random Seed.
            root.transform.rotation = Quaternion.Euler(0, a.Seed * 360f, 0);
            _actors.Add(a);
            _spawned++;
            return a;
        }

        // ------------------------------------------------------------ strays

        private void StrayScan(Vector3 me)
        {
            // _awayFromStreet counts scans off the street and resets on it. Past 20 such scans,
            // the strays and pigeons below are culled.
            bool onStreet = Sod.Player.IsOnStreet;
            _awayFromStreet = onStreet ? 0f : _awayFromStreet + 1f;
            // Bins are only searched for on the street; off it the list is emptied so raccoons
            // don't seek stale bins.
            if (onStreet) FindTrash(me); else _trash.Clear();
            // The && binds tighter than ||, so this removes strays that are not following, plus
            // all pigeons, when their root is gone, they are over 60 m away, or the player has
            // stayed off the street.
            RemoveActors(x =>
                (x.Role == "stray" && !x.Follow || x.Role == "pigeon") &&
                (x.Root == null || (x.Root.transform.position - me).sqrMagnitude > 60f * 60f ||
                 _awayFromStreet > 20f));
            if (onStreet) PigeonScan(me);
            NightScan(me, onStreet);
            // Owl failures are caught and recorded in _nightInfo, so the scans after it still run.
            try { OwlScan(me, onStreet); }
            catch (Exception e) { _nightInfo = "owl: " + e.Message; }
            MoreAnimalsTick(me, onStreet);
            // The scans above run every call; only stray spawning is gated by the setting and
            // being on the street.
            if (!_straysOn.Value || !onStreet) return;
            if (Time.realtimeSinceStartup < _strayCheck) return;
            // Spawning is checked at most every 2.5 s of real time.
            _strayCheck = Time.realtimeSinceStartup + 2.5f;
            int cap = StrayCap();
            int current = _actors.Count(x => x.Role == "stray" && !x.Follow);
            if (current >= cap) return;

            var loc = Native.Get(Player.Instance, "currentGameLocation");
            if (loc == null) return;
            var free = FreePoints(loc, 0.30f, me, 45f, 0.35f);
            // Every stray with a root counts here, followers included, so new spawns keep clear of
            // them too.
            List<Vector3> strays = _actors.Where(x => x.Role == "stray" && x.Root != null)
                .Select(x => x.Root.transform.position).ToList();
            // Candidate spawn points are in a 12 to 42 m ring around the player, within 3 m of
            // their height.
            List<(Vector3 pos, Component comp)> outside = free.Where(f =>
            {
                float d = (f.pos - me).magnitude;
                return d > 12f && d < 42f && Mathf.Abs(f.pos.y - me.y) < 3f;
            }).ToList();
            if (outside.Count == 0) return;
            // Dark covers 20:00 through 04:59.
            bool dark = Sod.Time.Now.Hour >= 20 || Sod.Time.Now.Hour < 5;
            // Emptier street, more neighborhood life.
            int add = Mathf.Min(cap - current, current < cap / 2 ? 3 : 1);
            // With a cap of 10, three current strays allow 3 new ones this pass; six allow only 1.
            for (int n = 0; n < add; n++)
            {
                // Recomputed each pass against strays, which grows below, so new spawns also stay
                // 3 m from each other.
                List<(Vector3 pos, Component comp)> clear = outside.Where(f =>
                    strays.All(s => (s - f.pos).sqrMagnitude > 3 * 3)).ToList();
                if (clear.Count == 0) return;
                // At night: 40% raccoon, 35% cat, 25% dog. By day: 60% cat, 40% dog.
                float pick = UnityEngine.Random.value;
                // Strays are mostly cats and dogs, with raccoons at night.
                Species sp = dark && pick < 0.4f ? Raccoon
                    : pick < (dark ? 0.75f : 0.6f) ? SpeciesOf("cat")
                    : SpeciesOf("dog");
                Vector3 at = clear[UnityEngine.Random.Range(0, clear.Count)].pos;
                // 70% of raccoons, when bins are known, move their spawn to a clear point within 4
                // m of a bin.
                if (sp == Raccoon && _trash.Count > 0 && UnityEngine.Random.value < 0.7f)
                {
                    // Raccoons come for the bins.
                    var nearTrash = clear.Where(f => _trash.Any(b => (b - f.pos).sqrMagnitude < 4 * 4))
                        .ToList();
                    if (nearTrash.Count > 0) at = nearTrash[UnityEngine.Random.Range(0, nearTrash.Count)].pos;
                }
                var g = new GameObject("NewLife stray " + sp.Id);
                // One random source feeds the look, the size and the hurt roll for this stray.
                var rng = new System.Random();
                string look = PickLook(sp.Id, rng);
                var a = MakeActor(sp, "", "stray", g, at, SizeFactor(sp.Id, rng, look), look);
                // About 12% of new cats and dogs start hurt; raccoons never do.
                if (a != null && sp != Raccoon && rng.Next(100) < 12) SetHurt(a, true);
                // A failed build ends the whole batch, after its empty group is removed.
                if (a == null) { UnityEngine.Object.Destroy(g); return; }
                LightLike(g, (loc as Component)?.transform, at);
                // Wander spots are taken from every free point within 20 m of the spawn, not just
                // the ring.
                a.Spots.AddRange(free.Where(f => (f.pos - at).sqrMagnitude < 20 * 20).Select(f => f.pos));
                strays.Add(at);
            }
        }

        private void FindTrash(Vector3 me)
        {
            // Rescans at most every 5 s; between rescans the previous bin list stays in use.
            if (Time.realtimeSinceStartup < _trashCheck) return;
            _trashCheck = Time.realtimeSinceStartup + 5f;
            _trash.Clear();
            try
            {
                // Checks every layer within 40 m and ignores trigger colliders.
                foreach (var col in Physics.OverlapSphere(me, 40f, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (col == null) continue;
                    int id = col.GetInstanceID();
                    // The verdict is cached per collider instance id, so each collider's name walk
                    // runs once.
                    if (!_trashIds.TryGetValue(id, out bool trashy))
                    {
                        // Short ancestor walk, cached per collider id: classification is
                        // by name of the collider or one of its near parents.
                        string matched = "";
                        var t = col.transform;
                        // Looks at the collider's object and up to two parents.
                        for (int d = 0; d < 3 && t != null; d++, t = t.parent)
                            if (IsTrashName(t.name)) { matched = t.name; break; }
                        trashy = matched.Length > 0;
                        _trashIds[id] = trashy;
                        // Only the first 20 matched names are kept, with the "(Clone)" suffix
                        // removed.
                        if (trashy && _trashNames.Count < 20)
                            _trashNames.Add(matched.Replace("(Clone)", "").Trim());
                    }
                    if (!trashy) continue;
                    var b = col.bounds;
                    // Skips anything taller than 2.2 m, wider than 4.5 m, or with a footprint
                    // under 0.25 m.
                    if (b.size.y > 2.2f || b.size.x > 4.5f || b.size.z > 4.5f || Mathf.Max(b.size.x, b.size.z) < 0.25f) continue;
                    // The target is the top centre of the bin, where a raccoon would climb.
                    var top = new Vector3(b.center.x, b.max.y, b.center.z);
                    // Points closer than about 0.7 m to one already found count as the same bin.
                    if (_trash.Any(x => (x - top).sqrMagnitude < 0.5f)) continue;
                    _trash.Add(top);
                    // The list is capped at 60 bins.
                    if (_trash.Count >= 60) break;
                }
            }
            catch (Exception e) { _petInfo = "trash: " + e.Message; }
        }

        // Bins, dumpsters and bags by name, but not Cabinet_100 / Robin_1.
        private static bool IsTrashName(string n)
        {
            // The exclusions are checked first, so a cabinet or robin name is rejected before any
            // trash word or BinWord can match it.
            if (string.IsNullOrEmpty(n)) return false;
            var ln = n.ToLowerInvariant();
            if (ln.Contains("cabinet") || ln.Contains("robin")) return false;
            // BinWord is applied to the name as given, not the lower-cased copy.
            return ln.Contains("trash") || ln.Contains("garbage") || ln.Contains("rubbish") ||
                ln.Contains("dumpster") || ln.Contains("litter") || ln.Contains("waste") ||
                ln.Contains("refuse") || ln.Contains("binbag") || ln.Contains("bin bag") ||
                BinWord.IsMatch(n);
        }

        /// <summary>
        /// The base is 4 plus one stray per 30 residences, at most 30, scaled by the amount setting
        /// in percent. For example, 300 houses at 50% gives 14 × 0.5 = 7. Without residences it
        /// assumes 200 houses, and the result stays within 0 to 80.
        /// </summary>
        private int StrayCap()
        {
            int houses = _residences?.Count ?? 200;
            return Mathf.Clamp(Mathf.RoundToInt(Mathf.Min(30f, 4f + houses / 30f)
                * (_strayAmount?.Value ?? 100) / 100f), 0, 80);
        }

        // ------------------------------------------------------------ frame

        private void PetFrame()
        {
            if (_actors.Count == 0) return;
            // Skipping while loading keeps native calls out of the loading phase.
            if (!Sod.Game.IsWorldReady) return;   // native calls while loading crash the managed runtime
            // The step is capped at 0.1 s, so a hitch cannot fling actors far in one frame.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            if (dt <= 0f) return;
            Vector3 me;
            // Without a player position nothing moves this frame.
            try { me = Sod.Player.Position; } catch { return; }
            // Loops over a copy, because dead or failing actors are removed from _actors inside
            // the loop.
            foreach (var a in _actors.ToList())
            {
                try
                {
                    if (a.Root == null) { _actors.Remove(a); continue; }
                    if (!a.Root.activeInHierarchy) continue;
                    a.T += dt;
                    a.PetCd -= dt;
                    if (a.PawT > 0f) a.PawT -= dt;
                    // Rummaging stops when its eat timer runs out, or when a standing player comes
                    // within 4.5 m.
                    if (a.Rummaging &&
                        (a.EatT <= 0f ||
                         (a.Root.transform.position - me).magnitude < 4.5f && !Sod.Player.IsCrouched))
                    {
                        a.Rummaging = false;
                        a.EatT = 0f;
                        a.Wait = 0f;
                    }
                    // The order of these checks is the priority: roles with their own movers
                    // first, then tricks, fetch, sniffing, walk and guard roles, listening, and
                    // pauses. Each match ends this actor's frame.
                    if (a.Role == "remote") { RemoteMove(a, dt); Animate(a); continue; }
                    if (a.Role == "pigeon" || a.Role == "crow") { PigeonMove(a, me, dt); Animate(a); SoundTick(a, me, dt); continue; }
                    if (a.Role == "rat" || a.Role == "roach" || a.Role == "mouse") { RatMove(a, me, dt); Animate(a); SoundTick(a, me, dt); continue; }
                    if (a.Role == "gull" || a.Role == "chicken") { PigeonMove(a, me, dt); Animate(a); SoundTick(a, me, dt); continue; }
                    if (a.Role == "bat") { BatMove(a, dt); Animate(a); SoundTick(a, me, dt); continue; }
                    if (a.Role == "owl") { OwlMove(a, me, dt); Animate(a); SoundTick(a, me, dt); continue; }
                    if (a.Role == "moth") { MothMove(a, dt); Animate(a); continue; }
                    if (TrickFrame(a, me, dt)) { Animate(a); TrickPose(a); SoundTick(a, me, dt); continue; }
                    if (a.Fetch != 0) { FetchMove(a, me, dt); Animate(a); continue; }
                    if (a.SniffT > 0f) { SniffMove(a, dt); Animate(a); SoundTick(a, me, dt); continue; }
                    if (a.Role == "walk") { WalkMove(a, me, dt); Animate(a); SoundTick(a, me, dt); continue; }
                    if (a.Role == "guard") { GuardMove(a, me, dt); Animate(a); SoundTick(a, me, dt); continue; }
                    if (ListenFrame(a, me, dt)) { a.Moving = false; Animate(a); SoundTick(a, me, dt); continue; }
                    // Petting and eating hold the pet still; only petting turns it toward the
                    // player, at 200°/s.
                    if (a.PetT > 0f || a.EatT > 0f)
                    {
                        a.PetT -= dt; a.EatT -= dt;
                        a.Moving = false;
                        if (a.PetT > 0f) Face(a, me - a.Root.transform.position, dt, 200f);
                        Animate(a); SoundTick(a, me, dt); continue;
                    }
                    // Only followers leave paw prints.
                    if (a.Follow) { FollowMove(a, me, dt); PawPrints(a); }
                    else if (a.Caged) CageMove(a, dt);
                    else FreeMove(a, me, dt);
                    Animate(a);
                    SoundTick(a, me, dt);
                }
                catch (Exception e)
                {
                    // A failing actor is dropped and its group destroyed, with the error kept in
                    // _petInfo, so one bad actor can't stop the others.
                    _petInfo = a.Kind + ": " + e.Message;
                    _actors.Remove(a);
                    try { UnityEngine.Object.Destroy(a.Group); } catch { }
                }
            }
        }

        // ------------------------------------------------------------ movement

        private void Face(PetActor a, Vector3 dir, float dt, float turn = 360f)
        {
            dir.y = 0;
            // Zero-length directions are ignored, since they have no facing to turn to.
            if (dir.sqrMagnitude < 0.0001f) return;
            var target = Quaternion.LookRotation(dir.normalized, Vector3.up);
            // turn is in degrees per second, so the default is one full turn per second.
            a.Root.transform.rotation = Quaternion.RotateTowards(a.Root.transform.rotation, target, turn * dt);
        }

        private void FreeMove(PetActor a, Vector3 me, float dt)
        {
            var root = a.Root.transform;
            Vector3 pos = root.position;
            if (a.Moving) a.Lying = false;
            // When not lying and no ground lies within 1.3 m below, the pet snaps to its nearest
            // known spot and waits 1 s.
            if (!a.Lying && !RayDown(pos + Vector3.up * 0.3f, 1.3f, out _) && a.Spots.Count > 0)
            {
                // In the air: settle on the nearest known ground point.
                var land = a.Spots.OrderBy(v => (v - pos).sqrMagnitude).First();
                root.position = land;
                a.Moving = false;
                a.Fleeing = false;
                a.Wait = 1f;
                return;
            }
            if (a.ChaseT > 0f)
            {
                a.ChaseT -= dt;
                // Each frame a chase re-aims at the quarry's current spot until the timer runs out
                // or the quarry is gone.
                if (a.ChaseOf?.Root != null && a.ChaseT > 0f)
                {
                    // Pin on the mouse until close enough to grab it.
                    a.Goal = a.ChaseOf.Root.transform.position;
                    a.Moving = true;
                    a.Lying = false;
                }
                else { a.ChaseT = 0f; a.ChaseOf = null; }
            }
            // Distance is measured flat on the ground; same floor means within 2.5 m of height.
            float dh = new Vector2(me.x - pos.x, me.z - pos.z).magnitude;
            bool sameFloor = Mathf.Abs(me.y - pos.y) < 2.5f;
            if (a.Role == "stray" && sameFloor)
            {
                // Cats and dogs warm up to a crouching player close by and can be
                // tamed; raccoons stay wary.
                bool tameable = a.Kind == "cat" || a.Kind == "dog";
                // A crouching player within 2.2 m builds trust at one per second; 3 s in total
                // tames the pet.
                if (tameable && Sod.Player.IsCrouched && dh < 2.2f)
                {
                    a.Moving = false;
                    a.Fleeing = false;
                    Face(a, me - pos, dt, 180f);
                    a.Trust += dt;
                    if (a.Trust >= 3f) Tame(a);
                    return;
                }
                // Trust drains at half the rate it builds, so 2 s away loses 1 s of progress.
                a.Trust = Mathf.Max(0f, a.Trust - dt * 0.5f);
                // A friend doesn't flee.
                if (!a.Friend && (!tameable || !Sod.Player.IsCrouched) && dh < (a.Kind == "raccoon" ? 6f : 3.5f) && !a.Fleeing && a.Spots.Count > 0)
                {
                    // Flee to one of the farthest spots nearby, not across the world.
                    var best = a.Spots.Where(v => (v - pos).sqrMagnitude <= 45f * 45f)
                        .OrderByDescending(v => (v - me).sqrMagnitude).Take(4).ToList();
                    // Drops spots within 2.5 m, so a flight always covers some distance.
                    best = best.Where(v => (v - pos).sqrMagnitude > 2.5f * 2.5f).ToList();
                    if (best.Count > 0) { a.Goal = best[UnityEngine.Random.Range(0, best.Count)]; a.Moving = true; a.Fleeing = true; }
                }
            }
            if (a.Role == "lost" && sameFloor && dh < 2.5f) { FoundLostPet(a); return; }
            // An orphan heads for the point 1 m from the player on its own side. For example, at
            // (3,0,0) with the player at the origin it walks to (1,0,0).
            if (a.Role == "orphan" && sameFloor && dh > 1.5f && dh < 7f && !a.Moving && a.PetT <= 0f)
            {
                Vector3 dir = pos - me; dir.y = 0;
                Vector3 mill = new Vector3(me.x, pos.y, me.z) + dir.normalized * 1f;
                if (WalkLine(pos, mill, 0.25f)) { a.Goal = mill; a.Moving = true; }
            }
            if (a.Moving)
            {
                Vector3 to = a.Goal - pos; to.y = 0;
                float dist = to.magnitude;
                // Fleeing triples the speed and chasing multiplies it by 2.6; the two can stack.
                float step = a.Speed * (a.Fleeing ? 3f : 1f) * (a.ChaseT > 0f ? 2.6f : 1f);
                // Arrival is within 5 cm of the goal, or when the pet cannot move at all.
                if (dist < 0.05f || step <= 0f)
                {
                    // Arrived: settle onto the floor below.
                    if (FloorAt(new Vector3(pos.x, Mathf.Max(pos.y, a.Goal.y) + 0.35f, pos.z),
                            0.01f, out var far))
                        root.position = new Vector3(pos.x, far.y, pos.z);
                    a.Moving = false;
                    a.Fleeing = false;
                    // Reaching a bin starts a 6 to 15 s rummage, with its sound due almost at
                    // once.
                    if (a.ToTrash)
                    {
                        a.ToTrash = false;
                        a.Rummaging = true;
                        a.EatT = UnityEngine.Random.Range(6f, 15f);
                        a.SoundCd = 0.3f;
                    }
                    // A chase that arrives is a catch; the 1.2 s PetT then holds the pet still
                    // afterward.
                    if (a.ChaseT > 0f)
                    {
                        RatCaught(a);
                        a.ChaseT = 0f;
                        a.ChaseOf = null;
                        a.PetT = 1.2f;
                    }
                    if (a.NapPending)
                    {
                        a.NapPending = false;
                        a.Lying = true;
                    }
                    if (a.PawPending)
                    {
                        a.PawPending = false;
                        PawAtThings(a);
                    }
                    // The next pause is 20 to 60 s after resting, 12 to 30 s for 30% of cats,
                    // otherwise 2 to 8 s.
                    a.Wait = a.Resting ? UnityEngine.Random.Range(20f, 60f)
                        : a.Kind == "cat" && UnityEngine.Random.value < 0.3f
                            ? UnityEngine.Random.Range(12f, 30f) : UnityEngine.Random.Range(2f, 8f);
                    a.Resting = false;
                }
                else
                {
                    // This flag covers the last 1.3 m toward a rest, nap, paw or bin goal, and is
                    // passed to TryStep.
                    bool napping = dist < 1.3f && (a.Resting || a.NapPending || a.PawPending || a.ToTrash);
                    // The step is cut to the remaining distance, so the pet never overshoots its
                    // goal.
                    if (!TryStep(a, pos, pos + to / dist * Mathf.Min(dist, step * dt), napping, dt,
                            out Vector3 next))
                    {
                        // A blocked step drops every pending intent and pauses for 0.5 to 2 s.
                        a.Moving = false;
                        a.Fleeing = false;
                        a.Resting = false;
                        a.NapPending = false;
                        a.PawPending = false;
                        a.ToTrash = false;
                        a.ChaseT = 0f;
                        a.ChaseOf = null;
                        a.Wait = UnityEngine.Random.Range(0.5f, 2f);
                    }
                    else
                    {
                        root.position = next;
                        Face(a, to, dt);
                    }
                }
            }
            else
            {
                a.Wait -= dt;
                if (a.Wait <= 0f && a.Spots.Count > 0)
                {
                    // A raccoon usually trots for a bin it can smell, not across the yard
                    if (a.Kind == "raccoon" && _trash.Count > 0 && UnityEngine.Random.value < 0.65f)
                    {
                        var options = _trash.Where(b => (b - pos).sqrMagnitude < 24f * 24f).ToList();
                        if (options.Count > 0)
                        {
                            a.Goal = options[UnityEngine.Random.Range(0, options.Count)];
                            a.Moving = true;
                            a.ToTrash = true;
                            return;
                        }
                    }
                    // If ComfyChoice picks something, that choice wins and the rest of this idle
                    // choice is skipped.
                    if (ComfyChoice(a, pos)) return;
                    // The house's own pets like to settle on its furniture.
                    if (a.Role == "mine" && _homeFurnSpots.Count > 0 && UnityEngine.Random.value < 0.35f)
                    {
                        var f = _homeFurnSpots[UnityEngine.Random.Range(0, _homeFurnSpots.Count)];
                        Vector3 d = f - pos;
                        if (d.sqrMagnitude < 15f * 15f && Mathf.Abs(f.y - pos.y) < 2f)
                        {
                            // The goal's height comes from probing down to 2 m below the furniture
                            // point.
                            FloorAt(f, 2f, out Vector3 rest);
                            a.Goal = new Vector3(f.x, rest.y, f.z);
                            a.Moving = true;
                            a.Resting = true;
                            return;
                        }
                    }
                    // Tries up to six random spots at least 0.25 m away and takes the first with a
                    // clear walk line. If none works, it tries again in 2 s.
                    foreach (var s in a.Spots.Where(v => (v - pos).sqrMagnitude > 0.25f * 0.25f).OrderBy(v => UnityEngine.Random.value).Take(6).ToList())
                        if (WalkLine(pos, s, 0.25f)) { a.Goal = s; a.Moving = true; return; }
                    a.Wait = 2f;
                }
            }
        }
    }
}
