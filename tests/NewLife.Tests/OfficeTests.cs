using SodApi;

namespace NewLife.Tests;

/// <summary>Jobs 11-13: the agency app on the office computer, the office upgrades, the office phone.</summary>
[Collection("Game")]
public class OfficeTests
{
    [Fact]
    public void TheOfficeComputerRunsTheAgencyAppWithTheOfficesNameAndCases() => Play.WithOffice(() =>
    {
        var pc = UseComputer(Play.Office.Unit.Name);   // logged in on sitting down, at the desktop
        SharedTests.Hands.Click(pc.osCanvas.gameObject, "Agency");
        Game.Frames(2);
        var texts = pc.osCanvas.gameObject.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Select(t => t.text).ToList();
        Assert.Contains(Play.Office.Name, texts);
        Assert.Contains(texts, t => t.Contains($"0/{Play.Get<int>("MaxOpen")} cases open · solved 0"));
    });

    [Fact]
    public void TheAgencyAppListsARowPerRequestAndPerCaseThatOpensItsPage() => Play.WithOffice(() =>
    {
        Play.Keys("Ctrl+Alt+C");   // the agency window, opened and shut: today's requests are pinned up
        Play.Keys("Ctrl+Alt+C");
        var offers = Play.Office.Offers.ToList();
        var screen = UseComputer(Play.Office.Unit.Name).osCanvas.gameObject;
        List<string> Texts() { Game.Frames(2); return screen.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Select(t => t.text).ToList(); }
        string Row(ClientCase c) => Play.Call<string>("CaseShort", c) + " – " + c.ClientName;
        SharedTests.Hands.Click(screen, "Agency");
        Assert.All(offers, c => Assert.Contains(Row(c), Texts()));
        SharedTests.Hands.Click(screen, Row(offers[1]));
        Assert.Contains(Texts(), t => t.EndsWith($"Client: {offers[1].ClientName}"));
        SharedTests.Hands.Click(screen, "> Take the case");
        SharedTests.Hands.Click(screen, "Cases");
        SharedTests.Hands.Click(screen, Row(offers[1]));
        Assert.Contains("> Drop the case", Texts());
    });

    [Theory]
    [InlineData(2000, true)]    // the filing system for its 2,000 Crows: one more open case
    [InlineData(1999, false)]   // short of the price: refused, nothing taken
    public void AnUpgradeIsBoughtOnlyWithItsPrice(int money, bool bought) => Play.WithOffice(() =>
    {
        int cases = Play.Get<int>("MaxOpen");
        Sod.Player.SetMoney(money);
        // The player walks up to the office's corkboard and picks "Office upgrades".
        Assert.True(Play.Do("office-upgrades", Play.ThingsAt(Play.Office.Unit.Name).First(i => i.preset.name == "Corkboard")));
        Assert.Equal("Office upgrades", Play.PopupTitle);
        int mark = Play.Mark();
        Play.Answer(1);
        Assert.Equal(bought ? 0 : money, Sod.Player.Money);
        Assert.Equal(bought ? cases + 1 : cases, Play.Get<int>("MaxOpen"));
        Assert.Contains(bought ? "Filing system done: one more open case." : "Filing system costs 2,000 Crows", Play.Since(mark));
    });

    [Theory]
    [InlineData(true)]    // at the office the phone rings and the call is taken on the next free tick
    [InlineData(false)]   // away, with no secretary to take a message, the call is missed
    public void AClientCallIsTakenAtTheOfficeAndMissedAway(bool atOffice) => Play.WithOffice(() =>
    {
        Sod.Player.Teleport(atOffice ? Play.Office.Unit : Sod.Player.Home);
        Game.Frames(2);
        bool answered = false, missed = false;
        int mark = Play.Mark();
        Play.Call("Ring", "a test call", new Action(() => answered = true), new Func<StaffMember, string>(_ => ""), new Action(() => missed = true));
        if (atOffice) Play.Until(() => answered, 5);
        Assert.Equal((atOffice, !atOffice), (answered, missed));
        Assert.Contains(atOffice ? "The office phone rings." : "Phone: missed – a test call", Play.Since(mark));
    });

    /// <summary>The player walks up to the address's computer and uses it: the game spawns it with its screen.</summary>
    internal static ComputerController UseComputer(string address)
    {
        var desk = Play.ThingsAt(address).First(i => i.preset?.name == "Computer");
        SharedTests.Hands.Use(desk, "Use");
        return desk.controller.computer;
    }
}
