using SodApi;

namespace SodApi.Tests;

/// <summary>The city's odd jobs: the game's side jobs and informant networks.</summary>
[Collection("Game")]
public class UnderworldTests
{
    private static ModContext Mod => TestMod.Instance.Mod;

    private static CitizenRef Citizen(string name) => CitizenRef.From(Sod.World.FindCitizen(name));

    /// <summary>One of the kinds of side job the game tracks.</summary>
    private static JobPreset JobKind(string name)
    {
        foreach (var t in SideJobController.Instance.jobTracking) if (t.preset.name == name) return t.preset;
        return null;
    }

    [Fact]
    public void SideJobKindsAreSwitchedOffAndOnAgain()
    {
        var courier = JobKind("Courier");
        Assert.Equal(new[] { "Courier", "Surveillance" }, Sod.Jobs.Types);
        Sod.Jobs.Disable("Courier");
        Game.Frames(2);
        Assert.True(courier.disabled);
        Sod.Jobs.Enable("courier");
        Game.Frames(2);
        Assert.False(courier.disabled);
    }

    [Theory]
    [InlineData(3, 3)]
    [InlineData(80, 50)]   // at most fifty of a kind
    [InlineData(-1, 1)]    // a negative count gives the game's own back
    public void SideJobCountsReplaceTheGamesFrequency(int count, int frequency)
    {
        var kind = JobKind("Surveillance");
        Sod.Jobs.SetCount(kind.name, 7);
        Sod.Jobs.SetCount(kind.name, count);
        Game.Frames(2);
        Assert.Equal(frequency, kind.GetFrequencyForSocialCreditLevel());
        Sod.Jobs.SetCount(kind.name, -1);
        Game.Frames(2);
    }

    [Fact]
    public void SideJobsArePostedByTheGameAndCreatedOnRequest()
    {
        Assert.Single(Sod.Jobs.Active, j => j.Type == "Courier");   // the city posted its one
        SideJobArgs posted = null;
        using var sub = Sod.Jobs.Posted.Subscribe(e => posted = e);
        var job = Sod.Jobs.Create("Courier");
        Assert.NotNull(job);
        Assert.Equal(("Courier", job.Id), (posted?.Preset, posted?.JobId));
        Assert.True(job.Poster.IsValid);
        Assert.Equal(2, Sod.Jobs.Active.Count(j => j.Type == "Courier"));
        Assert.Null(Sod.Jobs.Create("NoSuchJob"));
    }

    /// <summary>Who the test networks take (kept to a few, so the others' talks stay as they were).</summary>
    private static bool Family(CitizenRef c) => c.Native.surName == "Ferrer";

    [Fact]
    public void InformantsAreRecruitedPassTipsAndAreDismissed()
    {
        var net = Mod.Informants.Network("barflies", "Barflies", n => n.Recruitable(Family).Price(0).TipsPerDay(0).Deliver(TipDelivery.Notify));
        var jonas = Citizen("Jonas Ferrer");
        InformantArgs tipped = null;
        using var sub = net.Tipped.Subscribe(e => tipped = e);
        Assert.True(net.Recruit(jonas));
        Assert.True(net.IsInformant(jonas));
        Assert.Contains(jonas, net.Of());
        Assert.True(net.Tip(jonas, "The diner's safe is open"));
        Game.Frames(2);
        Assert.Equal("The diner's safe is open", tipped.Tip);
        var tip = Sod.Informants.Tips()[0];
        Assert.Equal((net.Key, jonas.Id, "The diner's safe is open"), (tip.NetworkKey, tip.Informant.Id, tip.Text));
        Assert.True(net.Dismiss(jonas));
        Assert.False(net.IsInformant(jonas));
        Assert.False(net.Tip(jonas, "Too late"));   // only informants pass tips
    }

    [Theory]
    [InlineData("Kira Ferrer", 1, true)]
    [InlineData("Kira Ferrer", 0, false)]   // the network is full (it holds at least one)
    [InlineData("Hugo Santos", 5, false)]   // not someone the network takes
    public void InformantsAreRecruitedOnlyWhenTheyFitAndThereIsRoom(string name, int room, bool recruited)
    {
        var net = Mod.Informants.Network("tails" + name[0] + room, "Tails", n => n.Max(Math.Max(room, 1)).Recruitable(c => Family(c) || c.Native.firstName == "Iris"));
        if (room == 0) Assert.True(net.Recruit(Citizen("Iris Santos")));
        Assert.Equal(recruited, net.Recruit(Citizen(name)));
        foreach (var c in net.Of()) net.Dismiss(c);
    }
}
