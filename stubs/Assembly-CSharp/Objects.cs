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
    // The app's screen: the last app's content goes, the new app's content is made on the OS canvas, its apps on this computer.
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetComputerApp(CruncherAppPreset newApp, bool playSound = true)
    {
        foreach (GameObject go in spawnedContent) if (go != null) UnityEngine.Object.Destroy(go);
        spawnedContent.Clear();
        currentApp = newApp; appLoaded = false;
        if (newApp != null && osCanvas != null)
            foreach (GameObject content in newApp.appContent)
            {
                GameObject go = UnityEngine.Object.Instantiate(content, osCanvas.transform, false);
                foreach (VMailApp a in go.GetComponentsInChildren<VMailApp>(true)) a.controller = this;
                foreach (DesktopApp a in go.GetComponentsInChildren<DesktopApp>(true)) { a.controller = this; a.UpdateIcons(); }
                spawnedContent.Add(go);
            }
        OnAppLoaded();
    }
    // The printer's delay runs out (in seconds) while the game plays. The player's mouse on the computer in use, whose screen
    // fills the view: the cursor goes where the mouse is on it, and a click on one of the desktop's icons opens that icon's app.
    private void Update()
    {
        if (SessionData.Instance.play) printTimer = Mathf.Max(0f, printTimer - Time.deltaTime);
        if (!playerControlled || cursorRect == null) return;
        Rect screen = osCanvas.GetComponent<RectTransform>().rect;
        cursorRect.localPosition = new Vector3(screen.xMin + screen.width * Input.mousePosition.x / Screen.width, screen.yMin + screen.height * Input.mousePosition.y / Screen.height, 0f);
        if (!Input.GetMouseButtonDown(0)) return;
        foreach (ComputerIcon icon in osCanvas.GetComponentsInChildren<ComputerIcon>())
        {
            Vector3 at = icon.rect.InverseTransformPoint(cursorRect.position);
            if (icon.rect.rect.Contains(new Vector2(at.x, at.y))) { SetComputerApp(icon.preset); return; }
        }
    }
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
    // Picking the entry: the piece is the one to place; on the Storage tab, the stored piece itself.
    public void OnLeftClick()
    {
        PlayerApartmentController c = PlayerApartmentController.Instance; c.SetFurniturePlacementMode(true, furniture);
        if (GetComponentInParent<FurnishingsController>().tabState == FurnishingsController.TabState.inStorage) foreach (PlayerApartmentController.FurniturePlacement f in c.furnitureStorage) if (f.preset == furniture) c.furnPlacement = f;
    }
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
    // An icon for each app the computer comes with, labelled with the app's name, six a row from the top left.
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateIcons()
    {
        foreach (ComputerIcon old in spawnedIcons) if (old != null) UnityEngine.Object.Destroy(old.gameObject);
        spawnedIcons.Clear();
        foreach (CruncherAppPreset app in controller.ic.interactable.preset.additionalApps)
        {
            ComputerIcon icon = new GameObject(app.name).AddComponent<ComputerIcon>();
            icon.preset = app;
            icon.rect = icon.gameObject.AddComponent<RectTransform>(); icon.rect.SetParent(transform, false);
            icon.rect.anchorMin = icon.rect.anchorMax = icon.rect.pivot = new Vector2(0f, 1f); icon.rect.sizeDelta = new Vector2(0.12f, 0.12f);
            icon.rect.anchoredPosition = new Vector2(0.034f + spawnedIcons.Count % 6 * 0.154f, -0.034f - spawnedIcons.Count / 6 * 0.154f);
            icon.iconText = new GameObject("Label").AddComponent<TMPro.TextMeshProUGUI>(); icon.iconText.transform.SetParent(icon.rect, false);
            icon.iconText.text = Strings.Get("computer", app.name);
            spawnedIcons.Add(icon);
        }
    }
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
    public void Delete(bool removeFromRoom, FurnitureClusterLocation.RemoveInteractablesOption option)
    {
        if (removeFromRoom && anchorNode != null && anchorNode.room != null) anchorNode.room.individualFurniture.Remove(this);
        foreach (NewNode n in coversNodes) n.individualFurniture.Remove(this);
        foreach (Interactable i in integratedInteractables) i.SafeDelete(true);
        integratedInteractables.Clear();
        if (spawnedObject != null) UnityEngine.Object.Destroy(spawnedObject);
    }
    // The piece's model at its place (its prefab, else an empty object), and its integrated interactables, made once, on it.
    public void SpawnObject(bool forceSpawnImmediate)
    {
        if (spawnedObject != null || furniture == null || anchorNode == null) return;
        Vector3 at = anchorNode.position + offset;
        spawnedObject = furniture.prefab != null ? UnityEngine.Object.Instantiate(furniture.prefab) : new GameObject(furniture.name);
        spawnedObject.transform.position = at; spawnedObject.transform.eulerAngles = new Vector3(0f, angle, 0f);
        if (integratedInteractables.Count > 0) return;
        foreach (FurniturePreset.IntegrateableInteractable ii in furniture.integratedInteractables)
        {
            Interactable i = InteractableCreator.Instance.CreateWorldInteractable(ii.preset, null, null, null, at, spawnedObject.transform.eulerAngles, null, null, "");
            i.furnitureParent = this; integratedInteractables.Add(i);
        }
    }
    public List<Interactable> integratedInteractables = new();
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
    // The action's switch states; the player's talk and computer use by the action's AI preset (ActionController's part).
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnInteraction(InteractablePreset.InteractionAction action, Actor who, bool allowDelays = true, float additionalDelay = 0f)
    {
        if (action != null && action.specialCase == InteractablePreset.InteractionAction.SpecialCase.None && action.effectSwitchStates != null) foreach (InteractablePreset.SwitchState s in action.effectSwitchStates) SetSwitchState(s.state, who as Human);
        if (action != null && action.specialCase == InteractablePreset.InteractionAction.SpecialCase.openBuyInterface) OpenBuyInterface();
        if (action == null || action.action == null || who == null || !who.isPlayer) return;
        if (action.action.name == "TalkTo") InteractionController.Instance.SetDialog(true, this);
        if (action.action.name == "PickUp") FirstPersonItemController.Instance.PickUpItem(this);
        if (action.action.name == "UseComputer" && controller != null && controller.computer != null)
        {
            ComputerController pc = controller.computer;
            Player.Instance.computerInteractable = this; pc.playerControlled = true;
            pc.SetComputerApp(pc.loggedInAs != null || preset.logInApp == null ? preset.desktopApp : preset.logInApp);
        }
    }
    // The shop's buy window, one at a time, listing what the company at this place sells.
    private void OpenBuyInterface() { BuyInterfaceController w = UnityEngine.Object.FindObjectOfType<BuyInterfaceController>(); if (w == null) w = new GameObject("BuyInterface").AddComponent<BuyInterfaceController>(); w.Setup(node != null && node.gameLocation != null && node.gameLocation.thisAsAddress != null ? node.gameLocation.thisAsAddress.company : null); }
    // The slots the game shows: each preset action on its key.
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateCurrentActions()
    {
        currentActions.Clear();
        if (preset == null) return;
        foreach (InteractablePreset.InteractionAction a in preset.GetActions()) currentActions[a.keyOverride] = new Interactable.InteractableCurrentAction { currentAction = a, enabled = true, display = true };
    }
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
    public void SafeDelete(bool removeFromSaveData = false)
    {
        removedFromWorld = true;
        if (CityData.Instance != null) { CityData.Instance.savableInteractableDictionary.Remove(id); CityData.Instance.interactableDirectory.Remove(this); }
        if (FirstPersonItemController.Instance != null) foreach (FirstPersonItemController.InventorySlot s in FirstPersonItemController.Instance.slots) if (s.interactableID == id) s.interactableID = 0;
        LeaveWorld();
    }
    // Not a game member: the thing leaves the world (its node, its room, its model), and its OnRemovedFromWorld runs.
    internal void LeaveWorld()
    {
        if (node != null) node.interactables.Remove(this);
        if (worldObjectRoomParent != null) worldObjectRoomParent.worldObjects.Remove(this);
        if (spawnedObject != null) UnityEngine.Object.Destroy(spawnedObject);
        OnRemovedFromWorld?.Invoke();
    }
    // The game spawns a thing near the player: its model (the preset's prefab, else an empty object) at its place with its
    // controller; a computer's with its screen (the OS canvas, a unit across in the world), the cursor on it and its printer's
    // tray half a metre to the side.
    public void LoadInteractableToWorld(bool forceSpawnImmediate = false, bool forceSpawnParentOnly = false)
    {
        if (controller != null || removedFromWorld) return;
        spawnedObject = preset != null && preset.prefab != null ? UnityEngine.Object.Instantiate(preset.prefab) : new GameObject(GetName());
        spawnedObject.transform.position = wPos; spawnedObject.transform.eulerAngles = wEuler;
        controller = spawnedObject.AddComponent<InteractableController>(); controller.interactable = this;
        if (preset == null || preset.desktopApp == null) return;
        ComputerController pc = controller.computer = spawnedObject.AddComponent<ComputerController>();
        pc.ic = controller;
        pc.osCanvas = new GameObject("OS").AddComponent<Canvas>(); pc.osCanvas.transform.SetParent(spawnedObject.transform, false);
        pc.osCanvas.GetComponent<RectTransform>().sizeDelta = Vector2.one;
        pc.cursorImage = new GameObject("Cursor").AddComponent<UnityEngine.UI.Image>(); pc.cursorRect = pc.cursorImage.GetComponent<RectTransform>();
        pc.cursorRect.SetParent(pc.osCanvas.transform, false);
        pc.printerParent = new GameObject("Printer").transform; pc.printerParent.SetParent(spawnedObject.transform, false);
        pc.printerParent.localPosition = pc.printOutStartPos = new Vector3(0.5f, 0f, 0f);
    }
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
    [MethodImpl(MethodImplOptions.NoInlining)] public Interactable CreateWorldInteractable(InteractablePreset preset, Human owner, Human writer, Human receiver, Vector3 worldPos, Vector3 worldEuler, List<Interactable.Passed> passedVars, Il2CppSystem.Object passedObject, string loadGUID = "") { Interactable i = new Interactable { preset = preset, belongsTo = owner, wPos = worldPos, wEuler = worldEuler, name = preset != null ? preset.name : "", pv = passedVars ?? new List<Interactable.Passed>() }; if (CityData.Instance != null) { i.id = _lastId = Math.Max(_lastId, CityData.Instance.savableInteractableDictionary.Count) + 1; CityData.Instance.savableInteractableDictionary[i.id] = i; CityData.Instance.interactableDirectory.Add(i); if (PathFinder.Instance != null && PathFinder.Instance.nodeMap.TryGetValue(CityData.Instance.RealPosToNode(worldPos), out NewNode node)) { i.node = node; i.worldObjectRoomParent = node.room; node.interactables.Add(i); node.room?.worldObjects.Add(i); } } return i; }
    private static int _lastId;   // ids are never given twice, also after a delete
    // A scanned print: an item of its owner where it was found, filed with the prints the player's scans confirmed.
    [MethodImpl(MethodImplOptions.NoInlining)] public Interactable CreateFingerprintInteractable(Human belongsTo, Vector3 worldPos, Vector3 worldEuler, FingerprintScannerController.Print print) => GameplayController.Instance.confirmedPrints[worldPos] = CreateWorldInteractable(Toolbox.Instance.objectPresetDictionary["Fingerprint"], belongsTo, belongsTo, null, worldPos, worldEuler, null, null);
    [MethodImpl(MethodImplOptions.NoInlining)] public Interactable CreateFootprintInteractable(Human belongsTo, Vector3 worldPos, Vector3 worldEuler) => GameplayController.Instance.confirmedFootprints[worldPos] = CreateWorldInteractable(Toolbox.Instance.objectPresetDictionary["Footprint"], belongsTo, belongsTo, null, worldPos, worldEuler, null, null);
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
    // The conversation's buttons: one per option the one talked to offers (its evidence's dialog options).
    [MethodImpl(MethodImplOptions.NoInlining)] public void RefreshDialogOptions()
    {
        foreach (DialogButtonController b in dialogOptions) if (b != null) UnityEngine.Object.Destroy(b.gameObject);
        dialogOptions.Clear();
        EvidenceWitness w = dialogMode && talkingTo != null ? talkingTo.evidence as EvidenceWitness : null;
        if (w == null) return;
        foreach (var byKey in w.dialogOptions)
            foreach (EvidenceWitness.DialogOption o in byKey.Value)
            {
                DialogButtonController b = new GameObject("Dialog option").AddComponent<DialogButtonController>();
                b.option = o; dialogOptions.Add(b);
            }
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetDialog(bool val, Interactable newTalkingTo, bool newIsRemote = false, NewAIController aiRef = null, InteractionController.ConversationType convoType = InteractionController.ConversationType.Null) { dialogMode = val; talkingTo = val ? newTalkingTo : null; isRemote = val && newIsRemote; RefreshDialogOptions(); }
    private static readonly (string Button, InteractablePreset.InteractionKey Key)[] Keys = { ("Primary", InteractablePreset.InteractionKey.Primary), ("Secondary", InteractablePreset.InteractionKey.Secondary), ("Alternative", InteractablePreset.InteractionKey.Alternative) };
    // The player's view each frame: what is around them spawned (the rooms of the place they stand in), the nearest spawned
    // thing they face within reach looked at and its actions shown, a pressed action key acting on it.
    private void Update()
    {
        Player p = Player.Instance;
        if (p == null || SessionData.Instance == null || !SessionData.Instance.startedGame || CityData.Instance == null) return;
        if (PathFinder.Instance.nodeMap.TryGetValue(CityData.Instance.RealPosToNode(p.transform.position), out NewNode at) && at.gameLocation != null)
            foreach (NewRoom r in at.gameLocation.rooms)
            {
                System.Collections.Generic.List<FurnitureLocation> pieces = new();
                foreach (FurnitureLocation f in r.individualFurniture) pieces.Add(f);
                foreach (FurnitureLocation f in pieces) f.SpawnObject(false);
                System.Collections.Generic.List<Interactable> things = new();
                foreach (Interactable i in r.worldObjects) things.Add(i);
                foreach (Interactable i in things) i.LoadInteractableToWorld();
            }
        // Walking away from the computer in use leaves it.
        Interactable pcUsed = p.computerInteractable;
        if (pcUsed != null && Vector3.Distance(pcUsed.wPos, p.transform.position) > Reach)
        { if (pcUsed.controller != null && pcUsed.controller.computer != null) pcUsed.controller.computer.playerControlled = false; p.computerInteractable = null; }
        InteractableController seen = null;
        float best = Reach;
        Vector3 forward = p.transform.forward; forward.y = 0f;
        foreach (InteractableController c in UnityEngine.Object.FindObjectsOfType<InteractableController>())
        {
            Vector3 d = c.transform.position - p.transform.position;
            if (Mathf.Abs(d.y) > 2f) continue;   // another floor
            d.y = 0f;
            if (c.interactable == null || c.interactable.isActor == p || c.interactable.inInventory != null || d.magnitude >= best || d.magnitude < 0.1f || Vector3.Dot(forward.normalized, d.normalized) < 0.8f) continue;
            seen = c; best = d.magnitude;
        }
        if (seen != currentLookingAtInteractable) { currentLookingAtInteractable = seen; if (seen != null) seen.interactable.UpdateCurrentActions(); }
        ReadingMode();
        displayingInteraction = seen != null && !dialogMode;
        UpdateInteractionText();
        if (!displayingInteraction || InputController.Instance == null || InputController.Instance.player == null) return;
        foreach (var (button, key) in Keys)
            if (InputController.Instance.player.GetButtonDown(button) && seen.interactable.currentActions.TryGetValue(key, out Interactable.InteractableCurrentAction slot) && slot != null && slot.enabled && slot.currentAction != null)
            { seen.interactable.OnInteraction(slot.currentAction, p); break; }
    }
    private const float Reach = 2.2f;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetIllegalActionActive(bool val) { if (Player.Instance != null) Player.Instance.illegalActionActive = val; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetInteractionAction(float newThreshold, float increaseRate, float decreaseRate, string dictName, bool isIllegal = false, bool useDictionary = true, Il2CppSystem.Object passed = null, bool showBar = true) { interactionActionThreshold = newThreshold; interactionActionAmount = 0f; interactionActionName = dictName; activeInteractionAction = true; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateInteractionText() { }
    // The game's own reading text: its clock (a thing's own text is written by the mods that give it one).
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateReadingModeText() { int m = (int)(SessionData.Instance.decimalClock * 60f); InterfaceControls.Instance.readingText.text = $"{m / 60:00}:{m % 60:00}"; }
    public void CancelInteractionAction() { interactionActionAmount = 0f; activeInteractionAction = false; }
    public bool GetValidPlayerActionIllegal(Interactable interactable, NewNode node, bool includeTrespassing = true, bool includeFines = true) => false;
    public void SetDialogSelection(int newSelection) { }
    public void SetLockedInInteractionMode(Interactable val, int lockType = 0, bool setHiding = false) { lockedInInteraction = val; }
    // The decor editor: its window over the game with the furnishings page on the shop tab, every class ticked, for the room the
    // player is in; beside the list the Storage tab and Put in storage, for the placed piece the player faces.
    public void StartDecorEdit()
    {
        SessionData.Instance.isDecorEdit = true;
        PlayerApartmentController.Instance.decoratingMode = true;
        InfoWindow w = new GameObject("ApartmentDecor").AddComponent<InfoWindow>();
        Toolbox.Instance.LoadDataFromResources("ApartmentDecor", out w.preset);
        FurnishingsController page = w.gameObject.AddComponent<FurnishingsController>();
        page.searchInputField = new GameObject("Search").AddComponent<TMPro.TMP_InputField>(); page.searchInputField.transform.SetParent(w.transform, false);
        page.tabState = FurnishingsController.TabState.inShop;
        w.gameObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        ButtonController tab = StandInMenu.Button("Storage", w.transform, "Storage"); tab.GetComponent<RectTransform>().anchoredPosition = new Vector2(400f, 0f); tab.button.onClick.AddListener((Action)(() => { page.tabState = FurnishingsController.TabState.inStorage; page.UpdateListDisplay(); }));
        ButtonController store = StandInMenu.Button("Store", w.transform, "Put in storage"); store.GetComponent<RectTransform>().anchoredPosition = new Vector2(400f, -64f);
        store.button.onClick.AddListener((Action)(() => { Player p = Player.Instance; if (PathFinder.Instance.nodeMap.TryGetValue(CityData.Instance.RealPosToNode(p.transform.position + p.transform.forward * 1.8f), out NewNode n) && n.individualFurniture.Count > 0) PlayerApartmentController.Instance.MoveFurnitureToStorage(n.individualFurniture[0]); }));
        page.room = Player.Instance.currentRoom;
        foreach (FurniturePreset.DecorClass c in Enum.GetValues(typeof(FurniturePreset.DecorClass))) page.displayClasses.Add(c);
        InterfaceController.Instance.activeWindows.Add(w);
        page.UpdateListDisplay();
    }
    public enum ConversationType { Null, passive }
    // Reading mode: what the player looks at is read (a note, a page; a book once opened, switched on by its Read action):
    // its text is written.
    private void ReadingMode()
    {
        Interactable looking = currentLookingAtInteractable != null ? currentLookingAtInteractable.interactable : null;
        if (looking != null && (looking.book == null || looking.sw0)) { if (looking != _reading) UpdateReadingModeText(); _reading = looking; }
        else _reading = null;
    }
    private Interactable _reading;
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
