using SodApi;

namespace NewLife.Tests;

/// <summary>Jobs at home: the wardrobe, the decor editor's pet furniture.</summary>
[Collection("Game")]
public class HomeTests
{
    [Fact]
    public void TheWardrobeAtHomeChangesIntoABoughtOutfit()
    {
        Play.TakeOver("Greta Lind");
        try
        {
            var outfits = Play.Get<SaveSlot<OutfitState>>("_outfits");
            Sod.Content.Items.Find("outfit-suit").Give();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            int home = Sod.World.FindAddress("Apartment 1D").id;
            while ((outfits.Value.Owned?.Contains("suit") != true || Plugin.OwnHomeId != home) && clock.Elapsed.TotalSeconds < 5) { Game.Frames(1); Thread.Sleep(10); }
            Play.CloseAll();
            Play.GoTo("Apartment 1D");
            // The player walks up to the wardrobe at home and picks "Change clothes" on it.
            var wardrobe = Play.ThingsAt("Apartment 1D").First(i => i.preset.name == "Wardrobe");
            Assert.True(Play.Do("outfit-change-home", wardrobe));
            Assert.Equal("Your wardrobe", Play.PopupTitle);
            Play.Answer(2);   // Close, your own clothes, the suit
            Assert.Equal("suit", outfits.Value.Worn);
        }
        finally { Play.Release(); }
    }
}
