/*
 * Data classes for pets, holding state only. PetList gathers the owned pets, shared supplies
 * (treats, food, ball, leash), lost city pets and lists of handled and taken ids. PetState is one
 * pet's care, sitting job, photo pose, training and leash fields. CityLost describes one lost
 * animal: its owner's home, where it is, and a reward.
 */
using SodApi;

namespace NewLife;

public sealed class PetList
{
    public List<PetState> Pets { get; set; } = new();

    /// <summary>
    /// A fresh list starts with 5 treats and 7 food.
    /// </summary>
    public int Treats { get; set; } = 5;

    public int Food { get; set; } = 7;

    public bool HasBall { get; set; }
    public bool HasLeash { get; set; }

    public long LastSitOffer { get; set; } = -1;

    public List<CityLost> Lost { get; set; } = new();

    public List<int> OrphansHandled { get; set; } = new();

    public List<string> ShelterTaken { get; set; } = new();
}

public sealed class PetState
{
    public int SitPay { get; set; }
    /// <summary>
    /// SitHome and SitUntil start at -1, apart from any real id or day.
    /// </summary>
    public int SitHome { get; set; } = -1;
    public long SitUntil { get; set; } = -1;

    public long SitFedDay { get; set; } = -1;

    public int SitFedDays { get; set; }

    public bool Follows { get; set; }
    public bool Hurt { get; set; }
    public bool Sitting { get; set; }

    public bool HasPhoto { get; set; }
    public float PhotoX { get; set; }
    public float PhotoY { get; set; }
    public float PhotoZ { get; set; }
    public float PhotoYaw { get; set; }

    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    public long Since { get; set; } = -1;
    /// <summary>
    /// Scale defaults to 1, and Happy to 70.
    /// </summary>
    public float Scale { get; set; } = 1f;

    public string Look { get; set; } = "";

    public int Hunger { get; set; }
    public int Happy { get; set; } = 70;
    public int StarveHours { get; set; }
    public int SadHours { get; set; }
    public bool Sick { get; set; }

    public string Collar { get; set; } = "";

    public long LastWalkDay { get; set; } = -1;

    public long WarnDay { get; set; } = -1;

    /// <summary>
    /// Training progress, one step count per string key.
    /// </summary>
    public Dictionary<string, int> TrickSteps { get; set; } = new();

    public bool Leashed { get; set; }

    public string SitOwner { get; set; } = "";
}

public sealed class CityLost
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    public string Owner { get; set; } = "";
    public int HomeId { get; set; } = -1;
    public string HomeName { get; set; } = "";
    public int PlaceId { get; set; } = -1;
    public string PlaceName { get; set; } = "";
    public int Reward { get; set; }
    public long Day { get; set; }
    public bool Follows { get; set; }
    public bool Swept { get; set; }
}
