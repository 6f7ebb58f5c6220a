using SodApi;

namespace NewLife.Tests;

/// <summary>Jobs 11-13: the agency app on the office computer, the office upgrades, the office phone.</summary>
[Collection("Game")]
public class OfficeTests
{
    [Fact]
    public void TheOfficeComputerRunsTheAgencyAppWithTheOfficesNameAndCases()
    {
        Play.CloseAll();
        var pc = UseComputer("Halden & Co");
        Sod.Player.SetMoney(10000);
        Play.Call("BuyOffice", Sod.World.FindAddress("Halden & Co"));
        try
        {
            Game.Frames(3);
            Play.CloseAll();   // "Name your office": kept as it is
            Game.Frames(2);
            Play.UseAgain(pc);   // logged in on sitting down, at the desktop
            Play.Click(pc.osCanvas.gameObject, "Agency");
            Game.Frames(2);
            var texts = pc.osCanvas.gameObject.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Select(t => t.text).ToList();
            Assert.Contains(Play.Get<OfficeStore>("_office").Value.Name, texts);
            Assert.Contains(texts, t => t.Contains($"0/{Play.Get<int>("MaxOpen")} cases open · solved 0"));
        }
        finally { Play.CloseAll(); Play.Call("SellOffice"); Game.Frames(3); Play.Answer(1); }
    }

    [Theory]
    [InlineData(2000, true)]    // the filing system for its 2,000 Crows: one more open case
    [InlineData(1999, false)]   // short of the price: refused, nothing taken
    public void AnUpgradeIsBoughtOnlyWithItsPrice(int money, bool bought)
    {
        Play.CloseAll();
        Sod.Player.SetMoney(10000);
        Play.Call("BuyOffice", Sod.World.FindAddress("Halden & Co"));
        try
        {
            Game.Frames(3);
            Play.CloseAll();
            int cases = Play.Get<int>("MaxOpen");
            Sod.Player.SetMoney(money);
            // The player walks up to the office's corkboard and picks "Office upgrades".
            var unit = Play.Get<OfficeStore>("_office").Value.Unit;
            Sod.Player.Teleport(unit);
            Game.Frames(2);
            Assert.True(Play.Do("office-upgrades", Play.ThingsAt(unit.Name).First(i => i.preset.name == "Corkboard")));
            Assert.Equal("Office upgrades", Play.PopupTitle);
            int mark = Play.Mark();
            Play.Answer(1);
            Assert.Equal(bought ? 0 : money, Sod.Player.Money);
            Assert.Equal(bought ? cases + 1 : cases, Play.Get<int>("MaxOpen"));
            Assert.Contains(bought ? "Filing system done: one more open case." : "Filing system costs 2,000 Crows", Play.Since(mark));
        }
        finally { Play.CloseAll(); Play.Call("SellOffice"); Game.Frames(3); Play.Answer(1); }
    }

    [Theory]
    [InlineData(true)]    // at the office the phone rings and the call is taken on the next free tick
    [InlineData(false)]   // away, with no secretary to take a message, the call is missed
    public void AClientCallIsTakenAtTheOfficeAndMissedAway(bool atOffice)
    {
        Play.CloseAll();
        Sod.Player.SetMoney(10000);
        Play.Call("BuyOffice", Sod.World.FindAddress("Halden & Co"));
        try
        {
            Game.Frames(3);
            Play.CloseAll();
            Sod.Player.Teleport(atOffice ? Play.Get<OfficeStore>("_office").Value.Unit : Sod.Player.Home);
            Game.Frames(2);
            bool answered = false, missed = false;
            int mark = Play.Mark();
            Play.Call("Ring", "a test call", new Action(() => answered = true), new Func<StaffMember, string>(_ => ""), new Action(() => missed = true));
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (atOffice && !answered && clock.Elapsed.TotalSeconds < 5) { Game.Frames(1); Thread.Sleep(10); }
            Assert.Equal((atOffice, !atOffice), (answered, missed));
            Assert.Contains(atOffice ? "The office phone rings." : "Phone: missed – a test call", Play.Since(mark));
        }
        finally { Play.CloseAll(); Play.Call("SellOffice"); Game.Frames(3); Play.Answer(1); }
    }

    /// <summary>The player walks up to the address's computer and uses it: the game spawns it with its screen.</summary>
    internal static ComputerController UseComputer(string address)
    {
        var desk = Play.ThingsAt(address).First(i => i.preset?.name == "Computer");
        SharedTests.Hands.Use(desk, "Use");
        return desk.controller.computer;
    }
}
