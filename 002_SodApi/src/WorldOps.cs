/*
 * Carries out world writes and lookups: door state, room lights, weather, spawning and deleting
 * interactables, and searches for nodes, items and citizens. Each write goes through a Guarded
 * method. It first calls Writable, then runs the native change inside a try whose exceptions go to
 * WorldGuard.Fail, and then notifies LightSync, WeatherSync or CoopWorld. Native methods picked by
 * parameter name are resolved lazily through Sod.Reflect and kept in static fields shared by every
 * call. The Apply and CreateWorld helpers do no preflight and send nothing, and most reads return
 * an empty result when a singleton or collection they need is null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace SodApi;

/// <summary>
/// Every native write behind <see cref="World"/>. One file so the shared
/// preflight (<see cref="Writable"/>) and native-variant cache (<see
/// cref="SetMainLightsMethod"/>) stay near the calls that use them.
/// </summary>
internal static class WorldOps
{
    internal const float MaxSearchRadius = 20f;

    /// <summary>
    /// Each cache is filled by ??= on first read. A null lookup result is not remembered, so a
    /// missing method is looked up again on every access.
    /// </summary>
    private static MethodInfo? _setMainLights;
    private static MethodInfo? SetMainLightsMethod =>
        _setMainLights ??= Sod.Reflect.Method(typeof(NewRoom), nameof(NewRoom.SetMainLights), "newVal");

    private static MethodInfo? _setWeather;
    private static MethodInfo? SetWeatherMethod =>
        _setWeather ??= Sod.Reflect.Method(typeof(SessionData), nameof(SessionData.SetWeather), "newRain");

    private static MethodInfo? _createWorld;
    private static MethodInfo? CreateWorldMethod =>
        _createWorld ??= Sod.Reflect.Method(
            typeof(InteractableCreator), nameof(InteractableCreator.CreateWorldInteractable), "preset", "worldPos");

    // ---- preflight ------------------------------------------------------------------

    /// <summary>
    /// Guard for every world write: it must run on the main thread, with the world
    /// ready, and — in co-op — on the authority. Rate-limited diagnostics keep a mod
    /// that hammers a missing precondition from spamming the log.
    /// </summary>
    internal static bool Writable(ModContext? mod, string what, bool hostOnly = true)
    {
        // A null mod is logged under ModRegistry.Unknown so its warnings still have an owner.
        mod ??= ModRegistry.Unknown;
        if (!MainThreadQueue.IsMain)
        {
            // The Once key is the check's prefix plus the operation name, for example
            // "offmain:Sod.World.SetWeather", so each operation warns once per failed check rather
            // than once per call.
            mod.Log.Once("offmain:" + what,
                $"{what} must be called on the main thread; the call was ignored.", LogLevel.Warning);
            return false;
        }
        if (!GameState.WorldReady)
        {
            mod.Log.Once("notready:" + what,
                $"{what} was called before the world was ready; the call was ignored. Use Sod.Game.WhenWorldReady.",
                LogLevel.Warning);
            return false;
        }
        // This is tested after the thread and readiness checks, so a client calling too early gets
        // the not-ready warning rather than the host-only one.
        if (hostOnly && !Sod.Session.IsAuthority)
        {
            mod.Log.Once("hostonly:" + what,
                $"{what} is host-authoritative in co-op; the call was ignored on this client.", LogLevel.Warning);
            return false;
        }
        // Once every local check has passed, the result of SharedWrites.Allow is returned as is.
        return SharedWrites.Allow(mod, what);
    }

    // ---- doors ----------------------------------------------------------------------

    internal static bool SetDoorOpenGuarded(ModContext? mod, DoorRef door, bool open, bool instant, string what)
    {
        // Doors pass hostOnly: false, so clients pass the authority check too.
        if (!Writable(mod, what, hostOnly: false)) return false;
        // An exception from the native call becomes a false result through WorldGuard.Fail instead
        // of reaching the mod.
        try { return SetDoorOpen(door.Id, open, instant); }
        catch (Exception e) { return WorldGuard.Fail(e, false, what); }
    }

    internal static bool SetDoorLockedGuarded(ModContext? mod, DoorRef door, bool locked, string what)
    {
        if (!Writable(mod, what, hostOnly: false)) return false;
        try { return SetDoorLocked(door.Id, locked); }
        catch (Exception e) { return WorldGuard.Fail(e, false, what); }
    }

    private static bool SetDoorOpen(int id, bool open, bool instant)
    {
        // An id with no native door returns false without touching anything.
        NewDoor? door = Lookup.DoorById(id);
        if (door == null) return false;
        // The bool becomes 1f or 0f for the native call. The method returns true without reading
        // the door back, unlike SetDoorLocked.
        door.SetOpen(open ? 1f : 0f, null, instant, 1f);
        return true;
    }

    // Refused doors keep their state — the read-back returns the truth,
    // which is what scripts branch on.
    private static bool SetDoorLocked(int id, bool locked)
    {
        NewDoor? door = Lookup.DoorById(id);
        if (door == null) return false;
        door.SetLocked(locked, null, true);
        return door.isLocked == locked;
    }

    // ---- lights ---------------------------------------------------------------------

    internal static bool SetLightsGuarded(ModContext? mod, RoomRef room, bool on, string what)
    {
        // Lights also pass hostOnly: false.
        if (!Writable(mod, what, hostOnly: false)) return false;
        try
        {
            // A missing room or an unresolved SetMainLights returns false, and nothing is sent.
            if (!ApplyLights(room.Id, on, instant: false)) return false;
        }
        catch (Exception e)
        {
            return WorldGuard.Fail(e, false, what);
        }
        // The send sits outside the try and after the apply, so a failed or throwing apply never
        // reaches LightSync.
        LightSync.Send(room.Id, on);
        return true;
    }

    /// <summary>
    /// No preflight and no send happen here, and instant passes straight through to the native
    /// forceInstant.
    /// </summary>
    internal static bool ApplyLights(int roomId, bool on, bool instant)
    {
        NewRoom? room = Lookup.RoomById(roomId);
        MethodInfo? method = SetMainLightsMethod;
        if (room == null || method == null) return false;
        // Arguments are given by native parameter name, with debug tagged "SodApi" and forceUpdate
        // always true.
        Sod.Reflect.Invoke(room, method, new { newVal = on, debug = "SodApi", forceInstant = instant, forceUpdate = true });
        return true;
    }

    // ---- weather --------------------------------------------------------------------

    internal static WeatherState ReadWeather(bool target)
    {
        // Off the main thread or with no session, the default WeatherState is returned.
        if (!MainThreadQueue.IsMain) return default;
        SessionData? session = SessionData.Instance;
        if (session == null) return default;
        // When target is true the desired* fields are read, otherwise the current* fields, in the
        // order rain, wind, snow, lightning, fog.
        return target
            ? new WeatherState(session.desiredRain, session.desiredWind, session.desiredSnow,
                session.desiredLightning, session.desiredFog)
            : new WeatherState(session.currentRain, session.currentWind, session.currentSnow,
                session.currentLightning, session.currentFog);
    }

    internal static float ReadWetness()
    {
        // This returns 0 off the main thread or without a session, which looks the same as a dry
        // city.
        if (!MainThreadQueue.IsMain) return 0f;
        SessionData? session = SessionData.Instance;
        return session != null ? session.cityWetness : 0f;
    }

    internal static bool SetWeatherGuarded(ModContext? mod, WeatherState w, bool instant, float speed)
    {
        // Weather passes hostOnly: true, unlike doors and lights, so clients are refused.
        if (!Writable(mod, "Sod.World.SetWeather", hostOnly: true)) return false;
        try
        {
            if (!ApplyWeather(w, instant, speed)) return false;
        }
        catch (Exception e)
        {
            return WorldGuard.Fail(e, false, "Sod.World.SetWeather");
        }
        // This is reached only when ApplyWeather returned true without throwing.
        WeatherSync.Send(w, instant, speed);
        return true;
    }

    internal static bool ApplyWeather(WeatherState w, bool instant, float speed)
    {
        SessionData? session = SessionData.Instance;
        MethodInfo? method = SetWeatherMethod;
        if (session == null || method == null) return false;
        // The five WeatherState fields plus speed and instant are passed by native parameter name.
        Sod.Reflect.Invoke(session, method, new { newRain = w.Rain, newWind = w.Wind, newSnow = w.Snow, newLightning = w.Lightning, newFog = w.Fog, transitionSpeed = speed, instant });
        return true;
    }

    // ---- spawning -------------------------------------------------------------------

    internal static InteractableRef SpawnGuarded(ModContext? mod, InteractablePreset? preset, string presetName,
        Vector3 position, Quaternion? rotation, CitizenRef owner)
    {
        // Refused calls return the default InteractableRef.
        if (!Writable(mod, "Sod.World.Spawn", hostOnly: true)) return default;
        try
        {
            // The name is looked up only when no preset object was passed.
            preset ??= PresetIndex.Interactable(presetName);
            if (preset is null)
            {
                (mod ?? ModRegistry.Unknown).Log.Once("spawn-preset:" + presetName,
                    $"Sod.World.Spawn: there is no interactable preset named '{presetName}'.", LogLevel.Warning);
                return default;
            }
            // A null rotation spawns the object with zero Euler angles.
            Vector3 euler = rotation?.eulerAngles ?? Vector3.zero;
            // A remote player's ref maps to no owner; a local player or any non-player maps to its
            // native Human.
            Human? ownerHuman = owner.IsPlayer ? owner.Player.IsLocal ? owner.Native : null : owner.Native;
            Interactable? made = CreateWorld(preset, ownerHuman, position, euler);
            // CoopWorld is told about the result before the ref is built from it.
            CoopWorld.Spawned(made);
            return InteractableRef.From(made);
        }
        catch (Exception e)
        {
            return WorldGuard.Fail<InteractableRef>(e, default, "Sod.World.Spawn");
        }
    }

    internal static bool DespawnGuarded(ModContext? mod, InteractableRef item)
    {
        if (!Writable(mod, "Sod.World.Despawn", hostOnly: true)) return false;
        try
        {
            Interactable? native = item.Native;
            // A ref with no native object returns false, and CoopWorld hears nothing.
            if (native is null) return false;
            // The id is read before SafeDelete so CoopWorld can still be told which object went
            // away.
            int wid = native.id;
            native.SafeDelete(true);
            CoopWorld.Destroyed(wid);
            return true;
        }
        catch (Exception e)
        {
            return WorldGuard.Fail(e, false, "Sod.World.Despawn");
        }
    }

    internal static Interactable? CreateWorld(InteractablePreset preset, Human? owner, Vector3 position, Vector3 euler)
    {
        InteractableCreator? creator = InteractableCreator.Instance;
        MethodInfo? method = CreateWorldMethod;
        // A missing creator singleton, unresolved method or null preset yields null.
        if (creator == null || method == null || preset is null) return null;
        object? il = Sod.Reflect.Invoke(creator, method, new { preset, owner, worldPos = position, worldEuler = euler, loadGUID = "" });
        // The reflected result is accepted either as an Interactable directly or as an Il2Cpp
        // object cast with TryCast; anything else yields null.
        return il is Interactable direct
            ? direct
            : il is Il2CppObjectBase boxed ? boxed.TryCast<Interactable>() : null;
    }

    // ---- navigation / occupancy -----------------------------------------------------

    /// <summary>
    /// The node a world-space point falls on: the natively mapped node at the
    /// converted coordinate, or the nearest mapped neighbour on its floor. Null off
    /// the map.
    /// </summary>
    internal static NewNode? NodeAt(Vector3 pos)
    {
        if (!MainThreadQueue.IsMain) return null;
        CityData? city = CityData.Instance;
        PathFinder? pf = PathFinder.Instance;
        if (city == null || pf == null) return null;
        Il2CppSystem.Collections.Generic.Dictionary<Vector3, NewNode>? map = pf.nodeMap;
        if (map is null) return null;
        // The world point is converted to integer node coordinates, which key the node map as a
        // Vector3.
        Vector3Int ip = city.RealPosToNodeInt(pos);
        if (map.TryGetValue(new Vector3(ip.x, ip.y, ip.z), out NewNode? exact) && exact is not null)
            return exact;
        // One ring around the converted cell on the same floor.
        NewNode? best = null;
        float bestD = float.MaxValue;
        for (int dx = -1; dx <= 1; dx++)
        for (int dy = -1; dy <= 1; dy++)
        {
            if (dx == 0 && dy == 0) continue;
            if (!map.TryGetValue(new Vector3(ip.x + dx, ip.y + dy, ip.z), out NewNode? nb)
                || nb is null) continue;
            Vector3 d = nb.position - pos;
            // Neighbours are ranked by horizontal world distance only (x and z), so height
            // differences do not count.
            float sq = d.x * d.x + d.z * d.z;
            // The strict comparison keeps the earlier neighbour on a tie.
            if (sq >= bestD) continue;
            bestD = sq;
            best = nb;
        }
        return best;
    }

    /// <summary>
    /// Furniture and loose items in a room, deduped: those on the room's nodes
    /// plus the room's world objects.
    /// </summary>
    internal static List<Interactable> InteractablesIn(NewRoom? room, List<Interactable>? into = null,
        HashSet<nint>? seen = null)
    {
        // Results are appended, so a caller's list keeps its existing entries, and a null room
        // returns it unchanged.
        into ??= new List<Interactable>();
        if (room == null) return into;
        // seen holds native pointers, so an object reached through two nodes, or through a node
        // and worldObjects, is added once. Sharing one set across calls dedupes across rooms.
        seen ??= new HashSet<nint>();
        Il2CppSystem.Collections.Generic.HashSet<NewNode>? nodes = room.nodes;
        if (nodes is not null)
        {
            foreach (NewNode? node in nodes)
            {
                Il2CppSystem.Collections.Generic.List<Interactable>? list = node?.interactables;
                if (list is null) continue;
                int count = list.Count;
                for (int i = 0; i < count; i++)
                {
                    Interactable? it = list[i];
                    if (it is null || !seen.Add(it.Pointer)) continue;
                    into.Add(it);
                }
            }
        }
        // World objects are scanned after the nodes with the same seen set.
        Il2CppSystem.Collections.Generic.HashSet<Interactable>? setIt = room.worldObjects;
        if (setIt is not null)
            foreach (Interactable? it in setIt)
            {
                if (it is null || !seen.Add(it.Pointer)) continue;
                into.Add(it);
            }
        return into;
    }

    internal static List<Interactable> InteractablesIn(NewGameLocation loc)
    {
        var all = new List<Interactable>();
        // A null location or a missing room list gives an empty list.
        Il2CppSystem.Collections.Generic.List<NewRoom>? list = loc != null ? loc.rooms : null;
        if (list is null) return all;
        var seen = new HashSet<nint>();
        // One list and one seen set span all rooms, so an object listed in two rooms appears once.
        for (int i = 0; i < list.Count; i++)
            InteractablesIn(list[i], all, seen);
        return all;
    }

    /// <summary>
    /// Every placed interactable of this preset anywhere in the city, taken from the
    /// city's interactable directory into a new list, so a mod loop that removes
    /// items mid-iteration stays safe.
    /// </summary>
    internal static List<Interactable> FindInCity(InteractablePreset preset)
    {
        var all = new List<Interactable>();
        CityData? city = CityData.Instance;
        Il2CppSystem.Collections.Generic.List<Interactable>? dir =
            city != null ? city.interactableDirectory : null;
        // A null preset or missing directory gives an empty list.
        if (dir is null || preset is null) return all;
        // Presets match only when they are the same native object, compared by pointer.
        nint want = preset.Pointer;
        int count = dir.Count;
        for (int i = 0; i < count; i++)
        {
            Interactable? it = dir[i];
            if (it is null || it.preset is not { } p || p.Pointer != want) continue;
            all.Add(it);
        }
        return all;
    }

    /// <summary>
    /// The placed interactable nearest a point within <paramref name="maxDistance"/>, of one
    /// preset when given (matched by native pointer); null when none is that close.
    /// </summary>
    internal static Interactable? Nearest(Vector3 pos, float maxDistance, InteractablePreset? preset)
    {
        CityData? city = CityData.Instance;
        Il2CppSystem.Collections.Generic.List<Interactable>? dir =
            city != null ? city.interactableDirectory : null;
        if (dir is null) return null;
        // Squared distances avoid a square root. For example, maxDistance 3 gives a bound of 9, so
        // an item 2.5 away (6.25) qualifies.
        float bestSq = maxDistance * maxDistance;
        Interactable? best = null;
        int count = dir.Count;
        for (int i = 0; i < count; i++)
        {
            Interactable? it = dir[i];
            if (it is null || (preset is not null && (it.preset is not { } p || p.Pointer != preset.Pointer))) continue;
            Vector3 d = it.wPos - pos;
            float sq = d.x * d.x + d.y * d.y + d.z * d.z;
            // The > test lets an item exactly at maxDistance qualify, and a later item at the same
            // distance replaces the earlier one.
            if (sq > bestSq) continue;
            bestSq = sq;
            best = it;
        }
        return best;
    }

    internal static List<Interactable> Filter(List<Interactable> items, InteractablePreset? preset)
    {
        // With no preset a new empty list is returned and items is left as is. Otherwise items
        // itself is pruned in place and returned.
        if (preset is null) return new List<Interactable>();
        nint want = preset.Pointer;
        items.RemoveAll(it => it.preset is not { } p || p.Pointer != want);
        return items;
    }

    /// <summary>
    /// The room's current occupant set as citizens. <paramref name="includeDead"/>
    /// keeps the dead.
    /// </summary>
    internal static List<Human> Occupants(NewRoom? room, bool includeDead)
    {
        var all = new List<Human>();
        Il2CppSystem.Collections.Generic.HashSet<Actor>? set = room != null ? room.currentOccupants : null;
        if (set is null) return all;
        // Each actor goes through AddHuman, which drops players and, unless includeDead is set,
        // the dead.
        foreach (Actor? a in set)
            AddHuman(all, a, includeDead);
        return all;
    }

    internal static List<Human> Occupants(NewGameLocation? loc, bool includeDead)
    {
        var all = new List<Human>();
        Il2CppSystem.Collections.Generic.List<Actor>? list = loc != null ? loc.currentOccupants : null;
        if (list is null) return all;
        int count = list.Count;
        for (int i = 0; i < count; i++)
            AddHuman(all, list[i], includeDead);
        return all;
    }

    /// <summary>
    /// Every citizen whose <c>currentBuilding</c> is this building.
    /// </summary>
    internal static List<Human> Occupants(NewBuilding? building, bool includeDead)
    {
        var all = new List<Human>();
        if (building == null) return all;
        nint want = building.Pointer;
        // Every cached citizen is scanned, and currentBuilding is compared by native pointer.
        foreach (Citizen? c in WorldCache.Citizens)
        {
            if (c == null) continue;
            if (!includeDead && c.isDead) continue;
            NewBuilding cb = c.currentBuilding;
            if (cb != null && cb.Pointer == want)
                all.Add(c);
        }
        return all;
    }

    private static void AddHuman(List<Human> into, Actor? a, bool includeDead)
    {
        if (a == null || a.isPlayer) return;
        var h = a.TryCast<Human>();
        // Besides actors flagged isPlayer, any Human the session counts as a player is dropped
        // here.
        if (h == null || (!includeDead && h.isDead) || Sod.Session.IsPlayer(h)) return;
        into.Add(h);
    }

    /// <summary>
    /// The nearest citizen by world distance, within <paramref name="maxDistance"/>.
    /// </summary>
    internal static Human? NearestCitizen(Vector3 pos, float maxDistance, bool includeDead)
    {
        // An infinite maxDistance starts the bound at float.MaxValue; otherwise the distance is
        // squared, so 10 gives 100.
        float bestSq = float.IsPositiveInfinity(maxDistance) ? float.MaxValue : maxDistance * maxDistance;
        Human? best = null;
        foreach (Citizen? c in WorldCache.Citizens)
        {
            if (c == null) continue;
            if (!includeDead && c.isDead) continue;
            Vector3 d = c.transform.position - pos;
            float sq = d.x * d.x + d.y * d.y + d.z * d.z;
            // As in Nearest, a tie goes to the later citizen.
            if (sq > bestSq) continue;
            bestSq = sq;
            best = c;
        }
        return best;
    }

    /// <summary>
    /// A walkable node a scripted walk can use: not an obstacle, never blocked, and
    /// carrying a walking space.
    /// </summary>
    internal static bool Usable(NewNode? n)
        => n is not null && n.defaultSpace is not null && !n.isObstacle && !n.noAccess && !n.isInaccessable;

    /// <summary>
    /// The usable, accessible node nearest a room's middle point — the natural
    /// indoor stand point. Null when the room has no such node.
    /// </summary>
    internal static NewNode? CenterNode(NewRoom? room)
    {
        Il2CppSystem.Collections.Generic.HashSet<NewNode>? set = room != null ? room.nodes : null;
        if (set is null) return null;
        // room is non-null here because a null room already returned above.
        Vector3 mid = room!.middleRoomPosition;
        NewNode? best = null;
        float bestSq = float.MaxValue;
        foreach (NewNode? n in set)
        {
            // Unusable nodes are skipped, so a room with no usable node returns null.
            if (!Usable(n)) continue;
            Vector3 d = n!.position - mid;
            float sq = d.x * d.x + d.y * d.y + d.z * d.z;
            // The strict comparison keeps the first of equally near nodes, unlike Nearest.
            if (sq >= bestSq) continue;
            bestSq = sq;
            best = n;
        }
        return best;
    }

    /// <summary>
    /// The node just outside a building's main entrance — where a citizen stands
    /// before the door, or walks to in order to go in. Null when the building has no
    /// entrance.
    /// </summary>
    internal static NewNode? EntranceNode(NewBuilding? b)
    {
        NewWall? wall = b != null ? b.mainEntrance : null;
        // Either end of the wall pair may carry the node on the street.
        if (wall is null || wall.otherWall is null) return null;
        NewNode? n1 = wall.node;
        NewNode? n2 = wall.otherWall.node;
        // If one side's node is missing, the other is returned when usable; with both missing the
        // result is null.
        if (n1 is null || n2 is null) return Usable(n1) ? n1 : Usable(n2) ? n2 : null;
        // With both nodes present, n1 is taken only when it is outside, otherwise n2. The chosen
        // node is returned only if usable, with no fallback to the other.
        NewNode preferred = n1.isOutside ? n1 : n2;
        return Usable(preferred) ? preferred : null;
    }
}
