using SodApi;

namespace NewLife.Tests;

/// <summary>Jobs 14 and 15: a business of your own, on the "Start from scratch" path (the welcome's third button).</summary>
[Collection("Game")]
public class BusinessTests
{
    [Fact]
    public void EmptyPremisesAreBoughtForTheirPriceAsAShop_AndSoldBackAt60Percent()
    {
        FromScratch(() =>
        {
            var unit = (AddressRef)Sod.World.FindAddress("Halden & Co");
            int price = Play.Call<int>("UnitPrice", unit.Native);
            Sod.Player.SetMoney(10000);
            OpenAShop();
            Assert.True(Play.Get<bool>("HasBusiness"));
            Assert.Equal(10000 - price, Sod.Player.Money);

            Sell();
            Assert.False(Play.Get<bool>("HasBusiness"));
            Assert.Equal(10000 - price + (int)Math.Round(price * 0.6), Sod.Player.Money);
            Assert.Equal("Halden & Co", unit.Native.name);
        });
    }

    [Fact]
    public void TheBusinessComputerShowsTheBooksOfTheBusiness()
    {
        FromScratch(() =>
        {
            var pc = OfficeTests.UseComputer("Halden & Co");
            Sod.Player.SetMoney(10000);
            OpenAShop();
            try
            {
                Game.Frames(2);
                Play.UseAgain(pc);   // logged in on sitting down, at the desktop
                SharedTests.Hands.Click(pc.osCanvas.gameObject, "Business");
                Game.Frames(2);
                var texts = pc.osCanvas.gameObject.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Select(t => t.text).ToList();
                var b = Play.Get<SaveSlot<BusinessState>>("_biz").Value;
                Assert.Contains(b.Name, texts);
                Assert.Contains(texts, t => t.Contains($"{b.Name} – Shop, ") && t.Contains($"Stock {b.Stock}%"));
            }
            finally
            {
                Sell();
            }
        });
    }

    [Theory]
    [InlineData("detective", false)]   // the detective runs an agency, not a shop
    [InlineData("life", true)]         // a life taken over may, as "Start from scratch" does
    public void OnlyLivesOffTheDetectivePathAreOfferedPremises(string path, bool offered)
    {
        var start = Play.Get<SaveSlot<StartState>>("_start");
        var kept = start.Value.Path;
        try
        {
            start.Update(s => { s.Path = path; return s; });
            Play.CloseAll();
            Assert.Equal(offered, Play.Do("biz-buy-here", Premises()));
            Assert.Equal(offered, PopupMessageController.Instance.active);
        }
        finally { Play.CloseAll(); start.Update(s => { s.Path = kept; return s; }); }
    }

    /// <summary>Something in the empty unit Halden & Co that is not its door.</summary>
    private static Interactable Premises() => Play.ThingsAt("Halden & Co").First(i => i.objectRef?.TryCast<NewDoor>() == null);

    /// <summary>Looks around the empty unit ("Open a business here") and opens a shop there; its name is kept.</summary>
    private static void OpenAShop()
    {
        Assert.True(Play.Do("biz-buy-here", Premises()));
        Assert.Equal("Halden & Co", Play.PopupTitle);
        Play.Answer(1);   // "Open a shop"
        Play.CloseAll();  // "Name your business": kept as it is
    }

    /// <summary>At the business's door ("Your business"): the Manage tab, "Sell the business", then "Sell".</summary>
    private static void Sell()
    {
        Play.CloseAll();
        var unit = Play.Get<SaveSlot<BusinessState>>("_biz").Value.Unit;
        Assert.True(Play.Do("biz-door", Play.ThingsAt(unit.Name).First(i => i.objectRef?.TryCast<NewDoor>() != null)));
        var window = Play.Get<OverlayCanvas>("_bizWindow");
        SharedTests.Hands.Click(window.GameObject!, "Manage");
        SharedTests.Hands.Click(window.GameObject!, "Sell the business");
        Assert.False(window.Visible);
        Assert.True(Play.Until(() => PopupMessageController.Instance.active), "the sale is not asked");   // the window's choice opens on NewLife's next tick
        Play.Answer(1);
    }

    /// <summary>Runs the body after "Start from scratch", then puts the detective start back.</summary>
    internal static void FromScratch(Action body)
    {
        var start = Play.Get<SaveSlot<StartState>>("_start");
        var life = Play.Get<SaveSlot<Life>>("_life");
        var kept = (start.Value.Path, life.Value);
        Play.CloseAll();
        Play.Call("StartFromScratch");
        Assert.Equal(300, Sod.Player.Money);
        try { body(); }
        finally { Play.CloseAll(); life.Value = kept.Item2; start.Update(s => { s.Path = kept.Item1; return s; }); }
    }
}
