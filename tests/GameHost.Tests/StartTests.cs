/*
 * End-to-end tests of the GameHost example. Two of them run it for 120 frames through Host.Run and
 * then check the text of its console log. The third plays it in real time through Played and waits
 * for given lines.
 */
using System.Text.RegularExpressions;

namespace GameHost.Tests;

public class StartTests
{
    [Fact]
    public void World_becomes_ready_with_the_plugins_loaded_and_SodApis_modules_started()
    {
        var (code, log) = Host.Run(Host.NewDir(), "--frames", "120");

        Assert.Equal(0, code);
        Assert.Contains("Loading [SOD API", log);
        // More than 20 "Module X started." lines are required.
        Assert.True(Regex.Matches(log, @"Module \w+ started\.").Count > 20, log);
        Assert.DoesNotContain("failed to start", log);
        Assert.Contains("Loading [NewLife", log);
        Assert.Contains("Loading [CustomBuildings", log);
        // No error or warning entries may come from these three plugins; the pattern allows spaces
        // around the colon.
        Assert.DoesNotMatch(@"\[(Error|Warning) *: *(NewLife|CustomBuildings|SOD API)\]", log);
        Assert.Matches(@"World ready at frame \d+: Stand-in City", log);
        Assert.Contains("Plugins unloaded", log);
    }

    [Fact]
    public void Every_building_of_CustomBuildings_stands_in_the_city_NewLifes_places_are_made_and_the_games_floors_exported()
    {
        var dir = Host.NewDir();
        var (code, log) = Host.Run(dir, "--frames", "120");

        Assert.Equal(0, code);
        Assert.Contains("SampleChapel_Ground address 1 is now NewLifeChurch.", log);
        Assert.Contains("SampleTower_Ground address 1 is now SampleShop.", log);
        Assert.Matches(@"Places: NewLifeAnimalShelter, .*NewLifeChurch, .*NewLifeRivalAgency registered", log);
        Assert.Matches(@"Exported [1-9]\d* vanilla floor\(s\)", log);
        // The export is written under the host's working folder, in
        // run/BepInEx/plugins/CustomBuildings.
        Assert.True(File.Exists(Path.Combine(dir, "run", "BepInEx", "plugins", "CustomBuildings", "Export", "floors", "Corner Block floor 0.json")));
    }

    [Fact]
    public void NewLifes_welcome_starts_from_scratch_on_its_third_button_with_a_flat_of_its_own()
    {
        using var game = new Played();
        game.WaitFor("[Popup] Shadows of Doubt as a life sim");
        // Answers count from zero, so 2 picks the third button.
        game.Do("answer 2");
        game.WaitFor("Start: from scratch, home ");
        game.WaitFor("[Note] A fresh start. Your flat: ");
    }
}
