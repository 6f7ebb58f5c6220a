using SodApi;

namespace SodApi.Tests;

/// <summary>Phone scripts: a mod's call rings the telephone nearest the player, who answers and picks a reply.</summary>
[Collection("Game")]
public class PhoneTests
{
    private static ModContext Mod => TestMod.Instance.Mod;

    /// <summary>The player at home, beside the flat's telephone.</summary>
    private static Telephone Nearby()
    {
        Assert.True(Sod.Player.Teleport(Sod.Player.Home));
        return Sod.Player.Home.Native.telephones[0];
    }

    [Theory]
    [InlineData(true, "answered chose:yes")]
    [InlineData(false, "missed")]   // the ringing stops with nobody picking up
    public void CallsRingTheNearestPhoneAndReportTheAnswer(bool pickUp, string expected)
    {
        var phone = Nearby();
        var log = new List<string>();
        var script = Mod.Phone.Script("tip" + pickUp, s => s.Caller("A friend").Say("Hello {player}").Choice("yes", "Sure")
            .OnAnswered(_ => log.Add("answered")).OnMissed(_ => log.Add("missed")));
        using var sub = script.Chosen.Subscribe(e => log.Add("chose:" + e.Choice));
        Assert.True(script.Ring());
        Assert.True(Game.FramesUntil(() => phone.activeCall.Count == 1));
        Assert.True(Sod.Phone.HasIncoming);
        var call = phone.activeCall[0];
        if (pickUp)
        {
            call.SetCallState(TelephoneController.CallState.Ringing);   // the player picks up
            Game.Frames(3);
            PopupMessageController.Instance.OnButtonPress(0);           // and says "Sure"
            Game.Frames(3);
        }
        else call.EndCall();
        Assert.True(Game.FramesUntil(() => log.Count == expected.Split(' ').Length));
        Assert.Equal(expected, string.Join(" ", log));
        Assert.Empty(phone.activeCall);
    }
}
