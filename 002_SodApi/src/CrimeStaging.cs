namespace SodApi;

using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime;
using UnityEngine;

/// <summary>
/// Puts a crime's signs where the player can find them, and takes back down whatever is
/// found there that the crime does not want.
/// </summary>
internal static class CrimeStaging
{
    /// <summary>The game's CreateWorldInteractable, looked up once.</summary>
    private static MethodInfo _create;

    /// <summary>A citizen who can be given a scene at all. Someone already dead, a player, or
    /// homeless, is not "a possible victim".</summary>
    private static bool Eligible(Human h)
    {
        // Reading fields of a game object can throw. Any exception counts as not eligible.
        try
        {
            // The player is excluded twice: by the citizen's own flag and by the session's list of
            // players.
            return h != null && !h.isDead && !h.isPlayer && !h.isHomeless && h.home != null
                && !Sod.Session.IsPlayer(h);
        }
        catch { return false; }
    }

    /// <summary>Run a citizen filter safely. A filter that throws counts as a rejection
    /// rather than failing the whole pick, because one bad predicate must not stop every
    /// other run in every other mod, and the mod's own scope already logged what threw.</summary>
    private static bool Passes(ModCrime def, Func<CitizenRef, bool> filter, Human h,
        string what)
    {
        // No filter accepts every citizen.
        if (filter == null) return true;
        bool ok = false;
        var r = CitizenRef.From(h);
        // ok starts false, so a filter that throws before assigning leaves this citizen rejected.
        def.Mod.Site($"Crime {def.Id} {what} filter").Invoke(() => ok = filter(r));
        return ok;
    }

    /// <summary>The scene of the crime, validated at this boundary.</summary>
    private static NewAddress SceneOf(ModCrime def, Human victim)
    {
        if (victim == null) return null;
        // An unemployed victim has no workplace scene. The null returned here drops them from the
        // random pick.
        if (def.SceneValue == CrimeScene.VictimWork)
        {
            Company c = victim.job?.employer;
            return c == null ? null : c.address;
        }
        return victim.home;
    }

    /// <summary>Every eligible citizen on the map. CityData's directory is the whole city; we do
    /// NOT load anything for this: if it is empty, the world is a menu or loading screen and
    /// there is no crime to stage.</summary>
    private static List<Human> Citizens()
    {
        var res = new List<Human>();
        Il2CppSystem.Collections.Generic.List<Citizen> dir =
            CityData.Instance != null ? CityData.Instance.citizenDirectory : null;
        // With no directory the list is empty. Every later pick then yields null and staging stops
        // with a warning.
        if (dir == null) return res;
        for (int i = 0; i < dir.Count; i++)
        {
            if (Eligible(dir[i])) res.Add(dir[i]);
        }
        return res;
    }

    /// <summary>
    /// Returns null for an empty list. The int overload of Range excludes its maximum, so the index
    /// is always 0..Count-1.
    /// </summary>
    private static T Pick<T>(List<T> list) => list.Count == 0
        ? default : list[UnityEngine.Random.Range(0, list.Count)];

    /// <summary>Two game references by the one thing the game itself says makes them the
    /// same, the pointer, with its order of checks kept (the same handle is the same; two
    /// wrappers of one object are the same too).</summary>
    private static bool Same(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase a,
        Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase b)
        => a != null && b != null && a.Pointer == b.Pointer;

    /// <summary>
    /// Where to aim at a scene: the middle of the first of its rooms that has nodes.
    /// </summary>
    internal static Vector3? PositionOf(NewAddress a)
    {
        Il2CppSystem.Collections.Generic.List<NewRoom> rooms =
            a != null ? a.rooms : null;
        for (int i = 0; rooms != null && i < rooms.Count; i++)
        {
            NewRoom r = rooms[i];
            if (r == null) continue;
            // Offline rooms have an empty node set and a zero reference point; aiming at
            // one would send someone to the origin of the map, so skip what is not there.
            Il2CppSystem.Collections.Generic.HashSet<NewNode> nodes = r.nodes;
            if (nodes != null && nodes.Count > 0) return r.middleRoomPosition;
        }
        // Null when no room has nodes. Callers treat that scene as having no position.
        return null;
    }

    /// <summary>Pick the victim, culprit, witness and scene for this run. Returns null with
    /// an explanation logged when the crime cannot get its cast.</summary>
    internal static CastResult Cast(ModCrime def, CrimeStageOptions o)
    {
        ModLog log = def.Mod.Log;
        List<Human> all = Citizens();

        Human victim = null;
        NewAddress scene = null;
        // A given victim is not run through VictimFilter. Only the eligibility rules apply.
        if (o.VictimRef.IsValid)
        {
            victim = o.VictimRef.Native;
            if (!Eligible(victim))
            {
                log.Warning($"Crime '{def.Id}': the victim {o.VictimRef} is not a living citizen with a home; nothing was staged.");
                return null;
            }
            // A given scene wins over the crime's own scene rule, even if the victim neither lives
            // nor works there.
            scene = o.SceneRef.IsValid ? o.SceneRef.Native : SceneOf(def, victim);
        }
        else if (o.SceneRef.IsValid)
        {
            scene = o.SceneRef.Native;
            // With only a scene given, the victim is drawn from the people tied to it. If nobody
            // is, victim stays null and the warning below reports it.
            List<Human> at = all.FindAll(h =>
                // Lives there or works there, whichever the crime is at.
                (Same(h.home, scene) || Same(SceneOf(def, h), scene))
                && Passes(def, def.VictimFilter, h, "victim"));
            victim = Pick(at);
        }
        else
        {
            List<Human> ok = all.FindAll(h =>
                SceneOf(def, h) != null && Passes(def, def.VictimFilter, h, "victim"));
            if (o.NearDistance.HasValue && Player.Instance != null)
            {
                // Rank the candidates by distance, keep the closest five, and pick one of
                // those (not always the same one, and not the single nearest).
                Vector3 p = Player.Instance.transform.position;
                // Squared distances are compared, so no square root is needed. A radius of 50 m
                // gives r2 = 2500.
                float r2 = o.NearDistance.Value * o.NearDistance.Value;
                // Distance per SCENE, not per victim: everyone who shares a home would
                // otherwise be measured again independently.
                var distOf = new Dictionary<nint, float>();
                var near = new List<(Human h, float d)>();
                foreach (Human h in ok)
                {
                    NewAddress s = SceneOf(def, h);
                    // s is never null here, because every citizen in ok already passed the SceneOf
                    // null check.
                    if (!distOf.TryGetValue(s.Pointer, out float d))
                    {
                        // Measured on the scene's own rooms, not its address origin.
                        Vector3? sp = PositionOf(s);
                        // MaxValue keeps a scene with no usable room out of range for any radius
                        // whose square is finite.
                        d = sp.HasValue ? Sq(sp.Value, p) : float.MaxValue;
                        distOf[s.Pointer] = d;
                    }
                    if (d <= r2) near.Add((h, d));
                }
                near.Sort((a, b) => a.d.CompareTo(b.d));
                const int Window = 5;
                // With 12 candidates in range, 7 are removed starting at index 5, leaving the five
                // closest.
                if (near.Count > Window) near.RemoveRange(Window, near.Count - Window);
                // The pick is uniform among up to five candidates. With fewer in range, all of
                // them stay in play.
                victim = near.Count > 0 ? near[UnityEngine.Random.Range(0, near.Count)].h : null;
                if (victim == null)
                {
                    log.Warning($"Crime '{def.Id}': no possible victim lives or works within {o.NearDistance.Value:0} m of the player; nothing was staged.");
                }
            }
            else victim = Pick(ok);
            // SceneOf returns null for a null victim, and the check below catches that.
            scene = SceneOf(def, victim);
        }

        if (victim == null || scene == null)
        {
            // The near-distance branch has already logged its own warning, so the generic one is
            // written only when no radius was asked for.
            if (victim == null && o.NearDistance == null)
                log.Warning($"Crime '{def.Id}': no citizen fits as the victim; nothing was staged.");
            else if (victim != null)
                log.Warning($"Crime '{def.Id}': the victim has no {(def.SceneValue == CrimeScene.VictimWork ? "workplace" : "home")}; nothing was staged.");
            return null;
        }

        // The doer: a given culprit must be eligible and not the victim, else nothing is
        // staged. Otherwise anyone but the victim who does not live at the scene, narrowed
        // to the victim's acquaintances when the crime asks for that.
        Human culprit = null;
        // A given culprit skips CulpritFilter and the rule against living at the scene.
        if (o.CulpritRef.IsValid)
        {
            culprit = o.CulpritRef.Native;
            if (!Eligible(culprit) || Same(culprit, victim))
            {
                log.Warning($"Crime '{def.Id}': the culprit {o.CulpritRef} cannot be used (dead, homeless, a player or the victim); nothing was staged.");
                return null;
            }
        }
        else
        {
            // Anyone living at the scene is excluded, along with the victim.
            List<Human> pool = all.FindAll(h =>
                !Same(h, victim) && !Same(h.home, scene) && Passes(def, def.CulpritFilter, h, "culprit"));
            if (def.CulpritKnows)
            {
                // Without any acquaintance in the pool, the whole pool stays unless the
                // crime requires one.
                Il2CppSystem.Collections.Generic.List<Acquaintance> bonds = victim.acquaintances;
                // Acquaintances are matched by native pointer, the same identity that Same uses.
                var knows = new HashSet<nint>();
                for (int i = 0; bonds != null && i < bonds.Count; i++)
                {
                    if (bonds[i] != null && bonds[i].with != null)
                        knows.Add(bonds[i].with.Pointer);
                }
                List<Human> close = pool.FindAll(h => knows.Contains(h.Pointer));
                // If nobody close is found and the crime does not require it, the whole pool
                // stays. If it does require it, the pool becomes empty and the culprit warning
                // below fires.
                if (close.Count > 0 || def.CulpritKnowsRequired) pool = close;
            }
            culprit = Pick(pool);
        }
        if (culprit == null)
        {
            log.Warning($"Crime '{def.Id}': no citizen fits as the culprit; nothing was staged.");
            return null;
        }

        Human witness = null;
        if (o.WitnessRef.IsValid)
        {
            witness = o.WitnessRef.Native;
            // Unlike a bad victim or culprit, an unusable given witness is dropped silently and
            // staging goes on without one.
            if (!Eligible(witness) || Same(witness, victim) || Same(witness, culprit))
                witness = null;
        }
        else if (def.WitnessQuestion != null)
        {
            NewBuilding u = scene.building;
            // First choice is someone whose home is elsewhere in the scene's building. With no
            // building the list is empty.
            witness = Pick(all.FindAll(h => !Same(h, victim) && !Same(h, culprit)
                && !Same(h.home, scene) && u != null && Same(h.home.building, u)));
            // If no neighbour is found, the fallback is a colleague of the victim at the same
            // employer.
            if (witness == null && victim.job?.employer is Company emp)
                witness = Pick(all.FindAll(h => !Same(h, victim) && !Same(h, culprit)
                    && h.job != null && Same(h.job.employer, emp)));
            if (witness == null)
            {
                // A neighbour first, then a colleague of the victim; with neither the run
                // simply has no witness.
                log.Info($"Crime '{def.Id}': nobody lives or works near {CrimeEngine.SafeName(scene)} to be a witness; the run has none.");
            }
        }

        return new CastResult
        {
            Victim = victim, Culprit = culprit, Witness = witness, SceneAddress = scene,
        };
    }

    /// <summary>
    /// Squared distance. Points (0,0,0) and (3,4,0) give 25.
    /// </summary>
    private static float Sq(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
        return dx * dx + dy * dy + dz * dz;
    }

    /// <summary>
    /// Put the crime's signs down, recording into the run what was placed and taken so that
    /// it can be undone.
    /// </summary>
    internal static void Apply(ModCrime def, CrimeRun run, CastResult cast)
    {
        CrimeEngine.RunDto d = run.Data;
        // Gathered once, before anything changes. Items placed by Leave or Paint are never in this
        // list.
        List<Interactable> found = WorldOps.InteractablesIn(cast.SceneAddress);

        if (def.TakeCount > 0) Take(def, d, cast, found);
        if (def.PrintCount > 0) Prints(def, d, cast.Culprit, found);
        foreach (ModMurderMO.ItemRef r in def.LeaveList) Leave(def, d, cast, r);
        if (def.GraffitiText != null) Paint(def, d, cast);
    }

    /// <summary>
    /// Something a person could carry off: a spawnable inventory item that is not money,
    /// not a special case and not in an inventory. Items whose preset name starts with
    /// sodapi. are the kit's own and are never taken.
    /// </summary>
    private static bool Carryable(Interactable i)
    {
        try
        {
            InteractablePreset p = i.preset;
            // Money, special-case items, items already carried, and the kit's own sodapi. presets
            // are never taken.
            return p != null && i.inInventory == null && p.isInventoryItem && p.spawnable
                && (p.prefab) != null && !p.isMoney
                && p.specialCaseFlag == default(InteractablePreset.SpecialCase)
                && !i.PresetName().StartsWith("sodapi.", StringComparison.Ordinal);
        }
        catch { return false; }
    }

    /// <summary>
    /// Each index is swapped with a uniform pick from 0..i inclusive, which gives every order equal
    /// chance.
    /// </summary>
    private static void Shuffle<T>(List<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }

    /// <summary>
    /// A spot inside one of the scene's rooms, picked at random: the floor just off the
    /// room's center node.
    /// </summary>
    private static Vector3? SpotIn(NewAddress a)
    {
        Il2CppSystem.Collections.Generic.List<NewRoom> all =
            a != null ? a.rooms : null;
        // A scene with no rooms yields no spot. Callers then place nothing.
        if (all == null || all.Count == 0) return null;
        var order = new List<int>();
        for (int i = 0; i < all.Count; i++) order.Add(i);
        // Rooms are tried in random order. The first one with a center node wins.
        Shuffle(order);
        foreach (int i in order)
        {
            NewNode n = WorldOps.CenterNode(all[i]);
            if (n == null) continue;
            Vector3 p = n.position;
            // A jitter of up to 0.4 on x and z keeps repeated placements apart. The 0.05 lift sits
            // the item just above the node.
            return new Vector3(p.x + UnityEngine.Random.Range(-0.4f, 0.4f),
                p.y + 0.05f, p.z + UnityEngine.Random.Range(-0.4f, 0.4f));
        }
        return null;
    }

    private static void Take(ModCrime def, CrimeEngine.RunDto d, CastResult cast,
        List<Interactable> found)
    {
        var picks = new List<Interactable>();
        foreach (Interactable i in found)
        {
            if (!Carryable(i)) continue;
            var r = InteractableRef.From(i);
            if (def.TakeFilter != null)
            {
                bool ok = false;
                def.Mod.Site($"Crime {def.Id} Take filter").Invoke(() => ok = def.TakeFilter(r));
                if (!ok) continue;
            }
            else
            {
                // Without a filter, only items that are worth something are taken.
                try { if (i.preset.value.y <= 0f) continue; }
                catch { continue; }
            }
            picks.Add(i);
        }

        // Items that are stable across machines come first; each group is shuffled.
        List<Interactable> stable = picks.FindAll(i => InteractableRef.From(i).IsStableAcrossMachines);
        List<Interactable> legacy = picks.FindAll(i => !InteractableRef.From(i).IsStableAcrossMachines);
        Shuffle(stable);
        Shuffle(legacy);
        picks = stable;
        picks.AddRange(legacy);

        int took = 0;
        foreach (Interactable iw in picks)
        {
            if (took >= def.TakeCount) break;
            // Nowhere in the culprit's home to put it: stop taking.
            Vector3? spot = SpotIn(cast.Culprit.home);
            if (spot == null) break;

            InteractablePreset p = iw.preset;
            Vector3 pos = iw.Position();
            Vector3 e = Vector3.zero;
            try { e = iw.wEuler; } catch { }

            // The taken item turns up in the culprit's home, still belonging to the victim.
            Interactable put = Create(p, cast.Victim, null, null, spot.Value, Vector3.zero, null);
            // A failed copy is not counted, and the loop moves on to the next candidate.
            if (put == null) continue;

            // Only once the copy exists is the original recorded and removed.
            d.Og.Add(Dto(iw, p, pos, e));
            d.Tk.Add(Dto(put, p, spot.Value, Vector3.zero));
            // The item counts as taken even if deletion throws, because the copy and both records
            // already exist.
            try { iw.SafeDelete(true); } catch { }
            took++;
        }

        // With TakeCount 3 and only one carryable item, this reports 1 of 3.
        if (took < def.TakeCount)
            def.Mod.Log.Info($"Crime '{def.Id}': only {took} of {def.TakeCount} item(s) could be taken from {d.SN}.");
    }

    private static void Prints(ModCrime def, CrimeEngine.RunDto d, Human culprit,
        List<Interactable> found)
    {
        var marked = new List<Interactable>();
        foreach (Interactable i in found)
        {
            try
            {
                InteractablePreset p = i.preset;
                if (p == null || i.inInventory != null) continue;
                if (!p.fingerprintsEnabled || !p.enableDynamicFingerprints) continue;
                // Only stable ids are marked, because clients look up Pr by id in ApplyOnClient.
                if (!InteractableRef.From(i).IsStableAcrossMachines) continue;
                marked.Add(i);
            }
            catch { }
        }
        Shuffle(marked);

        int done = 0;
        foreach (Interactable i in marked)
        {
            if (done >= def.PrintCount) break;
            try
            {
                i.AddNewDynamicFingerprint(culprit,
                    Interactable.PrintLife.CrimePersistent);
                // An id is recorded only after its print was added.
                d.Pr.Add(i.id);
                done++;
            }
            catch { }
        }
    }

    private static void Leave(ModCrime def, CrimeEngine.RunDto d, CastResult cast,
        ModMurderMO.ItemRef r)
    {
        InteractablePreset p;
        if (r.Item != null)
        {
            if (!r.Item.IsRegistered)
            {
                // Logged once per item id, however many runs leave it.
                def.Mod.Log.Once("crime-leave:" + r.Item.Id,
                    $"Crime '{def.Id}': the item '{r.Item.Id}' is not part of the game; it is not left at the scene.",
                    BepInEx.Logging.LogLevel.Warning);
                return;
            }
            p = r.Item.Preset;
        }
        else
        {
            p = PresetIndex.Interactable(r.Preset);
            if (p == null)
            {
                // Logged once per preset name.
                def.Mod.Log.Once("crime-leave:" + r.Preset,
                    $"Crime '{def.Id}': the game has no item preset named '{r.Preset}'; it is not left at the scene.",
                    BepInEx.Logging.LogLevel.Warning);
                return;
            }
        }

        Vector3? spot = SpotIn(cast.SceneAddress);
        // With no usable room at the scene, the item is skipped without a log.
        if (spot == null) return;
        // The attacker's by fingerprint rather than possession: it is print-bearing and
        // belongs to nobody present, which is the one combination that reads as "this was
        // put here" rather than as somebody left it.
        Interactable put = Create(p, null, cast.Culprit, cast.Victim, spot.Value,
            new Vector3(0f, UnityEngine.Random.Range(0f, 360f), 0f), null);
        if (put == null) return;
        try
        {
            put.AddNewDynamicFingerprint(cast.Culprit,
                Interactable.PrintLife.CrimePersistent);
        }
        catch { }
        d.Lf.Add(Dto(put, p, spot.Value, Vector3.zero));
    }

    private static void Paint(ModCrime def, CrimeEngine.RunDto d, CastResult cast)
    {
        MurderMO.Graffiti tpl = MurderMORegistry.GraffitiTemplate();
        // With no template there is no preset or size to copy, so the graffiti is skipped.
        if (tpl == null)
        {
            def.Mod.Log.Once("crime-paint", "Crime '" + def.Id + "': no game killer style paints text on this build, so there is no paint to copy; Graffiti() is skipped.",
                BepInEx.Logging.LogLevel.Warning);
            return;
        }

        NewWall anchor = PickWall(cast.SceneAddress);
        if (anchor == null)
        {
            def.Mod.Log.Info($"Crime '{def.Id}': no free wall at {d.SN} for the graffiti.");
            return;
        }

        // Written in the culprit's handwriting when it can be read.
        string text = CrimeTexts.Apply(def.GraffitiText.Resolve(), CrimeTexts.Of(d), LocalizedText.CurrentLanguage);
        // If the culprit's handwriting cannot be read, the font name stays empty.
        string faceName = "";
        try { faceName = cast.Culprit.handwriting.fontAsset.name; } catch { }
        // The crime's own colour overrides the template's.
        Color c = def.GraffitiColor ?? tpl.color;
        // One passed entry of type 19: "text|fontAssetName|size|htmlColor".
        string passed = text + "|" + faceName + "|"
            + tpl.size.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|"
            + ColorUtility.ToHtmlStringRGB(c);
        // The size above uses the invariant culture, so a size like 1.5 is written with a dot in
        // every locale.
        var pl = new Il2CppSystem.Collections.Generic.List<Interactable.Passed>();
        pl.Add(new Interactable.Passed((Interactable.PassedVarType)19, 0f, passed));

        Vector3 pos = anchor.node.position;
        Vector3 eu = anchor.localEulerAngles;
        // The culprit is both the owner and the writer of the paint.
        Interactable paint = Create(tpl.preset, cast.Culprit, cast.Culprit, null, pos, eu, pl);
        if (paint != null) d.Lf.Add(Dto(paint, tpl.preset, pos, eu));
    }

    private static NewWall PickWall(NewAddress a)
    {
        Il2CppSystem.Collections.Generic.List<NewRoom> rooms = a != null ? a.rooms : null;
        var ok = new List<NewWall>();
        for (int ri = 0; rooms != null && ri < rooms.Count; ri++)
        {
            Il2CppSystem.Collections.Generic.HashSet<NewNode> nodes = rooms[ri] != null
                ? rooms[ri].nodes : null;
            if (nodes == null) continue;
            foreach (NewNode n in nodes)
            {
                Il2CppSystem.Collections.Generic.List<NewWall> ws = n != null ? n.walls : null;
                for (int wi = 0; ws != null && wi < ws.Count; wi++)
                {
                    NewWall w = ws[wi];
                    try
                    {
                        DoorPairPreset.WallSectionClass sc = w.preset.sectionClass;
                        // Door and paired-door sections are never chosen. A wall whose preset
                        // cannot be read is skipped.
                        if (sc != DoorPairPreset.WallSectionClass.Door
                            && sc != DoorPairPreset.WallSectionClass.PairedDoor) ok.Add(w);
                    }
                    catch { }
                }
            }
        }
        return Pick(ok);
    }

    private static CrimeEngine.ItemDto Dto(Interactable i, InteractablePreset p,
        Vector3 pos, Vector3 euler) => new()
    {
        Id = i != null ? i.id : 0,
        P = p != null ? ((UnityEngine.Object)p).name : "",
        X = pos.x, Y = pos.y, Z = pos.z,
        EX = euler.x, EY = euler.y, EZ = euler.z,
    };

    /// <summary>
    /// Create one item through the game's own InteractableCreator.CreateWorldInteractable,
    /// called by reflection, and read the result back as an Interactable.
    /// </summary>
    private static Interactable Create(InteractablePreset preset, Human belongsTo, Human writer,
        Human receiver, Vector3 pos, Vector3 euler, Il2CppSystem.Collections.Generic.List<Interactable.Passed> passed)
    {
        InteractableCreator creator = InteractableCreator.Instance;
        // The lookup is cached once found. If it fails, _create stays null and the lookup is tried
        // again on the next call.
        if (_create == null)
            _create = Sod.Reflect.Method(typeof(InteractableCreator), "CreateWorldInteractable",
                "preset", "worldPos");
        if (creator == null || _create == null || preset == null) return null;

        object r = Sod.Reflect.Invoke(creator, _create, preset, belongsTo, writer, receiver, pos,
            euler, passed, "");

        if (r is Interactable i) return i;
        // The reflected call may return the interop base type rather than Interactable, so it is
        // cast by pointer.
        if (r is Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase o) return o.TryCast<Interactable>();
        return null;
    }

    /// <summary>
    /// The client's part of staging: the taken originals are removed by their stable ids,
    /// and the culprit's prints are put on the marked items.
    /// </summary>
    internal static void ApplyOnClient(CrimeRun run)
    {
        CrimeEngine.RunDto d = run.Data;
        if (d.St == 4) return;

        foreach (CrimeEngine.ItemDto od in d.Og)
        {
            // Only a stable id names the same item on every machine; the rest are left alone.
            if (!new InteractableRef(od.Id).IsStableAcrossMachines) continue;
            Interactable stack = Lookup.InteractableById(od.Id);
            // Items now in an inventory are left where they are.
            if (stack != null && stack.inInventory == null)
            {
                try { stack.SafeDelete(true); }
                catch { }
            }
        }

        Human culprit = Lookup.HumanById(d.C);
        // Without the culprit no prints are added, but the originals above have already been
        // removed.
        if (culprit == null) return;

        // A print id that points at nothing here is skipped rather than erroring.
        foreach (int p in d.Pr)
        {
            Interactable pi = Lookup.InteractableById(p);
            if (pi != null)
            {
                try
                {
                    pi.AddNewDynamicFingerprint(culprit, Interactable.PrintLife.CrimePersistent);
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Take what the crime placed back out of the world; on the host, also put the taken
    /// originals back where they were.
    /// </summary>
    internal static void Undo(CrimeRun run, bool host)
    {
        CrimeEngine.RunDto d = run.Data;
        foreach (CrimeEngine.ItemDto x in d.Lf) Remove(x, host);
        foreach (CrimeEngine.ItemDto x in d.Tk) Remove(x, host);
        // Clients only remove placed items. Only the host recreates the taken originals.
        if (!host) return;

        foreach (CrimeEngine.ItemDto x in d.Og)
        {
            // An original whose preset name is no longer found is not restored.
            InteractablePreset p = PresetIndex.Interactable(x.P);
            if (p != null)
                Create(p, Lookup.HumanById(d.V), null, null,
                    new Vector3(x.X, x.Y, x.Z),
                    new Vector3(x.EX, x.EY, x.EZ), null);
        }
    }

    /// <summary>Delete one placed item: by its id on the host, otherwise the nearest item of
    /// its preset close to where it was put. Items in an inventory are left alone.</summary>
    private static void Remove(CrimeEngine.ItemDto x, bool host)
    {
        Interactable hit = host ? Lookup.InteractableById(x.Id) : null;
        // An id found on the host is accepted only if it still has the recorded preset. Otherwise,
        // the nearest item of that preset within 1.5 m of the recorded spot is used.
        if (hit == null || !hit.IsPreset(x.P))
        {
            InteractablePreset p = PresetIndex.Interactable(x.P);
            hit = p != null
                ? WorldOps.Nearest(new Vector3(x.X, x.Y, x.Z), 1.5f, p)
                : null;
        }
        if (hit == null || hit.inInventory != null) return;
        try { hit.SafeDelete(true); }
        catch { }
    }

    /// <summary>The people and the place picked for one run.</summary>
    internal sealed class CastResult
    {
        public Human Victim;
        public Human Culprit;
        /// <summary>
        /// Null when the run has no witness.
        /// </summary>
        public Human Witness;
        public NewAddress SceneAddress;
    }
}
