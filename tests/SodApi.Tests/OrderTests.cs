/*
 * Covers citizen orders given through the CitizenRef extensions (going somewhere, waiting, and the
 * reasons an order is refused, fails or ends), behaviour set for all citizens, the player's
 * inventory, and citizens' sight of a trespassing player. Orders report their result through
 * State, EndReason and Detail, and tests poll them with Game.FramesUntil. Tests that change shared
 * citizens, behaviour or the player's position put them back in a finally block or at the end.
 */
using SodApi;
using UnityEngine;

namespace SodApi.Tests;

/// <summary>Citizen orders and behaviour rules through the CitizenRef extensions, and the player's inventory.</summary>
[Collection("Game")]
public class OrderTests
{
    private static CitizenRef Citizen(string name) => CitizenRef.From(Sod.World.FindCitizen(name));

    [Fact]
    public void ACitizenWalksToAnAddressAndTheOrderIsDone()
    {
        var leon = Citizen("Leon Hale");
        var diner = Sod.World.FindAddress("Kettle Diner");
        bool arrived = false;
        CitizenOrder done = null;
        // OnArrived and OnDone both return the order, which is why the calls chain, and each
        // records that its callback ran.
        var order = leon.GoTo(new AddressRef(diner.id)).OnArrived(_ => arrived = true).OnDone(o => done = o);
        Assert.Equal(CitizenOrderState.Running, order.State);
        // Waits up to 20 for the order to finish; the order's own text is the message if it does
        // not.
        Assert.True(Game.FramesUntil(() => done != null, 20), order.ToString());
        Assert.True(arrived);
        Assert.Equal(CitizenOrderEnd.Completed, order.EndReason);
        // Arrival means ending within the order's stopping distance of its destination.
        Assert.True(Vector3.Distance(leon.Native.transform.position, order.Destination) <= order.Options.Distance);
        // An empty goal list shows the order handed control back to the citizen's own AI.
        Assert.Empty(leon.Native.ai.goals);   // the citizen is given back to its own AI
    }

    [Theory]
    [InlineData("none", "no citizen")]
    [InlineData("player", "players cannot be given orders")]
    [InlineData("dead", "the citizen is dead")]
    [InlineData("ko", "the citizen is knocked out")]
    [InlineData("restrained", "the citizen is restrained")]
    public void WhoCannotActIsRefusedWithTheReason(string who, string reason)
    {
        var felix = Sod.World.FindCitizen("Felix Brandt");
        var target = who == "none" ? CitizenRef.None : who == "player" ? CitizenRef.LocalPlayer : CitizenRef.From(felix);
        // Only the flag named by the case is set; for "none" and "player" all three end up false.
        felix.isDead = who == "dead"; felix.ai.ko = who == "ko"; felix.ai.restrained = who == "restrained";
        try
        {
            // A refusal is decided at once, with no frames waited, and the Detail names the
            // reason.
            var order = target.Wait(GameSpan.FromMinutes(5));
            Assert.Equal(CitizenOrderState.Failed, order.State);
            Assert.Equal(CitizenOrderEnd.Refused, order.EndReason);
            Assert.Equal(reason, order.Detail);
        }
        finally { felix.isDead = felix.ai.ko = felix.ai.restrained = false; }
    }

    [Theory]
    [InlineData("room", "room 9999 is not loaded")]
    [InlineData("address", "address 9999 is not loaded")]
    [InlineData("building", "building 9999 is not loaded")]
    [InlineData("point", "no walkable spot at (900, 0, 900)")]
    public void APlaceThatCannotBeReachedFailsTheOrder(string where, string reason)
    {
        var elena = Citizen("Elena Brandt");
        // Ids of 9999 are assumed not to be loaded, and the point is assumed to have no walkable
        // spot, so each order ends as Unreachable with the reason in Detail.
        var order = where switch
        {
            "room" => elena.GoTo(new RoomRef(9999)),
            "address" => elena.GoTo(new AddressRef(9999)),
            "building" => elena.GoTo(new BuildingRef(9999)),
            _ => elena.GoTo(new Vector3(900, 0, 900)),
        };
        Assert.Equal(CitizenOrderEnd.Unreachable, order.EndReason);
        Assert.Equal(reason, order.Detail);
    }

    [Theory]
    [InlineData("wait", CitizenOrderState.Done, CitizenOrderEnd.Completed)]       // its span ran
    [InlineData("timeout", CitizenOrderState.Failed, CitizenOrderEnd.TimedOut)]   // the limit ran out on the way
    [InlineData("cancel", CitizenOrderState.Cancelled, CitizenOrderEnd.Cancelled)]
    [InlineData("replace", CitizenOrderState.Cancelled, CitizenOrderEnd.Replaced)]
    public void AnOrderEndsByItsTimeItsLimitACancelOrANewerOrder(string how, CitizenOrderState state, CitizenOrderEnd end)
    {
        var bruno = Citizen("Bruno Moreau");
        var far = new AddressRef(Sod.World.FindAddress("House 4B").id);
        // The timeout case gives only one game minute to reach a far address so that the limit
        // runs out on the way, while the other cases allow 60.
        var order = how == "wait" ? bruno.Wait(GameSpan.FromMinutes(1))
            : bruno.GoTo(far, new CitizenOrderOptions { Timeout = GameSpan.FromMinutes(how == "timeout" ? 1 : 60) });
        Assert.True(order.IsActive, order.ToString());
        CitizenOrder newer = null;
        if (how == "cancel") Assert.True(order.Cancel());
        // A new order for the same citizen replaces the running one, which ends as Cancelled with
        // reason Replaced.
        if (how == "replace") newer = bruno.Wait(GameSpan.FromMinutes(5));
        Assert.True(Game.FramesUntil(() => order.IsFinished, 5), order.ToString());
        Assert.Equal(state, order.State);
        Assert.Equal(end, order.EndReason);
        // The replacing order is cancelled so that the citizen is free again for later tests.
        if (newer != null) Assert.True(newer.Cancel());
    }

    [Theory]
    [InlineData(0.2f, 1f)]
    [InlineData(80f, 50f)]
    [InlineData(float.NaN, 2.5f)]
    [InlineData(4f, 4f)]
    public void TheStoppingDistanceIsKeptBetweenOneAndFifty(float asked, float kept)
    {
        // The asked distance is kept between 1 and 50: 0.2 becomes 1, 80 becomes 50 and 4 stays,
        // while NaN is replaced with 2.5.
        var order = Citizen("Elena Brandt").Wait(GameSpan.FromMinutes(5), new CitizenOrderOptions { Distance = asked });
        Assert.Equal(kept, order.Options.Distance);
        Assert.True(order.Cancel());
    }

    [Fact]
    public void ABehaviourSetForEveryoneFromAWorkerThreadIsInForceAFrameLater()
    {
        var felix = Citizen("Felix Brandt");
        bool set = false;
        // The call returns true from another thread and is expected to take effect on the game's
        // frames shortly after.
        var worker = new Thread(() => set = Sod.Citizens.SetBehaviorForAll(CitizenBehavior.Calm));   // not a pool task, which a wait may run here
        worker.Start();
        worker.Join();
        Assert.True(set);
        try
        {
            // Gives it up to ten frames, stopping as soon as the behaviour shows.
            for (var i = 0; i < 10 && felix.Behavior() != CitizenBehavior.Calm; i++) Game.Frames(1);
            Assert.Equal(CitizenBehavior.Calm, felix.Behavior());
        }
        finally { Sod.Citizens.SetBehaviorForAll(CitizenBehavior.None); }
    }

    [Fact]
    public void AnItemGivenToThePlayerIsInTheInventory()
    {
        int free = Sod.Player.FreeSlots;
        var item = Sod.Player.GiveItem("Sandwich");
        Assert.True(item.IsValid);
        Assert.True(Sod.Player.HasItem("Sandwich"));
        // Single fails unless exactly one inventory entry holds the new item, and that entry
        // supplies the slot to empty.
        var held = Assert.Single(Sod.Player.Inventory, i => i.Item == item);
        Assert.Equal("Sandwich", held.PresetName);
        Assert.Equal(free - 1, Sod.Player.FreeSlots);
        var fic = FirstPersonItemController.Instance;
        // Emptying that slot must give the free slot back.
        fic.EmptySlot(fic.slots[held.Slot]);
        Assert.Equal(free, Sod.Player.FreeSlots);
    }
}

/// <summary>Citizens' eyes: who sees whom, and the player spotted where they should not be.</summary>
[Collection("Game")]
public class SensesTests
{
    [Fact]
    public void CitizensSeeThePlayerTrespassingAndSpotThem()
    {
        var iris = CitizenRef.From(Sod.World.FindCitizen("Iris Santos"));
        var player = Sod.Player.Citizen;
        PlayerSpottedArgs spotted = null;
        using var sub = Sod.Players.Spotted.Subscribe(e => spotted = e);
        // False at first because the player starts away from her.
        Assert.False(Sod.Citizens.CanSee(iris, player));   // the player is elsewhere
        var here = iris.Native.currentNode.nodeCoord;
        // The node one step up along y from her own node places the player in her home, in front
        // of her.
        Assert.True(Sod.Player.Teleport(PathFinder.Instance.nodeMap[new Vector3(here.x, here.y + 1, here.z)]));   // in her home, a step in front of her
        Game.Frames(5);
        Assert.True(Sod.Citizens.CanSee(iris, player));
        Assert.Contains(iris, Sod.Citizens.WhoCanSee(player));
        Assert.True(spotted is { IsTrespassing: true });
        // Either occupant of the home may be the one reported as spotting the player.
        Assert.Contains(spotted.Spotter.Native.firstName, new[] { "Iris", "Hugo" });
        // Sends the player back home so that later tests do not start inside her flat.
        Sod.Player.Teleport(Sod.Player.Home);
        Game.Frames(3);
    }
}
