/*
 * Tests mod-declared art pieces end to end. Declare writes a blank PNG of a chosen size into the
 * mod's folder, registers it with Mod.Art.Piece and waits frames until the game holds it. The
 * tests then check four things: the preset copied from a game picture, orientation and pixel scale
 * worked out from the image's shape, hanging the piece in an address's art spots and taking it
 * down, and painting posters and graffiti on walls. Graffiti text, size and colour are checked as
 * one string with fields split by '|'.
 */
using SodApi;
using UnityEngine;

namespace SodApi.Tests;

/// <summary>Pictures a mod declares from a PNG: a copy of a game picture wearing the mod's image.</summary>
[Collection("Game")]
public class ArtTests
{
    private static ModContext Mod => TestMod.Instance.Mod;

    /// <summary>
    /// Declare returns only once the piece is registered. A configure callback wins over size, and
    /// a size of zero or less passes no callback, so the piece keeps its defaults.
    /// </summary>
    private static ArtPiece Declare(string id, int w, int h, float size = 0f, Action<ArtBuilder> configure = null)
    {
        string png = "art/" + id + ".png";   // beside the mod, as a mod ships it
        Directory.CreateDirectory(Path.Combine(Mod.PluginDir, "art"));
        // The texture is blank, and only its width and height matter, since orientation and scale
        // come from them.
        File.WriteAllBytes(Path.Combine(Mod.PluginDir, png), ImageConversion.EncodeToPNG(new Texture2D(w, h)));
        var piece = Mod.Art.Piece(id, png, configure ?? (size > 0 ? a => a.Size(size) : null));
        Assert.True(Game.FramesUntil(() => piece.IsRegistered), "the picture did not join the game");
        return piece;
    }

    [Fact]
    public void PictureJoinsTheGameWithItsOwnImageOnACopiedMaterial()
    {
        var piece = Declare("harbour", 64, 32);
        ArtPreset game = Toolbox.Instance.allArt[0];
        Assert.Contains(piece.Preset, Toolbox.Instance.allArt.ToArray());
        Assert.Equal(ArtPreset.ArtOrientation.landscape, piece.Orientation);
        Texture tex = piece.Preset.material.GetTexture("_BaseColorMap");
        Assert.Equal(64, tex.width);
        Assert.Equal(512, game.material.GetTexture("_BaseColorMap").width);   // the game's picture is untouched
        Assert.DoesNotContain(Sod.Art.GameArt, a => a.Name == piece.PresetName);
    }

    [Theory]
    [InlineData(26, 20, ArtPreset.ArtOrientation.landscape)]   // wider than 1.2
    [InlineData(20, 20, ArtPreset.ArtOrientation.picture)]
    [InlineData(16, 20, ArtPreset.ArtOrientation.portrait)]    // narrower than 0.84
    public void OrientationFollowsTheImagesShape(int w, int h, ArtPreset.ArtOrientation expected)
    {
        // Worked: 26x20 is 1.3, above 1.2, so landscape; 16x20 is 0.8, below 0.84, so portrait;
        // 20x20 is 1, between the two, so picture. The id carries the size, so each case declares
        // a distinct piece.
        Assert.Equal(expected, Declare($"shape-{w}x{h}", w, h).Orientation);
    }

    [Theory]
    [InlineData(1024, 0f, 0.001f)]   // no size: as wide as the copied picture (512 px at 2 mm)
    [InlineData(750, 1.5f, 0.002f)]  // a size in metres over the image's pixels
    public void ScaleKeepsTheWidthOrUsesTheSizeGiven(int w, float size, float expected)
    {
        // With no size, 512 px at 2 mm makes 1.024 m, which over 1024 px gives 0.001 per pixel.
        // With 1.5 m over 750 px the scale is 0.002. Both are compared to five decimal places.
        Assert.Equal(expected, Declare($"scale-{w}", w, 100, size).Preset.pixelScaleMultiplier, 5);
    }
    [Fact]
    public void PicturesHangInTheArtSpotsOfAnAddressAndComeDown()
    {
        var piece = Declare("dockside", 64, 32);
        var diner = new AddressRef(Sod.World.FindAddress("Kettle Diner").id);
        Assert.Equal("Artlandscape", Assert.Single(Sod.Art.Spots(diner)).Art);   // the game's own picture
        // HangIn returns how many spots took the piece, and the diner has one. The two frames let
        // the swap show before the spots are read again.
        Assert.Equal(1, piece.HangIn(diner));
        Game.Frames(2);
        var spot = Sod.Art.Spots(diner)[0];
        Assert.Same(piece, spot.Piece);
        Assert.Equal(piece.PresetName, spot.Art);
        // Reset puts the game's own picture back in the spot, as the last assertion checks.
        Assert.True(spot.Reset());
        Game.Frames(2);
        Assert.Equal("Artlandscape", Sod.Art.Spots(diner)[0].Art);
    }

    [Fact]
    public void PostersArePaintedOnAWallOfTheAddress()
    {
        // The graffiti orientation comes from configure, not from the image's shape, and it makes
        // the piece a poster that Paint can put on a wall.
        var poster = Declare("wanted", 32, 48, configure: a => a.Orientation(ArtPreset.ArtOrientation.graffiti));
        var painted = poster.Paint(new AddressRef(Sod.World.FindAddress("Lucky Mart").id));
        Assert.True(painted.IsValid);
        Assert.Equal(poster.PresetName, painted.Native.pv[0].str);
    }

    [Fact]
    public void GraffitiIsPaintedOnAWallOfTheAddressWithTheGamesPaint()
    {
        var ad = Sod.World.FindAddress("Lucky Mart");
        var paint = Mod.Art.Graffiti(new AddressRef(ad.id), "Pay up", new Color(0f, 0f, 1f, 1f));
        Assert.True(paint.IsValid);
        Assert.Equal("Graffiti", paint.Native.preset.name);
        Assert.Equal(ad.GetDestinationNode().position, paint.Native.wPos);
        // Pure blue, (0, 0, 1, 1), is written as 0000FF. With no size given, the size field holds
        // 2.
        Assert.Equal("Pay up||2|0000FF", paint.Native.pv[0].str);
    }

    [Theory]
    [InlineData("A|B", 0f, "A/B||2|FF0000")]   // '|' separates the fields; no size or colour: the game paint's
    [InlineData("Run", 2.6f, "Run||3|FF0000")]  // the size is rounded
    public void GraffitiCarriesTextSizeAndColourAsOneValue(string text, float size, string expected)
    {
        var paint = Mod.Art.Graffiti(new AddressRef(Sod.World.FindAddress("Kettle Diner").id), text, null, size);
        // The '|' inside "A|B" is written as '/' so the text cannot split the fields, and 2.6
        // becomes 3.
        Assert.Equal(expected, paint.Native.pv[0].str);
    }
}
