/*
 * Covers the content side of the API in a running game. It checks custom items and their copies in
 * homes, and shop price overrides and the global multiplier, read both through PriceAt and through
 * the shop's buy window. It also covers game-time timers, a property listing bought and sold back,
 * object actions with a cost and a requirement, and crafting away from a station. Most tests that
 * change game state undo it at the end by resetting the shop or multiplier, taking items back,
 * selling property, removing actions or despawning what they made.
 */
using SodApi;

namespace SodApi.Tests;

/// <summary>Content jobs: custom items, shop prices, game-time timers, property listings, object actions.</summary>
[Collection("Game")]
public class ContentTests
{
    private static ModContext Mod => TestMod.Instance.Mod;

    [Fact]
    public void CustomItemsAreDeclaredFoundAndGiven()
    {
        // The item copies the game's Soda and is worth 5.
        var coin = Sod.Content.Item("lucky-coin", "Lucky coin", b => b.Like("Soda").Value(5));
        Game.Frames(2);
        Assert.True(coin.IsRegistered);
        Assert.Same(coin, Sod.Content.Items.Find("lucky-coin"));
        Assert.Same(coin, Sod.Content.Item("lucky-coin", "Other name", null));   // a second declaration keeps the first
        // Give puts one copy in the player's inventory, and TakeFromInventory returns how many it
        // removed, here the single one.
        Assert.True(coin.Give().IsValid);
        Assert.Equal(1, coin.CountInInventory);
        Assert.Equal(1, coin.TakeFromInventory());
        Assert.Equal(0, coin.CountInInventory);
    }

    [Fact]
    public void ItemsDeclaredToSpawnLieInTheNewCitysHomes()
    {
        // The mod item is found by its id, then its copies by the game preset name it was given.
        var copies = Sod.World.FindInteractables(Sod.Content.Items.Find("stash-coin").PresetName);
        Assert.InRange(copies.Count, 2, 3);   // declared in the test mod's OnLoad
        // A non-null residence on each copy's address means every copy lies in a home.
        Assert.All(copies, c => Assert.NotNull(c.Room().Address.Native.residence));
    }

    [Theory]
    [InlineData("two words")]
    [InlineData("a/b")]
    [InlineData(" ")]
    public void ItemIdsSavesCannotStoreAreRefused(string id)
    {
        // Ids with a space, a slash or nothing but whitespace throw when they are declared.
        Assert.Throws<ArgumentException>(() => Sod.Content.Item(id, "Bad", null));
    }

    [Fact]
    public void ShopPricesFollowOverridesAndMultipliers()
    {
        var shop = new CompanyRef(Sod.World.FindCompany("Lucky Mart").companyID);
        Assert.True(Sod.Economy.SetPrice(shop, "soda", 9));   // item names match whatever their case
        Assert.True(Sod.Economy.StopSelling(shop, "newspaper"));
        Sod.Economy.PriceMultiplier = 2f;
        Game.Frames(2);
        // An override is not scaled: soda stays 9 under a multiplier of 2, while sandwich, which
        // the shop prices at 6, doubles to 12. A stopped item reports -1.
        Assert.Equal(9, Sod.Economy.PriceAt(shop, "soda"));
        Assert.Equal(12, Sod.Economy.PriceAt(shop, "Sandwich"));
        Assert.Equal(-1, Sod.Economy.PriceAt(shop, "Newspaper"));
        // The multiplier is global, so it goes back to 1 before the reset. After the reset the
        // shop's own prices return: 3, 6 and 2.
        Sod.Economy.PriceMultiplier = 1f;
        Assert.True(Sod.Economy.ResetShop(shop));
        Game.Frames(2);
        Assert.Equal(3, Sod.Economy.PriceAt(shop, "Soda"));
        Assert.Equal(6, Sod.Economy.PriceAt(shop, "Sandwich"));
        Assert.Equal(2, Sod.Economy.PriceAt(shop, "Newspaper"));
    }

    /// <summary>The player at the shop's till: "Buy" opens its buy window, which lists what the shop sells.</summary>
    private static BuyInterfaceController OpenShop(string shop)
    {
        var address = (AddressRef)Sod.World.FindAddress(shop);
        Sod.Player.Teleport(address);
        Game.Frames(2);
        var till = Sod.World.FindInteractables("CashRegister", address)[0];
        // Running the till's first action directly, with the player as the actor, opens the buy
        // window without aiming at the till.
        till.OnInteraction(till.preset.actions[0], Player.Instance);
        Game.Frames(2);
        return UnityEngine.Object.FindObjectOfType<BuyInterfaceController>();
    }

    /// <summary>
    /// Keys are preset names, with null becoming empty. A name listed twice would make ToDictionary
    /// throw.
    /// </summary>
    private static Dictionary<string, int> Listed(BuyInterfaceController shop) =>
        Enumerable.Range(0, shop.spawnedButtons.Count).Select(i => shop.spawnedButtons[i]).ToDictionary(b => b.preset.name ?? "", b => b.price);

    [Fact]
    public void AModsItemOnAShopsMenuIsSoldThereAndBought()
    {
        // SoldAt puts the item on Supermarket menus, and the test expects Lucky Mart's menu to
        // list it at its value of 4.
        var candle = Sod.Content.Item("shop-candle", "Candle", b => b.Like("Soda").Value(4).SoldAt("Supermarket"));
        ShopTradeArgs bought = null;
        // The using declaration disposes the subscription when the test ends.
        using var sub = Sod.Economy.Purchased.Subscribe(e => bought = e);
        Game.Frames(2);
        var shop = OpenShop("Lucky Mart");
        var button = Enumerable.Range(0, shop.spawnedButtons.Count).Select(i => shop.spawnedButtons[i]).Single(b => b.preset.name == candle.PresetName);
        Assert.Equal(4, button.price);
        Sod.Player.SetMoney(10);
        // Worked: money 10 minus the price of 4 leaves 6. One candle lands in the inventory, and
        // Purchased reports the preset name with that price.
        button.PurchaseExecute();
        Game.Frames(2);
        Assert.Equal(6, Sod.Player.Money);
        Assert.Equal(1, candle.CountInInventory);
        Assert.Equal((candle.PresetName, 4), (bought.Item, bought.Price));
        // The candle is taken back so later tests start with an empty count.
        candle.TakeFromInventory();
    }

    [Fact]
    public void TheBuyWindowSellsNothingThePlayerCannotPay()
    {
        var soda = OpenShop("Lucky Mart").spawnedButtons.ToArray().First(b => b.preset.name == "Soda");
        // With money one short of the price, the click must leave the money as it was.
        Sod.Player.SetMoney(soda.price - 1);
        UnityEngine.Input.mousePosition = soda.transform.position;   // the player's mouse on the soda's button, and a click
        SharedTests.Hands.Press(UnityEngine.KeyCode.Mouse0);
        Assert.Equal(soda.price - 1, Sod.Player.Money);
    }

    [Fact]
    public void AShopResetToItsOwnPricesListsThemAgain()
    {
        var shop = new CompanyRef(Sod.World.FindCompany("Lucky Mart").companyID);
        Assert.True(Sod.Economy.StopSelling(shop, "Newspaper"));
        Assert.True(Sod.Economy.SetPrice(shop, "Soda", 9));
        Game.Frames(2);
        // Opening the buy window checks that the overrides reach the listing the player sees, not
        // only PriceAt.
        var listed = Listed(OpenShop("Lucky Mart"));
        Assert.False(listed.ContainsKey("Newspaper"));
        Assert.Equal(9, listed["Soda"]);
        Assert.True(Sod.Economy.ResetShop(shop));
        Game.Frames(2);
        listed = Listed(OpenShop("Lucky Mart"));
        Assert.Equal((2, 3), (listed["Newspaper"], listed["Soda"]));
    }

    [Theory]
    [InlineData("Soda", -1, true)]
    [InlineData("NoSuchItem", 4, true)]
    [InlineData("Soda", 4, false)]
    public void PriceOverridesThatCannotStandAreRefused(string item, int price, bool validShop)
    {
        var shop = validShop ? new CompanyRef(Sod.World.FindCompany("Lucky Mart").companyID) : CompanyRef.None;
        // Each case is refused: a negative price, an unknown item, or CompanyRef.None as the shop.
        Assert.False(Sod.Economy.SetPrice(shop, item, price));
    }

    [Theory]
    [InlineData(2, 1)]   // the same interval keeps the pending schedule
    [InlineData(3, 0)]   // another interval starts again from now
    public void RepeatingTimersDeclaredAgainKeepOrRearmTheirSchedule(int again, int fired)
    {
        int n = 0;
        string key = "every" + again;
        while (SessionData.Instance.gameTime * 60f % 1f > 0.05f) Game.Frames(1);   // from the start of a game minute: timers keep whole minutes
        // Worked for 2: the timer is declared at minute 0 to fire every 2 minutes, then declared
        // again at 1.5 with the same interval. It keeps its fire due at 2, which falls before the
        // cancel at 2.5, so n is 1. For 3, the schedule restarts at 1.5, so the next fire is due
        // at 4.5, after the cancel, and n is 0. Here 60 frames make a game minute.
        Mod.Timers.Every(key, GameSpan.FromMinutes(2), _ => n++);
        Game.Frames(90);                       // a game minute and a half
        Mod.Timers.Every(key, GameSpan.FromMinutes(again), _ => n++);
        Game.Frames(60);
        Mod.Timers.Cancel(key);
        Assert.Equal(fired, n);
    }

    [Fact]
    public void GameTimeTimersFireWhenDueAndCancelledOnesDoNot()
    {
        int fired = 0, cancelled = 0;
        Mod.Timers.After("soon", GameSpan.FromMinutes(2), _ => fired++);
        Mod.Timers.After("never", GameSpan.FromMinutes(2), _ => cancelled++);
        // Cancel returns true only for a pending key, so the second call finds nothing.
        Assert.True(Mod.Timers.Cancel("never"));
        Assert.False(Mod.Timers.Cancel("never"));
        Game.Frames(200);   // a little over three game minutes
        Assert.Equal(1, fired);
        Assert.Equal(0, cancelled);
    }

    private static AddressRef Address(string name) => new(Sod.World.FindAddress(name).id);

    /// <summary>
    /// Flats calls Listing on every read. The listing covers residences at 500 and pays half back
    /// on a sale.
    /// </summary>
    private static ModListing Flats => Mod.Property.Listing("flats", "Flats", l => l.Residences().Price(500).SellBack(0.5f));

    [Fact]
    public void PropertyIsBoughtAndSoldBackForItsShare()
    {
        var flat = Address("Apartment 1D");
        Sod.Player.SetMoney(1000);
        Assert.True(Flats.Buy(flat));
        Game.Frames(2);
        Assert.Equal(500, Sod.Player.Money);
        Assert.True(Flats.IsOwned(flat));
        Assert.True(Flats.OwnerOf(flat).IsLocal);
        Assert.False(Flats.Buy(flat));   // it has an owner now
        Assert.True(Flats.Sell(flat));
        Game.Frames(2);
        // 500 is left after buying, and half of 500 comes back on the sale, giving 750.
        Assert.Equal(750, Sod.Player.Money);
        Assert.False(Flats.IsOwned(flat));
    }

    [Theory]
    [InlineData("Kettle Diner", 1000)]   // not a residence
    [InlineData("Apartment 2A", 499)]    // not enough money
    public void PropertyThatDoesNotFitOrIsTooDearIsNotBought(string address, int money)
    {
        Sod.Player.SetMoney(money);
        Assert.False(Flats.Buy(Address(address)));
        Game.Frames(2);
        // A refused purchase leaves the money untouched.
        Assert.Equal(money, Sod.Player.Money);
    }

    [Theory]
    [InlineData(true, 10, true, 5)]
    [InlineData(true, 3, false, 3)]     // not enough money for the cost
    [InlineData(false, 10, false, 10)]  // a requirement not met
    public void ObjectActionsRunOnTheirTargetsWhenAllowedAndCharge(bool allowed, int money, bool runs, int left)
    {
        int ran = 0;
        // The id carries allowed and money, for example "call-True10", so each case declares its
        // own action.
        var call = Sod.Content.Action("call-" + allowed + money, "Make a call").On("Telephone").Cost(5)
            .Require(_ => allowed, "Not now").OnExecute(_ => ran++);
        var phone = Sod.World.FindInteractables("Telephone")[0];
        Assert.True(call.AppliesTo(phone));
        Assert.False(call.AppliesTo(Sod.World.FindInteractables("Soda")[0]));
        Sod.Player.SetMoney(money);
        Assert.Equal(runs, call.Perform(phone));
        Game.Frames(2);
        Assert.Equal(runs ? 1 : 0, ran);
        // Worked: with 10 and a cost of 5 the action runs and leaves 5. With 3 it cannot pay and
        // leaves 3. With the requirement false it does not run and nothing is charged.
        Assert.Equal(left, Sod.Player.Money);
        call.Remove();
    }

    [Fact]
    public void RecipesMadeAnywhereAreCraftedAwayFromAStation()
    {
        int made = 0;
        Mod.Crafting.Recipe("fizz", "Fizz", r => r.Makes("Soda").Anywhere().Time(0).OnCrafted(_ => made++));
        var note = Sod.World.Spawn("Note", Sod.Player.Position);   // a loose thing, no table
        // The craft action is found by its id and performed on a loose note. Anywhere lets Fizz be
        // offered away from a station, and Time(0) gives it no crafting time.
        Assert.True(Sod.Content.Actions.First(a => a.Id == "craft").Perform(note.Native));
        Game.Frames(2);
        // The first button of the popup is taken to be Fizz.
        PopupMessageController.Instance.OnButtonPress(0);          // the player picks Fizz
        Game.Frames(3);
        Assert.Equal(1, made);
        Sod.World.Despawn(note);
    }
}
