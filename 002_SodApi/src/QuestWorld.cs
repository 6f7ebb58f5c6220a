/*
 * Links quest runs to the live game world: it issues go-to orders, picks spawn spots and anchor
 * points inside quest places, resolves item roles to interactables, counts, takes and gives
 * inventory items, and spawns or removes items recorded on a run. The DTO classes hold a run's
 * data in plain serialisable types. SpawnInto takes a position from SpotIn, spawns the item, then
 * records it in the run's Sp list and, for a named role, in its L map, and marks the run Dirty.
 * LocalItem and IsRoleItem later match items against those L entries, and RemoveSpawned walks the
 * Sp list to delete them. Most world lookups sit in try blocks that fall back to null, zero, a
 * default reference or a logged warning.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace SodApi
{
    /// <summary>Plain serialisation state for a run (no IL2CPP types).</summary>
    internal sealed class RunDto
    {
        public string I { get; set; }
        public string Q { get; set; }
        public byte S { get; set; }
        public string G { get; set; }
        public int N { get; set; }
        public ushort A { get; set; }
        public ushort O { get; set; }
        public ushort F { get; set; }
        public long T { get; set; }
        public long E { get; set; }
        public long D { get; set; }
        public string C { get; set; }
        public string R { get; set; }
        /// <summary>
        /// These collections start as empty instances, so a RunDto built in code can be added to at
        /// once without a null check.
        /// </summary>
        public Dictionary<string, RoleDto> L { get; set; } = new Dictionary<string, RoleDto>();
        public List<GoalDto> Gs { get; set; } = new List<GoalDto>();
        public Dictionary<string, string> V { get; set; } = new Dictionary<string, string>();
        public List<SpawnDto> Sp { get; set; } = new List<SpawnDto>();
        public List<UnlockDto> U { get; set; } = new List<UnlockDto>();
        public int Rt { get; set; }
        public bool Il { get; set; }
    }

    internal sealed class StatDto
    {
        public string Q { get; set; }
        public int C { get; set; }
        public int F { get; set; }
        public long L { get; set; }
        public long X { get; set; }
    }

    internal sealed class EvDto
    {
        public byte K { get; set; }
        public string G { get; set; }
        public ushort B { get; set; }
        public string X { get; set; }
        public int I { get; set; } = -1;
    }

    internal sealed class RewardDto
    {
        public int M { get; set; }
        public int L { get; set; }
        public int C { get; set; }
        public bool It { get; set; }
    }

    internal sealed class QuestMsg
    {
        public byte O { get; set; }
        public string I { get; set; }
        public string Q { get; set; }
        public ushort P { get; set; }
        public int H { get; set; }
        public int N { get; set; }
        public int G { get; set; }
        public string X { get; set; }
        public List<int> A { get; set; }
        public RunDto R { get; set; }
        public List<RunDto> L { get; set; }
        public List<StatDto> St { get; set; }
        public List<EvDto> Ev { get; set; }
        public RewardDto W { get; set; }
        public Dictionary<string, int> Cn { get; set; }
    }

    internal sealed class QuestSaveDto
    {
        public int V { get; set; } = 1;
        public List<RunDto> Runs { get; set; } = new List<RunDto>();
        public List<StatDto> Stats { get; set; } = new List<StatDto>();
        public int Next { get; set; }
    }

    /// <summary>
    /// World integration for quests. Failures in the world lookups become a default value or a
    /// warning, never an exception escaping to the caller.
    /// </summary>
    internal static class QuestWorld
    {
        // ----- orders ------------------------------------------------------------------------

        internal static CitizenOrder Order(ModContext mod, CitizenRef c, AddressRef a, CitizenOrderOptions o)
        {
            // Both overloads build the same GoTo request and differ only in the target: here the
            // address id goes under WhereAddress, in the other the building id under
            // WhereBuilding; CitizenRef.None fills the citizen argument.
            return OrderEngine.Issue(mod, OrderRequest.Of(CitizenOrderKind.GoTo, c, o).At(OrderRequest.WhereAddress, a.Id), CitizenRef.None, "Quest GoTo");
        }

        internal static CitizenOrder Order(ModContext mod, CitizenRef c, BuildingRef b, CitizenOrderOptions o)
        {
            return OrderEngine.Issue(mod, OrderRequest.Of(CitizenOrderKind.GoTo, c, o).At(OrderRequest.WhereBuilding, b.Id), CitizenRef.None, "Quest GoTo");
        }

        /// <summary>A floor position inside a place, or none when there is no usable room.</summary>
        internal static Vector3? SpotIn(QuestPlace place, System.Random rng)
        {
            try
            {
                // A building gives its entrance node's position directly, with no random choice
                // and no lift; only an address goes through the room search below.
                if (place.Kind == QuestPlaceKind.Building)
                {
                    NewNode node = WorldOps.EntranceNode(place.Building.Native);
                    return node == null ? (Vector3?)null : node.position;
                }

                NewAddress address = place.Address.Native;
                Il2CppSystem.Collections.Generic.List<NewRoom> rooms = address != null ? address.rooms : null;
                if (rooms == null || rooms.Count == 0) return null;

                // Starting at a random room and wrapping with the modulo visits each room exactly
                // once; with 4 rooms and first = 2 the order is 2, 3, 0, 1.
                int first = rng.Next(rooms.Count);
                for (int i = 0; i < rooms.Count; i++)
                {
                    NewRoom room = rooms[(first + i) % rooms.Count];
                    Il2CppSystem.Collections.Generic.HashSet<NewNode> nodes = room != null ? room.nodes : null;
                    if (nodes == null) continue;

                    // Only usable nodes are kept; a room with none, or with a null node set, moves
                    // the search on to the next room.
                    List<NewNode> free = new List<NewNode>();
                    Il2CppSystem.Collections.Generic.HashSet<NewNode>.Enumerator e = nodes.GetEnumerator();
                    while (e.MoveNext())
                    {
                        NewNode node = e.Current;
                        if (WorldOps.Usable(node)) free.Add(node);
                    }
                    if (free.Count == 0) continue;

                    Vector3 at = free[rng.Next(free.Count)].position;
                    // Nodes sit on the floor: lift slightly so an item is not buried in it.
                    return new Vector3(at.x, at.y + 0.05f, at.z);
                }
            }
            catch { }
            // Reached when a lookup throws (for example a null building or address) or when no
            // room had a usable node.
            return null;
        }

        /// <summary>Any point inside an address: the middle of its first room.</summary>
        internal static Vector3 RoughAnchor(NewAddress a)
        {
            try
            {
                Il2CppSystem.Collections.Generic.List<NewRoom> rooms = a != null ? a.rooms : null;
                // Only the first room is looked at; a null address, an empty room list or a null
                // first room all give Vector3.zero.
                if (rooms != null && rooms.Count > 0 && rooms[0] != null) return rooms[0].middleRoomPosition;
            }
            catch { }
            return Vector3.zero;
        }

        internal static Vector3 Anchor(QuestPlace place)
        {
            try
            {
                if (place.Kind == QuestPlaceKind.Building)
                {
                    NewNode node = WorldOps.EntranceNode(place.Building.Native);
                    return node != null ? node.position : Vector3.zero;
                }

                NewAddress address = place.Address.Native;
                Il2CppSystem.Collections.Generic.List<NewRoom> rooms = address != null ? address.rooms : null;
                // There is no random choice here: rooms are tried in list order and the first one
                // with a centre node wins. An empty room list skips the loop and ends in
                // RoughAnchor, which then also returns zero.
                if (rooms == null) return Vector3.zero;
                foreach (NewRoom room in rooms)
                {
                    NewNode node = WorldOps.CenterNode(room);
                    if (node != null) return node.position;
                }
                // No room had a centre node, so the first room's middle position is used instead.
                return RoughAnchor(address);
            }
            catch { return Vector3.zero; }
        }

        internal static Vector3 PlayerPosition(PlayerRef p)
        {
            // The local player's position comes from Sod.Player; any other player is read from its
            // native Human, and a missing one gives Vector3.zero.
            if (p.IsLocal)
            {
                return Sod.Player.Position;
            }
            Human h = p.Native;
            return h != null ? h.Position() : Vector3.zero;
        }

        internal static float Dist(Vector3 a, Vector3 b)
        {
            return QuestCitizenCandidate.Dist(a, b);
        }

        // ----- roles -------------------------------------------------------------------------

        /// <summary>
        /// Resolves an item role to a live interactable: its own id first (on the authority),
        /// then its position and preset, then the player's inventory.
        /// </summary>
        internal static InteractableRef LocalItem(QuestRun run, string role)
        {
            // Off the main thread, or before the world is ready, nothing is looked up and the
            // default reference is returned.
            if (!MainThreadQueue.IsMain || !GameState.WorldReady) return default(InteractableRef);

            RoleDto dto;
            // A missing role, or a role entry whose K is not 3, gives the default reference.
            if (!run.D.L.TryGetValue(role, out dto) || dto.K != 3) return default(InteractableRef);

            try
            {
                // The id is looked up only on the authority; a client goes straight to the
                // position-and-preset match.
                if (Sod.Session.IsAuthority && dto.I != 0)
                {
                    InteractableRef byId = new InteractableRef(dto.I);
                    if (byId.IsLoaded) return byId;
                }

                if (dto.I != 0 && !string.IsNullOrEmpty(dto.S))
                {
                    InteractableRef near = Sod.World.InteractableAt(new Vector3(dto.X, dto.Y, dto.Z), dto.S, 1.0f);
                    if (near.IsValid) return near;
                }

                // Last resort: the first inventory entry whose preset matches, compared without
                // case, whatever its id or position.
                if (!string.IsNullOrEmpty(dto.S))
                {
                    foreach (InventoryItem inv in Sod.Player.Inventory)
                    {
                        InteractableRef item = inv.Item;
                        if (string.Equals(item.PresetName, dto.S, System.StringComparison.OrdinalIgnoreCase)) return inv.Item;
                    }
                }
            }
            catch { }
            return default(InteractableRef);
        }

        /// <summary>Does this interactable answer for the role?</summary>
        internal static bool IsRoleItem(QuestRun run, string role, Interactable target)
        {
            RoleDto dto;
            if (target == null || !run.D.L.TryGetValue(role, out dto) || dto.K != 3) return false;

            try
            {
                // On the authority a matching id alone is enough; everywhere else the preset has
                // to match first.
                if (dto.I != 0 && target.id == dto.I && Sod.Session.IsAuthority) return true;

                if (!string.Equals(Lookup.PresetNameOf(target), dto.S, System.StringComparison.OrdinalIgnoreCase)) return false;
                if (dto.I == 0) return true;
                // The tolerance is 1.5, wider than the 1.0 radius LocalItem searches with.
                return Dist(Lookup.InteractablePosition(target), new Vector3(dto.X, dto.Y, dto.Z)) <= 1.5f;
            }
            catch { return false; }
        }

        internal static int CountLocal(string preset)
        {
            if (string.IsNullOrEmpty(preset)) return 0;
            int n = 0;
            try
            {
                ModItem mine = ItemRegistry.Find(preset);
                // An item registered in ItemRegistry reports its own count; any other preset is
                // counted one per matching inventory entry.
                if (mine != null) return mine.CountInInventory;

                foreach (InventoryItem inv in Sod.Player.Inventory)
                {
                    if (string.Equals(inv.Item.PresetName, preset, System.StringComparison.OrdinalIgnoreCase)) n++;
                }
            }
            catch { }
            // If enumeration throws partway, the count gathered so far is returned.
            return n;
        }

        internal static void TakeLocal(string preset, int count)
        {
            // Unlike GiveLocal, a call made before the world is ready is dropped rather than
            // deferred.
            if (string.IsNullOrEmpty(preset) || count <= 0 || !GameState.WorldReady) return;
            try
            {
                ModItem mine = ItemRegistry.Find(preset);
                if (mine != null)
                {
                    mine.TakeFromInventory(count);
                    return;
                }

                // Deletes matching entries until count reaches zero; if fewer are held, all of
                // them go. With count 3 and two held, both are deleted and the loop ends.
                foreach (InventoryItem inv in Sod.Player.Inventory)
                {
                    if (count <= 0) break;
                    if (!string.Equals(inv.Item.PresetName, preset, System.StringComparison.OrdinalIgnoreCase)) continue;
                    Interactable it = inv.Native;
                    if (it == null) continue;
                    it.SafeDelete(true);
                    count--;
                }
            }
            catch (System.Exception e)
            {
                // Log.Once is keyed by preset, so repeated failures for the same preset warn only
                // once.
                Kit.Self?.Log.Once("quest-take:" + preset, "Quests: taking '" + preset + "' from the inventory failed: " + Guard.Unwrap(e).Message, LogLevel.Warning);
            }
        }

        internal static void GiveLocal(ModContext mod, string preset)
        {
            if (string.IsNullOrEmpty(preset)) return;
            if (!GameState.WorldReady)
            {
                // The same call is queued to run again once the world is ready, with the same mod
                // and preset.
                Sod.Game.WhenWorldReady(() => GiveLocal(mod, preset));
                return;
            }
            try
            {
                ModItem mine = ItemRegistry.Find(preset);
                if (mine != null) mine.Give();
                else PlayerImpl.GiveItem(mod ?? Kit.Self, preset);
            }
            catch (System.Exception e)
            {
                Kit.Self?.Log.Once("quest-give:" + preset, "Quests: giving '" + preset + "' failed: " + Guard.Unwrap(e).Message, LogLevel.Warning);
            }
        }

        internal static int WorldCopies(string preset)
        {
            try
            {
                InteractablePreset p = PresetIndex.Interactable(preset);
                if (p == null) return 0;
                int n = 0;
                foreach (Interactable it in WorldOps.FindInCity(p))
                {
                    // Copies held in an inventory are not counted; an unknown preset or any
                    // exception gives 0.
                    if (it.inInventory == null) n++;
                }
                return n;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Spawns the role's item at its place and records it for cleanup. When no item model is
        /// known, the given preset is spawned instead.
        /// </summary>
        internal static InteractableRef SpawnInto(QuestRun run, string role, ModItem item, string preset, QuestPlace place, bool stageOnly = false)
        {
            if (!place.IsValid)
            {
                run.Def?.Mod.Log.Warning($"Quest {run.Id}: cannot spawn '{item?.PresetName ?? preset}': the place is not resolved.");
                return default(InteractableRef);
            }
            // The spot comes from QuestEngine.Rng, so the room and node picked depend on that
            // generator's current position.
            Vector3? at = SpotIn(place, QuestEngine.Rng);
            if (at == null)
            {
                run.Def?.Mod.Log.Warning($"Quest {run.Id}: {place} has no free floor to spawn on.");
                return default(InteractableRef);
            }

            // With no definition on the run, Kit.Self owns the spawn.
            ModContext own = run.Def?.Mod ?? Kit.Self;
            InteractableRef made = item != null
                ? item.Spawn(at.Value)
                : WorldOps.SpawnGuarded(own, null, preset, at.Value, null, default(CitizenRef));
            if (!made.IsValid) return default(InteractableRef);

            // Every spawn is recorded, with an empty role name when role is null, so RemoveSpawned
            // can find it later.
            run.D.Sp.Add(new SpawnDto { R = role ?? "", I = made.Id, N = run.D.N, St = stageOnly });
            // Only a named role gets its entry replaced; the stored preset and spawn position are
            // what LocalItem and IsRoleItem later match against.
            if (role != null) run.D.L[role] = new RoleDto { K = 3, I = made.Id, S = item != null ? item.PresetName : preset, X = at.Value.x, Y = at.Value.y, Z = at.Value.z };
            run.Dirty = true;
            return made;
        }

        internal static InteractableRef CtxSpawn(QuestContext ctx, ModItem item, string preset, string place, bool stageOnly)
        {
            QuestRun run = ctx.R;
            // Only the authority with a definition spawns; with no role, the item is tracked only
            // in the spawn list.
            if (!Sod.Session.IsAuthority || run.Def == null) return default(InteractableRef);
            return SpawnInto(run, null, item, preset, run.Place(place), stageOnly);
        }

        internal static void RemoveSpawned(QuestRun run, System.Func<SpawnDto, bool> which)
        {
            // Walking backwards keeps RemoveAt from shifting the entries not yet visited.
            for (int i = run.D.Sp.Count - 1; i >= 0; i--)
            {
                SpawnDto s = run.D.Sp[i];
                if (!which(s)) continue;
                // The entry leaves the list before the Keep check, so a kept role's item stays in
                // the world but is no longer tracked by the run.
                run.D.Sp.RemoveAt(i);
                try
                {
                    RoleDef def = run.Def != null ? run.Def.RoleByName(s.R) : null;
                    if (def != null && def.Keep) continue;
                    Interactable it = new InteractableRef(s.I).Native;
                    // An item now in an inventory is left alone; a failure on one entry is
                    // swallowed so the remaining entries are still processed.
                    if (it != null && it.inInventory == null) it.SafeDelete(true);
                }
                catch { }
            }
        }
    }
}
