/*
 * Holds the fixed tables and shared static state of the partial Plugin class. These include word
 * lists and regular expressions that sort game object, room and address names by substring; price
 * tables for agency and business upgrades; a career ladder; definitions and shop layouts for added
 * places; and catalogues of fish and animal species plus gym skill tables. The file declares no
 * methods, only static fields, and their initializers run in textual order within the file, so any
 * table that reads another (RivalAgencyDef, AllPlaces, RivalLayout, ShelterLayout, the species
 * entries) has to stay below what it reads. Next to the readonly tables sit mutable statics (ids
 * starting at -1, flags, caches and sets), and every Plugin instance shares them. Most patterns
 * ignore case and match anywhere in a name unless they are anchored with ^ or $.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using SodApi;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppSystem.IO;

namespace NewLife
{
    public sealed partial class Plugin : SodPlugin<Plugin>
    {
        #region ===== DETECTIVE AGENCY =====

        /// <summary>
        /// Four labels at indexes 0 to 3, rising from the lowest standing to the highest.
        /// </summary>
        private static readonly string[] RepNames = { "Unknown", "Known", "Respected", "Renowned" };

        /// <summary>
        /// Five agency upgrades, each with a distinct lowercase Id, a name, a price and a help
        /// line. Taken together the five prices come to 14000 (2000 + 3000 + 2500 + 2500 + 4000).
        /// The effects named in HelpEn are player text only; nothing in this file applies them.
        /// </summary>
        private static readonly Upgrade[] Upgrades =
        {
            new Upgrade { Id = "filing", NameEn = "Filing system", Price = 2000, HelpEn = "one more open case" },
            new Upgrade { Id = "phone", NameEn = "Second phone line", Price = 3000, HelpEn = "one more client request a day" },
            new Upgrade { Id = "staffroom", NameEn = "Staff room", Price = 2500, HelpEn = "staff mood +2 every day" },
            new Upgrade { Id = "radio", NameEn = "Radios", Price = 2500, HelpEn = "assistants and guards check every 8 minutes instead of 15" },
            new Upgrade { Id = "surveillance", NameEn = "Surveillance kit", Price = 4000, HelpEn = "tap and hack security cameras, plant hidden cameras – watch them in the Office app" },
        };

        /// <summary>
        /// Three labels at indexes 0 to 2, from the least practised to the most.
        /// </summary>
        private static readonly string[] XpNames = { "Rookie", "Trained", "Expert" };

        /// <summary>
        /// Tab id and label pairs, in the order written here; each id is a lowercase single word.
        /// </summary>
        private static readonly (string Id, string Label)[] AgencyTabs =
        {
            ("requests", "Requests"), ("cases", "Cases"), ("staff", "Staff"), ("office", "Office"), ("reports", "Reports"),
        };

        /// <summary>
        /// Compound words written lowercase with no spaces, so "corkboard" and "notice board" are
        /// different strings.
        /// </summary>
        private static readonly string[] CorkboardWords = { "corkboard", "noticeboard", "pinboard" };
        /// <summary>
        /// Many of these words sit inside longer words, which is what NotLostWords below guards
        /// against. For example, "Bookcase" contains "book" from this list and also "bookcase" from
        /// NotLostWords, and "earring" contains "ring".
        /// </summary>
        private static readonly string[] LostWords = { "wallet", "watch", "ring", "necklace", "bracelet", "lighter", "diary",
            "camera", "umbrella", "handbag", "purse", "glasses", "briefcase", "hat", "toy", "book", "mug", "pen", "keys",
            "jewel", "earring", "notebook" };
        // things that are never missing, even in a word above
        private static readonly string[] NotLostWords = { "shelf", "bookcase", "showcase", "display", "cabinet", "stand",
            "rack", "table", "desk", "box", "machine", "holder", "dispenser" };

        /// <summary>
        /// Ignores case and matches anywhere in a name, so "Parking" is caught through "Park" and
        /// "CityHallLobby" through both CityHall and Lobby. Its alternatives are the first eleven
        /// of NeverClose below plus Park, Path and Yard, which NeverClose does not have.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex NoBurglary = new
            System.Text.RegularExpressions.Regex("Enforcer|Hospital|CityHall|ControlRoom|Lobby|Canteen|IndustrialPlant|Ballroom|Park|Path|Yard",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        #endregion

        #region [15] ===== SELF-EMPLOYMENT =====

        /// <summary>
        /// Starts at -1 before any id has been assigned, as do the other id fields set to -1 here.
        /// Static, so one value is shared by every Plugin instance, and other types in the assembly can
        /// read and write it without an instance.
        /// </summary>
        internal static int OwnedBusinessId = -1;

        // kind, title, rent/day, open from, open to
        private static readonly (string key, string label, int unitPrice, int hourOpen, int hourClose)[] BizKinds =
        {
            ("shop", "Shop", 30, 9, 18),
            ("cafe", "Café", 15, 7, 16),
            ("bar", "Bar", 22, 17, 2),
            ("restaurant", "Restaurant", 18, 11, 22),
            ("clinic", "Sync clinic", 400, 9, 18),
        };

        /// <summary>
        /// A separate mutable id from OwnedBusinessId, so the two can hold different values,
        /// including one set while the other is still -1.
        /// </summary>
        internal static int OwnedBusinessCompanyId = -1;

        /// <summary>
        /// Three price levels at indexes 0 to 2, from the cheapest to the dearest.
        /// </summary>
        private static readonly string[] PriceNames = { "cheap", "normal", "expensive" };

        /// <summary>
        /// Five business upgrades as key, name, cost and description. Bought together they cost
        /// 3850 (800 + 1000 + 700 + 750 + 600). The percentages and counts in the descriptions are
        /// text only and are not computed here.
        /// </summary>
        private static readonly (string Key, string Name, int Cost, string What)[] BizUpgrades =
        {
            ("sign", "Neon sign", 800, "A bright sign over the door: one more customer every hour, +10 reputation."),
            ("fittings", "Better fittings", 1000, "New furniture and lights: customers buy more often and spend 15% more."),
            ("supplier", "Wholesale supplier", 700, "A deal with a wholesaler: stock costs 30% less."),
            ("selfserve", "Self-service till", 750, "Customers can pay even when nobody is serving (half as often)."),
            ("safe", "Wall safe", 600, "Cash left overnight is locked away: break-ins are rarer and much more cash is safe."),
        };

        /// <summary>
        /// Both words also appear in StaffBoardWords, so any name that contains one of these
        /// contains a word from that list too.
        /// </summary>
        private static readonly string[] BuyOnWords = { "companyroster", "roster" };
        /// <summary>
        /// "register" is part of "cashregister", so a name holding the longer word also holds the
        /// shorter one.
        /// </summary>
        private static readonly string[] TillWords = { "cashregister", "register", "till" };

        /// <summary>
        /// Another id that starts at -1, independent of OwnedBusinessId and OwnedBusinessCompanyId.
        /// </summary>
        internal static int OwnedBranchId = -1;

        /// <summary>
        /// Lowercase words; short ones such as "back" and "staff" occur inside many longer names.
        /// </summary>
        private static readonly string[] BackRoomWords = { "stock", "storage", "storeroom", "back", "kitchen", "staff", "utility", "cellar", "pantry" };

        private static float _medianValue = -1f;

        /// <summary>
        /// Six business tabs as key and label, shown in this order; the keys are lowercase single
        /// words.
        /// </summary>
        private static readonly (string Key, string Label)[] BizTabs =
        {
            ("today", "Today"), ("staff", "Staff"), ("upgrades", "Upgrades"), ("week", "Week"), ("manage", "Manage"), ("branch", "Second place"),
        };

        #endregion

        #region ===== CAREERS =====

        // the next rung up for each job
        private static readonly Dictionary<string, string> Ladder = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            ["Janitor"] = "BuildingJanitor", ["BuildingJanitor"] = "Supervisor", ["Porter"] = "BuildingJanitor",
            ["LaundryWorker"] = "RetailOwner",
            ["KitchenHand"] = "SousChef", ["SousChef"] = "HeadChef", ["WaitStaff"] = "BarStaff", ["BarStaff"] = "RetailOwner", ["HeadChef"] = "RetailOwner",
            ["ShopAssistant"] = "Shopkeeper", ["Shopkeeper"] = "RetailOwner",
            ["Receptionist"] = "HRAdministrator", ["HRAdministrator"] = "HeadOfHR",
            ["DataAnalyst"] = "Accountant", ["Accountant"] = "OfficeManager", ["MarketingExecutive"] = "OfficeManager", ["OfficeManager"] = "CompanyDirector",
            ["HeadOfHR"] = "CompanyDirector",
            ["CustomerServiceTechnician"] = "Supervisor",
            ["QATechnician"] = "Engineer", ["Machinist"] = "Foreman", ["Foreman"] = "FloorManager", ["FloorManager"] = "SiteManager",
            ["Engineer"] = "SafetyOfficer", ["SafetyOfficer"] = "SiteManager", ["ShippingManager"] = "SiteManager", ["LabWorker"] = "R&DManager",
            ["SecurityGuard"] = "SecurityGuardDesk", ["SecurityGuardDesk"] = "Supervisor", ["Enforcer"] = "EnforcerCaptain",
            ["Nurse"] = "MedicalOfficer", ["MedicalOfficer"] = "ChiefMedicalOfficer", ["ElGenRep"] = "ElGenClinicManager",
            ["DebtCollector"] = "CriminalAccountant", ["BlackmarketTrader"] = "GamblingDenOwner",
        };

        /// <summary>
        /// Every one of these fourteen jobs is a key in Ladder, so each one has a next rung. Ladder
        /// ignores case, and no chain in it comes back to a job it has passed, so walking it always
        /// ends. One example is Janitor to BuildingJanitor to Supervisor, which is not a key. The
        /// longest chains take three steps, e.g. QATechnician to Engineer to SafetyOfficer to
        /// SiteManager, or Receptionist to HRAdministrator to HeadOfHR to CompanyDirector. Because
        /// Ladder is filled with indexer syntax, a repeated key would quietly replace the earlier
        /// value instead of throwing.
        /// </summary>
        private static readonly string[] EntryJobs = {
            "Janitor", "KitchenHand", "WaitStaff", "BarStaff", "ShopAssistant", "Porter", "Receptionist", "LaundryWorker", "Machinist",
            "SecurityGuard", "DataAnalyst", "QATechnician", "LabWorker", "CustomerServiceTechnician" };

        /// <summary>
        /// By default the delegate returns false for every human and address pair. It is a static
        /// field that is not readonly, so any code in the assembly can swap in another test.
        /// </summary>
        internal static Func<Human, NewAddress, bool> AvatarOwns = (h, a) => false;

        /// <summary>
        /// One more id that starts at -1, kept apart from the player's own business ids.
        /// </summary>
        internal static int PartnerBizId = -1;
        /// <summary>
        /// A single shared empty TogetherState. If anything changes its fields, every holder of
        /// this reference sees the change.
        /// </summary>
        private static readonly TogetherState NoTogether = new TogetherState();

        /// <summary>
        /// Keyed by int, each key holding a list of untyped objects. The field is readonly, which
        /// fixes the dictionary itself but not what is in it.
        /// </summary>
        private static readonly Dictionary<int, List<object>> LifePerks = new Dictionary<int, List<object>>();

        #endregion

        #region ===== PLACES =====

        /// <summary>
        /// Each Furniture tuple holds a name, two integers and a flag. In every PlaceDef here the
        /// entries with the flag true come first, and the last integer never rises further down the
        /// list. New entries placed to match that keep the lists alike. The Sells list matches
        /// PetShopDef's item for item, but the two are separate arrays.
        /// </summary>
        internal static readonly PlaceDef ShelterDef = new PlaceDef {
            Id = "NewLifeAnimalShelter", BaseAddress = "PawnShop", BaseRoom = "Supermarket",
            ClusterTemplate = "CoatStand",
            Sells = new[] { "pet-food", "pet-treats", "pet-ball", "pet-leash" },
            Furniture = new[] { ("Dog House", 3, true, 9), ("Cat Tower", 2, true, 9), ("Rabbit Hutch", 1, true, 8), ("Aquarium", 1, true, 8),
                ("Parrot Cage", 1, false, 7), ("Guinea Pig Cage", 1, false, 7), ("Ferret Cage", 1, false, 7), ("Hamster Cage", 1, false, 6),
                ("Budgie Cage", 1, false, 6), ("Turtle Tank", 1, false, 6), ("Lizard Terrarium", 1, false, 6), ("Snake Enclosure", 1, false, 5),
                ("Goldfish Tank", 1, false, 5), ("Pet Bed", 3, false, 5), ("Scratching Post", 2, false, 4), ("Pet Food Bowl", 4, false, 3),
                ("Pet Toys", 3, false, 2), ("Pet Water Bottle", 2, false, 2) } };

        /// <summary>
        /// Sells three fishing items that no other PlaceDef here lists.
        /// </summary>
        internal static readonly PlaceDef FishingDef = new PlaceDef {
            Id = "NewLifeFishingShop", BaseAddress = "HardwareStore", BaseRoom = "HardwareStore",
            ClusterTemplate = "CoatStand",
            Sells = new[] { "fishing-rod", "fishing-bait", "tackle-box" },
            Furniture = new[] { ("Tackle Wall", 4, true, 9), ("Reel Shelf", 2, true, 9), ("Fishing Rod Rack", 2, true, 8),
                ("Rod Stand", 3, true, 8), ("Tackle Aisle", 3, false, 7), ("Float Display", 2, false, 7),
                ("Bait Fridge", 1, false, 6), ("Leaping Marlin", 1, false, 6), ("Fishing Shirts Rack", 1, false, 5), ("Waders Rack", 1, false, 4) } };

        /// <summary>
        /// Uses the same BaseAddress and BaseRoom as FishingDef, GymDef and ClothingDef, and the
        /// same four Sells items as ShelterDef.
        /// </summary>
        internal static readonly PlaceDef PetShopDef = new PlaceDef {
            Id = "NewLifePetShop", BaseAddress = "HardwareStore", BaseRoom = "HardwareStore",
            ClusterTemplate = "CoatStand",
            Sells = new[] { "pet-food", "pet-treats", "pet-ball", "pet-leash" },
            Furniture = new[] { ("Fish Tank Wall", 2, true, 9), ("Terrarium Wall", 2, true, 9), ("Pet Food Shelf", 2, true, 8), ("Leash Wall", 1, true, 8),
                ("Pet Food Aisle", 2, false, 7), ("Pet Bed Display", 1, false, 6), ("Treat Baskets", 1, false, 6), ("Pet Toy Stand", 1, false, 5), ("Cat Tower", 1, false, 5) } };

        /// <summary>
        /// The only definition here with ExtraRooms. Its FallbackAddress is the HardwareStore base
        /// that several other places use directly.
        /// </summary>
        internal static readonly PlaceDef VetDef = new PlaceDef {
            Id = "NewLifeVetClinic", BaseAddress = "SyncClinic", BaseRoom = "SyncClinic", FallbackAddress = "HardwareStore",
            ClusterTemplate = "CoatStand",
            ExtraRooms = new[] { "NewLifeVetClinicExamRoom" },
            Sells = new[] { "pet-treats", "pet-food" },
            Furniture = new[] { ("Vet Reception", 1, true, 9), ("Surgery Table", 1, true, 9), ("Exam Table", 2, true, 8), ("Kennels", 2, false, 7),
                ("Clinic Cupboards", 2, false, 7), ("Waiting Bench", 2, false, 6), ("Medicine Cabinet", 1, false, 5), ("Animal Scale", 1, false, 5) } };

        /// <summary>
        /// Turn these furniture names lowercase and replace spaces with underscores and they line
        /// up with the keys of MachineSkills ("Exercise Bike" becomes exercise_bike). Gym Lockers
        /// and Potted Tree have no matching key, and the key turf_track has no piece here.
        /// </summary>
        internal static readonly PlaceDef GymDef = new PlaceDef {
            Id = "NewLifeGym", BaseAddress = "HardwareStore", BaseRoom = "HardwareStore",
            ClusterTemplate = "CoatStand",
            Furniture = new[] { ("Treadmill", 3, true, 9), ("Weight Station", 2, true, 9), ("Weight Bench", 2, true, 8), ("Exercise Bike", 2, true, 8),
                ("Cross Trainer", 2, false, 7), ("Leg Press", 1, false, 7), ("Punching Bag", 2, false, 6), ("Dumbbell Rack", 1, false, 6), ("Gym Lockers", 2, false, 5),
                ("Potted Tree", 2, false, 4), ("Yoga Mat", 2, false, 3) },
            Sells = new[] { "gym-pass", "protein-bar", "energy-drink" } };

        /// <summary>
        /// BaseAddressLike "roof.?top" allows any single character, or none, between the words, so
        /// "Rooftop", "Roof_Top" and "Roof Top" all match. Among these definitions, KeepMenus,
        /// KeepBaseRoom and AllowOutside are set only here, and this place has no Sells list.
        /// </summary>
        internal static readonly PlaceDef MusicBarDef = new PlaceDef {
            Id = "NewLifeMusicBar", BaseAddress = "RooftopBar", BaseAddressLike = "roof.?top", BaseRoom = "RooftopBar", FallbackAddress = "Bar",
            ClusterTemplate = "CoatStand", KeepMenus = true, KeepBaseRoom = true, AllowOutside = true,
            Furniture = new[] { ("Stage: Drums", 1, true, 9), ("Stage: Piano", 1, true, 9), ("Stage: Double Bass", 1, true, 8),
                ("Neon Sign", 1, false, 7), ("Stage Lights", 2, false, 6) } };

        /// <summary>
        /// OnlyReserved is set here and on both office definitions. No other PlaceDef in this file
        /// sets it.
        /// </summary>
        internal static readonly PlaceDef ChurchDef = new PlaceDef {
            Id = "NewLifeChurch", BaseAddress = "Ballroom", BaseRoom = "Ballroom", FallbackAddress = "HardwareStore",
            ClusterTemplate = "CoatStand", OnlyReserved = true,
            Furniture = new[] { ("Altar", 1, true, 9), ("Church Pew", 12, true, 9), ("Pulpit", 1, true, 8), ("Lectern", 1, false, 8),
                ("Stained Glass Window", 6, false, 7), ("Candle Stand", 2, false, 6), ("Church Organ", 1, false, 6), ("Baptismal Font", 1, false, 5),
                ("Confessional", 1, false, 5), ("Hymn Board", 1, false, 4) } };

        /// <summary>
        /// The only definition here whose Sells list holds outfits and the engagement ring.
        /// </summary>
        internal static readonly PlaceDef ClothingDef = new PlaceDef {
            Id = "NewLifeClothingStore", BaseAddress = "HardwareStore", BaseRoom = "HardwareStore",
            ClusterTemplate = "CoatStand",
            Sells = new[] { "outfit-suit", "outfit-hoodie", "outfit-overalls", "outfit-coat", "engagement-ring" },
            Furniture = new[] { ("Clothing Wall", 4, true, 9), ("Clothes Rack", 4, true, 9), ("Folding Table", 2, true, 8),
                ("Mannequin", 2, false, 7), ("Shoe Shelf", 1, false, 7), ("Changing Booth", 2, false, 6), ("Long Mirror", 1, false, 5), ("Hat Stand", 1, false, 4) } };

        /// <summary>
        /// The BaseAddressLike pattern is anchored at both ends. It matches "Office",
        /// "MediumOffice", "SmallOffice" and "HighriseOffice", but not "CorporateOffice" or any
        /// name with more text around it. SkipRooms alternatives match as substrings, so "hall"
        /// also covers "Hallway". CloseAfterLoad is set only on this definition.
        /// </summary>
        internal static readonly PlaceDef DetectiveOfficeDef = new PlaceDef {
            Id = "NewLifeDetectiveOffice", BaseAddress = "MediumOffice", BaseAddressLike = "^(Medium|Small|Highrise)?Office$", BaseRoom = "MediumOffice",
            ClusterTemplate = "CoatStand", OnlyReserved = true, CloseAfterLoad = true,
            SkipRooms = "bath|toilet|washroom|kitchen|stair|lift|corridor|hall|store|storage",
            Furniture = new[] { ("Detective Desk", 1, true, 9), ("Evidence Board", 1, true, 9),
                ("Filing Cabinet", 3, false, 8), ("Office Bookshelf", 2, false, 7), ("Office Safe", 1, false, 6),
                ("Water Cooler", 1, false, 5), ("Whiskey Cart", 1, false, 5), ("Hat Stand", 1, false, 4) } };

        /// <summary>
        /// Furniture points to the very same array as DetectiveOfficeDef, so changing an element
        /// through either one changes both. The field must stay below DetectiveOfficeDef, because
        /// initializers run in textual order and an earlier position would read null.
        /// </summary>
        internal static readonly PlaceDef RivalAgencyDef = new PlaceDef {
            Id = "NewLifeRivalAgency", BaseAddress = "MediumOffice", BaseAddressLike = "^(Medium|Small|Highrise)?Office$", BaseRoom = "MediumOffice",
            ClusterTemplate = "CoatStand", OnlyReserved = true,
            SkipRooms = "bath|toilet|washroom|kitchen|stair|lift|corridor|hall|store|storage",
            Furniture = DetectiveOfficeDef.Furniture };

        /// <summary>
        /// Lists all ten PlaceDef fields above; it has to come after them or it would capture
        /// nulls. Every Id begins with "NewLife".
        /// </summary>
        internal static readonly PlaceDef[] AllPlaces = { ShelterDef, FishingDef, PetShopDef, VetDef, GymDef, MusicBarDef, ChurchDef, ClothingDef,
            DetectiveOfficeDef, RivalAgencyDef };
        /// <summary>
        /// Readonly fixes only the dictionary reference; its entries can still be added and
        /// changed. Keys compare case-sensitively with the default comparer.
        /// </summary>
        internal static readonly Dictionary<string, string> _baseRoomName = new Dictionary<string, string>();
        /// <summary>
        /// A mutable cache behind a readonly reference, keyed by case-sensitive strings.
        /// </summary>
        private static readonly Dictionary<string, MenuPreset> _placeMenus = new Dictionary<string, MenuPreset>();
        /// <summary>
        /// Matches room names by substring. "Bathroom" hits bath, "Breakroom" and "Break Room" both
        /// hit break ?room, and "PlantRoom" hits plant. The "null" alternative matches that literal
        /// text anywhere in the name.
        /// </summary>
        internal static readonly System.Text.RegularExpressions.Regex NotPlaceRoom = new System.Text.RegularExpressions.Regex(
            "null|bath|toilet|washroom|shower|kitchen|break ?room|cupboard|closet|stair|hallway|corridor|lift|elevator|lobby|control|security|server|boiler|plant|outside|outdoor|terrace|patio|courtyard|rooftop|street",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// A substring test as well, so "caf" covers both "Cafe" and "Café", and "bar" catches any
        /// name that contains those letters, such as "Barber".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex EateryUnit = new System.Text.RegularExpressions.Regex(
            "eat|bar|pub|restaurant|diner|caf|food|club|tavern|drink",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Holds a list of FurniturePreset per string key; its contents can change behind the
        /// readonly reference.
        /// </summary>
        private static readonly Dictionary<string, List<FurniturePreset>> _baseFurniture = new Dictionary<string, List<FurniturePreset>>();

        /// <summary>
        /// An ordinal, case-sensitive set of member names. It covers System.Object methods
        /// (GetHashCode, Equals, ToString, GetType, MemberwiseClone, Finalize), UnityEngine.Object
        /// members (name, hideFlags, GetInstanceID) and Il2CppInterop wrapper members (Pointer,
        /// ObjectClass, WasCollected, Cast, TryCast). "name" is in the set but "Name" is not.
        /// </summary>
        private static readonly HashSet<string> BoringMembers = new HashSet<string>(StringComparer.Ordinal)
        {
            "Pointer", "ObjectClass", "WasCollected", "isWrapped", "pooledPtr", "m_CachedPtr", "hideFlags", "name",
            "GetHashCode", "Equals", "ToString", "GetType", "GetIl2CppType", "MemberwiseClone", "Finalize", "Cast",
            "TryCast", "Unbox", "CreateGCHandle", "GetInstanceID", "FieldGetter", "FieldSetter", "GetCachedPtr",
            "SetDirty", "OnValidate",
        };

        /// <summary>
        /// Parts with nothing to place get empty arrays rather than null, and Tables and Shelves
        /// are jagged arrays with no rows. WallRun has nine entries, laid out as three groups of
        /// three that each end with "-".
        /// </summary>
        private static readonly Plugin.ShopLayout DetectiveLayout = new Plugin.ShopLayout {
            PlaceId = "NewLifeDetectiveOffice", Aisles = true, Desk = false, Plants = true,
            KeepGameFurniture = true,
            Back = new[] { "Detective Desk" },
            WallRun = new[] { "Evidence Board", "Filing Cabinet", "-", "Office Bookshelf", "Filing Cabinet", "-", "Office Bookshelf", "Filing Cabinet", "-" },
            Center = new string[0],
            Features = new[] { "Office Safe", "Water Cooler", "Whiskey Cart", "Hat Stand" },
            Floor = new string[0], Counter = new string[0], Tables = new string[0][], Shelves = new string[0][] };

        /// <summary>
        /// Back, WallRun and Features are the same arrays as in DetectiveLayout, not copies, so
        /// this field has to stay below DetectiveLayout to avoid reading null.
        /// </summary>
        private static readonly Plugin.ShopLayout RivalLayout = new Plugin.ShopLayout {
            PlaceId = "NewLifeRivalAgency", Aisles = true, Desk = false, Plants = true,
            KeepGameFurniture = true,
            Back = DetectiveLayout.Back, WallRun = DetectiveLayout.WallRun, Center = new string[0], Features = DetectiveLayout.Features,
            Floor = new string[0], Counter = new string[0], Tables = new string[0][], Shelves = new string[0][],
        };
        /// <summary>
        /// Two titles only; the other PlaceSpec members keep their default values.
        /// </summary>
        private static readonly Plugin.PlaceSpec RivalTitles = new Plugin.PlaceSpec { SeniorTitle = "Senior Investigator", StaffTitle = "Private Investigator" };

        /// <summary>
        /// Substring matches: "Storeroom" hits store, "Breakroom" hits break, "Hallway" hits hall.
        /// Unlike NotPlaceRoom, it adds stock, utility and backroom.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex NotOfficeRoom = new System.Text.RegularExpressions.Regex(
            "store|stock|cupboard|utility|bath|toilet|washroom|kitchen|break|backroom|back room|stair|hall|corridor|lift|null", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        #endregion

        #region [22] ===== FISH =====

        /// <summary>
        /// The four sets of fish ids split all 50 AllFish ids with no overlap: 13 here, 16 sinkers,
        /// 8 floaters and 13 calm. A new fish added to only one of them keeps that split. The sets
        /// use the default case-sensitive comparer, so ids have to match AllFish exactly.
        /// </summary>
        private static readonly HashSet<string> DartFish = new HashSet<string>{ "mackerel", "sea_bass", "brown_trout", "rainbow_trout",
            "pike", "zander", "grayling", "bonito", "salmon", "bluefin_tuna", "swordfish", "mahi_mahi", "golden_koi" };
        /// <summary>
        /// Sixteen ids; these include all three fish with water 'b' except salmon, plus the sea
        /// flatfish.
        /// </summary>
        private static readonly HashSet<string> SinkerFish = new HashSet<string>{ "flounder", "plaice", "cod", "catfish", "european_eel",
            "halibut", "turbot", "monkfish", "sturgeon", "grouper", "wolffish", "gurnard", "john_dory", "tench", "coelacanth", "golden_sturgeon" };
        /// <summary>
        /// Eight ids, all tier 0 except red_mullet, which is tier 1.
        /// </summary>
        private static readonly HashSet<string> FloaterFish = new HashSet<string>{ "herring", "sardine", "anchovy", "sprat", "bleak", "rudd",
            "smelt", "red_mullet" };
        /// <summary>
        /// Thirteen ids, mixing fresh and sea fish from tiers 0 to 2.
        /// </summary>
        private static readonly HashSet<string> CalmFish = new HashSet<string>{ "bream", "common_carp", "roach", "perch", "bluegill", "gudgeon", "dace",
            "whiting", "pollock", "haddock", "chub", "lionfish", "red_snapper" };

        // id, name, tier (0 common .. 3 legendary), length (m), weight range (kg), base XP,
        // water ('s' sea, 'f' fresh, 'b' both)
        internal static readonly Fish[] AllFish = {
            new Fish("herring", "Herring", 0, 0.3f, 0.1f, 0.4f, 8, 's'), new Fish("sardine", "Sardine", 0, 0.2f, 0.05f, 0.15f, 6, 's'),
            new Fish("anchovy", "Anchovy", 0, 0.15f, 0.02f, 0.06f, 5, 's'), new Fish("mackerel", "Mackerel", 0, 0.4f, 0.3f, 1f, 12, 's'),
            new Fish("sprat", "Sprat", 0, 0.14f, 0.02f, 0.05f, 5, 's'), new Fish("smelt", "Smelt", 0, 0.2f, 0.05f, 0.12f, 6, 'b'),
            new Fish("roach", "Roach", 0, 0.25f, 0.1f, 0.6f, 7, 'f'), new Fish("perch", "Perch", 0, 0.3f, 0.2f, 1.2f, 10, 'f'),
            new Fish("bluegill", "Bluegill", 0, 0.2f, 0.1f, 0.5f, 8, 'f'), new Fish("bream", "Bream", 0, 0.4f, 0.5f, 3f, 10, 'f'),
            new Fish("rudd", "Rudd", 0, 0.25f, 0.1f, 0.8f, 8, 'f'), new Fish("gudgeon", "Gudgeon", 0, 0.14f, 0.03f, 0.08f, 5, 'f'),
            new Fish("bleak", "Bleak", 0, 0.15f, 0.02f, 0.06f, 4, 'f'), new Fish("dace", "Dace", 0, 0.22f, 0.1f, 0.4f, 6, 'f'),
            new Fish("whiting", "Whiting", 0, 0.35f, 0.2f, 1f, 9, 's'), new Fish("flounder", "Flounder", 0, 0.35f, 0.3f, 1.5f, 12, 's'),
            new Fish("plaice", "Plaice", 0, 0.4f, 0.4f, 2f, 14, 's'), new Fish("pollock", "Pollock", 0, 0.6f, 1f, 4f, 16, 's'),
            new Fish("cod", "Cod", 1, 0.8f, 2f, 12f, 35, 's'), new Fish("haddock", "Haddock", 1, 0.6f, 1f, 4f, 30, 's'),
            new Fish("sea_bass", "Sea Bass", 1, 0.6f, 1f, 6f, 45, 's'), new Fish("brown_trout", "Brown Trout", 1, 0.5f, 0.5f, 4f, 35, 'f'),
            new Fish("rainbow_trout", "Rainbow Trout", 1, 0.5f, 0.5f, 4f, 35, 'f'), new Fish("common_carp", "Common Carp", 1, 0.7f, 2f, 15f, 30, 'f'),
            new Fish("tench", "Tench", 1, 0.45f, 1f, 5f, 28, 'f'), new Fish("chub", "Chub", 1, 0.5f, 1f, 4f, 25, 'f'),
            new Fish("grayling", "Grayling", 1, 0.4f, 0.5f, 2f, 32, 'f'), new Fish("zander", "Zander", 1, 0.7f, 2f, 10f, 45, 'f'),
            new Fish("pike", "Pike", 1, 0.9f, 3f, 15f, 50, 'f'), new Fish("catfish", "Catfish", 1, 1f, 4f, 25f, 48, 'f'),
            new Fish("european_eel", "European Eel", 1, 0.8f, 0.5f, 3f, 40, 'b'), new Fish("red_mullet", "Red Mullet", 1, 0.3f, 0.2f, 1f, 38, 's'),
            new Fish("gurnard", "Gurnard", 1, 0.4f, 0.3f, 1.5f, 30, 's'), new Fish("bonito", "Bonito", 1, 0.6f, 2f, 6f, 42, 's'),
            new Fish("john_dory", "John Dory", 1, 0.45f, 1f, 3f, 55, 's'), new Fish("salmon", "Salmon", 2, 0.9f, 3f, 20f, 120, 'b'),
            new Fish("halibut", "Halibut", 2, 1.5f, 10f, 80f, 180, 's'), new Fish("turbot", "Turbot", 2, 0.7f, 3f, 15f, 160, 's'),
            new Fish("monkfish", "Monkfish", 2, 0.9f, 5f, 30f, 140, 's'), new Fish("sturgeon", "Sturgeon", 2, 1.6f, 15f, 80f, 200, 'b'),
            new Fish("bluefin_tuna", "Bluefin Tuna", 2, 2f, 60f, 300f, 240, 's'), new Fish("swordfish", "Swordfish", 2, 2.5f, 50f, 200f, 220, 's'),
            new Fish("red_snapper", "Red Snapper", 2, 0.6f, 2f, 10f, 110, 's'), new Fish("grouper", "Grouper", 2, 1f, 5f, 40f, 130, 's'),
            new Fish("wolffish", "Wolffish", 2, 1f, 3f, 15f, 100, 's'), new Fish("lionfish", "Lionfish", 2, 0.35f, 0.5f, 1.5f, 150, 's'),
            new Fish("mahi_mahi", "Mahi-Mahi", 2, 1f, 7f, 25f, 170, 's'), new Fish("golden_koi", "Golden Koi", 3, 0.6f, 2f, 8f, 500, 'f'),
            new Fish("coelacanth", "Coelacanth", 3, 1.8f, 40f, 90f, 900, 's'), new Fish("golden_sturgeon", "Golden Sturgeon", 3, 1.8f, 20f, 90f, 700, 'b'),
        };
        /// <summary>
        /// Indexes 0 to 3 line up with the tier values in AllFish, and every fish there has a tier
        /// in that range. There are 18 common, 17 uncommon, 12 rare and 3 legendary fish, 50 in
        /// all.
        /// </summary>
        private static readonly string[] TierNames = { "common", "uncommon", "rare", "legendary" };

        #endregion

        // --- gun detection (by item name) ---
        private static readonly System.Text.RegularExpressions.Regex GunName = new System.Text.RegularExpressions.Regex(
            "pistol|revolver|handgun|rifle|shotgun|firearm|sniper|magnum|derringer|luger|colt|smg|tommy|^gun|gun$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// Many of these words also match GunName above. "Nail gun" hits GunName through gun$ and
        /// this pattern through nail, and "Gunk" hits both ^gun and gunk. Both patterns ignore case
        /// and match substrings.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex NotAGun = new System.Text.RegularExpressions.Regex(
            "stun|nail|glue|water|toy|staple|spray|paint|soldering|holster|case|box|ammo|bullet|shell|cartridge|magazine|gunk|silencer|suppressor|scope|prop|attachment|barrel|diary|exit|wound|note|certificate|competition|sentry|taunt|card|photo",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Lowercase words; "bar" and "stack" also appear inside many longer names.
        /// </summary>
        private static readonly string[] MovingParts = { "slats", "pedals", "flywheel", "stack", "bar", "curl", "sled", "swing", "levers" };
        /// <summary>
        /// Substring matching ignoring case, so "Lemonade" and "SodaCan" both match. "Soda machine"
        /// matches too, but NotADrink below catches it through machine.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex DrinkWords = new System.Text.RegularExpressions.Regex(
            "kola|cola|soda|pop|fizz|lemonade|juice",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// "ad$" matches only at the end of a name, so "Soda Ad" is caught while "Soda Adventure"
        /// is not caught by that alternative.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex NotADrink = new System.Text.RegularExpressions.Regex(
            "machine|vend|sodapi|sign|poster|cooler|crate|box|shelf|stand|ad$|menu|matchbook|match|flyer|leaflet|wrapper|label|card|crushed|empty|poison|chemical|sweepstake",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        internal static string DrinkBaseInfo = "";

        /// <summary>
        /// One shared empty HobbyState, the same object for every holder.
        /// </summary>
        private static readonly HobbyState NoHobbies = new HobbyState();

        /// <summary>
        /// Starts empty; readonly fixes only the list reference.
        /// </summary>
        private static readonly List<JobDef> Jobs = new List<JobDef>();

        /// <summary>
        /// Splits at a lowercase letter or digit followed by a capital, before the last capital of
        /// an acronym that is followed by a lowercase letter, and at any run of other characters.
        /// "HRAdministrator" gives HR and Administrator, "guinea_pig_cage" gives guinea, pig and
        /// cage, and "R&amp;DManager" gives R, D and Manager. It has no IgnoreCase, because the
        /// case changes are the split points.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex WordSplit = new System.Text.RegularExpressions.Regex(@"(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])|[^A-Za-z0-9]+");
        /// <summary>
        /// Maps a string to a string array, the shape Regex.Split returns, with case-sensitive
        /// keys.
        /// </summary>
        private static readonly Dictionary<string, string[]> WordCache = new Dictionary<string, string[]>();

        /// <summary>
        /// Mutable and false at start; nothing in this file changes it.
        /// </summary>
        internal static bool HireRealJob = false;

        /// <summary>
        /// One shared empty MarriageState instance.
        /// </summary>
        private static readonly MarriageState NoMarriage = new MarriageState();

        #region ===== OFFICES =====

        /// <summary>
        /// One more id starting at -1, separate from the business ids.
        /// </summary>
        internal static int OwnedOfficeId = -1;
        /// <summary>
        /// Lowercase words, some joined with no space ("forsale", "realestate"); "sale" is also
        /// contained in "forsale".
        /// </summary>
        private static readonly string[] SaleBoardWords = { "sale", "forsale", "estate", "realestate", "property", "letting", "listing" };
        /// <summary>
        /// Substring matches ignoring case, so "Parking" hits park and "Landing" hits landing.
        /// Besides "^$", it has no other anchors, so any of these words anywhere in a name matches.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex NotAUnit = new System.Text.RegularExpressions.Regex(
            "^$|outside|power|yard|roof|atrium|lobby|hallway|corridor|stair|landing|lift|elevator|street|alley|backroom|toilet|bathroom|vent|basement|park|plaza|garden|courtyard|janitor|boiler|utility|maintenance|cleaning|storage|closet|reception|path|walkway|square|playground|pier|dock|bridge",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// Words such as "unit" and "store" also match inside longer names, e.g. "Bookstore".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex OfficeLike = new System.Text.RegularExpressions.Regex(
            "office|emptyden|vacant|shop|retail|commercial|unit|business|studio|store|workshop|suite|agency|firm|company",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        private static float _staffedAt = -999f;
        /// <summary>
        /// Anchored at both ends: "Office", "SmallOffice", "CorporateOffice" and "Laboratory"
        /// match, while "IndustrialOffice" (listed in UnitKinds) and "OfficeLobby" do not.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex OfficeType = new System.Text.RegularExpressions.Regex(
            "^(Highrise|Medium|Small|Corporate)?Office$|^Laboratory$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// Begins with the same eleven alternatives as NoBurglary but drops Park, Path and Yard and
        /// adds eating and drinking places. Matching is by substring ignoring case, so "Bar" also
        /// catches "Barbershop", and both "Cafe" and "Café" are listed.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex NeverClose = new System.Text.RegularExpressions.Regex(
            "Enforcer|Hospital|CityHall|ControlRoom|Lobby|Canteen|IndustrialPlant|Ballroom|Church|Bar|Pub|Tavern|Club|Restaurant|Diner|Eatery|Cafe|Café|Fast ?Food|Burger|Pizza|Noodle|Sushi|Chinese|Italian|Food",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// An internal mutable int that starts at 25, so other types in the assembly can read and
        /// change it.
        /// </summary>
        internal static int _officePricePercent = 25;
        /// <summary>
        /// Pairs of an item key and a label; the second key is the first with "-l" added.
        /// </summary>
        private static readonly (string, string)[] CamBases = { ("hidden-camera", "Tracker"), ("hidden-camera-l", "Lighter") };
        /// <summary>
        /// Pairs of a type name and a label. Of the three names, only "MediumOffice" and
        /// "HighriseOffice" match OfficeType.
        /// </summary>
        private static readonly (string, string)[] UnitKinds = { ("MediumOffice", "Office"), ("HighriseOffice", "Highrise office"), ("IndustrialOffice", "Industrial office") };
        private static int _shortcutClickFrame = -10;
        /// <summary>
        /// Shares "companyroster" and "roster" with BuyOnWords. "employee" is a substring of
        /// "employeephoto".
        /// </summary>
        private static readonly string[] StaffBoardWords = { "companyroster", "roster", "employeephoto", "employee" };
        /// <summary>
        /// Index 0 is an empty entry, so the three named roles sit at indexes 1 to 3.
        /// </summary>
        private static readonly string[] Roles = { "", "secretary", "assistant", "guard" };
        /// <summary>
        /// "accessor" is a prefix that covers both "accessory" and "accessories"; "hat" also occurs
        /// inside longer words.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ClothesWords = new System.Text.RegularExpressions.Regex(
            "outfit|cloth|wear|uniform|jacket|coat|shirt|trouser|shoe|hat|costume|accessor",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// A set of ints, so adding the same id twice keeps a single entry.
        /// </summary>
        internal static readonly HashSet<int> PerkAddressIds = new HashSet<int>();
        /// <summary>
        /// Uses the default case-sensitive comparer with all-lowercase keys, so "retailowner" is
        /// found but "RetailOwner" is not. Most keys are top rungs of Ladder, such as
        /// enforcercaptain, companydirector and sitemanager, but "selfemployedlandlord" appears
        /// nowhere in Ladder. The four values are badge, files, keys and landlord.
        /// </summary>
        private static readonly Dictionary<string, string> PerkKinds = new Dictionary<string, string> {
            ["enforcer"] = "badge", ["enforcercaptain"] = "badge", ["hradministrator"] = "files", ["headofhr"] = "files",
            ["officemanager"] = "keys", ["companydirector"] = "keys", ["sitemanager"] = "keys", ["floormanager"] = "keys",
            ["elgenclinicmanager"] = "keys", ["retailowner"] = "keys", ["gamblingdenowner"] = "keys", ["selfemployedlandlord"] = "landlord",
        };

        #endregion

        #region [14] ===== ANIMALS =====

        /// <summary>
        /// Flags mark which species each trick suits: sit is for both, paw, roll and speak for dogs
        /// only, and highfive and spin for cats only, so dogs have four tricks and cats three.
        /// </summary>
        private static readonly (string Id, string Name, bool Dog, bool Cat)[] Tricks = {
            ("sit", "Sit", true, true), ("paw", "Give paw", true, false), ("roll", "Roll over", true, false),
            ("speak", "Speak", true, false), ("highfive", "High five", false, true), ("spin", "Spin", false, true) };
        /// <summary>
        /// Six lines; LikesCat below has four and ScaredOfDogs three.
        /// </summary>
        private static readonly string[] LikesDog = { "What a cute dog!", "Aww, look at you!", "Can I pet him? Good dog!", "What a good boy.", "Hey there, buddy!", "Your dog is adorable." };
        private static readonly string[] LikesCat = { "A cat on a lead? Cute!", "Aww, what a pretty cat.", "Here, kitty kitty!", "Your cat follows you around? Amazing." };
        private static readonly string[] ScaredOfDogs = { "Keep that dog away from me!", "Does it bite? Please hold it back.", "I'm not a dog person…" };
        private static readonly string[] InteractActions = { "Primary", "Secondary", "Alternative" };
        /// <summary>
        /// Eight coat looks, each beginning with "cat_".
        /// </summary>
        private static readonly string[] CatCoats = { "cat_grey_tabby", "cat_orange", "cat_black", "cat_white", "cat_tuxedo", "cat_calico", "cat_siamese", "cat_grey" };
        /// <summary>
        /// Eight breeds, each with its own scale factor, running from 0.6 (pug) to 1.15 (lab and
        /// golden).
        /// </summary>
        private static readonly (string Look, float Scale)[] DogBreeds = { ("dog_beagle", 0.85f), ("dog_lab", 1.15f), ("dog_golden", 1.15f), ("dog_dalmatian", 1.1f),
            ("dog_husky", 1.1f), ("dog_dachshund", 0.8f), ("dog_poodle", 0.9f), ("dog_pug", 0.6f) };
        /// <summary>
        /// The colours use Unity's three-argument Color constructor, so each channel lies between 0
        /// and 1 and alpha is 1. Keys are lowercase and unique.
        /// </summary>
        internal static readonly (string Key, Color Colour)[] CollarColours = {
            ("red", new Color(0.78f, 0.12f, 0.14f)), ("blue", new Color(0.16f, 0.36f, 0.85f)), ("green", new Color(0.18f, 0.62f, 0.25f)),
            ("yellow", new Color(0.92f, 0.78f, 0.15f)), ("pink", new Color(0.92f, 0.45f, 0.65f)), ("purple", new Color(0.52f, 0.25f, 0.75f)),
            ("orange", new Color(0.95f, 0.5f, 0.12f)), ("black", new Color(0.1f, 0.1f, 0.12f)) };

        /// <summary>
        /// The name pools overlap. Kiwi, Pip and Sunny are in both SmallNames and BirdNames, Noodle
        /// in both CatNames and ColdNames, and Ziggy in both DogNames and ColdNames.
        /// </summary>
        private static readonly string[] CatNames = { "Whiskers", "Shadow", "Luna", "Mittens", "Smokey", "Tiger", "Pepper", "Oliver", "Cleo", "Felix", "Jasper", "Misty", "Ginger", "Socks", "Noodle", "Biscuit" };
        private static readonly string[] DogNames = { "Rex", "Buddy", "Max", "Bella", "Rocky", "Daisy", "Duke", "Bruno", "Rusty", "Lady", "Scout", "Bear", "Ziggy", "Penny", "Hank", "Coco" };
        private static readonly string[] SmallNames = { "Nibbles", "Peanut", "Squeak", "Button", "Pip", "Hazel", "Clover", "Mochi", "Pebble", "Sunny", "Kiwi", "Sprout", "Fudge", "Toffee" };
        private static readonly string[] BirdNames = { "Polly", "Kiwi", "Tweety", "Mango", "Sky", "Pip", "Rio", "Sunny", "Pickles", "Captain" };
        private static readonly string[] ColdNames = { "Bubbles", "Goldie", "Shelly", "Slinky", "Ziggy", "Fang", "Spike", "Noodle", "Monty", "Sheldon", "Finn", "Nemo" };
        /// <summary>
        /// These wild species come after the name arrays they point to. Moved above them, Names
        /// would read null.
        /// </summary>
        private static readonly Species Gull = new Species { Id = "seagull", Model = "seagull", Size = 0.5f, Roams = true, Speed = 0.4f, Names = BirdNames };
        private static readonly Species Bat = new Species { Id = "bat", Model = "bat", Size = 0.22f, Roams = true, Speed = 3f, Names = BirdNames };
        private static readonly Species Chicken = new Species { Id = "chicken", Model = "chicken_white", Size = 0.42f, Roams = true, Speed = 0.35f, Names = BirdNames };
        private static readonly Species Roach = new Species { Id = "cockroach", Model = "cockroach", Size = 0.05f, Roams = true, Speed = 0.9f, Names = SmallNames };
        private static readonly Species Mouse = new Species { Id = "mouse", Model = "mouse", Size = 0.12f, Roams = true, Speed = 1.3f, Names = SmallNames };
        /// <summary>
        /// Substring matches ignoring case: "Storefront" hits front, "Seaside" hits sea, and
        /// harbo(u)?r accepts both spellings.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex WaterWords = new System.Text.RegularExpressions.Regex(
            "harbo(u)?r|dock|pier|port|wharf|canal|beach|bay|marina|quay|water|river|shore|coast|sea|front",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// "roof" also covers "Rooftop" and "courtyard" also contains "yard".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex YardWords = new System.Text.RegularExpressions.Regex(
            "yard|garden|roof|allotment|courtyard|farm|terrace",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        private static readonly Species Crow = new Species { Id = "crow", Model = "crow", Size = 0.42f, Roams = true, Speed = 0.45f, Names = BirdNames };
        private static readonly Species Rat = new Species { Id = "rat", Model = "rat", Size = 0.3f, Roams = true, Speed = 1.7f, Names = SmallNames };
        private static readonly Species Moth = new Species { Id = "moth", Model = "moth", Size = 0.07f, Roams = true, Speed = 1f, Names = SmallNames };
        private static readonly Species Owl = new Species { Id = "owl", Model = "owl", Size = 0.42f, Roams = true, Speed = 0.3f, Names = BirdNames };
        /// <summary>
        /// Pigeon and crow perches hold the same four words in the same order, but as separate
        /// arrays; the gull list leaves out "tree".
        /// </summary>
        private static readonly string[] PigeonPerches = { "roof", "lamp", "tree", "tower" };
        private static readonly string[] CrowPerches = { "roof", "lamp", "tree", "tower" };
        private static readonly string[] GullPerches = { "roof", "lamp", "tower" };
        private static readonly string[] OwlPerches = { "tree", "tower", "roof", "lamp" };
        /// <summary>
        /// Fourteen species; cat, dog and tortoise roam, and the rest each have Home, HomeSize and
        /// Rest. The Home strings are the shelter furniture names in lowercase with underscores
        /// ("Budgie Cage" becomes budgie_cage). The Weight values add up to 105, with the cat's 30
        /// the largest. Two ids, "guinea pig" and "tropical fish", contain a space, while their
        /// Model values do not.
        /// </summary>
        private static readonly Species[] AllSpecies = {
            new Species { Id = "cat", Model = "cat", Size = 0.42f, Roams = true, Weight = 30, Speed = 0.7f, Names = CatNames },
            new Species { Id = "dog", Model = "dog", Size = 0.8f, Roams = true, Weight = 24, Speed = 0.9f, Names = DogNames },
            new Species { Id = "budgie", Model = "budgie", Size = 0.16f, Home = "budgie_cage", HomeSize = 1f, Rest = "perch", Weight = 7, Names = BirdNames },
            new Species { Id = "parrot", Model = "parrot", Size = 0.38f, Home = "parrot_cage", HomeSize = 1.8f, Rest = "perch", Weight = 3, Names = BirdNames },
            new Species { Id = "goldfish", Model = "goldfish", Size = 0.07f, Home = "goldfish_tank", HomeSize = 1f, Rest = "water", Weight = 10, Speed = 0.06f, Names = ColdNames },
            new Species { Id = "hamster", Model = "hamster", Size = 0.12f, Home = "hamster_cage", HomeSize = 1f, Rest = "floor", Weight = 6, Speed = 0.08f, Names = SmallNames },
            new Species { Id = "guinea pig", Model = "guinea_pig", Size = 0.24f, Home = "guinea_pig_cage", HomeSize = 1.4f, Rest = "floor", Weight = 5, Speed = 0.08f, Names = SmallNames },
            new Species { Id = "rabbit", Model = "rabbit", Size = 0.38f, Home = "rabbit_hutch", HomeSize = 2f, Rest = "floor", Weight = 5, Speed = 0.1f, Names = SmallNames },
            new Species { Id = "ferret", Model = "ferret", Size = 0.4f, Home = "ferret_cage", HomeSize = 1.6f, Rest = "base", Weight = 3, Speed = 0.1f, Names = SmallNames },
            new Species { Id = "turtle", Model = "turtle", Size = 0.2f, Home = "turtle_tank", HomeSize = 1.4f, Rest = "island", Weight = 3, Speed = 0.02f, Names = ColdNames },
            new Species { Id = "lizard", Model = "lizard", Size = 0.28f, Home = "lizard_terrarium", HomeSize = 1.4f, Rest = "substrate", Weight = 2, Speed = 0.05f, Names = ColdNames },
            new Species { Id = "snake", Model = "snake", Size = 0.4f, Home = "snake_enclosure", HomeSize = 1.8f, Rest = "substrate", Weight = 1, Speed = 0.02f, Names = ColdNames },
            new Species { Id = "tortoise", Model = "tortoise", Size = 0.32f, Roams = true, Weight = 2, Speed = 0.06f, Names = ColdNames },
            new Species { Id = "tropical fish", Model = "fish_neon", Size = 0.07f, Home = "aquarium", HomeSize = 1.8f, Rest = "water", Weight = 4, Speed = 0.08f, Names = ColdNames },
        };
        /// <summary>
        /// Like the wild species above, Raccoon and Pigeon are not in AllSpecies.
        /// </summary>
        private static readonly Species Raccoon = new Species { Id = "raccoon", Model = "raccoon", Size = 0.7f, Roams = true, Speed = 0.8f, Names = ColdNames };
        private static readonly Species Pigeon = new Species { Id = "pigeon", Model = "pigeon", Size = 0.3f, Roams = true, Speed = 0.35f, Names = BirdNames };
        /// <summary>
        /// Case-sensitive. A capital "Bin" or "Bins" needs a non-letter or lowercase letter (or the
        /// start) before it and a non-lowercase character (or the end) after it. A lowercase "bin"
        /// or "bins" needs a non-lowercase character or an edge on both sides. So "TrashBin" and
        /// "bin_01" match, while "Cabinet", "Robin" and "Binoculars" do not.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex BinWord = new System.Text.RegularExpressions.Regex(
            "(^|[^A-Za-z]|[a-z])Bins?([^a-z]|$)|(^|[^a-z])bins?($|[^a-z])");
        /// <summary>
        /// Substring matches ignoring case, so "Parking" and "Pathway" also match.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex OutdoorKinds = new System.Text.RegularExpressions.Regex(
            "Park|Path|Yard|Frontage|Garden|Alley|Plaza|Square",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        #endregion

        /// <summary>
        /// Eleven type names, each matched exactly as written.
        /// </summary>
        private static readonly string[] PlaceTypeNames = { "AddressPreset", "CompanyPreset", "RoomConfiguration", "RoomTypePreset", "RoomClassPreset",
            "RoomTypeFilter", "FurnitureCluster", "FurnitureClass", "OccupationPreset", "BuildingPreset", "AddressLayoutPreset" };
        /// <summary>
        /// An int set; adding an id that is already there changes nothing.
        /// </summary>
        internal static readonly HashSet<int> PlaceAddressIds = new HashSet<int>();
        /// <summary>
        /// "harbo" stands for both harbour and harbor, and "port" also matches inside longer names.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex PlaceWaterWords = new System.Text.RegularExpressions.Regex(
            "pier|dock|harbo|coast|wharf|quay|marina|canal|boardwalk|jetty|waterfront|beach|port",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Back holds two "Changing Booth" entries, and Center repeats "Clothes Rack" three times.
        /// </summary>
        private static readonly ShopLayout ClothingLayout = new ShopLayout {
            PlaceId = "NewLifeClothingStore", Aisles = true, Plants = true,
            Back = new[] { "Changing Booth", "Changing Booth" },
            WallRun = new[] { "Clothing Wall", "Clothing Wall", "Shoe Shelf", "Clothing Wall", "Long Mirror" },
            Center = new[] { "Clothes Rack", "Folding Table", "Clothes Rack", "Mannequin", "Clothes Rack", "Folding Table" },
            Features = new[] { "Mannequin", "Hat Stand" },
            Floor = new string[0], Counter = new string[0], Tables = new string[0][], Shelves = new string[0][] };

        /// <summary>
        /// The only layout here with RowsAcross, and Center names just "Church Pew". Like
        /// DetectiveLayout, its WallRun alternates names with "-".
        /// </summary>
        private static readonly ShopLayout ChurchLayout = new ShopLayout {
            PlaceId = "NewLifeChurch", Aisles = true, RowsAcross = true, Desk = false, Plants = false,
            Back = new[] { "Altar", "Pulpit", "Lectern" },
            WallRun = new[] { "Stained Glass Window", "-", "Candle Stand", "-", "Stained Glass Window", "-", "Hymn Board", "-" },
            Center = new[] { "Church Pew" },
            Features = new[] { "Baptismal Font", "Confessional", "Church Organ", "Candle Stand" },
            Floor = new string[0], Counter = new string[0], Tables = new string[0][], Shelves = new string[0][] };

        /// <summary>
        /// harbou?r takes both spellings, and sea ?wall takes "seawall" and "sea wall".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex WaterObject = new System.Text.RegularExpressions.Regex(
            @"coastal|coastline|pier|harbou?r|dock|jetty|wharf|quay|seawall|sea ?wall",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// A case-sensitive set, so two keys differing only in case are kept as two entries.
        /// </summary>
        private static readonly HashSet<string> _stockedPlaces = new HashSet<string>();

        /// <summary>
        /// Three separate mutable ids declared together, each starting at -1.
        /// </summary>
        internal static int OwnHomeId = -1, OwnWorkId = -1, OwnCompanyId = -1;

        // 0 = Monday .. 6 = Sunday
        private static readonly string[] WeekdayNames = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };

        /// <summary>
        /// One shared empty RomanceState instance.
        /// </summary>
        private static readonly RomanceState NoRomance = new RomanceState();

        /// <summary>
        /// Eleven lowercase words; "cabinet" and "shelf" also appear in NotLostWords.
        /// </summary>
        private static readonly string[] StashSpots = { "drawer", "cabinet", "wardrobe", "cupboard", "bed", "sofa", "desk", "shelf", "box", "safe", "dresser" };

        #region [45] ===== THE ANIMAL SHELTER =====

        /// <summary>
        /// Another id starting at -1, separate from PlaceAddressIds.
        /// </summary>
        internal static int ShelterAddressId = -1;

        /// <summary>
        /// Eighteen names with repeats: three Dog House, two Cat Tower, three Pet Bed and two
        /// Scratching Post.
        /// </summary>
        private static readonly string[] ShelterFloorLayout = { "Dog House", "Cat Tower", "Dog House",
            "Rabbit Hutch", "Aquarium", "Parrot Cage",
            "Cat Tower", "Dog House", "Guinea Pig Cage",
            "Ferret Cage", "Turtle Tank", "Lizard Terrarium", "Snake Enclosure",
            "Pet Bed", "Pet Bed", "Scratching Post", "Pet Bed", "Scratching Post" };
        private static readonly string[] ShelterCounterItems = { "Pet Food Bowl", "Pet Toys" };
        /// <summary>
        /// Three rows of two names each; ShelterShelfItems below has rows of three, three and two.
        /// </summary>
        private static readonly string[][] ShelterTableItems = { new[] { "Hamster Cage", "Pet Food Bowl" }, new[] { "Budgie Cage", "Pet Toys" }, new[] { "Goldfish Tank", "Pet Water Bottle" } };
        private static readonly string[][] ShelterShelfItems = { new[] { "Pet Food Bowl", "Pet Food Bowl", "Pet Water Bottle" }, new[] { "Pet Toys", "Pet Toys", "Pet Food Bowl" },
            new[] { "Pet Water Bottle", "Pet Toys" } };
        /// <summary>
        /// Counter is the same array as ShelterCounterItems, so that field has to stay above this
        /// one. Tables and Shelves are left empty here.
        /// </summary>
        private static readonly ShopLayout ShelterLayout = new ShopLayout {
            PlaceId = "NewLifeAnimalShelter", Aisles = true, Plants = true,
            WallRun = new[] { "Small Animal Habitat", "Bird Aviary", "Fish Tank Wall", "Terrarium Wall", "Pet Food Shelf", "Leash Wall",
                "Small Animal Habitat", "Fish Tank Wall", "Pet Food Shelf", "Bird Aviary", "Terrarium Wall", "Small Animal Habitat" },
            Center = new[] { "Guinea Pig Run", "Pet Food Aisle", "Treat Baskets", "Pet Food Aisle", "Pet Bed Display", "Guinea Pig Run",
                "Pet Toy Stand", "Pet Food Aisle" },
            Features = new[] { "Cat Tower", "Dog House" },
            Floor = new[] { "Dog House", "Cat Tower", "Dog House", "Rabbit Hutch", "Scratching Post", "Pet Bed" },
            Counter = ShelterCounterItems, Tables = new string[0][], Shelves = new string[0][] };

        #endregion

        #region [30] ===== PATCHING: generic =====

        /// <summary>
        /// Substring matches ignoring case, so "WallClock" hits clock and "Noticeboard" hits both
        /// notice and board. Short words such as "sign" and "rail" also match inside longer names.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex KeepFurniture = new System.Text.RegularExpressions.Regex(
            "light|lamp|switch|door|window|breaker|radiator|heater|alarm|camera|sentry|vent|pipe|static|sprinkler|clock|sign|blind|curtain|fuse|meter|stair|rail|column|pillar|beam|toilet|sink|urinal|basin|shower|mirror|roster|rota|notice|board|schedule|timetable",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// Each kind has exact preset names, a pattern for looser names and a pattern for names
        /// that match but should not count. Keys are lowercase and compared case-sensitively.
        /// </summary>
        private static readonly Dictionary<string, (string[] ExactNames, System.Text.RegularExpressions.Regex NameRx, System.Text.RegularExpressions.Regex Conflict)> ShopKinds = new Dictionary<string, (string[], System.Text.RegularExpressions.Regex, System.Text.RegularExpressions.Regex)>
        {
            // "KitchenCounter" and "BarCounter" match the counter pattern and also its conflict
            // pattern. In the shelf entry, shel(f|v) covers both "Shelf" and "Shelving", and
            // "Bookshelf" hits the conflict through book. In the plant entry, "PowerPlant" hits
            // the conflict through power.
            ["counter"] = (new[] { "DisplayCounter", "ShopCounter", "RetailCounter", "Counter", "FrontDesk", "ReceptionDesk" },
                new System.Text.RegularExpressions.Regex("counter|front ?desk", System.Text.RegularExpressions.RegexOptions.IgnoreCase),
                new System.Text.RegularExpressions.Regex("kitchen|bar|diner|supermarket|breakfast|cooker", System.Text.RegularExpressions.RegexOptions.IgnoreCase)),
            ["shelf"] = (new[] { "ShelvingUnit", "StorageShelf", "ShopShelf", "RetailShelf", "DisplayCabinet", "Shelf" },
                new System.Text.RegularExpressions.Regex("shel(f|v)|display ?cabinet", System.Text.RegularExpressions.RegexOptions.IgnoreCase),
                new System.Text.RegularExpressions.Regex("bar|window|book|diner|fridge|freezer|wall|isle|cupboard", System.Text.RegularExpressions.RegexOptions.IgnoreCase)),
            ["table"] = (new[] { "DisplayTable", "SideTable", "CoffeTable", "CoffeeTable", "CoffeTable2" },
                new System.Text.RegularExpressions.Regex("table", System.Text.RegularExpressions.RegexOptions.IgnoreCase),
                new System.Text.RegularExpressions.Regex("diner|booth|pool|picnic|telephone|bedside|kitchen|dining|operating|tennis|desk", System.Text.RegularExpressions.RegexOptions.IgnoreCase)),
            ["plant"] = (new[] { "PottedPlantCommercial", "PottedPlant", "HousePlant", "PlantPot" },
                new System.Text.RegularExpressions.Regex("plant", System.Text.RegularExpressions.RegexOptions.IgnoreCase),
                new System.Text.RegularExpressions.Regex("industrial|power|machine|bed", System.Text.RegularExpressions.RegexOptions.IgnoreCase)),
        };
        private static readonly Dictionary<string, FurniturePreset> _shopPiece = new Dictionary<string, FurniturePreset>();
        private static string _shopPicks = "";
        private static string _counterInfo = "";

        #endregion

        #region ===== GYM =====

        /// <summary>
        /// Seven skill ids; MachineSkills uses only strength, stamina, fitness and stealth.
        /// </summary>
        private static readonly string[] SkillIds = { "strength", "stamina", "fitness", "stealth", "lockpicking", "fishing", "music" };
        /// <summary>
        /// Each machine's points add up to exactly 3 (treadmill 2 + 1, leg_press 1 + 1 + 1). Every
        /// skill named here is in SkillIds. Keys are lowercase with underscores and compared
        /// case-sensitively.
        /// </summary>
        private static readonly Dictionary<string, (string, int)[]> MachineSkills = new Dictionary<string, (string, int)[]> {
            ["treadmill"] = new[] { ("stamina", 2), ("fitness", 1) },
            ["exercise_bike"] = new[] { ("stamina", 2), ("fitness", 1) },
            ["cross_trainer"] = new[] { ("stamina", 1), ("fitness", 2) },
            ["turf_track"] = new[] { ("stamina", 2), ("strength", 1) },
            ["weight_bench"] = new[] { ("strength", 2), ("fitness", 1) },
            ["dumbbell_rack"] = new[] { ("strength", 2), ("fitness", 1) },
            ["weight_station"] = new[] { ("strength", 2), ("fitness", 1) },
            ["leg_press"] = new[] { ("strength", 1), ("stamina", 1), ("fitness", 1) },
            ["punching_bag"] = new[] { ("strength", 2), ("stamina", 1) },
            ["yoga_mat"] = new[] { ("stealth", 2), ("fitness", 1) },
        };

        /// <summary>
        /// \w* does not cross spaces or dots, so "runSpeed", "sprintMaxSpeed" and "speedRun" match
        /// but "run.speed" does not.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex RunSpeedName = new System.Text.RegularExpressions.Regex(@"(run|sprint)\w*speed|speed\w*(run|sprint)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        private static readonly System.Text.RegularExpressions.Regex WalkSpeedName = new System.Text.RegularExpressions.Regex(@"walk\w*speed|speed\w*walk", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        private static readonly System.Text.RegularExpressions.Regex SneakSpeedName = new System.Text.RegularExpressions.Regex(@"(crouch|sneak|stealth)\w*speed|speed\w*(crouch|sneak|stealth)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// "^ai" matches only at the start, so "aiRunSpeed" is caught while "maidSpeed" is not
        /// caught by that alternative. "currentRunSpeed" matches RunSpeedName and this pattern.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex NotPlayerSpeed = new System.Text.RegularExpressions.Regex(@"current|citizen|npc|^ai|anim|enforcer|desired|target|actual|last", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        #endregion

        /// <summary>
        /// Five greetings; SocialMeetLines below has four.
        /// </summary>
        private static readonly string[] SocialGreetings = { "Hey! Good to see you.", "There you are!", "Come in, come in!", "Long time no see!", "So, how've you been?" };
        private static readonly string[] SocialMeetLines = { "Over here!", "Drinks are on me tonight.", "I needed this.", "You won't believe my week." };

        /// <summary>
        /// Case-sensitive, so "targetMode" and "alarm_mode" match while "TargetMode" and
        /// "alarmMode" do not.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex TargetMember = new System.Text.RegularExpressions.Regex(@"target|alarm.*mode|security.*mode", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// Case-sensitive, so "onlyIllegal" and "criminal" match while "OnlyIllegal" and "Trespass"
        /// do not.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex IntrudersValue = new System.Text.RegularExpressions.Regex(@"trespass|intruder|illegal|onlyIllegal|criminal", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// Seven titles.
        /// </summary>
        private static readonly string[] HelpTitles = {
            "Welcome to New Life", "Taking over a life", "Home and love", "The detective agency", "Your own business", "Pets and animals", "Keys and settings" };
    }
}
