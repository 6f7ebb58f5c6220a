/*
 * Spawns and animates extra wildlife and shares nearby animals with co-op players. The wildlife
 * includes bats near lamps or open ground, chickens, roaches and mice placed per address, a mouse
 * "present" from the player's cat, and crows, rats and moths from a throttled night scan. For
 * co-op, PetNetFrame packs up to 12 nearby actors into a text snapshot four times a second.
 * GotPetSnap turns received rows into "remote" actors keyed by sender, and RemoteMove eases each
 * one toward its last reported pose until updates stop. All of this shares the _actors list and
 * the spawn counters reported by MoreLine and NetLine. DeclarePetNet must run first, or no
 * snapshot is sent or handled.
 */
using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using System;
using System.Collections.Generic;
using System.Linq;
using SodApi;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    /// <summary>
    /// Adds one to three bats unless eight already exist. The anchor is a lamp raised 2.5 m (60% of
    /// the time when lamps are known), or else a free point more than 8 m from the player raised
    /// 6–9 m.
    /// </summary>
    private void SpawnBats(Vector3 me)
    {
        int bats = _actors.Count(x => x.Role == "bat");
        // Random.value above 0.4 ends the call, so about 60% of calls spawn nothing.
        if (bats >= 8 || UnityEngine.Random.value > 0.4f) return;
        FindLamps(me);
        Vector3 at;
        int n;
        if (_lamps.Count > 0 && UnityEngine.Random.value < 0.6f) at = _lamps[UnityEngine.Random.Range(0, _lamps.Count)] + Vector3.up * 2.5f;
        else
        {
            object loc = Native.Get(Player.Instance, "currentGameLocation");
            if (loc == null) return;
            // Keeps points whose squared distance from the player exceeds 64 (8 m squared).
            List<(Vector3, Component)> far = FreePoints(loc, 0.2f, me, 35f, 0.5f).Where(x => (x.Item1 - me).sqrMagnitude > 64f).ToList();
            if (far.Count == 0) return;
            at = far[UnityEngine.Random.Range(0, far.Count)].Item1 + Vector3.up * UnityEngine.Random.Range(6f, 9f);
        }
        // Random.Range with ints excludes 4, giving 1–3. With 7 bats alive, min(1, roll) allows
        // just one more.
        n = Mathf.Min(8 - bats, UnityEngine.Random.Range(1, 4));
        for (int i = 0; i < n; i++)
        {
            GameObject root = new("NewLife bat");
            // Each bat starts within a unit sphere of the anchor, with a scale of 0.8–1.2.
            PetActor a = MakeActor(Bat, "", "bat", root, at + UnityEngine.Random.insideUnitSphere, 0.8f + UnityEngine.Random.value * 0.4f, "", "");
            // A failed MakeActor drops its empty root and ends the batch, so the remaining bats
            // are not made.
            if (a == null) { UnityEngine.Object.Destroy(root); return; }
            a.Goal = at;
            a.Flying = true;
            a.NextSound = UnityEngine.Random.Range(2f, 12f);
            Vector3 lamp;
            // The light is sampled at the ground up to 15 m below the anchor, or at the anchor
            // itself when the ray hits nothing.
            lamp = UnityEngine.Physics.Raycast(at, Vector3.down, out RaycastHit hit, 15f, ~0, QueryTriggerInteraction.Ignore) ? hit.point : at;
            LightLike(root, null, lamp);
            _bats++;
        }
    }
    /// <summary>
    /// Orbits Goal at a radius of 1.5–3 m that drifts with Perlin noise over T. Seed picks the turn
    /// direction (above 0.5 turns one way) and offsets the phase so bats don't move in step. The
    /// bat bobs ±0.8 m and chases the moving target at up to 8 m/s.
    /// </summary>
    void BatMove(PetActor a, float dt)
    {
        Transform t = a.Root.transform;
        float s = a.Seed * 40f;
        float r = 1.5f + 1.5f * Mathf.PerlinNoise(a.T * 0.7f, s);
        float ang = a.T * (1.6f + a.Seed) * (a.Seed > 0.5f ? 1f : -1f) + s + Mathf.Sin(a.T * 5f + s) * 0.6f;
        Vector3 target = a.Goal + new Vector3(Mathf.Cos(ang) * r, Mathf.Sin(a.T * 2.3f + s) * 0.8f, Mathf.Sin(ang) * r);
        Vector3 d = target - t.position;
        t.position = Vector3.MoveTowards(t.position, target, 8f * dt);
        // A near-zero offset is skipped because LookRotation needs a non-zero direction.
        if (d.sqrMagnitude > 0.0001f) t.rotation = Quaternion.LookRotation(d.normalized, Vector3.up);
        a.Moving = true;
    }
    /// <summary>
    /// Each check hashes the address id (or building id) with its own salt, so the species are
    /// decided independently.
    /// </summary>
    void PlacePests(AddressRef here, Vector3 me, int hour)
    {
        _pestAddress = here.Id;
        NewAddress addr = here.Native;
        if (addr == null) return;
        string preset = addr.addressPreset?.name ?? "";
        string name = here.Name ?? "";
        bool basement = name.IndexOf("basement", StringComparison.OrdinalIgnoreCase) >= 0 || preset.IndexOf("basement", StringComparison.OrdinalIgnoreCase) >= 0;
        // A yard must be outside or match YardWords, and must also have no residence.
        bool yard = (addr.isOutside || YardWords.IsMatch(preset) || YardWords.IsMatch(name)) && addr.residence == null;
        bool home = Sod.Player.Home.IsValid && Sod.Player.Home.Id == here.Id;
        // One hash in three gives chickens; Hash % 3 + 3 yields 3–5 of them.
        if (yard && Hash(here.Id, 77) % 3 == 0) CreateLoot(Chicken, "chicken", Hash(here.Id, 78) % 3 + 3, 0.2f, false);
        bool roach = !home && addr.residence != null && Hash(here.Id, 91) % 7 == 0;
        // At home, roaches come only from mess: five or more rubbish objects nearby. They number 6
        // at night hours and 3 otherwise.
        if (home && RubbishAtHome(me) >= 5) roach = true;
        if (roach) CreateLoot(Roach, "roach", NightHour(hour) ? 6 : 3, 0.03f, true);
        int home_id = -1;
        // A building lookup that throws leaves -1, which turns off the hash-based mouse check.
        try { home_id = here.Building.IsValid ? here.Building.Id : -1; } catch { }
        // This local Mouse hides the Mouse species, hence Plugin.Mouse below.
        bool Mouse = basement || (home_id >= 0 && Hash(home_id, 93) % 4 == 0 && !home);
        if (Mouse) CreateLoot(Plugin.Mouse, "mouse", basement ? 3 : 2, 0.05f, true);
    }

    /// <summary>Puts n animals of one species on free floor spots (r metres of room each) of the
    /// address you are in; pests keep to the walls. All those spots become their hide spots.</summary>
    void CreateLoot(Species sp, string role, int n, float r, bool byWall)
    {
        var here = Sod.Player.Address;
        if (!here.IsValid || here.Native == null) return;
        // A spot is by a wall when a 0.7 m ray, 0.1 m above the floor along one of the four axes,
        // hits something.
        var pts = FreePoints(here.Native, r).Select(f => f.pos)
            .Where(p => !byWall || new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right }
                .Any(d => Physics.Raycast(p + Vector3.up * 0.1f, d, 0.7f, -1, QueryTriggerInteraction.Ignore))).ToList();
        // The loop stops once no spots remain. Spots are drawn with replacement, so two animals
        // can start on the same point.
        for (int i = 0; i < n && pts.Count > 0; i++)
        {
            var go = new GameObject("NewLife " + role);
            var a = MakeActor(sp, "", role, go, pts[UnityEngine.Random.Range(0, pts.Count)]);
            // On failure the root is destroyed and no further animals are made in this call.
            if (a == null) { UnityEngine.Object.Destroy(go); return; }
            a.AddressId = here.Id;
            a.Spots.AddRange(pts);
            // Only these three roles update a counter; any other role is placed but not counted.
            if (role == "chicken") _chickens++; else if (role == "roach") _roaches++; else if (role == "mouse") _mice++;
        }
    }
    /// <summary>
    /// Counts distinct objects within 12 m and 2.5 m of height whose own name or parent's name
    /// holds a rubbish word.
    /// </summary>
    static int RubbishAtHome(Vector3 me)
    {
        int n = 0;
        try
        {
            HashSet<int> seen = [];
            foreach (Collider c in Physics.OverlapSphere(me, 12f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (c == null || Mathf.Abs(c.bounds.center.y - me.y) > 2.5f) continue;
                Transform walk = c.transform;
                for (int up = 0; up < 2 && walk != null; up++, walk = walk.parent)
                {
                    string n2 = (walk.name ?? "").ToLowerInvariant();
                    // "bin " in a name vetoes it even with a rubbish word. Thanks to
                    // short-circuiting, seen.Add runs only on a match, so a transform reached
                    // through several colliders counts once.
                    if (!(n2.Contains("trash") || n2.Contains("litter") || n2.Contains("rubbish") || n2.Contains("garbage")
                        || n2.Contains("binbag") || n2.Contains("wrapper") || n2.Contains("empty"))
                        || n2.Contains("bin ") || !seen.Add(walk.GetInstanceID())) continue;
                    n++;
                    // The break stops a collider from counting both itself and its parent.
                    break;
                }
            }
        } catch { }
        // An exception part-way returns whatever had been counted so far.
        return n;
    }
    /// <summary>
    /// Only one present may exist at a time (_gift blocks), and only while the player is at home
    /// with their own cat there and not following. Each qualifying call has a 6% chance.
    /// </summary>
    void CatGift(int hour)
    {
        if (!Sod.Game.IsWorldReady || !Sod.Player.IsReady || _gift != null) return;
        AddressRef home = Sod.Player.Home, here = Sod.Player.Address;
        if (!home.IsValid || !here.IsValid || home.Id != here.Id) return;
        PetActor cat = _actors.FirstOrDefault(x => x.Role == "mine" && x.Kind == "cat" && !x.Follow && x.Root != null);
        if (cat == null || UnityEngine.Random.value > 0.06f) return;
        Vector3 at = Sod.Player.Position;
        // The camera's forward is flattened onto the ground plane, and world forward is used
        // without a main camera. The present lands 0.8 m ahead of the player.
        Vector3 dir = UnityEngine.Camera.main != null ? Vector3.ProjectOnPlane(UnityEngine.Camera.main.transform.forward, Vector3.up).normalized : Vector3.forward;
        if (!FloorAt(at + dir * 0.8f + Vector3.up * 0.5f, 1f, out Vector3 floor)) return;
        _gift = PetModels.Build("mouse", Mouse.Size, null, "a present", false);
        if (_gift == null) return;
        _gift.transform.position = floor + Vector3.up * 0.02f;
        // The 90° roll lays the mouse model on its side with a random heading.
        _gift.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 90f);
        LightLike(_gift, null, floor);
        // The cat is pulled along its current bearing to 0.5 m from the present.
        cat.Root.transform.position = floor + (cat.Root.transform.position - floor).normalized * 0.5f;
        cat.Wait = 6f;
        cat.PetT = 2f;
        PetSay(cat, "meow", 8f, 0.8f);
        Sod.Hud.Notify(Lang.F($"{cat.Name} leaves you a present: a mouse."));
        _gifts++;
    }
    /// <summary>
    /// Each species shows its live count, with its lifetime spawn counter in brackets.
    /// </summary>
    string MoreLine() =>
        $"  more animals: gulls {_actors.Count(x => x.Role == "gull")} ({_gulls}), bats {_actors.Count(x => x.Role == "bat")} ({_bats}), " +
        $"chickens {_actors.Count(x => x.Role == "chicken")} ({_chickens}), cockroaches {_actors.Count(x => x.Role == "roach")} ({_roaches}), " +
        $"mice {_actors.Count(x => x.Role == "mouse")} ({_mice}), presents {_gifts}" + (_moreInfo.Length > 0 ? " – " + _moreInfo : "") + "\n";
    /// <summary>
    /// If registration throws, _petSnapMsg stays null and PetNetFrame returns at once, although the
    /// tick is still registered.
    /// </summary>
    void DeclarePetNet()
    {
        try
        {
            _petSnapMsg = Mod.Net.Message<PetSnap>("pet-snap", Senders.Anyone, NetDelivery.Unreliable).Handle(GotPetSnap);
        }
        catch (Exception e) { _netInfo = "co-op message: " + e.Message; Mod.Log.Warning("Pets: co-op animals off – " + e.Message); }
        Mod.Ticks.Update("pet-net", PetNetFrame);
    }
    /// <summary>
    /// Invariant culture with at most two decimals matches the receiver's parsing; for example,
    /// 3.14159 becomes "3.14".
    /// </summary>
    static string Num(float f) => f.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    void PetNetFrame()
    {
        if (_petSnapMsg == null || !Sod.Game.IsWorldReady || !Sod.Player.IsReady) return;
        // Real time throttles sending to once every 0.25 s.
        if (Time.realtimeSinceStartup < _snapAt) return;
        _snapAt = Time.realtimeSinceStartup + 0.25f;
        bool multi;
        // Snapshots go out only when more than one player has the mod.
        try { multi = Mod.Net.IsEnabled && Mod.Net.PlayersWithMod.Count() > 1; } catch { multi = false; }
        if (!multi) return;
        try
        {
            Vector3 me = Sod.Player.Position;
            // Only the listed local roles are sent, so "remote" copies are never echoed back. At
            // most 12 are sent, the nearest within 40 m.
            List<PetActor> mine = _actors.Where(a => a.Root != null && a.Root.activeInHierarchy
                && (a.Role == "stray" || a.Role == "mine" || a.Role == "lost" || a.Role == "pigeon" || a.Role == "crow"
                    || a.Role == "rat" || a.Role == "gull" || a.Role == "bat" || a.Role == "owl")
                && (a.Root.transform.position - me).sqrMagnitude < 40f * 40f)
                .OrderBy(a => (a.Root.transform.position - me).sqrMagnitude).Take(12).ToList();
            System.Text.StringBuilder sb = new();
            foreach (PetActor a in mine)
            {
                Vector3 p = a.Root.transform.position;
                // Bits: 1 moving, 2 flying, 4 lying, 8 eating, 16 hurt, 32 following. A flying,
                // moving bat gives 3.
                int flags = (a.Moving ? 1 : 0) | (a.Flying ? 2 : 0) | (a.Lying ? 4 : 0) | (a.EatT > 0 ? 8 : 0) | (a.Hurt ? 16 : 0) | (a.Follow ? 32 : 0);
                if (sb.Length > 0) sb.Append(';');
                // Each row holds ten fields: Nid|Kind|Look|Collar|Scale|x|y|z|yaw|flags. Rows are
                // joined by ';'.
                sb.Append(a.Nid).Append('|').Append(a.Kind).Append('|').Append(a.Look).Append('|').Append(a.Collar).Append('|')
                  .Append(Num(a.Scale)).Append('|').Append(Num(p.x)).Append('|').Append(Num(p.y)).Append('|').Append(Num(p.z)).Append('|')
                  .Append(Mathf.RoundToInt(a.Root.transform.eulerAngles.y)).Append('|').Append(flags);
            }
            // With no animals in range an empty string is still sent.
            _petSnapMsg.ToOthers(new PetSnap(sb.ToString())); _snapsSent++;
        }
        catch (Exception e) { _netInfo = "send: " + e.Message; }
    }
    void GotPetSnap(PlayerRef from, PetSnap m)
    {
        if (m == default || from.IsLocal || !Sod.Game.IsWorldReady || !Sod.Player.IsReady) return;
        _snapsGot++;
        try
        {
            Vector3 me = Sod.Player.Position;
            float now = Time.realtimeSinceStartup;
            // Prefixing the sender id keeps equal Nids from different players apart.
            string pre = from.Id + ":";
            foreach (string row in (m.Data ?? "").Split(';'))
            {
                string[] f = row.Split('|');
                // Drs throws on a bad number. The outer catch then abandons the rest of the
                // message.
                float Drs(int i) => float.Parse(f[i], System.Globalization.CultureInfo.InvariantCulture);
                // Short rows are skipped, including the single empty row of an empty snapshot.
                if (f.Length < 10) continue;
                string key = pre + f[0];
                Species sp = SpeciesOf(f[1]);
                if (sp == null) continue;
                Vector3 p = new(Drs(5), Drs(6), Drs(7));
                float rot = Drs(8);
                int flags = int.Parse(f[9], System.Globalization.CultureInfo.InvariantCulture);
                PetActor a = _actors.FirstOrDefault(x => x.NetKey == key);
                if (a == null)
                {
                    float off = (p - me).sqrMagnitude;
                    // New remote actors appear only within 60 m, while existing ones are updated
                    // at any distance.
                    if (off > 60f * 60f) continue;
                    GameObject root = new("NewLife teammate's " + sp.Id);
                    // The received scale is clamped to 0.3–2.
                    a = MakeActor(sp, "", "remote", root, p, Mathf.Clamp(Drs(4), 0.3f, 2f), f[2], f[3]);
                    if (a == null) { UnityEngine.Object.Destroy(root); continue; }
                    a.NetKey = key;
                    a.Root.transform.rotation = Quaternion.Euler(0f, rot, 0f);
                    LightLike(root, null, p);
                }
                a.NetPos = p;
                a.NetYaw = rot;
                a.NetSeen = now;
                a.Moving = (flags & 1) != 0;
                a.Flying = (flags & 2) != 0;
                a.Lying = (flags & 4) != 0;
                // Eating sets EatT to 0.5. RemoteMove decays it no lower than 0.01, so it stays on
                // until a snapshot clears the bit.
                a.EatT = (flags & 8) != 0 ? 0.5f : 0;
                a.Hurt = (flags & 16) != 0;
                a.Follow = (flags & 32) != 0;
            }
        }
        catch (Exception e) { _netInfo = "receive: " + e.Message; }
    }
    /// <summary>
    /// Removes the actor after 2.5 s without a snapshot. Beyond 4 m it snaps into place; otherwise
    /// it moves at max(0.5, 8 × distance) m/s, so at 1 m off it covers 8 m/s, and it turns at
    /// 540°/s.
    /// </summary>
    void RemoteMove(PetActor a, float dt)
    {
        if (Time.realtimeSinceStartup - a.NetSeen > 2.5f) { RemoveActors(x => x == a); return; }
        Transform t = a.Root.transform;
        Vector3 d = a.NetPos - t.position;
        if (d.magnitude > 4f) t.position = a.NetPos;
        else t.position = Vector3.MoveTowards(t.position, a.NetPos, Mathf.Max(0.5f, d.magnitude * 8f) * dt);
        t.rotation = Quaternion.RotateTowards(t.rotation, Quaternion.Euler(0f, a.NetYaw, 0f), 540f * dt);
        if (a.EatT > 0) a.EatT = Mathf.Max(0.01f, a.EatT - dt);
    }
    string NetLine() =>
        $"  co-op animals: sent {_snapsSent}, received {_snapsGot}, teammates' animals shown {_actors.Count(a => a.Role == "remote")}" + (_netInfo.Length > 0 ? " – " + _netInfo : "") + "\n";
    /// <summary>
    /// Hours 20–23 and 0–4 count as night; 4 is night and 5 is not.
    /// </summary>
    static bool NightHour(int h) => h >= 20 || h < 5;
    void NightScan(Vector3 me, bool street)
    {
        // With strays off, every crow, rat and moth is removed.
        if (_straysOn == null || !_straysOn.Value) { RemoveActors(x => x.Role == "crow" || x.Role == "rat" || x.Role == "moth"); return; }
        int hour = Sod.Time.Now.Hour;
        bool basement = InBasement();
        // Only grounded animals are culled: those beyond 55 m, moths off the street or by day,
        // rats away from both street and basement, and crows off the street.
        RemoveActors(x => (x.Role == "crow" || x.Role == "rat" || x.Role == "moth") && x.Root != null && !x.Flying
            && ((x.Root.transform.position - me).sqrMagnitude > 55f * 55f || (x.Role == "moth" && (!street || !NightHour(hour)))
                || (x.Role == "rat" && !street && !basement) || (x.Role == "crow" && !street)));
        if (Time.realtimeSinceStartup < _nightCheck) return;
        // Spawning runs at most every 3 s. Each spawner has its own try, so one failure doesn't
        // block the rest, and _nightInfo keeps the latest error.
        _nightCheck = Time.realtimeSinceStartup + 3f;
        try { if (street) SpawnCrows(me, hour); } catch (Exception e) { _nightInfo = "crows: " + e.Message; }
        // Rats come on the street at night, or in a basement at any hour.
        try { if (street ? NightHour(hour) : basement) SpawnRats(me, street); } catch (Exception e) { _nightInfo = "rats: " + e.Message; }
        try { if (street && NightHour(hour)) SpawnMoths(me); } catch (Exception e) { _nightInfo = "moths: " + e.Message; }
        try { RatHunt(); } catch (Exception e) { _nightInfo = "rat hunt: " + e.Message; }
    }
    static bool InBasement()
    {
        try
        {
            AddressRef a = Sod.Player.Address;
            if (!a.IsValid) return false;
            string name = a.Name ?? "", preset = a.Native?.addressPreset?.name ?? "";
            return name.IndexOf("basement", StringComparison.OrdinalIgnoreCase) >= 0
                || preset.IndexOf("basement", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch { return false; }
    }
    /// <summary>
    /// Each dead citizen within 30 m and 4 m of height draws up to two crows, once per humanID.
    /// Regular crows follow, under an hour-based cap.
    /// </summary>
    void SpawnCrows(Vector3 me, int hour)
    {
        object cap = Native.Get(Player.Instance, "currentGameLocation");
        if (cap == null) return;
        foreach (Citizen c in Sod.World.Citizens)
        {
            if (c == null || !c.isDead || _crowBodies.Contains(c.humanID)) continue;
            Vector3 at = c.transform.position;
            if ((at - me).magnitude > 30f || Mathf.Abs(at.y - me.y) > 4f) continue;
            _crowBodies.Add(c.humanID);
            List<Vector3> around = FreePoints(cap, 0.15f, at, 7f, 0.35f).Select(f => f.Item1).Where(p => (p - at).sqrMagnitude > 1.5f).ToList();
            // Points are picked with replacement, so both crows may share one.
            for (int i = 0; i < Mathf.Min(2, around.Count); i++) SpawnBird(Crow, "crow", around[UnityEngine.Random.Range(0, around.Count)], around, cap);
            _nightInfo = "crows by the body of " + c.DisplayName();
        }
        // From 17 until 6 the cap is StrayCap times 0.6, otherwise a quarter of
        // it; a stray cap of 8 gives 2 by day.
        int cap2 = Mathf.RoundToInt(StrayCap() * (hour >= 17 || hour < 6 ? 0.6f : 0.25f));
        int crows = _actors.Count(x => x.Role == "crow");
        if (crows >= cap2 || UnityEngine.Random.value > 0.5f) return;
        List<(Vector3, Component)> all = FreePoints(cap, 0.15f, me, 40f, 0.35f);
        List<Vector3> near = all.Where(f => { float d = (f.Item1 - me).magnitude; return d > 12f && d < 38f && Mathf.Abs(f.Item1.y - me.y) < 3f; }).Select(f => f.Item1).ToList();
        List<Vector3> bins = _trash.Where(t => { float d = (t - me).magnitude; return d > 12f && d < 38f; }).ToList();
        int n = Mathf.Min(cap2 - crows, UnityEngine.Random.Range(1, 4));
        // When SpawnBirdUpHigh succeeds, n is added and no ground crows are made.
        if (SpawnBirdUpHigh(Crow, "crow", CrowPerches, me, 0.4f, n)) { _crowsSpawned += n; return; }
        for (int i = 0; i < n; i++)
        {
            // Half the time, trash points are used when any lie 12–38 m away; otherwise free floor
            // points are used.
            List<Vector3> src = bins.Count > 0 && UnityEngine.Random.value < 0.5f ? bins : near;
            if (src.Count == 0) continue;
            Vector3 at = src[UnityEngine.Random.Range(0, src.Count)];
            // The crow roams among free points within 5 m (25 squared) of where it lands.
            SpawnBird(Crow, "crow", at, all.Where(f => (f.Item1 - at).sqrMagnitude < 25f).Select(f => f.Item1).ToList(), cap);
        }
    }
    /// <summary>
    /// Scale is 0.85–1.15. Lighting uses place's transform when place is a Component, and the given
    /// points become the roam spots. Each crow spawned here also adds to _crowsSpawned.
    /// </summary>
    void SpawnBird(Species sp, string role, Vector3 at, List<Vector3> around, object place)
    {
        GameObject root = new("NewLife " + sp.Id);
        PetActor a = MakeActor(sp, "", role, root, at, 0.85f + UnityEngine.Random.value * 0.3f, "", "");
        if (a == null) { UnityEngine.Object.Destroy(root); return; }
        LightLike(root, (place as Component)?.transform, at);
        a.Spots.AddRange(around);
        a.NextSound = UnityEngine.Random.Range(2f, 25f);
        if (sp == Crow) _crowsSpawned++;
    }
}
