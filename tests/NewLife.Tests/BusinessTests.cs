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
            Play.GoTo("Halden & Co");
            var unit = (AddressRef)Sod.World.FindAddress("Halden & Co");
            int price = Play.Call<int>("UnitPrice", unit.Native);
            Sod.Player.SetMoney(10000);
            // Something in the unit that is not its door.
            Assert.True(Play.Do("biz-buy-here", Play.ThingsAt("Halden & Co").First(i => i.objectRef?.TryCast<NewDoor>() == null)));
            Assert.Equal("Halden & Co", Play.PopupTitle);
            Play.Answer(1);   // "Open a shop"
            Assert.True(Play.Get<bool>("HasBusiness"));
            Assert.Equal(10000 - price, Sod.Player.Money);
            Play.CloseAll();  // "Name your business": kept as it is

            Play.Call("SellBusiness");
            Game.Frames(3);
            Play.Answer(1);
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
            Play.Call("BuyBusiness", Sod.World.FindAddress("Halden & Co"), "shop");
            try
            {
                Play.CloseAll();
                Game.Frames(2);
                var info = Assert.Single(Sod.Computers.Loaded, c => c.Native == pc);
                Assert.True(Sod.Computers.Open(info, "business"));
                Game.Frames(2);
                var texts = pc.osCanvas.gameObject.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Select(t => t.text).ToList();
                var b = Play.Get<SaveSlot<BusinessState>>("_biz").Value;
                Assert.Contains(b.Name, texts);
                Assert.Contains(texts, t => t.Contains($"{b.Name} – Shop, ") && t.Contains($"Stock {b.Stock}%"));
            }
            finally
            {
                Play.CloseAll(); Play.Call("SellBusiness"); Game.Frames(3); Play.Answer(1);
            }
        });
    }

    [Theory]
    [InlineData("detective", false)]   // the detective runs an agency, not a shop
    [InlineData("own", true)]          // "Start from scratch" may
    [InlineData("life", true)]         // so may a life taken over first
    public void OnlyLivesOffTheDetectivePathAreOfferedPremises(string path, bool offered)
    {
        var start = Play.Get<SaveSlot<StartState>>("_start");
        var kept = start.Value.Path;
        try
        {
            start.Update(s => { s.Path = path; return s; });
            Play.CloseAll();
            int mark = Play.Mark();
            Play.Call("OfferBusiness", Sod.World.FindAddress("Halden & Co"));
            Game.Frames(3);
            Assert.Equal(offered, PopupMessageController.Instance.active);
            Assert.Equal(!offered, Play.Since(mark).Contains("A detective runs an agency, not a shop"));
        }
        finally { Play.CloseAll(); start.Update(s => { s.Path = kept; return s; }); }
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
