using SodApi;
using UnityEngine;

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

    [Fact]
    public void APetBedFromTheDecorShopIsPaidForPlacedAtHomeStoredAndTakenOutAgain()
    {
        Play.CloseAll();
        Sod.Player.Teleport(Sod.Player.Home);
        Game.Frames(2);
        Sod.Player.SetMoney(0);
        // The player opens the bio screen and clicks Edit Decor: the editor opens on its shop tab, NewLife's pet furniture listed.
        Play.Keys("Tab");
        SharedTests.Hands.Click(BioScreenController.Instance.editDecorButton.transform.parent.gameObject, "Edit Decor");
        var window = InterfaceController.Instance.activeWindows[InterfaceController.Instance.activeWindows.Count - 1];
        var page = window.GetComponent<FurnishingsController>();
        try
        {
            // Clicks it, turns to a free spot next to them and clicks.
            SharedTests.Hands.Click(window.gameObject, "Pet Bed");
            var nodes = Sod.Player.Home.Native.nodes.ToArray();
            var spot = nodes.Last(n => n.individualFurniture.Count == 0 && n.interactables.Count == 0);
            var stand = nodes.First(n => Math.Abs(Vector3.Distance(n.position, spot.position) - 1.8f) < 0.1f);
            Sod.Player.Teleport(stand.position, Quaternion.LookRotation(spot.position - stand.position));
            Play.Keys("Mouse0");
            // Without the money it is not placed; with it, it is, for its cost.
            Assert.Empty(spot.individualFurniture.ToArray());
            Assert.Equal(0, Sod.Player.Money);
            Sod.Player.SetMoney(1000);
            Play.Keys("Mouse0");
            var bed = spot.individualFurniture.ToArray().Single();
            Assert.Equal("Pet Bed", bed.furniture.name);
            Assert.NotNull(bed.spawnedObject);
            Assert.Equal(1000 - bed.furniture.cost, Sod.Player.Money);

            // Facing it, Put in storage: it leaves the room for the storage tab.
            SharedTests.Hands.Click(window.gameObject, "Put in storage");
            Assert.Empty(spot.individualFurniture.ToArray());
            SharedTests.Hands.Click(window.gameObject, "Storage");
            Assert.Contains(bed.furniture, page.allRequired.ToArray());
            // NewLife keeps the stored pet piece with the pet furniture it saves.
            var kept = Play.Get<SaveSlot<List<SavedPetFurniture>>>("_petFurn");
            Assert.True(Play.Until(() => kept.Value.Any(x => x.Stored && x.Preset == "Pet Bed")));

            // Clicked on the Storage tab and placed again: for nothing, out of storage, and kept by NewLife once, placed.
            SharedTests.Hands.Click(window.gameObject, "Pet Bed");
            Play.Keys("Mouse0");
            Assert.Equal("Pet Bed", spot.individualFurniture.ToArray().Single().furniture.name);
            Assert.Equal(1000 - bed.furniture.cost, Sod.Player.Money);
            SharedTests.Hands.Click(window.gameObject, "Storage");
            Assert.DoesNotContain(bed.furniture, page.allRequired.ToArray());
            Assert.True(Play.Until(() => kept.Value.Count(x => x.Preset == "Pet Bed") == 1 && kept.Value.Any(x => !x.Stored && x.Preset == "Pet Bed")));
        }
        finally { window.CloseWindow(); }
    }
}
