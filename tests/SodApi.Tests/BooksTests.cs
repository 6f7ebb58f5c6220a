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
        var copy = diary.Spawn(Room("Apartment 2B").Position + new UnityEngine.Vector3(0.5f, 0.05f, 0f));   // off the centre, where the stash coins lie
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

    [Fact]
    public void ReadableNotesAndPrintedPagesShowTheirTextsAndAGameNoteItsOwn()
    {
        var memo = Sod.Content.Item("memo", "Memo", b => b.Like("Note").Readable("Buy milk"));
        Assert.True(Game.FramesUntil(() => memo.IsRegistered));
        var note = memo.Spawn(RoomRef.From(Player.Instance.home.rooms[1]).Position + new UnityEngine.Vector3(0.5f, 0.05f, 0f));   // in the player's bedroom, off its centre
        // The player prints a page on the computer at home.
        ComputerScreen screen = null;
        Sod.Content.ComputerApp("printer", "Printer", b => b.OnOpen(s => screen = s));
        var desk = Sod.World.FindInteractables("Computer").First(c => c.node.gameLocation == Player.Instance.home);
        SharedTests.Hands.Use(desk, "Use");
        Assert.True(Sod.Computers.Open(Sod.Computers.Current, "printer"));
        Game.Frames(2);
        screen.Print("Rent", "Due on Friday");
        Game.Frames(2);
        var page = desk.controller.computer.printedDocument;
        SharedTests.Hands.Face(note.Native);
        Assert.Equal("Buy milk", InterfaceControls.Instance.readingText.text);
        SharedTests.Hands.Face(page);
        Assert.Equal("<b>Rent</b>\n\nDue on Friday", InterfaceControls.Instance.readingText.text);
        var plain = Sod.World.Spawn("Note", RoomRef.From(Player.Instance.home.rooms[2]).Position + new UnityEngine.Vector3(0.5f, 0f, 0f));   // the game's own, in the kitchen, off its centre (where a stash coin may lie)
        SharedTests.Hands.Face(plain.Native);
        Assert.DoesNotContain("Friday", InterfaceControls.Instance.readingText.text);
        foreach (var i in new[] { note, InteractableRef.From(page), plain }) Sod.World.Despawn(i);
    }

    [Fact]
    public void AComputerPrintsAgainOnceThePlayerTakesItsPage()
    {
        ComputerScreen screen = null;
        Sod.Content.ComputerApp("reprint", "Reprint", b => b.OnOpen(s => screen = s));
        var desk = Sod.World.FindInteractables("Computer").First(c => c.node.gameLocation != Player.Instance.home);   // the office's, its tray empty
        SharedTests.Hands.Use(desk, "Use");
        Assert.True(Sod.Computers.Open(Sod.Computers.Current, "reprint"));
        Game.Frames(2);
        var printed = new List<bool>();
        for (int i = 0; i < 2; i++) { screen.Print("Memo", "Page " + i, printed.Add); Game.Frames(2); }   // the second while the first lies there
        var page = desk.controller.computer.printedDocument;
        SharedTests.Hands.Use(page, "Pick up");
        Game.Frames(90);   // the printer's delay runs out
        screen.Print("Memo", "Page 2", printed.Add);
        Game.Frames(2);
        Assert.Equal(new[] { true, false, true }, printed);
        foreach (var p in new[] { page, desk.controller.computer.printedDocument }) Sod.World.Despawn(InteractableRef.From(p));
    }
}
