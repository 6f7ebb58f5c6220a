/*
 * Mutable state for one adopted life, held as settable properties with defaults. It covers the
 * citizen target or own-life flag, home and work, the shift schedule and pay, the partner, the
 * stall position, codes, trust undo records, daily counters, task cooldowns, secrets and credit
 * figures. IsActive is the only computed member. TrustUndo is the per-person record that
 * Relationships.Apply produces and Relationships.Undo reads back.
 */
using System.Text.Json;
using SodApi;

namespace NewLife;

public sealed class Life
{
    /// <summary>
    /// A life counts as active when it follows a valid citizen or when Own is set, so an own life
    /// needs no target.
    /// </summary>
    public bool IsActive => Target.IsValid || Own;

    public bool Own { get; set; }
    public string Name { get; set; } = "";
    public SodApi.CitizenRef Target { get; set; }
    public SodApi.AddressRef Home { get; set; }
    public SodApi.AddressRef Work { get; set; }
    public string JobTitle { get; set; } = "";
    /// <summary>
    /// The shift defaults to 9 to 17, stored as float hours.
    /// </summary>
    public float ShiftStart { get; set; } = 9;
    public float ShiftEnd { get; set; } = 17;
    public List<string> WorkDays { get; set; } = new();
    public int HourlyWage { get; set; } = 15;
    public int UnpaidWage { get; set; }
    public int TotalEarned { get; set; }
    public long StartDay { get; set; }
    public bool WarnedToday { get; set; }

    public SodApi.CitizenRef Partner { get; set; }
    public string PartnerName { get; set; } = "";

    public float StallX { get; set; }
    public float StallY { get; set; }
    public float StallZ { get; set; }
    public bool StallChecked { get; set; }
    public string StallStreet { get; set; } = "";

    public string HomeCode { get; set; } = "";
    public string WorkCode { get; set; } = "";
    public string PersonalCode { get; set; } = "";

    /// <summary>
    /// Holds TrustUndo records of the kind Relationships.Apply returns and Relationships.Undo
    /// consumes.
    /// </summary>
    public List<TrustUndo> Trust { get; set; } = new();

    public int TasksToday { get; set; }
    public int BonusToday { get; set; }
    public int CareerPoints { get; set; }
    public int Promotions { get; set; }
    public int ShiftHours { get; set; }
    public int ShiftHoursAtWork { get; set; }
    public int Warnings { get; set; }
    public int GoodShifts { get; set; }

    public int HappyDays { get; set; }
    public bool WorkedThisHour { get; set; }
    public Dictionary<string, long> TaskCooldowns { get; set; } = new();
    public Dictionary<string, int> TaskCountsToday { get; set; } = new();

    public List<Secret> Secrets { get; set; } = new();
    public bool SecretsRolled { get; set; }
    public int PartnerMood { get; set; } = 70;
    public long PartnerTimeDay { get; set; } = -1;
    public long PartnerGiftDay { get; set; } = -1;
    public long LastEveningDay { get; set; } = -1;

    public int CreditToday { get; set; }
    public int CreditTasksToday { get; set; }
    public int CreditFromLife { get; set; }
    public string PartnerBirthday { get; set; } = "";
    public long CareerOfferDay { get; set; } = -1;

    public int ShiftTasksStart { get; set; } = -1;
    public int ShiftHoursDue { get; set; }
    public int ShiftHoursWorked { get; set; }

    public long OwnCredit { get; set; } = -1;
    public int OwnPerkCount { get; set; } = -1;
}

/// <summary>Undo record for one person's acquaintance with the player.</summary>
public sealed class TrustUndo
{
    /// <summary>
    /// Undo turns this id back into a live Human through a SodApi.CitizenRef cast; records whose
    /// person is gone are skipped.
    /// </summary>
    public int HumanId { get; set; }
    /// <summary>
    /// When Created is set, the acquaintance was made for the player, so undo zeroes like and known
    /// and clears its connections. Otherwise Like and Known hold the prior values to put back, and
    /// Added the connections to take away.
    /// </summary>
    public bool Created { get; set; }
    /// <summary>
    /// Apply fills Like and Known only when an acquaintance already existed; otherwise they stay 0
    /// and Undo writes 0 anyway.
    /// </summary>
    public float Like { get; set; }
    public float Known { get; set; }
    /// <summary>
    /// Holds only the connections Apply added, so removing them leaves the connections the player
    /// had before.
    /// </summary>
    public List<Acquaintance.ConnectionType> Added { get; set; } = new();
}
