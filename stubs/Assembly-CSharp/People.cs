// Stand-in for the game's actors, citizens, the player and their AI: the members the mods use, written from their callers.
using System;
using System.Runtime.CompilerServices;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public partial class Acquaintance : Il2CppSystem.Object
{
    public List<Acquaintance.ConnectionType> connections = new();
    public float known;
    public float like;
    public Human with;
    public Human from;
    public enum ConnectionType { friend, neighbor, workTeam, boss, lover, familyMember }
}

public partial class Actor : UnityEngine.MonoBehaviour
{
    public NewAIController ai;
    public NewRoom currentRoom;
    public Interactable interactable;
    public bool isDead;
    public bool isPlayer;
    public bool visible;
}

public partial class Citizen : Human
{
    public bool isAtWork;
    public bool isHome;
    [MethodImpl(MethodImplOptions.NoInlining)] public override void RecieveDamage(float amount, Actor fromWho) => base.RecieveDamage(amount, fromWho);
}

public partial class CitizenControls : UnityEngine.MonoBehaviour
{
    public static CitizenControls Instance { get; set; }
    public DialogPreset telephoneGreeting { get => Get<DialogPreset>(); set => Set(value); }
}

public partial class CitizenCreator : UnityEngine.MonoBehaviour
{
    public static CitizenCreator Instance { get; set; }
    public OccupationPreset unemployedPreset;
}

public partial class CitizenOutfitController : UnityEngine.MonoBehaviour
{
    public ClothesPreset.OutfitCategory currentOutfit;
    public ClothesPreset.OutfitCategory loadedOutfit;
    public List<CitizenOutfitController.Outfit> outfits = new();
    public void LoadCurrentOutfit(bool forceRefresh = false, bool forceUpdateAllowed = false) { }
    public enum CharacterAnchor { upperTorso, lowerTorso, feet }
    public partial class Outfit : Il2CppSystem.Object
    {
        public List<CitizenOutfitController.OutfitClothes> clothes = new();
        public ClothesPreset.OutfitCategory category;
    }
    public partial class OutfitClothes : Il2CppSystem.Object
    {
        public Color baseColor;
        public bool borrowed;
        public string clothes;
        public Color color1;
        public Color color2;
        public Color color3;
        public int rank;
        public List<ClothesPreset.ClothingTags> tags = new();
    }
}

public partial class DialogButtonController : ButtonController
{
    public EvidenceWitness.DialogOption option;
    // Picking the option: the one talked to hears it.
    [MethodImpl(MethodImplOptions.NoInlining)] public override void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData) { InteractionController ic = InteractionController.Instance; DialogController.Instance.ExecuteDialog(option, ic.talkingTo, ic.talkingTo != null ? ic.talkingTo.node : null, Player.Instance); }
}

public partial class DialogController : UnityEngine.MonoBehaviour
{
    public static DialogController Instance { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ExecuteDialog(EvidenceWitness.DialogOption dialog, Interactable saysTo, NewNode where = null, Actor saidBy = null) { }
}

public partial class FirstPersonItemController : UnityEngine.MonoBehaviour
{
    public float attackMainDelay;
    public Dictionary<InteractablePreset.InteractionKey, Interactable.InteractableCurrentAction> currentActions = new();
    public bool finishedDrawingItem;
    public static FirstPersonItemController Instance { get; set; }
    public Transform leftHandObjectParent;
    public Transform rightHandObjectParent;
    public List<FirstPersonItemController.InventorySlot> slots = new();
    public int smokingActive;
    public bool takeOneActive;
    [MethodImpl(MethodImplOptions.NoInlining)] public void EmptySlot(FirstPersonItemController.InventorySlot emptySlot, bool throwItem = false, bool destroyItem = false, bool playSound = true, bool forceDropWithoutAnimation = false) { if (emptySlot != null) emptySlot.interactableID = 0; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnConsumableFinished(Interactable consumableFinished) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnInteraction(InteractablePreset.InteractionKey input) { }
    // The player takes the thing into a free slot, and it leaves the world (a page off the printer's tray first); it stays one of the city's things.
    [MethodImpl(MethodImplOptions.NoInlining)] public bool PickUpItem(Interactable pickUpThis, bool forceTakeOne = false, bool playSound = true, bool updateInteraction = true, bool silent = false, bool ignoreRestrictions = false)
    {
        if (pickUpThis == null) return false; FirstPersonItemController.InventorySlot s = null; foreach (var x in slots) if (s == null && x.interactableID <= 0 && x.isStatic == FirstPersonItemController.InventorySlot.StaticSlot.nonStatic) s = x; if (s == null) return false; s.interactableID = pickUpThis.id; pickUpThis.inInventory = Player.Instance;
        foreach (ComputerController pc in UnityEngine.Object.FindObjectsOfType<ComputerController>()) if (pc.printedDocument == pickUpThis) pc.printedDocument = null;
        pickUpThis.LeaveWorld(); return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Smoke() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void TakeOne() { }
    public partial class InventorySlot : Il2CppSystem.Object
    {
        public int interactableID;
        public Interactable GetInteractable() { Interactable i = null; if (interactableID > 0 && CityData.Instance != null) CityData.Instance.savableInteractableDictionary.TryGetValue(interactableID, out i); return i; }
        public string hotkey;
        public int index;
        public FirstPersonItemController.InventorySlot.StaticSlot isStatic;
        public enum StaticSlot { nonStatic, NULL }
    }
}

public partial class Human : Actor
{
    public List<Acquaintance> acquaintances = new();
    public float agreeableness;
    public float bladder;
    public string casualName;
    public List<Human.Trait> characterTraits = new();
    public string citizenName;
    public float conscientiousness;
    public float creativity;
    public NewBuilding currentBuilding;
    public NewGameLocation currentGameLocation;
    public float currentNerve;
    public NewNode currentNode;
    public Human.Death death;
    public Descriptors descriptors;
    public float drunk;
    public float emotionality;
    public float energy;
    public int escalationLevel;
    public float excitement;
    public float extraversion;
    public int fingerprintLoop;
    public string firstName;
    public Human.Gender gender;
    public float genderScale;
    public HandwritingPreset handwriting;
    public NewAddress home;
    public int humanID;
    public float humility;
    public float hydration;
    public float hygiene;
    public bool illegalStatus;
    public bool inAirVent;
    public List<Interactable> inventory = new();
    public bool isAsleep;
    public bool isEnforcer;
    public bool isHiding;
    public bool isHomeless;
    public bool isOnDuty;
    public bool isSeenByOthers;
    public bool isStunned;
    public bool isTrespassing;
    public Occupation job;
    public Transform lookAtThisTransform;
    public float maximumHealth;
    public float maxNerve;
    public List<StateSaveData.MessageThreadSave> messageThreadCCd = new();
    public List<StateSaveData.MessageThreadSave> messageThreadFeatures = new();
    public List<StateSaveData.MessageThreadSave> messageThreadsStarted = new();
    // Properties, the shape interop gives the game's fields (NewLife finds the player's speeds by reflection).
    public float movementRunSpeed { get; set; }
    public float movementWalkSpeed { get; set; }
    public float nourishment;
    public CitizenOutfitController outfitController;
    public GameplayController.Passcode passcode;
    public bool removedFromWorld;
    public ResidenceController residence;
    public Dictionary<Actor, float> seesIllegal = new();
    public bool seesOthers;
    public SpeechController speechController;
    public byte stealthDistance;
    public string surName;
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void RecieveDamage(float amount, Actor fromWho) { SetHealth(currentHealth - amount); }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual bool IsTrespassing(NewRoom room, out int trespassEscalation) { trespassEscalation = 0; return room != null && room.gameLocation != null && room.gameLocation.thisAsAddress != null && room.gameLocation.thisAsAddress != home && !room.gameLocation.thisAsAddress.isLobby && (room.gameLocation.thisAsAddress.company == null || !room.gameLocation.thisAsAddress.company.openForBusinessActual); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Murder(Human killer, bool setTimeOfDeath, Il2CppSystem.Object murder = null, Interactable weapon = null) { isDead = true; MurderController.Murder m = murder?.TryCast<MurderController.Murder>(); death = new Human.Death { victim = this, killer = killer, murder = m != null ? m.murderID : -1 }; }
    public bool ActorRaycastCheck(Human target, float maxRange, ref RaycastHit hit, bool debug = false) => target != null && Vector3.Distance(transform.position, target.transform.position) <= maxRange;
    public void AddAcquaintance(Human with, float known, Acquaintance.ConnectionType connection, bool addToOther = true, bool isSecret = false, int partnerIndex = -1, Il2CppSystem.Object group = null) { if (with == null || FindAcquaintanceExists(with, out _)) return; Acquaintance a = new Acquaintance { from = this, with = with, known = known }; a.connections.Add(connection); acquaintances.Add(a); if (addToOther) with.AddAcquaintance(this, known, connection, false, isSecret, partnerIndex, group); }
    public void AddNerve(float amount, Human fromWho = null) => SetNerve(currentNerve + amount);
    public void SetNerve(float newVal) { currentNerve = Mathf.Clamp(newVal, 0f, maxNerve); }
    public void SetHealth(float newVal) { currentHealth = Mathf.Clamp(newVal, 0f, maximumHealth); }
    public bool FindAcquaintanceExists(Human other, out Acquaintance acquaintance) { acquaintance = null; foreach (Acquaintance a in acquaintances) if (a.with == other) acquaintance = a; return acquaintance != null; }
    // The node in the middle of the address's first room.
    public NewNode FindSafeTeleport(NewAddress address, bool allowPublic = false, bool allowPrivate = true)
    {
        foreach (NewRoom r in address.rooms)
        {
            Vector3 middle = Vector3.zero; int count = 0;
            foreach (NewNode n in r.nodes) { middle += n.position; count++; }
            NewNode best = null;
            foreach (NewNode n in r.nodes) if (best == null || Vector3.Distance(n.position, middle / count) < Vector3.Distance(best.position, middle / count)) best = n;
            if (best != null) return best;
        }
        return null;
    }
    public string GetCitizenName() => firstName + " " + surName;
    public string GetFirstName() => firstName;
    public string GetSurName() => surName;
    public virtual void Teleport(NewNode teleportLocation, Interactable.UsagePoint usagePoint = null, bool cancelInteraction = true, bool stopAI = false, bool dialogueRelocation = false)
    {
        if (teleportLocation == null) return;
        transform.position = teleportLocation.position;
        StandOn(teleportLocation);
    }
    // Not a game member: the actor is on the node; its room's and location's occupants follow, and a citizen at its workplace is at work.
    internal void StandOn(NewNode teleportLocation)
    {
        if (currentRoom != null) currentRoom.currentOccupants.Remove(this);
        if (currentGameLocation != null) currentGameLocation.currentOccupants.Remove(this);
        currentNode = teleportLocation; currentRoom = teleportLocation.room; currentGameLocation = teleportLocation.gameLocation; currentBuilding = teleportLocation.building;
        if (currentRoom != null) currentRoom.currentOccupants.Add(this);
        if (currentGameLocation != null) currentGameLocation.currentOccupants.Add(this);
        if (this is Citizen c) c.isAtWork = job != null && job.employer != null && currentGameLocation != null && currentGameLocation == job.employer.placeOfBusiness;
    }
    public void UpdateMeshList() { }
    // How far the human can be seen: the citizens' whole sight range.
    public void UpdateOverallVisibility() { if (GameplayControls.Instance != null) stealthDistance = (byte)GameplayControls.Instance.citizenSightRange; }
    public void AddCharacterTrait(CharacterTrait newTrait) { characterTraits.Add(new Human.Trait { trait = newTrait }); }
    public void RemoveCharacterTrait(CharacterTrait removeTrait) { Human.Trait found = null; foreach (Human.Trait t in characterTraits) if (t.trait == removeTrait) found = t; if (found != null) characterTraits.Remove(found); }
    public void SetJob(Occupation newJob) { if (job != null && job.employee == this) job.employee = null; job = newJob; if (newJob != null) newJob.employee = this; }
    public void SetResidence(ResidenceController newHome) { if (home != null) home.inhabitants.Remove(this); residence = newHome; home = newHome != null ? newHome.address : null; if (home != null) home.inhabitants.Add(this); }
    public float currentHealth = 1f;
    public Evidence evidenceEntry;
    public Human partner;
    public Human paramour;
    public string birthday;
    public List<Human.Gender> attractedTo = new();
    public partial class Death : Il2CppSystem.Object
    {
        public int murder;
        public bool reported;
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetReported(Human newFoundBy, Human.Death.ReportType newReportType, Il2CppSystem.Object reportedBy = null) { reported = true; foundBy = newFoundBy; }
        public Human victim;
        public Human killer;
        public Human foundBy;
        public Human GetVictim() => victim;
        public Human GetKiller() => killer;
        public MurderController.Murder GetMurder() { if (MurderController.Instance != null) foreach (MurderController.Murder m in MurderController.Instance.activeMurders) if (m.victim == victim) return m; return null; }
        public enum ReportType {  }
    }
    public enum Gender { female, male, nonBinary }
    public partial class Trait : Il2CppSystem.Object
    {
        public CharacterTrait trait;
    }
}

public partial class Player : Human
{
    public TelephoneController.PhoneCall activeCall;
    public List<NewAddress> apartmentsOwned = new();
    public Interactable computerInteractable;
    public float currentMovementSpeed;
    public float desiredRunSpeed;
    public float desiredWalkSpeed;
    public bool dirtyDeath;
    public bool forceTarget;
    public UnityStandardAssets.Characters.FirstPerson.FirstPersonController fps;
    public bool illegalActionActive;
    public float illegalActionTimer;
    public bool illegalAreaActive;
    public static Player Instance { get; set; }
    public bool isCrouched;
    public bool isOnStreet;
    public List<NewDoor> keyring = new();
    public bool KORecovery;
    public float originalPlayerHeight;
    public bool playerKOInProgress;
    public bool spendingTimeMode;
    public List<Actor> spottedWhileHiding = new();
    public int trespassingEscalation;
    [MethodImpl(MethodImplOptions.NoInlining)] public override void RecieveDamage(float amount, Actor fromWho) { currentHealth = Mathf.Max(0f, currentHealth - amount); }
    [MethodImpl(MethodImplOptions.NoInlining)] public override bool IsTrespassing(NewRoom room, out int trespassEscalation) => base.IsTrespassing(room, out trespassEscalation);
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetPosition(Vector3 newWorldPos, Quaternion newRotation) { transform.position = newWorldPos; transform.rotation = newRotation; }
    [MethodImpl(MethodImplOptions.NoInlining)] public override void Teleport(NewNode teleportLocation, Interactable.UsagePoint usagePoint = null, bool cancelInteraction = true, bool stopAI = false, bool dialogueRelocation = false) { base.Teleport(teleportLocation, usagePoint, cancelInteraction, stopAI, dialogueRelocation); isOnStreet = currentGameLocation != null && currentGameLocation.thisAsStreet != null; }
    // W held walks the player forward (Sprint held: runs); where the player stands: the node under them, its room and place, whether that is a street, and whether they trespass there; the crouch key crouches them or stands them up again.
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { if (InputController.Instance.player.GetButtonDown("Crouch")) SetCrouched(!isCrouched); if (movementEnabled && Input.GetKey(KeyCode.W)) transform.position += Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized * (InputController.Instance.player.GetButton("Sprint") ? movementRunSpeed : movementWalkSpeed) * Time.deltaTime; if (PathFinder.Instance != null && CityData.Instance != null && PathFinder.Instance.nodeMap.TryGetValue(CityData.Instance.RealPosToNode(transform.position), out NewNode n) && n != currentNode) { currentNode = n; currentRoom = n.room; currentGameLocation = n.gameLocation; isOnStreet = n.gameLocation != null && n.gameLocation.thisAsStreet != null; } isTrespassing = IsTrespassing(currentRoom, out trespassingEscalation); }
    public void AddHealth(float amount, bool affectedByDifficulty = true, bool displayDamageIndicator = false) { currentHealth = Mathf.Clamp(currentHealth + amount, 0f, GetCurrentMaxHealth()); }
    public void AddToKeyring(NewAddress ad, bool displayMessage = true) { foreach (NewDoor d in ad.doors) AddToKeyring(d, false); }
    public void AddToKeyring(NewDoor door, bool displayMessage = true) { if (!keyring.Contains(door)) keyring.Add(door); }
    public void RemoveFromKeyring(NewAddress ad) { foreach (NewDoor d in ad.doors) keyring.Remove(d); }
    public void EnablePlayerMovement(bool val, bool updateCulling = true) { movementEnabled = val; }
    public float GetCurrentMaxHealth() => maximumHealth;
    public float GetPlayerHeightNormal() => originalPlayerHeight;
    public void KillPlayer() { currentHealth = 0f; }
    public void SetCrouched(bool val, bool forced = false) { isCrouched = val; }
    public new void SetHealth(float newVal) { currentHealth = Mathf.Clamp(newVal, 0f, GetCurrentMaxHealth()); }
    public void SetPlayerHeight(float newHeight, bool forceUpdate = false) { playerHeight = newHeight; }
    public void UpdateIllegalStatus() { }
    public bool movementEnabled = true;
    public float playerHeight;
}

public partial class PlayerApartmentController : UnityEngine.MonoBehaviour
{
    public bool decoratingMode;
    public bool furniturePlacementMode;
    public static PlayerApartmentController Instance { get; set; }
    // The piece leaves its room for the apartment's storage, kept there as its preset.
    public void MoveFurnitureToStorage(FurnitureLocation furniture)
    {
        if (furniture.anchorNode != null && furniture.anchorNode.room != null) furniture.anchorNode.room.individualFurniture.Remove(furniture);
        foreach (NewNode n in furniture.coversNodes) n.individualFurniture.Remove(furniture);
        if (furniture.spawnedObject != null) { UnityEngine.Object.Destroy(furniture.spawnedObject); furniture.spawnedObject = null; }
        furnitureStorage.Add(new PlayerApartmentController.FurniturePlacement { preset = furniture.furniture });
    }
    public PlayerApartmentController.FurniturePlacement furnPlacement;
    public void SetFurniturePlacementMode(bool val, FurniturePreset newPreset) { furniturePlacementMode = val; furnPlacement = val ? new PlayerApartmentController.FurniturePlacement { preset = newPreset } : null; }
    // Placing: a click puts the piece on the free node the player faces: a stored piece leaves storage, a bought one is paid
    // for (not placed when the player cannot pay its cost).
    private void Update()
    {
        if (!furniturePlacementMode || furnPlacement == null || !Input.GetKeyDown(KeyCode.Mouse0) || CityData.Instance == null) return;
        if (!furnitureStorage.Contains(furnPlacement) && GameplayController.Instance.money < furnPlacement.preset.cost) return;
        Player p = Player.Instance;
        if (!PathFinder.Instance.nodeMap.TryGetValue(CityData.Instance.RealPosToNode(p.transform.position + p.transform.forward * 1.8f), out NewNode node) || node.room == null || node.individualFurniture.Count > 0) return;
        furnPlacement.anchorNode = node; furnPlacement.coversNodes.Add(node);
        node.room.AddFurnitureCustom(furnPlacement).SpawnObject(true);
        if (!furnitureStorage.Remove(furnPlacement)) GameplayController.Instance.AddMoney(-furnPlacement.preset.cost, true, "furniture");
        SetFurniturePlacementMode(false, null);
    }
    public List<PlayerApartmentController.FurniturePlacement> furnitureStorage = new();
    public partial class FurniturePlacement : Il2CppSystem.Object
    {
        public NewNode anchorNode;
        public int angle;
        public List<NewNode> coversNodes = new();
        public Vector3 offset;
        public FurniturePreset preset;
    }
}

public partial class PlayerModelController : UnityEngine.MonoBehaviour
{
    public static PlayerModelController Instance { get; set; }
    public bool isPutInChair;
    public Human playerCitizen;
    public void DisableMeshRenderers() { }
}

public partial class PlayerPrefsController : UnityEngine.MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnToggleChanged(string id, bool fetchFresh, Il2CppSystem.Object toggle = null) { }
}

public partial class SpeechBubbleController : UnityEngine.MonoBehaviour
{
    public float oncreenTime;
    public SpeechController.QueueElement speech;
}

public partial class SpeechController : UnityEngine.MonoBehaviour
{
    public SpeechBubbleController activeSpeechBubble;
    public List<SpeechController.QueueElement> speechQueue = new();
    [MethodImpl(MethodImplOptions.NoInlining)] public void Speak(string dictionary, string speechEntryRef, bool endsDialog = false, bool useParsing = false, bool shouting = false, float delay = 0f, bool forceColour = false, Color color = default, Human speakAbout = null, bool isObjective = false, bool isFinalObjective = false, SideJob jobRef = null, string dialogPreset = null, bool isSpeechBubble = true, int overrideNumber = -1) { }
    public void TriggerBark(SpeechController.Bark barkType) { }
    public enum Bark { Cop }
    public partial class QueueElement : Il2CppSystem.Object
    {
        public bool isSilent;
        public string chapterString;
        public string entryRef;
        public int caseID;
        public List<Objective.ObjectiveTrigger> triggers;
        public QueueElement(int newCaseID, string newName, List<Objective.ObjectiveTrigger> newTriggers, string newChapterString, bool newIsSilent)
        { caseID = newCaseID; entryRef = newName; triggers = newTriggers; chapterString = newChapterString; isSilent = newIsSilent; }
    }
}

public partial class StatusController : UnityEngine.MonoBehaviour
{
    public Dictionary<StatusController.CrimeType, StatusController.FineRecord> activeFineRecords = new();
    public List<StatusPreset> activeStatuses = new();
    public float drunkLensDistort;
    public float drunkVision;
    public float headacheVision;
    public static StatusController Instance { get; set; }
    public float movementSpeedMultiplier;
    public void ForceStatusCheck() { }
    public bool GetCurrentDetainedStatus() => false;
    public enum CrimeType { none }
    public partial class FineRecord : Il2CppSystem.Object
    {
    }
}

public partial class UpgradeEffectController : UnityEngine.MonoBehaviour
{
    public static UpgradeEffectController Instance { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetUpgradeEffect(SyncDiskPreset.Effect effect) => 0f;
    public void OnInstall(UpgradesController.Upgrades upgrade, SyncDiskPreset.Effect effect, float value) { }
    public void OnUpgrade(UpgradesController.Upgrades upgrade, SyncDiskPreset.UpgradeEffect effect, float value, int level) { }
}

public partial class UpgradesController : UnityEngine.MonoBehaviour
{
    public static UpgradesController Instance { get; set; }
    public List<UpgradesController.Upgrades> upgrades = new();
    public Dictionary<string, SyncDiskPreset> upgradesQuickRef = new();
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateActivation() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateUpgrades() { }
    public void UninstallSyncDisk(UpgradesController.Upgrades upgrade) { upgrades.Remove(upgrade); }
    public enum SyncDiskState {  }
    public partial class Upgrades : Il2CppSystem.Object
    {
        public int level;
        public int list;
        public int objId;
        public SyncDiskPreset preset;
        public UpgradesController.SyncDiskState state;
        public int uninstallCost;
        public string upgrade;
    }
}
