/*
 * Drives the security facade in a loaded city. One test raises and silences a building's alarm,
 * checking that the facade, the game's own building flag, the active-alarm list and the raised
 * event all agree, then locks and unlocks a door. The other sets an address's keypad code, checks
 * that its door takes the new code, and marks the code as learned. After an alarm change or a
 * learned code, each check waits two frames before reading the result.
 */
using SodApi;

namespace SodApi.Tests;

/// <summary>Security jobs: a building's alarm and the locks of its doors.</summary>
[Collection("Game")]
public class SecurityTests
{
    [Fact]
    public void AlarmsAreRaisedAndSilencedAndLocksOpened()
    {
        var mart = Sod.World.FindAddress("Lucky Mart");
        // The zone is looked up by the address's building rather than by the address itself,
        // unlike the code test below, which passes the address ref directly.
        var block = Sod.Security.Of(new AddressRef(mart.id).Building);
        AlarmChangedArgs raised = null;
        using var sub = Sod.Security.AlarmRaised.Subscribe(e => raised = e);
        Assert.True(block.RaiseAlarm());
        Game.Frames(2);
        Assert.True(block.IsAlarmActive);
        Assert.True(mart.building.alarmActive);
        Assert.Contains(Sod.Security.ActiveAlarms, z => z.Building.Id == block.Building.Id);
        Assert.NotNull(raised);
        Assert.True(block.SilenceAlarm());
        Game.Frames(2);
        Assert.False(block.IsAlarmActive);
        var door = Sod.Security.LockOf(DoorRef.From(mart.doors[0]));
        Assert.True(door.Lock());
        Assert.True(door.IsLocked);
        Assert.True(door.Unlock());
        Assert.False(mart.doors[0].isLocked);
    }

    [Fact]
    public void AddressCodesAreChangedAndLearned()
    {
        var office = Sod.World.FindAddress("Halden & Co");
        var zone = Sod.Security.Of(new AddressRef(office.id));
        Assert.Matches("^[0-9]{4}$", zone.Code);
        Assert.False(zone.SetCode("42"));   // a code is four digits
        Assert.True(zone.SetCode("0420"));
        Assert.Equal("0420", zone.Code);
        Assert.Equal("0420", Sod.Security.LockOf(DoorRef.From(office.doors[0])).Code);   // its keypad door takes it
        Assert.False(zone.CodeKnown);
        Assert.True(zone.LearnCode());
        Game.Frames(2);
        Assert.True(zone.CodeKnown);
    }
}
