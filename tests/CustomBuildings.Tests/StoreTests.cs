/*
 * Unit tests for the CustomBuildings shared stores and definition types. Most tests write files
 * into a throwaway Temp folder, run a store's load, save, delete or migrate call on it, and check
 * both the returned items and the messages passed to an error callback. The other tests work on
 * objects in memory. They cover JSON reading and writing rules, moving old edge buildings,
 * skipping bad files, special ids, footprint turning and clone independence.
 */
using System.Text.Json;
using CustomBuildings.Shared;
using Xunit;

namespace CustomBuildings.Tests;

public class StoreTests
{
    [Fact]
    public void JsonReadsCommentsTrailingCommasAndEnumNames()
    {
        // The text uses a line comment, a trailing comma and lowercase keys, so Json.Options must
        // accept all three and match "id" to Id.
        var def = JsonSerializer.Deserialize<EdgePieceDef>("{ // note\n \"id\": \"P\", \"role\": \"Corner\", }", Json.Options)!;
        Assert.Equal("P", def.Id);
        Assert.Equal(EdgeRole.Corner, def.Role);
        // BasePreset never appears in the JSON, yet it is expected to come out as
        // GameEdgePieces.Corner.
        Assert.Equal(GameEdgePieces.Corner, def.BasePreset);
        // Written back, the property names are in PascalCase with a space after the colon, and the
        // enum is written by name.
        Assert.Contains("\"Role\": \"Corner\"", JsonSerializer.Serialize(def, Json.Options));
    }

    [Fact]
    public void MigrateMovesOldEdgeBuildingsOnce()
    {
        using var t = new Temp();
        t.Write("Buildings/piers.json", "[]");
        // Only this building has an Edge section, so it is the one expected to move; House has
        // none and must stay.
        t.Write("Buildings/OldPier/building.json", "{ \"Id\": \"OldPier\", \"DisplayName\": \"Old\", \"Overrides\": { \"Minimum\": 2, \"HardLimit\": 4 }, \"Edge\": { \"Role\": \"Platform\" }, }");
        t.Write("Buildings/OldPier/exterior/a.png", "x");
        t.Write("Buildings/House/building.json", "{ \"Id\": \"House\", \"BasePreset\": \"Corner Block\" }");

        var changes = EdgeStore.Migrate(t.Dir);

        // A second Migrate call at the end must report no changes, so migrating twice does nothing
        // more.
        Assert.Equal(2, changes.Count);
        Assert.False(File.Exists(Path.Combine(t.Dir, "Buildings/piers.json")));
        Assert.False(Directory.Exists(Path.Combine(t.Dir, "Buildings/OldPier")));
        Assert.True(Directory.Exists(Path.Combine(t.Dir, "Buildings/House")));
        Assert.True(File.Exists(Path.Combine(t.Dir, "Edge/OldPier/exterior/a.png")));
        var (piece, _) = Assert.Single(EdgeStore.LoadPieces(EdgeStore.Root(t.Dir)));
        // The Overrides values Minimum and HardLimit come out as fields of the piece itself.
        Assert.Equal(("Old", EdgeRole.Platform, 2, 4), (piece.DisplayName, piece.Role, piece.Minimum, piece.HardLimit));
        Assert.Empty(EdgeStore.Migrate(t.Dir));
    }

    [Fact]
    public void PiecesWithoutIdOrWithBadSectionAreReportedAndSkipped()
    {
        using var t = new Temp();
        // Four bad inputs: an empty Id, broken JSON, an unknown Section, and a prop file; each
        // must yield nothing loaded and one error.
        t.Write("Edge/A/piece.json", "{ \"Id\": \"\" }");
        t.Write("Edge/B/piece.json", "{ broken");
        t.Write("Streets/S/piece.json", "{ \"Id\": \"S\", \"Section\": \"river\" }");
        t.Write("Props/P/prop.json", "{ \"Id\": \"P\" }");
        var errors = new List<string>();

        Assert.Empty(EdgeStore.LoadPieces(EdgeStore.Root(t.Dir), errors.Add));
        Assert.Empty(StreetStore.LoadPieces(StreetStore.Root(t.Dir), errors.Add));
        Assert.Empty(PropStore.Load(PropStore.Root(t.Dir), errors.Add));
        Assert.Equal(4, errors.Count);
        Assert.Contains(errors, e => e.Contains("unknown Section 'river'"));
    }

    [Fact]
    public void PieceIdsOfOnlyDotsGetAFolderOfTheirOwn()
    {
        using var t = new Temp();
        t.Write("Edge/A/piece.json", "{ \"Id\": \"A\" }");
        t.Write("Streets/A/piece.json", "{ \"Id\": \"A\" }");
        string edge = EdgeStore.Root(t.Dir), streets = StreetStore.Root(t.Dir);
        // As folder names, "." and ".." would mean the store folder or its parent; each must be
        // saved and loaded as a piece of its own, listed after "A".
        foreach (var id in new[] { ".", ".." })
        {
            EdgeStore.SavePiece(edge, new EdgePieceDef { Id = id });
            StreetStore.SavePiece(streets, new StreetPieceDef { Id = id });
            Assert.Equal(new[] { "A", id }, EdgeStore.LoadPieces(edge).Select(p => p.Def.Id));
            Assert.Equal(new[] { "A", id }, StreetStore.LoadPieces(streets).Select(p => p.Def.Id));
            // Deleting the dotted id must leave "A" in place, as the checks after the loop
            // confirm.
            EdgeStore.DeletePiece(edge, id);
            StreetStore.DeletePiece(streets, id);
        }
        Assert.Equal("A", Assert.Single(EdgeStore.LoadPieces(edge)).Def.Id);
        Assert.Equal("A", Assert.Single(StreetStore.LoadPieces(streets)).Def.Id);
    }

    [Fact]
    public void UnreadableStreetPropsGiveAnEmptyFileAndAnError()
    {
        using var t = new Temp();
        // Tune is given a number; Load returns an empty file and one error instead of throwing.
        t.Write("Streets/props.json", "{ \"Tune\": 5 }");
        var errors = new List<string>();
        var file = StreetPropsStore.Load(t.Dir, errors.Add);
        Assert.Empty(file.Tune);
        Assert.Single(errors);
    }

    [Fact]
    public void PlacesFilesLoadInOrderAndABadOneIsSkipped()
    {
        using var t = new Temp();
        // Fits is split on ';' and ',', with spaces trimmed and empty parts dropped: "Retail;
        // Office," gives Retail and Office.
        t.Write("Places/b.json", "{ \"Places\": [ { \"Id\": \"B\", \"BasedOn\": \"Bar\", \"Fits\": \"Retail; Office,\" } ] }");
        t.Write("Places/a.json", "nope");
        var errors = new List<string>();
        var (file, _) = Assert.Single(PlacesStore.LoadAll(t.Dir, errors.Add));
        Assert.Equal(new[] { "Retail", "Office" }, file.Places[0].FitsList());
        // The error for a.json, which is not JSON, starts with its file name.
        Assert.StartsWith("a.json", Assert.Single(errors));
    }

    /// <summary>
    /// Footprint(2, 1) swaps width and height on odd quarter turns: 90, -90 and 450 (360 + 90) give
    /// (1, 2), while 0 and 180 keep (2, 1).
    /// </summary>
    [Theory]
    [InlineData(0, 2, 1)]
    [InlineData(90, 1, 2)]
    [InlineData(-90, 1, 2)]
    [InlineData(180, 2, 1)]
    [InlineData(450, 1, 2)]
    public void FootprintTurnsWithQuarterTurns(int angle, int w, int h)
    {
        Assert.Equal((w, h), new FurnitureItem { Angle = angle }.Footprint(2, 1));
    }

    [Fact]
    public void PierCloneDoesNotShareItsLists()
    {
        var piece = new EdgePieceDef { Pier = new PierDef { Boxes = { new PierBox { A1 = 1 } } } };
        // The clone must own its Boxes list: adding to the copy leaves the original with one box.
        var copy = piece.Clone();
        copy.Pier!.Boxes.Add(new PierBox());
        Assert.Single(piece.Pier.Boxes);
    }
}
