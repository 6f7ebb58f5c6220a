using SodApi;

namespace SodApi.Tests;

/// <summary>Crime jobs: scripted crimes staged, discovered and closed.</summary>
[Collection("Game")]
public class CrimeTests
{
    private static CitizenRef Citizen(string name) => CitizenRef.From(Sod.World.FindCitizen(name));

    private static ModCrime Burglary(string id, CrimeDiscovery when = CrimeDiscovery.Manual) =>
        Sod.Content.Crime(id, c => c.Kind(CrimeKind.Burglary).Scene(CrimeScene.VictimHome).Discovered(when).Reward(50));

    private static CrimeRun StageAtGreta(ModCrime crime) =>
        crime.Stage(o => o.Victim(Citizen("Greta Lind")).Culprit(Citizen("Felix Brandt")));

    [Fact]
    public void CrimesAreStagedDiscoveredAndSolved()
    {
        var log = new List<string>();
        using var a = Sod.Content.Crimes.Staged.Subscribe(e => log.Add("staged"));
        using var b = Sod.Content.Crimes.Discovered.Subscribe(e => log.Add("discovered"));
        using var c = Sod.Content.Crimes.Solved.Subscribe(e => log.Add("solved"));
        var run = StageAtGreta(Burglary("burglary"));
        Game.Frames(3);
        Assert.Equal(CrimeState.Staged, run.State);
        Assert.Equal("Apartment 1D", run.SceneName);
        Assert.True(run.Discover());
        Game.Frames(3);
        Assert.Equal(CrimeState.Discovered, run.State);
        Assert.NotNull(run.Case);
        Sod.Player.SetMoney(0);
        Assert.True(run.Solve());
        Game.Frames(3);
        Assert.Equal((CrimeState.Solved, CrimeEnd.SolvedByCode), (run.State, run.End));
        Assert.Equal(new[] { "staged", "discovered", "solved" }, log);
        Assert.False(run.Fail());   // a closed crime stays closed
    }

    [Theory]
    [InlineData("Felix Brandt", CrimeState.Solved, 50, 0)]
    [InlineData("Hugo Santos", CrimeState.Discovered, 0, 1)]   // a wrong answer: the crime stays open, one try counted
    public void ThePlayersAnswerHandedInIsJudgedByTheGame(string culprit, CrimeState state, int paid, int wrong)
    {
        var run = StageAtGreta(Burglary("handin" + culprit[0], CrimeDiscovery.Immediately));
        Game.Frames(40);
        var c = run.Case;
        c.resolveQuestions[0].input = Citizen(culprit).Id.ToString();   // the player names the culprit
        Sod.Player.SetMoney(0);
        CasePanelController.Instance.SetActiveCase(c);
        ActionController.Instance.HandInCase(c);
        Game.Frames(260);
        Assert.Equal((state, paid, wrong, Case.CaseStatus.closed), (run.State, Sod.Player.Money, run.WrongAnswers, c.caseStatus));
        run.Cancel();
    }

    [Theory]
    [InlineData(CrimeDiscovery.Immediately, false, CrimeState.Discovered)]
    [InlineData(CrimeDiscovery.PlayerEntersScene, true, CrimeState.Discovered)]
    [InlineData(CrimeDiscovery.PlayerEntersScene, false, CrimeState.Staged)]
    [InlineData(CrimeDiscovery.Manual, true, CrimeState.Staged)]
    public void CrimesAreDiscoveredAsTheirRuleSays(CrimeDiscovery when, bool enter, CrimeState state)
    {
        var run = StageAtGreta(Burglary("found" + when + enter, when));
        Game.Frames(3);
        if (enter) Assert.True(Sod.Player.Teleport(run.Scene));
        Game.Frames(70);
        Assert.Equal(state, run.State);
        run.Cancel();
        Sod.Player.Teleport(Sod.Player.Home);
        Game.Frames(3);
    }
}

/// <summary>The murder director: plans for the game's next murder, put back when cancelled.</summary>
[Collection("Game")]
public class MurderTests
{
    private static CitizenRef Citizen(string name) => CitizenRef.From(Sod.World.FindCitizen(name));

    [Fact]
    public void MurdersArePlannedForTheGameAndCancelledBack()
    {
        var mc = MurderController.Instance;
        mc.procGenLoopActive = true;   // the game's murders are on
        mc.pauseBetweenMurders = 2f;
        mc.currentMurderer = Sod.World.FindCitizen("Felix Brandt");
        var result = Sod.Murders.Plan(p => p.Victim(Citizen("Greta Lind")).After(GameSpan.FromHours(5)));
        Assert.Equal(MurderPlanResult.Planned, result);
        Assert.Null(mc.currentMurderer);   // the game picks the killer anew
        Assert.Equal(("Greta", 5f), (mc.currentVictim.firstName, mc.pauseBetweenMurders));
        var plan = Sod.Murders.Current;
        Assert.True(plan.IsPlanned);
        Assert.Equal("Greta", plan.Victim.Native.firstName);
        Assert.True(Sod.Murders.Delay(GameSpan.FromHours(-8)));
        Assert.Equal(0f, mc.pauseBetweenMurders);   // a pause shortened past nothing is none
        Assert.True(Sod.Murders.CancelPlan());
        Assert.Equal(("Felix", null, 2f), (mc.currentMurderer.firstName, mc.currentVictim, mc.pauseBetweenMurders));
        Assert.False(Sod.Murders.Current.IsPlanned);
        (mc.procGenLoopActive, mc.currentMurderer) = (false, null);
    }

    [Theory]
    [InlineData(false, false, "Felix Brandt", "Greta Lind", null, MurderPlanResult.LoopOff)]
    [InlineData(true, true, "Felix Brandt", "Greta Lind", null, MurderPlanResult.Busy)]        // the game's own murder runs
    [InlineData(true, false, "Greta Lind", "Greta Lind", null, MurderPlanResult.BadCitizen)]   // nobody kills themselves
    [InlineData(true, false, "Felix Brandt", "Greta Lind", "NoSuchStyle", MurderPlanResult.BadStyle)]
    public void MurderPlansTheGameCannotTakeAreRefused(bool loop, bool running, string killer, string victim, string style, MurderPlanResult expected)
    {
        var mc = MurderController.Instance;
        (mc.procGenLoopActive, mc.murderRoutineActive) = (loop, running);
        var result = Sod.Murders.Plan(p => { p.Killer(Citizen(killer)).Victim(Citizen(victim)); if (style != null) p.Style(style); });
        (mc.procGenLoopActive, mc.murderRoutineActive) = (false, false);
        Assert.Equal(expected, result);
        Assert.Null(mc.currentVictim);
    }
}
