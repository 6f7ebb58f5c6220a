/*
 * Declares the value sets used across the API, most of them public and a few internal. Many
 * members are aliases that share another member's number, so they compare equal, may print under
 * either name, and cannot appear as separate cases in one switch. [Flags] sets combine by bitwise
 * OR. Several sets are read from or cast to game or transport values by number, so reordering or
 * inserting members changes what those numbers mean.
 */
using System;

namespace SodApi;

/// <summary>
/// None is 0, so a zero-initialised kind names no id space.
/// </summary>
public enum InteractableIdKind : byte
{
    None,
    Room,
    Furniture,
    World,
}

/// <summary>
/// Automatic is an alias of Auto, and both are 0, the default value.
/// </summary>
public enum ActionKey : byte
{
    Auto,
    Primary,
    Secondary,
    Alternative,
    Automatic = Auto,
}

/// <summary>
/// Each target is its own bit, and Any (31) is all five ORed together; the singular, People,
/// Civilians and Misc names are aliases. For example, Doors | Citizens is 4 | 8 = 12.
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
    Citizen = Citizens,
    People = Citizens,
    Civilians = Citizens,
    Door = Doors,
    Misc = Other,
}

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

/// <summary>
/// Street is an alias of NearbyWall (1), so once stored the two cannot be told apart.
/// </summary>
public enum GraffitiSpot : int
{
    Victim = 0,

    NearbyWall = 1,

    Street = NearbyWall,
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

/// <summary>
/// Only three values are distinct: SaveSlot 0, World 1 and PerPlayer 2. PerSave, Location and
/// KeepOnReinstall all equal World, and Character equals PerPlayer.
/// </summary>
public enum SaveScope : byte
{
    SaveSlot = 0,
    World,
    PerPlayer,
    PerSave = World,
    Location = World,
    KeepOnReinstall = World,
    Character = PerPlayer,
}

/// <summary>
/// Continue and Saved are aliases of LoadSave (0), which is also the default.
/// </summary>
public enum LoadKind : byte
{
    LoadSave = 0,

    NewGame = 1,

    NewCity = 2,

    Continue = LoadSave,

    Saved = LoadSave,
}

public enum BodyReport : byte
{
    Seen,
    Smelled,
    Heard,
}

/// <summary>
/// Box is 0, so a default collider choice is Box, not None.
/// </summary>
public enum BuildCollider : int
{
    Box,
    None,
    Mesh,
}

/// <summary>
/// Numbering starts at 1 (Item 2, Model 3, Hide 4), so a zero-initialised BuildKind matches no
/// named member.
/// </summary>
public enum BuildKind : int
{
    Furniture = 1,
    Item,
    Model,
    Hide,
}

/// <summary>
/// There is one bit per behaviour, from 1 to 128, and None (0) sets none of them. For example, Calm
/// | Frozen is 2 | 64 = 66.
/// </summary>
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

/// <summary>
/// Members are numbered 0 to 13 in declaration order, Friend through Paramour, so inserting a
/// member renumbers every later one.
/// </summary>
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

/// <summary>
/// Running is an alias of None (0), so a default end reads as both; Bad is an alias of Refused.
/// </summary>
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
    Running = None,
    Bad = Refused,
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

/// <summary>
/// Low is 0, so a default priority is Low, not Normal.
/// </summary>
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

/// <summary>
/// Unknown is an alias of Staged (0), so a default state reads as Staged.
/// </summary>
public enum CrimeState : byte
{
    Staged,
    Discovered,
    Solved,
    Failed,
    Cancelled,
    Unknown = Staged,
}

/// <summary>
/// None and Never both equal Unlimited (0), which is also the default.
/// </summary>
public enum DialogOnce : byte
{
    Unlimited,
    PerCitizen,
    PerCitizenPerDay,
    PerWorld,
    PerConversation,
    None = Unlimited,
    Never = Unlimited,
}

/// <summary>
/// Say is an alias of Player (0).
/// </summary>
internal enum DialogStepKind : byte
{
    Player,
    Citizen,
    Wait,
    Action,
    Say = Player,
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

/// <summary>
/// Numbering starts at 1: Internal 1, Message 2, State 3, Handshake 4, Chunk 5. A zero byte is
/// therefore no named kind. Kit and Manifest are aliases of Internal and Handshake.
/// </summary>
internal enum FrameKind : byte
{
    Internal = 1,
    Message,
    State,
    Handshake,
    Chunk,
    Kit = Internal,
    Manifest = Handshake,
}

/// <summary>
/// Boot (0) has three aliases, None, BootLogos and Startup, so a default phase is Boot.
/// </summary>
public enum GamePhase : byte
{
    Boot,
    MainMenu,
    Loading,
    InGame,
    None = Boot,
    BootLogos = Boot,
    Startup = Boot,
}

/// <summary>
/// Slow is 0, so a default speed is Slow rather than Normal (1).
/// </summary>
public enum GameSpeed : byte
{
    Slow,
    Normal,
    Fast,
    VeryFast,
    Simulation,
}

/// <summary>
/// Monday is 0 and Sunday 6, so a default weekday is Monday.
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
/// All (31) is the OR of the five contexts, and None allows none of them. For example, InMenus |
/// InPopups is 6.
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

/// <summary>
/// Members are numbered 0 (LookingGlass) to 37 (Food) in declaration order, with no aliases.
/// </summary>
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

/// <summary>
/// Reasons combine as bits. For example, Trespassing | ModStatus is 1 | 8 = 9.
/// </summary>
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

/// <summary>
/// Members are numbered 0 (Nourishment) to 22 (Health) in declaration order.
/// </summary>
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
/// Code is 0, meaning neither Board nor Dialog is set; Everywhere (3) is Board | Dialog.
/// </summary>
[Flags]
public enum JobHiring : byte
{
    Code = 0,
    Board = 1,
    Dialog = 2,
    Everywhere = 3,
}

/// <summary>
/// Members run in order up to KillersDoctor (6), then jump: VictimsLandlord is 8 and
/// KillersLandlord 9, so 7 has no name.
/// </summary>
public enum LeadPerson : int
{
    Nobody,
    Victim,
    Killer,
    VictimsClosest,
    KillersClosest,
    VictimsDoctor,
    KillersDoctor,
    VictimsLandlord = 8,
    KillersLandlord,
}

/// <summary>
/// VictimHome is 0 through KillerWork 3, then KillerDen is 5, so 4 has no name.
/// </summary>
public enum LeadPlace : int
{
    VictimHome,
    VictimWork,
    KillerHome,
    KillerWork,
    KillerDen = 5,
}

/// <summary>
/// Stages run from 0 (ParsingFile) to 22 (LoadComplete) in declaration order. None is 255, the
/// byte's top value, so a default LoadStage is ParsingFile, not None.
/// </summary>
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

// ============================================================================
// Events, sync and settings
// ============================================================================

/// <summary>Local is 0, so a default origin is this machine.</summary>
public enum Origin : byte
{
    Local,
    Remote,
    Restore,
    World,
}

/// <summary>
/// Where a handler runs. Only Everywhere, Authority and Owner filter; the other names are older
/// spellings of those two. Any is the highest stored value.
/// </summary>
public enum Run : byte
{
    Everywhere,
    Authority,
    Owner,
    Local,
    Any,
    /// <summary>
    /// Everywhere carries nine aliases, Always through SessionBound; HostOnly is the only alias of
    /// Authority.
    /// </summary>
    Always = Everywhere,
    Immediate = Everywhere,
    Direct = Everywhere,
    Play = Everywhere,
    OnceGame = Everywhere,
    Before = Everywhere,
    Main = Everywhere,
    Engine = Everywhere,
    SessionBound = Everywhere,
    HostOnly = Authority,
}

/// <summary>
/// Shared equals Host (0), so a default Sync is Host.
/// </summary>
public enum Sync : byte
{
    Host,
    Local,
    Shared = Host,
}

public enum TuningScope : byte
{
    Local,
    Session,
}

public enum SettingKind : byte
{
    Toggle,
    Number,
    Choice,
    Text,
}

/// <summary>Header is 0: a default row kind is a plain, non-interactive row.</summary>
public enum RowKind : byte
{
    Header,
    Text,
    Toggle,
    Slider,
    Choice,
    Button,
    Hotkey,
    Status,
}

public enum SlotChange : byte
{
    Set,
    Loaded,
    Remote,
    Reset,
}

/// <summary>The first four go on the wire (0..3); the rest are other names for them.</summary>
public enum NotifyStyle : byte
{
    Normal,
    Success,
    Warning,
    Error,
    Info = Normal,
    Note = Normal,
    Neutral = Normal,
    Subtle = Normal,
    Message = Normal,
    Objective = Normal,
    Toast = Normal,
    Good = Success,
    Positive = Success,
    Warn = Warning,
    Alert = Warning,
    Caution = Warning,
    Important = Warning,
    NeedsAttention = Warning,
    Bad = Error,
    Negative = Error,
    Urgent = Error,
}

public enum TimerKind : byte
{
    None,
    After,
    At,
    Every,
}

public enum TimerState : byte
{
    None,
    Pending,
    Done,
}

// ============================================================================
// Net
// ============================================================================

/// <summary>Numbered like the transport's NetRole; None, Single and Solo are other names for Offline.</summary>
public enum SessionRole : byte
{
    Offline = 0,
    Host = 1,
    Client = 2,
    None = Offline,
    Single = Offline,
    Solo = Offline,
}

public enum NetChange : byte
{
    Set,
    Added,
    Removed,
    Cleared,
    Reset,
}

/// <summary>Numbered like the transport's Delivery, which it is cast to.</summary>
public enum NetDelivery : byte
{
    ReliableOrdered = 0,
    ReliableUnordered = 1,
    Sequenced = 2,
    Unreliable = 3,
    /// <summary>
    /// Reliable is an alias of ReliableOrdered (0).
    /// </summary>
    Reliable = ReliableOrdered,
}

/// <summary>
/// AnyPlayer is an alias of Anyone (0), which is also the default.
/// </summary>
public enum Senders : byte
{
    Anyone,
    Host,
    Clients,
    AnyPlayer = Anyone,
}

/// <summary>
/// Waiting is 0, so a default peer status is Waiting.
/// </summary>
public enum NetPeerStatus : byte
{
    Waiting,
    HasSodApi,
    NoSodApi,
}

public enum ShareMode : byte
{
    Shared,
    Own,
}

// ============================================================================
// Patching
// ============================================================================

public enum PatchOutcome : byte
{
    Applied,
    Skipped,
    TargetMissing,
    Threw,
    AsyncStubRefused,
    ByRefArgument,
    SharedBody,
    FoldedAlias,
}

/// <summary>
/// None (0) allows neither option; AllowAsyncStub | AllowByRef is 3.
/// </summary>
[Flags]
public enum PatchOptions : byte
{
    None = 0,
    AllowAsyncStub = 1,
    AllowByRef = 2,
}

public enum PatchConflictKind : byte
{
    Shared,
    Skipping,
    Transpiled,
}

// ============================================================================
// UI
// ============================================================================

/// <summary>
/// The first five each have their own sorting band (see OverlayService.NextOrder); later values
/// share the top band.
/// </summary>
public enum OverlayLayer : byte
{
    Background,
    Hud,
    Window,
    Modal,
    Top,
    Screen,
    Menu,
    Overlay,
    HudPop,
}

/// <summary>Always is 0, so a new overlay shows everywhere.</summary>
public enum OverlayVisibility : byte
{
    Always,
    InWorld,
    InMenus,
    Visible = Always,
    /// <summary>
    /// InGame and WhileInGame both equal InWorld (1).
    /// </summary>
    InGame = InWorld,
    WhileInGame = InWorld,
}

/// <summary>
/// The nine positions are numbered row by row over a 3×3 grid, TopLeft 0 to BottomRight 8, and Fill
/// is 9. The Center and Middle names are aliases of the edge members.
/// </summary>
public enum UiAnchor : byte
{
    TopLeft,
    Top,
    TopRight,
    Left,
    Center,
    Right,
    BottomLeft,
    Bottom,
    BottomRight,
    Fill,
    TopCenter = Top,
    TopMiddle = Top,
    MiddleLeft = Left,
    CenterLeft = Left,
    BottomCenter = Bottom,
    BottomMiddle = Bottom,
}

public enum UiDesignTarget : byte
{
    Overlay,
    Computer,
}

public enum MenuScope : byte
{
    Always,
    TitleScreen,
    Both,
}

// ============================================================================
// Content
// ============================================================================

public enum QuestGoalKind : byte
{
    /// <summary>
    /// Members are numbered 0 (Go) to 31 (CustomLocal) with no aliases, so similar names such as Go
    /// and GoTo are separate values.
    /// </summary>
    Go,
    GoTo,
    Visit,
    VisitAt,
    Reach,
    At,
    Stay,
    StayNear,
    StayUnseen,
    StayWatching,
    Leave,
    Wait,
    Follow,
    Tail,
    TalkTo,
    Ask,
    Answer,
    Report,
    Get,
    PickUp,
    Bring,
    Deliver,
    Use,
    UseIn,
    Inspect,
    Discover,
    Killed,
    KnockedOut,
    Restrain,
    Manual,
    Custom,
    CustomLocal,
}

public enum RoleKind : byte
{
    Citizen,
    Item,
    Place,
}

public enum OfferKind : byte
{
    Citizen,
    Message,
    AfterQuest,
}

public enum QuestRepeat : byte
{
    Once,
    PerDay,
    Always,
}

public enum QuestLevel : byte
{
    Easy,
    Normal,
}

public enum QuestSplit : byte
{
    Acceptor,
    Finisher,
    Everyone,
    Divided,
}

public enum QuestPlaceKind : byte
{
    None,
    Address,
    Building,
}

/// <summary>Anyone is 0: a goal left on the default rule is completed by any player.</summary>
public enum QuestCompletion : byte
{
    Anyone,
    Acceptor,
    AllPlayers,
}

/// <summary>Read from the game's MurderController.MurderState by number.</summary>
public enum MurderPhase : byte
{
    None,
    AcquireEquipment,
    Research,
    TravellingTo,
    Executing,
    Post,
    Escaping,
    Unsolved,
    Solved,
}

/// <summary>Matched to the game's MurderPreset.CaseType by number.</summary>
public enum MurderCaseKind : byte
{
    Murder,
    Kidnap,
}

/// <summary>
/// Home through Den are the bits 1 to 16. Anywhere (32) is its own bit, not the OR of the others,
/// which would be 31.
/// </summary>
[Flags]
public enum MurderPlaces : byte
{
    None = 0,
    Home = 1,
    Work = 2,
    Public = 4,
    Streets = 8,
    Den = 16,
    Anywhere = 32,
}

public enum MurderPlanResult : byte
{
    Planned,
    NotHost,
    NotReady,
    Busy,
    LoopOff,
    BadCitizen,
    BadStyle,
}

public enum TraceKind : byte
{
    Fingerprint,
    Footprint,
    Blood,
}

/// <summary>
/// There is no named 0 value, so a default TipDelivery matches neither flag; Notify | Phone is 3.
/// </summary>
[Flags]
public enum TipDelivery : byte
{
    Notify = 1,
    Phone = 2,
}

/// <summary>Read from the game's NewBuilding.AlarmTargetMode by number.</summary>
public enum SecurityTargets : byte
{
    IllegalActivity,
}

public enum SecurityDeviceKind : byte
{
    Other,
    Camera,
    Sentry,
    GasVent,
    Laser,
}

public enum SyncDiskChange : byte
{
    Installed,
    Upgraded,
    Uninstalled,
}

public enum SyncDiskEffectReason : byte
{
    Installed,
    Upgraded,
    Uninstalled,
    Restored,
    ModUnloaded,
    WorldUnloaded,
}

/// <summary>Indexes AudioBuses' levels: effects, ambience, UI, then the soundtrack.</summary>
public enum SoundBus : byte
{
    Effects,
    Ambience,
    Ui,
    Music,
}

/// <summary>See News: 0 main headline, 1 second article, 2 small story, 3 the ad.</summary>
public enum NewsSlot : byte
{
    MainHeadline,
    Headline,
    Second,
    Ad,
}

/// <summary>None is 0, the state with no mode running.</summary>
public enum ModePhase : byte
{
    None,
    Off,
    Countdown,
    Playing,
    Break,
}

public enum WorkPcTask : byte
{
    None,
    DataEntry,
    Invoices,
    Register,
    Sorting,
    Typing,
    Custom,
}
