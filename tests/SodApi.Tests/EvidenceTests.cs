using SodApi;

namespace SodApi.Tests;

/// <summary>Evidence jobs: forensic traces planted by mods.</summary>
[Collection("Game")]
public class EvidenceTests
{
    private static ModContext Mod => TestMod.Instance.Mod;

    private static CitizenRef Citizen(string name) => CitizenRef.From(Sod.World.FindCitizen(name));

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
        var print = Mod.Forensics.Print(InteractableRef.From(soda), hugo, "glass");
        Game.Frames(2);
        Assert.Equal(TraceKind.Fingerprint, print.Kind);
        Assert.True(HasPrint(soda, hugo));
        Assert.Contains(Mod.Forensics.Traces, t => t.Id == print.Id && t.Tag == "glass");
        Assert.True(print.Remove());
        Game.Frames(2);
        Assert.False(HasPrint(soda, hugo));
        Assert.DoesNotContain(Mod.Forensics.Traces, t => t.Id == print.Id);
    }

    [Theory]
    [InlineData("player")]
    [InlineData("nobody")]
    public void TracesBelongToCitizensOnly(string owner)
    {
        var soda = InteractableRef.From(Sod.World.FindInteractables("Soda")[0]);
        var who = owner == "player" ? Sod.Player.Citizen : default;
        Assert.Null(Mod.Forensics.Print(soda, who));
    }
}
