/*
 * Checks co-op messaging and replicated state, first offline and then in a loopback session
 * started through the core plugin's config. The message test switches the session on and off
 * within one test, restoring offline in a finally block so that later tests in the Game collection
 * run offline.
 */
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using SodApi;

namespace SodApi.Tests;

/// <summary>Co-op messages and replicated state, offline and in SOD API's loopback session.</summary>
[Collection("Game")]
public class NetTests(Game game)
{
    private static ModContext Mod => TestMod.Instance.Mod;

    public sealed class Ping { public int N { get; set; } }

    /// <summary>
    /// Reads the core plugin's Development/LoopbackCoop config entry; setting it to true starts the
    /// loopback session and false ends it.
    /// </summary>
    private ConfigEntry<bool> Loopback =>
        (ConfigEntry<bool>)((BasePlugin)game.Loader.Plugins["sodapi.core"].Instance).Config[new ConfigDefinition("Development", "LoopbackCoop")];

    [Fact]
    public void MessagesReachTheSenderOfflineAndComeBackFromTheLoopbackPeerAfterTheHandshake()
    {
        var msg = Mod.Net.Message<Ping>("ping");
        var got = new List<(ushort From, int N)>();
        msg.Handle((p, v) => got.Add((p.Id, v.N)));
        Assert.True(Sod.Session.IsOffline);
        Assert.True(msg.ToAll(new Ping { N = 1 }));
        // Offline, ToAll delivers to the sender itself as player 1 and ToOthers reaches nobody, so
        // only N = 1 is recorded.
        msg.ToOthers(new Ping { N = 2 });   // nobody else offline
        Game.Frames(2);
        Assert.Equal(new[] { ((ushort)1, 1) }, got);
        got.Clear();
        Loopback.Value = true;
        try
        {
            Game.Frames(3);
            Assert.True(Sod.Session.IsHost);
            Assert.Equal(2, Sod.Session.PlayerCount);
            // The handshake tells which mods the peer runs.
            Assert.True(Assert.Single(Sod.Net.Peers, p => p.Player.Id == 2).HasMod("sodapi.tests"));
            Assert.Equal(2, Mod.Net.PlayersWithMod.Count);
            Assert.True(msg.ToOthers(new Ping { N = 3 }));
            Game.Frames(3);
            // Only the peer's echo arrives, from player 2; the sender does not get its own
            // ToOthers message.
            Assert.Equal(new[] { ((ushort)2, 3) }, got);
        }
        finally { Loopback.Value = false; Game.Frames(2); }
        Assert.True(Sod.Session.IsOffline);
    }

    [Fact]
    public void ReplicatedValuesChangeAndReport()
    {
        var score = Mod.Net.Var("score", 10);
        int? seen = null;
        using var sub = score.Changed.Subscribe(e => seen = e.Value);
        // Set starts at 10 and changes it to 15; both Value and Changed are expected to show it
        // after two frames.
        Assert.True(score.Set(15));
        Game.Frames(2);
        Assert.Equal(15, score.Value);
        Assert.Equal(15, seen);
    }

    [Fact]
    public void ReplicatedMapsReportEachRealChange()
    {
        var owners = Mod.Net.Map<string, int>("owners");
        var log = new List<string>();
        using var sub = owners.Changed.Subscribe(e => log.Add($"{e.Change} {e.Key} {e.Old}>{e.Value}"));
        Assert.True(owners.Set("a", 1));
        Assert.True(owners.Set("a", 2));
        // Each real change is logged once; a repeated equal value and removing an absent key
        // return false and add nothing.
        Assert.False(owners.Set("a", 2));   // the same value is no change
        Assert.True(owners.Set("b", 3));
        Assert.True(owners.Remove("a"));
        Assert.False(owners.Remove("a"));
        Assert.True(owners.Clear());
        Assert.Empty(owners);
        // A removal reports the old value 2 and a new value of 0, and a clear reports an empty key
        // with zeros, which gives the double space in "Cleared  0>0".
        Assert.Equal(new[] { "Set a 0>1", "Set a 1>2", "Set b 0>3", "Removed a 2>0", "Cleared  0>0" }, log);
    }
}
