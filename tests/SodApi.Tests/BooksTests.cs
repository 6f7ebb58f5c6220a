using SodApi;

namespace SodApi.Tests;

/// <summary>Notes a mod writes: copies placed in the world, each able to carry its own text.</summary>
[Collection("Game")]
public class BooksTests
{
    private static ModContext Mod => TestMod.Instance.Mod;

    private static RoomRef Room(string address) => RoomRef.From(Sod.World.FindAddress(address).rooms[0]);

    [Fact]
    public void BooksAreSpawnedAndReadPageByPage()
    {
        var diary = Mod.Books.Book("diary", "A Diary", b => b.Page("Dear diary").Page("Day two"));
        Assert.True(Game.FramesUntil(() => diary.IsRegistered));
        var copy = diary.Spawn(Room("Apartment 2B"));
        Game.Frames(2);
        Assert.True(diary.Is(copy));
        var book = copy.Native;
        // The player faces the book and reads it.
        SharedTests.Hands.Use(book, book.preset.actions[0].interactionName);
        Assert.Contains("Dear diary", InterfaceControls.Instance.readingText.text);
    }

    [Fact]
    public void GameBooksOnTheShelvesOfAnAddressBecomeTheModsBook()
    {
        var home = new AddressRef(Sod.World.FindAddress("Apartment 1B").id);
        var tales = Mod.Books.Book("tales", "Dock Tales");
        Assert.True(Game.FramesUntil(() => tales.IsRegistered));
        Assert.Equal(1, tales.Shelve(home, 5));   // the one game book there
        Game.Frames(2);
        var shelved = Sod.World.FindInteractables("Book").Single(i => tales.Is(InteractableRef.From(i)));
        Assert.Equal(1, tales.Unshelve());
        Assert.False(tales.Is(InteractableRef.From(shelved)));   // the game's book again
    }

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
