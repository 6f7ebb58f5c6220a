// Stand-in for the game's controllers and UI components: the members the mods use, written from their callers.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public partial class ActionController : UnityEngine.MonoBehaviour
{
    public static ActionController Instance { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void HandInCase(Case what) { if (what != null) what.handInValid = true; }
    public void Return(Interactable what, NewNode where, Actor who) { }
}

public partial class AssetLoader : UnityEngine.MonoBehaviour
{
    public List<BuildingPreset> allBuildingData = new();
    public List<TextAsset> allFloorData = new();
    public List<ScriptableObject> allPresets = new();
    public static AssetLoader Instance { get; set; }
    public List<DoorPairPreset> GetAllDoorPairPresets() => new List<DoorPairPreset>();
    public List<FurniturePreset> GetAllFurniture() => Toolbox.Instance != null ? Toolbox.Instance.allFurniture : new List<FurniturePreset>();
    public List<RoomConfiguration> allRoomConfigurations = new();
}

public partial class AudioController : UnityEngine.MonoBehaviour
{
    public static AudioController Instance { get; set; }
    public float GetOcculusion(NewNode listenerNode, NewNode soundNode, AudioEvent eventPreset, float volume, Actor who, Il2CppSystem.Object extra, out int occluded, out List<AudioController.ActiveListener> listeners, out bool outside, out List<NewRoom> rooms, out float distance, Il2CppSystem.Object debug = null, bool ignoreWalls = false) { occluded = 0; listeners = new List<AudioController.ActiveListener>(); outside = false; rooms = new List<NewRoom>(); distance = 0f; return 0f; }
    public bool IsSoundPlaying(AudioController.LoopingSoundInfo info) => info != null && info.isActive;
    public AudioController.LoopingSoundInfo Play2DLooping(AudioEvent eventPreset, Il2CppSystem.Object parameters = null, float volumeOverride = 1f) => new AudioController.LoopingSoundInfo { eventPreset = eventPreset, isActive = true };
    [MethodImpl(MethodImplOptions.NoInlining)] public FMOD.Studio.EventInstance Play2DSound(AudioEvent eventPreset, Il2CppSystem.Object parameters = null, float volumeOverride = 1f) => Start(eventPreset, volumeOverride);
    public AudioController.LoopingSoundInfo PlayWorldLoopingStatic(AudioEvent eventPreset, Actor who, NewNode location, Vector3 worldPosition, Il2CppSystem.Object parameters = null, float volumeOverride = 1f, bool forceIgnoreOcclusion = false, Il2CppSystem.Object interactable = null, Il2CppSystem.Object room = null) => new AudioController.LoopingSoundInfo { eventPreset = eventPreset, isActive = true };
    [MethodImpl(MethodImplOptions.NoInlining)] public FMOD.Studio.EventInstance PlayWorldOneShot(AudioEvent eventPreset, Actor who, NewNode location, Vector3 worldPosition, Il2CppSystem.Object interactable = null, Il2CppSystem.Object parameters = null, float volumeOverride = 1f, Il2CppSystem.Object additionalSources = null, bool forceIgnoreOcclusion = false, Il2CppSystem.Object soundMaterialOverride = null, bool isSuspicious = false) => Start(eventPreset, volumeOverride);
    // The event's instance, playing at the volume.
    private static FMOD.Studio.EventInstance Start(AudioEvent eventPreset, float volume) { FMOD.Studio.EventInstance i = FMODUnity.RuntimeManager.CreateInstance(eventPreset.guid); i.setVolume(volume); i.start(); return i; }
    public void StopSound(AudioController.LoopingSoundInfo info) { if (info != null) info.isActive = false; }
    public partial class ActiveListener : Il2CppSystem.Object
    {
    }
    public partial class LoopingSoundInfo : Il2CppSystem.Object
    {
        public bool isActive;
        public float volumeOverride;
        public AudioEvent eventPreset;
        public void SetVolumeImmediate(float volume) { }
        public void UpdateOcclusion(bool forceUpdate) { }
        public void UpdateWorldPosition(Vector3 worldPosition, NewNode node) { }
    }
}

public partial class AudioControls : UnityEngine.MonoBehaviour
{
    public AudioEvent computerCursorClick { get => Get<AudioEvent>(); set => Set(value); }
    public AudioEvent computerInvalidPasscode { get => Get<AudioEvent>(); set => Set(value); }
    public AudioEvent computerPrint { get => Get<AudioEvent>(); set => Set(value); }
    public AudioEvent computerValidPasscode { get => Get<AudioEvent>(); set => Set(value); }
    public static AudioControls Instance { get; set; }
    public AudioEvent mainButton { get => Get<AudioEvent>(); set => Set(value); }
    public AudioEvent mainButtonBack { get => Get<AudioEvent>(); set => Set(value); }
    public AudioEvent mainButtonForward { get => Get<AudioEvent>(); set => Set(value); }
    public AudioEvent tickbox { get => Get<AudioEvent>(); set => Set(value); }
}

public partial class BioScreenController : UnityEngine.MonoBehaviour
{
    public ButtonController editDecorButton;
    public static BioScreenController Instance { get; set; }
    public FirstPersonItemController.InventorySlot selectedSlot;
    // The decor button: in a home of the player's, the decor editor opens.
    [MethodImpl(MethodImplOptions.NoInlining)] public void DecorEditButton()
    {
        Player p = Player.Instance;
        NewAddress at = p.currentGameLocation != null ? p.currentGameLocation.thisAsAddress : null;
        if (at != null && (at == p.home || p.apartmentsOwned.Contains(at))) InteractionController.Instance.StartDecorEdit();
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateDecorEditButton() { }
    public void SelectSlot(FirstPersonItemController.InventorySlot newSlot, bool forceUpdate = false, bool instant = false) { selectedSlot = newSlot; }
    // The bio screen over the game, shown and hidden with Tab: its Edit Decor button, a click on it the decor button (the screen
    // closes).
    private Canvas screen;
    public void Awake() { screen = new GameObject("BioScreen").AddComponent<Canvas>(); screen.renderMode = RenderMode.ScreenSpaceOverlay; editDecorButton = StandInMenu.Button("EditDecor", screen.transform, "Edit Decor"); editDecorButton.button.onClick.AddListener((Action)DecorEditButton); screen.gameObject.SetActive(false); }
    // A slot's hotkey (1-4) takes that slot in hand.
    private void Update()
    {
        if (FirstPersonItemController.Instance != null) foreach (FirstPersonItemController.InventorySlot s in FirstPersonItemController.Instance.slots) if (int.TryParse(s.hotkey, out int k) && Input.GetKeyDown(KeyCode.Alpha0 + k)) SelectSlot(s);
        if (Input.GetKeyDown(KeyCode.Tab)) { screen.gameObject.SetActive(!screen.gameObject.activeSelf); UpdateDecorEditButton(); }
        else if (screen.gameObject.activeSelf && ButtonController.PressUnderMouse(screen)) screen.gameObject.SetActive(false);
    }
}

public partial class ButtonController : UnityEngine.MonoBehaviour
{
    // The player's left click in a window of the stand-in: the button it went down on this frame is pressed (true when one was).
    internal static bool PressUnderMouse(Component window)
    {
        if (!Input.GetMouseButtonDown(0)) return false;
        foreach (ButtonController b in window.GetComponentsInChildren<ButtonController>())
            if (RectTransformUtility.RectangleContainsScreenPoint(b.GetComponent<RectTransform>(), new Vector2(Input.mousePosition.x, Input.mousePosition.y), null)) { b.OnPointerClick(null); return true; }
        return false;
    }
    public RectTransform additionalHighlightRect;
    public UnityEngine.UI.Button button;
    public ButtonController.ButtonAudioType buttonType;
    public bool interactable;
    public string menuMouseoverReference;
    public TMPro.TextMeshProUGUI text;
    public string textReference;
    public bool useAutomaticText;
    public bool useGenericAudioSounds;
    public void SetInteractable(bool val) { interactable = val; if (button != null) button.interactable = val; }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData) { if (interactable && button != null) button.onClick.Invoke(); }
    public enum ButtonAudioType { BackButton, Directional, ForwardButton, TickBox }
}

public partial class BuyInterfaceController : UnityEngine.MonoBehaviour
{
    public Company company;
    // The shop's list on the screen: a button per item the company sells, labelled with its name and price; a click buys it.
    public List<ShopSelectButtonController> spawnedButtons = new();
    public void Awake() { gameObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay; }
    private void Update() => ButtonController.PressUnderMouse(this);
    public void Setup(Company newCompany)
    {
        company = newCompany;
        foreach (ShopSelectButtonController b in spawnedButtons) Destroy(b.gameObject);
        spawnedButtons.Clear();
        if (company == null) return;
        foreach (var kv in company.prices)
        {
            RectTransform rt = new GameObject(kv.Key.name).AddComponent<RectTransform>();
            rt.SetParent(transform, false);
            rt.sizeDelta = new Vector2(300f, 30f); rt.anchoredPosition = new Vector2(0f, -30f * spawnedButtons.Count);
            ShopSelectButtonController b = rt.gameObject.AddComponent<ShopSelectButtonController>();
            b.Setup(kv.Key, kv.Value, this);
            b.button = rt.gameObject.AddComponent<UnityEngine.UI.Button>(); b.interactable = true;
            b.button.onClick.AddListener((Action)b.PurchaseExecute);
            b.text = new GameObject("Label").AddComponent<TMPro.TextMeshProUGUI>();
            b.text.transform.SetParent(rt, false);
            b.text.text = $"{kv.Key.name} ${b.price}";
            spawnedButtons.Add(b);
        }
    }
}

public partial class Game : UnityEngine.MonoBehaviour
{
    public static Game Instance { get; set; }
    public string buildID { get => Get(() => "0.0.0"); set => Set(value); }
    public string buildDescription { get => Get(() => "stand-in"); set => Set(value); }
    public string language { get => Get(() => "English"); set => Set(value); }
    public float fov { get => Get(() => 70f); set => Set(value); }
    public float housePriceMultiplier { get => Get(() => 1f); set => Set(value); }
    public int debugPrintLevel { get => Get<int>(); set => Set(value); }
    public bool printDebug { get => Get<bool>(); set => Set(value); }
    public bool alwaysPrintErrors { get => Get<bool>(); set => Set(value); }
    public bool devMode { get => Get<bool>(); set => Set(value); }
    public bool enableCityEditor { get => Get<bool>(); set => Set(value); }
    public bool useSaveGameCompression { get => Get<bool>(); set => Set(value); }
    public bool everywhereIllegal { get => Get<bool>(); set => Set(value); }
    public bool boostMinimumFontSize { get => Get<bool>(); set => Set(value); }
    public bool enableNewRealtimeTimeCullingSystem { get => Get(() => true); set => Set(value); }
    public bool generateCullingInGame { get => Get<bool>(); set => Set(value); }
}

public partial class CameraController : UnityEngine.MonoBehaviour
{
    public Camera cam;
    public static CameraController Instance { get; set; }
    // The player's camera, at the game's view angle.
    public void Awake() { cam = gameObject.AddComponent<Camera>(); }
    public void Start() { cam.fieldOfView = Game.Instance.fov; }
}

public partial class CutSceneController : UnityEngine.MonoBehaviour
{
    public bool cutSceneActive;
    public static CutSceneController Instance { get; set; }
}

public partial class DropdownController : UnityEngine.MonoBehaviour
{
    public TMPro.TMP_Dropdown dropdown;
    public string playerPrefsID;
    public void SetInteractalbe(bool val) { if (dropdown != null) dropdown.interactable = val; }
    public void AddOptions(List<string> newOptions, bool useLocalization, List<string> displayOptions = null) { }
}

public partial class FingerprintScannerController : UnityEngine.MonoBehaviour
{
    public static FingerprintScannerController Instance { get; set; }
    private const float ScanReach = 1.5f;
    // The player's print scanner, used with the primary button: each print on the items within reach in the player's room,
    // and each footprint there within reach of their feet, is scanned into a print item.
    private void Update()
    {
        Player p = Player.Instance;
        if (!Input.GetMouseButtonDown(0) || p == null || p.currentRoom == null || CityData.Instance == null) return;
        Vector3 at = p.transform.position;
        System.Collections.Generic.List<Interactable> near = new();
        foreach (Interactable i in p.currentRoom.worldObjects) if (Vector3.Distance(i.wPos, at) <= ScanReach) near.Add(i);
        foreach (Interactable i in near)
            foreach (Interactable.DynamicFingerprint df in i.df)
                if (CityData.Instance.GetHuman(df.id, out Human h)) InteractableCreator.Instance.CreateFingerprintInteractable(h, i.wPos, i.wEuler, new FingerprintScannerController.Print { interactable = i });
        if (!GameplayController.Instance.activeFootprints.TryGetValue(p.currentRoom, out List<GameplayController.Footprint> prints)) return;
        foreach (GameplayController.Footprint f in prints)
            if (Vector3.Distance(f.wP, at) <= ScanReach && CityData.Instance.GetHuman(f.hID, out Human h)) InteractableCreator.Instance.CreateFootprintInteractable(h, f.wP, f.eU);
    }
    public partial class Print : Il2CppSystem.Object
    {
        public Interactable interactable;
    }
}

public partial class FurnishingsController : UnityEngine.MonoBehaviour
{
    public NewRoom room;
    public FurnishingsController.TabState tabState;
    public List<FurniturePreset.DecorClass> displayClasses = new();
    public TMPro.TMP_InputField searchInputField;
    public List<FurniturePreset> allRequired = new();
    public List<DecorElementController> spawnedEntries = new();
    // The list: in the shop the purchasable furniture of the ticked classes whose name has the search text, in storage the stored pieces.
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateListDisplay()
    {
        allRequired.Clear();
        string search = searchInputField != null ? searchInputField.text ?? "" : "";
        if (tabState == FurnishingsController.TabState.inShop)
            foreach (FurniturePreset f in Toolbox.Instance.allFurniture)
                if (f.purchasable && !f.disableFromDecorMenu && displayClasses.Contains(f.decorClass) && f.name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) allRequired.Add(f);
        if (tabState == FurnishingsController.TabState.inStorage)
            foreach (PlayerApartmentController.FurniturePlacement f in PlayerApartmentController.Instance.furnitureStorage) allRequired.Add(f.preset);
    }
    // The page shows a labelled entry for each piece of its list, one under another; a click on one of its buttons presses it.
    // While a piece is being placed the window is hidden.
    private void Update()
    {
        if (GetComponent<Canvas>().enabled) ButtonController.PressUnderMouse(this);
        GetComponent<Canvas>().enabled = !PlayerApartmentController.Instance.furniturePlacementMode;
        bool same = spawnedEntries.Count == allRequired.Count;
        for (int i = 0; same && i < allRequired.Count; i++) same = spawnedEntries[i].furniture == allRequired[i];
        if (same) return;
        foreach (DecorElementController e in spawnedEntries) if (e != null) UnityEngine.Object.Destroy(e.gameObject);
        spawnedEntries.Clear();
        foreach (FurniturePreset f in allRequired)
        {
            ButtonController b = StandInMenu.Button("Entry", transform, f.name); b.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -64f * spawnedEntries.Count);
            DecorElementController e = b.gameObject.AddComponent<DecorElementController>(); b.button.onClick.AddListener((Action)e.OnLeftClick);
            e.SetupFurniture(f); spawnedEntries.Add(e);
        }
    }
    public enum TabState { inRoom, inShop, inStorage }
}

public partial class GameController : UnityEngine.MonoBehaviour
{
    public static GameController Instance { get; set; }
    public bool IsGameplayOrDialogueActive() => SessionData.Instance != null && SessionData.Instance.play;
    public void RestoreSimSpeed() { }
}

public partial class GameMessageController : UnityEngine.MonoBehaviour
{
    public enum PingOnComplete { none }
}

public partial class GameplayController : UnityEngine.MonoBehaviour
{
    public List<GameplayController.Passcode> acquiredPasscodes = new();
    public List<NewBuilding> activeAlarmsBuildings = new();
    public List<NewAddress> activeAlarmsLocations = new();
    public Dictionary<NewRoom, List<GameplayController.Footprint>> activeFootprints = new();
    public Dictionary<Case, float> caseProcessing = new();
    public Dictionary<Vector3, Interactable> confirmedFootprints = new();
    public Dictionary<Vector3, Interactable> confirmedPrints = new();
    public List<Fact> factList = new();
    public List<GameplayController.Footprint> footprintsList = new();
    public static GameplayController Instance { get; set; }
    public int lockPicks;
    public Dictionary<int, StateSaveData.MessageThreadSave> messageThreads = new();
    public int money;
    public int socialCredit;
    [MethodImpl(MethodImplOptions.NoInlining)] public void AddMoney(int addVal, bool displayMessage, string reason) { money += addVal; }
    public void SetMoney(int newVal) { money = newVal; }
    public void AddLockpicks(int addVal, bool displayMessage) { lockPicks += addVal; }
    public void SetLockpicks(int newVal) { lockPicks = newVal; }
    public void AddPasscode(GameplayController.Passcode newCode, bool displayMessage = true) { if (!acquiredPasscodes.Contains(newCode)) acquiredPasscodes.Add(newCode); }
    public void AddSocialCredit(int addVal, bool displayMessage, string reason) { socialCredit += addVal; }
    public void SetSocialCredit(int newVal) { socialCredit = newVal; }
    public int GetCurrentSocialCreditLevel() { int l = 1; while (socialCredit >= GetSocialCreditThresholdForLevel(l + 1)) l++; return l; }
    public int GetSocialCreditThresholdForLevel(int level) => (level - 1) * (level - 1) * 100;
    public int GetNextSocialCreditLevelThreshold() => GetSocialCreditThresholdForLevel(GetCurrentSocialCreditLevel() + 1);
    public Dictionary<string, Evidence> evidenceDictionary = new();
    // A handed-in case is processed for a while (game hours), then judged: each question's answer against its right
    // ones, a right one paying its reward; the case is solved when every question that is not optional is right, and closed.
    private const float CaseProcessingHours = 0.05f;
    private void Update()
    {
        if (SessionData.Instance == null || caseProcessing.Count == 0) return;
        System.Collections.Generic.List<Case> due = new();
        foreach (var kv in caseProcessing) if (SessionData.Instance.gameTime - kv.Value >= CaseProcessingHours) due.Add(kv.Key);
        foreach (Case c in due)
        {
            caseProcessing.Remove(c);
            bool solved = true;
            foreach (Case.ResolveQuestion q in c.resolveQuestions) { if (q.correctAnswers.Contains(q.input)) AddMoney(q.reward, true, c.name); else if (!q.isOptional) solved = false; }
            c.isSolved = solved;
            c.SetStatus(Case.CaseStatus.closed, true);
        }
    }
    public partial class Footprint : Il2CppSystem.Object
    {
        public float bl;
        public Vector3 eU;
        public int hID;
        public float str;
        public float t;
        public Vector3 wP;
        // Made, a footprint is filed with its room's and with all of them.
        public Footprint(Human newHuman, Vector3 newWorldPos, Vector3 newEuler, float newStrength, float newBlood, NewRoom newRoom)
        {
            hID = newHuman != null ? newHuman.humanID : -1; wP = newWorldPos; eU = newEuler; str = newStrength; bl = newBlood;
            t = SessionData.Instance != null ? SessionData.Instance.gameTime : 0f;
            GameplayController gc = GameplayController.Instance;
            if (gc == null || newRoom == null) return;
            if (!gc.activeFootprints.TryGetValue(newRoom, out List<GameplayController.Footprint> inRoom)) gc.activeFootprints[newRoom] = inRoom = new List<GameplayController.Footprint>();
            inRoom.Add(this); gc.footprintsList.Add(this);
        }
        public Footprint() { }
    }
    public partial class Passcode : Il2CppSystem.Object
    {
        public List<int> digits = new();
        public int id;
        public GameplayController.PasscodeType type;
        public bool used;
        public List<int> GetDigits() => digits;
    }
    public enum PasscodeType {  }
}

public partial class GameplayControls : UnityEngine.MonoBehaviour
{
    public SpatterPatternPreset bleedingSpatter { get => Get<SpatterPatternPreset>(); set => Set(value); }
    public float citizenFOV { get => Get<float>(); set => Set(value); }
    public float citizenSightRange { get => Get<float>(); set => Set(value); }
    public int dayZero { get => Get<int>(); set => Set(value); }
    public float illegalActionMinimumTime { get => Get<float>(); set => Set(value); }
    public static GameplayControls Instance { get; set; }
    public float minimumStealthDetectionRange { get => Get<float>(); set => Set(value); }
    public int publicYearZero { get => Get<int>(); set => Set(value); }
    public int startingYear { get => Get<int>(); set => Set(value); }
    public List<float> timeMultipliers { get => Get<List<float>>(() => new()); set => Set(value); }
    public int yearZeroLeapYearCycle { get => Get<int>(); set => Set(value); }
}

public partial class GenerationController : UnityEngine.MonoBehaviour
{
    public static GenerationController Instance { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void GenerateAddressDecor(NewAddress ad) { StandInCity.Interior(CityData.Instance, ad); }
    public void UpdateWallsRoom(NewRoom room) { }
    public void GenerateLightZones(NewRoom room) { }
    public void FurnishRoom(NewRoom room) { }
}

public partial class HighlanderSingleton<T> : UnityEngine.MonoBehaviour where T : UnityEngine.Object
{
    public static T Instance { get; set; }
}

public partial class InfoWindow : UnityEngine.MonoBehaviour
{
    public InteractablePreset preset;
    // Closing the window; the decor editor's ends the edit.
    public void CloseWindow(bool playSound = true)
    {
        InterfaceController.Instance.activeWindows.Remove(this);
        if (preset != null && preset.name == "ApartmentDecor") { SessionData.Instance.isDecorEdit = false; PlayerApartmentController.Instance.decoratingMode = false; PlayerApartmentController.Instance.SetFurniturePlacementMode(false, null); }
        UnityEngine.Object.Destroy(gameObject);
    }
}

public partial class InputController : UnityEngine.MonoBehaviour
{
    public bool cursorVisible;
    public bool enableInput;
    public static InputController Instance { get; set; }
    public bool mouseInputMode;
    public Rewired.Player player;
    public void SetCursorVisible(bool visible) { Cursor.visible = visible; }
    public void SetCursorLock(bool locked) { Cursor.lockState = locked ? CursorLockMode.Locked : CursorLockMode.None; }
}

public partial class InterfaceController : UnityEngine.MonoBehaviour
{
    public List<InfoWindow> activeWindows = new();
    public float desiredFade;
    public bool desktopMode;
    public float fade;
    public CanvasRenderer fadeOverlay;
    public AnimationCurve fadeOverlayAlphaCurve;
    public static InterfaceController Instance { get; set; }
    public TMPro.TextMeshProUGUI locationText;
    public List<Objective> objectiveList = new();
    public bool playerTextInputActive;
    public ButtonController selectedElement;
    public bool showDesktopMap;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Fade(float fadeVal, float time, bool fadeAudio = false) { fade = fadeVal; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void NewGameMessage(InterfaceController.GameMessageType newType, int newNumerical, string newMessage, InterfaceControls.Icon newIcon = InterfaceControls.Icon.Unset, AudioEvent additionalSFX = null, bool colourOverride = false, Color col = default, int newMessageDelay = -1, float newMessageTime = 0f, Il2CppSystem.Object moveToOnDestroy = null, Il2CppSystem.Object group = null, Il2CppSystem.Object jobRef = null) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetDesktopMode(bool val, bool showPanels) { desktopMode = val; }
    public void DisplayLocationText(float forTime, bool onlyIfChanged) { }
    public void SetPlayerTextInput(bool val) { }
    // The map panel of desktop mode; closing it leaves desktop mode and the game plays on.
    public void SetShowDesktopMap(bool val, bool showPanels)
    {
        showDesktopMap = val;
        MapController.Instance.enabled = val;
        if (!val && desktopMode) { SetDesktopMode(false, showPanels); SessionData.Instance.ResumeGame(); }
    }
    public enum GameMessageType { header, notification }
}

public partial class InterfaceControls : UnityEngine.MonoBehaviour
{
    public Color defaultTextColour;
    public List<InterfaceControls.IconConfig> iconReference = new();
    public static InterfaceControls Instance { get; set; }
    public Color messageGreen;
    public Color messageRed;
    public Color messageYellow;
    public TMPro.TextMeshProUGUI readingText;
    // The reading mode's text on screen.
    public void Awake() { GameObject go = new GameObject("Reading text"); go.transform.SetParent(transform, false); readingText = go.AddComponent<TMPro.TextMeshProUGUI>(); }
    public enum Icon { businessCard, home, image, tickBox, Unset }
    public partial class IconConfig : Il2CppSystem.Object
    {
        public InterfaceControls.Icon iconType;
        public Sprite sprite;
    }
}

public partial class InteriorControls : UnityEngine.MonoBehaviour
{
    public InteractablePreset bookNonShelf;
    public static InteriorControls Instance { get; set; }
}

public partial class InteriorCreator : UnityEngine.MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void StartLoading() { }
}

public partial class LanguageConfigLoader : UnityEngine.MonoBehaviour
{
    public List<LanguageConfigLoader.LocInput> fileInputConfig = new();
    public static LanguageConfigLoader Instance { get; set; }
    public partial class LocInput : Il2CppSystem.Object
    {
        public string languageCode;
        public int shortenedDaysLength;
        public bool useShortenedDays;
    }
}

public partial class MainMenuController : UnityEngine.MonoBehaviour
{
    public List<MainMenuController.MenuComponent> components = new();
    public MainMenuController.MenuComponent currentComponent;
    public ButtonController helpButton;
    public static MainMenuController Instance { get; set; }
    public ButtonController loadGameButton;
    public bool mainMenuActive;
    public ButtonController modsButton;
    public TMPro.TextMeshProUGUI mouseOverText;
    public MainMenuController.Component previousComponent;
    public SaveGameEntryController selectedSave;
    [MethodImpl(MethodImplOptions.NoInlining)] public void DeleteCurrentSaveGame() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void DeleteSave() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnNewMouseOver(ButtonController newButton) { }
    // The chosen panel comes on screen and the one it replaces goes off.
    public void SetMenuComponent(MainMenuController.Component newComponent) { foreach (MainMenuController.MenuComponent c in components) if (c.component == newComponent) { if (currentComponent != null) { previousComponent = currentComponent.component; if (currentComponent.rect != null && currentComponent != c) currentComponent.rect.gameObject.SetActive(false); } currentComponent = c; if (c.rect != null) c.rect.gameObject.SetActive(true); } }
    // In a started game Escape opens the menu on its main page (the mouse is free in it) and closes it again. The menu
    // shows while it is active; its open page's buttons and list stand one under another, as the game's layout
    // groups put them, and the player's click presses the button under the mouse.
    private void Update()
    {
        if (components.Count > 0) components[0].rect.parent.gameObject.SetActive(mainMenuActive);
        if (SessionData.Instance != null && SessionData.Instance.startedGame && Input.GetKeyDown(KeyCode.Escape)) { mainMenuActive = !mainMenuActive; InputController.Instance.SetCursorLock(!mainMenuActive); if (mainMenuActive) SetMenuComponent(MainMenuController.Component.Pages); return; }
        if (!mainMenuActive || currentComponent == null || currentComponent.rect == null) return;
        foreach (Transform list in new[] { currentComponent.rect.Find("ButtonArea"), currentComponent.rect.Find("Components/Scroll View/Viewport/Content") })
            for (int i = 0, at = 0; list != null && i < list.childCount; i++) if (list.GetChild(i).gameObject.activeSelf) list.GetChild(i).GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -70f * at++);
        ButtonController.PressUnderMouse(currentComponent.rect);
    }
    public enum Component { City, DisplayContent, GameMenu, Pages, Settings }
    public partial class MenuComponent : Il2CppSystem.Object
    {
        public List<ButtonController> buttons = new();
        public MainMenuController.Component component;
        public Vector2 onscreenAnchoredPosition;
        public RectTransform rect;
        public bool skipMotion;
        public int xPhase;
    }
}

public partial class MapAddressButtonController : UnityEngine.MonoBehaviour
{
    public Vector3 roughWorldPosition;
}

public partial class MapController : UnityEngine.MonoBehaviour
{
    public static MapController Instance { get; set; }
    public int load;
    public RectTransform overlayAll;
    public MapController.MapRoute playerRoute;
    public Dictionary<Transform, List<RectTransform>> staticTrackedObjects = new();
    public RectTransform tooltipOverride;
    // The map screen: its overlay of pins; the map is enabled while it is shown.
    public void Awake() { overlayAll = new GameObject("Overlay all").AddComponent<RectTransform>(); overlayAll.SetParent(transform, false); enabled = false; }
    public void AddNewTrackedObject(Transform trackThis, Sprite icon, Vector2 size, Color colour, bool rotate = false, Il2CppSystem.Object evidence = null)
    {
        RectTransform rt = new GameObject("Tracked").AddComponent<RectTransform>();
        if (overlayAll != null) rt.SetParent(overlayAll, false);
        rt.sizeDelta = size;
        UnityEngine.UI.Image img = rt.gameObject.AddComponent<UnityEngine.UI.Image>(); img.sprite = icon; img.color = colour;
        // The pin is a button: a click on it is pressed on the map; hovering shows its tooltip.
        ButtonController bc = rt.gameObject.AddComponent<ButtonController>(); bc.button = rt.gameObject.AddComponent<UnityEngine.UI.Button>();
        bc.button.onClick.AddListener((Action)(() => PressTracked(bc)));
        rt.gameObject.AddComponent<TooltipController>();
        if (!staticTrackedObjects.TryGetValue(trackThis, out List<RectTransform> list)) staticTrackedObjects[trackThis] = list = new List<RectTransform>();
        list.Add(rt);
    }
    public void CentreOnNodeCoordinate(Vector3 nodeCoord, bool instant = false, bool showPointer = false) { }
    public void CentreOnObject(RectTransform obj, bool instant = false, bool showPointer = false) { }
    public void LocateEvidenceOnMap(Evidence evidence) { }
    public void PlotPlayerRoute(NewGameLocation location, bool updateExisting = true, Il2CppSystem.Object evidence = null) { playerRoute = new MapController.MapRoute { destination = location }; }
    public void PlotPlayerRoute(NewNode node, bool updateExisting = true, Il2CppSystem.Object evidence = null) { }
    public void RemovePlayerRoute() { playerRoute = null; }
    public void SetFloorLayer(int newFloor, bool forceUpdate = false) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void PressTracked(ButtonController pressedButton) { }
    public partial class MapRoute : Il2CppSystem.Object
    {
        public NewGameLocation destination;
        public NewGameLocation GetDestinationLocation() => destination;
        public string GetDestinationText() => destination != null ? destination.name : "";
    }
    public partial class TrackedObject : Il2CppSystem.Object
    {
    }
}

public partial class MaterialsController : UnityEngine.MonoBehaviour
{
    public static MaterialsController Instance { get; set; }
    public Toolbox.MaterialKey GenerateMaterialKey(MaterialGroupPreset.MaterialVariation variation, ColourSchemePreset colourScheme, NewRoom room, bool useFurnitureColours, Il2CppSystem.Object furniture = null) => new Toolbox.MaterialKey();
}

public partial class MenuAutoTextController : UnityEngine.MonoBehaviour
{
}

public partial class ModEntryController : UnityEngine.MonoBehaviour
{
    public ButtonController enableDisableButton;
    public ModSettingsData mod;
    public ButtonController uploadButton;
    [MethodImpl(MethodImplOptions.NoInlining)] public void StateRefresh() { }
}

public partial class MusicController : UnityEngine.MonoBehaviour
{
    public bool enableMusic;
    public static MusicController Instance { get; set; }
    public void StopCurrentTrack() { }
}

public partial class ObjectsCreator : UnityEngine.MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void StartLoading() { }
}

public partial class PhysicsProfile : UnityEngine.MonoBehaviour
{
    public float mass = 1f;
}

public partial class PopupMessageController : UnityEngine.MonoBehaviour
{
    public bool active;
    public float appearProgress;
    public TMPro.TextMeshProUGUI bodyText;
    public TMPro.TMP_InputField inputField;
    public static PopupMessageController Instance { get; set; }
    public ButtonController leftButton;
    public ButtonController leftButton2;
    public ButtonController optionButton;
    public ButtonController rightButton;
    public ButtonController rightButton2;
    public TMPro.TextMeshProUGUI titleText;
    public bool tutorialActive;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnButtonPress(int buttonVal) { active = false; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void PopupMessage(string newMsgString, bool enableLeftButton = true, bool enableRightButton = false, string LButton = "Cancel", string RButton = "Confirm", bool anyButtonClosesMsg = true, PopupMessageController.AffectPauseState newPauseState = null, bool enableInputField = false, string inputFieldDefault = "", bool enableSecondaryLeftButton = false, string LButton2 = "", bool enableSecondaryRightButton = false, string RButton2 = "", bool enableOptionButton = false, string OButton = "", string mainTextPreWrittenOverride = "", bool newAllowEmptyInputField = false) { active = true; inputField.gameObject.SetActive(enableInputField); inputField.text = inputFieldDefault ?? ""; }
    // The popup's title line, and its line entry, shown only when a popup asks for it.
    private void Awake() { titleText = new GameObject("Title").AddComponent<TMPro.TextMeshProUGUI>(); titleText.transform.SetParent(transform, false); inputField = new GameObject("InputField").AddComponent<TMPro.TMP_InputField>(); inputField.transform.SetParent(transform, false); inputField.gameObject.SetActive(false); }
    public void RemoveMessage() { active = false; }
    public partial class AffectPauseState : Il2CppSystem.Object
    {
    }
}

public partial class PrefabControls : UnityEngine.MonoBehaviour
{
    public GameObject checklistButton;
    public GameObject dialogOption;
    public GameObject infoWindow;
    public static PrefabControls Instance { get; set; }
    public Transform mapContainer;
    public GameObject statusElement;
}

public partial class PrototypeDebugPanel : UnityEngine.MonoBehaviour
{
}

public partial class RestartSafeController : UnityEngine.MonoBehaviour
{
    public string cityName;
    public static RestartSafeController Instance { get; set; }
    public bool loadFromDirty;
    public bool sandbox;
    public System.IO.FileInfo saveStateFileInfo;
}

public partial class RoomsLoader : UnityEngine.MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void StartLoading() { }
}

public partial class RoutineControls : UnityEngine.MonoBehaviour
{
    public AIGoalPreset fleeGoal;
    public static RoutineControls Instance { get; set; }
}

public partial class SaveGameEntryController : UnityEngine.MonoBehaviour
{
    public System.IO.FileInfo info;
    public bool isInternal;
}

public partial class SaveStateController : UnityEngine.MonoBehaviour
{
    // The game writes the save file (here the city's name, game time and each room's configuration) and hands back the finished task.
    [MethodImpl(MethodImplOptions.NoInlining)] public Il2CppSystem.Threading.Tasks.Task CaptureSaveStateAsync(string path)
    {
        System.Text.StringBuilder text = new System.Text.StringBuilder(CityData.Instance.cityName + "\n" + SessionData.Instance.gameTime);
        foreach (NewRoom r in CityData.Instance.roomDirectory) text.Append("\nroom " + r.roomID + " " + (r.preset != null ? r.preset.name : ""));
        System.IO.File.WriteAllText(path, text.ToString());
        return new Il2CppSystem.Threading.Tasks.Task { IsCompleted = true };
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void LoadSaveState(StateSaveData load) { }
}

public partial class SecuritySystem : UnityEngine.MonoBehaviour
{
    public bool acquiredTarget;
    public Interactable interactable;
    public Dictionary<Actor, float> seesIllegal = new();
    public Actor trackingTarget;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnInvestigate(Actor newTarget, int escalation) { }
}

public partial class SessionData : UnityEngine.MonoBehaviour
{
    public float cityWetness;
    public float currentFog;
    public float currentLightning;
    public float currentRain;
    public float currentSnow;
    public float currentTimeMultiplier;
    public SessionData.TimeSpeed currentTimeSpeed;
    public float currentWind;
    public int dateInt;
    public int dayInt;
    public float decimalClock;
    public float desiredFog;
    public float desiredLightning;
    public float desiredRain;
    public float desiredSnow;
    public float desiredWind;
    public float gameTime;
    public double gameTimeDouble;
    public double gameTimePassedThisFrame;
    public static SessionData Instance { get; set; }
    public bool isCityEdit;
    public bool isDecorEdit;
    public bool isFloorEdit;
    public int monthInt;
    public bool play;
    public int publicYear;
    public bool startedGame;
    public List<SessionData.TelevisionChannel> televisionChannels = new();
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetGameTime(float newGameTime, bool updateTime = true) { gameTime = newGameTime; gameTimeDouble = newGameTime; if (updateTime) UpdateCalendar(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetWeather(float newRain, float newWind, float newSnow, float newLightning, float newFog, float transitionSpeed = 1f, bool instant = false) { desiredRain = newRain; desiredWind = newWind; desiredSnow = newSnow; desiredLightning = newLightning; desiredFog = newFog; }
    public void PauseGame(bool showPauseText, bool delayOverride = false, bool openDesktopMode = false) { play = false; }
    public void ResumeGame() { play = true; }
    public void SetTimeSpeed(SessionData.TimeSpeed newSpeed) { currentTimeSpeed = newSpeed; }
    // Game time: one real second is currentTimeMultiplier game minutes while the game plays; the calendar follows, and companies open and close by their shifts.
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update()
    {
        gameTimePassedThisFrame = 0;
        if (!startedGame || !play) return;
        gameTimePassedThisFrame = Time.deltaTime * currentTimeMultiplier / 60.0;
        gameTimeDouble += gameTimePassedThisFrame;
        gameTime = (float)gameTimeDouble;
        UpdateCalendar();
        if (CityData.Instance != null) foreach (Company c in CityData.Instance.companyDirectory) { bool open = StandInCity.IsShiftTime(c, decimalClock); if (open != c.openForBusinessActual) c.SetOpen(open); }
    }
    private void UpdateCalendar()
    {
        GameplayControls gc = GameplayControls.Instance;
        int epoch = gc != null ? gc.publicYearZero + gc.startingYear : 0, leap0 = gc != null ? gc.yearZeroLeapYearCycle : 0;
        long days = (long)Math.Floor(gameTimeDouble / 24.0);
        decimalClock = (float)(gameTimeDouble - days * 24.0);
        dayInt = (int)((days + (gc != null ? gc.dayZero : 0)) % 7);
        int year = epoch;
        while (days >= (StandInCity.IsLeap(year, epoch, leap0) ? 366 : 365)) { days -= StandInCity.IsLeap(year, epoch, leap0) ? 366 : 365; year++; }
        int month = 0;
        while (days >= StandInCity.MonthLength(month, StandInCity.IsLeap(year, epoch, leap0))) { days -= StandInCity.MonthLength(month, StandInCity.IsLeap(year, epoch, leap0)); month++; }
        publicYear = year; monthInt = month; dateInt = (int)days;
    }
    public partial class TelevisionChannel : Il2CppSystem.Object
    {
        public Material broadcastMaterialInstanced;
        public SessionData.TelevisionPreset currentBroadcastSchedule;
        public int currentImageIndex;
        public SessionData.TelevisionPreset currentShow;
        public float currentShowImageProgress;
        [MethodImpl(MethodImplOptions.NoInlining)] public void ProcessTelevisionBroadcast() { }
    }
    public partial class TelevisionPreset : Il2CppSystem.Object
    {
        public string GetPresetName() => name;
        public string name;
        public int indexHeight = 1;
        public int indexWidth = 1;
        public Texture spriteSheet;
    }
    public enum TimeSpeed { slow, normal, fast, veryFast, simulation }
    public enum WeekDay { monday, tuesday, wednesday, thursday, friday, saturday, sunday }
}

public partial class ShopSelectButtonController : ButtonController
{
    public BuyInterfaceController buyController;
    public InteractablePreset preset;
    public int price;
    public Interactable sellInteractable;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Setup(InteractablePreset newPreset, int newPrice, BuyInterfaceController newBuyController, bool newSellMode = false, Interactable newSellInteractable = null) { preset = newPreset; price = newPrice; buyController = newBuyController; sellInteractable = newSellInteractable; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void PurchaseExecute() { if (GameplayController.Instance != null && GameplayController.Instance.money < price) return; if (GameplayController.Instance != null) GameplayController.Instance.AddMoney(-price, true, "purchase"); if (preset != null && Player.Instance != null) FirstPersonItemController.Instance.PickUpItem(InteractableCreator.Instance.CreateWorldInteractable(preset, Player.Instance, null, null, Player.Instance.transform.position, Vector3.zero, null, null)); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SellExecute() { if (GameplayController.Instance != null) GameplayController.Instance.AddMoney(price, true, "sell"); }
}

public partial class SliderController : UnityEngine.MonoBehaviour
{
    public bool displayPasscodeFormat;
    public bool displayValue;
    public bool isPercentage;
    public TMPro.TextMeshProUGUI label;
    public string labelDictRef;
    public string playerPrefsID;
    public UnityEngine.UI.Slider slider;
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateDisplayValue() { }
    public void SetValueWithoutNotify(int newValue) { if (slider != null) slider.value = newValue; }
}

public partial class TextToImageController : UnityEngine.MonoBehaviour
{
    public static TextToImageController Instance { get; set; }
    public void UpdateNewsTickerHeadline(string headline) { }
}

public partial class ToggleController : UnityEngine.MonoBehaviour
{
    public bool isOn;
    public string playerPrefsID;
    public void SetIsOnWithoutNotify(bool val) { isOn = val; }
}

public partial class Toolbox : UnityEngine.MonoBehaviour
{
    public int aiSightingLayerMask;
    public List<AddressPreset> allAddressPresets = new();
    public List<ArtPreset> allArt = new();
    public List<BookPreset> allBooks = new();
    public List<CharacterTrait> allCharacterTraits = new();
    public List<ClothesPreset> allClothes = new();
    public Dictionary<string, DDSSaveClasses.DDSBlockSave> allDDSBlocks = new();
    public Dictionary<string, DDSSaveClasses.DDSMessageSave> allDDSMessages = new();
    public Dictionary<string, DDSSaveClasses.DDSTreeSave> allDDSTrees = new();
    public List<FurniturePreset> allFurniture = new();
    public List<FurnitureCluster> allFurnitureClusters = new();
    public List<HandwritingPreset> allHandwriting = new();
    public List<StreetTilePreset> allStreetTiles = new();
    public List<SyncDiskPreset> allSyncDisks = new();
    public Dictionary<string, ClothesPreset> clothesDictionary = new();
    public Dictionary<DesignStylePreset, List<FurniturePreset>> furnitureDesignStyleRef = new();
    public Dictionary<Mesh, FurniturePreset> furnitureMeshReference = new();
    public Dictionary<RoomClassPreset, List<FurniturePreset>> furnitureRoomTypeRef = new();
    public static Toolbox Instance { get; set; }
    public Dictionary<string, InteractablePreset> objectPresetDictionary = new();
    public int physicalObjectsLayerMask;
    public Dictionary<Il2CppSystem.Type, Dictionary<string, ScriptableObject>> resourcesCache = new();
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { Instance = this; Strings.LoadTextFiles(); StandInCity.LoadPresets(this); }
    public NewNode FindClosestValidNodeToWorldPosition(Vector3 worldPosition, bool limitToStreets = false, bool mustBeAccessible = true, bool allowInteriors = true, Il2CppSystem.Object ignore = null, bool avoidObstacles = false, int maxSearch = 200, bool preferFloor = false, int floor = 0) => null;
    public List<Human> GetFingerprintOwnerPool(NewRoom room, FurnitureLocation furniture, Interactable interactable, InteractablePreset.PrintsSource source, Vector3 worldPos, bool includeOutsiders = false) => new List<Human>();
    // The preset cache: presets by type and name, filled as the game processes the presets it loads.
    public bool LoadDataFromResources<T>(string name, out T output) where T : UnityEngine.Object { output = resourcesCache.TryGetValue(Il2CppType.Of<T>(), out var byName) && byName.TryGetValue(name, out var found) ? found as T : null; return output != null; }
    public void ProcessLoadedScriptableObject(ScriptableObject loaded) { Il2CppSystem.Type t = Il2CppType.From(loaded.GetType()); if (!resourcesCache.TryGetValue(t, out var byName)) resourcesCache[t] = byName = new(); byName[loaded.name] = loaded; }
    public float Rand(float min, float max, bool useSeed = false) => UnityEngine.Random.Range(min, max);
    public void SetLightLayer(GameObject go, NewBuilding building, bool forceStreet = false) { }
    public void Shoot(Actor shooter, Vector3 muzzlePoint, Vector3 aimPoint, float range, float accuracy, float damage, MurderWeaponPreset weapon, bool ejectBrass, Vector3 ejectBrassPoint, bool sentryGun, bool drawTrail) { }
    public string ToBase26(int number) { string s = ""; number++; while (number > 0) { number--; s = (char)('A' + number % 26) + s; number /= 26; } return s; }
    public partial class MaterialKey : Il2CppSystem.Object
    {
    }
}

public partial class TooltipController : UnityEngine.MonoBehaviour
{
    public string mainText;
    public string detailText;
    public RectTransform parentOverride;
}

public partial class VirtualKeyboardController : UnityEngine.MonoBehaviour
{
    public static VirtualKeyboardController Instance { get; set; }
    public bool isActive;
}
