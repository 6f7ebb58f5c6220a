/*
 * Checks clothes a mod puts on citizens over the outfit the game gave them: single pieces, whole
 * uniforms, and the layers that fill whatever a removed piece left bare. Outfit changes show only
 * after some frames, so each assertion polls the worn list, and RestoreOutfit must always bring
 * back the original "Overalls,Boots".
 */
using SodApi;

namespace SodApi.Tests;

/// <summary>Clothes a mod puts on a citizen, laid over the outfit the game gave them.</summary>
[Collection("Game")]
public class OutfitTests
{
    private static CitizenRef Citizen(string name) => CitizenRef.From(Sod.World.FindCitizen(name));

    /// <summary>
    /// Joins the names of the worn pieces in order, so outfits compare as one string such as
    /// "Overalls,Boots".
    /// </summary>
    private static string Worn(CitizenRef c) => string.Join(",", c.Worn().Select(p => p.Name));

    [Fact]
    public void WornClothesReplaceTheGameOnesAndRestoreBringsThemBack()
    {
        var hugo = Citizen("Hugo Santos");
        Assert.Equal("Overalls,Boots", Worn(hugo));
        Assert.True(hugo.Wear("Shirt", "Trousers"));
        // Shirt and Trousers take the place of the overalls while the boots stay.
        Assert.True(Game.FramesUntil(() => Worn(hugo) == "Shirt,Trousers,Boots"), Worn(hugo));
        Assert.True(hugo.RestoreOutfit());
        Assert.True(Game.FramesUntil(() => Worn(hugo) == "Overalls,Boots"), Worn(hugo));
        // An unknown piece is refused with false.
        Assert.False(hugo.Wear("NoSuchCoat"));
    }

    [Fact]
    public void TheGamesUniformsAreWorn()
    {
        // The list of occupations that have a uniform, in order.
        Assert.Equal(new[] { "cook", "waiter" }, Sod.Outfits.Uniforms);
        var ada = Citizen("Ada Moreau");
        Assert.True(ada.WearUniform("cook"));
        Assert.True(Game.FramesUntil(() => Worn(ada) == "Apron,Clogs,Shorts"), Worn(ada));
        Assert.True(ada.RestoreOutfit());
        Assert.True(Game.FramesUntil(() => Worn(ada) == "Overalls,Boots"), Worn(ada));
        // An occupation without a uniform is refused.
        Assert.False(ada.WearUniform("clerk"));   // an occupation without a uniform
    }

    [Theory]
    [InlineData("Shirt", "Shirt,Boots,Shorts")]        // the overalls go; the legs they left bare get the bed layer's shorts
    [InlineData("Trousers", "Trousers,Boots,Vest")]
    public void WhatTheRemovedPieceLeftBareIsRefilled(string piece, string expected)
    {
        var jonas = Citizen("Jonas Ferrer");
        // One piece replacing the overalls leaves either the legs or the torso bare, so the
        // expected lists gain Shorts or Vest.
        Assert.True(jonas.Wear(piece));
        Assert.True(Game.FramesUntil(() => Worn(jonas) == expected), Worn(jonas));
        jonas.RestoreOutfit();
        Assert.True(Game.FramesUntil(() => Worn(jonas) == "Overalls,Boots"), Worn(jonas));
    }
}
