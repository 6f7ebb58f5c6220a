using SodApi;
using UnityEngine;

namespace NewLife.Tests;

/// <summary>Jobs 28-30: NewLife's own places, what they sell, the gym; the stamina meter.</summary>
[Collection("Game")]
public class PlaceTests
{
    [Fact]
    public void APlaceTakesItsBaseKindsFurniture_ThePetPiecesAmongThem()
    {
        // The pet shop is made from the hardware store: its room kind takes the hardware store's pieces, the game's shelf
        // and NewLife's pet pieces listed there.
        var pieces = Plugin.BaseFurnitureOf("NewLifePetShop");
        Assert.Contains(pieces, f => f.name == "Shelf");
        Assert.Contains(pieces, f => f.name == "Pet Bed");
    }

    [Fact]
    public void TheFishingShopSellsGearForItsPrice()
    {
        Play.CloseAll();
        Play.GoTo("Hook & Line Fishing");
        Sod.Player.SetMoney(500);
        // "Buy fishing gear" at the counter's till.
        Assert.True(Play.Do("fishing-buy", Play.ThingsAt("Hook & Line Fishing").First(i => i.preset?.name == "CashRegister")));
        Assert.Equal("Hook & Line Fishing", Play.PopupTitle);
        Assert.Equal("Help yourself – leave the money by the till.", Play.PopupText);
        int mark = Play.Mark();
        Play.Answer(1);
        var bought = System.Text.RegularExpressions.Regex.Match(Play.Since(mark), @"You bought: (.+) \(−(\d+) Crows\)");
        Assert.True(bought.Success, Play.Since(mark));
        Assert.Equal(500 - int.Parse(bought.Groups[2].Value), Sod.Player.Money);
    }

    [Fact]
    public void ARodInHandCastsOnTheStreetByTheWater_WalkingAwayReelsIn()
    {
        Play.CloseAll();
        var rod = Play.Get<ModItem>("_itemRod");
        Assert.True(rod.Give().IsValid);
        Play.Get<SaveSlot<HobbyState>>("_hobbies").Update(h => { h.BaitCasts = 10; return h; });   // a tin of worms opened
        var slots = FirstPersonItemController.Instance.slots;
        var slot = Enumerable.Range(0, slots.Count).Select(i => slots[i]).First(s => s.GetInteractable()?.preset?.name == rod.PresetName);
        try
        {
            // Down to the street by the sea wall, the rod's slot in hand.
            Sod.Player.Teleport(CityData.Instance.streetDirectory[0].nodes[0].position);
            Game.Frames(2);
            Assert.True(Sod.Player.IsOnStreet);
            Play.Keys("Alpha" + slot.hotkey);
            int mark = Play.Mark();
            Play.Keys("Mouse0");
            Assert.Contains("You cast your line", Play.Since(mark));
            Play.GoTo("Apartment 2B");
            Assert.False(Sod.Player.IsOnStreet);
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!Play.Since(mark).Contains("the line comes in") && clock.Elapsed.TotalSeconds < 5) { Game.Frames(1); Thread.Sleep(10); }
            Assert.Contains("the line comes in", Play.Since(mark));
        }
        finally { FirstPersonItemController.Instance.EmptySlot(slot, throwItem: true); }   // the rod is put down
    }

    [Fact]
    public void TheGymTrainsOnlyWithADayPass_OneADay_ThenAtOneAndAHalfTimes()
    {
        Play.CloseAll();
        Play.GoTo("Iron Works Gym");
        var before = Play.Get<HobbyState>("Hb");
        int fitness = before.Fitness, stamina = before.Stamina, mark = Play.Mark();
        // The player walks up to a treadmill and clicks it.
        var treadmill = Sod.World.FindAddress("Iron Works Gym").rooms.ToArray().SelectMany(r => r.individualFurniture.ToArray()).First(f => f.furniture.name == "Treadmill");
        Play.LookAt(treadmill);
        Play.Keys("Mouse0");
        Assert.Contains("You need a gym day pass", Play.Since(mark));
        Assert.Equal(fitness, Play.Get<HobbyState>("Hb").Fitness);

        // A pass in the pockets is used up and marks today; of two, the second is kept for another day.
        var pass = Play.Get<ModItem>("_gymPass");
        Assert.True(pass.Give().IsValid && pass.Give().IsValid);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (Play.Get<HobbyState>("Hb").PassDay != Sod.Time.Now.DayIndex && clock.Elapsed.TotalSeconds < 5) { Game.Frames(1); Thread.Sleep(10); }
        Play.LookAt(treadmill);
        Play.Keys("Mouse0");
        Game.Frames(60 * 12);   // the workout's ten seconds
        // A treadmill trains stamina 2 and fitness 1; the gym gives 1.5 times, rounded up.
        Assert.Equal((stamina + 3, fitness + 2), (Play.Get<HobbyState>("Hb").Stamina, Play.Get<HobbyState>("Hb").Fitness));
        Assert.Contains("A good workout", Play.Since(mark));
        // More hobby ticks (one a real second) on the same day leave the second pass in the pockets.
        for (var i = 0; i < 300 && pass.CountInInventory > 0; i++) { Game.Frames(1); Thread.Sleep(10); }
        Assert.Equal(1, pass.TakeFromInventory(2));   // and it is taken out again
    }

    [Fact]
    public void RunningOnTheStreetEmptiesTheStaminaBar_OutOfBreath()
    {
        Play.CloseAll();
        if (Sod.Player.IsCrouched) SharedTests.Hands.Press(KeyCode.C);   // C also went down with Ctrl+Alt+C (the agency window); crouched, one does not run
        Plugin.Instance.Mod.Settings.Get<bool>("StaminaBar").Value = true;
        Sod.Player.Teleport(CityData.Instance.streetDirectory[0].nodes[0].position);
        Game.Frames(2);
        int mark = Play.Mark();
        // W and Shift held: the player runs until the meter is empty.
        StandIn.Press(KeyCode.W); StandIn.Press(KeyCode.LeftShift);
        for (int i = 0; i < 60 * 25 && !Play.Since(mark).Contains("Out of breath"); i++) Game.Frames(1);
        StandIn.Release(KeyCode.W); StandIn.Release(KeyCode.LeftShift);
        Assert.Contains("Out of breath – you can't run for a moment.", Play.Since(mark));
        var bar = Play.Get<OverlayCanvas>("_staminaCanvas");
        Assert.True(bar.Visible);
        Assert.Contains("Out of breath", bar.GameObject!.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Select(t => t.text));
    }
}
