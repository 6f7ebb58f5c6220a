// Stand-in for the game's interactables, furniture, computers and phones: the members the mods use, written from their callers.
using System;
using System.Runtime.CompilerServices;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public partial class ComputerController : UnityEngine.MonoBehaviour
{
    public bool appLoaded;
    public CruncherAppPreset currentApp;
    public UnityEngine.UI.Image cursorImage;
    public RectTransform cursorRect;
    public InteractableController ic;
    public Human loggedInAs;
    public Canvas osCanvas;
    public bool playerControlled;
    public Interactable printedDocument;
    public Transform printerParent;
    public Vector3 printOutStartPos;
    public float printTimer;
    public List<GameObject> spawnedContent = new();
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnAppLoaded() { appLoaded = true; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetComputerApp(CruncherAppPreset newApp, bool playSound = true) { currentApp = newApp; appLoaded = false; OnAppLoaded(); }
    public void SetLoggedIn(Human newUser) { loggedInAs = newUser; }
    public void SetTimedLoading(float loadTime, float delay) { }
}

public partial class ComputerLogin : UnityEngine.MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnSetup() { }
}

public partial class DecorElementController : UnityEngine.MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetupFurniture(FurniturePreset newFurniture) { furniture = newFurniture; }
    public FurniturePreset furniture;
}

public partial class ComputerIcon : UnityEngine.MonoBehaviour
{
    public CruncherAppPreset preset;
    public TMPro.TextMeshProUGUI iconText;
    public RectTransform rect;
}

public partial class DesktopApp : UnityEngine.MonoBehaviour
{
    public ComputerController controller;
    public List<ComputerIcon> spawnedIcons = new();
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateIcons() { }
}

public partial class FurnitureClusterLocation : Il2CppSystem.Object
{
    public enum RemoveInteractablesOption { ConsiderStability }
}

public partial class FurnitureLocation : Il2CppSystem.Object
{
    public NewNode anchorNode;
    public Toolbox.MaterialKey matKey;
    public int angle;
    public ArtPreset art;
    public List<NewNode> coversNodes = new();
    public int diagonalAngle;
    public FurniturePreset furniture;
    public List<FurnitureClass> furnitureClasses = new();
    public int id;
    public Human npc;
    public Vector3 offset;
    public bool pickedArt;
    public Vector3 scaleMultiplier;
    public GameObject spawnedObject;
    public bool userPlaced;
    public FurnitureLocation(List<FurnitureClass> newFurnitureClasses, int newAngle, NewNode newAnchorNode, List<NewNode> newCoversNodes, bool newUseFOVBlock, Vector2 newFovDirection, int newFovMaxDistance, Vector3 newScale, bool newUserPlaced, Vector3 newOffset) { furnitureClasses = newFurnitureClasses; angle = newAngle; anchorNode = newAnchorNode; coversNodes = newCoversNodes; userPlaced = newUserPlaced; offset = newOffset; }
    public FurnitureLocation() { }
    public void Delete(bool removeFromRoom, FurnitureClusterLocation.RemoveInteractablesOption option) { if (removeFromRoom && anchorNode != null && anchorNode.room != null) anchorNode.room.individualFurniture.Remove(this); }
    public void SpawnObject(bool forceSpawnImmediate) { }
    public Dictionary<FurnitureLocation.OwnerKey, int> ownerMap = new();
    public partial class OwnerKey : Il2CppSystem.Object
    {
        public Human human;
    }
}

public partial class Interactable : Il2CppSystem.Object
{
    public Human belongsTo;
    public string bo;
    public BookPreset book;
    public InteractableController controller;
    public float cs;
    public Dictionary<InteractablePreset.InteractionKey, Interactable.InteractableCurrentAction> currentActions = new();
    public List<Interactable.DynamicFingerprint> df = new();
    public List<InteractablePreset.InteractionAction> disabledActions = new();
    public FurnitureLocation furnitureParent;
    public int id;
    public Human inInventory;
    public Actor isActor;
    public bool locked;
    public Interactable lockInteractable;
    public string name;
    public NewNode node;
    public Il2CppSystem.Object objectRef;
    public Il2CppSystem.Action OnRemovedFromWorld;
    public GameplayController.Passcode passcode;
    public Il2CppSystem.Object passwordSource;
    public InteractablePreset preset;
    public List<Interactable.DynamicFingerprint> print = new();
    public List<Interactable.Passed> pv = new();
    public GameObject spawnedObject;
    public SpeechController speechController;
    public Vector3 spWPos;
    public bool sw0;
    public bool sw1;
    public Vector3 wEuler;
    public NewRoom worldObjectRoomParent;
    public Vector3 wPos;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnInteraction(InteractablePreset.InteractionAction action, Actor who, bool allowDelays = true, float additionalDelay = 0f) { if (action != null && action.specialCase == InteractablePreset.InteractionAction.SpecialCase.None && action.effectSwitchStates != null) foreach (InteractablePreset.SwitchState s in action.effectSwitchStates) SetSwitchState(s.state, who as Human); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateCurrentActions() { }
    public void AddNewDynamicFingerprint(Human from, Interactable.PrintLife life) { df.Add(new Interactable.DynamicFingerprint { id = from != null ? from.humanID : -1, life = life, seed = (++_printSeeds).ToString() }); }
    private static int _printSeeds;
    public void RemoveDynamicPrint(Interactable.DynamicFingerprint print) { df.Remove(print); }
    public void ForcePhysicsActive(bool forceTransformUpdate = false, bool wake = true, Vector3 force = default, ForceMode forceMode = ForceMode.VelocityChange, bool setThrown = false) { }
    public float GetExtraStateValue() => val;
    public void SetExtraStateValue(float newVal, bool updateEvidence = false) { val = newVal; }
    public string GetName() => string.IsNullOrEmpty(name) && preset != null ? preset.name : name;
    public GameplayController.Passcode GetPasswordSource() => passcode;
    public float GetSecurityStrength() => val;
    public Vector3 GetWorldPosition(bool useSpawned = true) => wPos;
    // Gone from the world, and from the player's pockets when it was in them.
    public void SafeDelete(bool removeFromSaveData = false) { removedFromWorld = true; if (CityData.Instance != null) CityData.Instance.savableInteractableDictionary.Remove(id); if (inInventory == Player.Instance && FirstPersonItemController.Instance != null) foreach (FirstPersonItemController.InventorySlot s in FirstPersonItemController.Instance.slots) if (s.interactableID == id) s.interactableID = 0; OnRemovedFromWorld?.Invoke(); }
    public void SetLockedState(bool val, Actor actor, bool playSound = true, bool forceUpdate = false) { locked = val; }
    public void SetSwitchState(bool val, Human interactor, bool playSound = true, bool forceUpdate = false, bool executeEffects = false) { sw0 = val; }
    public void UpdateName(bool updateEvidence = false, Il2CppSystem.Object key = null) { }
    public float val;
    public bool removedFromWorld;
    public Evidence evidence;
    public string p;
    public partial class DynamicFingerprint : Il2CppSystem.Object
    {
        public int id;
        public Interactable.PrintLife life;
        public float created;
        public string seed;
        public Vector3 worldPos;
    }
    public partial class InteractableCurrentAction : Il2CppSystem.Object
    {
        public InteractablePreset.InteractionAction currentAction;
        public bool display;
        public bool enabled;
        public string overrideInteractionName;
    }
    public partial class Passed : Il2CppSystem.Object
    {
        public Passed(Interactable.PassedVarType newType, float newValue, string newStr = null) { varType = newType; value = newValue; str = newStr; }
        public Passed() { }
        public Interactable.PassedVarType varType;
        public float value;
        public string str;
    }
    public enum PassedVarType { path, text }
    public enum PrintLife { CrimePersistent, Persistent }
    public partial class UsagePoint : Il2CppSystem.Object
    {
    }
}

public partial class InteractableController : UnityEngine.MonoBehaviour
{
    public ComputerController computer;
    public Interactable interactable;
    public SecuritySystem securitySystem;
}

public partial class InteractableCreator : UnityEngine.MonoBehaviour
{
    public static InteractableCreator Instance { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public Interactable CreateWorldInteractable(InteractablePreset preset, Human owner, Human writer, Human receiver, Vector3 worldPos, Vector3 worldEuler, List<Interactable.Passed> passedVars, Il2CppSystem.Object passedObject, string loadGUID = "") { Interactable i = new Interactable { preset = preset, belongsTo = owner, wPos = worldPos, wEuler = worldEuler, name = preset != null ? preset.name : "", pv = passedVars ?? new List<Interactable.Passed>() }; if (CityData.Instance != null) { i.id = _lastId = Math.Max(_lastId, CityData.Instance.savableInteractableDictionary.Count) + 1; CityData.Instance.savableInteractableDictionary[i.id] = i; } return i; }
    private static int _lastId;   // ids are never given twice, also after a delete
    [MethodImpl(MethodImplOptions.NoInlining)] public Interactable CreateFingerprintInteractable(Human belongsTo, Vector3 worldPos, Vector3 worldEuler, FingerprintScannerController.Print print) => null;
    [MethodImpl(MethodImplOptions.NoInlining)] public Interactable CreateFootprintInteractable(Human belongsTo, Vector3 worldPos, Vector3 worldEuler) => null;
}

public partial class InteractionController : UnityEngine.MonoBehaviour
{
    public float _interactionActionAmount_k__BackingField;
    public bool activeInteractionAction;
    public InteractableController carryingObject;
    public InteractableController currentLookingAtInteractable;
    public InteractableController currentlyDragging;
    public bool dialogMode;
    public List<DialogButtonController> dialogOptions = new();
    public InteractionController.ConversationType dialogType;
    public bool displayingInteraction;
    public bool distanceRecognitionMode;
    public static InteractionController Instance { get; set; }
    public float interactionActionAmount;
    public string interactionActionName;
    public float interactionActionThreshold;
    public bool isRemote;
    public Interactable lockedInInteraction;
    public Interactable remoteOverride;
    public Interactable talkingTo;
    [MethodImpl(MethodImplOptions.NoInlining)] public void RefreshDialogOptions() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetDialog(bool val, Interactable newTalkingTo, bool newIsRemote = false, NewAIController aiRef = null, InteractionController.ConversationType convoType = InteractionController.ConversationType.Null) { dialogMode = val; talkingTo = val ? newTalkingTo : null; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetIllegalActionActive(bool val) { if (Player.Instance != null) Player.Instance.illegalActionActive = val; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetInteractionAction(float newThreshold, float increaseRate, float decreaseRate, string dictName, bool isIllegal = false, bool useDictionary = true, Il2CppSystem.Object passed = null, bool showBar = true) { interactionActionThreshold = newThreshold; interactionActionAmount = 0f; interactionActionName = dictName; activeInteractionAction = true; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateInteractionText() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateReadingModeText() { }
    public void CancelInteractionAction() { interactionActionAmount = 0f; activeInteractionAction = false; }
    public bool GetValidPlayerActionIllegal(Interactable interactable, NewNode node, bool includeTrespassing = true, bool includeFines = true) => false;
    public void SetDialogSelection(int newSelection) { }
    public void SetLockedInInteractionMode(Interactable val, int lockType = 0, bool setHiding = false) { lockedInInteraction = val; }
    public void StartDecorEdit() { }
    public enum ConversationType { Null, passive }
}

public partial class Telephone : UnityEngine.MonoBehaviour
{
    public List<TelephoneController.PhoneCall> activeCall = new();
    public Interactable interactable;
    public int number;
}

public partial class TelephoneController : UnityEngine.MonoBehaviour
{
    public static TelephoneController Instance { get; set; }
    public TelephoneController.PhoneCall CreateNewCall(Telephone from, Telephone to, Human caller, Human receiver, TelephoneController.CallSource source, float maxDuration = 0.1f, bool forceUnanswered = false) { var c = new TelephoneController.PhoneCall { fromNS = from, toNS = to, recevierNS = receiver, state = TelephoneController.CallState.Ringing }; if (to != null) to.activeCall.Add(c); return c; }
    public partial class CallSource : Il2CppSystem.Object
    {
        public CallType callType;
        public DialogPreset dialog;
        public InteractionController.ConversationType dialogType;
        public CallSource(CallType newType, DialogPreset newDialog, InteractionController.ConversationType newConvoType)
        { callType = newType; dialog = newDialog; dialogType = newConvoType; }
    }
    public enum CallState { Idle, Ringing }
    public enum CallType { Incoming }
    public partial class PhoneCall : Il2CppSystem.Object
    {
        public TelephoneController.CallState previousSate;
        public Human recevierNS;
        public TelephoneController.CallState state;
        public Telephone toNS;
        public Telephone fromNS;
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetCallState(TelephoneController.CallState newState) { previousSate = state; state = newState; }
        public void EndCall() { previousSate = state; state = TelephoneController.CallState.Idle; if (toNS != null) toNS.activeCall.Remove(this); }
    }
}

public partial class VMailApp : UnityEngine.MonoBehaviour
{
    public ComputerController controller;
    public int msgIndex;
    public StateSaveData.MessageThreadSave selectedThread;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetSelectedVmail(StateSaveData.MessageThreadSave newSelection) { selectedThread = newSelection; }
}
