/*
 * Plants forensic traces through the test mod's context: fingerprints on items, and footprints and
 * blood at world positions. Each trace is then read back from both the game's data and the API's
 * lists. Scan teleports the player and presses the scanner button, collecting the PrintScanned
 * events raised until the press returns. Tests remove or clean what they planted.
 */
using SodApi;

namespace SodApi.Tests;

/// <summary>Evidence jobs: forensic traces planted by mods.</summary>
[Collection("Game")]
public class EvidenceTests
{
    private static ModContext Mod => TestMod.Instance.Mod;

    private static CitizenRef Citizen(string name) => CitizenRef.From(Sod.World.FindCitizen(name));

    /// <summary>
    /// Reads the game's own print list on the item, not the API's, and matches entries by citizen
    /// id.
    /// </summary>
    private static bool HasPrint(Interactable item, CitizenRef owner)
    {
        foreach (var p in item.df) if (p.id == owner.Id) return true;
        return false;
    }

    [Fact]
    public void PrintsArePlantedOnItemsAndRemovedAgain()
    {
        var soda = Sod.World.FindInteractables("Soda")[0];
        var hugo = Citizen("Hugo Santos");
        // The tag "glass" is stored with the trace and found again in Traces.
        var print = Mod.Forensics.Print(InteractableRef.From(soda), hugo, "glass");
        Game.Frames(2);
        Assert.Equal(TraceKind.Fingerprint, print.Kind);
        Assert.True(HasPrint(soda, hugo));
        Assert.Contains(Mod.Forensics.Traces, t => t.Id == print.Id && t.Tag == "glass");
        // Removal shows both in the game's data and in the API's list after two frames.
        Assert.True(print.Remove());
        Game.Frames(2);
        Assert.False(HasPrint(soda, hugo));
        Assert.DoesNotContain(Mod.Forensics.Traces, t => t.Id == print.Id);
    }

    /// <summary>The player scans with the print scanner (its primary button) where they stand.</summary>
    private static List<PrintScannedArgs> Scan(NewNode at)
    {
        // The subscription ends when Scan returns, so only events raised before the key press
        // returns are collected.
        var scans = new List<PrintScannedArgs>();
        using var sub = Sod.Forensics.PrintScanned.Subscribe(scans.Add);
        Assert.True(Sod.Player.Teleport(at));
        Game.Frames(2);
        SharedTests.Hands.Press(UnityEngine.KeyCode.Mouse0);
        return scans;
    }

    [Fact]
    public void AScanFindsAPlantedPrint()
    {
        var soda = Sod.World.FindInteractables("Soda")[0];
        var hugo = Citizen("Hugo Santos");
        var print = Mod.Forensics.Print(InteractableRef.From(soda), hugo, "lifted");
        TraceFoundArgs found = null;
        using var sub = Mod.Forensics.Found.Subscribe(e => found = e);
        // The filter picks out this print's event, since other events may be raised by the same
        // scan. The event should report the soda as surface and an item whose preset is
        // "Fingerprint".
        var scan = Assert.Single(Scan(soda.node), e => e.Trace?.Id == print.Id);
        Assert.Equal((TraceKind.Fingerprint, hugo.Id, soda.id, "Fingerprint"), (scan.Kind, scan.Owner.Id, scan.Surface.Id, scan.Item.Native.preset.name));
        Assert.Equal(print.Id, found?.Trace.Id);
        print.Remove();
        Sod.Player.Teleport(Sod.Player.Home);
    }

    [Fact]
    public void PlantedFootprintsAndBloodAreReadBackAndScanned()
    {
        var node = Sod.Player.Home.Native.GetDestinationNode();
        var room = RoomRef.From(node.room);
        var hugo = Citizen("Hugo Santos");
        // The footprint goes at the home's destination node and the blood one unit along x, so
        // both lie in the same room.
        var step = Mod.Forensics.Footprint(node.position, hugo, yaw: 90f, dirt: 0.5f);
        Assert.NotNull(Mod.Forensics.Blood(node.position + new UnityEngine.Vector3(1f, 0f, 0f), hugo));
        Game.Frames(2);
        var f = Assert.Single(Sod.Forensics.Footprints(room));
        Assert.Equal((hugo.Id, 90f, 0.5f), (f.Owner.Id, f.Yaw, f.Dirt));
        Assert.Equal("Bleeding", Assert.Single(Sod.Forensics.Blood(room)).Pattern);   // the game's bleeding drops
        var scan = Assert.Single(Scan(node), e => e.Kind == TraceKind.Footprint);
        Assert.Equal((hugo.Id, step.Id), (scan.Owner.Id, scan.Trace?.Id));
        // CleanRoom returns the number of traces removed: one footprint and one blood trace.
        Assert.Equal(2, Sod.Forensics.CleanRoom(room));
        Assert.Empty(Sod.Forensics.Footprints(room));
    }

    [Theory]
    [InlineData("player")]
    [InlineData("nobody")]
    public void TracesBelongToCitizensOnly(string owner)
    {
        var soda = InteractableRef.From(Sod.World.FindInteractables("Soda")[0]);
        // Neither the player's own citizen nor a default reference can own a trace, so Print
        // returns null.
        var who = owner == "player" ? Sod.Player.Citizen : default;
        Assert.Null(Mod.Forensics.Print(soda, who));
    }
}
