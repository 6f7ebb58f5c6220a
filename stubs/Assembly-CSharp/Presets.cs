// Stand-in for the game's presets (ScriptableObject data assets): the members the mods use, written from their callers.
using System;
using System.Runtime.CompilerServices;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public partial class AIActionPreset : SoCustomComparison
{
    public AIActionPreset() { }
    public AIActionPreset(IntPtr pointer) : base(pointer) { }
    public AIActionPreset.ActionLocation actionLocation { get => Get<AIActionPreset.ActionLocation>(); set => Set(value); }
    public bool allowInteractionAtRecognitionRange { get => Get<bool>(); set => Set(value); }
    public List<FirstPersonItem> availableWhenItemsSelected { get => Get<List<FirstPersonItem>>(() => new()); set => Set(value); }
    public float chanceOfOnArrival { get => Get<float>(); set => Set(value); }
    public float chanceOfOnComplete { get => Get<float>(); set => Set(value); }
    public float chanceOfOnTrigger { get => Get<float>(); set => Set(value); }
    public float chanceOfWhileArrived { get => Get<float>(); set => Set(value); }
    public float chanceOfWhileJourney { get => Get<float>(); set => Set(value); }
    public List<AIActionPreset.CheckActionAgainstState> checkActionAgainstState { get => Get<List<AIActionPreset.CheckActionAgainstState>>(() => new()); set => Set(value); }
    public bool completableAction { get => Get<bool>(); set => Set(value); }
    public bool confirmActionLocation { get => Get<bool>(); set => Set(value); }
    public bool deactivateAllowed { get => Get<bool>(); set => Set(value); }
    public bool debug { get => Get<bool>(); set => Set(value); }
    public InteractablePreset.InteractionKey defaultKey { get => Get<InteractablePreset.InteractionKey>(); set => Set(value); }
    public bool disableUIDisplay { get => Get<bool>(); set => Set(value); }
    public bool doorsAllowed { get => Get<bool>(); set => Set(value); }
    public bool enableImmediateCompletionWhenFarAway { get => Get<bool>(); set => Set(value); }
    public bool executeThisOnComplete { get => Get<bool>(); set => Set(value); }
    public AIActionPreset.ActionFacingDirection facing { get => Get<AIActionPreset.ActionFacingDirection>(); set => Set(value); }
    public bool findOverrideWithHome { get => Get<bool>(); set => Set(value); }
    public List<AIActionPreset.AutomaticAction> forcedActionsOnArrival { get => Get<List<AIActionPreset.AutomaticAction>>(() => new()); set => Set(value); }
    public List<AIActionPreset.AutomaticAction> forcedActionsOnComplete { get => Get<List<AIActionPreset.AutomaticAction>>(() => new()); set => Set(value); }
    public List<InteractablePreset> forcedActive { get => Get<List<InteractablePreset>>(() => new()); set => Set(value); }
    public bool forceRun { get => Get<bool>(); set => Set(value); }
    public bool holsterCurrentItemOnAction { get => Get<bool>(); set => Set(value); }
    public bool ignoreLockedDoors { get => Get<bool>(); set => Set(value); }
    public int inputPriority { get => Get<int>(); set => Set(value); }
    public List<RoomConfiguration.AILightingBehaviour> lightingBehaviour { get => Get<List<RoomConfiguration.AILightingBehaviour>>(() => new()); set => Set(value); }
    public bool lookAround { get => Get<bool>(); set => Set(value); }
    public Vector2 minutesTakenRange { get => Get<Vector2>(); set => Set(value); }
    public List<SpeechController.Bark> onArrivalBark { get => Get<List<SpeechController.Bark>>(() => new()); set => Set(value); }
    public List<SpeechController.Bark> onCompleteBark { get => Get<List<SpeechController.Bark>>(() => new()); set => Set(value); }
    public bool onlyAvailableWhenItemSelected { get => Get<bool>(); set => Set(value); }
    public List<SpeechController.Bark> onTriggerBark { get => Get<List<SpeechController.Bark>>(() => new()); set => Set(value); }
    public AIActionPreset.ActionFinding onUnableToFindLocation { get => Get<AIActionPreset.ActionFinding>(); set => Set(value); }
    public AIActionPreset.ActionBusy onUsePointBusy { get => Get<AIActionPreset.ActionBusy>(); set => Set(value); }
    public float repeatDelayOnActionFail { get => Get<float>(); set => Set(value); }
    public float repeatDelayOnActionSuccess { get => Get<float>(); set => Set(value); }
    public bool repeatOnComplete { get => Get<bool>(); set => Set(value); }
    public List<RoomTypePreset> searchRoomType { get => Get<List<RoomTypePreset>>(() => new()); set => Set(value); }
    public AIActionPreset.FindSetting searchSetting { get => Get<AIActionPreset.FindSetting>(); set => Set(value); }
    public List<InteractablePreset.SwitchState> switchStatesOnEnd { get => Get<List<InteractablePreset.SwitchState>>(() => new()); set => Set(value); }
    public bool throwObjectsAtTarget { get => Get<bool>(); set => Set(value); }
    public bool unavailableWhenItemSelected { get => Get<bool>(); set => Set(value); }
    public List<FirstPersonItem> unavailableWhenItemsSelected { get => Get<List<FirstPersonItem>>(() => new()); set => Set(value); }
    public AIActionPreset.CombatPose useCombatPose { get => Get<AIActionPreset.CombatPose>(); set => Set(value); }
    public List<SpeechController.Bark> whileArrivedBark { get => Get<List<SpeechController.Bark>>(() => new()); set => Set(value); }
    public List<SpeechController.Bark> whileJourneyBark { get => Get<List<SpeechController.Bark>>(() => new()); set => Set(value); }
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
    public AIGoalPreset() { }
    public AIGoalPreset(IntPtr pointer) : base(pointer) { }
    public bool actionFoundRoomBecomesPassedRoom { get => Get<bool>(); set => Set(value); }
    public AIGoalPreset.GoalActionSource actionSource { get => Get<AIGoalPreset.GoalActionSource>(); set => Set(value); }
    public List<AIGoalPreset.GoalActionSetup> actionsSetup { get => Get<List<AIGoalPreset.GoalActionSetup>>(() => new()); set => Set(value); }
    public bool allowEnforcersEverywhere { get => Get<bool>(); set => Set(value); }
    public bool allowPottering { get => Get<bool>(); set => Set(value); }
    public bool allowTrespass { get => Get<bool>(); set => Set(value); }
    public List<OccupationPreset> appliedToTheseJobs { get => Get<List<OccupationPreset>>(() => new()); set => Set(value); }
    public int basePriority { get => Get<int>(); set => Set(value); }
    public bool cancelAfterTime { get => Get<bool>(); set => Set(value); }
    public bool cancelIfLate { get => Get<bool>(); set => Set(value); }
    public AIGoalPreset.GoalCategory category { get => Get<AIGoalPreset.GoalCategory>(); set => Set(value); }
    public float chanceOfOnTrigger { get => Get<float>(); set => Set(value); }
    public bool completable { get => Get<bool>(); set => Set(value); }
    public bool diabledMugging { get => Get<bool>(); set => Set(value); }
    public bool disableActionInsertions { get => Get<bool>(); set => Set(value); }
    public bool disableSave { get => Get<bool>(); set => Set(value); }
    public bool disableThrowing { get => Get<bool>(); set => Set(value); }
    public bool dontUpdateGoalPriorityWhileActive { get => Get<bool>(); set => Set(value); }
    public AIActionPreset.DoorRule doorRule { get => Get<AIActionPreset.DoorRule>(); set => Set(value); }
    public bool forcePriorityUpdateOnCreation { get => Get<bool>(); set => Set(value); }
    public AIGoalPreset.FurnitureOption furnitureOption { get => Get<AIGoalPreset.FurnitureOption>(); set => Set(value); }
    public List<AIGoalPreset.GoalModifierRule> goalModifiers { get => Get<List<AIGoalPreset.GoalModifierRule>>(() => new()); set => Set(value); }
    public List<AIGoalPreset> ifGoalsPresent { get => Get<List<AIGoalPreset>>(() => new()); set => Set(value); }
    public bool interuptable { get => Get<bool>(); set => Set(value); }
    public List<RoomConfiguration.AILightingBehaviour> lightingBehaviour { get => Get<List<RoomConfiguration.AILightingBehaviour>>(() => new()); set => Set(value); }
    public AIGoalPreset.LocationOption locationOption { get => Get<AIGoalPreset.LocationOption>(); set => Set(value); }
    public bool loopingActions { get => Get<bool>(); set => Set(value); }
    public Vector2 minMaxPriority { get => Get<Vector2>(); set => Set(value); }
    public List<InteractablePreset> onlyIfFeaturesItemsAtHome { get => Get<List<InteractablePreset>>(() => new()); set => Set(value); }
    public List<SpeechController.Bark> onTriggerBark { get => Get<List<SpeechController.Bark>>(() => new()); set => Set(value); }
    public bool overrideLightingBehaviour { get => Get<bool>(); set => Set(value); }
    public bool passedGamelocationIsImportant { get => Get<bool>(); set => Set(value); }
    public List<AIActionPreset> potterActions { get => Get<List<AIActionPreset>>(() => new()); set => Set(value); }
    public AIGoalPreset.RainFactor rainFactor { get => Get<AIGoalPreset.RainFactor>(); set => Set(value); }
    public bool raiseAlarm { get => Get<bool>(); set => Set(value); }
    public int randomVariance { get => Get<int>(); set => Set(value); }
    public float repeatDelayOnBusy { get => Get<float>(); set => Set(value); }
    public float repeatDelayOnFinishActions { get => Get<float>(); set => Set(value); }
    public float repeatDelayOnInterupt { get => Get<float>(); set => Set(value); }
    public AIGoalPreset.RoomOption roomOption { get => Get<AIGoalPreset.RoomOption>(); set => Set(value); }
    public bool startingGoal { get => Get<bool>(); set => Set(value); }
    public bool trashConsumablesOnActivate { get => Get<bool>(); set => Set(value); }
    public List<AIGoalPreset.GoalCategory> uninteruptableByCategories { get => Get<List<AIGoalPreset.GoalCategory>>(() => new()); set => Set(value); }
    public bool unteruptableByFollowingCategories { get => Get<bool>(); set => Set(value); }
    public bool useInteruptionThreshold { get => Get<bool>(); set => Set(value); }
    public bool useTiming { get => Get<bool>(); set => Set(value); }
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
    public AddressPreset() { }
    public AddressPreset(IntPtr pointer) : base(pointer) { }
    public int baseScore { get => Get<int>(); set => Set(value); }
    public int baseScoreFrequencyPenalty { get => Get<int>(); set => Set(value); }
    public CompanyPreset company { get => Get<CompanyPreset>(); set => Set(value); }
    public List<LayoutConfiguration> compatible { get => Get<List<LayoutConfiguration>>(() => new()); set => Set(value); }
    public List<BuildingPreset> limitToBuildings { get => Get<List<BuildingPreset>>(() => new()); set => Set(value); }
    public int maxInstances { get => Get<int>(); set => Set(value); }
    public Vector2 minMaxFloors { get => Get<Vector2>(); set => Set(value); }
    public List<RoomConfiguration> roomConfig { get => Get<List<RoomConfiguration>>(() => new()); set => Set(value); }
    public bool useOwnSecuritySystem { get => Get<bool>(); set => Set(value); }
    public bool forcePick { get => Get<bool>(); set => Set(value); }
}

public partial class ArtPreset : SoCustomComparison
{
    public ArtPreset() { }
    public ArtPreset(IntPtr pointer) : base(pointer) { }
    public bool allowInCommerical { get => Get<bool>(); set => Set(value); }
    public bool allowInLobby { get => Get<bool>(); set => Set(value); }
    public bool allowInResidential { get => Get<bool>(); set => Set(value); }
    public bool allowOnStreet { get => Get<bool>(); set => Set(value); }
    public int basePriority { get => Get<int>(); set => Set(value); }
    public int cleanness { get => Get<int>(); set => Set(value); }
    public bool disable { get => Get<bool>(); set => Set(value); }
    public int emotive { get => Get<int>(); set => Set(value); }
    public int loudness { get => Get<int>(); set => Set(value); }
    public Material material { get => Get<Material>(); set => Set(value); }
    public float maximumWealth { get => Get<float>(); set => Set(value); }
    public float minimumWealth { get => Get<float>(); set => Set(value); }
    public int modernity { get => Get<int>(); set => Set(value); }
    public bool mustRequireTraitFromBelow { get => Get<bool>(); set => Set(value); }
    public List<ArtPreset.ArtOrientation> orientationCompatibility { get => Get<List<ArtPreset.ArtOrientation>>(() => new()); set => Set(value); }
    public float pixelScaleMultiplier { get => Get<float>(); set => Set(value); }
    public Texture2D texturePreview { get => Get<Texture2D>(); set => Set(value); }
    public List<ArtPreset.ArtPreference> traitModifiers { get => Get<List<ArtPreset.ArtPreference>>(() => new()); set => Set(value); }
    public bool useDynamicText { get => Get<bool>(); set => Set(value); }
    public enum ArtOrientation { graffiti, landscape, picture, portrait }
    public partial class ArtPreference : Il2CppSystem.Object
    {
    }
}

public partial class AudioEvent : SoCustomComparison
{
    public AudioEvent() { }
    public AudioEvent(IntPtr pointer) : base(pointer) { }
    public float audioFocus { get => Get<float>(); set => Set(value); }
    public string guid { get => Get<string>(); set => Set(value); }
    public float hearingRange { get => Get<float>(); set => Set(value); }
    public bool isDummyEvent { get => Get<bool>(); set => Set(value); }
    public float masterVolumeScale { get => Get<float>(); set => Set(value); }
    public bool urgentResponse { get => Get<bool>(); set => Set(value); }
}

public partial class BookPreset : SoCustomComparison
{
    public BookPreset() { }
    public BookPreset(IntPtr pointer) : base(pointer) { }
    public string author { get => Get<string>(); set => Set(value); }
    public float baseChance { get => Get<float>(); set => Set(value); }
    public Material bookMaterial { get => Get<Material>(); set => Set(value); }
    public Mesh bookMesh { get => Get<Mesh>(); set => Set(value); }
    public string bookName { get => Get<string>(); set => Set(value); }
    public float common { get => Get<float>(); set => Set(value); }
    public string ddsMessage { get => Get<string>(); set => Set(value); }
    public List<BookPreset.BookGenre> genre { get => Get<List<BookPreset.BookGenre>>(() => new()); set => Set(value); }
    public bool isSeries { get => Get<bool>(); set => Set(value); }
    public List<CharacterTrait.TraitPickRule> pickRules { get => Get<List<CharacterTrait.TraitPickRule>>(() => new()); set => Set(value); }
    public int seriesNumber { get => Get<int>(); set => Set(value); }
    public BookPreset.BookSeries seriesTag { get => Get<BookPreset.BookSeries>(); set => Set(value); }
    public BookPreset.SpawnRules spawnRule { get => Get<BookPreset.SpawnRules>(); set => Set(value); }
    public partial class BookGenre : Il2CppSystem.Object
    {
    }
    public enum BookSeries { None }
    public enum SpawnRules { NoPrefabSpawn }
}

public partial class BuildingPreset : SoCustomComparison
{
    public BuildingPreset() { }
    public BuildingPreset(IntPtr pointer) : base(pointer) { }
    public bool boundary { get => Get<bool>(); set => Set(value); }
    public bool boundaryCorner { get => Get<bool>(); set => Set(value); }
    public int floorCount { get => Get<int>(); set => Set(value); }
    public bool nonEnterable { get => Get<bool>(); set => Set(value); }
    public GameObject prefab { get => Get<GameObject>(); set => Set(value); }
    public List<BuildingPreset.InteriorFloorSetting> floorLayouts { get => Get<List<BuildingPreset.InteriorFloorSetting>>(() => new()); set => Set(value); }
    public BuildingPreset.ZoneType displayedZone { get => Get<BuildingPreset.ZoneType>(); set => Set(value); }
    public StairwellPreset stairwellRegular { get => Get<StairwellPreset>(); set => Set(value); }
    public StairwellPreset stairwellLarge { get => Get<StairwellPreset>(); set => Set(value); }
    public List<BuildingPreset.InteriorFloorSetting> basementLayouts { get => Get<List<BuildingPreset.InteriorFloorSetting>>(() => new()); set => Set(value); }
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
    public CharacterTrait() { }
    public CharacterTrait(IntPtr pointer) : base(pointer) { }
    public enum RuleType { ifAnyOfThese, ifNoneOfThese }
    public partial class TraitPickRule : Il2CppSystem.Object
    {
    }
}

public partial class ClothesPreset : SoCustomComparison
{
    public ClothesPreset() { }
    public ClothesPreset(IntPtr pointer) : base(pointer) { }
    public ClothesPreset.ClothingColourSource baseColourSource { get => Get<ClothesPreset.ClothingColourSource>(); set => Set(value); }
    public List<ColourPalettePreset> colour1 { get => Get<List<ColourPalettePreset>>(() => new()); set => Set(value); }
    public ClothesPreset.ClothingColourSource colour1Source { get => Get<ClothesPreset.ClothingColourSource>(); set => Set(value); }
    public List<ColourPalettePreset> colour2 { get => Get<List<ColourPalettePreset>>(() => new()); set => Set(value); }
    public ClothesPreset.ClothingColourSource colour2Source { get => Get<ClothesPreset.ClothingColourSource>(); set => Set(value); }
    public List<ColourPalettePreset> colour3 { get => Get<List<ColourPalettePreset>>(() => new()); set => Set(value); }
    public ClothesPreset.ClothingColourSource colour3Source { get => Get<ClothesPreset.ClothingColourSource>(); set => Set(value); }
    public List<ColourPalettePreset> colourBase { get => Get<List<ColourPalettePreset>>(() => new()); set => Set(value); }
    public List<CitizenOutfitController.CharacterAnchor> covers { get => Get<List<CitizenOutfitController.CharacterAnchor>>(() => new()); set => Set(value); }
    public bool isHead { get => Get<bool>(); set => Set(value); }
    public List<ClothesPreset.OutfitCategory> outfitCategories { get => Get<List<ClothesPreset.OutfitCategory>>(() => new()); set => Set(value); }
    public int priority { get => Get<int>(); set => Set(value); }
    public List<Descriptors.BuildType> suitableForBuilds { get => Get<List<Descriptors.BuildType>>(() => new()); set => Set(value); }
    public List<Human.Gender> suitableForGenders { get => Get<List<Human.Gender>>(() => new()); set => Set(value); }
    public List<ClothesPreset.ClothingTags> tags { get => Get<List<ClothesPreset.ClothingTags>>(() => new()); set => Set(value); }
    public enum ClothingColourSource { EmployerColour, HairColour, NoColourChange, NoneSelected, SkinColour }
    public enum ClothingTags { none }
    public enum OutfitCategory { bed, casual, Casual, outdoorsCasual, outdoorsSmart, outdoorsWork, smart, undressed, work }
}

public partial class ColourPalettePreset : SoCustomComparison
{
    public ColourPalettePreset() { }
    public ColourPalettePreset(IntPtr pointer) : base(pointer) { }
    public List<PaletteColour> colours { get => Get<List<PaletteColour>>(() => new()); set => Set(value); }
    public partial class PaletteColour : Il2CppSystem.Object { public Color colour; }
}

public partial class ColourSchemePreset : SoCustomComparison
{
    public ColourSchemePreset() { }
    public ColourSchemePreset(IntPtr pointer) : base(pointer) { }
}

public partial class CompanyPreset : SoCustomComparison
{
    public CompanyPreset() { }
    public CompanyPreset(IntPtr pointer) : base(pointer) { }
    public bool enableSelling { get => Get<bool>(); set => Set(value); }
    public List<MenuPreset> menus { get => Get<List<MenuPreset>>(() => new()); set => Set(value); }
    public int previousFakeSalesRecords { get => Get<int>(); set => Set(value); }
    public bool recordSalesData { get => Get<bool>(); set => Set(value); }
    public string GetIDName() => name;
    // Not game members: the jobs a company of this preset is set up with ("title:occupation preset") and its shift
    // (start, end in decimal hours), which the city reads when it sets up a company (a copy of the preset keeps them).
    internal string[] jobs;
    internal Vector2 hours;
}

public partial class CruncherAppPreset : SoCustomComparison
{
    public CruncherAppPreset() { }
    public CruncherAppPreset(IntPtr pointer) : base(pointer) { }
    public bool alwaysInstalled { get => Get<bool>(); set => Set(value); }
    public bool alwaysLoad { get => Get<bool>(); set => Set(value); }
    public List<GameObject> appContent { get => Get<List<GameObject>>(() => new()); set => Set(value); }
    public Sprite cursorSprite { get => Get<Sprite>(); set => Set(value); }
    public Sprite desktopIcon { get => Get<Sprite>(); set => Set(value); }
    public bool loadBackground { get => Get<bool>(); set => Set(value); }
    public float loadDemand { get => Get<float>(); set => Set(value); }
    public Sprite loadedBackground { get => Get<Sprite>(); set => Set(value); }
    public float loadTime { get => Get<float>(); set => Set(value); }
    public AudioEvent onExitSound { get => Get<AudioEvent>(); set => Set(value); }
    public AudioEvent onFinishedLoadingSound { get => Get<AudioEvent>(); set => Set(value); }
    public AudioEvent onStartSound { get => Get<AudioEvent>(); set => Set(value); }
    public Color screenLightColourOnFinishLoad { get => Get<Color>(); set => Set(value); }
    public Color screenLightColourOnLoad { get => Get<Color>(); set => Set(value); }
    public bool useCursor { get => Get<bool>(); set => Set(value); }
    public bool useTimer { get => Get<bool>(); set => Set(value); }
}

public partial class DesignStylePreset : SoCustomComparison
{
    public DesignStylePreset() { }
    public DesignStylePreset(IntPtr pointer) : base(pointer) { }
}

public partial class DialogPreset : SoCustomComparison
{
    public DialogPreset() { }
    public DialogPreset(IntPtr pointer) : base(pointer) { }
    public int cost { get => Get<int>(); set => Set(value); }
    public bool defaultOption { get => Get<bool>(); set => Set(value); }
    public bool displayAsIllegal { get => Get<bool>(); set => Set(value); }
    public List<DialogPreset> followUpDialogFail { get => Get<List<DialogPreset>>(() => new()); set => Set(value); }
    public List<DialogPreset> followUpDialogSuccess { get => Get<List<DialogPreset>>(() => new()); set => Set(value); }
    public bool ignoreActiveJobRequirement { get => Get<bool>(); set => Set(value); }
    public DialogPreset.InputSetting inputBox { get => Get<DialogPreset.InputSetting>(); set => Set(value); }
    public List<CharacterTrait.TraitPickRule> modifySuccessChanceTraits { get => Get<List<CharacterTrait.TraitPickRule>>(() => new()); set => Set(value); }
    public string msgID { get => Get<string>(); set => Set(value); }
    public int ranking { get => Get<int>(); set => Set(value); }
    public bool removeAfterSaying { get => Get<bool>(); set => Set(value); }
    public List<DialogPreset> removeDialog { get => Get<List<DialogPreset>>(() => new()); set => Set(value); }
    public List<DialogPreset> removeDialogOnFail { get => Get<List<DialogPreset>>(() => new()); set => Set(value); }
    public List<DialogPreset> removeDialogOnSuccess { get => Get<List<DialogPreset>>(() => new()); set => Set(value); }
    public List<AIActionPreset.AISpeechPreset> responses { get => Get<List<AIActionPreset.AISpeechPreset>>(() => new()); set => Set(value); }
    public DialogPreset.SpecialCase specialCase { get => Get<DialogPreset.SpecialCase>(); set => Set(value); }
    public Evidence.DataKey tiedToKey { get => Get<Evidence.DataKey>(); set => Set(value); }
    public bool useSuccessTest { get => Get<bool>(); set => Set(value); }
    public int GetCost(Actor saysTo, Actor saidBy) => cost;
    public enum InputSetting { none }
    public enum SpecialCase { none }
}

public partial class DistrictPreset : SoCustomComparison
{
    public DistrictPreset() { }
    public DistrictPreset(IntPtr pointer) : base(pointer) { }
}

public partial class DoorPairPreset : SoCustomComparison
{
    public DoorPairPreset() { }
    public DoorPairPreset(IntPtr pointer) : base(pointer) { }
    public bool canFeatureDoor { get => Get<bool>(); set => Set(value); }
    public bool divider { get => Get<bool>(); set => Set(value); }
    public string id { get => Get<string>(); set => Set(value); }
    public bool isFence { get => Get<bool>(); set => Set(value); }
    public DoorPairPreset.WallSectionClass sectionClass { get => Get<DoorPairPreset.WallSectionClass>(); set => Set(value); }
    public enum WallSectionClass { cutaway, Door, door, EntranceSingle, hole, PairedDoor, Solid, solidWall, Window, window, windowLarge, WindowSill }
}

public partial class DoorPreset : SoCustomComparison
{
    public DoorPreset() { }
    public DoorPreset(IntPtr pointer) : base(pointer) { }
    public DoorPreset.LockType lockType { get => Get<DoorPreset.LockType>(); set => Set(value); }
    public enum LockType {  }
}

public partial class FactPreset : SoCustomComparison
{
    public FactPreset() { }
    public FactPreset(IntPtr pointer) : base(pointer) { }
}

public partial class FirstPersonItem : SoCustomComparison
{
    public FirstPersonItem() { }
    public FirstPersonItem(IntPtr pointer) : base(pointer) { }
    public List<FirstPersonItem.FPSInteractionAction> actions { get => Get<List<FirstPersonItem.FPSInteractionAction>>(() => new()); set => Set(value); }
    public SpeechController.Bark bark { get => Get<SpeechController.Bark>(); set => Set(value); }
    public float barkTriggerChance { get => Get<float>(); set => Set(value); }
    public string triggerTutorial { get => Get<string>(); set => Set(value); }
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
    public FurnitureClass() { }
    public FurnitureClass(IntPtr pointer) : base(pointer) { }
    public bool allowIfNoFloor { get => Get<bool>(); set => Set(value); }
    public bool ceilingPiece { get => Get<bool>(); set => Set(value); }
    public bool limitPerAddress { get => Get<bool>(); set => Set(value); }
    public bool limitPerRoom { get => Get<bool>(); set => Set(value); }
    public List<FurnitureClass.FurnitureNodeRule> nodeRules { get => Get<List<FurnitureClass.FurnitureNodeRule>>(() => new()); set => Set(value); }
    public Vector2 objectSize { get => Get<Vector2>(); set => Set(value); }
    public bool onlyOnStairwell { get => Get<bool>(); set => Set(value); }
    public bool requiresCeiling { get => Get<bool>(); set => Set(value); }
    public bool tall { get => Get<bool>(); set => Set(value); }
    public bool wallPiece { get => Get<bool>(); set => Set(value); }
    public List<FurnitureClass.FurnitureWallRule> wallRules { get => Get<List<FurnitureClass.FurnitureWallRule>>(() => new()); set => Set(value); }
    public bool windowPiece { get => Get<bool>(); set => Set(value); }
    public partial class FurnitureNodeRule : Il2CppSystem.Object
    {
    }
    public partial class FurnitureWallRule : Il2CppSystem.Object
    {
    }
}

public partial class FurnitureCluster : SoCustomComparison
{
    public FurnitureCluster() { }
    public FurnitureCluster(IntPtr pointer) : base(pointer) { }
    public List<DistrictPreset> allowedInDistricts { get => Get<List<DistrictPreset>>(() => new()); set => Set(value); }
    public List<RoomTypeFilter> allowedRoomFilters { get => Get<List<RoomTypeFilter>>(() => new()); set => Set(value); }
    public bool allowInCompanies { get => Get<bool>(); set => Set(value); }
    public bool allowInResidential { get => Get<bool>(); set => Set(value); }
    public bool allowOnStreets { get => Get<bool>(); set => Set(value); }
    public bool banFromDistricts { get => Get<bool>(); set => Set(value); }
    public List<FurnitureCluster.FurnitureClusterRule> clusterElements { get => Get<List<FurnitureCluster.FurnitureClusterRule>>(() => new()); set => Set(value); }
    public bool coastalOnly { get => Get<bool>(); set => Set(value); }
    public bool disable { get => Get<bool>(); set => Set(value); }
    public bool essentialFurniture { get => Get<bool>(); set => Set(value); }
    public bool limitPerAddress { get => Get<bool>(); set => Set(value); }
    public bool limitPerRoom { get => Get<bool>(); set => Set(value); }
    public bool limitToDistricts { get => Get<bool>(); set => Set(value); }
    public int maximumGrub { get => Get<int>(); set => Set(value); }
    public int maximumPerAddress { get => Get<int>(); set => Set(value); }
    public int maximumPerRoom { get => Get<int>(); set => Set(value); }
    public int maximumWealth { get => Get<int>(); set => Set(value); }
    public int maximumZeroNodeWallCount { get => Get<int>(); set => Set(value); }
    public int minimumGrub { get => Get<int>(); set => Set(value); }
    public int minimumRoomSize { get => Get<int>(); set => Set(value); }
    public int minimumWealth { get => Get<int>(); set => Set(value); }
    public int minimumZeroNodeWallCount { get => Get<int>(); set => Set(value); }
    public List<DistrictPreset> notAllowedInDistricts { get => Get<List<DistrictPreset>>(() => new()); set => Set(value); }
    public float placementChance { get => Get<float>(); set => Set(value); }
    public float roomPriority { get => Get<float>(); set => Set(value); }
    public bool skipIfNoAddressInhabitants { get => Get<bool>(); set => Set(value); }
    public bool updatePreCalculated { get => Get<bool>(); set => Set(value); }
    public bool useRoomGrub { get => Get<bool>(); set => Set(value); }
    public bool wealthLimit { get => Get<bool>(); set => Set(value); }
    public List<FurnitureClass> zeroNodeClasses { get => Get<List<FurnitureClass>>(() => new()); set => Set(value); }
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
    public FurniturePreset() { }
    public FurniturePreset(IntPtr pointer) : base(pointer) { }
    public List<RoomTypeFilter> allowedRoomFilters { get => Get<List<RoomTypeFilter>>(() => new()); set => Set(value); }
    public ArtPreset.ArtOrientation artOrientation { get => Get<ArtPreset.ArtOrientation>(); set => Set(value); }
    public List<FurnitureClass> classes { get => Get<List<FurnitureClass>>(() => new()); set => Set(value); }
    public int cost { get => Get<int>(); set => Set(value); }
    public OccupationPreset createSelfEmployed { get => Get<OccupationPreset>(); set => Set(value); }
    public FurniturePreset.DecorClass decorClass { get => Get<FurniturePreset.DecorClass>(); set => Set(value); }
    public List<DesignStylePreset> designStyles { get => Get<List<DesignStylePreset>>(() => new()); set => Set(value); }
    public bool disableFromDecorMenu { get => Get<bool>(); set => Set(value); }
    public FurniturePreset.FurnitureGroup furnitureGroup { get => Get<FurniturePreset.FurnitureGroup>(); set => Set(value); }
    public GameObject imagePrefabOverride { get => Get<GameObject>(); set => Set(value); }
    public bool inheritColouringFromDecor { get => Get<bool>(); set => Set(value); }
    public bool inheritGrubFromDecor { get => Get<bool>(); set => Set(value); }
    public List<FurniturePreset.IntegrateableInteractable> integratedInteractables { get => Get<List<FurniturePreset.IntegrateableInteractable>>(() => new()); set => Set(value); }
    public bool isArt { get => Get<bool>(); set => Set(value); }
    public bool isJobBoard { get => Get<bool>(); set => Set(value); }
    public bool isPlant { get => Get<bool>(); set => Set(value); }
    public bool isSecurityCamera { get => Get<bool>(); set => Set(value); }
    public bool isWorkPosition { get => Get<bool>(); set => Set(value); }
    public Texture map { get => Get<Texture>(); set => Set(value); }
    public int minimumRoomSize { get => Get<int>(); set => Set(value); }
    public int minimumWealth { get => Get<int>(); set => Set(value); }
    public List<ColourPalettePreset> possibleColours { get => Get<List<ColourPalettePreset>>(() => new()); set => Set(value); }
    public GameObject prefab { get => Get<GameObject>(); set => Set(value); }
    public bool purchasable { get => Get<bool>(); set => Set(value); }
    public List<InteractablePreset> spawnObjectsOnPlacement { get => Get<List<InteractablePreset>>(() => new()); set => Set(value); }
    public Sprite staticImage { get => Get<Sprite>(); set => Set(value); }
    public List<FurniturePreset.SubObject> subObjects { get => Get<List<FurniturePreset.SubObject>>(() => new()); set => Set(value); }
    public bool universalDesignStyle { get => Get<bool>(); set => Set(value); }
    public List<MaterialGroupPreset.MaterialVariation> variations { get => Get<List<MaterialGroupPreset.MaterialVariation>>(() => new()); set => Set(value); }
    public enum DecorClass { ai, Artworks, crucial, Plants, surface, decoration }
    public enum FurnitureGroup {  }
    public partial class IntegrateableInteractable : Il2CppSystem.Object
    {
        public InteractablePreset preset;
    }
    public partial class SubObject : Il2CppSystem.Object
    {
    }
}

public partial class HandwritingPreset : SoCustomComparison
{
    public HandwritingPreset() { }
    public HandwritingPreset(IntPtr pointer) : base(pointer) { }
    public TMPro.TMP_FontAsset fontAsset { get => Get<TMPro.TMP_FontAsset>(); set => Set(value); }
}

public partial class InteractablePreset : SoCustomComparison
{
    public List<CruncherAppPreset> additionalApps { get => Get<List<CruncherAppPreset>>(() => new()); set => Set(value); }
    public CruncherAppPreset bootApp { get => Get<CruncherAppPreset>(); set => Set(value); }
    public float consumableAmount { get => Get<float>(); set => Set(value); }
    public CruncherAppPreset desktopApp { get => Get<CruncherAppPreset>(); set => Set(value); }
    public bool enableDynamicFingerprints { get => Get<bool>(); set => Set(value); }
    public bool fingerprintsEnabled { get => Get<bool>(); set => Set(value); }
    public FirstPersonItem fpsItem { get => Get<FirstPersonItem>(); set => Set(value); }
    public Vector3 fpsItemOffset { get => Get<Vector3>(); set => Set(value); }
    public Vector3 fpsItemRotation { get => Get<Vector3>(); set => Set(value); }
    public bool isInventoryItem { get => Get<bool>(); set => Set(value); }
    public bool isMoney { get => Get<bool>(); set => Set(value); }
    public CruncherAppPreset logInApp { get => Get<CruncherAppPreset>(); set => Set(value); }
    public GameObject prefab { get => Get<GameObject>(); set => Set(value); }
    public InteractablePreset.PrintsSource printsSource { get => Get<InteractablePreset.PrintsSource>(); set => Set(value); }
    public RetailItemPreset retailItem { get => Get<RetailItemPreset>(); set => Set(value); }
    public bool spawnable { get => Get<bool>(); set => Set(value); }
    public InteractablePreset.SpecialCase specialCaseFlag { get => Get<InteractablePreset.SpecialCase>(); set => Set(value); }
    public bool useEvidence { get => Get<bool>(); set => Set(value); }
    public Vector2 value { get => Get<Vector2>(); set => Set(value); }
    public MurderWeaponPreset weapon { get => Get<MurderWeaponPreset>(); set => Set(value); }
    public InteractablePreset() { }
    public InteractablePreset(IntPtr pointer) : base(pointer) { }
    public List<InteractablePreset.InteractionAction> GetActions(int lockedIn = 0) => actions;
    public List<InteractablePreset.InteractionAction> actions { get => Get<List<InteractablePreset.InteractionAction>>(() => new()); set => Set(value); }
    public Sprite iconOverride { get => Get<Sprite>(); set => Set(value); }
    public PhysicsProfile physicsProfile { get => Get<PhysicsProfile>(); set => Set(value); }
    public Sprite staticImage { get => Get<Sprite>(); set => Set(value); }
    public string summaryMessageSource { get => Get<string>(); set => Set(value); }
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
        public enum SpecialCase { None, openBuyInterface }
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
    public JobPreset() { }
    public JobPreset(IntPtr pointer) : base(pointer) { }
    public bool disabled { get => Get<bool>(); set => Set(value); }
    [MethodImpl(MethodImplOptions.NoInlining)] public int GetFrequencyForSocialCreditLevel() => frequency;
    public int frequency { get => Get<int>(); set => Set(value); }
    public enum JobTag {  }
}

public partial class LayoutConfiguration : SoCustomComparison
{
    public LayoutConfiguration() { }
    public LayoutConfiguration(IntPtr pointer) : base(pointer) { }
    public List<RoomTypePreset> roomLayout { get => Get<List<RoomTypePreset>>(() => new()); set => Set(value); }
}

public partial class MaterialGroupPreset : SoCustomComparison
{
    public MaterialGroupPreset() { }
    public MaterialGroupPreset(IntPtr pointer) : base(pointer) { }
    public enum MaterialVariation {  }
}

public partial class MenuPreset : SoCustomComparison
{
    public MenuPreset() { }
    public MenuPreset(IntPtr pointer) : base(pointer) { }
    public List<InteractablePreset> itemsSold { get => Get<List<InteractablePreset>>(() => new()); set => Set(value); }
    public List<SyncDiskPreset> syncDisks { get => Get<List<SyncDiskPreset>>(() => new()); set => Set(value); }
    public int syncDiskSlots { get => Get<int>(); set => Set(value); }
}

public partial class MurderMO : SoCustomComparison
{
    public MurderMO() { }
    public MurderMO(IntPtr pointer) : base(pointer) { }
    public float acquaintedSuitabilityBoost { get => Get<float>(); set => Set(value); }
    public bool allowAnywhere { get => Get<bool>(); set => Set(value); }
    public bool allowDen { get => Get<bool>(); set => Set(value); }
    public bool allowHome { get => Get<bool>(); set => Set(value); }
    public bool allowPublic { get => Get<bool>(); set => Set(value); }
    public bool allowStreets { get => Get<bool>(); set => Set(value); }
    public bool allowWork { get => Get<bool>(); set => Set(value); }
    public float attractedToSuitabilityBoost { get => Get<float>(); set => Set(value); }
    public int baseDifficulty { get => Get<int>(); set => Set(value); }
    public bool blockDroppingWeapons { get => Get<bool>(); set => Set(value); }
    public List<MurderMO.CallingCardPick> callingCardPool { get => Get<List<MurderMO.CallingCardPick>>(() => new()); set => Set(value); }
    public List<MurderPreset> compatibleWith { get => Get<List<MurderPreset>>(() => new()); set => Set(value); }
    public bool disabled { get => Get<bool>(); set => Set(value); }
    public List<MurderMO.Graffiti> graffiti { get => Get<List<MurderMO.Graffiti>>(() => new()); set => Set(value); }
    public float likeSuitabilityBoost { get => Get<float>(); set => Set(value); }
    public List<MurderPreset.MurderLeadItem> MOleads { get => Get<List<MurderPreset.MurderLeadItem>>(() => new()); set => Set(value); }
    public string monkierDDSMessageList { get => Get<string>(); set => Set(value); }
    public Vector2 murdererClassRange { get => Get<Vector2>(); set => Set(value); }
    public int murdererClassRangeBoost { get => Get<int>(); set => Set(value); }
    public List<MurderMO.CompanyModifier> murdererCompanyModifiers { get => Get<List<MurderMO.CompanyModifier>>(() => new()); set => Set(value); }
    public float murdererIsTenantBoost { get => Get<float>(); set => Set(value); }
    public List<MurderMO.JobModifier> murdererJobModifiers { get => Get<List<MurderMO.JobModifier>>(() => new()); set => Set(value); }
    public List<MurderPreset.MurdererModifierRule> murdererTraitModifiers { get => Get<List<MurderPreset.MurdererModifierRule>>(() => new()); set => Set(value); }
    public string notes { get => Get<string>(); set => Set(value); }
    public List<InteractablePreset> playerTaunts { get => Get<List<InteractablePreset>>(() => new()); set => Set(value); }
    public float sameWorkplaceBoost { get => Get<float>(); set => Set(value); }
    public bool useHexaco { get => Get<bool>(); set => Set(value); }
    public bool useMurdererSocialClassRange { get => Get<bool>(); set => Set(value); }
    public bool useVictimSocialClassRange { get => Get<bool>(); set => Set(value); }
    public Vector2 victimClassRange { get => Get<Vector2>(); set => Set(value); }
    public int victimClassRangeBoost { get => Get<int>(); set => Set(value); }
    public List<MurderMO.CompanyModifier> victimCompanyModifiers { get => Get<List<MurderMO.CompanyModifier>>(() => new()); set => Set(value); }
    public List<MurderMO.JobModifier> victimJobModifiers { get => Get<List<MurderMO.JobModifier>>(() => new()); set => Set(value); }
    public List<MurderPreset.MurdererModifierRule> victimTraitModifiers { get => Get<List<MurderPreset.MurdererModifierRule>>(() => new()); set => Set(value); }
    public List<MurderWeaponsPool> weaponsPool { get => Get<List<MurderWeaponsPool>>(() => new()); set => Set(value); }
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
    public MurderPreset() { }
    public MurderPreset(IntPtr pointer) : base(pointer) { }
    public MurderPreset.CaseType caseType { get => Get<MurderPreset.CaseType>(); set => Set(value); }
    public bool disabled { get => Get<bool>(); set => Set(value); }
    public int frequency { get => Get<int>(); set => Set(value); }
    public List<MurderPreset.MurderLeadItem> leads { get => Get<List<MurderPreset.MurderLeadItem>>(() => new()); set => Set(value); }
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
    public MurderWeaponPreset() { }
    public MurderWeaponPreset(IntPtr pointer) : base(pointer) { }
    public List<InteractablePreset> ammunition { get => Get<List<InteractablePreset>>(() => new()); set => Set(value); }
    public AudioEvent fireEvent { get => Get<AudioEvent>(); set => Set(value); }
    public AudioEvent impactEvent { get => Get<AudioEvent>(); set => Set(value); }
    public AudioEvent impactEventPlayer { get => Get<AudioEvent>(); set => Set(value); }
    public Vector3 itemRightLocalPos { get => Get<Vector3>(); set => Set(value); }
    public GameObject muzzleFlash { get => Get<GameObject>(); set => Set(value); }
    public float GetAttackValue(MurderWeaponPreset.AttackValue value, Human attacker) => 1f;
    public enum AttackValue { Accuracy, AttackDelay, Damage, Range }
}

public partial class MurderWeaponsPool : SoCustomComparison
{
    public MurderWeaponsPool() { }
    public MurderWeaponsPool(IntPtr pointer) : base(pointer) { }
    public List<MurderWeaponsPool.MurderWeaponPick> murderWeaponPool { get => Get<List<MurderWeaponsPool.MurderWeaponPick>>(() => new()); set => Set(value); }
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
    public OccupationPreset() { }
    public OccupationPreset(IntPtr pointer) : base(pointer) { }
    public List<ClothesPreset> workOutfit { get => Get<List<ClothesPreset>>(() => new()); set => Set(value); }
}

public partial class RetailItemPreset : SoCustomComparison
{
    public RetailItemPreset() { }
    public RetailItemPreset(IntPtr pointer) : base(pointer) { }
    public string brandName { get => Get<string>(); set => Set(value); }
}

public partial class RoomClassPreset : SoCustomComparison
{
    public RoomClassPreset() { }
    public RoomClassPreset(IntPtr pointer) : base(pointer) { }
}

public partial class RoomConfiguration : SoCustomComparison
{
    public RoomConfiguration() { }
    public RoomConfiguration(IntPtr pointer) : base(pointer) { }
    public int cleanness { get => Get<int>(); set => Set(value); }
    public RoomConfiguration.Forbidden forbidden { get => Get<RoomConfiguration.Forbidden>(); set => Set(value); }
    public bool lightsOnAtStart { get => Get<bool>(); set => Set(value); }
    public RoomClassPreset roomClass { get => Get<RoomClassPreset>(); set => Set(value); }
    public RoomTypePreset roomType { get => Get<RoomTypePreset>(); set => Set(value); }
    public List<RoomConfiguration.WallFrontage> wallFrontage { get => Get<List<RoomConfiguration.WallFrontage>>(() => new()); set => Set(value); }
    public bool wellLit { get => Get<bool>(); set => Set(value); }
    public bool forceOutside { get => Get<bool>(); set => Set(value); }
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
    public RoomTypeFilter() { }
    public RoomTypeFilter(IntPtr pointer) : base(pointer) { }
    public List<RoomClassPreset> roomClasses { get => Get<List<RoomClassPreset>>(() => new()); set => Set(value); }
}

public partial class RoomTypePreset : SoCustomComparison
{
    public RoomTypePreset() { }
    public RoomTypePreset(IntPtr pointer) : base(pointer) { }
}

public partial class SoCustomComparison : UnityEngine.ScriptableObject
{
    public string presetName { get => Get<string>(); set => Set(value); }
    public SoCustomComparison() { }
    public SoCustomComparison(IntPtr pointer) : base(pointer) { }
}

public partial class SpatterPatternPreset : SoCustomComparison
{
    public SpatterPatternPreset() { }
    public SpatterPatternPreset(IntPtr pointer) : base(pointer) { }
}

public partial class StairwellPreset : SoCustomComparison
{
    public StairwellPreset() { }
    public StairwellPreset(IntPtr pointer) : base(pointer) { }
    public bool featuresElevator { get => Get<bool>(); set => Set(value); }
}

public partial class StatusPreset : SoCustomComparison
{
    public StatusPreset() { }
    public StatusPreset(IntPtr pointer) : base(pointer) { }
}

public partial class StreetTilePreset : SoCustomComparison
{
    public StreetTilePreset() { }
    public StreetTilePreset(IntPtr pointer) : base(pointer) { }
    public List<StreetTilePreset.StreetSectionModel> prefabList { get => Get<List<StreetTilePreset.StreetSectionModel>>(() => new()); set => Set(value); }
    public StreetTilePreset.StreetSection sectionType { get => Get<StreetTilePreset.StreetSection>(); set => Set(value); }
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
    public SyncDiskPreset() { }
    public SyncDiskPreset(IntPtr pointer) : base(pointer) { }
    public bool canBeSideJobReward { get => Get<bool>(); set => Set(value); }
    public bool disabled { get => Get<bool>(); set => Set(value); }
    public InteractablePreset interactable { get => Get<InteractablePreset>(); set => Set(value); }
    public SyncDiskPreset.Effect mainEffect1 { get => Get<SyncDiskPreset.Effect>(); set => Set(value); }
    public string mainEffect1Description { get => Get<string>(); set => Set(value); }
    public Sprite mainEffect1Icon { get => Get<Sprite>(); set => Set(value); }
    public string mainEffect1Name { get => Get<string>(); set => Set(value); }
    public float mainEffect1Value { get => Get<float>(); set => Set(value); }
    public SyncDiskPreset.Effect mainEffect2 { get => Get<SyncDiskPreset.Effect>(); set => Set(value); }
    public string mainEffect2Description { get => Get<string>(); set => Set(value); }
    public Sprite mainEffect2Icon { get => Get<Sprite>(); set => Set(value); }
    public string mainEffect2Name { get => Get<string>(); set => Set(value); }
    public float mainEffect2Value { get => Get<float>(); set => Set(value); }
    public SyncDiskPreset.Effect mainEffect3 { get => Get<SyncDiskPreset.Effect>(); set => Set(value); }
    public string mainEffect3Description { get => Get<string>(); set => Set(value); }
    public Sprite mainEffect3Icon { get => Get<Sprite>(); set => Set(value); }
    public string mainEffect3Name { get => Get<string>(); set => Set(value); }
    public float mainEffect3Value { get => Get<float>(); set => Set(value); }
    public SyncDiskPreset.Manufacturer manufacturer { get => Get<SyncDiskPreset.Manufacturer>(); set => Set(value); }
    public float minimumWealthLevel { get => Get<float>(); set => Set(value); }
    public List<OccupationPreset> occupation { get => Get<List<OccupationPreset>>(() => new()); set => Set(value); }
    public List<SyncDiskPreset.UpgradeEffect> option1UpgradeEffects { get => Get<List<SyncDiskPreset.UpgradeEffect>>(() => new()); set => Set(value); }
    public List<string> option1UpgradeNameReferences { get => Get<List<string>>(() => new()); set => Set(value); }
    public List<float> option1UpgradeValues { get => Get<List<float>>(() => new()); set => Set(value); }
    public List<SyncDiskPreset.UpgradeEffect> option2UpgradeEffects { get => Get<List<SyncDiskPreset.UpgradeEffect>>(() => new()); set => Set(value); }
    public List<string> option2UpgradeNameReferences { get => Get<List<string>>(() => new()); set => Set(value); }
    public List<float> option2UpgradeValues { get => Get<List<float>>(() => new()); set => Set(value); }
    public List<SyncDiskPreset.UpgradeEffect> option3UpgradeEffects { get => Get<List<SyncDiskPreset.UpgradeEffect>>(() => new()); set => Set(value); }
    public List<string> option3UpgradeNameReferences { get => Get<List<string>>(() => new()); set => Set(value); }
    public List<float> option3UpgradeValues { get => Get<List<float>>(() => new()); set => Set(value); }
    public int price { get => Get<int>(); set => Set(value); }
    public SyncDiskPreset.Rarity rarity { get => Get<SyncDiskPreset.Rarity>(); set => Set(value); }
    public SyncDiskPreset.Effect sideEffect { get => Get<SyncDiskPreset.Effect>(); set => Set(value); }
    public string sideEffectDescription { get => Get<string>(); set => Set(value); }
    public float sideEffectValue { get => Get<float>(); set => Set(value); }
    public int syncDiskNumber { get => Get<int>(); set => Set(value); }
    public List<SyncDiskPreset.TraitPick> traits { get => Get<List<SyncDiskPreset.TraitPick>>(() => new()); set => Set(value); }
    public int uninstallCost { get => Get<int>(); set => Set(value); }
    public enum Effect { NoLoitering, none }
    public enum Manufacturer {  }
    public enum Rarity {  }
    public enum TraitPick {  }
    public enum UpgradeEffect { Add, ApplyToOtherOptions, DisableOtherSideEffect, none }
}
