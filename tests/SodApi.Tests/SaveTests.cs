using SodApi;

namespace SodApi.Tests;

/// <summary>Save slots and rooms through a game save and a load of that save (loads the city again, so it runs last).</summary>
[Collection("Reload")]
public class SaveTests
{
    private static ModContext Mod => TestMod.Instance.Mod;

    [Fact]
    public void WorldSlotsAndARoomsConfigurationRoundTripThroughASave()
    {
        var slot = Mod.Save.Slot("counter", 0);
        Assert.Throws<InvalidOperationException>(() => Mod.Save.Slot("counter", "text"));
        slot.Value = 7;
        // A room configuration a mod made and registered with the game, set on the diner's kitchen.
        var mine = UnityEngine.ScriptableObject.CreateInstance<RoomConfiguration>();
        mine.name = mine.presetName = "TestModKitchen";
        Toolbox.Instance.ProcessLoadedScriptableObject(mine);
        NewRoom kitchen = Sod.World.FindAddress("Kettle Diner").rooms[1];
        kitchen.SetConfiguration(mine);
        string saved = null;
        using var after = Sod.Save.AfterSave.Subscribe(e => saved = e.Path);
        Directory.CreateDirectory(Sod.Save.Directory);
        var path = Path.Combine(Sod.Save.Directory, "Test.sod");
        new UnityEngine.GameObject("Saver").AddComponent<SaveStateController>().CaptureSaveStateAsync(path);   // as the game's save menu does
        Game.Frames(5);
        Assert.Equal(Path.GetFullPath(path), saved);
        slot.Value = 99;

        bool loaded = false;
        using var load = Sod.Save.AfterLoad.Subscribe(_ => loaded = true);
        RestartSafeController.Instance.saveStateFileInfo = new FileInfo(path);
        CityConstructor.Instance.saveState = new StateSaveData();
        CityConstructor.Instance.StartLoading();
        Game.Frames(2);
        for (int i = 0; i < 600 && !Sod.Game.IsWorldReady; i++) Game.Frames(1);
        Assert.True(loaded);
        Assert.Equal(7, slot.Value);
        Assert.Equal(Path.GetFullPath(path), Sod.Save.CurrentPath);
        var loadedKitchen = CityData.Instance.roomDictionary[kitchen.roomID];
        Assert.NotSame(kitchen, loadedKitchen);
        Assert.Same(mine, loadedKitchen.preset);
    }

    [Fact]
    public void ALoadDuringASessionLeavesNothingOfTheOldCity_ThePlayerIsHomeInTheNewFlat()
    {
        SaveAndLoadThroughTheMenu();
        Assert.Equal(Path.Combine(Sod.Save.Directory, CityData.Instance.cityName + ".sod"), Sod.Save.CurrentPath);
        Assert.Single(Sod.World.Addresses, a => a.name == "Apartment 2B");
        Assert.Equal(Sod.Player.Home, Sod.Player.Address);
    }

    [Fact]
    public void ASideJobKindSwitchedOffBeforeALoadCanBeSwitchedOnAfterIt()
    {
        Sod.Jobs.Disable("Courier");
        Game.Frames(2);
        SaveAndLoadThroughTheMenu();
        Sod.Jobs.Enable("Courier");
        Game.Frames(2);
        JobPreset courier = null;
        foreach (var t in SideJobController.Instance.jobTracking) if (t.preset.name == "Courier") courier = t.preset;
        Assert.False(courier.disabled);
    }

    // The player saves and loads again through the game's menu (Escape).
    private static void SaveAndLoadThroughTheMenu()
    {
        SharedTests.Hands.Press(UnityEngine.KeyCode.Escape);
        Click("Save Game");
        Click("Load Game");
        Click(CityData.Instance.cityName);
        for (int i = 0; i < 600 && !Sod.Game.IsWorldReady; i++) Game.Frames(1);
    }

    // The player's mouse on the menu's button of that label, and a click.
    private static void Click(string label) => SharedTests.Hands.Click(MainMenuController.Instance.currentComponent.rect.gameObject, label);
}
