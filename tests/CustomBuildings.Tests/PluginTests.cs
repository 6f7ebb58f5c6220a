using BepInEx.Logging;
using CustomBuildings.Shared;
using UnityEngine;
using Xunit;

namespace CustomBuildings.Tests;

public class PluginTests
{

    /// <summary>
    /// Every model here has the same four vertices, (0,0,0), (1,0,0), (1,1,0) and (0,1,2), followed
    /// by the faces and objects in body.
    /// </summary>
    private static string Obj(Temp t, string body) => t.Write("m.obj", "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 2\n" + body);

    [Fact]
    public void ObjQuadBecomesTwoMirroredTriangles()
    {
        using var t = new Temp();
        var part = Assert.Single(EdgeModel.ReadObj(Obj(t, "usemtl Wall\nf 1 2 3 4\n"), new EdgeModelInfo { Scale = 2 }));
        Assert.Equal("Wall", part.Material);
        // File vertex 2, (1,0,0), is scaled by 2 and has its x negated, which gives (−2,0,0).
        Assert.Equal(new Vector3(-2, 0, 0), part.V[1]);
        // The quad 1 2 3 4 is fanned from its first corner into (0,1,2) and (0,2,3). Each triangle
        // is written in reverse order, which the x mirror needs to keep faces pointing the same
        // way.
        Assert.Equal(new[] { 0, 2, 1, 0, 3, 2 }, part.Tris);
        // The file has no vn lines, so the part has no normals.
        Assert.Empty(part.N);
    }

    [Fact]
    public void ObjSwapYZKeepsWindingAndCollisionObjectsStandApart()
    {
        using var t = new Temp();
        var parts = EdgeModel.ReadObj(Obj(t, "usemtl Wall\nf 1 2 3\no collision_box\nf -4 -3 -2\n"), new EdgeModelInfo { SwapYZ = true });
        Assert.Equal(2, parts.Count);
        // Swapping Y and Z is a second mirror on top of the x negation. The two cancel, so the
        // triangle keeps the file's order 0 1 2.
        Assert.Equal(new[] { 0, 1, 2 }, parts[0].Tris);
        // File vertex 3, (1,1,0), becomes (1,0,1) after the swap, then (−1,0,1) after x is
        // negated.
        Assert.Equal(new Vector3(-1, 0, 1), parts[0].V[2]);
        // f -4 -3 -2 uses OBJ's negative indices, counted back from the last vertex, so it names
        // vertices 1, 2 and 3. Under the object collision_box, those faces form a second part that
        // is marked CollisionOnly.
        Assert.True(parts[1].CollisionOnly);
        // Face 1 2 9 names a ninth vertex when there are only four, and ReadObj rejects it with
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => EdgeModel.ReadObj(Obj(t, "f 1 2 9\n"), new EdgeModelInfo()));
    }

    [Fact]
    public void MtlGivesColourAndTexture()
    {
        using var t = new Temp();
        var mats = EdgeModel.ReadMtl(t.Write("m.mtl", "# x\nnewmtl Wall\nKd 0.5 0.25 1\nmap_Kd tex/wall.png\n"));
        // Kd lists red, green and blue, so green reads 0.25.
        Assert.Equal(0.25f, mats["Wall"].Kd.g);
        Assert.Equal("tex/wall.png", mats["Wall"].MapKd);
        // A file that does not exist gives an empty dictionary rather than an exception.
        Assert.Empty(EdgeModel.ReadMtl(Path.Combine(t.Dir, "none.mtl")));
    }

    [Fact]
    public void ExportedModelKeepsTheUvsOfAPartAfterOneWithout()
    {
        using var t = new Temp();
        Plugin.L = new ManualLogSource("CustomBuildings");
        // A new AssetLoader starts an empty allBuildingData, so Preset adds Kiosk to that list.
        AssetLoader.Instance = new GameObject("AssetLoader").AddComponent<AssetLoader>();
        var kiosk = Preset("Kiosk");
        kiosk.prefab = new GameObject("Kiosk");
        // Two parts are built, the first without UVs and the second with them, so the export has
        // to keep UVs that appear only after a part that had none.
        foreach (var uv in new[] { false, true })
        {
            var mesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.right, Vector3.up }, triangles = new[] { 0, 1, 2 } };
            if (uv) mesh.uv = new[] { new Vector2(0.25f, 0.75f), Vector2.one, Vector2.one };
            var part = new GameObject("Part");
            part.transform.SetParent(kiosk.prefab.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>();
        }

        ModelExporter.ExportAll(t.Dir);

        var model = EdgeModel.ReadObj(Path.Combine(t.Dir, "models", ModPaths.ModelFolder("Kiosk"), "model.obj"), new EdgeModelInfo());
        // The model reads back as a single part, and its UV list must still hold the second part's
        // first UV, (0.25, 0.75).
        Assert.Contains(new Vector2(0.25f, 0.75f), Assert.Single(model).Uv);
    }

    /// <summary>The plugin's folder with the sample files, read.</summary>
    private static void ReadSamples(Temp t)
    {
        // Samples is found relative to the current directory. Each file keeps its path under
        // Samples, so the Temp folder mirrors that folder.
        foreach (var f in Directory.GetFiles("Samples", "*", SearchOption.AllDirectories))
            t.Write(Path.GetRelativePath("Samples", f), File.ReadAllText(f));
        Plugin.L = new ManualLogSource("CustomBuildings");
        Plugin.ModDir = t.Dir;
        ContentLoader.ReadFiles();
    }

    private static BuildingPreset Preset(string name)
    {
        // The preset goes into the current AssetLoader.Instance's allBuildingData, so
        // AssetLoader.Instance has to be set before Preset is called.
        var p = ScriptableObject.CreateInstance<BuildingPreset>();
        p.name = p.presetName = name;
        AssetLoader.Instance.allBuildingData.Add(p);
        return p;
    }

    [Fact]
    public void ReadFilesReadsTheSampleBuildingsFloorsAndEdgePieces()
    {
        using var t = new Temp();
        ReadSamples(t);

        Assert.Equal(new[] { "SampleChapel", "SampleTower", "SamplePier" }, ContentLoader.Definitions.Select(d => d.Id));
        Assert.True(ContentLoader.IsOurBuilding("SamplePier"));
        Assert.True(ContentLoader.IsOurFloor("SampleTower_Ground"));
        // An edge piece's folder is Edge/<Id> under ModDir. A game building with no definition of
        // ours, such as Corner Block, has no folder.
        Assert.Equal(Path.Combine(t.Dir, "Edge", "SamplePier"), ContentLoader.DirOf("SamplePier"));
        Assert.Equal("Sample pier wall", ContentLoader.Definitions.Last().GameName());
        Assert.Null(ContentLoader.DirOf("Corner Block"));
    }

    [Fact]
    public void RegisterAllCopiesBuildingsWithTheirFloorPlansAndEdgePiecesTakeTheirPlace()
    {
        using var t = new Temp();
        ReadSamples(t);
        Toolbox.Instance = new GameObject("Toolbox").AddComponent<Toolbox>();
        AssetLoader.Instance = new GameObject("AssetLoader").AddComponent<AssetLoader>();
        var apartment = Preset("Corner Block");
        var coastal = Preset(GameEdgePieces.Straight);
        coastal.boundary = true;
        coastal.prefab = new GameObject("Wall");

        ContentLoader.RegisterFloors("test");
        ContentLoader.RegisterAll("test");
        ContentLoader.RegisterAll("again");

        var tower = ContentLoader.Buildings["SampleTower"];
        Assert.Equal("SampleTower", tower.presetName);
        Assert.Same(apartment, ContentLoader.BaseOf["SampleTower"]);
        Assert.Equal("SampleTower_Ground", tower.floorLayouts[0].blueprints[0].name);
        Assert.Single(AssetLoader.Instance.allFloorData.ToArray(), a => a.name == "SampleTower_Ground");
        // Two presets were added by Preset and three buildings by the definitions, which makes 5.
        // RegisterAll ran twice, so the second run must add no duplicates.
        Assert.Equal(5, AssetLoader.Instance.allBuildingData.Count);
        var pier = ContentLoader.Buildings["SamplePier"];
        Assert.Equal("CB_SamplePier", pier.prefab.name);

        var prefix = typeof(EdgePlacer).GetMethod("Prefix", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        // The args array is handed to Prefix by reflection, and Invoke writes ref parameters back
        // into it. args[0] afterwards is the preset Prefix chose.
        object[] Setup(bool existing) { var args = new object[] { coastal, existing }; prefix.Invoke(null, args); return args; }
        Assert.Same(coastal, Setup(true)[0]);
        Assert.Same(pier, Setup(false)[0]);
        // Of the five calls with existing false (the one above and four more), the pier is given
        // at least once and at most twice.
        Assert.InRange(1 + Enumerable.Range(0, 4).Count(_ => Setup(false)[0] == pier), 1, 2);
    }

    [Fact]
    public void StreetPiecesStayOutOfTheSceneAlsoWhenOnlyTheModsPiecesAreLeftToCopy()
    {
        using var t = new Temp();
        foreach (var (id, only) in new[] { ("Road1", "true"), ("Road2", "false") })
        {
            t.Write($"Streets/{id}/piece.json", $"{{ \"Id\": \"{id}\", \"Section\": \"streetShort\", \"Only\": {only} }}");
            t.Write($"Streets/{id}/model/model.obj", "v 0 0 0\nv 1 0 0\nv 0 0 1\nf 1 2 3\n");
        }
        Plugin.L = new ManualLogSource("CustomBuildings");
        Plugin.ModDir = t.Dir;
        ContentLoader.ReadFiles();
        Toolbox.Instance = new GameObject("Toolbox").AddComponent<Toolbox>();
        var tile = ScriptableObject.CreateInstance<StreetTilePreset>();
        tile.prefabList.Add(new StreetTilePreset.StreetSectionModel { prefab = new GameObject("Road") });
        Toolbox.Instance.allStreetTiles.Add(tile);

        ContentLoader.RegisterAll("test");

        var models = tile.prefabList.ToArray();
        // The list ends up holding only the two mod pieces, in order, and the game's own Road
        // model is gone.
        Assert.Equal(new[] { "CB_Road1", "CB_Road2" }, models.Select(m => m.prefab.name));
        // Their prefabs are inactive, so none of them shows in the scene.
        Assert.All(models, m => Assert.False(m.prefab.activeInHierarchy));
    }

    [Fact]
    public void AddressesMatchTheirPlanUnitsByTypeForReservationsAndFurniture()
    {
        using var t = new Temp();
        ReadSamples(t);
        var floor = new GameObject("Floor").AddComponent<NewFloor>();
        floor.floorName = "SampleTower_Ground";
        floor.building = new GameObject("Tower").AddComponent<NewBuilding>();
        floor.building.preset = ScriptableObject.CreateInstance<BuildingPreset>();
        floor.building.preset.presetName = "SampleTower";
        NewAddress Address(string type)
        {
            var ad = new GameObject(type).AddComponent<NewAddress>();
            ad.floor = floor;
            ad.preset = ScriptableObject.CreateInstance<LayoutConfiguration>();
            ad.preset.name = type;
            floor.addresses.Add(ad);
            return ad;
        }
        NewAddress flat = Address("apartment"), shop = Address("shop"), extra = Address("shop");

        // The indexes come from the SampleTower_Ground plan in the samples, matched by the address
        // preset's name: the apartment gets unit 2 and the first shop gets unit 1.
        Assert.Equal(2, Places.AddressIndex(flat));
        Assert.Equal(1, Places.AddressIndex(shop));
        // A second shop gets no positive index, and the explanation given back in how mentions
        // unit 2.
        Assert.True(Places.AddressIndex(extra, out var how) <= 0);
        Assert.Contains("unit 2", how);
        // Only the shop has a reservation (SampleShop), and only the apartment has fixed furniture
        // (one Desk).
        Assert.Equal("SampleShop", Places.ReservationFor(shop)?.Place);
        Assert.Null(Places.ReservationFor(flat));
        Assert.Equal("Desk", Assert.Single(FixedFurniture.For(flat)!).Preset);
        Assert.Null(FixedFurniture.For(shop));
    }

    [Fact]
    public void EdgePiecesPerCityStayWithinTheirLimits()
    {
        BuildingDef Def(int min, int max) => new() { Id = "P", Overrides = new BuildingOverrides { Minimum = min, HardLimit = max } };
        // With HardLimit 0, and with a HardLimit of 2 below the Minimum of 3, the count equals the
        // Minimum.
        Assert.Equal(3, EdgePlacer.Wanted(Def(3, 0), "A"));
        Assert.Equal(3, EdgePlacer.Wanted(Def(3, 2), "A"));
        // Within the bounds 1..4 the count differs between some of the 50 city names. It is the
        // same each time for the same name, so a city keeps its count across calls.
        var counts = Enumerable.Range(0, 50).Select(i => EdgePlacer.Wanted(Def(1, 4), "City" + i)).ToList();
        Assert.All(counts, c => Assert.InRange(c, 1, 4));
        Assert.True(counts.Distinct().Count() > 1);
        Assert.Equal(EdgePlacer.Wanted(Def(1, 4), "Same"), EdgePlacer.Wanted(Def(1, 4), "Same"));
    }
}
