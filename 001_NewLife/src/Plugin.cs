/*
 * Declares the NewLife BepInEx plugin, which derives from SodPlugin<Plugin>, has a fixed GUID, and
 * is not loaded by BepInEx unless the sodapi.core plugin is present. Most of its body is
 * per-feature state: SodApi settings, save slots, network messages and maps, popup and overlay
 * handles, cached Unity objects, counters and tuning constants, plus a few static fields that
 * every instance shares. Its two methods classify an SodApi.ComputerInfo. One compares the
 * computer's address with the stored office unit. The other accepts only a computer with a valid
 * address and no accounts that OwnPlacePatches.IsOwn reports as owned. Both catch any exception
 * and return false, so a failed check reads the same as no match. The Object alias settles the
 * name clash between the imported System and UnityEngine namespaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using BepInEx;
using SodApi;
using UnityEngine;
using Object = UnityEngine.Object;

namespace NewLife;

[BepInPlugin("com.alteno.newlife", "NewLife", "0.3.0")]
[BepInDependency("sodapi.core", BepInDependency.DependencyFlags.HardDependency)]
[SodMod(MinApi = "0.8", Coop = CoopPolicy.Compatible)]
public sealed partial class Plugin : SodPlugin<Plugin>
{
    /// <summary>
    /// The generic argument of each SodApi Setting, SaveSlot, NetMessage and NetMap handle fixes
    /// the type of value it carries, from plain bool toggles to the CoopSpending and CoopMode
    /// choices and the per-feature state records.
    /// </summary>
    private SodApi.Setting<bool> _rivalOn;
    private SodApi.Setting<CoopSpending> _coopSpending;
    private SodApi.PopupHandle _phonePopup;
    private int _phoneTick;
    /// <summary>
    /// A percentage out of 100, so 25 is one quarter; with the const keyword the value is fixed at
    /// compile time and can only change by rebuilding.
    /// </summary>
    private const int AssistantCutPercent = 25;
    private SodApi.Setting<bool> _staffMood;
    private SodApi.ModDialog _dlgAsk;
    private SodApi.ModDialog _dlgAccuse;
    private SodApi.ModItem _requestNote;
    private SodApi.ModItem _requestJobNote;
    private SodApi.Setting<bool> _jobNotes;
    private bool _wasInOfficeTalk;
    private const int CoursePrice = 500;
    private const int CourseXp = 100;
    private SodApi.OverlayCanvas _agencyWindow;
    private IDisposable _agencyCapture;
    private SodApi.UiList _agencyList;
    private SodApi.UiLabel _agencyTitle;
    private bool _agencyWindowFailed;
    private const int MaxOpenCases = 3;
    private const int CaseDays = 2;
    private const int ScanEveryMinutes = 15;
    private const int LogMax = 30;
    private int _noteTick;
    private bool _notesFailed;
    private object _notePreset;
    private SodApi.NetMessage<BurglaryReport> _burglaryMsg;
    private SodApi.NetMessage<StolenBack> _stolenBackMsg;
    private SodApi.SaveSlot<BusinessState> _biz;
    private SodApi.PopupHandle _bizPopup;
    private int _bizTick;
    private int _awayCustomers;
    private bool _bizFastHour;
    private bool _askRunIt;
    private SodApi.ModAction _bizBuyAction;
    private SodApi.ModAction _bizBuyTill;
    private SodApi.SaveSlot<BranchState> _branch;
    private const int BranchCourierPercent = 5;
    private const int BranchAfterDays = 3;
    private const int InspectionFineBase = 250;
    private const int AdvertCost = 300;
    private const int TillRiskLimit = 4000;
    /// <summary>
    /// Static, unlike the instance fields around it, so one value exists per process and every
    /// Plugin instance reads and writes the same counter.
    /// </summary>
    private static int _ownSpend;
    private GameObject _crate;
    private float _unpackCd;
    private const int CourierFeePercent = 10;
    /// <summary>
    /// Nullable as well as static: besides true and false it can hold null, a third state distinct
    /// from both answers, and one value serves the whole process.
    /// </summary>
    private static bool? _otherBusinessMod;
    private SodApi.OverlayCanvas _bizWindow;
    private IDisposable _bizCapture;
    private SodApi.UiScrollList _bizList;
    private SodApi.UiLabel _bizTitle;
    private bool _bizWindowFailed;
    private const int CaptureEveryMinutes = 5;
    private bool _captureWarned;
    private SodApi.PopupHandle _careerPopup;
    private SodApi.ObjectiveDef _objFind;
    private SodApi.ObjectiveDef _objGo;
    private SodApi.ObjectiveDef _objGoWork;
    private SodApi.ObjectiveDef _objAsk;
    private SodApi.ObjectiveDef _objItem;
    private SodApi.ObjectiveDef _objCatch;
    private SodApi.ObjectiveDef _objKiller;
    private SodApi.ObjectiveDef _objVictim;
    private SodApi.ObjectiveDef _objFamily;
    private SodApi.ObjectiveDef _objPet;
    private SodApi.ObjectiveDef _objPetHome;
    private SodApi.NetMap<string, PlayerSave> _playerSaves;
    private SodApi.SaveSlot<OfficeState> _officeSlot;
    private bool _backupDirty;
    private bool _restoreChecked;
    private SodApi.Setting<CoopMode> _coopMode;
    private SodApi.NetMap<string, CoopPlayer> _players;
    private SodApi.NetMessage<MoneyShare> _share;
    private SodApi.NetCommand<SodApi.DoorRef> _unlockDoor;
    private SodApi.SaveSlot<TogetherState> _together;
    private SodApi.NetMessage<TogetherMsg> _togetherMsg;
    private SodApi.Setting<bool> _creditPerLife;
    private SodApi.SaveSlot<LifeMemory> _memory;
    private SodApi.Setting<bool> _allowMurders;
    private SodApi.Setting<bool> _allowKidnaps;
    /// <summary>
    /// 8760 hours equals 365 days of 24 hours; ReEnablePauseHours below uses the same unit, so 12
    /// means half a day.
    /// </summary>
    private const float LongPauseHours = 8760f;
    private const float ReEnablePauseHours = 12f;
    private bool _placesRegistered;
    private static int _likeBase;
    private const float DesktopScale = 0.8f;
    private const int DetectiveMoney = 1000;
    private SodApi.SaveSlot<StartState> _start;
    private DetectivePanel _detPanel;
    private SodApi.PopupHandle _welcome;
    private const int ScratchMoney = 300;
    private float _detectiveCheck;
    private SodApi.Setting<bool> _fishingMinigame;
    /// <summary>
    /// The reel dimensions are float constants that sit with the reel overlay panels and labels
    /// declared further down; as consts they cannot be tuned at run time.
    /// </summary>
    private const float ReelHeight = 420f;
    private const float ReelWidth = 64f;
    private const float FishMarkH = 26f;
    private const float MeterWidth = 16f;
    private bool _reelOn;
    private Fish _reelFish;
    private float _reelDiff;
    private float _barPos;
    private float _barVel;
    private float _barSize;
    private float _fishY;
    private float _fishTarget;
    private float _fishVel;
    private float _progress;
    private float _reelTime;
    private float _nextTurn;
    private bool _perfect;
    private bool _treasureOn;
    private bool _treasureGot;
    private bool _treasureTried;
    private float _treasureY;
    private float _treasureProg;
    private int _reelsWon;
    private int _reelsLost;
    private int _bitesMissed;
    private int _perfects;
    private int _treasures;
    private SodApi.OverlayCanvas _reelCanvas;
    private SodApi.UiPanel _reelFrame;
    private SodApi.UiPanel _reelWater;
    private SodApi.UiPanel _reelZone;
    private SodApi.UiPanel _reelFishMark;
    private SodApi.UiPanel _reelMeterBack;
    private SodApi.UiPanel _reelMeter;
    private SodApi.UiPanel _reelTreasure;
    private SodApi.UiPanel _reelTreasureMeter;
    private SodApi.UiLabel _reelFishLabel;
    private SodApi.UiLabel _reelTitle;
    private SodApi.UiLabel _reelHint;
    private SodApi.UiLabel _biteLabel;
    private const float RodLength = 1.5f;
    private const float CastDistance = 7f;
    private const int LinePoints = 14;
    private InteractablePreset _rodPreset;
    private bool _rodPresetDone;
    private bool _rodHintShown;
    private bool _holdingRod;
    private HeldRod _heldRod;
    private GameObject _float;
    private LineRenderer _fishLine;
    private Material _lineMat;
    private Vector3 _floatFrom;
    private Vector3 _floatTo;
    private GameObject _fishHolder;
    private bool _fishLooksDone;
    private float _spareAt;
    private int _spareCached;
    private SodApi.SaveSlot<GunState> _guns;
    private SodApi.ModItem _ammo;
    private SodApi.Setting<bool> _gunsOn;
    private SodApi.NetMessage<ShotMsg> _shotMsg;
    private SodApi.NetMessage<BangMsg> _bangMsg;
    private const int AmmoPrice = 40;
    private const int AmmoPerBox = 24;
    private GunSpec _heldSpec;
    private float _nextShot;
    private float _reloadDone;
    private bool _reloading;
    private float _lastHitAt;
    private SodApi.OverlayCanvas _ammoCanvas;
    private SodApi.UiLabel _ammoLabel;
    private string _ammoText;
    private bool _gunHintShown;
    /// <summary>
    /// Static reflection handles, each sitting beside a bool flag with a matching name; as statics
    /// they are shared by every instance and last for the process, so a value stored once is
    /// visible everywhere.
    /// </summary>
    private static System.Reflection.MethodInfo _receiveDamage;
    private static bool _receiveLooked;
    private static System.Reflection.MethodInfo _playOneShot;
    private static bool _playLooked;
    private static object _fallbackShotSound;
    private static Type _hdLight;
    private bool _aiming;
    private float _nerveAt;
    private InteractablePreset _actionsOn;
    private int _ddsState;
    private SodApi.NetMessage<GymUse> _gymUseMsg;
    private int _gymSent;
    private int _gymGot;
    /// <summary>
    /// Has no initializer, so the dictionary reference is null until something assigns it; any
    /// reader running before that point must expect null.
    /// </summary>
    private Dictionary<string, HeldLook> _heldLooks;
    private HeldRod _heldItem;
    private bool _itemWorldLooksDone;
    private GameObject _itemLookHolder;
    private bool _drinkFixed;
    private SodApi.SaveSlot<HobbyState> _hobbies;
    private SodApi.ModItem _fishSmall;
    private SodApi.ModItem _fishMedium;
    private SodApi.ModItem _fishBig;
    private SodApi.ModItem _fishGolden;
    private SodApi.ModItem _gymPass;
    private SodApi.ModItem _proteinBar;
    private SodApi.ModItem _energyDrink;
    private const int ProteinBarPrice = 8;
    private const int EnergyDrinkPrice = 6;
    private const int GymPassPrice = 15;
    private const int FishSmallValue = 12;
    private const int FishMediumValue = 28;
    private const int FishBigValue = 60;
    private const int FishGoldenValue = 250;
    private bool _fishingNow;
    private Vector3 _fishingAt;
    private float _biteAt;
    private int _fishingCasts;
    private int _fishingCaught;
    private bool _fishingFresh;
    private const int GiftCost = 25;
    private const int EveningHour = 22;
    private const int TrustLimit = 25;
    private Material _jobNoteMaterial;
    private bool _lateQueued;
    /// <summary>
    /// Static login fields shared across all instances for the life of the process, rather than
    /// reset with each Plugin.
    /// </summary>
    private static int _loginCrashes;
    private static string _loginMembers;
    private const float LookReach = 3f;
    private const float WorkoutSeconds = 10f;
    private const float SetSeconds = 8f;
    private SodApi.OverlayCanvas _useCanvas;
    private SodApi.UiPanel _usePanel;
    private SodApi.UiLabel _useTitle;
    private SodApi.UiLabel _useKeys;
    private SodApi.UiProgressBar _useBar;
    private Vector3 _lookPos;
    private bool _usingGym;
    private Vector3 _usingAt;
    private Vector3 _usingFrom;
    private SodApi.AddressRef _usingAddress;
    private float _usingStart;
    private float _usingEnd;
    private const float PraySeconds = 8f;
    private SodApi.SaveSlot<MarriageState> _marriage;
    private SodApi.NetMessage<MarriageMsg> _marriageMsg;
    private SodApi.ModItem _ring;
    private SodApi.Setting<bool> _sharedMoney;
    private const int RingPrice = 400;
    private const int DivorceFee = 300;
    private const int GuestGift = 25;
    private int _jointSent;
    private int _jointGot;
    private bool _ddsFailed;
    private const float OfficeSellBack = 0.6f;
    private OfficeStore _office;
    private SodApi.SaveSlot<FirmMemory> _firms;
    private SodApi.PopupHandle _officePopup;
    /// <summary>
    /// Unlike FreedOfficeIds below, this static set has no initializer and starts as null.
    /// </summary>
    private static HashSet<int> _staffed;
    private const int OfficesVersionNow = 2;
    /// <summary>
    /// readonly only fixes the reference. The set can still gain and lose ids, and because it is
    /// internal static, any code in this assembly can reach it without a Plugin instance.
    /// </summary>
    internal static readonly HashSet<int> FreedOfficeIds = new HashSet<int>();
    /// <summary>
    /// Static cache fields with no initializer: the array and the sprite dictionary below stay null
    /// until assigned, and once assigned they are shared by every instance.
    /// </summary>
    private static Type[] _gameTypes;
    private const int HiddenCamPrice = 250;
    private const int MaxFeeds = 24;
    private const int LogLength = 60;
    private int _camRefresh;
    private SodApi.SaveSlot<CamState> _cams;
    private bool _computersDone;
    private bool _wasInOfficePc;
    private bool _mapButtonFailed;
    private int _mapTick;
    private List<MapShortcut> _shortcuts;
    private static Dictionary<string, Sprite> _gameSprites;
    /// <summary>
    /// A static Plugin reference holds whichever instance was last stored in it and outlives the
    /// instance fields of any one Plugin; the same holds for _instance further down.
    /// </summary>
    private static Plugin _mapSelf;
    private static bool _apartmentPatched;
    private bool _mapIconDone;
    private int _mapIconTries;
    private int _photoSyncEvery;
    private bool _wasEditing;
    private bool _wasInOffice;
    private const string PhotoSlotDefault = "EmployeePhoto";
    private object _photoPreset;
    private bool _slotFailed;
    private bool _straysChecked;
    private const int StaffPerPage = 3;
    private const int HireStart = 9;
    private const int HireEnd = 17;
    private Action _reopen;
    private int _titleTick;
    private SodApi.SaveSlot<OutfitState> _outfits;
    private int _sightingsCleared;
    private int _wantedCleared;
    private const int SuitPrice = 120;
    private const int HoodiePrice = 45;
    private const int OverallsPrice = 90;
    private const int CoatPrice = 150;
    private static System.Reflection.PropertyInfo _sightingsProp;
    private static bool _sightingsLooked;
    /// <summary>
    /// internal static, so any type in this assembly can read or flip it without a Plugin
    /// reference; it starts as false.
    /// </summary>
    internal static bool BadgeOnDuty;
    private const int FoodPrice = 25;
    private const int FoodMeals = 14;
    private const int ShelterPrice = 60;
    private const int ShelterReward = 40;
    private int _petMeals;
    private int _tricksDone;
    private int _shelterAdopted;
    private int _shelterHandedIn;
    private float _cityCheck;
    private int _reactions;
    private int _walksStarted;
    private int _flocks;
    private float _pigeonCheck;
    private float _funCheck;
    private float _chaseNext;
    private GameObject _ball;
    private Rigidbody _ballBody;
    private float _ballAt;
    private int _naps;
    private int _chases;
    private int _paws;
    private int _throws;
    private int _petPhotoTries;
    private float _photoRetry;
    private static uint[] _crcTable;
    private SodApi.SaveSlot<List<SavedPetFurniture>> _petFurn;
    private bool _petFurnRestored;
    private int _petFurnTries;
    private SodApi.OverlayCanvas _petPromptCanvas;
    private SodApi.UiPanel _petPromptPanel;
    private SodApi.UiLabel _petPromptTitle;
    private SodApi.UiLabel _petPromptKeys;
    private SodApi.UiLabel _petPromptSay;
    private PetActor _lookedAt;
    private float _petSayUntil;
    private bool _lookingOk;
    private bool _posterMode;
    private SodApi.ModItem _itemFood;
    private SodApi.ModItem _itemTreats;
    private SodApi.ModItem _itemBall;
    private const string PetItemBase = "Battery9V";
    private int _petItemsBought;
    private const int LeashPrice = 20;
    private SodApi.ModItem _itemLeash;
    private Material _leashMat;
    private const int LeashPoints = 14;
    private float _moreCheck;
    private GameObject _gift;
    private int _gulls;
    private int _bats;
    private int _chickens;
    private int _roaches;
    private int _mice;
    private int _gifts;
    private SodApi.NetMessage<PetSnap> _petSnapMsg;
    private float _snapAt;
    private int _snapsSent;
    private int _snapsGot;
    private float _nightCheck;
    private float _lampCheck;
    private int _crowsSpawned;
    private int _ratsSpawned;
    private int _ratsCaught;
    private int _mothsSpawned;
    private float _perchCheck;
    private float _owlCheck;
    private Vector3 _perchFrom;
    private int _owlsSeen;
    private int _owlCatches;
    private int _perchedSpawned;
    private int _perchFlights;
    private SodApi.SaveSlot<PetState> _pet;
    private SodApi.SaveSlot<PetList> _pets;
    private SodApi.Setting<bool> _petsOn;
    private SodApi.Setting<bool> _straysOn;
    private SodApi.Setting<int> _maxPets;
    private SodApi.Setting<int> _strayAmount;
    private List<NewAddress> _residences;
    private List<NewAddress> _outsides;
    private float _strayCheck;
    private float _awayFromStreet;
    private float _trashCheck;
    private SodApi.PopupHandle _petPopup;
    private int _spawned;
    private int _spawnFailed;
    private int _nextNid;
    private const int PetsPerPage = 3;
    private const int TreatsPrice = 30;
    private const int BallPrice = 15;
    private const int CollarPrice = 25;
    private const int VetPrice = 80;
    private SodApi.Setting<int> _petVolume;
    private bool _soundsReady;
    private int _played;
    private float _storyCheck;
    private float _crimeBarkAt;
    private int _guardsMet;
    private int _parrotTalks;
    private int _orphansHelped;
    private int _postersUp;
    private float _usefulCheck;
    private float _calmAt;
    private float _scentUntil;
    private float _scentGrowlAt;
    private const string StaffBoardPreset = "EmployeePhotoBoard";
    private SodApi.SaveSlot<PlacesState> _placesSlot;
    private SodApi.Setting<bool> _fishingPlaceOn;
    private SodApi.Setting<bool> _morePlacesOn;
    private SodApi.Setting<bool> _placesInCities;
    private SodApi.ModItem _itemRod;
    private SodApi.ModItem _itemBait;
    private SodApi.ModItem _itemTackle;
    private const int RodPrice = 120;
    private const int BaitPrice = 12;
    private const int TacklePrice = 60;
    private const int VetVisitPrice = 50;
    private int _glows;
    private Material _glowMat;
    private static Type _hdLightType;
    private List<Vector3> _waterSpots;
    /// <summary>
    /// Like FreedOfficeIds, a readonly reference to a set whose contents stay mutable and are
    /// shared assembly-wide through internal static access.
    /// </summary>
    internal static readonly HashSet<int> TrustedIds = new HashSet<int>();
    private SodApi.SaveSlot<Life> _life;
    private SodApi.Setting<int> _range;
    private SodApi.Setting<int> _fallbackWage;
    private SodApi.Setting<bool> _takeWallet;
    private SodApi.Setting<bool> _copyLook;
    private SodApi.Setting<bool> _relations;
    private SodApi.Setting<bool> _showPanel;
    private SodApi.Setting<Corner> _corner;
    private SodApi.Setting<int> _panelOffset;
    private InfoPanel _panel;
    private SodApi.PopupHandle _confirm;
    private static Plugin _instance;
    private SodApi.SaveSlot<RomanceState> _romance;
    private SodApi.NetMessage<PartnerMsg> _partnerMsg;
    private SodApi.PopupHandle _secretPopup;
    private SodApi.Setting<int> _officePrice;
    private SodApi.SaveSlot<ShelterState> _shelterSlot;
    private SodApi.Setting<bool> _shelterPlaceOn;
    private bool _shelterBuilt;
    private float _shelterCheck;
    private int _shelterCleared;
    private int _shelterPlaced;
    private int _shelterFailed;
    private const string ShelterName = "Paws & Claws Pet Shop & Shelter";
    /// <summary>
    /// Static reflection results kept for the process, a method handle plus an untyped object
    /// beside it, both shared by every instance.
    /// </summary>
    private static System.Reflection.MethodInfo _deleteFurn;
    private static object _deleteOpt;
    private int _workSpotsKept;
    private int _shopPieces;
    private int _shopOnTop;
    private const int SkillFadeAfterDays = 3;
    private const float GymSkillBonus = 1.5f;
    private SodApi.Setting<bool> _skillsFade;
    private int _hitsBoosted;
    private int _hitsSoftened;
    private int _picksSaved;
    private int _picksUsed;
    private int _locksPicked;
    private int _energySaved;
    private bool _hurting;
    private bool _picking;
    private int _picksAtStart;
    private float _sneakSeconds;
    private Vector3 _lastSneakPos;
    private float _energyCheckAt;
    private List<SpeedHook> _speedHooks;
    private float _speedLookAt;
    private SodApi.Setting<bool> _staminaBarOn;
    private const float WindedRunFactor = 0.55f;
    private float _staminaRestAt;
    private float _staminaShowUntil;
    private float _moveSpeed;
    private bool _winded;
    private bool _runningNow;
    private bool _crouchedNow;
    private Vector3 _staminaLastPos;
    private SodApi.OverlayCanvas _staminaCanvas;
    private SodApi.UiProgressBar _staminaBar;
    private SodApi.UiLabel _staminaLabel;
    private int _staminaRuns;
    private SodApi.Setting<int> _creditPercent;
    private SodApi.Setting<int> _creditCap;
    private SodApi.Setting<bool> _socialOn;
    private int _visits;
    private int _meetups;
    private int _socialSkipped;
    private SodApi.Setting<bool> _staffAtPost;
    private const float StaffLeadHours = 0.5f;
    /// <summary>
    /// volatile covers only the field that holds the reference: each read sees the dictionary most
    /// recently assigned to the field, but the dictionary's own contents get no such guarantee. The
    /// initializer makes it a non-null empty dictionary from class load.
    /// </summary>
    private static volatile Dictionary<int, HashSet<int>> _staffPlaces = new Dictionary<int, HashSet<int>>();
    private const float StallRange = 20f;
    private SodApi.Setting<bool> _testKeysOn;
    private SodApi.SaveSlot<TutorialState> _tutorial;
    private SodApi.Setting<bool> _tipsOn;
    private float _nextTipAt;
    private SodApi.PopupHandle _helpPopup;
    private List<Tip> _tips;
    private SodApi.Setting<bool> _voicePets;
    private bool _voiceHooked;
    private int _voicesHeard;
    private int _voiceReactions;
    /// <summary>
    /// Six consecutive int codes, 0 through 5, kept as plain constants rather than an enum, so each
    /// compares equal to any int of the same value.
    /// </summary>
    private const int VoiceNormal = 0;
    private const int VoiceWhisper = 1;
    private const int VoiceTwo = 2;
    private const int VoiceCrackle = 3;
    private const int VoiceRadio = 4;
    private const int VoiceTeammate = 5;
    private SodApi.Setting<bool> _taskMarks;
    private float _markCheck;
    private Material _markMat;

    /// <summary>
    /// Returns true only when HasOffice is true, the computer is non-null, and its Address equals
    /// the Unit held in _office.Value. The &amp;&amp; chain runs left to right and stops at the
    /// first false, so _office.Value is never read when HasOffice is false, and c.Address is never
    /// touched for a null c.
    /// </summary>
    private bool IsOfficePc(SodApi.ComputerInfo c)
    {
        try
        {
            return HasOffice && c is not null && c.Address == _office.Value.Unit;
        }
        catch
        {
            // Any exception from the checks becomes false, so callers never receive a throw from
            // this method, and a failure looks exactly like a computer that is not the office one.
            return false;
        }
    }

    /// <summary>
    /// Static, so it reads no office state. A computer passes only if it is non-null, its Address
    /// reports IsValid, it has no accounts, and OwnPlacePatches.IsOwn accepts the address's Native
    /// value. For example, a valid, owned computer with one account fails at the accounts test.
    /// </summary>
    private static bool IsOwnAccountlessPc(SodApi.ComputerInfo c)
    {
        try
        {
            // Any() stops at the first element, so the accounts test enumerates at most one entry.
            // Because IsOwn comes last, it only receives addresses already known to be valid and
            // belonging to computers without accounts.
            return c is not null
                && c.Address.IsValid
                && !c.Accounts.Any()
                && OwnPlacePatches.IsOwn(c.Address.Native);
        }
        catch
        {
            // As in IsOfficePc, an exception anywhere in the chain, including one thrown inside
            // IsOwn, yields false rather than reaching the caller.
            return false;
        }
    }
}
