using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using SodApi;
using UnityEngine;
using UnityEngine.EventSystems;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    // ---------- shelter: a small pet business in the city ----------

    private const int KeptDecorClass = 4;   // furniture of this decor class stays when a unit is cleared

    private void BuildShelter()
    {
        var addr = PickShelterUnit();
        if (addr == null)
        {
            _shelterInfo = "no empty unit for it";
            _shelterBuilt = true;
            return;
        }
        ShelterAddressId = addr.id;

        // own it and rename the unit's every name surface – the unit title over the door, the builder's key, the company, the bare street address
        try
        {
            // Old names must be gathered before addr.name is overwritten below. The new name is
            // dropped so a rerun does not rename it to itself, and Distinct drops a company name
            // equal to the unit's.
            var oldNames = new[] { addr.name, addr.company?.name, _shelterSlot.Value.OriginalName }
                .Where(s => !string.IsNullOrEmpty(s) && s != Lang.T(ShelterName)).Distinct().ToList();
            RenameEverywhere(addr, oldNames, Lang.T(ShelterName));
            RenameSign(addr, "Paws & Claws");
            addr.name = Lang.T(ShelterName);
            if (addr.company != null) addr.company.name = Lang.T(ShelterName);
        }
        catch { }

        if (GeneratedShelter() != addr) OpenPlaceDoors(addr);   // recorded main doors can only be reopened on a placed unit

        if (GeneratedShelter() == addr)
        {
            // The city generator laid this shop out – leave its walls be, clear the furniture and set the layout out anew inside the same walls.
            _shelterCleared = 0;
            _shelterPlaced = 0;
            _shelterFailed = 0;
            var main = PlaceMainRoom(addr, ShelterDef);
            _shelterCleared = ClearMainRoom(addr, main, true);
            EnsureStaffBoard(addr, main);
            _shelterHow = $"made by the city generator, {_shelterCleared} scattered pieces cleared";
            if (main != null)
            {
                _shelterPlaced = FurnishShelter(addr, out _shelterFailed, only: main);
                _shelterPlaced += FurnishMoreRooms(addr, main, ShelterLayout, clear: true);
                _shelterHow += $" → NewLife's layout: {_shelterPlaced} placed, {_shelterFailed} left out ({_layoutInfo})";
            }
            _shelterBuilt = true;
            EnsureStaffBoard(addr, main);   // renaming the unit may have rebuilt the board without the sign – put it back
            _shelterInfo = $"{addr.name} (#{addr.id}, {((AddressRef)addr).Building.Name}): {_shelterHow}, staff board: {_boardInfo}";
            Mod.Log.Info("Shelter: " + _shelterInfo + " – " + ShelterShopLine);
            return;
        }

        _shelterCleared = ClearUnit(addr);   // the whole unit for a shelter that isn't made of anything in particular
        bool fromAdoptRoom = false;
        string how = "";
        NewRoom? adopt = null;
        _shelterPlaced = FurnishShelter(addr, out _shelterFailed, fromAdoptRoom ? adopt : null, MainRoom(addr));
        _shelterPlaced += FurnishMoreRooms(addr, MainRoom(addr), ShelterLayout, clear: false);   // the other rooms get the shelter layout
        _shelterHow = fromAdoptRoom ? how : how.Length > 0 ? how + " → NewLife's own layout" : "NewLife's own layout";

        _shelterBuilt = true;
        _shelterInfo = $"{addr.name} (#{addr.id}, {((AddressRef)addr).Building.Name}): {_shelterCleared} old pieces cleared, {_shelterHow}" +
                       (fromAdoptRoom ? $", {_shelterPlaced} more in the other rooms" : $", {_shelterPlaced} placed, {_shelterFailed} didn't fit");
        Mod.Log.Info("Shelter: " + _shelterInfo + " – " + ShelterShopLine);
    }

    // Every room of the unit loses its furniture, bar what the keep rules spare.
    private int ClearUnit(NewAddress addr)
    {
        int cleared = 0;
        foreach (var room in Native.Items(Native.Get(addr, "rooms")))
        {
            if (NotForPlace(room)) continue;
            // The furniture list is copied first, so deleting pieces does not change the
            // collection being walked.
            foreach (var item in Native.Items(Native.Get(room, "individualFurniture")).ToList())
            {
                if (item is not FurnitureLocation f || f.furniture == null) continue;
                var name = ((UnityEngine.Object)f.furniture).name ?? "";
                if (KeepFurniture.IsMatch(name)) continue;
                // Mod furniture is spared only in the owned business or branch unit. Elsewhere it
                // is cleared like any other piece.
                if (PetDecor.IsModFurniture(name) && (addr.id == OwnedBusinessId || addr.id == OwnedBranchId)) continue;   // the pet business's own pieces
                try
                {
                    // If reading decorClass throws, the keep check is skipped and the piece is
                    // deleted.
                    if ((int)f.furniture.decorClass == KeptDecorClass) continue;
                }
                catch { }
                // Only pieces actually deleted are counted. Kept or failed pieces add nothing.
                if (DeleteFurniture(f)) cleared++;
            }
        }
        return cleared;
    }

    // Deleting a furniture location: the game's method takes its options as an enum whose names have been shifting,
    // so the enum is found rather than hard-coded – something meaning "everything".
    private bool DeleteFurniture(FurnitureLocation fl)
    {
        try
        {
            if (_deleteFurn == null)
            {
                // The Delete lookup and its option value are found once and cached. If no public
                // two-parameter Delete exists, this returns false with nothing cached, so every
                // call searches again.
                _deleteFurn = typeof(FurnitureLocation).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == "Delete" && m.GetParameters().Length == 2);
                if (_deleteFurn == null) return false;
                var optType = _deleteFurn.GetParameters()[1].ParameterType;
                var names = System.Enum.GetNames(optType);
                // The option is the first enum name containing "all", ignoring case, else the
                // first containing "remove", else the last declared name.
                var pick = names.FirstOrDefault(n => n.IndexOf("all", System.StringComparison.OrdinalIgnoreCase) >= 0)
                         ?? names.FirstOrDefault(n => n.IndexOf("remove", System.StringComparison.OrdinalIgnoreCase) >= 0)
                         ?? names.Last();
                _deleteOpt = System.Enum.Parse(optType, pick);
                Mod.Log.Info($"Shelter: clearing furniture with Delete(true, {pick}) (options: {string.Join(", ", names)})");
            }
            // Reflection wraps the game's exception in TargetInvocationException, so the catch
            // reports the inner message, and the error overwrites _shelterInfo.
            _deleteFurn.Invoke(fl, new object[] { true, _deleteOpt! });
            _deletedNow.Add(((System.IntPtr)fl.Pointer));   // this pass's own deletions: a re-add that reuses a gone address would be refused otherwise
            return true;
        }
        catch (System.Exception e) { _shelterInfo = "clearing: " + (e.InnerException ?? e).Message; return false; }
    }
}
