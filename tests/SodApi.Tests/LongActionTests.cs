using SodApi;

namespace SodApi.Tests;

/// <summary>Long actions: object actions that take time, hold the player and pay on completion.</summary>
[Collection("Game")]
public class LongActionTests
{
    /// <summary>The telephone at the player's home; the player walks up to it, so the game spawns it.</summary>
    private static Interactable Phone => Sod.World.FindInteractables("Telephone").First(t => t.node.gameLocation == Player.Instance.home);

    [Fact]
    public void LongActionsHoldThePlayerUntilDone()
    {
        var log = new List<string>();
        var tap = Sod.Content.Action("tap-line", "Tap the line").On("Telephone").Long(0.3).OnCompleted(c => log.Add("done"));
        using var a = Sod.Players.LongActionStarted.Subscribe(e => log.Add("started " + e.IsCustom));
        using var b = Sod.Players.LongActionCompleted.Subscribe(e => log.Add("completed " + e.Action.Id));
        using var c = Sod.Players.LongActionStarted.Subscribe(_ => log.Add("in action " + Sod.Player.IsInLongAction));
        // The player walks up to the phone, faces it and presses the key the action is shown on.
        Assert.True(SharedTests.Hands.Do(tap, Phone));
        Assert.False(Sod.Player.IsInLongAction);
        Assert.Equal(new[] { "started True", "in action True", "done", "completed tap-line" }, log);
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
        SharedTests.Hands.Face(Phone);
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
