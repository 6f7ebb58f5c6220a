using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using SodApi;

namespace NewLife;

// =============================================================================
//  Saving
//
//  State the game does not keep itself – wedding, office, staff, cameras.
// =============================================================================

public sealed class MarriageState
{
    public bool     Pooled        { get; set; }
    /// <summary>
    /// -1 marks "nobody", here and in MarriedTo. WeddingDay uses -1 for "no day".
    /// </summary>
    public int      EngagedTo     { get; set; } = -1;
    public int      MarriedTo     { get; set; } = -1;
    public string   MarriedName   { get; set; } = "";
    public long     WeddingDay    { get; set; } = -1;
    public string   WeddingPlace  { get; set; } = "";
    public string   PlayerEngagedKey { get; set; } = "";  // who the player was engaged to
    public string   PlayerSpouseKey  { get; set; } = "";
    public string   PlayerSpouseName { get; set; } = "";
}

public sealed record MarriageMsg(string Kind, string FromName, int Amount);

/// <summary>Dating and partner state kept while no life is taken over.</summary>
public sealed class RomanceState
{
    /// <summary>
    /// -1 marks "nobody", here and in DateWith; the day fields use -1 for "no day".
    /// </summary>
    public int      PartnerId     { get; set; } = -1;
    public string   PartnerName   { get; set; } = "";
    public int      PartnerMood   { get; set; } = 70;
    public string   Birthday      { get; set; } = "";
    public long     TimeDay       { get; set; } = -1;
    public long     GiftDay       { get; set; } = -1;
    public long     EveningDay    { get; set; } = -1;
    public bool     LivesWithYou  { get; set; }
    public Dictionary<int, int> Affection { get; set; } = new();   // citizen id -> 0..100
    public Dictionary<int, int> Dates     { get; set; } = new();   // citizen id -> good dates
    // ---- the next date ----
    public int      DateWith      { get; set; } = -1;
    public long     DateMinute    { get; set; } = -1;
    public int      DatePlace     { get; set; } = -1;
    public string   DatePlaceName { get; set; } = "";
    public bool     DateOrdered   { get; set; }
    // ---- another player as partner ----
    public string   PlayerPartnerKey  { get; set; } = "";
    public string   PlayerPartnerName { get; set; } = "";
}

public sealed record PartnerMsg(string Kind, string FromName);

/// <summary>One thing the person you became was hiding: affair, grudge, debt or stash.</summary>
public sealed class Secret
{
    public string   Kind      { get; set; } = "";
    public int      WhoId     { get; set; } = -1;
    public string   WhoName   { get; set; } = "";
    public int      Amount    { get; set; }
    public string   Item      { get; set; } = "";       // the stash's hiding spot
    public long     DueDay    { get; set; } = -1;
    public long     RevealAt  { get; set; }             // absolute game minute
    public bool     Revealed  { get; set; }
    public bool     Resolved  { get; set; }
    public bool     Kept      { get; set; }
    public string   Outcome   { get; set; } = "";
}

public sealed class ShelterState
{
    public int      AddressId     { get; set; } = -1;
    public string   OriginalName  { get; set; } = "";
}

public sealed class TutorialState
{
    public List<string> Seen { get; set; } = new();     // tip ids already shown
}

/// <summary>Everything the mod keeps about the player's office/shop.</summary>
public sealed class OfficeState
{
    // ---- the place itself ----
    public SodApi.AddressRef Unit { get; set; }
    public string Name { get; set; } = "";                 // chosen name; empty = as bought
    public string UnitKind { get; set; } = "";
    /// <summary>
    /// -1 marks "no day recorded", as it does for OffersDay and WeekStart.
    /// </summary>
    public long BoughtDay { get; set; } = -1;
    // originals, so the name and the kind can be restored
    public string OriginalName { get; set; } = "";
    public string OriginalCompanyName { get; set; } = "";
    public string OriginalUnitKind { get; set; } = "";
    public string OriginalCompanyKind { get; set; } = "";
    // ---- staff ----
    public List<StaffMember> Staff { get; set; } = new();
    public List<int> Dismissed { get; set; } = new();      // citizen ids already let go
    public int MyPhotoId { get; set; } = -1;
    public int MyPhotoWas { get; set; } = -1;
    public string OriginalShortName { get; set; } = "";
    public string PhotoSlotClass { get; set; } = "";

    // ---- work arriving on its own ----
    public List<ClientCase> Cases { get; set; } = new();   // booked jobs
    public List<ClientCase> Offers { get; set; } = new();  // offered today
    public long OffersDay { get; set; } = -1;              // the day they were drawn

    // ---- what the owner has done to the place ----
    public List<string> Upgrades { get; set; } = new();
    // ---- remembered across staff choices ----
    public List<int> MurderOffered { get; set; } = new();  // murder cases already offered
    public List<int> RegularClients { get; set; } = new();
    public string RivalName { get; set; } = "";
    public long WeekStart { get; set; } = -1;   // day the week's numbers were last wound
    public List<CamFeed> Cameras { get; set; } = new();
    public List<int> NoteIds { get; set; } = new();
    public List<int> MadePhotos { get; set; } = new();

    public List<PhotoSpot> PhotoSpots { get; set; } = new();

    // for the diary page
    public int WeekIncome { get; set; }
    public int WeekWages { get; set; }
    public int WeekSpent { get; set; }
    public int WeekCuts { get; set; }
    public int WeekSolved { get; set; }
    public int WeekFailed { get; set; }

    public int Price { get; set; }
    public bool StaffChecked { get; set; }

    public int CasesSolved { get; set; }
    public int CasesFailed { get; set; }

    public int Reputation { get; set; }

    public bool ComputersGivenBack { get; set; }

    public int RivalRep { get; set; }
    public int RivalSolved { get; set; }
}

/// <summary>
/// System.Text.Json writes int dictionary keys as property-name strings and reads them back as
/// ints.
/// </summary>
public sealed class FirmMemory
{
    // Keyed by citizen id; kept apart from OfficeState.
    public Dictionary<int, List<int>> Staff { get; set; } = new();
}

public sealed class CamFeed
{
    public int    ItemId { get; set; } = -1;
    public string Kind   { get; set; } = "";
    public string Name   { get; set; } = "";
    public int    RoomId { get; set; } = -1;      // room it was opened in
    public List<CamSighting> Log { get; set; } = new();
}

public sealed class CamState
{
    public List<CamFeed> Feeds { get; set; } = new();
}

public sealed class CamSighting
{
    public string When { get; set; } = "";
    public int    Id   { get; set; } = -1;   // citizen id
    public string Name { get; set; } = "";
    public long   Minute { get; set; }       // city minute
    public bool Dead { get; set; }
}

// Lends the player's office or business to the game's owned-address list, so
// the game's own decor editor works there, and hands it back afterwards.
[HarmonyPatch]
internal static class OfficeDecor
{
    /// <summary>
    /// When on, the office is lent on entry and handed back on leaving. When off, the office is
    /// lent only for an edit and held like a business until editing ends.
    /// </summary>
    internal static bool YoursWhileInside = true;
    // The address currently lent to the owned list, if any.
    private static NewAddress lent;

    /// <summary>
    /// Lent, and the game still in some edit mode. A throw while checking counts as not editing.
    /// </summary>
    internal static bool Editing => lent != null && StillEditingSafe();

    private static bool StillEditingSafe()
    {
        try { return StillEditing(); } catch { return false; }
    }

    /// <summary>
    /// After a save loads, an office or business still in the owned list is
    /// taken as lent, so it is handed back as usual.
    /// </summary>
    internal static void AdoptAfterLoad()
    {
        try
        {
            if (Player.Instance == null) return;
            // The first office or business found is adopted, since only one address is lent at a
            // time.
            foreach (var o in Player.Instance.apartmentsOwned)      // IL2CPP enumerator
            {
                if (o == null) continue;
                if (o.id != Plugin.OwnedOfficeId && o.id != Plugin.OwnedBusinessId)
                    continue;
                lent = o;               // office or business – whichever is in the list
                return;
            }
        }
        catch { }
    }

    // The office the player stands in, and only when it is hers.
    private static NewAddress OfficeHere()
    {
        if (Plugin.OwnedOfficeId < 0) return null;          // no office, no decoration
        var a = Player.Instance?.currentGameLocation?.thisAsAddress;
        return a != null && a.id == Plugin.OwnedOfficeId ? a : null;   // only hers
    }

    // The business the player stands in, and only theirs.
    private static NewAddress BusinessHere()
    {
        if (Plugin.OwnedBusinessId < 0) return null;
        var a = Player.Instance?.currentGameLocation?.thisAsAddress;
        return a != null && a.id == Plugin.OwnedBusinessId ? a : null;
    }

    // Whichever of the player's addresses is open for editing: office first,
    // then the business.
    private static NewAddress EditableHere() => OfficeHere() ?? BusinessHere();

    private static bool IsBusiness(NewAddress a) =>
        a != null && a.id == Plugin.OwnedBusinessId;

    // The game's own edit path checks the owned list, so the address is put
    // there – only if it isn't there already.
    private static void Lend(NewAddress address)
    {
        // Only one address is lent at a time. One the player already owns is never lent, so Return
        // can never remove a place the player truly owns.
        if (lent != null || address == null ||
            Player.Instance.apartmentsOwned.Contains(address)) return;
        Player.Instance.apartmentsOwned.Add(address);
        lent = address;
        // Starts the two-second grace that Watch allows before a hand-back.
        lentAt = Time.realtimeSinceStartup;
    }

    internal static void Return()
    {
        if (lent == null) return;
        try { Player.Instance?.apartmentsOwned.Remove(lent); }
        catch (Exception e) { BepInEx.Logging.Logger.CreateLogSource("NewLife.Decor").LogError($"couldn't hand the office back: {e.Message}"); }
        // lent is cleared even if the removal threw, so a failed hand-back isn't retried every
        // frame.
        lent = null;
    }

    [HarmonyPatch(typeof(BioScreenController), nameof(BioScreenController.UpdateDecorEditButton))]
    [HarmonyPostfix]
    private static void ShowButton(BioScreenController __instance)
    {
        try
        {
            // The button is only forced on outside floor editing. Everywhere else the game's own
            // choice stands.
            if (!SessionData.Instance.isFloorEdit && EditableHere() != null)
                __instance.editDecorButton.gameObject.SetActive(true);
        }
        catch { }
    }

    [HarmonyPatch(typeof(BioScreenController), nameof(BioScreenController.DecorEditButton))]
    [HarmonyPrefix]
    private static bool StartEditing()
    {
        // Any failure hands the address back and falls through to the game's own handler.
        try
        {
            var editable = EditableHere();
            // Returning true runs the game's handler when nothing of the player's is here or an
            // edit is already open.
            if (editable == null || SessionData.Instance.isDecorEdit) return true;
            // Lending must come before StartDecorEdit, because the game's edit path checks the
            // owned list.
            Lend(editable);
            InteractionController.Instance.StartDecorEdit();
            BepInEx.Logging.Logger.CreateLogSource("NewLife.Decor").LogInfo(
                $"editing the {(IsBusiness(editable) ? "business" : "office")} {editable.name}");
        }
        catch (Exception e) { BepInEx.Logging.Logger.CreateLogSource("NewLife.Decor").LogError($"couldn't start editing: {e.Message}"); Return(); return true; }
        return false;    // the edit has been started here
    }

    /// <summary>
    /// Any one sign counts as editing: the session flag, placement or decorating mode, or an open
    /// ApartmentDecor window.
    /// </summary>
    private static bool StillEditing()
    {
        if (SessionData.Instance.isDecorEdit) return true;
        var pac = PlayerApartmentController.Instance;
        if (pac != null && (pac.furniturePlacementMode || pac.decoratingMode)) return true;
        foreach (var w in InterfaceController.Instance.activeWindows)       // IL2CPP enumerator – no LINQ
        {
            if (w == null || w.preset == null) continue;
            if (w.preset.name == "ApartmentDecor") return true;
        }
        return false;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    [HarmonyPostfix]
    private static void Watch()
    {
        // Any error hands the address back, so a lent place isn't left in the owned list.
        try
        {
            if (lent == null)
            {
                if (YoursWhileInside && Plugin.OwnedOfficeId >= 0) Lend(OfficeHere());
                // A business stays in the owned list only while being edited;
                // any stale entry goes back out.
                if (lent == null && Plugin.OwnedBusinessId >= 0 &&
                    (_staleCheck = _staleCheck + 1) % 120 == 0)
                {
                    var owned = Player.Instance.apartmentsOwned;
                    // Walking backwards keeps RemoveAt from skipping the next entry.
                    for (int i = owned.Count - 1; i >= 0; i--)
                        if (owned[i] != null && owned[i].id == Plugin.OwnedBusinessId &&
                            !StillEditing()) owned.RemoveAt(i);
                }
                return;
            }
            var here = Player.Instance.currentGameLocation?.thisAsAddress;
            // Compared by native Pointer, which identifies the game object whichever managed
            // wrapper holds it.
            bool inIt = here != null && here.Pointer == lent.Pointer;
            // An office hands back the moment the player steps out; a
            // business holds until edit mode closes (and the lend grace
            // passes).
            var grace = IsBusiness(lent) || !YoursWhileInside;
            // Edit mode may not have opened yet just after lending. Without this grace, a business
            // would be handed back before editing starts.
            var graced = Time.realtimeSinceStartup - lentAt < 2.0f;
            // Leaving always hands back. A business, or an office with YoursWhileInside off, also
            // goes back once the grace has passed and editing has closed.
            if (!inIt || (grace && !graced && !StillEditing())) Return();
        }
        catch { Return(); }
    }
    private static int _staleCheck;
    private static float lentAt;
}

public sealed class PhotoSpot
{
    public float X  { get; set; }
    public float Y  { get; set; }
    public float Z  { get; set; }
    public float RX { get; set; }
    public float RY { get; set; }
    public float RZ { get; set; }
}

// One row in the Manage staff window.
public sealed class StaffMember
{
    public int    CitizenId   { get; set; }
    public string Name        { get; set; } = "";
    public string Job         { get; set; } = "";           // the game's own job string
    public string Role        { get; set; } = "";
    /// <summary>
    /// New members start as "former", with a daily wage of 40 and mood 70.
    /// </summary>
    public string Status      { get; set; } = "former";
    public int    DailyWage   { get; set; } = 40;
    public int    UnpaidDays  { get; set; }
    public string Hours       { get; set; } = "";
    public string Title       { get; set; } = "";
    public string OriginalTitle { get; set; } = "";
    public int    WatchAddressId { get; set; } = -1;  // address being watched
    public string WatchName      { get; set; } = "";
    public List<string> Log { get; set; } = new();     // what they did, in order
    public int    TailId     { get; set; } = -1;
    public string TailName   { get; set; } = "";
    public string TailWhere  { get; set; } = "";
    public bool   Hired       { get; set; }
    public int    Mood        { get; set; } = 70;
    /// <summary>
    /// -1 marks "none" in CourseDay, SickDay and RaiseAskedDay.
    /// </summary>
    public long   CourseDay   { get; set; } = -1;  // in a training course (day it finishes)
    public long   SickDay     { get; set; } = -1;  // off sick (day it ends)
    public long   RaiseAskedDay { get; set; } = -1; // day they last asked for a raise
    public long   TardyDay    { get; set; } = -1;  // day they last came in late
    public int    FairWage    { get; set; }
    public int    Experience  { get; set; }
    public int    RaiseAsk    { get; set; }
}

public sealed class OutfitState
{
    public System.Collections.Generic.List<string> Owned { get; set; } = new();   // suit codes she has acquired
    public string Worn { get; set; } = "own";                                    // what is worn now
    public int    Changes { get; set; }
    public string OwnShoes { get; set; } = "";
}

// =============================================================================
//  Owning the place
//
//  In a place of your own the player isn't trespassing, unless the rule is on;
//  nor is anyone who works for the player there, or whose avatar owns it.
// =============================================================================
[HarmonyPatch]
internal static class OwnPlacePatches
{
    // When on, the game's own trespassing rule applies to the player.
    internal static bool RuleOn;

    [HarmonyPatch(typeof(Human), nameof(Human.IsTrespassing))]
    [HarmonyPostfix]
    private static void General(Human __instance, NewRoom room, ref int trespassEscalation, ref bool __result)
    {
        if (__instance == null) return;
        // The player can arrive here as well as through Player.IsTrespassing, and both paths apply
        // the same Clear.
        if (__instance.isPlayer)
        {
            if (!RuleOn) Clear(__instance, room, ref trespassEscalation, ref __result);
        }
        else if (__result && !__instance.inAirVent)
        {
            var address = room?.gameLocation?.thisAsAddress;
            if (Plugin.WorksForPlayerAt(__instance.humanID, address) || Plugin.AvatarOwns(__instance, address))
            {
                __result = false;
                // Escalation is zeroed along with the result, so a cleared verdict carries no
                // leftover escalation.
                trespassEscalation = 0;
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.IsTrespassing))]
    [HarmonyPostfix]
    private static void PlayerCheck(Player __instance, NewRoom room, ref int trespassEscalation, ref bool __result)
    {
        if (!RuleOn) Clear(__instance, room, ref trespassEscalation, ref __result);
    }

    // On duty with a badge, or in a place of your own, you aren't trespassing.
    private static void Clear(Human who, NewRoom room, ref int trespassEscalation, ref bool result)
    {
        // This only ever turns true into false; it never makes anyone trespass.
        if (!result || who.inAirVent) return;
        // A badge on duty clears trespassing anywhere, not only in the player's own places.
        if (!Plugin.BadgeOnDuty && !IsOwn(room?.gameLocation?.thisAsAddress)) return;
        result = false;
        trespassEscalation = 0;
    }

    internal static bool IsOwn(NewAddress address)
    {
        if (address == null) return false;
        var id = address.id;
        if (id == Plugin.OwnHomeId || id == Plugin.OwnWorkId ||
            id == Plugin.OwnedOfficeId || id == Plugin.OwnedBusinessId ||
            id == Plugin.OwnedBranchId || id == Plugin.PartnerBizId ||
            id == Plugin.ShelterAddressId || Plugin.PlaceAddressIds.Contains(id) ||
            Plugin.PerkAddressIds.Contains(id)) return true;
        // Is this one of your businesses?
        if (Plugin.OwnedBusinessCompanyId >= 0 && address.company != null &&
            address.company.companyID == Plugin.OwnedBusinessCompanyId) return true;
        return Plugin.OwnCompanyId >= 0 && address.company != null &&
               address.company.companyID == Plugin.OwnCompanyId;
    }
}

// In a place of your own, the no-loitering effect is full.
[HarmonyPatch(typeof(UpgradeEffectController), nameof(UpgradeEffectController.GetUpgradeEffect))]
internal static class NoLoiteringAtWorkPatch
{
    private static void Postfix(SyncDiskPreset.Effect effect, ref float __result)
    {
        // Only the no-loitering effect, and only when it isn't already full. Other effects pass
        // through unchanged.
        if (effect != SyncDiskPreset.Effect.NoLoitering || __result >= 1f) return;
        // Without a workplace there is no boost, even in the player's home or office.
        if (Plugin.OwnWorkId < 0) return;                        // no workplace
        // A throw leaves the game's own value in place.
        try { if (OwnPlacePatches.IsOwn(Player.Instance?.currentGameLocation?.thisAsAddress)) __result = 1f; }
        catch { }
    }
}
