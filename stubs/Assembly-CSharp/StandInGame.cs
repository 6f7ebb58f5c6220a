// Stand-in for the game's start: its scene of controllers, the main menu, and the small city a new game loads.
using System;
using System.Reflection;
using System.Text.Json.Nodes;
using Il2CppInterop.Runtime;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

/// <summary>
/// Not a game API: the entry points a host (examples/GameHost, tests) calls to run the stand-in game.
/// Boot() brings up the game's scene and its main menu, LoadCity() starts a new game in the small city of
/// StandInCity (the city constructor then loads it one load state per frame), and Frame(deltaTime) runs one
/// Unity frame, in which SessionData.Update lets game time pass.
/// </summary>
public static class StandInGame
{
    private static bool _booted;

    /// <summary>The game's scene: every controller with a static Instance on its own GameObject, then the main menu. Once per process.</summary>
    public static void Boot()
    {
        if (_booted) return;
        _booted = true;
        foreach (Type t in typeof(StandInGame).Assembly.GetTypes())
        {
            PropertyInfo p = t.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            if (t.IsAbstract || t.IsGenericType || p == null || p.PropertyType != t || !typeof(MonoBehaviour).IsAssignableFrom(t) || p.GetValue(null) != null) continue;
            p.SetValue(null, new GameObject(t.Name).AddComponent(Il2CppType.From(t)));
        }
        GameObject loaders = CityConstructor.Instance.gameObject;
        loaders.AddComponent<RoomsLoader>(); loaders.AddComponent<InteriorCreator>(); loaders.AddComponent<ObjectsCreator>();
        CityConstructor.Instance.enabled = false;
        CityEditorController.Instance.gameObject.SetActive(false);
        Player.Instance.isPlayer = true;
        // The player's eyes: the main camera, at eye height on the player.
        Camera eyes = new GameObject("Player camera").AddComponent<Camera>();
        eyes.tag = "MainCamera"; eyes.transform.SetParent(Player.Instance.transform, false); eyes.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        CameraController.Instance.cam = eyes;
        for (int i = 0; i < 4; i++) FirstPersonItemController.Instance.slots.Add(new FirstPersonItemController.InventorySlot { index = i, hotkey = (i + 1).ToString() });
        SessionData.Instance.currentTimeMultiplier = 1f;
        // The player's keys: the interaction keys, Sprint and crouching.
        Rewired.ControllerMap keys = new Rewired.ControllerMap();
        foreach (var (action, key) in new[] { ("Primary", KeyCode.E), ("Secondary", KeyCode.F), ("Alternative", KeyCode.Q), ("Sprint", KeyCode.LeftShift), ("Crouch", KeyCode.C) }) keys.AllMaps.Add(new Rewired.ActionElementMap { actionDescriptiveName = action, keyCode = key });
        InputController.Instance.player = new Rewired.Player(); InputController.Instance.player.controllers.maps.AddMap(keys);
        SessionData.Instance.currentTimeSpeed = SessionData.TimeSpeed.normal;
        MainMenuController mm = MainMenuController.Instance;
        StandInMenu.Build(mm);
        mm.mainMenuActive = true;
        mm.SetMenuComponent(MainMenuController.Component.Pages);
    }

    /// <summary>A new game in the city file: the menu's city page, then the constructor's load.</summary>
    public static void LoadCity()
    {
        RestartSafeController.Instance.cityName = StandInCity.Name;
        RestartSafeController.Instance.sandbox = false;
        MainMenuController.Instance.SetMenuComponent(MainMenuController.Component.City);
        CityConstructor.Instance.generateNew = false;
        CityConstructor.Instance.saveState = null;
        CityConstructor.Instance.StartLoading();
    }

    /// <summary>One frame of the Unity loop (Time, Start, Update, LateUpdate).</summary>
    public static void Frame(float deltaTime) => StandIn.Frame(deltaTime);
}

/// <summary>The small city the stand-in ships, built by the load states of CityConstructor.</summary>
internal static class StandInCity
{
    internal const string Name = "Stand-in City";
    private const float NodeSize = 1.8f, FloorHeight = 3.6f, StartHour = 8.5f, WalkSpeed = 3f, RunSpeed = 5.75f;
    private const int RoomWidth = 4, RoomDepth = 3;

    // Buildings: name, street, district, floors; then per floor its addresses as "name:kind" (kind = address preset).
    private static readonly string[][] Buildings =
    {
        new[] { "Rosewood Apartments", "Main Street", "Old Town", "Lobby:lobby", "Apartment 1A:apartment|Apartment 1B:apartment", "Apartment 2A:apartment|Apartment 2B:apartment" },
        new[] { "Corner Block", "Main Street", "Old Town", "Kettle Diner:diner|Lucky Mart:shop", "Apartment 1C:apartment|Apartment 1D:apartment" },
        new[] { "Harbour Offices", "Canal Road", "Harbour", "Lobby:lobby", "Halden & Co:office" },
        new[] { "Dockside Houses", "Back Alley", "Harbour", "House 4A:apartment|House 4B:apartment" },
        new[] { "Market Arcade", "Main Street", "Old Town", "Unit 1:vacant|Unit 2:vacant", "Unit 3:vacant|Unit 4:vacant", "Unit 5:vacant" },
        new[] { "Canal Park", "Canal Road", "Harbour", "Canal Park:park" },
    };
    // Rooms per address kind (a vacant unit has no firm; a park is outside).
    private static readonly System.Collections.Generic.Dictionary<string, string[]> Rooms = new()
    {
        ["lobby"] = new[] { "lobby" }, ["apartment"] = new[] { "living room", "bedroom", "kitchen", "bathroom" },
        ["diner"] = new[] { "diner", "kitchen" }, ["shop"] = new[] { "shop", "storeroom" }, ["office"] = new[] { "office", "meeting room" }, ["vacant"] = new[] { "shop", "storeroom" },
        ["park"] = new[] { "park" },
    };
    // Companies: address, company preset, shift start and end (decimal hours); jobs as "title:occupation preset".
    private static readonly (string Address, string Preset, float Start, float End, string[] Jobs)[] Companies =
    {
        ("Kettle Diner", "Diner", 7f, 22f, new[] { "Cook:cook", "Waiter:waiter", "Manager:manager" }),
        ("Lucky Mart", "Shop", 8f, 20f, new[] { "Owner:owner", "Cashier:cashier" }),
        ("Halden & Co", "Office", 9f, 17f, new[] { "Manager:manager", "Clerk:clerk", "Clerk:clerk", "Receptionist:receptionist" }),
    };
    // Citizens: first name, surname, gender, home, job index in the city's job list (-1 none).
    private static readonly (string First, string Sur, Human.Gender Gender, string Home, int Job)[] People =
    {
        ("Ada", "Moreau", Human.Gender.female, "Apartment 1A", 0), ("Bruno", "Moreau", Human.Gender.male, "Apartment 1A", 5),
        ("Clara", "Voss", Human.Gender.female, "Apartment 1B", 1), ("Dmitri", "Okafor", Human.Gender.male, "Apartment 2A", 2),
        ("Elena", "Brandt", Human.Gender.female, "Apartment 1C", 3), ("Felix", "Brandt", Human.Gender.male, "Apartment 1C", 4),
        ("Greta", "Lind", Human.Gender.female, "Apartment 1D", 6), ("Hugo", "Santos", Human.Gender.male, "House 4A", 7),
        ("Iris", "Santos", Human.Gender.female, "House 4A", -1), ("Jonas", "Ferrer", Human.Gender.male, "House 4B", 8),
        ("Kira", "Ferrer", Human.Gender.nonBinary, "House 4B", -1), ("Leon", "Hale", Human.Gender.male, "Apartment 1B", -1),
    };
    // The clothes: name, the anchors it covers, the outfit category it is worn in (every citizen wears them so).
    private static readonly (string Name, CitizenOutfitController.CharacterAnchor[] Covers, ClothesPreset.OutfitCategory Category)[] Clothes =
    {
        ("Overalls", new[] { CitizenOutfitController.CharacterAnchor.upperTorso, CitizenOutfitController.CharacterAnchor.lowerTorso }, ClothesPreset.OutfitCategory.casual),
        ("Boots", new[] { CitizenOutfitController.CharacterAnchor.feet }, ClothesPreset.OutfitCategory.casual),
        ("Vest", new[] { CitizenOutfitController.CharacterAnchor.upperTorso }, ClothesPreset.OutfitCategory.bed),
        ("Shorts", new[] { CitizenOutfitController.CharacterAnchor.lowerTorso }, ClothesPreset.OutfitCategory.bed),
        ("Shirt", new[] { CitizenOutfitController.CharacterAnchor.upperTorso }, ClothesPreset.OutfitCategory.smart),
        ("Trousers", new[] { CitizenOutfitController.CharacterAnchor.lowerTorso }, ClothesPreset.OutfitCategory.smart),
        ("Apron", new[] { CitizenOutfitController.CharacterAnchor.upperTorso }, ClothesPreset.OutfitCategory.work),
        ("Clogs", new[] { CitizenOutfitController.CharacterAnchor.feet }, ClothesPreset.OutfitCategory.work),
    };
    // The uniforms: occupation, the work pieces it is worn in.
    private static readonly (string Occupation, string[] Clothes)[] Uniforms = { ("cook", new[] { "Apron", "Clogs" }), ("waiter", new[] { "Apron" }) };
    // The kinds of side job the city posts, one of each out at a time.
    private static readonly string[] SideJobs = { "Courier", "Surveillance" };
    // The game's other places (no layout of the city takes them; a mod copies them or reserves a unit for them): address
    // preset, its rooms as "configuration:room type" (the first its main floor), its company's shift and jobs.
    private static readonly (string Address, string[] Rooms, float Start, float End, string[] Jobs)[] GamePlaces =
    {
        ("PawnShop", new[] { "PawnShop:shop", "storeroom:storeroom" }, 9f, 18f, new[] { "Pawnbroker:owner", "Cashier:cashier" }),
        ("Supermarket", new[] { "Supermarket:shop", "storeroom:storeroom" }, 7f, 22f, new[] { "Manager:manager", "Cashier:cashier" }),
        ("HardwareStore", new[] { "HardwareStore:shop", "storeroom:storeroom" }, 9f, 18f, new[] { "Owner:owner", "Cashier:cashier" }),
        ("SyncClinic", new[] { "SyncClinic:shop", "storeroom:storeroom" }, 9f, 18f, new[] { "Doctor:doctor", "Nurse:nurse" }),
        ("RooftopBar", new[] { "RooftopBar:diner", "kitchen:kitchen" }, 16f, 24f, new[] { "Bar Manager:manager", "Bartender:waiter" }),
        ("Ballroom", new[] { "Ballroom:shop", "storeroom:storeroom" }, 8f, 20f, new[] { "Host:manager", "Attendant:waiter" }),
        ("MediumOffice", new[] { "MediumOffice:office", "meeting room:meeting room" }, 9f, 17f, new[] { "Manager:manager", "Clerk:clerk" }),
    };
    // The game's furniture cluster templates (a coat stand by the door).
    private static readonly string[] ClusterTemplates = { "CoatStand" };
    // Names for the citizens the city makes to staff the jobs nobody of People holds.
    private static readonly string[] StaffNames = { "Mara Quinn", "Otto Vance", "Nina Cole", "Pavel Ruiz", "Rosa Hart", "Sven Dahl", "Tara Finch", "Umar Reid" };
    private const string PlayerHome = "Apartment 2B";
    // The coastal boundary piece along the city's bottom edge; the plot (street, district) for each building of a preset the
    // city data lists beside the city's own (e.g. those a mod adds).
    private const string EdgePreset = "BoundaryCoastal01";
    private static readonly string[] ExtraPlot = { "Canal Road", "Harbour" };
    /// <summary>The floor plans by name, as CityData.ParseFloorData reads them.</summary>
    internal static readonly System.Collections.Generic.Dictionary<string, string> FloorData = new();
    private static GameObject _prefabs;
    // The city's television channels (schedule) and the show each has on.
    private static readonly (string Channel, string Show)[] TvChannels = { ("City TV", "Quiz"), ("Harbour News", "Weather") };
    // Items the shop sells, with prices.
    private static readonly (string Item, int Price)[] ShopItems = { ("Soda", 3), ("Sandwich", 6), ("Newspaper", 2), ("Lockpick", 15) };

    private static readonly System.Collections.Generic.Dictionary<string, ScriptableObject> Presets = new();
    private static readonly System.Collections.Generic.List<Occupation> Jobs = new();

    private static T Preset<T>(string name) where T : SoCustomComparison
    {
        if (Presets.TryGetValue(typeof(T).Name + "/" + name, out ScriptableObject found)) return (T)found;
        T p = ScriptableObject.CreateInstance<T>();
        p.name = name; p.presetName = name;
        Presets[typeof(T).Name + "/" + name] = p;
        AssetLoader.Instance.allPresets.Add(p);
        Toolbox.Instance.ProcessLoadedScriptableObject(p);
        return p;
    }

    // A preset's model: a 1 m box under the inactive holder of the prefabs, so prefabs stay out of the scene.
    private static GameObject Prefab(string name)
    {
        if (_prefabs == null) { _prefabs = new GameObject("Prefabs"); _prefabs.SetActive(false); }
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name; go.transform.SetParent(_prefabs.transform, false);
        Mesh box = go.GetComponent<MeshFilter>().sharedMesh;
        Vector3[] corners = new Vector3[8];
        for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) - 0.5f, (i >> 1) & 1, ((i >> 2) & 1) - 0.5f);
        int[] quads = { 0, 2, 3, 1, 4, 5, 7, 6, 0, 1, 5, 4, 2, 6, 7, 3, 0, 4, 6, 2, 1, 3, 7, 5 }, tris = new int[36];
        for (int i = 0; i < 36; i++) tris[i] = quads[i / 6 * 4 + new[] { 0, 1, 2, 0, 2, 3 }[i % 6]];
        box.vertices = corners; box.triangles = tris; box.RecalculateNormals(); box.RecalculateBounds();
        go.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = name };
        return go;
    }

    /// <summary>Toolbox.Start: the presets the game loads from its resources.</summary>
    internal static void LoadPresets(Toolbox toolbox)
    {
        foreach (string kind in Rooms.Keys)
        {
            AddressPreset ap = Preset<AddressPreset>(kind);
            ap.compatible.Add(Preset<LayoutConfiguration>(kind));
            foreach (string r in Rooms[kind]) ap.roomConfig.Add(Preset<RoomConfiguration>(r));
            toolbox.allAddressPresets.Add(ap);
        }
        foreach (var c in Companies) { CompanyPreset cp = Preset<CompanyPreset>(c.Preset); Preset<AddressPreset>(Kind(c.Address)).company = cp; cp.jobs = c.Jobs; cp.hours = new Vector2(c.Start, c.End); }
        foreach (string c in ClusterTemplates)
        {
            FurnitureCluster fc = Preset<FurnitureCluster>(c); fc.allowInCompanies = true;
            fc.clusterElements.Add(new FurnitureCluster.FurnitureClusterRule { furnitureClass = Preset<FurnitureClass>(c) });
            toolbox.allFurnitureClusters.Add(fc);
        }
        Preset<CompanyPreset>("Shop").enableSelling = true;
        foreach (string[] b in Buildings) { BuildingPreset bp = Preset<BuildingPreset>(b[0]); bp.floorCount = b.Length - 3; AssetLoader.Instance.allBuildingData.Add(bp); FloorPlans(b, bp); }
        BuildingPreset edge = Preset<BuildingPreset>(EdgePreset); edge.boundary = true; edge.nonEnterable = true; edge.prefab = Prefab("Sea wall");
        // The sea wall's railing along its top.
        GameObject railing = Prefab("Railing"); railing.transform.SetParent(edge.prefab.transform, false); railing.transform.localPosition = Vector3.up; railing.transform.localScale = new Vector3(1f, 0.1f, 0.1f);
        AssetLoader.Instance.allBuildingData.Add(edge);
        foreach (string[] rooms in Rooms.Values) foreach (string r in rooms) { RoomConfiguration rc = Preset<RoomConfiguration>(r); rc.lightsOnAtStart = true; rc.roomType = Preset<RoomTypePreset>(r); AssetLoader.Instance.allRoomConfigurations.Add(rc); }
        foreach (var g in GamePlaces)
        {
            AddressPreset ap = Preset<AddressPreset>(g.Address);
            foreach (string r in g.Rooms)
            {
                string[] t = r.Split(':');
                RoomConfiguration rc = Preset<RoomConfiguration>(t[0]);
                if (rc.roomType == null) { rc.lightsOnAtStart = true; rc.roomType = Preset<RoomTypePreset>(t[1]); rc.roomClass = Preset<RoomClassPreset>(t[0]); AssetLoader.Instance.allRoomConfigurations.Add(rc); Preset<RoomTypeFilter>(t[0]).roomClasses.Add(rc.roomClass); }
                ap.roomConfig.Add(rc);
            }
            ap.company = Preset<CompanyPreset>(g.Address); ap.company.jobs = g.Jobs; ap.company.hours = new Vector2(g.Start, g.End);
            toolbox.allAddressPresets.Add(ap);
        }
        foreach (string f in new[] { "Bed", "Desk", "Shelf", "Counter" })
        {
            FurniturePreset fp = Preset<FurniturePreset>(f);
            fp.purchasable = true;
            FurnitureClass fc = Preset<FurnitureClass>(f); fc.objectSize = f == "Desk" ? new Vector2(2, 1) : Vector2.one; fp.classes.Add(fc);
            if (f == "Shelf" || f == "Counter") fp.prefab = Prefab(f);
            toolbox.allFurniture.Add(fp);
        }
        // The furniture each room class takes (shelves in the game places' shop rooms).
        foreach (RoomConfiguration rc in AssetLoader.Instance.allRoomConfigurations) if (rc.roomClass != null && rc.roomType.name == "shop") toolbox.furnitureRoomTypeRef[rc.roomClass] = new List<FurniturePreset> { Presets["FurniturePreset/Shelf"] as FurniturePreset };
        foreach (string i in new[] { "Computer", "Telephone", "Bed", "Note", "JobNote", "Battery9V", "Tracker", "Lighter", "ChocolateBar", "StarchKola" }) toolbox.objectPresetDictionary[i] = Preset<InteractablePreset>(i);
        // Pieces with interactables built in: a home's wardrobe, a counter's till, an office's corkboard.
        foreach (var (f, thing) in new[] { ("Wardrobe", "Wardrobe"), ("Counter", "CashRegister"), ("Corkboard", "Corkboard") })
        {
            FurniturePreset fp = Preset<FurniturePreset>(f);
            if (!toolbox.allFurniture.Contains(fp)) { fp.classes.Add(Preset<FurnitureClass>(f)); toolbox.allFurniture.Add(fp); }
            fp.integratedInteractables.Add(new FurniturePreset.IntegrateableInteractable { preset = Preset<InteractablePreset>(thing) });
        }
        // The decor editor's window.
        Preset<InteractablePreset>("ApartmentDecor");
        // What the player does with a computer (using it switches it on) and a citizen, on the primary key.
        Preset<InteractablePreset>("Computer").actions.Add(new InteractablePreset.InteractionAction { interactionName = "Use", action = Preset<AIActionPreset>("UseComputer"), keyOverride = InteractablePreset.InteractionKey.Primary, effectSwitchStates = { new InteractablePreset.SwitchState { state = true } } });
        Preset<InteractablePreset>("Citizen").actions.Add(new InteractablePreset.InteractionAction { interactionName = "Talk", action = Preset<AIActionPreset>("TalkTo"), keyOverride = InteractablePreset.InteractionKey.Primary });
        // A computer's operating system: its login and desktop screens and the apps it comes with.
        InteractablePreset pc = Preset<InteractablePreset>("Computer"); pc.logInApp = Preset<CruncherAppPreset>("Login"); pc.desktopApp = Preset<CruncherAppPreset>("Desktop"); pc.additionalApps.Add(Preset<CruncherAppPreset>("VMail"));
        // The VMail app's screen content.
        GameObject vmail = new GameObject("VMail"); vmail.transform.SetParent(Prefab("VMail").transform.parent, false); vmail.AddComponent<VMailApp>();
        Preset<CruncherAppPreset>("VMail").appContent.Add(vmail);
        // The desktop's screen content: the whole screen, with its icons.
        GameObject desktop = new GameObject("Desktop"); desktop.transform.SetParent(vmail.transform.parent, false);
        RectTransform whole = desktop.AddComponent<RectTransform>(); whole.anchorMin = Vector2.zero; whole.anchorMax = Vector2.one; whole.sizeDelta = Vector2.zero;
        desktop.AddComponent<DesktopApp>();
        pc.desktopApp.appContent.Add(desktop);
        // The foods carry their retail (consumable) data.
        foreach (string f in new[] { "ChocolateBar", "StarchKola", "Note" }) Preset<InteractablePreset>(f).retailItem = Preset<RetailItemPreset>(f);
        // The drinks are held in first person as a drink.
        foreach (string d in new[] { "StarchKola", "Soda" }) Preset<InteractablePreset>(d).fpsItem = Preset<FirstPersonItem>("Drink");
        // The shop menus.
        foreach (string m in new[] { "PawnShop", "WeaponsDealer", "BlackmarketTrader", "PoliceAutomat", "Supermarket", "SupermarketShelf", "Chemist", "Hardware" }) Preset<MenuPreset>(m);
        foreach (var s in ShopItems) { InteractablePreset ip = Preset<InteractablePreset>(s.Item); ip.isInventoryItem = true; ip.spawnable = true; ip.value = new Vector2(s.Price, s.Price); toolbox.objectPresetDictionary[s.Item] = ip; }
        // The shop sells from its menu, and its cash register's "Buy" opens the buy window.
        foreach (var s in ShopItems) Preset<MenuPreset>("Supermarket").itemsSold.Add(Preset<InteractablePreset>(s.Item));
        Preset<CompanyPreset>("Shop").menus.Add(Preset<MenuPreset>("Supermarket"));
        toolbox.objectPresetDictionary["CashRegister"] = Preset<InteractablePreset>("CashRegister");
        Preset<InteractablePreset>("CashRegister").actions.Add(new InteractablePreset.InteractionAction { interactionName = "Buy", specialCase = InteractablePreset.InteractionAction.SpecialCase.openBuyInterface });
        StreetTilePreset tile = Preset<StreetTilePreset>("StreetShort"); tile.sectionType = StreetTilePreset.StreetSection.streetShort;
        GameObject road = Prefab("Road"); Material roadMat = road.GetComponent<MeshRenderer>().sharedMaterial;
        tile.prefabList.Add(new StreetTilePreset.StreetSectionModel { prefab = road, normalMaterial = roadMat, rainMaterial = roadMat });
        toolbox.allStreetTiles.Add(tile);
        Preset<RoomConfiguration>("street").roomClass = Preset<RoomClassPreset>("Street");
        FurnitureCluster bins = Preset<FurnitureCluster>("StreetBins"); bins.allowOnStreets = true;
        bins.clusterElements.Add(new FurnitureCluster.FurnitureClusterRule { furnitureClass = Preset<FurnitureClass>("Bin") });
        toolbox.allFurnitureClusters.Add(bins);
        // A game sync disk with its disk item.
        SyncDiskPreset disk = Preset<SyncDiskPreset>("Eyes"); disk.interactable = Preset<InteractablePreset>("SyncDisk"); disk.mainEffect1 = SyncDiskPreset.Effect.NoLoitering; toolbox.allSyncDisks.Add(disk);
        // Two game books, each with its own cover.
        foreach (string b in new[] { "HarbourTales", "TheLongNight" }) { BookPreset book = Preset<BookPreset>(b); book.bookName = b; book.bookMaterial = new Material(Shader.Find("HDRP/Lit")) { name = b }; toolbox.allBooks.Add(book); }
        // A book on a shelf and one lying about, each read by opening it.
        foreach (string b in new[] { "Book", "BookNonShelf" })
        {
            InteractablePreset.InteractionAction read = new InteractablePreset.InteractionAction { interactionName = "Read" };
            read.effectSwitchStates.Add(new InteractablePreset.SwitchState { state = true });
            Preset<InteractablePreset>(b).actions.Add(read); toolbox.objectPresetDictionary[b] = Preset<InteractablePreset>(b);
        }
        InteriorControls.Instance.bookNonShelf = Preset<InteractablePreset>("BookNonShelf");
        // The game's pictures, one per orientation (graffiti: a poster on a wall), each a 512 px texture on its material at 2 mm a pixel.
        foreach (ArtPreset.ArtOrientation o in new[] { ArtPreset.ArtOrientation.landscape, ArtPreset.ArtOrientation.picture, ArtPreset.ArtOrientation.portrait, ArtPreset.ArtOrientation.graffiti })
        {
            ArtPreset art = Preset<ArtPreset>("Art" + o); art.material = new Material(Shader.Find("HDRP/Lit")) { name = "Art" + o };
            art.material.SetTexture("_BaseColorMap", new Texture2D(512, 512) { name = "Art" + o }); art.pixelScaleMultiplier = 0.002f;
            art.orientationCompatibility.Add(o); toolbox.allArt.Add(art);
        }
        // A picture frame: furniture that hangs the game's art of its orientation.
        FurniturePreset frame = Preset<FurniturePreset>("Picture frame"); frame.isArt = true; frame.artOrientation = ArtPreset.ArtOrientation.landscape;
        frame.classes.Add(Preset<FurnitureClass>("Picture frame")); toolbox.allFurniture.Add(frame);
        // The game's sound events, each held by the audio controls under its name.
        foreach (PropertyInfo p in typeof(AudioControls).GetProperties())
            if (p.PropertyType == typeof(AudioEvent)) { AudioEvent e = Preset<AudioEvent>(p.Name); e.guid = "event:/UI/" + p.Name; p.SetValue(AudioControls.Instance, e); }
        // A killer style that paints text on walls.
        Preset<MurderMO>("Painter").graffiti.Add(new MurderMO.Graffiti { preset = Preset<InteractablePreset>("Graffiti"), color = Color.red, size = 2f });
        // The case a murder makes (of the first case type), which the killer style is for.
        Preset<MurderPreset>("Murder").frequency = 1; Preset<MurderMO>("Painter").compatibleWith.Add(Preset<MurderPreset>("Murder"));
        // The wardrobe: each piece with the body parts it covers and the outfits it goes in.
        foreach (var (name, covers, category) in Clothes)
        {
            ClothesPreset cp = Preset<ClothesPreset>(name); cp.outfitCategories.Add(category);
            foreach (CitizenOutfitController.CharacterAnchor a in covers) cp.covers.Add(a);
            cp.baseColourSource = cp.colour1Source = cp.colour2Source = cp.colour3Source = ClothesPreset.ClothingColourSource.NoColourChange;
            cp.suitableForGenders.Add(Human.Gender.female); cp.suitableForGenders.Add(Human.Gender.male); cp.suitableForBuilds.Add(Descriptors.BuildType.average);
            toolbox.allClothes.Add(cp); toolbox.clothesDictionary[name] = cp;
        }
        foreach (string j in SideJobs) Preset<JobPreset>(j).frequency = 1;
        foreach (string i in new[] { "Fingerprint", "Footprint" }) toolbox.objectPresetDictionary[i] = Preset<InteractablePreset>(i);
        // The things people touch take their prints; a book is a small thing one pockets (an inventory item, spawnable, with its model, worth something).
        foreach (string i in new[] { "Door lock", "Telephone", "Computer", "Book", "Wardrobe", "CashRegister" }) { InteractablePreset ip = Preset<InteractablePreset>(i); ip.fingerprintsEnabled = ip.enableDynamicFingerprints = true; }
        InteractablePreset pocket = Preset<InteractablePreset>("Book"); pocket.isInventoryItem = true; pocket.spawnable = true; pocket.prefab = Prefab("Book"); pocket.value = new Vector2(2, 5);
        // What the player carries (a note, the things one pockets) is picked up, on the primary key.
        InteractablePreset.InteractionAction pickUp = new InteractablePreset.InteractionAction { interactionName = "Pick up", action = Preset<AIActionPreset>("PickUp"), keyOverride = InteractablePreset.InteractionKey.Primary };
        foreach (ScriptableObject o in Presets.Values) if (o is InteractablePreset ip && (ip.isInventoryItem || ip.name == "Note")) ip.actions.Add(pickUp);
        foreach (var (occupation, clothes) in Uniforms) foreach (string c in clothes) Preset<OccupationPreset>(occupation).workOutfit.Add(Preset<ClothesPreset>(c));
        GameplayControls gc = GameplayControls.Instance;
        gc.publicYearZero = 1979; gc.startingYear = 0; gc.dayZero = 6; gc.yearZeroLeapYearCycle = 1;
        gc.citizenSightRange = 20f; gc.citizenFOV = 120f; gc.minimumStealthDetectionRange = 1.5f;
        gc.bleedingSpatter = Preset<SpatterPatternPreset>("Bleeding");
    }

    // The building's floor plans, as the game ships them (AssetLoader.allFloorData, the preset's floor layouts): per floor each
    // unit ("a_d") of its address kind ("p_n"), each room ("r_d") on the cells ("n_d") Floors lays it on.
    private static void FloorPlans(string[] b, BuildingPreset bp)
    {
        for (int f = 3; f < b.Length; f++)
        {
            JsonArray units = new();
            string[] addresses = b[f].Split('|');
            for (int i = 0; i < addresses.Length; i++)
            {
                string[] rooms = Rooms[addresses[i].Split(':')[1]];
                JsonArray plan = new();
                for (int r = 0; r < rooms.Length; r++)
                {
                    JsonArray cells = new();
                    for (int n = 0; n < RoomWidth * RoomDepth; n++) cells.Add(new JsonObject { ["f_c"] = new JsonObject { ["x"] = i * 5 + n % RoomWidth, ["y"] = r * RoomDepth + n / RoomWidth } });
                    plan.Add(new JsonObject { ["l"] = rooms[r], ["n_d"] = cells });
                }
                units.Add(new JsonObject { ["p_n"] = addresses[i].Split(':')[1], ["vs"] = new JsonArray(new JsonObject { ["r_d"] = plan }) });
            }
            TextAsset asset = new TextAsset(new JsonObject { ["a_d"] = units }.ToJsonString()) { name = b[0] + " floor " + (f - 3) };
            AssetLoader.Instance.allFloorData.Add(asset);
            BuildingPreset.InteriorFloorSetting setting = new BuildingPreset.InteriorFloorSetting { floorsWithThisSetting = 1 };
            setting.blueprints.Add(asset); bp.floorLayouts.Add(setting);
        }
    }

    /// <summary>Strings.LoadTextFiles: the game's text files, here the names of the city's places.</summary>
    internal static Dictionary<string, Dictionary<string, Strings.DisplayString>> TextFiles()
    {
        Dictionary<string, Dictionary<string, Strings.DisplayString>> table = new();
        Dictionary<string, Strings.DisplayString> names = new();
        foreach (string[] b in Buildings) names[b[0]] = new Strings.DisplayString { displayStr = b[0] };
        names[EdgePreset] = new Strings.DisplayString { displayStr = "Sea wall" };
        foreach (string kind in Rooms.Keys) names[kind] = new Strings.DisplayString { displayStr = kind };
        table["names.rooms"] = names;
        table["ui.interface"] = new Dictionary<string, Strings.DisplayString>();
        return table;
    }

    private static string Kind(string address)
    {
        foreach (string[] b in Buildings) for (int f = 3; f < b.Length; f++) foreach (string a in b[f].Split('|')) if (a.Split(':')[0] == address) return a.Split(':')[1];
        return null;
    }

    private static T Make<T>(string name, Transform parent = null) where T : Component
    {
        GameObject go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    internal static bool IsLeap(int year, int epoch, int leap0) => ((year - epoch + leap0) % 4 + 4) % 4 == 3;
    internal static int MonthLength(int month, bool leap) => month == 1 ? (leap ? 29 : 28) : (month == 3 || month == 5 || month == 8 || month == 10 ? 30 : 31);

    internal static bool IsShiftTime(Company c, float hour)
    {
        foreach (Occupation o in c.companyRoster) if (hour >= o.startTimeDecimalHour && hour < o.endTimeDecialHour) return true;
        return false;
    }

    /// <summary>The work of one load state.</summary>
    internal static void Build(CityConstructor cc, CityConstructor.LoadState state)
    {
        CityData city = CityData.Instance;
        switch (state)
        {
            case CityConstructor.LoadState.parsingFile:
                // A load during a session builds the city anew: what the old city filled goes.
                Jobs.Clear(); city.roomDirectory.Clear(); city.roomDictionary.Clear();
                city.addressDirectory.Clear(); city.addressDictionary.Clear(); city.citizenDirectory.Clear(); city.companyDirectory.Clear(); city.floorDirectory.Clear();
                city.streetDirectory.Clear(); city.doorDictionary.Clear(); city.phoneDictionary.Clear(); CityBuildings.Instance.buildingDirectory.Clear();
                city.cityName = Name; city.seed = Name; city.citySize = new Vector2(4, 2);
                city.ParseFloorData();
                PathFinder.Instance.nodeMap.Clear(); PathFinder.Instance.nodeSize = new Vector3(NodeSize, NodeSize, FloorHeight);
                break;
            case CityConstructor.LoadState.setupCityBoundary:
                city.boundaryLeft = 0; city.boundaryDown = 0; city.boundaryRight = 4; city.boundaryUp = 2;
                for (int x = 0; x < city.boundaryRight; x++) Edge(x);
                break;
            case CityConstructor.LoadState.generateDistricts:
                foreach (string[] b in Buildings) District(b[2]);
                break;
            case CityConstructor.LoadState.generateBuildings:
                for (int i = 0; i < Buildings.Length; i++) Building(city, i, Presets["BuildingPreset/" + Buildings[i][0]] as BuildingPreset, Buildings[i][1], Buildings[i][2]);
                foreach (BuildingPreset bp in AssetLoader.Instance.allBuildingData)
                    if (!Presets.ContainsValue(bp) && !bp.boundary && !bp.boundaryCorner) Building(city, CityBuildings.Instance.buildingDirectory.Count, bp, ExtraPlot[0], ExtraPlot[1]);
                break;
            case CityConstructor.LoadState.generateBlueprints:
                cc.GetComponent<RoomsLoader>().StartLoading();
                foreach (NewBuilding b in CityBuildings.Instance.buildingDirectory) if (b.buildingID < Buildings.Length) Floors(city, b); else Blueprints(city, b);
                break;
            case CityConstructor.LoadState.generateCompanies:
                // Each address its purpose, and its rooms the purpose's configuration for their room type.
                foreach (NewAddress a in city.addressDirectory) { a.AssignPurpose(); if (a.addressPreset != null) foreach (NewRoom r in a.rooms) foreach (RoomConfiguration rc in a.addressPreset.roomConfig) if (rc.roomType == r.preset.roomType) r.SetConfiguration(rc); }
                foreach (NewAddress a in city.addressDirectory) if (a.addressPreset != null && a.addressPreset.company != null) Company(city, a);
                break;
            case CityConstructor.LoadState.connectRooms:
                foreach (NewAddress a in city.addressDirectory) Door(city, a);
                foreach (NewAddress a in city.addressDirectory) Passcode(a);
                break;
            case CityConstructor.LoadState.generateCitizens:
                foreach (var p in People) Citizen(city, p);
                // The jobs nobody holds are staffed by citizens the city makes for them (they have no home).
                foreach (Occupation o in Jobs.ToArray()) if (o.employee == null) { string[] n = StaffNames[Jobs.IndexOf(o) % StaffNames.Length].Split(' '); Citizen(city, (n[0], n[1], (Human.Gender)(Jobs.IndexOf(o) % 2), null, Jobs.IndexOf(o))); }
                Home(Player.Instance, Address(city, PlayerHome));
                Player.Instance.firstName = "Sam"; Player.Instance.surName = "Reyes"; Player.Instance.citizenName = "Sam Reyes";
                Player.Instance.movementWalkSpeed = WalkSpeed; Player.Instance.movementRunSpeed = RunSpeed; Player.Instance.isSeenByOthers = true;
                Player.Instance.maximumHealth = Player.Instance.currentHealth = 1f;
                break;
            case CityConstructor.LoadState.generateRelationships:
                Relationships(city);
                break;
            case CityConstructor.LoadState.generateEvidence:
                foreach (Citizen c in city.citizenDirectory) c.interactable.evidence = c.evidenceEntry = new EvidenceWitness { evID = "citizen" + c.humanID, name = c.GetCitizenName(), interactable = c.interactable };
                foreach (NewAddress a in city.addressDirectory) a.evidenceEntry = new Evidence { evID = "address" + a.id, name = a.name };
                break;
            case CityConstructor.LoadState.generateInteriors:
                cc.GetComponent<InteriorCreator>().StartLoading();
                foreach (NewAddress a in city.addressDirectory) GenerationController.Instance.GenerateAddressDecor(a);
                break;
            case CityConstructor.LoadState.prepareCitizens:
                // Each at home, the people of one home on nodes of their own; the staff with no home at work.
                foreach (Citizen c in city.citizenDirectory)
                {
                    if (c.home == null) { c.Teleport(c.job.employer.address.GetDestinationNode()); continue; }
                    int i = 0;
                    while (i < c.home.inhabitants.Count - 1 && c.home.inhabitants[i] != c) i++;
                    c.Teleport(c.home.nodes[Math.Min(i, c.home.nodes.Count - 1)]);
                }
                Player.Instance.Teleport(Player.Instance.home.GetDestinationNode());
                Player.Instance.AddToKeyring(Player.Instance.home, false);
                break;
            case CityConstructor.LoadState.loadObjects:
                cc.GetComponent<ObjectsCreator>().StartLoading();
                break;
            case CityConstructor.LoadState.loadState:
                // The rooms as the save has them ("room <id> <configuration>").
                foreach (string line in System.IO.File.ReadAllLines(RestartSafeController.Instance.saveStateFileInfo.FullName))
                {
                    string[] r = line.Split(' ', 3);
                    if (r.Length == 3 && r[0] == "room" && city.roomDictionary.TryGetValue(int.Parse(r[1]), out NewRoom room)) room.Load(new CitySaveData.RoomCitySave { id = int.Parse(r[1]), preset = r[2] }, room.gameLocation);
                }
                break;
            case CityConstructor.LoadState.finalizing:
                SessionData.Instance.SetGameTime(StartHour);
                Television(SessionData.Instance);
                foreach (Company c in city.companyDirectory) c.openForBusinessActual = IsShiftTime(c, StartHour);
                SideJobController jobs = SideJobController.Instance;
                jobs.jobTracking.Clear(); jobs.allJobsDictionary.Clear(); jobs.enableJobs = true;
                foreach (string j in SideJobs) jobs.jobTracking.Add(new SideJobController.JobTracking { preset = Presets["JobPreset/" + j] as JobPreset });
                jobs.JobCreationCheck();
                break;
        }
    }

    // The city's channels, each on air with its schedule's show: a picture sheet shown a cell at a time on every television.
    private static void Television(SessionData session)
    {
        session.televisionChannels.Clear();
        foreach (var (channel, show) in TvChannels)
            session.televisionChannels.Add(new SessionData.TelevisionChannel { broadcastMaterialInstanced = new Material(Shader.Find("HDRP/Lit")) { name = channel },
                currentBroadcastSchedule = new SessionData.TelevisionPreset { name = channel }, currentShow = new SessionData.TelevisionPreset { name = show, spriteSheet = new Texture2D(8, 8) { name = show } } });
    }

    private static DistrictController District(string name)
    {
        foreach (DistrictController d in CityDistricts.Instance.districtDirectory) if (d.name == name) return d;
        DistrictController dc = Make<DistrictController>(name);
        dc.districtID = CityDistricts.Instance.districtDirectory.Count;
        CityDistricts.Instance.districtDirectory.Add(dc);
        return dc;
    }

    private static StreetController Street(CityData city, string name, DistrictController district)
    {
        foreach (StreetController s in city.streetDirectory) if (s.name == name) return s;
        StreetController st = Make<StreetController>(name);
        st.streetID = city.streetDirectory.Count; st.district = district; st.isOutside = true; st.isAlley = name.Contains("Alley"); st.thisAsStreet = st;
        city.streetDirectory.Add(st);
        // The street 20 nodes long, up to the next one, so from anywhere on it its far nodes are more than 12 m off; each of its nodes listed.
        foreach (NewNode n in Room(city, st, null, null, "street", new Vector3Int(st.streetID * 20, -RoomDepth - 1, 0), null, 20).GetNodes()) st.nodes.Add(n);
        return st;
    }

    private static void Building(CityData city, int index, BuildingPreset preset, string street, string district)
    {
        CityTile tile = Make<CityTile>("Tile " + index);
        tile.cityCoord = new Vector2Int(index, 0);
        NewBuilding b = Make<NewBuilding>(preset.presetName);
        b.buildingID = index; b.globalTileCoords = new Vector3Int(index, 0, 0);
        b.worldPosition = new Vector3(index * 10 * NodeSize, 0f, 0f);
        b.transform.position = b.worldPosition;
        b.street = Street(city, street, District(district));
        CityBuildings.Instance.buildingDirectory.Add(b);
        b.Setup(tile, preset, false);
        b.SetupModel();
        b.SetupEmissionTexture();
        b.UpdateColourSchemeAndMaterials();
    }

    private static void Floors(CityData city, NewBuilding b)
    {
        string[] spec = Buildings[b.buildingID];
        for (int f = 3; f < spec.Length; f++)
        {
            NewFloor floor = Make<NewFloor>(spec[0] + " floor " + (f - 3), b.transform);
            floor.building = b; floor.floor = f - 3; floor.floorID = city.floorDirectory.Count; floor.floorName = floor.name;
            b.floors[floor.floor] = floor;
            city.floorDirectory.Add(floor);
            string[] addresses = spec[f].Split('|');
            for (int i = 0; i < addresses.Length; i++)
            {
                string[] a = addresses[i].Split(':');
                NewAddress ad = AddAddress(city, b, floor, a[0], a[1]);
                string[] rooms = Rooms[a[1]];
                for (int r = 0; r < rooms.Length; r++) Room(city, ad, b, floor, rooms[r], new Vector3Int(b.buildingID * 10 + i * 5, r * RoomDepth, floor.floor));
            }
        }
    }

    private static NewAddress AddAddress(CityData city, NewBuilding b, NewFloor floor, string name, string layout)
    {
        NewAddress ad = Make<NewAddress>(name, floor.transform);
        ad.id = city.addressDirectory.Count + 1; ad.building = b; ad.floor = floor; ad.district = b.street.district; ad.thisAsAddress = ad;
        ad.preset = Preset<LayoutConfiguration>(layout);
        ad.isLobby = layout == "lobby";
        ad.isOutside = ad.isOutsideAddress = layout == "park";
        if (layout == "apartment") ad.residence = new ResidenceController { address = ad };
        city.addressDirectory.Add(ad); city.addressDictionary[ad.id] = ad; floor.addresses.Add(ad);
        return ad;
    }

    // The floors of a building of a preset from elsewhere: per floor setting from the ground up, floors of its first blueprint's
    // plan (CityData.ParseFloorData), each unit ("a_d") an address of its type ("p_n"), each room ("r_d") on its cells ("n_d").
    private static void Blueprints(CityData city, NewBuilding b)
    {
        int f = 0;
        foreach (BuildingPreset.InteriorFloorSetting s in b.preset.floorLayouts)
            for (int n = 0; n < s.floorsWithThisSetting; n++, f++)
            {
                NewFloor floor = Make<NewFloor>(b.name + " floor " + f, b.transform);
                floor.building = b; floor.floor = f; floor.floorID = city.floorDirectory.Count; floor.floorName = s.blueprints[0].name;
                b.floors[f] = floor;
                city.floorDirectory.Add(floor);
                JsonArray units = JsonNode.Parse(FloorData[floor.floorName])["a_d"].AsArray();
                for (int i = 0; i < units.Count; i++)
                {
                    NewAddress ad = AddAddress(city, b, floor, b.name + " " + f + (char)('A' + i), (string)units[i]["p_n"]);
                    foreach (JsonNode r in units[i]["vs"][0]["r_d"].AsArray())
                    {
                        System.Collections.Generic.List<Vector2Int> cells = new();
                        foreach (JsonNode c in r["n_d"].AsArray()) cells.Add(new Vector2Int((int)c["f_c"]["x"], (int)c["f_c"]["y"]));
                        Room(city, ad, b, floor, (string)r["l"], new Vector3Int(b.buildingID * 10, 0, f), cells);
                    }
                }
            }
    }

    // An edge tile below the city's bottom row with the boundary piece on it, set up as the game sets up boundary buildings.
    private static void Edge(int x)
    {
        CityTile tile = Make<CityTile>("Edge tile " + x);
        tile.cityCoord = new Vector2Int(x, -1);
        NewBuilding b = Make<NewBuilding>("Edge " + x);
        b.globalTileCoords = new Vector3Int(x, -1, 0); b.worldPosition = new Vector3(x * 10 * NodeSize, 0f, -10 * NodeSize);
        b.transform.position = b.worldPosition;
        b.Setup(tile, Presets["BuildingPreset/" + EdgePreset] as BuildingPreset, false);
        b.SetupModel();
    }

    // A room of the location; on the plan's cells when given, else on a block of width (RoomWidth) by RoomDepth nodes from coord; each node in the node map by its coordinate.
    private static NewRoom Room(CityData city, NewGameLocation location, NewBuilding b, NewFloor floor, string preset, Vector3Int coord, System.Collections.Generic.List<Vector2Int> cells = null, int width = RoomWidth)
    {
        NewRoom room = Make<NewRoom>(preset, location.transform);
        room.roomID = city.roomDirectory.Count + 1; room.gameLocation = location; room.building = b; room.floor = floor;
        room.preset = Preset<RoomConfiguration>(preset);
        room.mainLightStatus = room.preset.lightsOnAtStart;
        location.rooms.Add(room); city.roomDirectory.Add(room); city.roomDictionary[room.roomID] = room;
        for (int n = 0; n < (cells?.Count ?? width * RoomDepth); n++)
        {
            Vector3Int c = cells != null ? new Vector3Int(coord.x + cells[n].x, cells[n].y, coord.z) : new Vector3Int(coord.x + n % width, coord.y + n / width, coord.z);
            NewNode node = new NewNode { room = room, gameLocation = location, building = b, floor = floor, nodeCoord = c, isOutside = location.isOutside, floorCoord = cells?[n] ?? new Vector2Int(c.x, c.y) };
            node.position = new Vector3(c.x * NodeSize, c.z * FloorHeight, c.y * NodeSize);
            node.defaultSpace = new Il2CppSystem.Object();   // the node's free space: one stands on it
            room.nodes.Add(node); PathFinder.Instance.nodeMap[new Vector3(c.x, c.y, c.z)] = node;
            if (location is NewAddress ad) ad.nodes.Add(node);
        }
        room.middleRoomPosition = room.GetNodes()[room.nodes.Count / 2].position;
        // The room's floor under its cells, as the game's floor pieces are (what stands or is put in the room finds it by a ray).
        Bounds under = new Bounds(room.middleRoomPosition, Vector3.zero);
        foreach (NewNode n in room.GetNodes()) under.Encapsulate(n.position);
        BoxCollider floorBox = Make<BoxCollider>(preset + " floor", room.transform);
        floorBox.transform.position = under.center + Vector3.down * 0.05f; floorBox.size = new Vector3(under.size.x + NodeSize, 0.1f, under.size.z + NodeSize);
        return room;
    }

    private static void Company(CityData city, NewAddress ad)
    {
        Company c = new Company { companyID = city.companyDirectory.Count + 1, name = ad.name, shortName = ad.name.Split(' ')[0], address = ad, placeOfBusiness = ad, preset = ad.addressPreset.company };
        ad.company = c;
        // The jobs of the company's preset.
        foreach (string j in c.preset.jobs ?? Array.Empty<string>())
        {
            string[] t = j.Split(':');
            Occupation o = new Occupation { id = Jobs.Count + 1, name = t[0], employer = c, preset = Preset<OccupationPreset>(t[1]), startTimeDecimalHour = c.preset.hours.x, endTimeDecialHour = c.preset.hours.y, paygrade = 1f, isOwner = t[1] == "owner" };
            c.companyRoster.Add(o); Jobs.Add(o);
        }
        if (c.preset.enableSelling) foreach (MenuPreset m in c.preset.menus) foreach (InteractablePreset i in m.itemsSold) c.prices[i] = Mathf.RoundToInt(i.value.x);
        city.companyDirectory.Add(c);
    }

    private static NewAddress Address(CityData city, string name)
    {
        foreach (NewAddress a in city.addressDirectory) if (a.name == name) return a;
        return null;
    }

    private static void Door(CityData city, NewAddress ad)
    {
        NewNode node = ad.GetDestinationNode();
        NewWall wall = Make<NewWall>(ad.name + " wall", ad.transform);
        wall.id = city.doorDictionary.Count + 1; wall.node = node; node.walls.Add(wall);
        // A plain wall beside the door, half a cell over.
        NewWall side = Make<NewWall>(ad.name + " side wall", ad.transform); side.node = node; side.wallOffset = new Vector2(0.5f, 0f);
        side.preset = Preset<DoorPairPreset>("Wall"); side.preset.sectionClass = DoorPairPreset.WallSectionClass.solidWall; node.walls.Add(side);
        NewDoor door = Make<NewDoor>(ad.name + " door", wall.transform);
        door.name = ad.name + " door"; door.wall = wall; wall.door = door; door.isClosed = true;
        door.isLocked = ad.residence != null;
        door.lockInteractableFront = Interactable(city, Preset<InteractablePreset>("Door lock"), null, node);
        door.lockInteractableFront.locked = door.isLocked; door.lockInteractableFront.objectRef = door;
        ad.doors.Add(door); city.doorDictionary[wall.id] = door;
        NewNode outside = ((StreetController)ad.building.street).nodes[0];
        NewNode.NodeAccess entrance = new NewNode.NodeAccess { fromNode = outside, toNode = node, door = door, accessType = NewNode.NodeAccess.AccessType.door, position = node.position, worldAccessPoint = node.position };
        ad.entrances.Add(entrance); node.room.entrances.Add(entrance);
    }

    // The address's passcode, four digits drawn for it; an office's door has a keypad lock that takes it.
    private static void Passcode(NewAddress ad)
    {
        System.Random digits = new System.Random(ad.id);
        ad.passcode = new GameplayController.Passcode { type = (GameplayController.PasscodeType)2, id = ad.id };
        for (int i = 0; i < 4; i++) ad.passcode.digits.Add(digits.Next(10));
        if (ad.preset.name != "office") return;
        NewDoor door = ad.doors[0];
        door.preset = Preset<DoorPreset>("Keypad"); door.preset.lockType = (DoorPreset.LockType)2;
        door.lockInteractableFront.passcode = ad.passcode; door.lockInteractableFront.passwordSource = ad;
    }

    private static void Citizen(CityData city, (string First, string Sur, Human.Gender Gender, string Home, int Job) p)
    {
        Citizen c = Make<Citizen>(p.First + " " + p.Sur);
        c.humanID = city.citizenDirectory.Count + 2; c.firstName = p.First; c.surName = p.Sur; c.citizenName = c.name; c.casualName = p.First; c.gender = p.Gender;
        c.descriptors = new Descriptors { heightCM = 170 };
        c.maximumHealth = c.currentHealth = 1f; c.maxNerve = c.currentNerve = 1f; c.movementWalkSpeed = WalkSpeed; c.movementRunSpeed = RunSpeed;
        c.birthday = (1 + c.humanID * 2) + "/" + (1 + c.humanID % 12); c.attractedTo.Add(p.Gender == Human.Gender.male ? Human.Gender.female : Human.Gender.male);
        c.ai = c.gameObject.AddComponent<NewAIController>(); c.ai.human = c;
        c.seesOthers = c.isSeenByOthers = true;
        c.lookAtThisTransform = new GameObject("Eyes").transform; c.lookAtThisTransform.SetParent(c.transform, false); c.lookAtThisTransform.localPosition = new Vector3(0f, 1.6f, 0f);
        c.speechController = c.gameObject.AddComponent<SpeechController>();
        // The citizen's talk interactable, with its controller on the citizen.
        c.interactable = new Interactable { preset = Preset<InteractablePreset>("Citizen"), isActor = c, belongsTo = c, name = c.name };
        c.interactable.controller = c.gameObject.AddComponent<InteractableController>(); c.interactable.controller.interactable = c.interactable;
        c.outfitController = c.gameObject.AddComponent<CitizenOutfitController>(); c.outfitController.currentOutfit = ClothesPreset.OutfitCategory.casual;
        foreach (ClothesPreset.OutfitCategory cat in new[] { ClothesPreset.OutfitCategory.casual, ClothesPreset.OutfitCategory.bed, ClothesPreset.OutfitCategory.smart })
        {
            CitizenOutfitController.Outfit outfit = new CitizenOutfitController.Outfit { category = cat };
            foreach (var cl in Clothes) if (cl.Category == cat) outfit.clothes.Add(new CitizenOutfitController.OutfitClothes { clothes = cl.Name, baseColor = Color.white });
            c.outfitController.outfits.Add(outfit);
        }
        if (p.Home != null) Home(c, Address(city, p.Home)); else c.isHomeless = true;
        if (p.Job >= 0) c.SetJob(Jobs[p.Job]);
        if (c.job != null && c.job.isOwner) c.job.employer.director = c;
        city.citizenDirectory.Add(c);
    }

    private static void Home(Human h, NewAddress home)
    {
        h.SetResidence(home.residence);
        home.owners.Add(h);
    }

    private static void Relationships(CityData city)
    {
        foreach (Citizen a in city.citizenDirectory)
            foreach (Citizen b in city.citizenDirectory)
            {
                if (a.humanID >= b.humanID) continue;
                if (a.home != null && a.home == b.home && a.surName == b.surName) { a.AddAcquaintance(b, 1f, Acquaintance.ConnectionType.lover); a.partner = b; b.partner = a; }
                else if (a.home != null && a.home == b.home) a.AddAcquaintance(b, 1f, Acquaintance.ConnectionType.friend);
                else if (a.home != null && b.home != null && a.home.building == b.home.building) a.AddAcquaintance(b, 0.5f, Acquaintance.ConnectionType.neighbor);
                else if (a.job != null && b.job != null && a.job.employer == b.job.employer) a.AddAcquaintance(b, 0.7f, Acquaintance.ConnectionType.workTeam);
            }
        foreach (Company c in city.companyDirectory)
            foreach (Occupation o in c.companyRoster)
                if (o.employee != null && c.director != null && o.employee != c.director) o.employee.AddAcquaintance(c.director, 0.6f, Acquaintance.ConnectionType.boss);
    }

    /// <summary>GenerationController.GenerateAddressDecor: the furnishing of an address by its kind.</summary>
    internal static void Interior(CityData city, NewAddress ad)
    {
        string kind = ad.preset.name;
        Human owner = ad.inhabitants.Count > 0 ? ad.inhabitants[0] : null;
        if (kind == "apartment") { Furnish(city, ad, "Bed", "Bed", owner); Phone(city, ad, owner); Bookshelf(city, ad, owner); }
        if (ad == Player.Instance.home || kind == "office") Furnish(city, ad, "Desk", "Computer", ad == Player.Instance.home ? Player.Instance : null);
        if (kind == "office" || kind == "diner") Phone(city, ad, null);
        if (kind == "shop") { for (int i = 0; i < ShopItems.Length; i++) Furnish(city, ad, "Shelf", ShopItems[i].Item, null); Furnish(city, ad, "Counter", "CashRegister", null); }
        if (kind == "diner") Furnish(city, ad, "Counter", null, null);
        if (kind == "apartment" || kind == "diner") Furnish(city, ad, "Picture frame", null, null);
        if (kind == "apartment") Furnish(city, ad, "Wardrobe", null, owner);
        if (kind == "office") Furnish(city, ad, "Corkboard", null, null);
    }

    private static Interactable Furnish(CityData city, NewAddress ad, string furniture, string item, Human owner)
    {
        // The first node of the address with no furniture yet, so each piece stands apart (a room's middle stays free).
        NewNode node = ad.GetDestinationNode();
        foreach (NewNode n in ad.nodes) if (n.individualFurniture.Count == 0 && n.interactables.Count == 0 && n.position != n.room.middleRoomPosition) { node = n; break; }
        FurnitureLocation fl = new FurnitureLocation(new List<FurnitureClass>(), 0, node, new List<NewNode>(), false, Vector2.zero, 0, Vector3.one, false, Vector3.zero);
        Toolbox.Instance.LoadDataFromResources(furniture, out fl.furniture);
        // Art furniture takes the game's first picture of its orientation.
        if (fl.furniture.isArt) foreach (ArtPreset art in Toolbox.Instance.allArt) if (!fl.pickedArt && art.orientationCompatibility.Contains(fl.furniture.artOrientation)) { fl.art = art; fl.pickedArt = true; }
        fl.coversNodes.Add(node); node.individualFurniture.Add(fl);
        node.room.AddFurnitureCustom(fl);
        if (item == null) return null;
        Interactable i = Interactable(city, Presets["InteractablePreset/" + item] as InteractablePreset, owner, node);
        i.furnitureParent = fl;
        return i;
    }

    private static Interactable Interactable(CityData city, InteractablePreset preset, Human owner, NewNode node)
    {
        return InteractableCreator.Instance.CreateWorldInteractable(preset, owner, owner, null, node.position, Vector3.zero, null, null, "");
    }

    // A shelf holding one of the game's books.
    private static void Bookshelf(CityData city, NewAddress ad, Human owner)
    {
        Interactable i = Furnish(city, ad, "Shelf", "Book", owner);
        i.book = Toolbox.Instance.allBooks[ad.id % Toolbox.Instance.allBooks.Count]; i.bo = i.book.name;
    }

    private static void Phone(CityData city, NewAddress ad, Human owner)
    {
        Telephone t = Make<Telephone>(ad.name + " telephone", ad.transform);
        t.number = 5550100 + ad.id;
        t.interactable = Furnish(city, ad, "Desk", "Telephone", owner);
        ad.telephones.Add(t); city.phoneDictionary[t.number] = t;
    }

    private static System.Collections.Generic.List<NewNode> GetNodes(this NewRoom room)
    {
        System.Collections.Generic.List<NewNode> l = new();
        foreach (NewNode n in room.nodes) l.Add(n);
        return l;
    }
}
