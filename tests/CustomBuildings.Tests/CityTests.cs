/*
 * Checks the city that the shared Game fixture loads: the TestPier edge piece stands built from
 * its pier definition, and the place based on a missing place has logged its warning.
 */
using UnityEngine;
using Xunit;

namespace CustomBuildings.Tests;

[Collection("Game")]
public class CityTests
{
    /// <summary>
    /// Looks only at children of the part named CB_Pier, inactive ones included; Single fails the
    /// test if none or more than one match.
    /// </summary>
    private static Transform Part(NewBuilding piece, string name) =>
        piece.buildingModelBase.GetComponentsInChildren<Transform>(true).Single(t => t.name == name && t.parent.name == "CB_Pier");

    [Fact]
    public void AnEdgePieceWithAPierStandsInTheCityWithItsBoxAndRampAndTheRailingCut()
    {
        var piece = EdgeLog.EdgePieces().Single(b => b.preset.presetName == "TestPier");
        Transform deck = Part(piece, "Deck"), stairs = Part(piece, "Stairs");
        var at = piece.transform.position;
        var bounds = deck.GetComponent<MeshRenderer>().bounds;
        // The deck box spans A −2..2, U 0..8 and Y −0.5..0, so its bounds should run from the
        // piece's position plus (−2, −0.5, −8) to plus (2, 0, 0). U 8 lands at z −8.
        Assert.True((bounds.min - (at + new Vector3(-2, -0.5f, -8))).magnitude < 1e-4f && (bounds.max - (at + new Vector3(2, 0, 0))).magnitude < 1e-4f, $"deck at {bounds.min}–{bounds.max}");
        Assert.NotNull(deck.GetComponent<MeshCollider>());
        Assert.True(stairs.GetComponent<MeshRenderer>().bounds.min.z < bounds.min.z);
        Assert.Null(stairs.GetComponent<Collider>());
        Assert.False(piece.buildingModelBase.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == "Railing").enabled);
    }

    [Fact]
    public void APlaceBasedOnAMissingPlaceIsWarnedAbout()
    {
        lock (Game.Log) Assert.Contains(Game.Log, l => l.Contains("Warning") && l.Contains("place TestLostPlace: no place 'NoSuchPlace' to copy"));
    }
}
