/*
 * Helper methods and plain data classes for the Plugin partial class. The helpers test game
 * citizens and the multiplayer session, read public members through reflection, and step through a
 * grid of (x, z) direction tuples, with one cell mapped to three world units. Most helpers keep no
 * state of their own. AddItem is the exception: it writes every outfit it builds into _outfitDefs.
 * The nested classes are mutable holders for upgrades, places, shop layouts, pets, fish, guns and
 * speed hooks, and they carry their defaults in field initialisers.
 */
using SodApi;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    /// <summary>
    /// A negative NoteId makes this false without any lookup, so only notes with a non-negative id
    /// are checked against FindPhoto, and they count as gone when it returns null.
    /// </summary>
    private bool NoteGone(ClientCase c)
    {
        return c.NoteId >= 0 && FindPhoto(c.NoteId) == null;
    }

    /// <summary>
    /// The checks short-circuit from left to right, so a single-player session or a citizen with no
    /// native object returns false before PlayerOf is reached. Only a player who is not the local
    /// one counts as a co-op player.
    /// </summary>
    internal static bool IsCoopPlayer(ActionTarget t)
    {
        if (Sod.Session.IsMultiplayer && t.Citizen.Native != null && Sod.Session.IsPlayer(t.Citizen.Native))
        {
            return !Sod.Session.PlayerOf(t.Citizen.Native).IsLocal;
        }

        return false;
    }

    internal static string CoopKeyOf(ActionTarget t)
    {
        // Unlike IsCoopPlayer, this runs no multiplayer or null check before looking the player up.
        return KeyOf(Sod.Session.PlayerOf(t.Citizen.Native));
    }

    /// <summary>
    /// Matches on the type name, not the type, so any generic property type whose name starts with
    /// "List" (such as List`1) qualifies. Indexers and write-only properties are dropped. The
    /// result is a lazy LINQ query and is evaluated again on each enumeration.
    /// </summary>
    internal static IEnumerable<System.Reflection.PropertyInfo> ChooseLists(object m)
    {
        return m.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Where((System.Reflection.PropertyInfo p) =>
        {
            return p.CanRead && p.GetIndexParameters().Length == 0 && p.PropertyType.IsGenericType && p.PropertyType.Name.StartsWith("List");
        });
    }

    /// <summary>
    /// Gives "-" when the member is null, the name of a Unity object, and ToString for anything
    /// else. Any exception thrown while reading the member becomes "?" so the caller gets text in
    /// every case.
    /// </summary>
    internal static string MemberText(object o, string n)
    {
        try
        {
            object val = Native.Get(o, n);
            return (val == null) ? "-" : (val is UnityEngine.Object obj ? obj.name : val.ToString());
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>
    /// Outfits share the icon path "items/outfit_&lt;id&gt;.png", and their game item is registered
    /// as "outfit-&lt;id&gt;".
    /// </summary>
    private void AddItem(string id, LocalizedText name, LocalizedText text, int price, params string[] shoes)
    {
        OutfitDef def = new OutfitDef
        {
            Id = id,
            Name = name,
            Text = text,
            Price = price,
            Icon = "items/outfit_" + id + ".png",
            Shoes = shoes
        };
        try
        {
            // The item copies PetItemBase and takes a value range from price to price plus a fifth
            // of it, using integer division: 100 gives 100..120, and 7 gives 7..8.
            def.Item = Sod.Content.Item("outfit-" + id, name, delegate (ItemBuilder b)
            {
                b.Like(PetItemBase).Description(text).Value(price, price + price / 5).IconFile(def.Icon).ImageFile(def.Icon);
            });
        }
        catch (Exception ex)
        {
            // On failure the definition still goes into _outfitDefs, but its Item stays null, so
            // readers of the list must allow for that.
            base.Mod.Log.Warning("Outfits: item '" + id + "' failed: " + ex.Message);
        }

        _outfitDefs.Add(def);
    }

    /// <summary>
    /// Bundles the address with its Anchor spot and its HomePetOf result. Either of those can be
    /// absent, since both are nullable.
    /// </summary>
    private (NewAddress Home, Vector3? Spot, (Species Sp, string Name, float Size, string Tail, string Tag)? Pet) HomeAndPet(NewAddress x)
    {
        return (Home: x, Spot: Anchor(x), Pet: HomePetOf(x));
    }

    /// <summary>
    /// A dead or null citizen is rejected, and so is the one whose humanID equals L.Target.Id. A
    /// missing job or preset makes the name null, and that never equals "DebtCollector" under the
    /// case-insensitive compare.
    /// </summary>
    private bool CouldCollectDebt(Citizen c)
    {
        if (c != null && c.IsAlive() && c.humanID != L.Target.Id)
        {
            return string.Equals(((Human)c).job?.preset?.name, "DebtCollector", StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    /// <summary>
    /// Moves n cells along direction d. For example, k=(2,3), d=(1,0), n=2 gives (4,3).
    /// </summary>
    internal static (int X, int Z) StepCell((int, int) k, (int, int) d, int n = 1)
    {
        return (k.Item1 + d.Item1 * n, k.Item2 + d.Item2 * n);
    }

    /// <summary>
    /// Converts atan2(x, z) to degrees (57.29578 is 180/π) and snaps it to the nearest multiple of
    /// 90. Adding 360 before % 360 keeps the result non-negative. So (1,0) gives 90, (0,-1) gives
    /// 180, and (-1,0) gives -90+360 = 270. The zero vector (0,0) gives 0.
    /// </summary>
    internal static int Heading((int, int) d)
    {
        return (int)(Mathf.Round(Mathf.Atan2(d.Item1, d.Item2) * 57.29578f / 90f) * 90f + 360f) % 360;
    }

    /// <summary>
    /// One grid step is three world units on x and z, and y is left unchanged. Direction (1,0) from
    /// the origin lands at (3,0,0).
    /// </summary>
    internal static Vector3 StepPosition(Vector3 p, (int, int) d)
    {
        return p + new Vector3(d.Item1, 0f, d.Item2) * 3f;
    }

    /// <summary>
    /// Sort rank by name prefix: 0 for GameplayControls, 1 for FirstPersonController, 2 for
    /// everything else.
    /// </summary>
    private static int KindGroupRank(SpeedHook k)
    {
        if (!k.Name.StartsWith("GameplayControls"))
        {
            if (!k.Name.StartsWith("FirstPersonController"))
            {
                return 2;
            }

            return 1;
        }

        return 0;
    }

    private static void AddStaffPlaces(IEnumerable<int> people, IEnumerable<int> places, Dictionary<int, HashSet<int>> map)
    {
        // Negative places are filtered out once, before the loop. If none are left, the method
        // returns before touching map, so no empty sets are created.
        List<int> list = places.Where((int x) => x >= 0).ToList();
        if (list.Count == 0)
        {
            return;
        }

        // Negative people are skipped, and the HashSet drops duplicate places. For example, people
        // {4,-1} with places {7,-2,7} leaves map[4] = {7} and nothing for -1.
        foreach (int person in people)
        {
            if (person < 0)
            {
                continue;
            }

            if (!map.TryGetValue(person, out HashSet<int> value))
            {
                map[person] = value = new HashSet<int>();
            }

            foreach (int item in list)
            {
                value.Add(item);
            }
        }
    }

    /// <summary>
    /// Name and Help call Lang.T on every read, so they follow the current language rather than a
    /// value cached when the object was built.
    /// </summary>
    private sealed class Upgrade
    {
        public string Id;

        public string NameEn;

        public string HelpEn;

        public int Price;

        public string Name => Lang.T(NameEn);

        public string Help => Lang.T(HelpEn);
    }

    /// <summary>
    /// Passive description of a place, with no behaviour of its own. Furniture entries are tuples
    /// of type, X, N and Rot.
    /// </summary>
    internal sealed class PlaceDef
    {
        public string Id;

        public string BaseAddress;

        public string BaseRoom;

        public string ClusterTemplate;

        public (string Type, int X, bool N, int Rot)[] Furniture;

        public string[] Sells;

        public bool KeepMenus;

        public bool KeepBaseRoom;

        public string FallbackAddress;

        public string[] ExtraRooms;

        public string BaseAddressLike;

        public bool AllowOutside;

        public bool OnlyReserved;

        public bool CloseAfterLoad;

        public string SkipRooms;
    }

    /// <summary>
    /// All is readonly, so the list reference stays fixed while its contents can still change.
    /// </summary>
    private sealed class MadePlace
    {
        public AddressPreset Address;

        public RoomConfiguration Room;

        public RoomTypeFilter Filter;

        public RoomClassPreset Class;

        public int Clusters;

        public readonly List<UnityEngine.Object> All = new List<UnityEngine.Object>();
    }

    /// <summary>
    /// Hidden keeps the renderers collected while a rod is held, alongside its root and pivot
    /// objects.
    /// </summary>
    private sealed class HeldRod
    {
        public GameObject Root;

        public GameObject Pivot;

        public readonly List<MeshRenderer> Hidden = new List<MeshRenderer>();
    }

    /// <summary>
    /// Every field except Item is readonly and set only by the constructor. Item can be assigned
    /// later, so it may be null until then.
    /// </summary>
    internal sealed class Fish
    {
        public readonly string Id;

        public readonly string Name;

        public readonly int Tier;

        public readonly float Length;

        public readonly float KgMin;

        public readonly float KgMax;

        public readonly int Value;

        public readonly char Water;

        public ModItem Item;

        public Fish(string id, string name, int tier, float length, float kgMin, float kgMax, int value, char water)
        {
            Id = id;
            Name = name;
            Tier = tier;
            Length = length;
            KgMin = kgMin;
            KgMax = kgMax;
            Value = value;
            Water = water;
        }
    }

    /// <summary>
    /// Defaults describe a single-pellet, eight-round, semi-automatic weapon with Kind "pistol".
    /// Callers override fields as needed.
    /// </summary>
    private sealed class GunSpec
    {
        public object Weapon;

        public string Kind = "pistol";

        public bool Auto;

        public int Magazine = 8;

        public int Pellets = 1;

        public float Damage = 0.4f;

        public float Delay = 0.35f;

        public float Range = 50f;

        public float Spread = 0.01f;

        public float Reload = 1.8f;

        public float DelayFactor = 1f;

        public float DamageFactor = 1f;

        public float Accuracy = -1f;

        public float Recoil = 1f;

        /// <summary>
        /// The recoil direction is normalised once, when the object is created.
        /// </summary>
        public Vector3 RecoilPattern = new Vector3(1f, 1f, 0.5f).normalized;

        public float Zoom = 0.2f;

        public Vector3? HandRotation;
    }

    /// <summary>
    /// Each Parts entry stores a transform together with its name, local position and local
    /// rotation as captured.
    /// </summary>
    private sealed class MachineUse
    {
        public GameObject Root;

        public float Start;

        public float Until;

        public bool Mine;

        public string Model = "";

        public readonly List<(Transform Part, string Name, Vector3 Local, Quaternion LocalRot)> Parts = new List<(Transform, string, Vector3, Quaternion)>();
    }

    private sealed class HeldLook
    {
        public float Size;

        public Vector3 Euler;

        public Vector3 Offset;

        public string Model = "";
    }

    /// <summary>
    /// Show, Address and Label are callbacks evaluated by whoever reads the shortcut. Slot starts
    /// at -1, and Go holds the created GameObject.
    /// </summary>
    private sealed class MapShortcut
    {
        public string Id;

        public string Title;

        public string Detail;

        public string Word;

        public Color Tint;

        public string[] Sprites;

        public Func<bool> Show;

        public Func<NewAddress> Address;

        public Func<string> Label;

        public int Slot = -1;

        public GameObject Go;
    }

    private sealed class OutfitDef
    {
        public string Id = "";

        public LocalizedText Name;

        public LocalizedText Text;

        public int Price;

        public ModItem Item;

        public string Icon = "";

        /// <summary>
        /// Shoes defaults to an empty array rather than null; AddItem replaces it with its params
        /// argument.
        /// </summary>
        public string[] Shoes = new string[0];
    }

    private sealed class Species
    {
        public string Id;

        public string Model;

        public float Size;

        public bool Roams;

        public string Home;

        public float HomeSize;

        public string Rest;

        public int Weight;

        public float Speed;

        public string[] Names;
    }

    /// <summary>
    /// Legs and Wings pair each transform with a phase value, and both lists are readonly
    /// references.
    /// </summary>
    private sealed class Rig
    {
        public Transform Tail;

        public Transform Head;

        public Transform Model;

        public Vector3 ModelPos;

        public readonly List<(Transform Part, float Phase)> Legs = new List<(Transform, float)>();

        public readonly List<(Transform Part, float Phase)> Wings = new List<(Transform, float)>();
    }

    /// <summary>
    /// Large mutable state record for one pet. AddressId starts at -1 and Leave at -1f.
    /// </summary>
    private sealed class PetActor
    {
        public string Kind;

        public string Name;

        public string Role;

        public Species Sp;

        public int AddressId = -1;

        public string CaseId = "";

        public GameObject Group;

        public GameObject Root;

        public Rig Rig;

        public float Scale = 1f;

        public float Speed;

        public float T;

        public float Wait;

        public float Trust;

        public float Blocked;

        public float Seed;

        public float Leave = -1f;

        public string PetId = "";

        /// <summary>
        /// Each actor draws its own random first sound delay, between 3 and 40, when it is
        /// constructed.
        /// </summary>
        public float NextSound = UnityEngine.Random.Range(3f, 40f);

        public bool Moving;

        public bool Follow;

        public bool Fleeing;

        public bool Resting;

        public bool Hissed;

        public bool Alerted;

        public float SoundCd;

        public int Barks;

        public float PetT;

        public float EatT;

        public float PetCd;

        public float FedAt;

        public int Petted;

        public bool Friend;

        public bool ToTrash;

        public bool Rummaging;

        public bool Hurt;

        public bool Flying;

        public bool Lying;

        public float FlyT;

        public float ChaseT;

        public float PawT;

        public Vector3 FlyDir;

        public PetActor ChaseOf;

        public Human Walker;

        public string Look = "";

        public string Collar = "";

        public int Nid;

        public string NetKey = "";

        public Vector3 NetPos;

        public float NetYaw;

        public float NetSeen;

        public bool NapPending;

        public bool PawPending;

        public int Fetch;

        public float SniffT;

        public Vector3 SniffAt;

        public bool FlyTo;

        public bool Perched;

        public bool ToPerch;

        public Vector3 PerchAt;

        public PetActor Prey;

        public string Trick = "";

        public float TrickT;

        public float TrickLen;

        public float TrickYaw;

        public int TrickNext;

        public readonly List<Vector3> Spots = new List<Vector3>();

        public float PatAt;

        public float HeardCd;

        public float HearT;

        public Vector3 HearAt;

        public bool HearMe;

        public float WetUntil;

        public Vector3 LastPrint;

        public int PrintSide;

        public float GuardCall;

        public Vector3 Goal;

        public bool Caged;

        public Vector3 BoxMin;

        public Vector3 BoxMax;

        public string ShelterKey = "";
    }

    /// <summary>
    /// Info starts as "not set up" and AddressId as -1. On and Goods are callbacks supplied per
    /// place, and Goods receives the Plugin instance.
    /// </summary>
    internal sealed class PlaceSpec
    {
        public PlaceDef Def;

        public ShopLayout Layout;

        public string Name;

        public string Kind;

        public int AddressId = -1;

        public string Info = "not set up";

        public bool PreferWater;

        public bool InShelter;

        public Regex JoinExisting;

        public string ShortName;

        public Plugin.ShopLayout GeneratedLayout;

        public string SeniorTitle;

        public string StaffTitle;

        public readonly HashSet<int> MoreIds = new HashSet<int>();

        public Func<bool> On;

        public string BuyLabel;

        public Func<Plugin, List<(ModItem item, string label, int price)>> Goods;

        public bool Built;

        public float Check;

        public int Sold;

        public bool Generated;

        public bool Stocked;

        public string[] MoreNames;
    }

    /// <summary>
    /// Desk and Plants default to true and MaxShelves to 6. MoreRooms can chain a further layout of
    /// the same type.
    /// </summary>
    internal sealed class ShopLayout
    {
        public string PlaceId;

        public string[] Floor;

        public string[] Counter;

        public string[][] Tables;

        public string[][] Shelves;

        public string[] Center;

        public string[] Back;

        public bool Desk = true;

        public bool Plants = true;

        public bool KeepGameFurniture;

        public bool Island;

        public bool Aisles;

        public bool RowsAcross;

        public string[] WallRun;

        public string[] Features;

        public ShopLayout MoreRooms;

        public int MaxShelves = 6;

        public bool StageCorner;
    }

    /// <summary>
    /// Made collects the GameObjects created for this surface, and AddressId defaults to -1.
    /// </summary>
    private sealed class ShopSurface
    {
        public FurnitureLocation Fl;

        public string[] Items;

        public Vector3 Face;

        public float Floor;

        public bool TooHigh;

        public int AddressId = -1;

        public readonly List<GameObject> Made = new List<GameObject>();
    }

    private sealed class ShelterWorker
    {
        public Human Human;

        public bool Here;

        public string Name = "";

        public string Job = "";

        public string Hours = "";
    }

    private sealed class SpeedHook
    {
        public object Obj;

        public System.Reflection.PropertyInfo Prop;

        public float Base;

        public string Name = "";

        public string Kind = "";

        public int Reset;

        /// <summary>
        /// Applied starts as NaN, which compares unequal to every float, itself included, so any
        /// equality check against it fails until a real value is stored.
        /// </summary>
        public float Applied = float.NaN;
    }
}
