/*
 * Manages copies of a registered mod item in the game world: creating one and putting it in the
 * local player's hands, sending a give request to a remote player, spawning at a point or a room,
 * seeding a new city, and counting, finding or deleting copies. Give, Spawn and TakeFromInventory
 * first pass Ready, which refuses the call and logs once when any of its checks fails. A remote
 * give travels as a small JSON message on the kit channel, and the receiver's OnGive checks it
 * before calling the local Give. A copy belongs to the item when the native pointer of its preset
 * equals that of the item's GamePreset. Init has to run before remote gives can be received.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using SodApi.Net.Abstractions;
using UnityEngine;

namespace SodApi;

// <summary>Giving and finding copies of an item: creation, delivery to one player, and counts.</summary>
internal static class ItemActions
{
    /// <summary>
    /// N carries the item's preset name and To the receiving player's id; a receiver drops any
    /// message whose To is not its own local id.
    /// </summary>
    internal sealed class GiveWire { public string N { get; set; } public ushort To { get; set; } }
    internal const string GiveChannel = "sodapi.items.give";
    /// <summary>
    /// True only while TakeFromInventory is deleting, and read through Taking; being ThreadStatic,
    /// the flag is seen only on the thread that set it.
    /// </summary>
    [ThreadStatic] private static bool _taking;
    /// <summary>
    /// Resolved by reflection on the first Give; ??= retries the lookup on later calls while it is
    /// still null.
    /// </summary>
    private static MethodInfo _pickUp;
    /// <summary>
    /// Per sender id, the time its current window started and how many gives were accepted in it;
    /// used only by OnGive for senders that are not the host.
    /// </summary>
    private static readonly Dictionary<ushort, (double Start, int Count)> _giveRate = new();
    internal static bool Taking => _taking;

    internal static void Init()
    {
        // OnGive is the receiving end of Give(i, player).
        KitChannels.On(GiveChannel, OnGive, Kit.Self);
        NetService.AllowClientRelay(GiveChannel);
    }

    /// <summary>
    /// The checks run in order (main thread, world ready, item registered), and the first failure
    /// logs once under a key made of its cause and the call name. The registration key also
    /// includes the item id, so each unregistered item is logged separately.
    /// </summary>
    private static bool Ready(ModItem i, string what)
    {
        if (!MainThreadQueue.IsMain) { i.Mod.Log.Once("offmain:" + what, $"{what} must be called on the main thread; the call was ignored."); return false; }
        if (!GameState.WorldReady) { i.Mod.Log.Once("notready:" + what, $"{what} was called before the world was ready; the call was ignored. Use Sod.Game.WhenWorldReady."); return false; }
        if (i.Disposed || !i.IsRegistered) { i.Mod.Log.Once("notreg:" + what + i.Id, $"{what}: item '{i.Id}' is not part of the game (check the log for why it was not added); the call was ignored."); return false; }
        return true;
    }

    // Created at the local player's position and picked up through the game's own PickUpItem.
    internal static InteractableRef Give(ModItem i)
    {
        if (!Ready(i, $"{nameof(ModItem)}.{nameof(ModItem.Give)}")) return default;
        try
        {
            var player = Player.Instance; var controller = FirstPersonItemController.Instance;
            if (player == null || controller == null) return default;

            var interactable = WorldOps.CreateWorld(i.GamePreset, player, player.transform.position, Vector3.zero);
            if (interactable == null) return default;

            _pickUp ??= Sod.Reflect.Method(typeof(FirstPersonItemController), "PickUpItem", "pickUpThis");
            if (_pickUp != null) Sod.Reflect.Invoke(controller, _pickUp, new { pickUpThis = interactable });
            // A null inInventory means no pick-up happened, either because the method was not
            // found or because the game did not take the item, so the copy remains in the world at
            // the player's position.
            if (interactable.inInventory == null)
            {
                try { interactable.ForcePhysicsActive(); } catch { } // never leave an item with no body in the world
            }

            // Returned whether or not the copy ended up in the player's hands.
            return InteractableRef.From(interactable);
        }
        catch (Exception e) { i.Mod.Log.Warning($"{nameof(ModItem)}.{nameof(Give)} '{i.Id}' failed: {Guard.Unwrap(e).Message}"); return default; }
    }

    // A remote player gets the item's preset name over the kit channel and creates the copy on their own machine.
    internal static bool Give(ModItem i, PlayerRef player)
    {
        if (!player.IsValid) { i.Mod.Log.Once("give-none:" + i.Id, $"{nameof(ModItem)}.{nameof(ModItem.Give)}(player) was called with PlayerRef.None; the call was ignored."); return false; }
        // A local target skips the network, and the result is whether a copy was created.
        if (player.IsLocal) return Give(i).IsValid;
        if (!Sod.Session.IsMultiplayer || !SessionState.Contains(player.Id))
        { i.Mod.Log.Once("give-absent:" + player.Id, $"{nameof(ModItem)}.{nameof(ModItem.Give)}: player {player} is not in the session; the call was ignored."); return false; }
        try
        {
            var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                new GiveWire { N = i.PresetName, To = player.Id });
            // True means the message was sent, not that the other machine created the copy.
            return KitChannels.Send(GiveChannel, bytes, Target.Player, player.Id);
        }
        catch (Exception e) { i.Mod.Log.Warning($"{nameof(ModItem)}.{nameof(Give)} '{i.Id}' to {player} could not be sent: {Guard.Unwrap(e).Message}"); return false; }
    }

    private static void OnGive(PlayerRef from, byte[] data)
    {
        if (data == null || data.Length == 0) return;
        GiveWire wire;
        try { wire = System.Text.Json.JsonSerializer.Deserialize<GiveWire>(data); } catch { return; }
        // Anything without a name, with a name over 256 characters, or addressed to another player
        // is ignored.
        if (wire == null || string.IsNullOrEmpty(wire.N) || wire.N.Length > 256 || wire.To != SessionState.LocalId) return;
        // A non-host sender gets at most 10 gives per window of 10.0 on the Ticks.Now clock, and
        // the window starts at the first accepted give rather than sliding. Example: twelve gives
        // in quick succession give (now,1), then counts 2 to 10, and the eleventh and twelfth are
        // dropped until the window has passed.
        if (!from.IsHost)
        {
            var now = Ticks.Now;
            if (_giveRate.TryGetValue(from.Id, out var rate) && now - rate.Start < 10.0)
            {
                if (rate.Count >= 10) return;
                _giveRate[from.Id] = (rate.Start, rate.Count + 1);
            }
            else _giveRate[from.Id] = (now, 1);
        }
        // The name must match an item declared on this machine.
        var item = ItemRegistry.Find(wire.N);
        if (item == null || item.Disposed) { Kit.Log?.LogWarning($"Items: {from} gave you '{wire.N}', but no mod on this machine declares that item."); return; }
        // Deferred rather than passed to Give now, where Ready would drop the call before the
        // world is ready.
        if (!GameState.WorldReady) { Sod.Game.WhenWorldReady(() => Give(item)); return; }
        Give(item);
    }

    // Creates one copy of the item at an exact spot or at a room's centre.
    internal static InteractableRef Spawn(ModItem i, Vector3 position, Quaternion? rotation)
    {
        if (!Ready(i, $"{nameof(ModItem)}.{nameof(ModItem.Spawn)}")) return default;
        return WorldOps.SpawnGuarded(i.Mod, i.GamePreset, null, position, rotation, default);
    }

    internal static InteractableRef Spawn(ModItem i, RoomRef room)
    {
        if (!Ready(i, $"{nameof(ModItem)}.{nameof(ModItem.Spawn)}")) return default;
        NewNode centre;
        // An exception and a null result are both treated as a room that is not loaded.
        try { centre = WorldOps.CenterNode(room.Native); } catch { centre = null; }
        if (centre == null)
        {
            i.Mod.Log.Once("spawn-room:" + room.Id, $"{nameof(ModItem)}.{nameof(ModItem.Spawn)}: {room} is not loaded or has no free floor; nothing was spawned.");
            return default;
        }
        var c = centre.position;
        // The spawn point sits 0.05 above the node, so a node at y = 3.0 gives y = 3.05.
        return WorldOps.SpawnGuarded(i.Mod, i.GamePreset, null, new Vector3(c.x, c.y + 0.05f, c.z),
            null, default);
    }

    // The copies WorldSpawn declares, placed by the host when a new city is ready: min..max copies
    // in the kind of place, each in a random room of a random place; PerResident places min..max
    // in every resident's home.
    internal static void PlaceInNewCity(IReadOnlyList<ModItem> items)
    {
        // Only the authority places copies, and only in a new game, so each city is seeded once.
        if (!Sod.Game.IsNewGame || !Sod.Session.IsAuthority) return;
        var rng = new System.Random();
        foreach (ModItem i in items)
        {
            // Skips disposed items and items with no WorldSpawn placement.
            if (i.Disposed || i.SpawnWhere is not ItemPlacement where) continue;
            bool perResident = where == ItemPlacement.PerResident;
            var places = new List<NewGameLocation>();
            // Streets and Anywhere take every street, Anywhere also takes every address, Homes
            // takes addresses with a residence, Workplaces takes addresses with a company, and
            // PerResident takes only citizens' homes. A home shared by two residents is therefore
            // listed twice.
            if (where is ItemPlacement.Streets or ItemPlacement.Anywhere) foreach (StreetController s in WorldCache.Streets) places.Add(s);
            foreach (NewAddress a in WorldCache.Addresses)
                if (where == ItemPlacement.Anywhere || where == ItemPlacement.Homes && a.residence != null
                    || where == ItemPlacement.Workplaces && a.company != null) places.Add(a);
            if (perResident) foreach (Citizen c in WorldCache.Citizens) if (c.home != null) places.Add(c.home);
            // PerResident runs one round per listed home, and each round places n copies in that
            // home. Any other placement runs a single round in which each of the n copies picks a
            // random place. n is drawn per round from SpawnMin to SpawnMax inclusive, so with a
            // range of 1..3 and 40 listed homes, each home gets 1 to 3 copies. A place with no
            // rooms uses up that draw without spawning anything.
            for (int round = 0; round < (perResident ? places.Count : 1); round++)
                for (int n = rng.Next(i.SpawnMin, i.SpawnMax + 1); n > 0 && places.Count > 0; n--)
                {
                    NewGameLocation at = perResident ? places[round] : places[rng.Next(places.Count)];
                    if (at.rooms.Count > 0) Spawn(i, RoomRef.From(at.rooms[rng.Next(at.rooms.Count)]));
                }
        }
    }

    internal static bool Is(ModItem i, Interactable item)
    {
        if (item == null || i.GamePreset == null || !MainThreadQueue.IsMain) return false;
        // Matches by the native preset pointer, and a read that fails counts as no match.
        try { var p = item.preset; return p != null && p.Pointer == i.GamePreset.Pointer; }
        catch { return false; }
    }

    internal static int CountInInventory(ModItem i)
    {
        try { return Slots(i).Count; }
        catch { return 0; }
    }

    // Every matching copy in the local player's hand slots, with its slot.
    private static List<(FirstPersonItemController.InventorySlot Slot, Interactable Item)> Slots(ModItem i)
    {
        var list = new List<(FirstPersonItemController.InventorySlot, Interactable)>();
        // Returns an empty list off the main thread or before the world is ready, so callers get 0
        // or nothing to delete.
        if (!MainThreadQueue.IsMain || !GameState.WorldReady || i.GamePreset == null) return list;
        var hands = FirstPersonItemController.Instance;
        var slots = hands?.slots;
        if (slots == null) return list;
        var pointer = i.GamePreset.Pointer;
        for (var k = 0; k < slots.Count; k++)
        {
            var slot = slots[k];
            // Only non-static slots that hold a positive interactable id are looked up.
            if (slot == null || slot.isStatic != FirstPersonItemController.InventorySlot.StaticSlot.nonStatic
                || slot.interactableID <= 0) continue;
            var item = Lookup.InteractableById(slot.interactableID);
            var preset = item?.preset;
            if (preset != null && preset.Pointer == pointer) list.Add((slot, item));
        }
        return list;
    }

    // How many copies a citizen carries: the local player's hand slots, or anyone else's inventory.
    internal static int CountIn(ModItem i, CitizenRef citizen)
    {
        if (!MainThreadQueue.IsMain || !GameState.WorldReady || i.GamePreset == null || !citizen.IsValid) return 0;
        try
        {
            // The local player is counted from the hand slots rather than from an inventory list.
            if (citizen == CitizenRef.LocalPlayer) return CountInInventory(i);
            var human = citizen.Native;
            var bag = human != null ? human.inventory : null;
            if (bag == null) return 0;
            var pointer = i.GamePreset.Pointer;
            var count = 0;
            for (var k = 0; k < bag.Count; k++)
            {
                var item = bag[k];
                var preset = item?.preset;
                if (preset != null && preset.Pointer == pointer) count++;
            }
            return count;
        }
        catch { return 0; }
    }

    // Copies of this item in one address, skipping anything held in an inventory.
    internal static IReadOnlyList<InteractableRef> FindIn(ModItem i, AddressRef address)
    {
        var found = new List<InteractableRef>();
        if (!MainThreadQueue.IsMain || !GameState.WorldReady || i.GamePreset == null) return found;
        try
        {
            var native = address.Native;
            if (native == null) return found;
            foreach (var interactable in WorldOps.Filter(WorldOps.InteractablesIn(native), i.GamePreset))
                if (interactable.inInventory == null) found.Add(InteractableRef.From(interactable));
        }
        catch { }
        return found;
    }

    // Deletes up to count copies from the local player's hand slots and returns how many were removed.
    internal static int TakeFromInventory(ModItem i, int count)
    {
        // A count of zero or below returns 0 before Ready runs, so nothing is logged.
        if (count <= 0 || !Ready(i, $"{nameof(ModItem)}.{nameof(ModItem.TakeFromInventory)}")) return 0;
        var taken = 0;
        // The finally block clears the flag even if a delete throws, and taken then counts only
        // the copies removed before the exception.
        _taking = true;
        try
        {
            // Slots builds its list before any delete runs, so copies are removed in slot order
            // from that snapshot, stopping once count is reached.
            foreach (var (_, item) in Slots(i))
            {
                if (taken >= count) break;
                item.SafeDelete(true);
                taken++;
            }
        }
        catch (Exception e) { i.Mod.Log.Warning($"{nameof(ModItem)}.{nameof(TakeFromInventory)} '{i.Id}' failed: {Guard.Unwrap(e).Message}"); }
        finally { _taking = false; }
        return taken;
    }

}
