// Stand-in for the game's presets (ScriptableObject data assets): the members the mods use, written from their callers.
using System;
using System.Runtime.CompilerServices;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public partial class AIActionPreset : SoCustomComparison
{
    public AIActionPreset.ActionLocation actionLocation;
    public bool allowInteractionAtRecognitionRange;
    public List<FirstPersonItem> availableWhenItemsSelected = new();
    public float chanceOfOnArrival;
    public float chanceOfOnComplete;
    public float chanceOfOnTrigger;
    public float chanceOfWhileArrived;
    public float chanceOfWhileJourney;
    public List<AIActionPreset.CheckActionAgainstState> checkActionAgainstState = new();
    public bool completableAction;
    public bool confirmActionLocation;
    public bool deactivateAllowed;
    public bool debug;
    public InteractablePreset.InteractionKey defaultKey;
    public bool disableUIDisplay;
    public bool doorsAllowed;
    public bool enableImmediateCompletionWhenFarAway;
    public bool executeThisOnComplete;
    public AIActionPreset.ActionFacingDirection facing;
    public bool findOverrideWithHome;
    public List<AIActionPreset.AutomaticAction> forcedActionsOnArrival = new();
    public List<AIActionPreset.AutomaticAction> forcedActionsOnComplete = new();
    public List<InteractablePreset> forcedActive = new();
    public bool forceRun;
    public bool holsterCurrentItemOnAction;
    public bool ignoreLockedDoors;
    public int inputPriority;
    public List<RoomConfiguration.AILightingBehaviour> lightingBehaviour = new();
    public bool lookAround;
    public Vector2 minutesTakenRange;
    public List<SpeechController.Bark> onArrivalBark = new();
    public List<SpeechController.Bark> onCompleteBark = new();
    public bool onlyAvailableWhenItemSelected;
    public List<SpeechController.Bark> onTriggerBark = new();
    public AIActionPreset.ActionFinding onUnableToFindLocation;
    public AIActionPreset.ActionBusy onUsePointBusy;
    public float repeatDelayOnActionFail;
    public float repeatDelayOnActionSuccess;
    public bool repeatOnComplete;
    public List<RoomTypePreset> searchRoomType = new();
    public AIActionPreset.FindSetting searchSetting;
    public List<InteractablePreset.SwitchState> switchStatesOnEnd = new();
    public bool throwObjectsAtTarget;
    public bool unavailableWhenItemSelected;
    public List<FirstPersonItem> unavailableWhenItemsSelected = new();
    public AIActionPreset.CombatPose useCombatPose;
    public List<SpeechController.Bark> whileArrivedBark = new();
    public List<SpeechController.Bark> whileJourneyBark = new();
    public enum AISpeechPreset {  }
    public enum ActionBusy { Wait }
    public enum ActionFacingDirection { NoChange }
    public enum ActionFinding { Abort }
    public enum ActionLocation { ThisLocation }
    public partial class AutomaticAction : Il2CppSystem.Object
    {
    }
    public partial class CheckActionAgainstState : Il2CppSystem.Object
    {
    }
    public enum CombatPose { Disabled }
    public enum DoorRule { NoChange }
    public enum FindSetting { Any }
}

public partial class AIGoalPreset : SoCustomComparison
{
    public bool actionFoundRoomBecomesPassedRoom;
    public AIGoalPreset.GoalActionSource actionSource;
    public List<AIGoalPreset.GoalActionSetup> actionsSetup = new();
    public bool allowEnforcersEverywhere;
    public bool allowPottering;
    public bool allowTrespass;
    public List<OccupationPreset> appliedToTheseJobs = new();
    public int basePriority;
    public bool cancelAfterTime;
    public bool cancelIfLate;
    public AIGoalPreset.GoalCategory category;
    public float chanceOfOnTrigger;
    public bool completable;
    public bool diabledMugging;
    public bool disableActionInsertions;
    public bool disableSave;
    public bool disableThrowing;
    public bool dontUpdateGoalPriorityWhileActive;
    public AIActionPreset.DoorRule doorRule;
    public bool forcePriorityUpdateOnCreation;
    public AIGoalPreset.FurnitureOption furnitureOption;
    public List<AIGoalPreset.GoalModifierRule> goalModifiers = new();
    public List<AIGoalPreset> ifGoalsPresent = new();
    public bool interuptable;
    public List<RoomConfiguration.AILightingBehaviour> lightingBehaviour = new();
    public AIGoalPreset.LocationOption locationOption;
    public bool loopingActions;
    public Vector2 minMaxPriority;
    public List<InteractablePreset> onlyIfFeaturesItemsAtHome = new();
    public List<SpeechController.Bark> onTriggerBark = new();
    public bool overrideLightingBehaviour;
    public bool passedGamelocationIsImportant;
    public List<AIActionPreset> potterActions = new();
    public AIGoalPreset.RainFactor rainFactor;
    public bool raiseAlarm;
    public int randomVariance;
    public float repeatDelayOnBusy;
    public float repeatDelayOnFinishActions;
    public float repeatDelayOnInterupt;
    public AIGoalPreset.RoomOption roomOption;
    public bool startingGoal;
    public bool trashConsumablesOnActivate;
    public List<AIGoalPreset.GoalCategory> uninteruptableByCategories = new();
    public bool unteruptableByFollowingCategories;
    public bool useInteruptionThreshold;
    public bool useTiming;
    public enum ActionCondition { Always }
    public enum FurnitureOption { Any }
    public partial class GoalActionSetup : Il2CppSystem.Object
    {
        public List<AIActionPreset> actions = new();
        public float chance;
        public AIGoalPreset.ActionCondition condition;
        public List<AIGoalPreset.StatusModifierRule> statusModifiers = new();
        public List<AIGoalPreset.GoalModifierRule> traitModifiers = new();
    }
    public enum GoalActionSource { Default }
    public enum GoalCategory { Expedient }
    public partial class GoalModifierRule : Il2CppSystem.Object
    {
    }
    public enum LocationOption { AnyLandValid }
    public enum RainFactor { NoChange }
    public enum RoomOption { Any }
    public partial class StatusModifierRule : Il2CppSystem.Object
    {
    }
}

public partial class AddressPreset : SoCustomComparison
{
    public int baseScore;
    public int baseScoreFrequencyPenalty;
    public CompanyPreset company;
    public List<LayoutConfiguration> compatible = new();
    public List<BuildingPreset> limitToBuildings = new();
    public int maxInstances;
    public Vector2 minMaxFloors;
    public List<RoomConfiguration> roomConfig = new();
    public bool useOwnSecuritySystem;
    public bool forcePick;
}

public partial class ArtPreset : SoCustomComparison
{
    public bool allowInCommerical;
    public bool allowInLobby;
    public bool allowInResidential;
    public bool allowOnStreet;
    public int basePriority;
    public int cleanness;
    public bool disable;
    public int emotive;
    public int loudness;
    public Material material;
    public float maximumWealth;
    public float minimumWealth;
    public int modernity;
    public bool mustRequireTraitFromBelow;
    public List<ArtPreset.ArtOrientation> orientationCompatibility = new();
    public float pixelScaleMultiplier;
    public Texture2D texturePreview;
    public List<ArtPreset.ArtPreference> traitModifiers = new();
    public bool useDynamicText;
    public enum ArtOrientation { graffiti, landscape, picture, portrait }
    public partial class ArtPreference : Il2CppSystem.Object
    {
    }
}

public partial class AudioEvent : SoCustomComparison
{
    public float audioFocus;
    public string guid;
    public float hearingRange;
    public bool isDummyEvent;
    public float masterVolumeScale;
    public bool urgentResponse;
}

public partial class BookPreset : SoCustomComparison
{
    public string author;
    public float baseChance;
    public Material bookMaterial;
    public Mesh bookMesh;
    public string bookName;
    public float common;
    public string ddsMessage;
    public List<BookPreset.BookGenre> genre = new();
    public bool isSeries;
    public List<CharacterTrait.TraitPickRule> pickRules = new();
    public int seriesNumber;
    public BookPreset.BookSeries seriesTag;
    public BookPreset.SpawnRules spawnRule;
    public partial class BookGenre : Il2CppSystem.Object
    {
    }
    public enum BookSeries { None }
    public enum SpawnRules { NoPrefabSpawn }
}

public partial class BuildingPreset : SoCustomComparison
{
    public bool boundary;
    public bool boundaryCorner;
    public int floorCount;
    public bool nonEnterable;
    public GameObject prefab;
    public List<BuildingPreset.InteriorFloorSetting> floorLayouts = new();
    public BuildingPreset.ZoneType displayedZone;
    public StairwellPreset stairwellRegular;
    public StairwellPreset stairwellLarge;
    public List<BuildingPreset.InteriorFloorSetting> basementLayouts = new();
    public partial class InteriorFloorSetting : Il2CppSystem.Object
    {
        public List<TextAsset> blueprints = new();
        public int floorsWithThisSetting;
    }
    public enum LandValue { veryLow, low, medium, high, veryHigh }
    public enum ZoneType { residential, commercial, industrial, municipal, park }
}

public partial class CharacterTrait : SoCustomComparison
{
    public enum RuleType { ifAnyOfThese, ifNoneOfThese }
    public partial class TraitPickRule : Il2CppSystem.Object
    {
    }
}

public partial class ClothesPreset : SoCustomComparison
{
    public ClothesPreset.ClothingColourSource baseColourSource;
    public List<ColourPalettePreset> colour1 = new();
    public ClothesPreset.ClothingColourSource colour1Source;
    public List<ColourPalettePreset> colour2 = new();
    public ClothesPreset.ClothingColourSource colour2Source;
    public List<ColourPalettePreset> colour3 = new();
    public ClothesPreset.ClothingColourSource colour3Source;
    public List<ColourPalettePreset> colourBase = new();
    public List<CitizenOutfitController.CharacterAnchor> covers = new();
    public bool isHead;
    public List<ClothesPreset.OutfitCategory> outfitCategories = new();
    public int priority;
    public List<Descriptors.BuildType> suitableForBuilds = new();
    public List<Human.Gender> suitableForGenders = new();
    public List<ClothesPreset.ClothingTags> tags = new();
    public enum ClothingColourSource { EmployerColour, HairColour, NoColourChange, NoneSelected, SkinColour }
    public enum ClothingTags { none }
    public enum OutfitCategory { bed, casual, Casual, outdoorsCasual, outdoorsSmart, outdoorsWork, smart, undressed, work }
}

public partial class ColourPalettePreset : SoCustomComparison
{
    public List<PaletteColour> colours = new();
    public partial class PaletteColour : Il2CppSystem.Object { public Color colour; }
}

public partial class ColourSchemePreset : SoCustomComparison
{
}

public partial class CompanyPreset : SoCustomComparison
{
    public bool enableSelling;
    public List<MenuPreset> menus = new();
    public int previousFakeSalesRecords;
    public bool recordSalesData;
    public string GetIDName() => name;
}

public partial class CruncherAppPreset : SoCustomComparison
{
    public bool alwaysInstalled;
    public bool alwaysLoad;
    public List<GameObject> appContent = new();
    public Sprite cursorSprite;
    public Sprite desktopIcon;
    public bool loadBackground;
    public float loadDemand;
    public Sprite loadedBackground;
    public float loadTime;
    public AudioEvent onExitSound;
    public AudioEvent onFinishedLoadingSound;
    public AudioEvent onStartSound;
    public Color screenLightColourOnFinishLoad;
    public Color screenLightColourOnLoad;
    public bool useCursor;
    public bool useTimer;
}

public partial class DesignStylePreset : SoCustomComparison
{
}

public partial class DialogPreset : SoCustomComparison
{
    public int cost;
    public bool defaultOption;
    public bool displayAsIllegal;
    public List<DialogPreset> followUpDialogFail = new();
    public List<DialogPreset> followUpDialogSuccess = new();
    public bool ignoreActiveJobRequirement;
    public DialogPreset.InputSetting inputBox;
    public List<CharacterTrait.TraitPickRule> modifySuccessChanceTraits = new();
    public string msgID;
    public int ranking;
    public bool removeAfterSaying;
    public List<DialogPreset> removeDialog = new();
    public List<DialogPreset> removeDialogOnFail = new();
    public List<DialogPreset> removeDialogOnSuccess = new();
    public List<AIActionPreset.AISpeechPreset> responses = new();
    public DialogPreset.SpecialCase specialCase;
    public Evidence.DataKey tiedToKey;
    public bool useSuccessTest;
    public int GetCost(Actor saysTo, Actor saidBy) => cost;
    public enum InputSetting { none }
    public enum SpecialCase { none }
}

public partial class DistrictPreset : SoCustomComparison
{
}

public partial class DoorPairPreset : SoCustomComparison
{
    public bool canFeatureDoor;
    public bool divider;
    public string id;
    public bool isFence;
    public DoorPairPreset.WallSectionClass sectionClass;
    public enum WallSectionClass { cutaway, Door, door, EntranceSingle, hole, PairedDoor, Solid, solidWall, Window, window, windowLarge, WindowSill }
}

public partial class DoorPreset : SoCustomComparison
{
    public DoorPreset.LockType lockType;
    public enum LockType {  }
}

public partial class FactPreset : SoCustomComparison
{
}

public partial class FirstPersonItem : SoCustomComparison
{
    public List<FirstPersonItem.FPSInteractionAction> actions = new();
    public SpeechController.Bark bark;
    public float barkTriggerChance;
    public string triggerTutorial;
    public partial class FPSInteractionAction : Il2CppSystem.Object
    {
        public AIActionPreset action;
        public string interactionName;
        public FirstPersonItem.SpecialAction mainSpecialAction;
        public bool useCameraJolt;
    }
    public enum SpecialAction { None }
}

public partial class FurnitureClass : SoCustomComparison
{
    public bool allowIfNoFloor;
    public bool ceilingPiece;
    public bool limitPerAddress;
    public bool limitPerRoom;
    public List<FurnitureClass.FurnitureNodeRule> nodeRules = new();
    public Vector2 objectSize;
    public bool onlyOnStairwell;
    public bool requiresCeiling;
    public bool tall;
    public bool wallPiece;
    public List<FurnitureClass.FurnitureWallRule> wallRules = new();
    public bool windowPiece;
    public partial class FurnitureNodeRule : Il2CppSystem.Object
    {
    }
    public partial class FurnitureWallRule : Il2CppSystem.Object
    {
    }
}

public partial class FurnitureCluster : SoCustomComparison
{
    public List<DistrictPreset> allowedInDistricts = new();
    public List<RoomTypeFilter> allowedRoomFilters = new();
    public bool allowInCompanies;
    public bool allowInResidential;
    public bool allowOnStreets;
    public bool banFromDistricts;
    public List<FurnitureCluster.FurnitureClusterRule> clusterElements = new();
    public bool coastalOnly;
    public bool disable;
    public bool essentialFurniture;
    public bool limitPerAddress;
    public bool limitPerRoom;
    public bool limitToDistricts;
    public int maximumGrub;
    public int maximumPerAddress;
    public int maximumPerRoom;
    public int maximumWealth;
    public int maximumZeroNodeWallCount;
    public int minimumGrub;
    public int minimumRoomSize;
    public int minimumWealth;
    public int minimumZeroNodeWallCount;
    public List<DistrictPreset> notAllowedInDistricts = new();
    public float placementChance;
    public float roomPriority;
    public bool skipIfNoAddressInhabitants;
    public bool updatePreCalculated;
    public bool useRoomGrub;
    public bool wealthLimit;
    public List<FurnitureClass> zeroNodeClasses = new();
    public void UpdatePreCalculatedLimits() { }
    public partial class FurnitureClusterRule : Il2CppSystem.Object
    {
        public FurnitureClass furnitureClass;
        public FurnitureCluster.FurnitureClusterRule.ClusterFacing facing;
        public float chanceOfPlacementAttempt = 1f;
        public bool importantToCluster;
        public List<FurnitureCluster.FurnitureClusterRule.Placement> placements = new();
        public Vector3 positionOffset;
        public enum ClusterFacing { any, wall, centre }
        public partial class Placement : Il2CppSystem.Object
        {
        }
    }
}

public partial class FurniturePreset : SoCustomComparison
{
    public List<RoomTypeFilter> allowedRoomFilters = new();
    public ArtPreset.ArtOrientation artOrientation;
    public List<FurnitureClass> classes = new();
    public int cost;
    public OccupationPreset createSelfEmployed;
    public FurniturePreset.DecorClass decorClass;
    public List<DesignStylePreset> designStyles = new();
    public bool disableFromDecorMenu;
    public FurniturePreset.FurnitureGroup furnitureGroup;
    public GameObject imagePrefabOverride;
    public bool inheritColouringFromDecor;
    public bool inheritGrubFromDecor;
    public List<FurniturePreset.IntegrateableInteractable> integratedInteractables = new();
    public bool isArt;
    public bool isJobBoard;
    public bool isPlant;
    public bool isSecurityCamera;
    public bool isWorkPosition;
    public Texture map;
    public int minimumRoomSize;
    public int minimumWealth;
    public List<ColourPalettePreset> possibleColours = new();
    public GameObject prefab;
    public bool purchasable;
    public List<InteractablePreset> spawnObjectsOnPlacement = new();
    public Sprite staticImage;
    public List<FurniturePreset.SubObject> subObjects = new();
    public bool universalDesignStyle;
    public List<MaterialGroupPreset.MaterialVariation> variations = new();
    public enum DecorClass { ai, Artworks, crucial, Plants, surface }
    public enum FurnitureGroup {  }
    public partial class IntegrateableInteractable : Il2CppSystem.Object
    {
    }
    public partial class SubObject : Il2CppSystem.Object
    {
    }
}

public partial class HandwritingPreset : SoCustomComparison
{
    public TMPro.TMP_FontAsset fontAsset;
}

public partial class InteractablePreset : SoCustomComparison
{
    public List<CruncherAppPreset> additionalApps = new();
    public CruncherAppPreset bootApp;
    public float consumableAmount;
    public CruncherAppPreset desktopApp;
    public bool enableDynamicFingerprints;
    public bool fingerprintsEnabled;
    public FirstPersonItem fpsItem;
    public Vector3 fpsItemOffset;
    public Vector3 fpsItemRotation;
    public bool isInventoryItem;
    public bool isMoney;
    public CruncherAppPreset logInApp;
    public GameObject prefab;
    public InteractablePreset.PrintsSource printsSource;
    public RetailItemPreset retailItem;
    public bool spawnable;
    public InteractablePreset.SpecialCase specialCaseFlag;
    public bool useEvidence;
    public Vector2 value;
    public MurderWeaponPreset weapon;
    public InteractablePreset() { }
    public InteractablePreset(IntPtr pointer) : base(pointer) { }
    public List<InteractablePreset.InteractionAction> GetActions(int lockedIn = 0) => actions;
    public List<InteractablePreset.InteractionAction> actions = new();
    public Sprite iconOverride;
    public PhysicsProfile physicsProfile;
    public Sprite staticImage;
    public string summaryMessageSource;
    public enum IfSwitchState {  }
    public partial class InteractionAction : Il2CppSystem.Object
    {
        public AIActionPreset action;
        public int actionCost;
        public bool actionIsIllegal;
        public float aiUsageDelay;
        public bool availableWhileIllegal;
        public bool availableWhileJumping;
        public bool availableWhileLockedIn;
        public bool availableWhileWitnessesToIllegal;
        public List<InteractablePreset.SwitchState> effectSwitchStates = new();
        public string interactionName;
        public bool isHidingPlace;
        public InteractablePreset.InteractionKey keyOverride;
        public List<InteractablePreset.IfSwitchState> onlyActiveIf = new();
        public bool playOnTrigger;
        public AudioEvent soundEvent;
        public InteractablePreset.InteractionAction.SpecialCase specialCase;
        public bool usableByAI;
        public bool useDefaultKeySetting;
        public bool useStrikethrough;
        public enum SpecialCase { None }
    }
    public enum InteractionKey { Alternative, NA, Primary, Secondary }
    public enum OwnedPlacementRule { FromContent }
    public enum PrintsSource { none }
    public enum SpecialCase { None }
    public partial class SwitchState : Il2CppSystem.Object
    {
        public bool state;
    }
}

public partial class JobPreset : SoCustomComparison
{
    public bool disabled;
    [MethodImpl(MethodImplOptions.NoInlining)] public int GetFrequencyForSocialCreditLevel() => frequency;
    public int frequency;
    public enum JobTag {  }
}

public partial class LayoutConfiguration : SoCustomComparison
{
    public List<RoomTypePreset> roomLayout = new();
}

public partial class MaterialGroupPreset : SoCustomComparison
{
    public enum MaterialVariation {  }
}

public partial class MenuPreset : SoCustomComparison
{
    public List<InteractablePreset> itemsSold = new();
    public List<SyncDiskPreset> syncDisks = new();
    public int syncDiskSlots;
}

public partial class MurderMO : SoCustomComparison
{
    public float acquaintedSuitabilityBoost;
    public bool allowAnywhere;
    public bool allowDen;
    public bool allowHome;
    public bool allowPublic;
    public bool allowStreets;
    public bool allowWork;
    public float attractedToSuitabilityBoost;
    public int baseDifficulty;
    public bool blockDroppingWeapons;
    public List<MurderMO.CallingCardPick> callingCardPool = new();
    public List<MurderPreset> compatibleWith = new();
    public bool disabled;
    public List<MurderMO.Graffiti> graffiti = new();
    public float likeSuitabilityBoost;
    public List<MurderPreset.MurderLeadItem> MOleads = new();
    public string monkierDDSMessageList;
    public Vector2 murdererClassRange;
    public int murdererClassRangeBoost;
    public List<MurderMO.CompanyModifier> murdererCompanyModifiers = new();
    public float murdererIsTenantBoost;
    public List<MurderMO.JobModifier> murdererJobModifiers = new();
    public List<MurderPreset.MurdererModifierRule> murdererTraitModifiers = new();
    public string notes;
    public List<InteractablePreset> playerTaunts = new();
    public float sameWorkplaceBoost;
    public bool useHexaco;
    public bool useMurdererSocialClassRange;
    public bool useVictimSocialClassRange;
    public Vector2 victimClassRange;
    public int victimClassRangeBoost;
    public List<MurderMO.CompanyModifier> victimCompanyModifiers = new();
    public List<MurderMO.JobModifier> victimJobModifiers = new();
    public List<MurderPreset.MurdererModifierRule> victimTraitModifiers = new();
    public List<MurderWeaponsPool> weaponsPool = new();
    public enum CallingCardOrigin { CarriedByKiller, FromContent }
    public partial class CallingCardPick : Il2CppSystem.Object
    {
        public InteractablePreset item;
        public MurderMO.CallingCardOrigin origin;
        public Vector2 randomScoreRange;
        public List<MurderPreset.MurdererModifierRule> traitModifiers = new();
    }
    public enum CompanyModifier {  }
    public partial class Graffiti : Il2CppSystem.Object
    {
        public ArtPreset artImage;
        public Color color;
        public string ddsMessageTextList;
        public MurderMO.Graffiti.GraffitiPosition pos;
        public InteractablePreset preset;
        public float size;
        public enum GraffitiPosition { Home, Street }
    }
    public partial class JobModifier : Il2CppSystem.Object
    {
        public int jobBoost;
        public List<OccupationPreset> jobs = new();
    }
}

public partial class MurderPreset : SoCustomComparison
{
    public MurderPreset.CaseType caseType;
    public bool disabled;
    public int frequency;
    public List<MurderPreset.MurderLeadItem> leads = new();
    public enum CaseType {  }
    public enum LeadCitizen {  }
    public enum LeadSpawnWhere {  }
    public partial class MurderLeadItem : Il2CppSystem.Object
    {
        public MurderPreset.LeadCitizen belongsTo;
        public float chance;
        public bool compatibleWithAllMotives;
        public JobPreset.JobTag itemTag;
        public string name;
        public InteractablePreset.OwnedPlacementRule ownershipRule;
        public int priority;
        public MurderPreset.LeadCitizen receiver;
        public int security;
        public InteractablePreset spawnItem;
        public MurderController.MurderState spawnOnPhase;
        public bool tryToSpawnWithEachNewMurder;
        public bool useIf;
        public bool useOrGroup;
        public bool useTraits;
        public string vmailThread;
        public MurderPreset.LeadSpawnWhere where;
        public MurderPreset.LeadCitizen writer;
    }
    public partial class MurdererModifierRule : Il2CppSystem.Object
    {
        public bool mustPassForApplication;
        public CharacterTrait.RuleType rule;
        public float scoreModifier;
        public List<CharacterTrait> traitList = new();
    }
}

public partial class MurderWeaponPreset : SoCustomComparison
{
    public List<InteractablePreset> ammunition = new();
    public AudioEvent fireEvent;
    public AudioEvent impactEvent;
    public AudioEvent impactEventPlayer;
    public Vector3 itemRightLocalPos;
    public GameObject muzzleFlash;
    public float GetAttackValue(MurderWeaponPreset.AttackValue value, Human attacker) => 1f;
    public enum AttackValue { Accuracy, AttackDelay, Damage, Range }
}

public partial class MurderWeaponsPool : SoCustomComparison
{
    public List<MurderWeaponsPool.MurderWeaponPick> murderWeaponPool = new();
    public partial class MurderWeaponPick : Il2CppSystem.Object
    {
        public float chanceOfDroppingAtScene;
        public Vector2 randomScoreRange;
        public List<MurderPreset.MurdererModifierRule> traitModifiers = new();
        public InteractablePreset weapon;
    }
}

public partial class OccupationPreset : SoCustomComparison
{
    public List<ClothesPreset> workOutfit = new();
}

public partial class RetailItemPreset : SoCustomComparison
{
    public string brandName;
}

public partial class RoomClassPreset : SoCustomComparison
{
}

public partial class RoomConfiguration : SoCustomComparison
{
    public int cleanness;
    public RoomConfiguration.Forbidden forbidden;
    public bool lightsOnAtStart;
    public RoomClassPreset roomClass;
    public RoomTypePreset roomType;
    public List<RoomConfiguration.WallFrontage> wallFrontage = new();
    public bool wellLit;
    public bool forceOutside;
    public partial class AILightingBehaviour : Il2CppSystem.Object
    {
    }
    public enum Forbidden { AllowOthers, OwnerOnly }
    public partial class WallFrontage : Il2CppSystem.Object
    {
        public List<BuildingPreset> limitedToBuildings = new();
        public bool limitToBuildingTypes;
        public string name;
        public DoorPairPreset wallPreset;
    }
}

public partial class RoomTypeFilter : SoCustomComparison
{
    public List<RoomClassPreset> roomClasses = new();
}

public partial class RoomTypePreset : SoCustomComparison
{
}

public partial class SoCustomComparison : UnityEngine.ScriptableObject
{
    public string presetName;
    public SoCustomComparison() { }
    public SoCustomComparison(IntPtr pointer) : base(pointer) { }
}

public partial class SpatterPatternPreset : SoCustomComparison
{
}

public partial class StairwellPreset : SoCustomComparison
{
    public bool featuresElevator;
}

public partial class StatusPreset : SoCustomComparison
{
}

public partial class StreetTilePreset : SoCustomComparison
{
    public List<StreetTilePreset.StreetSectionModel> prefabList = new();
    public StreetTilePreset.StreetSection sectionType;
    public enum StreetSection { streetShort }
    public partial class StreetSectionModel : Il2CppSystem.Object
    {
        public Material normalMaterial;
        public GameObject prefab;
        public Material rainMaterial;
    }
}

public partial class SyncDiskPreset : SoCustomComparison
{
    public bool canBeSideJobReward;
    public bool disabled;
    public InteractablePreset interactable;
    public SyncDiskPreset.Effect mainEffect1;
    public string mainEffect1Description;
    public Sprite mainEffect1Icon;
    public string mainEffect1Name;
    public float mainEffect1Value;
    public SyncDiskPreset.Effect mainEffect2;
    public string mainEffect2Description;
    public Sprite mainEffect2Icon;
    public string mainEffect2Name;
    public float mainEffect2Value;
    public SyncDiskPreset.Effect mainEffect3;
    public string mainEffect3Description;
    public Sprite mainEffect3Icon;
    public string mainEffect3Name;
    public float mainEffect3Value;
    public SyncDiskPreset.Manufacturer manufacturer;
    public float minimumWealthLevel;
    public List<OccupationPreset> occupation = new();
    public List<SyncDiskPreset.UpgradeEffect> option1UpgradeEffects = new();
    public List<string> option1UpgradeNameReferences = new();
    public List<float> option1UpgradeValues = new();
    public List<SyncDiskPreset.UpgradeEffect> option2UpgradeEffects = new();
    public List<string> option2UpgradeNameReferences = new();
    public List<float> option2UpgradeValues = new();
    public List<SyncDiskPreset.UpgradeEffect> option3UpgradeEffects = new();
    public List<string> option3UpgradeNameReferences = new();
    public List<float> option3UpgradeValues = new();
    public int price;
    public SyncDiskPreset.Rarity rarity;
    public SyncDiskPreset.Effect sideEffect;
    public string sideEffectDescription;
    public float sideEffectValue;
    public int syncDiskNumber;
    public List<SyncDiskPreset.TraitPick> traits = new();
    public int uninstallCost;
    public enum Effect { NoLoitering, none }
    public enum Manufacturer {  }
    public enum Rarity {  }
    public enum TraitPick {  }
    public enum UpgradeEffect { Add, ApplyToOtherOptions, DisableOtherSideEffect, none }
}
