/*
 * Resolves a quest's roles into concrete citizens, places and item presets, and records each one
 * in the run's stored role table (`run.D.L`). It also fixes the option lists for the quest's
 * questions. `Resolve` walks the definition's roles in list order. Each resolved citizen or place
 * position goes into a name-keyed map, so later roles can be filtered by their distance from
 * earlier ones. Sets of used ids stop one person or address from filling two roles. `PickCitizen`
 * and `PickPlace` first try a previously kept pick, then an authored id, and only then search the
 * world with filters, choosing either the nearest candidate or a random one. `PrepareQuestions`
 * reads roles through the run's role table, so it must run after `Resolve`.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Attributes;


namespace SodApi;

internal static class QuestRoles
{
    // ── Role resolution ────────────────────────────────────────────────────────

    internal static bool Resolve(QuestRun run, PlayerRef player, CitizenRef giver)
    {
        var def = run.Def;

        // Role positions are keyed without regard to case, so `NearRole` lookups match whatever
        // casing the author used for the role name.
        var pos = new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase);
        // `usedPeople` holds `humanID`s and `usedPlaces` holds address ids; building picks add
        // nothing to `usedPlaces`.
        var usedPeople = new HashSet<int>();
        var usedPlaces = new HashSet<int>();
        var playerPos = QuestWorld.PlayerPosition(player);
        // Returns null for a null name, for a role that has not been resolved yet, and for an
        // optional role that was skipped, so a role can only be anchored to one listed before it.
        Func<string, Vector3?> rolePos = n => n != null && pos.TryGetValue(n, out var at) ? (Vector3?)at : null;

        try
        {
            // Order matters: a role's `NearRole`, `LivesAt`, `WorksAt`, `Knows`, `HomeOf` or
            // `WorkplaceOf` must name a role that appears earlier in `RoleList`, or it reads an
            // empty entry.
            foreach (var role in def.RoleList)
            {
                switch (role.Kind)
                {
                    case RoleKind.Citizen:
                    {
                        var c = PickCitizen(run, role, giver, playerPos, rolePos, usedPeople);
                        if (c == null)
                        {
                            // A skipped optional role gets no position and no `D.L` entry, so any
                            // later role anchored to it also finds nothing.
                            if (role.Optional) break;
                            def.Mod.Log.Info($"Quest {def.Id}: no citizen fits role '{role.Name}'; the quest was not started.");
                            return false;
                        }
                        int id = c.humanID;
                        usedPeople.Add(id);
                        Vector3 p = c.Position();
                        pos[role.Name] = p;
                        // `K` = 1 marks a citizen role; the position is a snapshot taken now and
                        // is not updated when the citizen moves.
                        run.D.L[role.Name] = new RoleDto { K = 1, I = id, X = p.x, Y = p.y, Z = p.z };
                        break;
                    }

                    case RoleKind.Place:
                    {
                        var place = PickPlace(run, role, playerPos, rolePos, usedPlaces);
                        if (!place.IsValid)
                        {
                            if (role.Optional) break;
                            def.Mod.Log.Info($"Quest {def.Id}: no place fits role '{role.Name}'; the quest was not started.");
                            return false;
                        }
                        // Only address picks are marked used, so two building roles can land on
                        // the same building.
                        if (place.Kind == QuestPlaceKind.Address) usedPlaces.Add(place.Id);
                        Vector3 p = QuestWorld.Anchor(place);
                        pos[role.Name] = p;
                        // `P` stores the place kind as a byte, and `QuestRun.Place` casts it back
                        // when the role is read.
                        run.D.L[role.Name] = new RoleDto { K = 2, I = place.Id, P = (byte)place.Kind, X = p.x, Y = p.y, Z = p.z };
                        break;
                    }

                    case RoleKind.Item:
                        // Item roles need no search; only the preset name is stored, under `K` =
                        // 3.
                        run.D.L[role.Name] = new RoleDto { K = 3, S = role.PresetName };
                        break;
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            // Any exception aborts the whole resolution; roles already written to `run.D.L` are
            // not removed here.
            def.Mod.Log.Warning($"Quest {def.Id}: resolving roles failed: {Guard.Unwrap(ex).Message}");
            return false;
        }
    }

    // ---- Citizens -----------------------------------------------------------------------------

    private static Citizen PickCitizen(QuestRun run, RoleDef r, CitizenRef giver, Vector3 playerPos,
                                       Func<string, Vector3?> rolePos, HashSet<int> used)
    {
        // a role's earlier pick, kept while it is still usable
        if (run.Fixed != null && run.Fixed.TryGetValue(r.Name, out int fixedId))
        {
            // A kept pick that is no longer usable (dead, knocked out, restrained or already
            // taken) fails the role instead of falling back to a new search.
            var kept = CitizenRef.FromRaw(fixedId).Native?.TryCast<Citizen>();
            return Usable(kept, used) ? kept : null;
        }

        // exact picks (authored) and the giver
        if (r.FixedId != 0)
        {
            var c = CitizenRef.FromRaw(r.FixedId).Native?.TryCast<Citizen>();
            return Usable(c, used) ? c : null;
        }
        // The giver is checked only for being dead, not with the wider `Usable` test. A dead or
        // invalid giver falls through to the search below.
        if (r.Giver && giver.IsValid)
        {
            var g = giver.Native?.TryCast<Citizen>();
            if (g != null && !g.isDead) return g;
        }

        // anchors
        Vector3? anchor = r.NearRole == null ? (Vector3?)null : rolePos(r.NearRole);
        // The anchor role exists but has no position, so no candidate can be measured against it.
        if (r.NearRole != null && anchor == null) return null; // its anchor role has no one

        // An id of 0 turns the home or workplace filter off.
        int homeId = r.LivesAt == null ? 0 : run.Place(r.LivesAt).Id;
        int workId = r.WorksAt == null ? 0 : run.Place(r.WorksAt).Id;
        Human knowsWho = r.Knows == null ? null : run.Citizen(r.Knows).Native;
        HashSet<string> jobs = null;
        if (r.Jobs != null && r.Jobs.Length > 0)
            jobs = new HashSet<string>(r.Jobs, StringComparer.OrdinalIgnoreCase);

        var cands = new List<(Citizen c, float d)>();
        foreach (var c in Sod.World.Citizens)
        {
            if (!Usable(c, used)) continue;
            if (jobs != null && !jobs.Contains(JobOf(c))) continue;
            if (homeId != 0 && c.Home().Id != homeId) continue;
            if (workId != 0 && c.Workplace().Id != workId) continue;
            if (knowsWho != null && !Knows(c, knowsWho)) continue;

            Vector3 p = c.Position();
            // Distance is measured from the anchor role when one is set, otherwise from the
            // player. The same value serves both the range check and the nearest choice.
            float d = anchor != null ? QuestWorld.Dist(p, anchor.Value) : QuestWorld.Dist(p, playerPos);
            // The range applies only with an anchor or `NearPlayer`. For example, with `NearMax`
            // 50, a citizen 60 away is dropped, while without either setting distance only ranks
            // candidates.
            if ((anchor != null || r.NearPlayer) && d > r.NearMax) continue;

            if (r.CitizenFilters.Count > 0)
            {
                var cand = new QuestCitizenCandidate
                {
                    Citizen = CitizenRef.From(c), Native = c,
                    Job = JobOf(c), Home = c.Home(), Workplace = c.Workplace(), Employer = c.Employer(),
                    Position = p, IsAtWork = c.isAtWork, IsAtHome = c.isHome, IsEnforcer = c.isEnforcer,
                    IsHomeless = c.isHomeless,
                    PlayerPos = playerPos, RolePos = rolePos
                };
                bool ok = true;
                foreach (var f in r.CitizenFilters)
                    if (!run.Def.Mod.Site("Quest " + run.Def.Id + " citizen filter").TryInvoke(() => f(cand), out ok) || !ok) { ok = false; break; }
                if (!ok) continue;
            }
            cands.Add((c, d));
        }

        if (cands.Count == 0) return null;
        // The comparison is strict `<`, so on a tie the candidate met first in
        // `Sod.World.Citizens` wins.
        if (r.Nearest)
        {
            var best = cands[0];
            foreach (var c in cands) if (c.d < best.d) best = c;
            return best.c;
        }
        // Without `Nearest`, every candidate that passed has an equal chance.
        return cands[QuestEngine.Rng.Next(cands.Count)].c;
    }

    /// <summary>
    /// Rejects null, dead, removed, player or non-positive-id citizens, ones already used, and ones
    /// whose AI is missing, knocked out or restrained. Any exception while reading counts as
    /// unusable.
    /// </summary>
    private static bool Usable(Citizen c, HashSet<int> used)
    {
        try
        {
            if (c == null || c.isDead || c.removedFromWorld || c.isPlayer || c.humanID <= 0) return false;
            if (used.Contains(c.humanID)) return false;
            if (Sod.Session.IsPlayer(c)) return false;
            var ai = c.ai;
            return ai != null && !ai.ko && !ai.restrained;
        }
        catch { return false; }
    }

    private static string JobOf(Human c)
    {
        try
        {
            var job = c.job?.preset;
            // Returns an empty name for no job or an unreadable one, so such citizens pass a
            // `Jobs` filter only if it lists an empty name.
            return job != (SoCustomComparison)null ? job.name ?? "" : "";
        }
        catch { return ""; }
    }

    private static bool Knows(Human c, Human other)
    {
        try
        {
            var list = c.acquaintances;
            if (list == null) return false;
            // Acquaintances are matched by native pointer, that is by the same underlying game
            // object, rather than by comparing managed wrappers.
            nint o = other.Pointer;
            for (int i = 0; i < list.Count; i++)
            {
                var w = list[i]?.@with;
                if (w != null && w.Pointer == o) return true;
            }
        }
        catch { }
        // A missing list, no match or an exception all read as "does not know".
        return false;
    }

    // ---- Places -------------------------------------------------------------------------------

    private static QuestPlace PickPlace(QuestRun run, RoleDef r, Vector3 playerPos, Func<string, Vector3?> rolePos, HashSet<int> used)
    {
        AddressRef pick = default;
        // Priority is: kept pick, authored id, `HomeOf`, `WorkplaceOf`, then a search. Unlike
        // citizens, the first four are not checked against `used`; only `IsValid` is tested at the
        // end.
        if (run.Fixed != null && run.Fixed.TryGetValue(r.Name, out int fixedId))
            pick = new AddressRef(fixedId);
        else if (r.FixedId != 0)
            pick = new AddressRef(r.FixedId);
        else if (r.HomeOf != null)
            pick = run.Citizen(r.HomeOf).Native?.Home() ?? default;
        else if (r.WorkplaceOf != null)
            pick = run.Citizen(r.WorkplaceOf).Native?.Workplace() ?? default;
        else
        {
            Vector3? anchor = r.NearRole == null ? (Vector3?)null : rolePos(r.NearRole);
            // Returning the default place makes `Resolve` see an invalid place and treat the role
            // as unfilled.
            if (r.NearRole != null && anchor == null) return default;

            var cands = new List<(NewAddress a, float d)>();
            foreach (var a in Sod.World.Addresses)
            {
                try
                {
                    // Lobbies, outside addresses and addresses without rooms are never candidates.
                    if (a == null || a.isLobby || a.isOutside || a.isOutsideAddress || a.rooms == null || a.rooms.Count == 0) continue;
                    if (used.Contains(a.id)) continue;

                    bool biz = a.company != null;
                    bool res = a.residence != null;
                    // With both `Business` and `Residence` set, an address must have both a
                    // company and a residence.
                    if (r.Business && !biz) continue;
                    if (r.Residence && !res) continue;

                    // The search measures from the rough anchor; `Resolve` later stores
                    // `QuestWorld.Anchor` for the chosen place.
                    Vector3 p = QuestWorld.RoughAnchor(a);
                    float d = anchor != null ? QuestWorld.Dist(p, anchor.Value) : QuestWorld.Dist(p, playerPos);
                    if ((anchor != null || r.NearPlayer) && d > r.NearMax) continue;

                    if (r.PlaceFilters.Count > 0)
                    {
                        var cand = new QuestPlaceCandidate
                        {
                            Address = AddressRef.From(a), Native = a,
                            Name = a.name ?? "", IsBusiness = biz, IsResidence = res,
                            Company = biz ? CompanyRef.From(a.company) : default,
                            Building = BuildingRef.From(a.building!),
                            Floor = a.floor != null ? a.floor.floor : 0,
                            Residents = a.inhabitants != null ? a.inhabitants.Count : 0,
                            Position = p, PlayerPos = playerPos, RolePos = rolePos
                        };
                        bool ok = true;
                        foreach (var f in r.PlaceFilters)
                            if (!run.Def.Mod.Site("Quest " + run.Def.Id + " place filter").TryInvoke(() => f(cand), out ok) || !ok) { ok = false; break; }
                        if (!ok) continue;
                    }
                    cands.Add((a, d));
                }
                catch { }
            }

            if (cands.Count == 0) return default;
            if (r.Nearest)
            {
                var best = cands[0];
                foreach (var c in cands) if (c.d < best.d) best = c;
                pick = AddressRef.From(best.a);
            }
            else
            {
                pick = AddressRef.From(cands[QuestEngine.Rng.Next(cands.Count)].a);
            }
        }

        if (!pick.IsValid) return default;

        // `AsBuilding` swaps the picked address for its building. If the building is invalid, the
        // role fails even though an address was found.
        if (r.AsBuilding)
        {
            var b = pick.Building;
            return b.IsValid
                ? new QuestPlace(QuestPlaceKind.Building, b.Id, default)
                : default;
        }
        return new QuestPlace(QuestPlaceKind.Address, pick.Id, default);
    }

    /// <summary>
    /// Lock each question's option set (correct + random others), stored as plain ids
    /// in the goal's DTO together with the index of the correct option.
    /// </summary>
    internal static void PrepareQuestions(QuestRun run, QuestGoal g, GoalDto gd)
    {
        // Rebuilds both lists from scratch, so calling this again replaces the locked options.
        gd.Q = new List<List<int>>();
        gd.C = new List<int>();

        foreach (var qq in g.Questions)
        {
            var opts = new List<int>();
            int correctId;

            switch (qq.Kind)
            {
                case QuestQuestion.QuestionKind.Who:
                {
                    correctId = run.Citizen(qq.Role).Id;
                    opts.Add(correctId);
                    // decoys first from other roles' people, then from the whole city
                    foreach (var kv in run.D.L)
                        if (opts.Count <= qq.Decoys && kv.Value.K == 1 && !opts.Contains(kv.Value.I)) opts.Add(kv.Value.I);
                    var pool = Sod.World.Citizens;
                    // At most 200 random draws are made, and duplicates are rejected, so a small
                    // city can leave fewer decoys than asked for.
                    for (int tries = 0; opts.Count <= qq.Decoys && tries < 200 && pool.Count > 0; tries++)
                    {
                        var c = pool[QuestEngine.Rng.Next(pool.Count)];
                        if (c != null && !c.isPlayer && !Sod.Session.IsPlayer(c) && !opts.Contains(c.humanID)) opts.Add(c.humanID);
                    }
                    break;
                }
                case QuestQuestion.QuestionKind.Where:
                {
                    var place = run.Place(qq.Role);
                    correctId = place.Id;
                    opts.Add(correctId);
                    // Decoys match the kind of the correct answer, so a building answer gets
                    // building decoys and an address answer gets address decoys.
                    if (place.Kind == QuestPlaceKind.Building)
                    {
                        var all = Sod.World.Buildings;
                        for (int tries = 0; opts.Count <= qq.Decoys && tries < 200 && all.Count > 0; tries++)
                        {
                            var b = BuildingRef.From(all[QuestEngine.Rng.Next(all.Count)]);
                            if (b.IsValid && !opts.Contains(b.Id)) opts.Add(b.Id);
                        }
                    }
                    else
                    {
                        var all = Sod.World.Addresses;
                        // Address decoys are limited to businesses and residences that are not
                        // lobbies or outside, with up to 400 draws.
                        for (int tries = 0; opts.Count <= qq.Decoys && tries < 400 && all.Count > 0; tries++)
                        {
                            var a = all[QuestEngine.Rng.Next(all.Count)];
                            if (a == null || a.isLobby || a.isOutside || a.isOutsideAddress) continue;
                            if (a.company == null && a.residence == null) continue;
                            if (!opts.Contains(a.id)) opts.Add(a.id);
                        }
                    }
                    break;
                }
                default:
                    // Authored options are stored as their indexes 0 to `Length` - 1, and
                    // `Correct` is an index into them.
                    for (int i = 0; i < qq.Options.Length; i++) opts.Add(i);
                    correctId = qq.Correct;
                    break;
            }

            // shuffle; the order is locked here
            for (int i = opts.Count - 1; i > 0; i--)
            {
                // This is a Fisher–Yates shuffle: `j` is drawn from 0 to `i` inclusive, so every
                // ordering is equally likely.
                int j = QuestEngine.Rng.Next(i + 1);
                (opts[i], opts[j]) = (opts[j], opts[i]);
            }

            gd.Q.Add(opts);
            // The correct answer's position after the shuffle. It is -1 if the correct id never
            // entered the list, for example when `Correct` is outside the authored option range.
            gd.C.Add(opts.IndexOf(correctId));
        }
    }
}
