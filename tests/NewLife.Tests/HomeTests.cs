using SodApi;

namespace NewLife.Tests;

/// <summary>Jobs at home: the wardrobe, the decor editor's pet furniture.</summary>
[Collection("Game")]
public class HomeTests
{
    [Fact]
    public void TheWardrobeAtHomeChangesIntoABoughtOutfit()
    {
        Play.CloseAll();
        var outfits = Play.Get<SaveSlot<OutfitState>>("_outfits");
        Sod.Content.Items.Find("outfit-suit").Give();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (outfits.Value.Owned?.Contains("suit") != true && clock.Elapsed.TotalSeconds < 5) { Game.Frames(1); Thread.Sleep(10); }
        // The player walks up to the wardrobe at home and picks "Change clothes" on it.
        var wardrobe = Play.ThingsAt(Sod.Player.Home.Name).First(i => i.preset.name == "Wardrobe");
        Assert.True(Play.Do("outfit-change-home", wardrobe));
        Assert.Equal("Your wardrobe", Play.PopupTitle);
        Play.Answer(2);   // Close, your own clothes, the suit
        Assert.Equal("suit", outfits.Value.Worn);
    }
}
