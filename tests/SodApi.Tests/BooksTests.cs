using SodApi;

namespace SodApi.Tests;

/// <summary>Notes a mod writes: copies placed in the world, each able to carry its own text.</summary>
[Collection("Game")]
public class BooksTests
{
    private static ModContext Mod => TestMod.Instance.Mod;

    private static RoomRef Room(string address) => RoomRef.From(Sod.World.FindAddress(address).rooms[0]);

    [Fact]
    public void NotesArePlacedAndEachCopyKeepsItsOwnText()
    {
        var letter = Mod.Books.Note("letter", "A letter", "Meet me at noon");
        Game.Frames(2);
        var first = letter.Place(Room("Kettle Diner"));
        var second = letter.Place(Room("Lucky Mart"), "Bring the money");
        Game.Frames(2);
        Assert.True(first.IsValid);
        Assert.Equal("Meet me at noon", letter.Read(first));
        Assert.Equal("Bring the money", letter.Read(second));
        Assert.True(letter.Write(first, "Come at one instead"));
        Assert.Equal("Come at one instead", letter.Read(first));
        Assert.True(letter.Write(first, null));   // no text of its own: the note's text again
        Assert.Equal("Meet me at noon", letter.Read(first));
    }
}
