/*
 * Tests of the detective start and the office. They run in the shared "Game" collection, so game
 * state left by earlier tests carries over. That is why the office test first checks that no
 * office is owned and sets the money itself before each step.
 */
using SodApi;

namespace NewLife.Tests;

/// <summary>Jobs 6-8: the detective start, buying and selling the office, the agency window.</summary>
[Collection("Game")]
public class DetectiveTests
{
    [Fact]
    public void TheDetectiveStartGivesAHomeAndAThousandCrows()
    {
        // StartMoney is read right after the fixture answered the welcome with its first button.
        Assert.Equal(1000, Game.StartMoney);
        Assert.True(Play.Get<bool>("IsDetective"));
        Assert.Contains(Game.Log, l => l.Contains("Start: detective, home "));
    }

    [Fact]
    public void TheFreedOfficeIsBoughtForItsPriceOpensTheAgencyAndSellsBackAt60Percent()
    {
        Assert.False(Play.Get<bool>("HasOffice"));
        // Play.Since(mark) returns only the log lines added after this mark.
        int mark = Play.Mark();
        Play.Keys("Ctrl+Alt+C");
        Assert.Contains("You need an office first", Play.Since(mark));

        Play.GoTo("Halden & Co");
        Sod.Player.SetMoney(1000);
        Assert.True(Play.Do("office-buy-here", Play.ThingAt("Halden & Co")));
        Assert.Contains("Buy Halden & Co?", Play.PopupTitle);
        Play.Answer(1);
        // With 1,000 Crows the purchase is refused with a "You need" message and no office is
        // owned.
        Assert.Contains("You need", Play.Since(mark));
        Assert.False(Play.Get<bool>("HasOffice"));

        var unit = (AddressRef)Sod.World.FindAddress("Halden & Co");
        int price = Play.Call<int>("UnitPrice", unit.Native);
        Sod.Player.SetMoney(10000);
        Assert.True(Play.Do("office-buy-here", Play.ThingAt("Halden & Co")));
        Play.Answer(1);
        Assert.True(Play.Get<bool>("HasOffice"));
        Assert.Equal(10000 - price, Sod.Player.Money);
        // Now Ctrl+Alt+C opens the agency window, and the key again closes it.
        Play.CloseAll();
        Play.Keys("Ctrl+Alt+C");
        Assert.True(Play.Get<OverlayCanvas>("_agencyWindow").Visible);
        Play.Keys("Ctrl+Alt+C");
        Assert.False(Play.Get<OverlayCanvas>("_agencyWindow").Visible);

        // Selling it back at the door gives 60 % of the price and the unit its old name.
        Sod.Player.SetMoney(0);
        Assert.True(Play.Do("office-sell", Play.ThingAt(unit.Name)));
        Assert.Contains($"You get {(int)Math.Round(price * 0.6)} Crows back", Play.PopupText);
        Play.Answer(1);
        Assert.Equal((int)Math.Round(price * 0.6), Sod.Player.Money);
        Assert.False(Play.Get<bool>("HasOffice"));
        // The unit can be found again under its old name.
        Assert.NotNull(Sod.World.FindAddress("Halden & Co"));
    }
}
