using SodApi;

namespace SodApi.Tests;

/// <summary>Long actions: object actions that take time, hold the player and pay on completion.</summary>
[Collection("Game")]
public class LongActionTests
{
    /// <summary>The telephone, spawned as the game spawns objects near the player (the player stands next to it).</summary>
    private static Interactable Phone
    {
        get
        {
            var phone = Sod.World.FindInteractables("Telephone")[0];
            if (phone.controller == null)
            {
                phone.controller = new UnityEngine.GameObject("Telephone").AddComponent<InteractableController>();
                phone.controller.interactable = phone;
            }
            return phone;
        }
    }

    [Fact]
    public void LongActionsHoldThePlayerUntilDone()
    {
        var log = new List<string>();
        var tap = Sod.Content.Action("tap-line", "Tap the line").On("Telephone").Long(0.3).OnCompleted(c => log.Add("done"));
        using var a = Sod.Players.LongActionStarted.Subscribe(e => log.Add("started " + e.IsCustom));
        using var b = Sod.Players.LongActionCompleted.Subscribe(e => log.Add("completed " + e.Action.Id));
        Assert.True(tap.Perform(Phone));
        Game.Frames(2);
        Assert.True(Sod.Player.IsInLongAction);
        Assert.True(tap.IsRunning);
        Assert.True(Game.FramesUntil(() => !tap.IsRunning));
        Assert.False(Sod.Player.IsInLongAction);
        Assert.Equal(new[] { "started True", "done", "completed tap-line" }, log);
        tap.Remove();
    }

    [Theory]
    [InlineData("complete", 5, "")]
    [InlineData("cancel", 10, "cancelled")]   // a cancelled action costs nothing
    [InlineData("fail", 10, "")]              // nor one its handler failed
    public void LongActionsChargeOnlyWhenTheyComplete(string end, int left, string heard)
    {
        string said = "";
        var act = Sod.Content.Action("bug-" + end, "Bug the phone").On("Telephone").Cost(5).Long(0.2)
            .OnCompleted(c => { if (end == "fail") c.Fail(); }).OnCancelled(_ => said = "cancelled");
        Sod.Player.SetMoney(10);
        Assert.True(act.Perform(Phone));
        Game.Frames(2);
        if (end == "cancel") Assert.True(Sod.Player.CancelLongAction());
        Assert.True(Game.FramesUntil(() => !act.IsRunning));
        Game.Frames(2);
        Assert.Equal(left, Sod.Player.Money);
        Assert.Equal(heard, said);
        act.Remove();
    }
}
