/*
 * Tests Sod.Build placement against live rooms: an item placed with a tag, furniture placed in a
 * house, the city exported as JSON files for the builder, and placements refused for an unknown
 * item, no room or a NaN scale. After each placement or removal, the tests wait a few frames
 * before reading the result back.
 */
using SodApi;

namespace SodApi.Tests;

/// <summary>Building layouts: pieces a mod places in rooms and game objects it hides.</summary>
[Collection("Game")]
public class BuildTests
{
    private static RoomRef Room(string address) => RoomRef.From(Sod.World.FindAddress(address).rooms[0]);

    [Fact]
    public void ItemsArePlacedInRoomsAndRemoved()
    {
        var room = Room("Kettle Diner");
        var piece = Sod.Build.Item("Soda").At(room).Tag("counter").Place();
        Game.Frames(3);
        Assert.True(piece.Exists);
        Assert.True(piece.IsLoaded);
        Assert.Equal("Soda", piece.Item.Native.preset.name);
        // The same piece is found both by its room and by the tag it was given.
        Assert.Contains(piece, Sod.Build.In(room));
        Assert.Contains(piece, Sod.Build.Tagged("counter"));
        Assert.True(piece.Remove());
        Game.Frames(3);
        Assert.False(piece.Exists);
        // Removing the piece also drops it from Sod.Build.Mine, not only from the world.
        Assert.DoesNotContain(piece, Sod.Build.Mine);
    }

    [Fact]
    public void FurnitureIsPlacedInARoomOnce()
    {
        var room = Room("House 4A");
        int before = Sod.Build.FurnitureIn(room).Count;
        var desk = Sod.Build.Furniture("Desk").At(room).Place();
        Game.Frames(5);
        Assert.True(desk.Exists);
        // For example, a room with id 7 gives furniture ids from 70000 to 79999, so dividing by
        // 10000 gives the room's id back.
        Assert.Equal(room.Id, desk.Furniture.id / 10000);   // the room gave the piece its id
        Assert.Equal(before + 1, Sod.Build.FurnitureIn(room).Count);
        Assert.True(desk.Remove());
        Game.Frames(3);
        // The count returns to its starting value, so the room's own furniture is left as it was.
        Assert.Equal(before, Sod.Build.FurnitureIn(room).Count);
    }

    [Fact]
    public void TheCityIsExportedForTheBuilder()
    {
        var dir = Sod.Build.ExportForBuilder();
        Assert.NotNull(dir);
        Assert.True(File.Exists(Path.Combine(dir, "catalog.json")));
        Assert.Contains("\"name\":\"Rosewood Apartments\"", File.ReadAllText(Path.Combine(dir, "city.json")));
        Assert.Contains("\"name\":\"Apartment 1A\"", File.ReadAllText(Path.Combine(dir, "b0.json")));   // one file per building
    }

    [Theory]
    [InlineData("NoSuchItem", "room", 1f)]
    [InlineData("Soda", "none", 1f)]          // no place given
    [InlineData("Soda", "room", float.NaN)]   // a scale that cannot stand
    public void PlacementsThatCannotStandAreRefused(string item, string where, float scale)
    {
        // Place is called even when no room was set. A refused placement returns a piece whose
        // IsValid is false, rather than throwing.
        var p = Sod.Build.Item(item).Scale(scale);
        if (where == "room") p.At(Room("Lucky Mart"));
        Assert.False(p.Place().IsValid);
    }
}
