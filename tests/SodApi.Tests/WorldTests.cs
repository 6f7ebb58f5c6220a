/*
 * Checks the world facade against the fixed test city. The tests cover citizen and address
 * queries, the player's money and home, and the door and business events with their before and
 * after values. They also check open and close events that ignore swings between open angles, and
 * setters for room lights, weather and spawned items. Tests put back what they change (a door
 * lock, a company's opening, a door's angle, a room's lights, a spawned item), so the shared game
 * stays the same for the next test.
 */
using SodApi;

namespace SodApi.Tests;

/// <summary>World queries, world events and player state, through the Sod facade.</summary>
[Collection("Game")]
public class WorldTests
{
    [Fact]
    public void CitizensAndAddressesAreQueried()
    {
        // The count is pinned to the size of the test city.
        Assert.Equal(12, Sod.World.CitizenCount);
        var ada = Sod.World.FindCitizen("Ada Moreau");
        Assert.NotNull(ada);
        var home = Sod.World.FindAddress("Apartment 1A");
        // Residents are matched by humanID rather than by reference.
        Assert.Contains(Sod.World.Residents(new AddressRef(home.id)), h => h.humanID == ada.humanID);
    }

    [Fact]
    public void PlayerMoneyIsAddedAndSet()
    {
        Assert.True(Sod.Player.SetMoney(100));
        // Adding 50 on top of the 100 just set gives 150.
        Assert.True(Sod.Player.AddMoney(50, false));
        Assert.Equal(150, Sod.Player.Money);
        Assert.Equal("Apartment 2B", Sod.Player.Home.Native.name);
    }

    private static NewDoor DoorOf(string address) => Sod.World.FindAddress(address).doors[0];

    [Fact]
    public void DoorLocksAndBusinessesReportTheirChanges()
    {
        var door = DoorOf("Apartment 1B");
        var clara = Sod.World.FindCitizen("Clara Voss");
        DoorChangedArgs locked = null;
        BusinessArgs closed = null;
        using var a = Sod.World.DoorLockChanged.Subscribe(e => locked = e);
        using var b = Sod.World.BusinessClosed.Subscribe(e => closed = e);
        // Unlocking the locked door reports WasLocked true, IsLocked false and the citizen as the
        // actor.
        door.SetLocked(false, clara);
        Assert.True(locked.WasLocked);
        Assert.False(locked.IsLocked);
        Assert.Equal(clara.humanID, locked.Actor.Native.humanID);
        door.SetLocked(true, clara);
        Assert.True(locked.IsLocked);
        // Closing the company fires BusinessClosed with its name; it is reopened afterwards so
        // other tests find it open.
        Sod.World.FindCompany("Lucky Mart").SetOpen(false);
        Assert.Equal("Lucky Mart", closed.Company.Name);
        Sod.World.FindCompany("Lucky Mart").SetOpen(true);
    }

    [Theory]
    [InlineData("0.5", "opened")]
    [InlineData("0.5 0.8 -0.5", "opened")]                // swinging further stays open
    [InlineData("0.5 0", "opened closed")]
    [InlineData("0.00005", "")]                           // a hair's breadth counts as closed
    [InlineData("-0.3 0 0", "opened closed")]
    public void DoorsReportOnlyOpeningAndClosing(string ajars, string expected)
    {
        var door = DoorOf("Apartment 2A");
        // The door is closed before subscribing, so each case's first value is measured from
        // closed and the reset raises no event.
        door.SetOpen(0f, null);
        var seen = new List<string>();
        using var a = Sod.World.DoorOpened.Subscribe(_ => seen.Add("opened"));
        using var b = Sod.World.DoorClosed.Subscribe(_ => seen.Add("closed"));
        // Values are parsed with the invariant culture, so "0.5" reads the same on any locale. For
        // example, "0.5 0.8 -0.5" fires "opened" once, since moving between nonzero angles raises
        // nothing.
        foreach (var v in ajars.Split(' ')) door.SetOpen(float.Parse(v, System.Globalization.CultureInfo.InvariantCulture), null);
        Assert.Equal(expected, string.Join(" ", seen));
        // Closed again so the next case starts from zero.
        door.SetOpen(0f, null);
    }

    [Fact]
    public void RoomLightsWeatherAndSpawnsTakeTheValuesGiven()
    {
        var room = RoomRef.From(Sod.World.FindAddress("Apartment 1C").rooms[0]);
        Assert.True(Sod.World.SetRoomLights(room, true));
        Assert.True(Sod.World.AreLightsOn(room));
        Assert.True(Sod.World.SetWeather(0.7f, 0.3f));
        // Only the two given values are set; the other three fields of the target weather are
        // zero.
        Assert.Equal(new WeatherState(0.7f, 0.3f, 0f, 0f, 0f), Sod.World.TargetWeather);
        var soda = Sod.World.Spawn("Soda", new UnityEngine.Vector3(3, 0, 4));
        Assert.Equal(new UnityEngine.Vector3(3, 0, 4), soda.Position);
        // The spawned item is removed and the lights are switched off, so neither stays in the
        // shared city.
        Sod.World.Despawn(soda);
        Sod.World.SetRoomLights(room, false);
    }
}
