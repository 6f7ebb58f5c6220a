// Stand-in for the game's city model (buildings, floors, addresses, rooms, nodes, doors): the members the mods use, written from their callers.
using System;
using System.Runtime.CompilerServices;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public partial class CityBoundaryAndTiles : UnityEngine.MonoBehaviour
{
    public int boundaryDown;
    public int boundaryLeft;
    public int boundaryRight;
    public int boundaryUp;
    public GameObject cityTilePrefab;
    public Dictionary<Vector2Int, CityTile> cityTiles = new();
}

public partial class CityBuildings : HighlanderSingleton<CityBuildings>
{
    public List<NewBuilding> buildingDirectory = new();
}

public partial class CityConstructor : UnityEngine.MonoBehaviour
{
    public CitySaveData currentData;
    public bool generateNew;
    public static CityConstructor Instance { get; set; }
    public bool isLoaded;
    public bool loadingOperationActive;
    public float loadingProgress;
    public CityConstructor.LoadState loadState;
    public bool preSimActive;
    public StateSaveData saveState;
    [MethodImpl(MethodImplOptions.NoInlining)] public void StartLoading() { isLoaded = false; loadingOperationActive = true; loadingProgress = 0f; loadState = CityConstructor.LoadState.parsingFile; enabled = true; }
    // One load state per frame, as the game spreads the load over frames; a new game from a city file skips the save states.
    private void Update()
    {
        if (isLoaded) return;
        preSimActive = loadState == CityConstructor.LoadState.preSim;
        StandInCity.Build(this, loadState);
        if (loadState == CityConstructor.LoadState.loadComplete) { Finish(); return; }
        loadState++;
        if (saveState == null && (loadState == CityConstructor.LoadState.savingData || loadState == CityConstructor.LoadState.loadState)) loadState = CityConstructor.LoadState.preSim;
        loadingProgress = (float)loadState / (float)CityConstructor.LoadState.loadComplete;
    }
    private void Finish()
    {
        isLoaded = true; loadingProgress = 1f; preSimActive = false; loadingOperationActive = false; enabled = false;
        SessionData.Instance.startedGame = true; SessionData.Instance.play = true;
        MainMenuController.Instance.mainMenuActive = false;
        InputController.Instance.SetCursorLock(true);
        TriggerStartEvent();
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerStartEvent() { }
    public bool IsUsingCityEditor() => CityEditorController.Instance != null && CityEditorController.Instance.gameObject.activeSelf;
    public enum LoadState { parsingFile, setupCityBoundary, generateDistricts, generateBlocks, generateDensity, generateBuildings, generatePathfinding, generateBlueprints, generateCompanies, connectRooms, generateCitizens, generateRelationships, gatherData, generateAirDucts, generateEvidence, generateInteriors, prepareCitizens, loadObjects, finalizing, savingData, loadState, preSim, loadComplete }
}

public partial class CityControls : UnityEngine.MonoBehaviour
{
    public float basementWaterLevel;
    public Transform basementWaterTransform;
    public string cityCurrency;
    public Vector3 cityTileSize;
    public DoorPairPreset defaultWalls;
    public static CityControls Instance { get; set; }
    public int nodeMultiplier;
    public Material seaMaterial;
    public MeshRenderer seaRenderer;
    public Transform ships1;
    public int tileMultiplier;
}

public partial class CityData : UnityEngine.MonoBehaviour
{
    public Dictionary<int, NewAddress> addressDictionary = new();
    public List<NewAddress> addressDirectory = new();
    public int boundaryDown;
    public int boundaryLeft;
    public int boundaryRight;
    public int boundaryUp;
    public List<CityData.CaseTray> caseTrays = new();
    public List<Citizen> citizenDirectory = new();
    public string cityName;
    public Vector2 citySize;
    public List<Company> companyDirectory = new();
    public Dictionary<int, NewDoor> doorDictionary = new();
    public List<NewFloor> floorDirectory = new();
    public static CityData Instance { get; set; }
    public List<Interactable> interactableDirectory = new();
    public Dictionary<int, Telephone> phoneDictionary = new();
    public Dictionary<int, NewRoom> roomDictionary = new();
    public List<NewRoom> roomDirectory = new();
    public Dictionary<int, Interactable> savableInteractableDictionary = new();
    public string seed;
    public List<StreetController> streetDirectory = new();
    // The floor plans (AssetLoader.allFloorData) by name, for the buildings' floors.
    [MethodImpl(MethodImplOptions.NoInlining)] public void ParseFloorData() { foreach (TextAsset t in AssetLoader.Instance.allFloorData) StandInCity.FloorData[t.name] = t.text; }
    public bool GetHuman(int id, out Human output, bool includePlayer = true) { output = null; foreach (Citizen c in citizenDirectory) if (c.humanID == id) output = c; if (output == null && includePlayer && Player.Instance != null && Player.Instance.humanID == id) output = Player.Instance; return output != null; }
    // A node's coordinate: x and y across the ground in 1.8 m cells, z the floor of 3.6 m (PathFinder.nodeSize).
    public Vector3 RealPosToNode(Vector3 realPos) => new Vector3(Mathf.Round(realPos.x / 1.8f), Mathf.Round(realPos.z / 1.8f), Mathf.Round(realPos.y / 3.6f));
    public Vector3Int RealPosToNodeInt(Vector3 realPos) => new Vector3Int(Mathf.RoundToInt(realPos.x / 1.8f), Mathf.RoundToInt(realPos.z / 1.8f), Mathf.RoundToInt(realPos.y / 3.6f));
    public partial class CaseTray : Il2CppSystem.Object
    {
        public int id;
    }
}

public partial class CityDistricts : HighlanderSingleton<CityDistricts>
{
    public List<DistrictController> districtDirectory = new();
}

public partial class CityEditorBuildingEdit : UnityEngine.MonoBehaviour
{
    public List<BuildingPreset> buildingPresets { get; set; } = new();
}

public partial class CityEditorController : UnityEngine.MonoBehaviour
{
    public int currentMode;
    public bool dataGenerated;
    public void SetCityEditor(bool val) => gameObject.SetActive(val);
    public static CityEditorController Instance { get; set; }
}

public partial class CityEditorInputController : UnityEngine.MonoBehaviour
{
}

public partial class CityEditorStreetEdit : UnityEngine.MonoBehaviour
{
    public StreetController currentlySelectedStreet;
    public void RepopulateStreetList() { }
    public void SetSelectedStreet(StreetController street) { currentlySelectedStreet = street; }
}

public partial class CityEditorStreetsEditListElement : UnityEngine.MonoBehaviour
{
}

public partial class CitySaveData : Il2CppSystem.Object
{
    public List<Interactable> interactables = new();
    public partial class BuildingCitySave : Il2CppSystem.Object
    {
    }
    public partial class CullTreeSave : Il2CppSystem.Object
    {
    }
    public partial class RoomCitySave : Il2CppSystem.Object
    {
    }
}

public partial class CityTile : UnityEngine.MonoBehaviour
{
    public Vector2Int cityCoord;
    public BuildingPreset.LandValue landValue;
}

public partial class Company : Il2CppSystem.Object
{
    public NewAddress address;
    public int companyID;
    public List<Occupation> companyRoster = new();
    public Human director;
    public CompanyPreset jobSlotType;
    public string name;
    public bool openForBusinessActual;
    public NewGameLocation placeOfBusiness;
    public CompanyPreset preset;
    public Dictionary<InteractablePreset, int> prices = new();
    public Color uniformColour;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetOpen(bool openClosed) { openForBusinessActual = openClosed; }
    public string shortName;
    public List<InteractablePreset> specialItems = new();
}

public partial class DistrictController : UnityEngine.MonoBehaviour
{
    public int districtID;
}

public partial class NewAIAction : Il2CppSystem.Object
{
    public bool forceRun;
}

public partial class NewAIController : UnityEngine.MonoBehaviour
{
    public List<NewGameLocation> avoidLocations = new();
    public NewAIAction currentAction;
    public NewAIGoal currentGoal;
    public List<NewAIGoal> goals = new();
    public Human human;
    public bool inFleeState;
    public bool isRagdoll;
    public bool ko;
    public bool persuit;
    public Actor persuitTarget;
    public NewAIController.ReactionState reactionState;
    public bool restrained;
    // The goal of the highest base priority is the current one (its first action the current action), and it is ticked.
    [MethodImpl(MethodImplOptions.NoInlining)] public void AITick(bool forceUpdatePriorities = false, bool ignoreRepeatDelays = false)
    {
        currentGoal = null;
        foreach (NewAIGoal g in goals) if (currentGoal == null || g.preset.basePriority > currentGoal.preset.basePriority) currentGoal = g;
        foreach (NewAIGoal g in goals) g.isActive = g == currentGoal;
        currentAction = currentGoal != null && currentGoal.actions.Count > 0 ? currentGoal.actions[0] : null;
        if (currentGoal != null) currentGoal.AITick();
    }
    private void Update() { if (human != null && !human.isDead && !ko && SessionData.Instance != null && SessionData.Instance.play) AITick(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public NewAIGoal CreateNewGoal(AIGoalPreset newPreset, float newTrigerTime, float newDuration, NewNode newPassedNode = null, Interactable newPassedInteractable = null, NewGameLocation newPassedGameLocation = null, GroupsController.SocialGroup newPassedGroup = null, MurderController.Murder newMurderRef = null, int newPassedVar = -2) { NewAIGoal g = new NewAIGoal { preset = newPreset, aiController = this, passedNode = newPassedNode, passedGameLocation = newPassedGameLocation, gameLocation = newPassedGameLocation }; if (newPreset.actionsSetup.Count > 0) foreach (AIActionPreset a in newPreset.actionsSetup[0].actions) g.actions.Add(new NewAIAction { forceRun = a.forceRun }); goals.Add(g); return g; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void HearIllegal(Actor target, NewNode location, Vector3 position, bool isScream = false) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Investigate(NewNode newInvestigateNode, Vector3 newInvestigatePosition, Actor newTarget, NewAIController.ReactionState newReactionState, float newSightingMinInvestigationTime, int escalation, bool setHighUrgency = false, float newFocusTime = 1f, Interactable tamperedObject = null) { investigateLocation = newInvestigateNode; reactionState = newReactionState; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetKO(bool val, Vector3 hitPosition = default, Vector3 hitDirection = default, bool forced = false, float forcedDuration = 0f, bool dropItems = true, float forceMultiplier = 1f) { ko = val; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetPersue(Human newTarget, bool publicFauxPas, int escalation, bool setHighUrgency, float responseRange) { persuit = newTarget != null; persuitTarget = newTarget; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetPersueTarget(Actor newTarget) { persuitTarget = newTarget; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void StartAttack(Actor target) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ThrowObject(Actor target) { }
    public void EnableAI(bool val) { enabled = val; }
    public void RemoveAvoidLocation(NewAddress address) { }
    public void ResetInvestigate() { investigateLocation = null; }
    public void SetConfineLocation(NewGameLocation newLocation) { confineLocation = newLocation; }
    public void SetDestinationNode(NewNode newNode, bool forceUpdate = false) { }
    public void SetFacingPosition(Vector3 position) { }
    public void SetRestrained(bool val, float duration) { restrained = val; }
    public void Trip() { }
    public NewNode investigateLocation;
    public NewGameLocation confineLocation;
    public enum ReactionState { none }
}

public partial class NewAIGoal : Il2CppSystem.Object
{
    public List<NewAIAction> actions = new();
    public NewGameLocation gameLocation;
    public bool isActive;
    public NewGameLocation passedGameLocation;
    public NewNode passedNode;
    public AIGoalPreset preset;
    public NewAIController aiController;
    // The citizen goes straight toward the goal's node at its walking speed (running when the current action runs), and on reaching it stands on it.
    public void AITick()
    {
        Human h = aiController != null ? aiController.human : null;
        if (h == null || passedNode == null || h.currentNode == passedNode) return;
        float step = (aiController.currentAction != null && aiController.currentAction.forceRun ? h.movementRunSpeed : h.movementWalkSpeed) * Time.deltaTime;
        if (Vector3.Distance(h.transform.position, passedNode.position) <= step) h.Teleport(passedNode);
        else h.transform.position = Vector3.MoveTowards(h.transform.position, passedNode.position, step);
    }
    public void RefreshActions(bool forceUpdate = false) { }
    public void Remove() { if (aiController != null) aiController.goals.Remove(this); }
}

public partial class NewAddress : NewGameLocation
{
    public AddressPreset addressPreset;
    public bool alarmActive;
    public List<Human> alarmTargets = new();
    public float alarmTimer;
    public Company company;
    public int id;
    public List<Human> inhabitants = new();
    public bool isLobby;
    public bool isOutsideAddress;
    public int loadedVarIndex;
    public MapAddressButtonController mapButton;
    public List<Interactable> otherSecurity = new();
    public List<Human> owners = new();
    public GameplayController.Passcode passcode;
    public LayoutConfiguration preset;
    public ResidenceController residence;
    public List<Interactable> securityCameras = new();
    public List<Interactable> sentryGuns = new();
    public NewBuilding.AlarmTargetMode targetMode;
    public List<Telephone> telephones = new();
    // The address's purpose: the highest scoring address preset whose compatible layouts include this address's layout.
    [MethodImpl(MethodImplOptions.NoInlining)] public void AssignPurpose() { AddressPreset best = null; foreach (AddressPreset p in Toolbox.Instance.allAddressPresets) if (p.compatible.Contains(preset) && (best == null || p.baseScore > best.baseScore)) best = p; if (best != null) addressPreset = best; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetAlarm(bool newVal, Human target) { if (addressPreset != null && !addressPreset.useOwnSecuritySystem && building != null) { building.SetAlarm(newVal, target); return; } alarmActive = newVal; List<NewAddress> on = GameplayController.Instance.activeAlarmsLocations; on.Remove(this); if (newVal) on.Add(this); }
    public void CloseBusiness() { if (company != null) company.SetOpen(false); }
    public Interactable GetBreakerDoors() => null;
    public Interactable GetBreakerLights() => null;
    public Interactable GetBreakerSecurity() => null;
    public NewNode GetDestinationNode() { foreach (NewRoom r in rooms) foreach (NewNode n in r.nodes) return n; return null; }
    public int GetPrice(bool includeDiscount = true) => normalizedLandValue;
    public bool IsAlarmSystemTarget(Human human) => human != null && human != Player.Instance;
    public void SetTargetMode(NewBuilding.AlarmTargetMode newMode, bool setResetTimer = true) { targetMode = newMode; }
    public int normalizedLandValue;
    public List<NewDoor> doors = new();
    public List<NewNode> nodes = new();
}

public partial class NewBuilding : UnityEngine.MonoBehaviour
{
    public bool alarmActive;
    public List<Human> alarmTargets = new();
    public float alarmTimer;
    public int buildingID;
    public GameObject buildingModelBase;
    public List<GameObject> buildingModelsActual = new();
    public List<GameObject> buildingModelsLights = new();
    public CityTile cityTile;
    public Vector2 facing;
    public Dictionary<int, NewFloor> floors = new();
    public Vector3Int globalTileCoords;
    public NewWall mainEntrance;
    public List<Interactable> otherSecurity = new();
    public BuildingPreset preset;
    public int rotations;
    public List<Interactable> securityCameras = new();
    public List<Interactable> sentryGuns = new();
    public NewGameLocation street;
    public NewBuilding.AlarmTargetMode targetMode;
    public float wantedInBuilding;
    public Vector3 worldPosition;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SelectivelyHideModels(bool hide) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetAlarm(bool newVal, Human target, NewFloor forFloor = null) { alarmActive = newVal; List<NewBuilding> on = GameplayController.Instance.activeAlarmsBuildings; on.Remove(this); if (newVal) on.Add(this); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetDisplayBuildingModel(bool val, bool lights, Il2CppSystem.Object ignore = null) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Setup(CityTile newGroundmap, BuildingPreset newpreset, bool setupExistingBuilding = false) { cityTile = newGroundmap; preset = newpreset; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetupEmissionTexture() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetupModel() { if (preset != null && preset.prefab != null) buildingModelBase = UnityEngine.Object.Instantiate(preset.prefab, transform, false); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateColourSchemeAndMaterials() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Load(CitySaveData.BuildingCitySave data, CityTile newCityTile) { cityTile = newCityTile; }
    public bool IsAlarmSystemTarget(Human human) => human != null && human != Player.Instance;
    public void SetTargetMode(NewBuilding.AlarmTargetMode newMode, bool setResetTimer = true) { targetMode = newMode; }
    public Evidence evidenceEntry;
    public enum AlarmTargetMode { illegalOnly, nonResidents, everybody }
}

public partial class NewDoor : UnityEngine.MonoBehaviour
{
    public float ajar;
    public bool isClosed;
    public bool isLocked;
    public Interactable lockInteractableFront;
    public DoorPreset preset;
    public NewWall wall;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Barge(Actor barger) { SetOpen(1f, barger, true, 1f); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnCompleteLockpick() { SetLocked(false, Player.Instance, true); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetLocked(bool val, Actor actor, bool playSound = true) { isLocked = val; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetOpen(float newAjar, Actor actor, bool skipAnimation = false, float speedMultiplier = 1f) { ajar = newAjar; isClosed = newAjar <= 0f; }
    public string GetName() => name;
    public string name;
}

public partial class NewFloor : UnityEngine.MonoBehaviour
{
    public List<NewAddress> addresses = new();
    public NewBuilding building;
    public int defaultCeilingHeight;
    public int floor;
    public int floorID;
    public string floorName;
    public Interactable GetBreakerDoors() => null;
    public Interactable GetBreakerLights() => null;
    public Interactable GetBreakerSecurity() => null;
}

public partial class NewGameLocation : UnityEngine.MonoBehaviour
{
    public NewBuilding building;
    public List<Actor> currentOccupants = new();
    public DistrictController district;
    public NewFloor floor;
    public bool isCrimeScene;
    public bool isOutside;
    public List<NewRoom> rooms = new();
    public NewAddress thisAsAddress;
    public StreetController thisAsStreet;
    public Evidence evidenceEntry;
    public List<NewNode.NodeAccess> entrances = new();
}

public partial class NewNode : Il2CppSystem.Object
{
    public NewBuilding building;
    public Il2CppSystem.Object defaultSpace;
    public NewFloor floor;
    public Vector2Int floorCoord;
    public NewNode.FloorTileType floorType;
    public NewGameLocation gameLocation;
    public List<FurnitureLocation> individualFurniture = new();
    public List<Interactable> interactables = new();
    public bool isInaccessable;
    public bool isObstacle;
    public bool isOutside;
    public bool noAccess;
    public Vector3Int nodeCoord;
    public Vector3 position;
    public NewRoom room;
    public GameObject spawnedFloor;
    public NewTile tile;
    public List<NewWall> walls = new();
    public enum FloorTileType { none, floorOnly, floorAndCeiling, CeilingOnly }
    public partial class NodeAccess : Il2CppSystem.Object
    {
        public Vector3 position;
        public NewNode fromNode;
        public NewNode toNode;
        public NewNode.NodeAccess.AccessType accessType;
        public NewDoor door;
        public Vector3 worldAccessPoint;
        public enum AccessType { adjacent, door, window, openDoorway }
    }
}

public partial class NewRoom : UnityEngine.MonoBehaviour
{
    public NewBuilding building;
    public ColourSchemePreset colourScheme;
    public GameObject contentsParent;
    public List<CitySaveData.CullTreeSave> ct = new();
    public HashSet<Actor> currentOccupants = new();
    public bool decorEdit;
    public int explorationLevel;
    public NewFloor floor;
    public NewGameLocation gameLocation;
    public bool geometryLoaded;
    public List<FurnitureLocation> individualFurniture = new();
    public bool isNullRoom;
    public object location;
    public bool mainLightStatus;
    public Vector3 middleRoomPosition;
    public HashSet<NewNode> nodes = new();
    public GameplayController.Passcode passcode;
    public RoomConfiguration preset;
    public int roomID;
    public List<SpatterSimulation> spatter = new();
    public HashSet<Interactable> worldObjects = new();
    [MethodImpl(MethodImplOptions.NoInlining)] public void Load(CitySaveData.RoomCitySave data, NewGameLocation newGameLocation) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetMainLights(bool newVal, string debug, Actor actor = null, bool forceInstant = false, bool forceUpdate = false) { mainLightStatus = newVal; }
    public FurnitureLocation AddFurnitureCustom(FurnitureLocation furniture) { individualFurniture.Add(furniture); return furniture; }
    public FurnitureLocation AddFurnitureCustom(PlayerApartmentController.FurniturePlacement placement)
    {
        FurnitureLocation fl = new FurnitureLocation(placement.preset.classes, placement.angle, placement.anchorNode, placement.coversNodes, false, Vector2.zero, 0, Vector3.one, true, placement.offset) { furniture = placement.preset };
        foreach (NewNode n in placement.coversNodes) n.individualFurniture.Add(fl);
        return AddFurnitureCustom(fl);
    }
    public string GetName() => name;
    public bool GetSecondaryLightStatus() => mainLightStatus;
    public bool IsOutside() => preset != null && preset.forceOutside;
    public void QueueFootprintUpdate() { }
    public void SetConfiguration(RoomConfiguration newConfig) { preset = newConfig; }
    public void SetExplorationLevel(int newLevel) { explorationLevel = newLevel; }
    public void SetupAll(NewGameLocation newGameLocation, RoomConfiguration newPreset, int newID) { gameLocation = newGameLocation; preset = newPreset; CityData city = CityData.Instance; roomID = newID >= 0 ? newID : city.roomDirectory.Count + 1; if (newGameLocation != null) { newGameLocation.rooms.Add(this); building = newGameLocation.building; floor = newGameLocation.floor; } city.roomDirectory.Add(this); city.roomDictionary[roomID] = this; }
    public void AddNewNode(NewNode newNode) { if (newNode.room != null) newNode.room.nodes.Remove(newNode); nodes.Add(newNode); newNode.room = this; newNode.gameLocation = gameLocation; }
    public List<NewNode.NodeAccess> entrances = new();
}

public partial class NewTile : Il2CppSystem.Object
{
    public bool isEdge;
    public bool isOutside;
}

public partial class NewWall : UnityEngine.MonoBehaviour
{
    public float currentLockStrength;
    public NewDoor door;
    public int id;
    public Vector3 localEulerAngles;
    public NewNode node;
    public NewWall otherWall;
    public DoorPairPreset preset;
    public Vector2 wallOffset;
    public void SetDoorPairPreset(DoorPairPreset newPreset, bool updateOtherWall = true, bool updateRoom = true, bool forceUpdate = false) { preset = newPreset; }
}

public partial class NewspaperController : UnityEngine.MonoBehaviour
{
    public TMPro.TextMeshProUGUI ad1Text;
    public TMPro.TextMeshProUGUI article2Column1;
    public TMPro.TextMeshProUGUI article2Column2;
    public TMPro.TextMeshProUGUI article2Column3;
    public TMPro.TextMeshProUGUI article2Headline;
    public TMPro.TextMeshProUGUI article3Column1;
    public TMPro.TextMeshProUGUI article3Column2;
    public TMPro.TextMeshProUGUI article3Headline;
    public NewspaperController.NewspaperState currentState;
    public static NewspaperController Instance { get; set; }
    public TMPro.TextMeshProUGUI mainArticleColumn1;
    public TMPro.TextMeshProUGUI mainArticleColumn2;
    public TMPro.TextMeshProUGUI mainArticleColumn3;
    public TMPro.TextMeshProUGUI mainArticleHeadline;
    public void UpdateText(bool forceUpdate = false) { }
    public partial class NewspaperState : Il2CppSystem.Object
    {
        public int murderID;
    }
}

public partial class Occupation : Il2CppSystem.Object
{
    public Human employee;
    public Company employer;
    public float endTimeDecialHour;
    public string name;
    public float paygrade;
    public OccupationPreset preset;
    public float salary;
    public float startTimeDecimalHour;
    public List<SessionData.WeekDay> workDaysList = new();
    public bool isOwner;
    public int id;
}

public partial class PathFinder : UnityEngine.MonoBehaviour
{
    public static PathFinder Instance { get; set; }
    public Dictionary<Vector3, NewNode> nodeMap = new();
    public Vector3 nodeSize;
    public PathFinder.PathData GetPath(NewNode origin, NewNode destination, Human human, Il2CppSystem.Object avoid = null) => origin != null && destination != null ? new PathFinder.PathData() : null;
    public partial class PathData : Il2CppSystem.Object
    {
    }
}

public partial class ResidenceController : Il2CppSystem.Object
{
    public NewAddress address;
}

public partial class SeaCollider : UnityEngine.MonoBehaviour
{
}

public partial class StreetController : NewGameLocation
{
    public List<NewNode> nodes = new();
    public int streetID;
    public void SetAsAlley() { }
    public void SetAsBackstreet() { }
    public void SetAsStreet() { }
    public void Redecorate() { }
    public bool isAlley;
    public bool isBackstreet;
}
