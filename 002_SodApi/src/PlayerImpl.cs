/*
 * Wraps the game's player and gameplay controller singletons behind a main-thread and world-ready
 * gate. Reads return neutral defaults (zero, identity, default refs, false or an empty list) when
 * the gate is closed or an instance is missing, and writes return false instead of acting. Most
 * methods fetch P or G once and call the game directly. Teleport and PickUpItem are found by
 * reflection on first use and invoked with named arguments. Passcode and key membership compare
 * native pointers, and Writable is a separate script-facing gate that logs why a call was dropped.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SodApi;

internal static class PlayerImpl
{
    /// <summary>
    /// Cache for the two reflected methods; a null lookup result is not stored, so the lookup is
    /// retried on every later access.
    /// </summary>
    private static System.Reflection.MethodInfo _teleport, _pickUp;
    /// <summary>
    /// Resolves Player.Teleport by its teleportLocation parameter; TeleportTo(NewNode) returns
    /// false when this is null.
    /// </summary>
    private static System.Reflection.MethodInfo TeleportMethod
            => _teleport ?? (_teleport = Sod.Reflect.Method(typeof(Player), "Teleport", new[] { "teleportLocation" }));
    /// <summary>
    /// When this resolves to null, GiveItem still spawns the item but leaves it in the world
    /// instead of picking it up.
    /// </summary>
    private static System.Reflection.MethodInfo PickUpMethod
        => _pickUp ?? (_pickUp = Sod.Reflect.Method(typeof(FirstPersonItemController), "PickUpItem", new[] { "pickUpThis" }));

    // thread + world gates used by every method below
    internal static Player P => MainThreadQueue.IsMain && GameState.WorldReady ? Player.Instance : null;
    /// <summary>
    /// Same gate as P, for the controller that holds money, lockpicks, social credit and acquired
    /// passcodes.
    /// </summary>
    private static GameplayController G => MainThreadQueue.IsMain && GameState.WorldReady ? GameplayController.Instance : null;

    // script-facing writes also take the main thread and the in-game gate
    internal static bool Writable(ModContext mod, string what)
    {
        // A null context falls back to ModRegistry.Unknown so the warnings below still have a log
        // to go to.
        mod ??= ModRegistry.Unknown;
        if (!MainThreadQueue.IsMain)
        {
            // The once-key joins the reason and the call name, so each kind of ignored call is
            // warned about once rather than on every attempt.
            mod.Log.Once("offmain:" + what, what + " must be called on the main thread; the call was ignored.",
                BepInEx.Logging.LogLevel.Warning);
            return false;
        }
        // Checked after the thread, so an off-thread call early in loading reports the thread
        // problem, not readiness.
        if (!GameState.WorldReady)
        {
            mod.Log.Once("notready:" + what, what + " was called before the world was ready; the call was ignored. Use Sod.Game.WhenWorldReady.",
                BepInEx.Logging.LogLevel.Warning);
            return false;
        }
        return true;
    }

    // ---- Location ----

    internal static Vector3 Position() => P is { } p && p != null ? p.transform.position : Vector3.zero;
    /// <summary>
    /// The pattern first null-checks P, then uses Unity's overloaded != so a destroyed native
    /// player also falls through to the default.
    /// </summary>
    internal static Quaternion Rotation() => P is { } p && p != null ? p.transform.rotation : Quaternion.identity;
    internal static RoomRef Room() => P is { } p && p != null ? RoomRef.From(p.currentRoom) : default;
    internal static AddressRef Address() => P is { } p && p != null ? AddressRef.From(p.currentGameLocation) : default;
    internal static StreetRef Street() => P is { } p && p != null ? StreetRef.From(p.currentGameLocation) : default;
    internal static BuildingRef Building() => P is { } p && p != null ? BuildingRef.From(p.currentBuilding) : default;
    /// <summary>
    /// The floor comes from the current room, so it is the default ref whenever the player is in no
    /// room.
    /// </summary>
    internal static FloorRef Floor() => P is { } p && p != null ? FloorRef.From(p.currentRoom != null ? p.currentRoom.floor : null) : default;
    internal static bool IsOnStreet() => P is { } p && p != null && p.isOnStreet;
    /// <summary>
    /// True only when the current location is an address and neither the location nor the address
    /// is flagged as outside; no location, or a non-address location, gives false.
    /// </summary>
    internal static bool IsInside()
    {
        var p = P;
        var gl = p != null ? p.currentGameLocation : null;
        return gl != null && gl.thisAsAddress != null && !gl.isOutside && !gl.thisAsAddress.isOutsideAddress;
    }

    // ---- State ----

    internal static float Health() => P is { } p && p != null ? p.currentHealth : 0f;
    internal static float MaxHealth() => P is { } p && p != null ? p.GetCurrentMaxHealth() : 0f;
    internal static bool IsKnockedOut() => P is { } p && p != null && p.playerKOInProgress;
    internal static bool IsDead() => P is { } p && p != null && p.isDead;
    internal static bool IsCrouched() => P is { } p && p != null && p.isCrouched;
    internal static bool IsHiding() => P is { } p && p != null && p.isHiding;
    internal static bool IsInVent() => P is { } p && p != null && p.inAirVent;
    internal static bool IsTrespassing() => P is { } p && p != null && p.isTrespassing;
    internal static bool IsInDialog()
    {
        // Gated directly because it reads InteractionController rather than P.
        if (!MainThreadQueue.IsMain || !GameState.WorldReady) return false;
        var ic = InteractionController.Instance;
        return ic != null && ic.dialogMode;
    }
    internal static Interactable LookingAt()
    {
        if (!MainThreadQueue.IsMain || !GameState.WorldReady) return null;
        var ic = InteractionController.Instance;
        var current = ic != null ? ic.currentLookingAtInteractable : null;   // main's InteractableController
        return current != null ? current.interactable : null;
    }

    internal static bool SetHealth(float value)         { var p = P; if (p == null) return false; p.SetHealth(value); return true; }
    internal static bool AddHealth(float amount, bool difficulty, bool indicator)
                                                        { var p = P; if (p == null) return false; p.AddHealth(amount, difficulty, indicator); return true; }
    /// <summary>
    /// Negates amount into AddHealth and reports success by the drop: health 50, amount 10 gives 40
    /// &lt; 50, true; amount 0 or negative leaves health unchanged or raised, so false even though
    /// the call ran.
    /// </summary>
    internal static bool Hurt(float amount, bool difficulty, bool indicator)
    {
        var p = P;
        if (p == null) return false;
        var before = p.currentHealth;
        p.AddHealth(-amount, difficulty, indicator);
        return p.currentHealth < before;   // no health lost → false
    }
    internal static bool Kill()
    {
        var p = P;
        if (p == null) return false;
        var before = p.currentHealth;
        p.KillPlayer();
        return p.isDead || p.currentHealth < before;   // no visible effect → false
    }
    internal static bool SetCrouched(bool value)        { var p = P; if (p == null) return false; p.SetCrouched(value, false); return true; }

    // ---- Economy ----

    internal static int Money() => G is { } g && g != null ? g.money : 0;
    internal static int Lockpicks() => G is { } g && g != null ? g.lockPicks : 0;
    internal static int SocialCredit() => G is { } g && g != null ? g.socialCredit : 0;
    internal static int SocialCreditLevel() => G is { } g && g != null ? g.GetCurrentSocialCreditLevel() : 0;
    /// <summary>
    /// Passes the fixed string "SodApi" as the third argument; amount is not clamped here.
    /// </summary>
    internal static bool AddMoney(int amount, bool message)   { var g = G; if (g == null) return false; g.AddMoney(amount, message, "SodApi"); return true; }
    internal static bool SetMoney(int value)                  { var g = G; if (g == null) return false; g.SetMoney(value); return true; }
    /// <summary>
    /// Clamps a removal to what is held: with 3 lockpicks, amount -5 becomes max(-5, -3) = -3,
    /// leaving zero. A zero amount skips the game call but still returns true.
    /// </summary>
    internal static bool AddLockpicks(int amount, bool message)
    {
        var g = G;
        if (g == null) return false;
        if (amount < 0) amount = Math.Max(amount, -Math.Max(0, g.lockPicks));   // clamp: never below zero
        if (amount != 0) g.AddLockpicks(amount, message);
        return true;
    }
    /// <summary>
    /// Negative targets are raised to zero before reaching the game.
    /// </summary>
    internal static bool SetLockpicks(int value)              { var g = G; if (g == null) return false; g.SetLockpicks(Math.Max(0, value)); return true; }
    internal static bool AddSocialCredit(int amount, bool message) { var g = G; if (g == null) return false; g.AddSocialCredit(amount, message, "SodApi"); return true; }

    // ---- Passcodes ----

    internal static GameplayController.Passcode PasscodeOf(AddressRef a)
    {
        // Returns a passcode only when its used flag is set, so an address without an active code
        // yields null.
        var address = a.Native;
        return address != null && address.passcode != null && address.passcode.used ? address.passcode : null;
    }
    internal static GameplayController.Passcode PasscodeOf(RoomRef r)
    {
        var room = r.Native;
        return room != null && room.passcode != null && room.passcode.used ? room.passcode : null;
    }
    internal static GameplayController.Passcode PasscodeOf(CitizenRef c)
    {
        // Unlike the address and room overloads, no used check is applied to a citizen's passcode.
        var human = c.Native;
        return human != null ? human.passcode : null;
    }

    /// <summary>
    /// Rechecks membership after the game call, so the result tells the caller whether the code
    /// actually landed in the acquired list.
    /// </summary>
    internal static bool AddPasscode(GameplayController.Passcode code, bool message)
    {
        var g = G;
        if (g == null || code == null) return false;
        if (KnowsPasscode(code)) return true;                      // already in the set → idempotent
        g.AddPasscode(code, message);
        return KnowsPasscode(code);                                // false when the game did not add it
    }
    /// <summary>
    /// Matches by native object pointer, so identity rests on the game object rather than on which
    /// managed wrapper was passed in.
    /// </summary>
    internal static bool KnowsPasscode(GameplayController.Passcode code)
    {
        var g = G;
        var list = g != null ? g.acquiredPasscodes : null;         // main's `public List<Passcode> acquiredPasscodes`
        if (list == null || code == null) return false;
        var ptr = code.Pointer;
        for (int i = 0; i < list.Count; i++)
        {
            var p = list[i];
            if (p != null && p.Pointer == ptr) return true;
        }
        return false;
    }

    // ---- Keys ----

    internal static bool AddKey(NewAddress address, bool message)
    {
        var p = P;
        if (p == null || address == null) return false;
        p.AddToKeyring(address, message);
        return true;
    }
    /// <summary>
    /// Returns true once the call is made, whether or not the address was on the keyring.
    /// </summary>
    internal static bool RemoveKey(NewAddress address)
    {
        var p = P;
        if (p == null || address == null) return false;
        p.RemoveFromKeyring(address);
        return true;
    }
    internal static bool AddKey(NewDoor door, bool message)
    {
        var p = P;
        if (p == null || door == null) return false;
        p.AddToKeyring(door, message);
        return true;
    }
    /// <summary>
    /// Linear pointer scan of the keyring; a null door or missing player gives false.
    /// </summary>
    internal static bool HasKey(NewDoor door)
    {
        var p = P;
        var keyring = p != null ? p.keyring : null;
        if (keyring == null || door == null) return false;
        var ptr = door.Pointer;
        for (int i = 0; i < keyring.Count; i++)
        {
            var d = keyring[i];
            if (d != null && d.Pointer == ptr) return true;
        }
        return false;
    }

    // ---- Addresses you own ----

    internal static IReadOnlyList<AddressRef> Apartments()
    {
        // A fresh list on each call; entries whose AddressRef is invalid are dropped, and a closed
        // gate gives an empty list.
        var list = new List<AddressRef>();
        var p = P;
        var owned = p != null ? p.apartmentsOwned : null;          // main's List<NewAddress>
        if (owned == null) return list;
        for (int i = 0; i < owned.Count; i++)
        {
            var a = AddressRef.From(owned[i]);
            if (a.IsValid) list.Add(a);
        }
        return list;
    }
    internal static AddressRef Home() => P is { } p && p != null ? AddressRef.From(p.home) : default;

    // ---- Inventory ----

    internal static IReadOnlyList<InventoryItem> Inventory()
    {
        // Builds a snapshot of the non-static slots that hold a resolvable item, carrying slot
        // index, hotkey, id, native object and both names.
        var list = new List<InventoryItem>();
        if (!MainThreadQueue.IsMain || !GameState.WorldReady) return list;
        var fic = FirstPersonItemController.Instance;
        var slots = fic != null ? fic.slots : null;
        if (slots == null) return list;
        for (int i = 0; i < slots.Count; i++)
        {
            var slot = slots[i];
            if (slot == null || slot.isStatic != FirstPersonItemController.InventorySlot.StaticSlot.nonStatic) continue;   // built-ins
            var id = slot.interactableID;
            // A non-positive id marks an empty slot, the same test FreeSlots counts.
            if (id <= 0) continue;
            var item = Lookup.InteractableById(id);
            // Items whose id no longer resolves are skipped, so the result can be shorter than the
            // number of occupied slots.
            if (item == null) continue;
            list.Add(new InventoryItem(slot.index, slot.hotkey, new InteractableRef(id), item,
                Lookup.PresetNameOf(item), Lookup.InteractableName(item)));
        }
        return list;
    }
    /// <summary>
    /// Counts non-static slots whose interactableID is zero or less, mirroring the empty-slot
    /// filter in Inventory.
    /// </summary>
    internal static int FreeSlots()
    {
        if (!MainThreadQueue.IsMain || !GameState.WorldReady) return 0;
        var fic = FirstPersonItemController.Instance;
        var slots = fic != null ? fic.slots : null;
        if (slots == null) return 0;
        int n = 0;
        for (int i = 0; i < slots.Count; i++)
        {
            var s = slots[i];
            if (s != null && s.isStatic == FirstPersonItemController.InventorySlot.StaticSlot.nonStatic && s.interactableID <= 0)
                n++;
        }
        return n;
    }
    /// <summary>
    /// When the name resolves to a known preset, items match by preset pointer; otherwise it falls
    /// back to a case-insensitive comparison with each item's PresetName.
    /// </summary>
    internal static bool HasItem(string presetName)
    {
        if (string.IsNullOrEmpty(presetName)) return false;
        var want = PresetIndex.Interactable(presetName);
        foreach (var item in Inventory())
        {
            if (want != null)
            {
                var preset = item.Native.preset;   // the item's own preset
                if (preset == null || preset.Pointer != want.Pointer) continue;
            }
            else if (!string.Equals(item.PresetName, presetName, StringComparison.OrdinalIgnoreCase))
                continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Spawns the preset at the player's position and then asks the item controller to pick it up;
    /// the returned ref is valid even if the pick-up did not happen.
    /// </summary>
    internal static InteractableRef GiveItem(ModContext mod, string presetName)
    {
        var p = P;
        var fic = FirstPersonItemController.Instance;
        // P already applies the thread and world gate, so a closed gate also ends here.
        if (p == null || fic == null) return default;                  // needs both handles
        var preset = PresetIndex.Interactable(presetName);
        if (preset == null)
        {
            mod.Log.Once("give-preset:" + presetName, "Sod.Player.GiveItem: there is no interactable preset named '" + presetName + "'.",
                BepInEx.Logging.LogLevel.Warning);
            return default;
        }
        var item = WorldOps.CreateWorld(preset, p, p.transform.position, Vector3.zero);
        if (item == null) return default;                             // world limit / missing asset
        var pickUp = PickUpMethod;
        // The anonymous object's property name must equal the reflected parameter name for the
        // argument to bind.
        if (pickUp != null) Sod.Reflect.Invoke(fic, pickUp, new { pickUpThis = item });
        return InteractableRef.From(item);
    }

    // ---- Movement / world ----

    internal static bool SetPosition(Vector3 position, Quaternion? rotation)
    {
        // A null rotation keeps the player's current rotation.
        var p = P;
        if (p == null) return false;
        p.SetPosition(position, rotation ?? p.transform.rotation);
        return true;
    }
    internal static bool TeleportTo(NewNode node)
    {
        var p = P;
        var teleport = TeleportMethod;
        if (p == null || node == null || teleport == null) return false;
        // Also passes removeFromBuilding = true alongside the destination node.
        Sod.Reflect.Invoke(p, teleport, new { teleportLocation = node, removeFromBuilding = true });
        return true;
    }
    /// <summary>
    /// A room without a centre node gives a null node, which the node overload turns into false.
    /// </summary>
    internal static bool TeleportTo(NewRoom room)       => TeleportTo(WorldOps.CenterNode(room));
    /// <summary>
    /// Tries the game's FindSafeTeleport first, then the centre node of the first room that has
    /// one; false when neither gives a node.
    /// </summary>
    internal static bool TeleportTo(NewAddress address)
    {
        var p = P;
        if (p == null || address == null) return false;
        var node = p.FindSafeTeleport(address, false, true);
        if (node != null) return TeleportTo(node);
        var rooms = address.rooms;
        if (rooms == null) return false;
        for (int i = 0; i < rooms.Count; i++)
        {
            var center = WorldOps.CenterNode(rooms[i]);
            if (center != null) return TeleportTo(center);
        }
        return false;
    }
    /// <summary>
    /// Uses the building's entrance node; a null entrance makes the node overload return false.
    /// </summary>
    internal static bool TeleportTo(NewBuilding building) => TeleportTo(WorldOps.EntranceNode(building));
}
