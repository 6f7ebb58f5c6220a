/*
 * Defines the mod's own places (a fishing shop, pet shop, vet clinic, gym, music bar, clothing
 * store and church) as PlaceSpec entries, then registers their items, save slot and player
 * actions, and runs a two-second tick that builds each enabled place once the world is ready.
 * After a place is built, the same tick keeps lighting, stocking and door handling going for it.
 * Specs are found either by place id or by the address id they were built into. A spec whose
 * AddressId is -1 counts as not yet placed, and world unload puts every spec and shared cache back
 * into that state. Glow pieces get a warm unlit material and, up to a cap, a point light
 * configured through HDRP's light data by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using SodApi;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace NewLife
{
    public sealed partial class Plugin : SodPlugin<Plugin>
    {
        /// <summary>
        /// Writes a heading line, then up to 120 non-indexed properties taken from the type's own
        /// members. Each property shows its value text and, for non-string values that Native.Items
        /// can enumerate, the names of up to eight items. Strings are left out of the item listing.
        /// A getter that throws only drops its own line and does not stop the dump.
        /// </summary>
        static void DumpValues(StringBuilder sb, string title, object o)
        {
            sb.AppendLine($"  -- {title}: {o.GetType().Name} '{NameOfObj(o)}'");
            foreach (var prop in OwnMembers(o.GetType()).OfType<PropertyInfo>().Where(p => p.GetIndexParameters().Length == 0).Take(120))
            {
                try
                {
                    var value = prop.GetValue(o);
                    var text = ValueText(value);
                    var items = value != null && !(value is string) ? Native.Items(value).Take(8).Select(NameOfObj).ToList() : null;
                    if (items != null && items.Count > 0) text = text + ": " + string.Join(", ", items);
                    sb.AppendLine($"      {prop.Name} = {text}");
                }
                catch { }
            }
        }

        // ======================================================================
        // Places
        // ======================================================================

        List<PlaceSpec> _placeSpecs;
        /// <summary>
        /// Built lazily on first access and cached, so every later lookup works on the same spec
        /// objects and their mutable Built/AddressId state. Goods are functions of the plugin, so
        /// the item fields are read when the goods are asked for, after DeclarePlaces has created
        /// them. Each On reads its config entry and treats a missing entry as enabled.
        /// </summary>
        List<PlaceSpec> PlaceSpecs => _placeSpecs ?? (_placeSpecs = new List<PlaceSpec>
        {
            new PlaceSpec
            {
                // PreferWater marks this as the one spec that asks for a unit near water.
                Def = FishingDef, ShortName = "Hook & Line", Name = "Hook & Line Fishing", Kind = "fishing",
                PreferWater = true, SeniorTitle = "Tackle Shop Owner", StaffTitle = "Tackle Shop Assistant",
                On = () => _fishingPlaceOn?.Value ?? true,
                BuyLabel = "fishing-buy",
                Goods = p => new List<(ModItem, string, int)>
                {
                    (p._itemRod, Lang.T("Fishing rod"), RodPrice),
                    (p._itemBait, Lang.T("Bait"), BaitPrice),
                    (p._itemTackle, Lang.T("Tackle box"), TacklePrice),
                },
                Layout = new ShopLayout
                {
                    PlaceId = "NewLifeFishingShop", Aisles = true, Plants = false,
                    WallRun = new[] { "Tackle Wall", "Reel Shelf", "Tackle Wall", "Fishing Rod Rack", "Tackle Wall", "Reel Shelf", "Bait Fridge", "Tackle Wall", "Fishing Rod Rack", "Waders Rack" },
                    Center = new[] { "Tackle Aisle", "Tackle Aisle", "Rod Stand", "Float Display", "Rod Stand", "Tackle Aisle", "Float Display", "Fishing Shirts Rack", "Rod Stand", "Tackle Aisle", "Rod Stand", "Float Display" },
                    Features = new[] { "Leaping Marlin" },
                    Floor = new[] { "Lure Stand", "Landing Net", "Lure Stand", "Bait Bucket", "Landing Net", "Bait Bucket" },
                    Counter = new[] { "Fish Trophy", "Tackle Box" },
                    Tables = new string[0][], Shelves = new string[0][],
                },
            },
            new PlaceSpec
            {
                Def = PetShopDef, Name = "Paws & Claws Pet Shop", Kind = "pet", InShelter = true, ShortName = "Paws & Claws",
                SeniorTitle = "Pet Shop Owner", StaffTitle = "Pet Shop Assistant",
                On = () => _morePlacesOn?.Value ?? true,
                BuyLabel = "petshop-buy",
                Goods = p => new List<(ModItem, string, int)>
                {
                    (p._itemFood, Lang.T("Bag of pet food"), FoodPrice),
                    (p._itemTreats, Lang.T("Pet treats"), TreatsPrice),
                    (p._itemBall, Lang.T("Rubber ball"), BallPrice),
                    (p._itemLeash, Lang.T("Pet leash"), LeashPrice),
                },
                Layout = new ShopLayout
                {
                    PlaceId = "NewLifePetShop", Aisles = true, Plants = true,
                    WallRun = new[] { "Fish Tank Wall", "Fish Tank Wall", "Terrarium Wall", "Leash Wall", "Pet Food Shelf", "Terrarium Wall", "Fish Tank Wall", "Pet Food Shelf", "Leash Wall", "Pet Food Shelf" },
                    Center = new[] { "Pet Food Aisle", "Pet Food Aisle", "Pet Bed Display", "Treat Baskets", "Pet Toy Stand", "Pet Food Aisle", "Pet Bed Display", "Treat Baskets", "Pet Toy Stand", "Pet Food Aisle" },
                    Features = new[] { "Cat Tower", "Dog House" },
                    Floor = new[] { "Scratching Post", "Pet Bed", "Rabbit Hutch", "Pet Bed" },
                    Counter = new[] { "Pet Toys", "Pet Food Bowl" },
                    Tables = new string[0][], Shelves = new string[0][],
                },
            },
            new PlaceSpec
            {
                Def = VetDef, ShortName = "City Vet", Name = "City Vet Clinic", Kind = "vet",
                SeniorTitle = "Vet", StaffTitle = "Vet Nurse",
                On = () => _morePlacesOn?.Value ?? true,
                Layout = new ShopLayout
                {
                    PlaceId = "NewLifeVetClinic", Aisles = true, Desk = false, Plants = false,
                    WallRun = new[] { "Waiting Bench", "Waiting Bench", "Pet Food Shelf", "Waiting Bench", "Pet Food Shelf" },
                    Center = new string[0],
                    Features = new[] { "Vet Reception", "Potted Tree" },
                    Floor = new[] { "Potted Tree" },
                    Counter = new string[0],
                    Tables = new string[0][], Shelves = new string[0][],
                    MoreRooms = new ShopLayout
                    {
                        PlaceId = "NewLifeVetClinic", Aisles = true, Desk = false, Plants = false,
                        WallRun = new[] { "Clinic Cupboards", "Kennels", "Medicine Cabinet", "Clinic Cupboards", "Kennels" },
                        Center = new[] { "Surgery Table", "Exam Table", "Animal Scale" },
                        Floor = new[] { "Pet Carrier", "Pet Bed", "Pet Carrier" },
                        Counter = new string[0],
                        Tables = new string[0][], Shelves = new string[0][],
                    },
                },
            },
            new PlaceSpec
            {
                Def = GymDef, ShortName = "Iron Works", Name = "Iron Works Gym", Kind = "gym",
                SeniorTitle = "Gym Manager", StaffTitle = "Fitness Trainer",
                On = () => _morePlacesOn?.Value ?? true,
                Goods = p => new List<(ModItem, string, int)>
                {
                    (p._gymPass, Lang.T("Gym day pass"), GymPassPrice),
                    (p._proteinBar, Lang.T("Protein bar"), ProteinBarPrice),
                    (p._energyDrink, Lang.T("Energy drink"), EnergyDrinkPrice),
                },
                Layout = new ShopLayout
                {
                    PlaceId = "NewLifeGym", Aisles = true, RowsAcross = true, Plants = false,
                    WallRun = new[] { "Weight Station", "Dumbbell Rack", "Leg Press", "Weight Station", "Gym Lockers", "Gym Lockers", "Dumbbell Rack", "Leg Press" },
                    Center = new[] { "Treadmill", "Treadmill", "Treadmill", "Cross Trainer", "Cross Trainer", "Exercise Bike", "Exercise Bike", "Weight Bench", "Weight Bench", "Treadmill", "Exercise Bike", "Cross Trainer" },
                    Features = new[] { "Potted Tree", "Potted Tree" },
                    Floor = new[] { "Punching Bag", "Punching Bag", "Turf Track", "Yoga Mat", "Yoga Mat" },
                    Counter = new string[0],
                    Tables = new string[0][], Shelves = new string[0][],
                },
            },
            new PlaceSpec
            {
                Def = MusicBarDef, Name = "The Low Tide Lounge", Kind = "music", ShortName = "Low Tide",
                // barber shops are not bars
                JoinExisting = new System.Text.RegularExpressions.Regex(@"^(?!.*barber).*(bar|pub|tavern|club|lounge|restaurant|diner|eatery|cafe|grill|bistro)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase),
                SeniorTitle = "Bar Manager", StaffTitle = "Bartender",
                On = () => _morePlacesOn?.Value ?? true,
                Layout = new ShopLayout
                {
                    PlaceId = "NewLifeMusicBar", Aisles = true, StageCorner = true, Desk = false, Plants = false,
                    Back = new[] { "Stage: Drums", "Stage: Piano", "Stage: Double Bass" },
                    WallRun = new[] { "Bar Counter", "Bar Counter", "Bar Counter", "Neon Sign", "Lounge Table", "Bar Counter", "Lounge Table", "Neon Sign" },
                    Center = new[] { "Lounge Table" },
                    Features = new[] { "Potted Tree", "Stage Lights" },
                    Floor = new string[0],
                    Counter = new string[0],
                    Tables = new string[0][], Shelves = new string[0][],
                },
                GeneratedLayout = new ShopLayout
                {
                    PlaceId = "NewLifeMusicBar", StageCorner = true, Desk = false, Plants = false, KeepGameFurniture = true,
                    Aisles = true,
                    Back = new[] { "Stage: Drums", "Stage: Piano", "Stage: Double Bass" },
                    WallRun = new[] { "String Lights", "-", "String Lights", "-", "Neon Sign", "-" },
                    Center = new string[0],
                    Features = new[] { "Floodlight", "Floodlight", "Stage Lights" },
                    Floor = new string[0], Counter = new string[0],
                    Tables = new string[0][], Shelves = new string[0][],
                },
            },
            new PlaceSpec
            {
                Def = ClothingDef, Name = "Threads & Co. Clothing", Kind = "clothes",
                ShortName = "Threads", SeniorTitle = "Store Manager", StaffTitle = "Sales Assistant",
                On = () => _morePlacesOn?.Value ?? true,
                Goods = p => p.OutfitGoods()
                    .Concat(new[] { (p._ring, Lang.T("Engagement ring"), RingPrice) })
                    .ToList(),
                Layout = ClothingLayout,
                GeneratedLayout = ClothingLayout,
            },
            new PlaceSpec
            {
                Def = ChurchDef, Name = "St. Cecilia's Church", Kind = "church",
                ShortName = "St. Cecilia", MoreNames = new[] { "St. Agnes Church", "St. Michael's Church", "Holy Trinity Church", "St. Mary's Church" },
                SeniorTitle = "Priest", StaffTitle = "Church Warden",
                On = () => false,
                Layout = ChurchLayout,
                GeneratedLayout = ChurchLayout,
            },
        });

        /// <summary>
        /// Returns null when no spec has that place id, and callers handle that null with ?. and
        /// fallbacks.
        /// </summary>
        PlaceSpec SpecOf(string placeId) => PlaceSpecs.FirstOrDefault(s => s.Def.Id == placeId);

        /// <summary>
        /// The addressId &gt;= 0 test keeps -1 from matching, since every unplaced spec holds -1.
        /// </summary>
        PlaceSpec SpecAt(int addressId) => PlaceSpecs.FirstOrDefault(s => s.AddressId == addressId && addressId >= 0);

        /// <summary>
        /// Negative ids return null without scanning. Otherwise it does a linear search of all
        /// world addresses, skipping null entries.
        /// </summary>
        static NewAddress AddressOf(int id)
        {
            if (id < 0) return null;
            return Sod.World.Addresses.FirstOrDefault(a => a != null && a.id == id);
        }

        /// <summary>
        /// A missing spec turns into -1 and then into null, so callers only need to check the
        /// returned address.
        /// </summary>
        NewAddress PlaceUnit(string placeId) => AddressOf(SpecOf(placeId)?.AddressId ?? -1);

        /// <summary>
        /// Registration and world-unload reset for the places feature; the tick it schedules is
        /// what actually builds places.
        /// </summary>
        void DeclarePlaces()
        {
            DeclareStaffSelling();
            // Persistent per-save state for places, created fresh when the save has none.
            _placesSlot = Mod.Save.Slot("places", () => new PlacesState());
            Mod.Ticks.Every(2d, Lang.T("places"), PlacesTick);
            // Address ids and spawned objects belong to the world being unloaded, so every spec
            // goes back to unbuilt. The lookups, door bookkeeping, water spots and church lights
            // are dropped so nothing points into the old world.
            Sod.Game.WorldUnloaded += _ =>
            {
                foreach (var spec in PlaceSpecs)
                {
                    spec.Built = false;
                    spec.AddressId = -1;
                    spec.Generated = false;
                    spec.Stocked = false;
                    spec.MoreIds.Clear();
                }
                _stockedPlaces.Clear();
                _doorsOpenedByUs.Clear();
                PlaceAddressIds.Clear();
                _waterSpots = null;
                _churchLights.Clear();
            };

            // PlaceItem returns null on failure, so any of these item fields can be null when
            // goods are listed.
            _itemRod = PlaceItem("fishing-rod", Lang.TL("Fishing rod"),
                Lang.TL("A rod and reel with line and a float. Fish off the piers and docks: take it in your hand by the water and left click to cast."),
                RodPrice, "items/fishing_rod.png");
            _itemBait = PlaceItem("fishing-bait", Lang.TL("Bait"), Lang.TL("A tin of worms: ten casts' worth of bait."), BaitPrice, "items/fishing_bait.png");
            _itemTackle = PlaceItem("tackle-box", Lang.TL("Tackle box"),
                Lang.TL("Hooks, floats, weights and a few lures in a green box – more bites."), TacklePrice, "items/tackle_box.png");

            // Offered only on a counter-like spot inside the fishing shop's unit, and only while
            // self-service applies there.
            Sod.Content.Action("fishing-buy", Lang.TL("Buy fishing gear"))
                .Targets(ActionTargets.Furniture | ActionTargets.Items | ActionTargets.Other)
                .Priority(6)
                .When(t => IsShopSpot(t, "NewLifeFishingShop") && SelfService("NewLifeFishingShop"))
                .OnExecute(ctx => ShowPlaceGoods("NewLifeFishingShop"));

            Sod.Content.Action("petshop-buy", Lang.TL("Buy pet supplies"))
                .Targets(ActionTargets.Furniture | ActionTargets.Items | ActionTargets.Other)
                .Priority(6)
                .When(t => IsShopSpot(t, "NewLifePetShop") && SelfService("NewLifePetShop"))
                .OnExecute(ctx => ShowPlaceGoods("NewLifePetShop"));

            // The player must stand inside the clinic's unit. When the spec is missing, the -2
            // fallback cannot equal a valid address id. A targeted citizen has to be employed by
            // the clinic; any other target has to be a counter spot in it.
            Sod.Content.Action("vet-visit", Lang.TL("See the vet"))
                .Targets(ActionTargets.Furniture | ActionTargets.Items | ActionTargets.Citizens | ActionTargets.Other)
                .Priority(6)
                .When(t => Sod.Player.Address.IsValid
                           && Sod.Player.Address.Id == (SpecOf("NewLifeVetClinic")?.AddressId ?? -2)
                           && (t.Citizen.IsValid ? WorksAt(t.Citizen.Native, "NewLifeVetClinic") : IsShopSpot(t, "NewLifeVetClinic")))
                .OnExecute(ctx => VetVisit());
        }

        /// <summary>
        /// Registers an item modelled on PetItemBase. Its value runs from price to price plus a
        /// fifth, using integer division, so 50 gives 50–60 and 7 gives 7–8. With no shops given it
        /// is sold at "Hardware". Any failure is logged and yields null instead of throwing.
        /// </summary>
        ModItem PlaceItem(string id, LocalizedText name, LocalizedText text, int price, string icon, params string[] shops)
        {
            try
            {
                return Sod.Content.Item(id, name, b => b.Like(PetItemBase).Description(text)
                    .Value(price, price + price / 5).SoldAt(shops.Length > 0 ? shops : new[] { "Hardware" })
                    .IconFile(icon).ImageFile(icon));
            }
            catch (Exception e) { Mod.Log.Warning("Places: item '" + id + "' failed: " + e.Message); return null; }
        }

        // ===========================================================================
        // Shops - buying from a shelf when nobody serves
        // ===========================================================================

        // A shop counter from the player's side
        bool IsShopSpot(ActionTarget t, string placeId)
        {
            // The target has to be in this place's own unit. An unplaced spec (AddressId -1) never
            // matches.
            var spec = SpecOf(placeId);
            if (spec == null || spec.AddressId < 0 || !t.Address.IsValid || t.Address.Id != spec.AddressId) return false;
            var n = t.PresetName ?? "";
            // Tills, and anything named Counter or Desk in any case, count as a counter. Failing
            // that, a mod furniture piece counts when it is of this place's kind and its Size is
            // at least 0.5.
            if (MatchesWords(n, TillWords)) return true;
            if (n.IndexOf("Counter", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("Desk", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            var item = PetDecor.ItemOf(n); // the fitout's own counter piece
            return item != null && item.Kind == spec.Kind && item.Size >= 0.5f;
        }

        static bool WorksAt(Human h, string placeId)
        {
            // Matches the employer's company preset name against the place id. A null anywhere in
            // the chain, or an exception, gives false.
            try { return h?.job?.employer?.preset != null && h.job.employer.preset.name == placeId; }
            catch { return false; }
        }

        // When can the player just take something from the shelves? Always, unless the unit is ours
        // and sells through its staff.
        bool SelfService(string placeId)
        {
            // With no unit there is nothing to buy from. If the place does not sell, or the unit's
            // company is not this place's preset, the shelves are open.
            var a = PlaceUnit(placeId);
            if (a == null) return false;
            var sells = PlaceSells(placeId);
            if (!sells || a.company == null || a.company.preset == null || a.company.preset.name != placeId) return true;
            // a staffed unit: only self-service when nobody's serving
            return StaffAt(a).Count == 0;
        }

        // ===================================================================
        // Place tick: build rolled-in places once a world generates
        // ===================================================================

        void PlacesTick()
        {
            // Waits until the world and player are ready and decor presets have loaded, because
            // building and lighting depend on them.
            if (!Sod.Game.IsWorldReady || !Sod.Player.IsReady || PetDecor.Presets.Count == 0) return;
            foreach (var spec in PlaceSpecs)
            {
                // A built place only needs upkeep each tick: lights for newly spawned pieces,
                // stock, and doors.
                if (spec.Built)
                {
                    LightPlace(spec);
                    StockPlace(spec);
                    PlaceDoorsTick(spec);
                    continue;
                }
                // A disabled place is skipped unless the game already generated an address with
                // its preset. That is how the church, whose On is always false, can still be
                // picked up.
                if (!(spec.On?.Invoke() ?? true) && GeneratedPlace(spec.Def.Id) == null) continue;
                // Build attempts for each spec are throttled to once every ten seconds of real
                // time.
                if (Time.realtimeSinceStartup < spec.Check) continue;
                spec.Check = Time.realtimeSinceStartup + 10f;
                // A failed build stores the error in Info and marks the spec Built. The tick then
                // stops retrying the build and runs the upkeep calls for it instead.
                try { BuildPlace(spec); }
                catch (Exception e) { spec.Info = "error: " + e.Message; spec.Built = true; }
            }
        }

        /// <summary>Light the place's own furniture</summary>
        void LightPlace(PlaceSpec spec)
        {
            // An unplaced spec gives a null address, which LightUnit ignores.
            LightUnit(AddressOf(spec.AddressId));
        }

        /// <summary>
        /// Walks the unit's rooms and their furniture lists through Native.Get and lights only mod
        /// furniture that has a spawned object. _litFurniture keys on instance IDs, so each spawned
        /// object is lit once even though this runs every tick. Pieces not yet spawned are picked
        /// up on a later pass. Lights go 5 cm above the piece's origin, and pieces whose item is
        /// marked Glow also get AddGlow.
        /// </summary>
        void LightUnit(NewAddress a)
        {
            if (a == null) return;
            try
            {
                foreach (var room in Native.Items(Native.Get(a, "rooms")))
                    foreach (var piece in Native.Items(Native.Get(room, "individualFurniture")))
                    {
                        var fl = piece as FurnitureLocation;
                        if (fl == null || fl.furniture == null || !PetDecor.IsModFurniture(fl.furniture.name)) continue;
                        var go = fl.spawnedObject;
                        if (go == null || !_litFurniture.Add(go.GetInstanceID())) continue;
                        LightLike(go, (room as Component)?.transform, go.transform.position + Vector3.up * 0.05f);
                        if (PetDecor.ItemOf(fl.furniture.name)?.Glow == true) AddGlow(go);
                    }
            }
            catch { /* retried next pass */ }
        }

        /// <summary>
        /// Deletes the room's mod pieces of one kind and returns how many deletions succeeded. The
        /// list is copied first because deleting changes the room's furniture collection while it
        /// is being walked. Pieces with no mod item have a null kind and are kept.
        /// </summary>
        int ClearOwnPieces(NewRoom room, string kind)
        {
            if (room == null) return 0;
            int count = 0;
            foreach (var piece in Native.Items(Native.Get(room, "individualFurniture")).ToList())
            {
                var fl = piece as FurnitureLocation;
                if (fl == null || fl.furniture == null) continue;
                if (PetDecor.ItemOf(fl.furniture.name)?.Kind != kind) continue;
                if (DeleteFurniture(fl)) count++;
            }
            return count;
        }

        // ======================================================================
        // Glow
        // ======================================================================

        void AddGlow(GameObject go)
        {
            try
            {
                // Range comes from the piece's item and defaults to 6 when the preset is not a
                // known item.
                float range = PetDecor.ItemOf(PresetOf(go))?.GlowRange ?? 6f;
                // the parts named "glow" get a warm unlit material
                if (_glowMat == null)
                {
                    var shader = Shader.Find("HDRP/Unlit");
                    if (shader != null)
                    {
                        _glowMat = new Material(shader) { name = "NewLife glow" };
                        var warm = new Color(1f, 0.85f, 0.55f);
                        // The warm colour is written to whichever colour property the shader has
                        // among the usual names.
                        foreach (var p in new[] { "_UnlitColor", "_BaseColor", "_Color" })
                            if (_glowMat.HasProperty(p)) _glowMat.SetColor(p, warm);
                    }
                }
                Transform orb = null;
                foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // Only renderers whose object name starts with "glow" (any case) are
                    // recoloured. The first of them marks where the light goes.
                    if (!(r.gameObject.name ?? "").StartsWith("glow", StringComparison.OrdinalIgnoreCase)) continue;
                    if (orb == null) orb = r.transform;
                    if (_glowMat != null)
                    {
                        uint layer = r.renderingLayerMask;
                        r.sharedMaterial = _glowMat;
                        r.renderingLayerMask = layer; // keep all lights lighting it (HDRP per-layer filtering)
                    }
                }
                // At most 16 point lights are created across the whole session, counting every
                // piece. Pieces past the cap still get the glowing material but no light.
                if (_glows >= 16) return;
                // The light sits 15 cm below the centre of the first glow part, or 1.5 m above the
                // piece's origin when it has none. It is parented so it moves with the piece.
                var pos = orb != null ? orb.GetComponent<MeshRenderer>().bounds.center : go.transform.position + Vector3.up * 1.5f;
                var lightGo = new GameObject("NewLife glow");
                lightGo.transform.SetParent(go.transform, true);
                lightGo.transform.position = pos + Vector3.down * 0.15f;

                var light = lightGo.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.78f, 0.5f);
                light.range = range;
                // This legacy intensity value is replaced below when HDRP light data can be
                // attached.
                light.intensity = 30f; // upgraded to HDRP's own scale when the renderer is there
                light.shadows = LightShadows.None;

                // The HDRP light-data type is found once by scanning loaded assemblies and then
                // cached. Assemblies that throw on lookup are skipped.
                if (_hdLightType == null) _hdLightType = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(x => { try { return x.GetType("UnityEngine.Rendering.HighDefinition.HDAdditionalLightData"); } catch { return null; } })
                    .FirstOrDefault(t => t != null);
                string how = "no HDRP light data";
                if (_hdLightType != null)
                {
                    // The component is added through its IL2CPP type, then cast to the managed
                    // wrapper by calling Il2CppObjectBase.Cast<T> through reflection, since the
                    // type is only known at runtime.
                    var comp = lightGo.AddComponent(Il2CppInterop.Runtime.Il2CppType.From(_hdLightType));
                    var hd = typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase).GetMethod("Cast")
                                 ?.MakeGenericMethod(_hdLightType).Invoke(comp, null);
                    if (hd != null)
                    {
                        // The intensity scales with range: the default range of 6 gives 420.
                        float lux = 70f * range; // an interior point light's scale
                        var setInt = _hdLightType.GetMethods().FirstOrDefault(m => m.Name == "SetIntensity" && m.GetParameters().Length == 1);
                        // Setter methods are used when present, with same-named properties as the
                        // fallback. The same order is used for range.
                        if (setInt != null) setInt.Invoke(hd, new object[] { lux }); else _hdLightType.GetProperty("intensity")?.SetValue(hd, lux);
                        var setR = _hdLightType.GetMethods().FirstOrDefault(m => m.Name == "SetRange" && m.GetParameters().Length == 1);
                        if (setR != null) setR.Invoke(hd, new object[] { range }); else _hdLightType.GetProperty("range")?.SetValue(hd, range);
                        var mask = _hdLightType.GetProperty("lightlayersMask");
                        // Sets the light-layer mask to 255 as the property's own enum type.
                        if (mask != null) mask.SetValue(hd, Enum.ToObject(mask.PropertyType, 255));
                        try { _hdLightType.GetProperty("affectsVolumetric")?.SetValue(hd, false); } catch { }
                        how = "HDRP light";
                    }
                }
                // The counter counts every light created, whether or not HDRP data was attached.
                // _glowInfo records which path was taken for the last one.
                _glows++;
                _glowInfo = how + ", last at " + PresetOf(go);
            }
            catch (Exception e) { _glowInfo = "glow: " + e.Message; }
        }

        /// <summary>
        /// Returns the first world address whose preset's name or presetName field equals the place
        /// id, or null when the game generated none.
        /// </summary>
        static NewAddress GeneratedPlace(string placeId)
        {
            foreach (var a in Sod.World.Addresses)
            {
                if (a == null) continue;
                NewAddress na = a;
                if (na.addressPreset == null) continue;
                if (na.addressPreset.name == placeId || Native.Get(na.addressPreset, "presetName") as string == placeId) return na;
            }
            return null;
        }
    }
}
