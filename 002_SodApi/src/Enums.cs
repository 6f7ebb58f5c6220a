using System;

namespace SodApi;

/// <summary>
/// None comes first, so a default value is None.
/// </summary>
public enum InteractableIdKind : byte
{
    None,
    Room,
    Furniture,
    World,
}

public enum ActionKey : byte
{
    Auto,
    Primary,
    Secondary,
    Alternative,
}

/// <summary>
/// Any is 31, the union of all five flags (1+2+4+8+16). A new flag must be added to Any by hand.
/// </summary>
[Flags]
public enum ActionTargets : int
{
    None = 0,
    Furniture = 1,
    Items = 2,
    Doors = 4,
    Citizens = 8,
    Other = 16,
    Any = 31,
}

/// <summary>
/// Values are explicit, so reordering members does not change them; the same holds for the other
/// enums numbered explicitly here.
/// </summary>
public enum BreakerKind : int
{
    Security = 0,
    Lights = 1,
    Doors = 2,
}

public enum DoorForceKind : int
{
    Lockpick = 0,

    Barge = 1,
}

public enum CallingCardDrop : int
{
    AtScene = 0,

    Carried = 1,
}

public enum GraffitiSpot : int
{
    Victim = 0,

    NearbyWall = 1,
}

public enum ComputerScreenKind : int
{
    App = 0,
    Boot = 1,
    Login = 2,
    Desktop = 3,
}

// ============================================================================
// Co-op
// ============================================================================

public enum CoopPolicy : byte
{
    ClientSide = 0,
    Compatible = 1,
    RequiredOnAll = 2,
    HostOnly = 3,
}

public enum SaveScope : byte
{
    /// <summary>
    /// SaveSlot is 0, so a default SaveScope is SaveSlot.
    /// </summary>
    SaveSlot = 0,
}

public enum LoadKind : byte
{
    LoadSave = 0,

    NewGame = 1,

    NewCity = 2,
}

public enum BodyReport : byte
{
    Seen,
    Smelled,
    Heard,
}

public enum BuildCollider : int
{
    Box,
    None,
    Mesh,
}

public enum BuildKind : int
{
    /// <summary>
    /// Numbering starts at 1, so default(BuildKind) is no named member; Item, Model and Hide are 2,
    /// 3 and 4.
    /// </summary>
    Furniture = 1,
    Item,
    Model,
    Hide,
}

[Flags]
public enum CitizenBehavior : int
{
    None = 0,
    IgnorePlayers = 1,
    Calm = 2,
    Peaceful = 4,
    Fearless = 8,
    Invulnerable = 16,
    NoKnockout = 32,
    Frozen = 64,
    HostileToPlayers = 128,
}

public enum CitizenConnection : int
{
    Friend,
    Neighbor,
    Housemate,
    Lover,
    Boss,
    WorkTeam,
    WorkOther,
    RegularCustomer,
    RegularStaff,
    FamiliarResidence,
    FamiliarWork,
    PublicFigure,
    Stranger,
    Paramour,
}

public enum CitizenNeed : byte
{
    Sleep,
    Food,
    Drink,
    Fun,
    Hygiene,
    Bladder,
    Drunk,
}

public enum CitizenOrderEnd : byte
{
    None,
    Completed,
    Cancelled,
    Replaced,
    Unreachable,
    Refused,
    CitizenGone,
    TargetGone,
    TimedOut,
    Overridden,
    WorldUnloaded,
    ModUnloaded,
    NoHost,
}

public enum CitizenOrderKind : byte
{
    GoTo,
    Follow,
    Wait,
    LookAt,
    Investigate,
    Flee,
    Pursue,
}

public enum CitizenOrderPriority : byte
{
    Low,
    Normal,
    Urgent,
}

public enum CitizenOrderState : byte
{
    Pending,
    Running,
    Done,
    Failed,
    Cancelled,
}

public enum CitizenReaction : byte
{
    None,
    InvestigatingSight,
    InvestigatingSound,
    Pursuing,
    Searching,
}

public enum CrimeAnswer : byte
{
    Culprit,
    Scene,
    CulpritHome,
}

public enum CrimeDiscovery : byte
{
    PlayerEntersScene,
    Immediately,
    Manual,
}

public enum CrimeEnd : byte
{
    None,
    Solved,
    SolvedByCode,
    WrongAnswer,
    Deadline,
    FailedByCode,
    Cancelled,
}

public enum CrimeKind : byte
{
    Burglary,
    Theft,
    Vandalism,
    Assault,
    Blackmail,
    Other,
}

public enum CrimeScene : byte
{
    VictimHome,
    VictimWork,
}

public enum CrimeState : byte
{
    Staged,
    Discovered,
    Solved,
    Failed,
    Cancelled,
}

public enum DialogOnce : byte
{
    Unlimited,
    PerCitizen,
    PerCitizenPerDay,
    PerWorld,
}

internal enum DialogStepKind : byte
{
    Player,
    Citizen,
    Wait,
    Action,
}

public enum ErrorKind : byte
{
    UnityException,
    UnityError,
    PatchedMethod,
    WrappedPatch,
    ModCallback,
    PluginLoad,
}

internal enum FrameKind : byte
{
    /// <summary>
    /// Numbering starts at 1, so a zero frame kind matches no member.
    /// </summary>
    Internal = 1,
    Message,
    State,
    Handshake,
    Chunk,
}

public enum GamePhase : byte
{
    Boot,
    MainMenu,
    Loading,
    InGame,
}

public enum GameSpeed : byte
{
    Slow,
    Normal,
    Fast,
    VeryFast,
    Simulation,
}

/// <summary>
/// Monday is 0 here, unlike System.DayOfWeek where Sunday is 0.
/// </summary>
public enum GameWeekday : byte
{
    Monday,
    Tuesday,
    Wednesday,
    Thursday,
    Friday,
    Saturday,
    Sunday,
}

public enum HookKind : byte
{
    Before,
    After,
}

/// <summary>
/// All is 31, every flag from WhileTyping through InCutscenes.
/// </summary>
[Flags]
public enum HotkeyAllow : byte
{
    None = 0,
    WhileTyping = 1,
    InMenus = 2,
    InPopups = 4,
    InDialogs = 8,
    InCutscenes = 16,
    All = 31,
}

public enum HudIcon : byte
{
    LookingGlass,
    LightBulb,
    Key,
    Agent,
    Citizen,
    Pin,
    Footprint,
    Document,
    Door,
    Location,
    QuestionMark,
    Eye,
    Books,
    Star,
    Building,
    Hand,
    Run,
    Money,
    Message,
    Lockpick,
    Notebook,
    Empty,
    Skull,
    PassedOut,
    Telephone,
    PrintScanner,
    Resolve,
    Time,
    Tick,
    Cross,
    Camera,
    Vandalism,
    Robbery,
    Picture,
    Fist,
    Handcuffs,
    Trash,
    Food,
}

public enum IllegalKind : byte
{
    Action,
    Flag,
}

public enum IllegalModifierChange : byte
{
    Added,
    Refreshed,
    Removed,
    Expired,
}

[Flags]
public enum IllegalReason : int
{
    None = 0,
    Trespassing = 1,
    IllegalAction = 2,
    EverywhereIllegal = 4,
    ModStatus = 8,
}

public enum ItemEventKind : byte
{
    PickedUp,
    Dropped,
    Used,
    Consumed,
}

public enum ItemPlacement : byte
{
    Homes,
    Workplaces,
    Streets,
    Anywhere,
    PerResident,
}

internal enum ItemDelivery : byte
{
    None,
    GiveAcceptor,
    GiveAll,
    SpawnAt,
    SpawnInHome,
}

public enum ItemStat : byte
{
    Nourishment,
    Hydration,
    Alertness,
    Energy,
    Excitement,
    Chores,
    Hygiene,
    Bladder,
    Heat,
    Drunk,
    Sick,
    Headache,
    Wet,
    BrokenLeg,
    Bruised,
    BlackEye,
    BlackedOut,
    Numb,
    Bleeding,
    Breath,
    StarchAddiction,
    Poisoned,
    Health,
}

/// <summary>
/// Code is 0, so it is the no-flags value. Everywhere is 3, Board plus Dialog.
/// </summary>
[Flags]
public enum JobHiring : byte
{
    Code = 0,
    Board = 1,
    Dialog = 2,
    Everywhere = 3,
}

public enum LeadPerson : int
{
    Nobody,
    Victim,
    Killer,
    VictimsClosest,
    KillersClosest,
    VictimsDoctor,
    KillersDoctor,
    /// <summary>
    /// Numbering jumps to 8 here, leaving 7 unused; KillersLandlord follows as 9.
    /// </summary>
    VictimsLandlord = 8,
    KillersLandlord,
}

public enum LeadPlace : int
{
    VictimHome,
    VictimWork,
    KillerHome,
    KillerWork,
    /// <summary>
    /// KillerDen is 5, leaving 4 unused.
    /// </summary>
    KillerDen = 5,
}

public enum LoadStage : byte
{
    ParsingFile,
    SetupCityBoundary,
    GenerateDistricts,
    GenerateBlocks,
    GenerateDensity,
    GenerateBuildings,
    GeneratePathfinding,
    GenerateBlueprints,
    GenerateCompanies,
    ConnectRooms,
    GenerateCitizens,
    GenerateRelationships,
    GatherData,
    GenerateAirDucts,
    GenerateEvidence,
    GenerateInteriors,
    PrepareCitizens,
    LoadObjects,
    Finalizing,
    SavingData,
    LoadState,
    PreSim,
    LoadComplete,
    /// <summary>
    /// None is 255, outside the stage sequence, so it sorts after every real stage.
    /// </summary>
    None = 255,
}

public enum LongActionKind : byte
{
    Other,
    Lockpick,
    Sabotage,
    Search,
    TakePrint,
    Handcuff,
    Drink,
    Vomit,
    Custom,
}

public enum MapKnowledge : int
{
    Unknown,
    Layout,
    Full,
}

public enum MenuAnchor : byte
{
    AfterMods,
    BeforeLoadGame,
    AfterLoadGame,
    BeforeHelp,
    AfterHelp,
    Top,
    Bottom,
}
