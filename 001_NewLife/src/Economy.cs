/*
 * Declares the data kept for the player's shop economy: one owned shop with its staff and its
 * daily and weekly tallies, branches run through a manager, and two immutable records for a
 * burglary and for money taken back from a thief. These types hold no logic. Every class member is
 * a public get/set auto-property, so a new instance starts from the shown initializers and any
 * caller can overwrite them. Several day and id fields start at -1, which the documented members
 * treat as none.
 */
using BepInEx.Logging;
using SodApi;
using System.Text.Json;
using Random = System.Random;

namespace NewLife;

/// <summary>
/// A positional record, so two reports holding the same seven values compare equal, and its values
/// can't be reassigned after construction.
/// </summary>
public sealed record BurglaryReport(int AddressId, string Place, int ThiefId, int Stolen, string OwnerKey, string OwnerName, int ClientId);

/// <summary>
/// Has the same value equality; nothing here limits the sign or range of Amount.
/// </summary>
public sealed record StolenBack(string OwnerKey, int Amount, string Thief, string Detective);


/// <summary>A person you pay.</summary>
public sealed class BizWorker
{
    public string Name { get; set; } = "";
    public string Role { get; set; } = "clerk";
    public int CitizenId { get; set; }
    /// <summary>
    /// A worker created without a wage gets 60; nothing here rejects a zero or negative wage.
    /// </summary>
    public int DailyWage { get; set; } = 60;
    public bool Game { get; set; }
    /// <summary>First day they didn't show; -1 when none.</summary>
    public long SickDay { get; set; } = -1;
}

/// <summary>One shop you own.</summary>
public sealed class BusinessState
{
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "shop";
    public long BoughtDay { get; set; } = -1;
    public AddressRef Unit { get; set; }
    public string OriginalName { get; set; } = "";
    public string OriginalCompanyName { get; set; } = "";
    /// <summary>
    /// Opening hours default to 9 and 18; nothing in this type keeps OpenHour below CloseHour.
    /// </summary>
    public int OpenHour { get; set; } = 9;
    public int CloseHour { get; set; } = 18;
    public int Price { get; set; }
    public int Stock { get; set; } = 40;
    public int PriceLevel { get; set; } = 1;
    public int Reputation { get; set; } = 10;
    public bool ClosedToday { get; set; }
    public int Till { get; set; }
    public int SalesToday { get; set; }
    public int CustomersToday { get; set; }
    public int MissedToday { get; set; }
    public int WeekTakings { get; set; }
    public int WeekWages { get; set; }
    public int WeekStock { get; set; }
    public bool Running { get; set; }
    public bool OwnerAsked { get; set; }
    /// <summary>
    /// These collections start empty rather than null, so a freshly constructed shop can take
    /// staff, upgrades, regulars and events at once.
    /// </summary>
    public List<BizWorker> Staff { get; set; } = new();
    public bool RegularsSeeded { get; set; }
    /// <summary>Id of the company record for this place; -1 when none.</summary>
    public int CompanyId { get; set; } = -1;
    public List<string> Upgrades { get; set; } = new();
    public List<int> Regulars { get; set; } = new();
    /// <summary>
    /// Keys are unique, so setting a count through the indexer for an id that is already present
    /// replaces the old value.
    /// </summary>
    public Dictionary<int, int> RegularMisses { get; set; } = new();
    public long DeliveryDay { get; set; } = -1;
    public int Cash { get; set; }
    public int PendingStock { get; set; }
    public long CourierDay { get; set; } = -1;
    public int CourierAmount { get; set; }
    public long WeekStart { get; set; } = -1;
    public int YdCustomers { get; set; }
    public int YdSales { get; set; }
    public int YdTakings { get; set; }
    public int YdMissed { get; set; }
    public List<string> Events { get; set; } = new();
    public int TodayTakings { get; set; }
    public bool RobbedLastNight { get; set; }
    public bool HeldUpLastNight { get; set; }
    public int HappyHour { get; set; } = -1;
    public int HappyHoursRun { get; set; }
    public int OnHouseToday { get; set; }
    public long InspectDay { get; set; } = -1;
    public int InspectHour { get; set; } = -1;
    public long LastInspected { get; set; } = -1;
    public string LastInspection { get; set; } = "";
    public string RivalName { get; set; } = "";
    public int RivalAddressId { get; set; } = -1;
    public int RivalStrength { get; set; }
    public long RivalUntil { get; set; } = -1;

    public int CrateLeft { get; set; }
    public int CrateTotal { get; set; }
    public float CrateX { get; set; }
    public float CrateY { get; set; }
    public float CrateZ { get; set; }
    public int CrateTurn { get; set; }
}

/// <summary>
/// Mirrors part of BusinessState, with a single manager in place of a staff list; its Reputation
/// starts at 15 rather than 10.
/// </summary>
public sealed class BranchState
{
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "shop";
    public long BoughtDay { get; set; } = -1;
    public AddressRef Unit { get; set; }
    public string OriginalName { get; set; } = "";
    public string OriginalCompanyName { get; set; } = "";
    public int Price { get; set; }
    public int Cash { get; set; }
    public int ManagerId { get; set; } = -1;
    public string ManagerName { get; set; } = "";
    public int ManagerWage { get; set; } = 80;
    public int Reputation { get; set; } = 15;
    public int PriceLevel { get; set; } = 1;
    public bool SendHome { get; set; } = true;
    public long WeekStart { get; set; } = -1;
    public int YdCustomers { get; set; }
    public int YdSales { get; set; }
    public int YdNet { get; set; }
    public int WeekNet { get; set; }
}
