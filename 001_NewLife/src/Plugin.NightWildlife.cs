using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Il2CppInterop.Runtime;
using SodApi;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace NewLife;

/// <summary>Night wildlife: rats that hide from the player and get hunted by cats and dogs,
/// moths circling the lamps, and perch points (lamps, trees, water towers, rooftops) for
/// perched wildlife.</summary>
public sealed partial class Plugin
{
    /// <summary>One rat (up to four indoors, half the stray cap on the street) at a free point
    /// next to a wall; the free points around it become its hide spots.</summary>
    private void SpawnRats(Vector3 me, bool street)
    {
        var loc = street ? Native.Get(Player.Instance, "currentGameLocation") : SodApi.Sod.Player.Address.Native;
        if (loc == null) return;
        // Half the stray cap, rounded, applies on the street: a cap of 6 gives 3 rats.
        int cap = street ? Mathf.RoundToInt(StrayCap() * 0.5f) : 4;
        if (_actors.Count(x => x.Role == "rat") >= cap) return;
        // 40% of calls spawn nothing.
        if (UnityEngine.Random.value > 0.6f) return; // not everyone has the infestation
        // free floor points next to a wall
        List<Vector3> pts = FreePoints(loc, 0.08f, street ? me : null, 40, 0.35f)
            .Where(f => { float dd = (f.pos - me).magnitude; if (dd < (street ? 8f : 4f) || dd > 35f || Mathf.Abs(f.pos.y - me.y) > 3f) return false;
                // A point counts as next to a wall when a 0.7 m ray, 0.1 m above the floor along
                // one of the four axes, hits something.
                foreach (var d2 in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                    if (Physics.Raycast(f.pos + Vector3.up * 0.1f, d2, 0.7f, -1, QueryTriggerInteraction.Ignore)) return true; return false; })
            .Select(f => f.pos).ToList();
        if (pts.Count == 0) return;
        Vector3 at = pts[UnityEngine.Random.Range(0, pts.Count)];
        var go = new GameObject("NewLife rat");
        var a = MakeActor(Rat, "", "rat", go, at, 0.8f + UnityEngine.Random.value * 0.4f, "", "");
        if (a == null) { Object.Destroy(go); return; }
        LightLike(go, (loc as Component)?.transform, at);
        // Every candidate within 14 m, the spawn point included, becomes a hide spot.
        a.Spots.AddRange(pts.Where(p => (p - at).sqrMagnitude < 14 * 14)); // its hide spots
        _ratsSpawned++;
    }

    /// <summary>Free cats and dogs close to a rat, mouse or roach give chase (half the time).</summary>
    private void RatHunt()
    {
        var prey = _actors.Where(x => (x.Role == "rat" || x.Role == "mouse" || x.Role == "roach") && x.Root != null).ToList();
        if (prey.Count == 0) return;
        foreach (var h in _actors.Where(x => (x.Kind == "cat" || x.Kind == "dog") && !x.Follow && !x.Caged && x.ChaseT <= 0f
                     && x.Root != null && (x.Role == "stray" || x.Role == "home" || x.Role == "mine")).ToList())
        {
            var hp = h.Root.transform.position;
            // Only prey within 6 m and 1 m of height qualifies, and the nearest is chosen.
            var r = prey.Where(p => (p.Root.transform.position - hp).sqrMagnitude < 6f * 6f && Mathf.Abs(p.Root.transform.position.y - hp.y) < 1f)
                .OrderBy(p => (p.Root.transform.position - hp).sqrMagnitude).FirstOrDefault();
            if (r == null || UnityEngine.Random.value > 0.5f) continue;
            // Clearing rest and wait makes the 5 s chase start at once.
            h.ChaseOf = r; h.ChaseT = 5f; h.Lying = false; h.Resting = false; h.Wait = 0f;
            if (h.Kind == "dog") PetSay(h, "bark", 18f, 0.7f);
        }
    }

    /// <summary>The hunter got its prey: a last squeak (roaches stay quiet) and it is gone.</summary>
    private void RatCaught(PetActor hunter)
    {
        var rat = hunter.ChaseOf;
        if (rat == null || rat.Role != "rat" && rat.Role != "mouse" && rat.Role != "roach") return;
        if (rat.Root != null && rat.Role != "roach") PetSay(rat, "squeak", 8f, 0.7f);
        // Removal is by reference, so only this actor goes.
        RemoveActors(x => ReferenceEquals(x, rat));
        _ratsCaught++;
    }

    /// <summary>Rats, mice and roaches: a dash from one hide spot by the wall to another, a pause,
    /// and a run for the spot farthest from you when you come close.</summary>
    private void RatMove(PetActor a, Vector3 me, float dt)
    {
        Transform t = a.Root.transform;
        Vector3 pos = t.position;
        // Scare radius in metres: 3 for a rat, 2 for the small ones; crouching halves it.
        float scare = (a.Role == "rat" ? 3f : 2f) * (Sod.Player.IsCrouched ? 0.5f : 1f);
        if (!a.Fleeing && a.Spots.Count > 1 && (me - pos).sqrMagnitude < scare * scare && Mathf.Abs(me.y - pos.y) < 2f)
        {
            a.Goal = a.Spots.OrderByDescending(s => (s - me).sqrMagnitude).First();
            a.Moving = true; a.Fleeing = true;
            if (a.Role != "roach") PetSay(a, "squeak", 8f, 0.6f);
        }
        if (a.Moving)
        {
            Vector3 to = a.Goal - pos; to.y = 0;
            float rem = to.magnitude;
            // Arriving ends the dash, and so does a blocked step; a fleeing one runs twice as fast.
            if (rem < 0.05f || !TryStep(a, pos, pos + to / rem * Mathf.Min(rem, a.Speed * (a.Fleeing ? 3f : 1.5f) * dt), false, dt, out var nx))
            {
                a.Moving = false; a.Fleeing = false;
                a.Wait = UnityEngine.Random.Range(1f, 6f);
                return;
            }
            t.position = nx; Face(a, to, dt, 720f);
            return;
        }
        a.Wait -= dt;
        if (a.Wait > 0f || a.Spots.Count == 0) return;
        // The next dash goes to a hide spot within 5 m; with none that close it waits again.
        var near = a.Spots.Where(p => (p - pos).sqrMagnitude < 5f * 5f).ToList();
        if (near.Count == 0) { a.Wait = 3f; return; }
        a.Goal = near[UnityEngine.Random.Range(0, near.Count)]; a.Moving = true;
    }

    private static bool IsLampName(string n)
    {
        if (string.IsNullOrEmpty(n)) return false;
        var l = n.ToLowerInvariant();
        return l.Contains("streetlight") || l.Contains("street_light") || l.Contains("street light") ||
            l.Contains("lamppost") || l.Contains("lamp") || l.Contains("lantern") || l.Contains("streetlamp");
    }

    /// <summary>Refresh the cached light positions (throttled; an incremental overlap sweep,
    /// bounded results, no scene-wide FindObjects).</summary>
    private void FindLamps(Vector3 me)
    {
        if (Time.realtimeSinceStartup < _lampCheck) return;
        _lampCheck = Time.realtimeSinceStartup + 8f;
        _lamps.Clear();
        var seen = new HashSet<int>();
        foreach (var c in Physics.OverlapSphere(me, 32f, -1, QueryTriggerInteraction.Ignore))
        {
            if (c == null) continue;
            var t = c.transform; bool hit = false;
            // The name is checked on the collider and up to two of its parents.
            for (int depth = 0; depth < 3 && t != null && !hit; depth++, t = t.parent)
                hit = IsLampName(t.name);
            // One entry per prop: the key mixes the root's instance id with the bounds centre x in
            // decimetres, so several colliders of one lamp at the same x count once, while lamps
            // sharing a root at different x stay separate.
            if (!hit || !seen.Add(c.transform.root.GetInstanceID() ^ Mathf.RoundToInt(c.bounds.center.x * 10f)))
                continue;
            var b = c.bounds;
            // The top of the bounds must be 1.5 to 9 m above the player's feet.
            if (b.max.y - me.y < 1.5f || b.max.y - me.y > 9f) continue; // a lamp-ish thing, roughly
            var head = new Vector3(b.center.x, b.max.y - 0.25f, b.center.z);
            try { var lt = c.GetComponentInChildren<Light>() ?? c.transform.parent?.GetComponentInChildren<Light>();
                if (lt != null) head = lt.transform.position; } catch { }
            // A head within 2 m of one already cached is treated as the same lamp.
            if (_lamps.Any(x => (x - head).sqrMagnitude < 2f * 2f)) continue;
            _lamps.Add(head);
            if (_lamps.Count >= 10) return;
        }
    }

    /// <summary>Moths: batches that swarm around lights (grounded, the extra movement stays
    /// on).</summary>
    private void SpawnMoths(Vector3 me)
    {
        FindLamps(me);
        // The cap is checked before a batch, so a batch of up to 5 can take the count past 28.
        if (_actors.Count(x => x.Role == "moth") >= 28) return;
        foreach (var lamp in _lamps.OrderBy(p => (p - me).sqrMagnitude).Take(6))
        {
            // Any actor already aiming within 3 m of the lamp blocks a new swarm there.
            if (_actors.Any(x => (x.Goal - lamp).sqrMagnitude < 3f * 3f)) continue;
            int n = UnityEngine.Random.Range(3, 6);
            for (int i = 0; i < n; i++)
            {
                var go = new GameObject("NewLife moth");
                var a = MakeActor(Moth, "", "moth", go, lamp + UnityEngine.Random.insideUnitSphere * 0.4f,
                    0.8f + UnityEngine.Random.value * 0.5f, "", "");
                // A failed spawn drops the rest of the batch, and the return below still ends the
                // tick.
                if (a == null) { Object.Destroy(go); break; }
                a.Goal = lamp; a.Flying = true; // circling constantly – the model's own flap
                // Lighting is sampled on the floor up to about 12 m below the lamp.
                Vector3 c = Physics.Raycast(lamp + Vector3.down * 0.3f, Vector3.down, out var gh, 12f, -1, QueryTriggerInteraction.Ignore)
                    ? gh.point : lamp; // on the floor below the lamp
                LightLike(go, null, c);
                _mothsSpawned++;
            }
            return; // one cohort per tick
        }
    }

    private void MothMove(PetActor a, float dt)
    {
        var t = a.Root.transform;
        float ph = a.Seed * 50f;
        // The radius swings between 0.25 and 0.55 m.
        float wob = 0.25f + 0.3f * (0.5f + 0.5f * Mathf.Sin(a.T * 0.9f + ph));
        // The angular speed is 2.2 to 4.2 rad/s, and the seed picks the direction.
        float ang = a.T * (2.2f + a.Seed * 2f) * (a.Seed > 0.5f ? 1 : -1) + ph;
        // The vertical bob spans 0.25 m below to 0.05 m above the goal.
        var p = a.Goal + new Vector3(Mathf.Cos(ang) * wob, 0.15f * Mathf.Sin(a.T * 3.1f + ph) - 0.1f, Mathf.Sin(ang) * wob);
        p += new Vector3(Mathf.PerlinNoise(a.T * 2f, ph) - 0.5f, 0f, Mathf.PerlinNoise(ph, a.T * 2f) - 0.5f) * 0.15f;
        var d = p - t.position; t.position = p;
        // Tiny steps keep the old rotation, since LookRotation needs a non-zero direction.
        if (d.sqrMagnitude > 1e-6f) t.rotation = Quaternion.LookRotation(d.normalized, Vector3.up);
        a.Moving = true;
    }

    private string NightLine() => $"  night: crows {_actors.Count(x => x.Role == "crow")} now " +
        $"({_crowsSpawned} seen), rats {_actors.Count(x => x.Role == "rat")} ({_ratsSpawned} seen, " +
        $"{_ratsCaught} caught), moths {_actors.Count(x => x.Role == "moth")} at {_lamps.Count} lamps found" +
        (_nightInfo.Length > 0 ? " – " + _nightInfo : "") + "\n";

    /// <summary>
    /// The "street" exclusion applies only to the "tree" match, so "street" names never count as
    /// trees through that word.
    /// </summary>
    private static bool IsTreeName(string l) => l.Contains("tree") && !l.Contains("street") ||
        l.Contains("oak") || l.Contains("pine") || l.Contains("birch");

    private static bool IsTowerName(string l) => l.Contains("watertower") || l.Contains("water_tower") ||
        l.Contains("water tower") || l.Contains("watertank") || l.Contains("water_tank");

    /// <summary>Cache perches: lamp heads (shared), tree canopies, water-tower roofs, and a
    /// handful of open rooftop points on buildings near the player. Each entry is (point, kind).</summary>
    private void FindPerches(Vector3 me)
    {
        // Rebuild once 7 s have passed, or earlier when the player is 15 m or more from where the
        // last sweep started.
        if (Time.realtimeSinceStartup < _perchCheck && (me - _perchFrom).sqrMagnitude < 15 * 15) return;
        _perchCheck = Time.realtimeSinceStartup + 7f;
        _perchFrom = me;
        _perches.Clear();
        FindLamps(me); // shared with the moths, same throttled pass
        foreach (var l in _lamps)
        {
            var at = l + Vector3.up * 0.25f; // lamp heads, with a surface found on top winning
            // The ray runs from 1.5 m above the head to 0.4 m below it. A hit replaces the head
            // point only if it lies no more than 0.5 m under the head.
            if (Physics.Raycast(l + Vector3.up * 1.5f, Vector3.down, out var lh, 1.9f, -1, QueryTriggerInteraction.Ignore) && lh.point.y > l.y - 0.5f) at = lh.point;
            if (OpenAbove(at)) _perches.Add((at, "lamp"));
        }
        var seen = new HashSet<int>();
        foreach (var c in Physics.OverlapSphere(me, 42f, -1, QueryTriggerInteraction.Ignore))
        {
            if (c == null) continue;
            var t = c.transform;
            Transform root = null; string kind = null;
            for (int depth = 0; depth < 3 && t != null && kind == null; depth++, t = t.parent)
            {
                var nm = (t.name ?? "").ToLowerInvariant();
                // Tower names are tested first, so a name matching both counts as a tower.
                if (IsTowerName(nm)) kind = "tower";
                else if (IsTreeName(nm)) kind = "tree";
                if (kind != null) root = t;
            }
            if (kind == null || root == null || !seen.Add(root.GetInstanceID())) continue;
            Bounds? bd = null;
            foreach (var r in root.GetComponentsInChildren<Renderer>())
                if (r != null && r.enabled) { if (bd == null) bd = r.bounds; else { var acc = bd.Value; acc.Encapsulate(r.bounds); bd = acc; } }
            if (bd == null) continue;
            var b = bd.Value;
            // The bounds are the union of the enabled renderers, which must be at least 2 m tall
            // and at most 25 m wide in x and z.
            if (b.size.y < 2f || b.size.x > 25 || b.size.z > 25) continue; // a building, skip
            var dir = me - b.center; dir.y = 0; // offset the perch toward us horizontally
            // Shift toward the player by a share of the smaller half-extent: 45% for trees, 60%
            // for towers. For extents of 3 by 4 m, a tree gets 1.35 m.
            var off = dir.sqrMagnitude > 0.01f ? dir.normalized * Mathf.Min(b.extents.x, b.extents.z) * (kind == "tree" ? 0.45f : 0.6f) : Vector3.zero;
            var probe = new Vector3(b.center.x + off.x, b.max.y + 1f, b.center.z + off.z);
            // A hit in the upper half of the bounds wins. Otherwise a tree uses 20% below its top
            // (2 m on a 10 m tree), and a tower uses 0.1 m below its top.
            var at = Physics.Raycast(probe, Vector3.down, out var hit, b.size.y + 1f, -1, QueryTriggerInteraction.Ignore) && hit.point.y > b.min.y + b.size.y * 0.5f
                ? hit.point : new Vector3(probe.x, b.max.y - (kind == "tree" ? b.size.y * 0.2f : 0.1f), probe.z);
            if (at.y - me.y < 2f) continue; // groundish point, nothing to perch on
            _perches.Add((at, kind));
            if (_perches.Count >= 40) break;
        }
        // Rooftops: random downward probes around me; a flat roof 4–26 m above me is walked
        // toward me to its rim.
        for (int i = 0; i < 28; i++)
        {
            float ang = UnityEngine.Random.value * Mathf.PI * 2, dist = UnityEngine.Random.Range(9f, 36f);
            var seed = me + new Vector3(Mathf.Cos(ang) * dist, 0, Mathf.Sin(ang) * dist);
            // The ray starts 32 m above the player and reaches 8 m below. The roof must be at
            // least 4 m up and nearly flat (normal y at least 0.9).
            if (!Physics.Raycast(new Vector3(seed.x, me.y + 32f, seed.z), Vector3.down, out var top, 40f, -1, QueryTriggerInteraction.Ignore)) continue;
            float h = top.point.y - me.y;
            if (h < 4f || h > 26f || top.normal.y < 0.9f) continue;
            var edge = top.point; var ydir = (me - top.point); ydir.y = 0; ydir.Normalize();
            // walk toward me while the roof stays level: the perch ends up at its rim
            for (int hop = 0; hop < 40; hop++)
            {
                var n = edge + ydir * 0.4f + Vector3.up * 1.5f;
                // Each hop moves 0.4 m toward the player, for at most 40 hops (16 m). It stops
                // when nothing is hit or the height changes by more than 0.6 m.
                if (!Physics.Raycast(n, Vector3.down, out var t, 2.2f, -1, QueryTriggerInteraction.Ignore) || Mathf.Abs(t.point.y - edge.y) > 0.6f) break;
                edge = t.point;
            }
            edge -= ydir * 0.15f; // 0.15 m back from the edge
            if (_perches.Any(x => (x.at - edge).sqrMagnitude < 2f * 2f)) continue;
            _perches.Add((edge, "roof"));
        }
    }

    /// <summary>An open overhead (a 1.2m ray up), the lamp-perch sanity check.</summary>
    private static bool OpenAbove(Vector3 at)
    {
        // A failing raycast counts as open.
        try { return !Physics.Raycast(at + Vector3.up * 0.1f, Vector3.up, 1.2f, -1, QueryTriggerInteraction.Ignore); } catch { return true; }
    }

    /// <summary>A random perch of one of the given kinds, [min,max] m from me horizontally,
    /// optionally within a radius of a point, with a cap of perched actors per kind.</summary>
    private (Vector3 pos, string where)? PickPerch(Vector3 me, string[] kinds, float min, float max,
        Vector3? near = null, float within = 999f)
    {
        var list = _perches.Where(p => kinds.Contains(p.kind)).Where(p =>
        { float dd = new Vector2(p.at.x - me.x, p.at.z - me.z).magnitude; return dd >= min && dd <= max; })
            .Where(p => !near.HasValue || (p.at - near.Value).sqrMagnitude <= within * within)
            .Where(p => _actors.Count(x => x.Perched && x.Root != null && (x.Root.transform.position - p.at).sqrMagnitude < 0.5f)
                < (p.kind == "lamp" ? 2 : p.kind == "roof" ? 4 : 3))
            .ToList();
        if (list.Count == 0) return null;
        var p0 = list[UnityEngine.Random.Range(0, list.Count)];
        return (p0.at, p0.kind);
    }

    /// <summary>Materialize a perched wildlife actor at a point, with free ground points below
    /// it as its spots.</summary>
    private PetActor SpawnPerched(Species sp, string role, (Vector3 at, string kind) perch, Vector3 me)
    {
        var at = perch.at;
        if (perch.kind != "lamp")
        {
            var jit = new Vector3(UnityEngine.Random.Range(-0.35f, 0.35f), 0, UnityEngine.Random.Range(-0.35f, 0.35f));
            // A non-lamp perch is jittered up to 0.35 m, kept only when the ground there lies
            // within 0.4 m of the perch height.
            if (Physics.Raycast(at + jit + Vector3.up * 0.6f, Vector3.down, out var jh, 1.2f, -1, QueryTriggerInteraction.Ignore) && Mathf.Abs(jh.point.y - at.y) < 0.4f) at = jh.point;
        }
        var go = new GameObject("NewLife " + sp.Id + " (perched)");
        var a = MakeActor(sp, "", role, go, at, 0.85f + UnityEngine.Random.value * 0.3f, "", "");
        if (a == null) { Object.Destroy(go); return null; }
        LightLike(go, null, at);
        a.Perched = true; a.PerchAt = at; a.Wait = UnityEngine.Random.Range(15f, 60f);
        a.NextSound = UnityEngine.Random.Range(4f, 30f);
        var face = me - at; face.y = 0;
        // The actor faces the player, give or take 60°.
        if (face.sqrMagnitude > 0.01f) a.Root.transform.rotation = Quaternion.LookRotation(
            Quaternion.Euler(0, UnityEngine.Random.Range(-60f, 60f), 0) * face.normalized, Vector3.up);
        try
        {
            if (Native.Get(Player.Instance, "currentGameLocation") is { } l)
                a.Spots.AddRange(FreePoints(l, 0.15f, new Vector3(at.x, me.y, at.z), 9, 0.35f).Select(f => f.pos).Take(20));
        }
        catch { }
        _perchedSpawned++;
        return a;
    }
}
