using SodApi;

namespace SodApi.Tests;

/// <summary>Books a mod declares: a copy of a game book with the mod's own title and author.</summary>
[Collection("Game")]
public class BookPresetTests
{
    private static ModContext Mod => TestMod.Instance.Mod;

    [Fact]
    public void BookIsCopiedFromTheGameBookItLooksLike()
    {
        var book = Mod.Books.Book("ledger", "The Ledger", b => b.Author("A. Clerk").LooksLike("TheLongNight").Page("Page one"));
        Assert.True(Game.FramesUntil(() => book.IsRegistered), "the book did not join the game");
        Assert.Contains(book.Preset, Toolbox.Instance.allBooks.ToArray());
        Assert.Equal("TheLongNight", book.Preset.bookMaterial.name);
        Assert.Equal("The Ledger", book.Preset.bookName);
        Assert.Equal("A. Clerk", book.Preset.author);
        Assert.DoesNotContain(book.PresetName, Sod.Books.GameBooks);
    }

    [Theory]
    [InlineData("harbourtales", "HarbourTales")]   // the name is matched ignoring case
    [InlineData("NoSuchBook", null)]               // an unknown name: still a game book's look
    public void LooksLikePicksTheNamedGameBook(string like, string expected)
    {
        var book = Mod.Books.Book("look-" + like, "Look", b => b.LooksLike(like));
        Assert.True(Game.FramesUntil(() => book.IsRegistered));
        string look = book.Preset.bookMaterial.name;
        if (expected != null) Assert.Equal(expected, look);
        else Assert.Contains(look, new[] { "HarbourTales", "TheLongNight" });
    }
}
