using System.Text.Json;
using System.Text.Json.Nodes;
using BepInEx.Logging;
using SodApi;

namespace NewLife;

/// <summary>Everything we keep on top of the game's own save.</summary>
public sealed class PlayerSave
{
    /// <summary>
    /// Object members have no initializer and are null when missing from the file.
    /// </summary>
    public Life Life { get; set; }
    public int Money { get; set; } = -1;          // -1 = not yet recorded
    /// <summary>
    /// Same -1 default as Money.
    /// </summary>
    public int SocialCredit { get; set; } = -1;
    public StartState Start { get; set; }
    public OfficeState Office { get; set; }
    public BusinessState Business { get; set; }
    public RomanceState Romance { get; set; }
    public LifeMemory Lives { get; set; }
    public CamState Cameras { get; set; }
    public PetState Pet { get; set; }
    public PetList Pets { get; set; }
    public List<SavedPetFurniture> PetFurniture { get; set; }
    /// <summary>Campaign day this was written on.</summary>
    public long SavedDay { get; set; }
}
