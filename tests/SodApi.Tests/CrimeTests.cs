/*
 * Runs scripted crime jobs and the murder director against the one shared game of the "Game"
 * collection. A crime is defined, staged with a fixed victim and culprit, then moved through its
 * states by calls, by frames, or by the player handing in the case, while events and game fields
 * are checked. Frames run after each change so the game can take it up before it is checked. Each
 * test cancels its run or resets the MurderController fields it set, so the next test starts from
 * a clean game.
 */
using SodApi;

namespace SodApi.Tests;

/// <summary>Crime jobs: scripted crimes staged, discovered and closed.</summary>
[Collection("Game")]
public class CrimeTests
{
    private static CitizenRef Citizen(string name) => CitizenRef.From(Sod.World.FindCitizen(name));

    /// <summary>
    /// Defines a burglary in the victim's home that pays 50. The default Manual discovery keeps it
    /// Staged until Discover is called. The hand-in tests expect that 50 as the money paid.
    /// </summary>
    private static ModCrime Burglary(string id, CrimeDiscovery when = CrimeDiscovery.Manual) =>
        Sod.Content.Crime(id, c => c.Kind(CrimeKind.Burglary).Scene(CrimeScene.VictimHome).Discovered(when).Reward(50));

    /// <summary>
    /// Every call stages a new CrimeRun with the same victim and culprit, so each test cancels or
    /// closes the runs it makes.
    /// </summary>
    private static CrimeRun StageAtGreta(ModCrime crime) =>
        crime.Stage(o => o.Victim(Citizen("Greta Lind")).Culprit(Citizen("Felix Brandt")));

    [Fact]
    public void CrimesAreStagedDiscoveredAndSolved()
    {
        var log = new List<string>();
        // The three subscriptions last until the test ends, so the log records the order of
        // staged, discovered and solved.
        using var a = Sod.Content.Crimes.Staged.Subscribe(e => log.Add("staged"));
        using var b = Sod.Content.Crimes.Discovered.Subscribe(e => log.Add("discovered"));
        using var c = Sod.Content.Crimes.Solved.Subscribe(e => log.Add("solved"));
        var run = StageAtGreta(Burglary("burglary"));
        Game.Frames(3);
        Assert.Equal(CrimeState.Staged, run.State);
        // The scene is the victim's home, which is the address checked for prints in the next
        // test.
        Assert.Equal("Apartment 1D", run.SceneName);
        Assert.True(run.Discover());
        Game.Frames(3);
        Assert.Equal(CrimeState.Discovered, run.State);
        Assert.NotNull(run.Case);
        Sod.Player.SetMoney(0);
        Assert.True(run.Solve());
        Game.Frames(3);
        // Solve closes the run with the SolvedByCode end, as opposed to a case the game judges
        // after a hand-in.
        Assert.Equal((CrimeState.Solved, CrimeEnd.SolvedByCode), (run.State, run.End));
        Assert.Equal(new[] { "staged", "discovered", "solved" }, log);
        Assert.False(run.Fail());   // a closed crime stays closed
    }

    [Fact]
    public void ACrimeLeavesTheCulpritsPrintsAndTakesAThingFromTheHome()
    {
        var felix = Citizen("Felix Brandt");
        // Counts the culprit's prints on every interactable in the apartment. Taking the
        // difference from the count before keeps prints left by earlier runs out of the check.
        int Printed() => Sod.World.InteractablesIn(AddressRef.From(Sod.World.FindAddress("Apartment 1D"))).Sum(i => Sod.Forensics.PrintsOn(InteractableRef.From(i)).Count(p => p.Owner == felix));
        int before = Printed();
        // Prints(2) should add exactly two of the culprit's prints.
        var prints = StageAtGreta(Sod.Content.Crime("prints", c => c.Kind(CrimeKind.Burglary).Scene(CrimeScene.VictimHome).Prints(2)));
        Game.Frames(3);
        Assert.Equal(2, Printed() - before);
        // Take(1) should remove one item from the home, which is recorded in TakenItems.
        var theft = StageAtGreta(Sod.Content.Crime("theft", c => c.Kind(CrimeKind.Theft).Scene(CrimeScene.VictimHome).Take(1)));
        Game.Frames(3);
        Assert.Single(theft.TakenItems);
        prints.Cancel(); theft.Cancel();
    }

    /// <summary>
    /// With the right culprit the run is Solved, pays 50 and counts no wrong answer. With a wrong
    /// culprit the run stays Discovered, pays nothing and counts one wrong try.
    /// </summary>
    [Theory]
    [InlineData("Felix Brandt", CrimeState.Solved, 50, 0)]
    [InlineData("Hugo Santos", CrimeState.Discovered, 0, 1)]   // a wrong answer: the crime stays open, one try counted
    public void ThePlayersAnswerHandedInIsJudgedByTheGame(string culprit, CrimeState state, int paid, int wrong)
    {
        // The culprit's first letter keeps the crime id distinct for each row. Immediately
        // discovery lets the case exist without the player entering the scene.
        var run = StageAtGreta(Burglary("handin" + culprit[0], CrimeDiscovery.Immediately));
        Game.Frames(40);
        // Zeroing the money makes Player.Money afterwards equal the reward paid.
        Sod.Player.SetMoney(0);
        var log = new List<Case.CaseStatus>();
        // Only status changes of this run's case are logged, because other cases may change while
        // the frames run.
        using var sub = Sod.Cases.CaseStatusChanged.Subscribe(e => { if (e.Native == run.Case) log.Add(e.Status); });
        HandIn(run.Case, culprit);
        // The game needs these frames to judge the handed-in case.
        Game.Frames(260);
        Assert.Equal((state, paid, wrong), (run.State, Sod.Player.Money, run.WrongAnswers));
        Assert.Equal(new[] { Case.CaseStatus.submitted, Case.CaseStatus.closed }, log);   // handed in, then judged
        run.Cancel();
    }

    /// <summary>The player names the culprit on the case and hands it in.</summary>
    private static void HandIn(Case c, string culprit)
    {
        // Writes the culprit's citizen id as text into the first resolve question. The case is
        // then made active in the case panel before it is handed in, in the same order as the
        // player's steps.
        c.resolveQuestions[0].input = Citizen(culprit).Id.ToString();
        CasePanelController.Instance.SetActiveCase(c);
        ActionController.Instance.HandInCase(c);
    }

    [Fact]
    public void ACaseTheHostsGameJudgesIsReportedByTheCoopTransport()
    {
        // Binds port 0 on loopback to let the system pick a free port, reads it and releases it so
        // the host can listen there.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var coop = Coop.CoopTransport.Host(port);
        // Polls the transport after every frame so its messages are handled while the game runs.
        void Frames(int n) { for (int i = 0; i < n; i++) { Game.Frames(1); coop.Poll(); } }   // as GameHost runs the transport
        try
        {
            // Once the world is live, the session should report this process as host within five
            // frames.
            coop.SetWorldLive(true);
            Frames(5);
            Assert.True(Sod.Session.IsHost);
            CaseJudgedArgs judged = null;
            using var sub = Sod.Cases.Judged.Subscribe(e => judged = e);
            var run = StageAtGreta(Burglary("judged", CrimeDiscovery.Immediately));
            Frames(40);
            HandIn(run.Case, "Felix Brandt");
            Frames(260);
            // A correct answer gives Correct true, the burglary's 50 reward, the case type
            // "custom" and player id 1 in the Judged event.
            Assert.Equal((true, 50, "custom", (ushort)1), (judged?.Correct, judged?.Reward, judged?.CaseType, judged?.Player.Id));
        }
        finally { coop.Close(); SodApi.Net.Abstractions.NetProviders.Unregister(coop); Game.Frames(3); }
    }

    /// <summary>
    /// Immediately discovers the crime without the player entering. PlayerEntersScene discovers it
    /// only when the player teleports into the scene. Manual keeps it Staged even when the player
    /// enters.
    /// </summary>
    [Theory]
    [InlineData(CrimeDiscovery.Immediately, false, CrimeState.Discovered)]
    [InlineData(CrimeDiscovery.PlayerEntersScene, true, CrimeState.Discovered)]
    [InlineData(CrimeDiscovery.PlayerEntersScene, false, CrimeState.Staged)]
    [InlineData(CrimeDiscovery.Manual, true, CrimeState.Staged)]
    public void CrimesAreDiscoveredAsTheirRuleSays(CrimeDiscovery when, bool enter, CrimeState state)
    {
        // The discovery rule and the enter flag make the crime id unique for each row.
        var run = StageAtGreta(Burglary("found" + when + enter, when));
        Game.Frames(3);
        if (enter) Assert.True(Sod.Player.Teleport(run.Scene));
        Game.Frames(70);
        Assert.Equal(state, run.State);
        run.Cancel();
        // Sends the player home so later tests do not start inside this scene.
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
        // The test sets MurderController fields directly and resets procGenLoopActive and
        // currentMurderer at the end.
        var mc = MurderController.Instance;
        mc.procGenLoopActive = true;   // the game's murders are on
        Assert.True(Sod.Murders.Delay(GameSpan.FromHours(2)));
        // Waits up to 120 frames for the game to pick its own murderer during the two-hour delay.
        for (int i = 0; i < 120 && mc.currentMurderer == null; i++) Game.Frames(1);
        // These values are saved so the test can check that CancelPlan puts back the game's killer
        // and pause.
        var (killer, pause) = (mc.currentMurderer, mc.pauseBetweenMurders);   // the game's killer, waiting out its pause
        Assert.NotNull(killer);
        // Planning clears the game's murderer, sets the victim and sets the pause to the After
        // span in hours, here 5.
        var result = Sod.Murders.Plan(p => p.Victim(Citizen("Greta Lind")).After(GameSpan.FromHours(5)));
        Assert.Equal(MurderPlanResult.Planned, result);
        Assert.Null(mc.currentMurderer);   // the game picks the killer anew
        Assert.Equal(("Greta", 5f), (mc.currentVictim.firstName, mc.pauseBetweenMurders));
        var plan = Sod.Murders.Current;
        Assert.True(plan.IsPlanned);
        Assert.Equal("Greta", plan.Victim.Native.firstName);
        // Shortening the pause of 5 by 8 hours gives 0, not -3.
        Assert.True(Sod.Murders.Delay(GameSpan.FromHours(-8)));
        Assert.Equal(0f, mc.pauseBetweenMurders);   // a pause shortened past nothing is none
        Assert.True(Sod.Murders.CancelPlan());
        // Cancelling restores the saved killer and pause and clears the victim.
        Assert.Equal((killer, null, pause), (mc.currentMurderer, mc.currentVictim, mc.pauseBetweenMurders));
        Assert.False(Sod.Murders.Current.IsPlanned);
        (mc.procGenLoopActive, mc.currentMurderer) = (false, null);
    }

    [Fact]
    public void AMurderHappensUnderAModsKillerStyleAndItsBodyIsFound()
    {
        var log = new List<string>();
        // The killer rule picks the citizen by first name. The two callbacks log the kill and the
        // discovery so their order can be checked.
        var style = Sod.Content.MurderMO("quiet", m => m.Killer(c => c.Native.firstName == "Felix")
            .OnKill(e => log.Add("killed " + e.Victim.Native.firstName)).OnBodyFound(e => log.Add("found by " + e.DiscoveredBy.Native.firstName)));
        // Registration is paced by the real clock, so frames run at about real speed until the
        // style is registered.
        Assert.True(Game.FramesUntil(() => style.IsRegistered));
        Assert.Equal("Painter", style.BasePreset.name);   // a copy of the game's own style
        var mc = MurderController.Instance;
        mc.procGenLoopActive = true;   // the game's murders are on
        var dmitri = Citizen("Dmitri Okafor");
        // An After of zero hours lets the murder happen within the next 300 frames.
        Assert.Equal(MurderPlanResult.Planned, Sod.Murders.Plan(p => p.Style(style).Victim(dmitri).After(GameSpan.FromHours(0))));
        Game.Frames(300);
        var murder = mc.GetCurrentMurder();
        Assert.Equal((style.PresetName, "Felix", MurderController.MurderState.unsolved), (murder.mo.name, murder.murderer.firstName, murder.state));
        Assert.Equal(new[] { "killed Dmitri" }, log);
        // Teleporting to the victim's node makes the player's citizen the one the body-found
        // callback reports.
        Assert.True(Sod.Player.Teleport(dmitri.Native.currentNode));   // the player walks in on the body
        Game.Frames(2);
        Assert.Equal(new[] { "killed Dmitri", "found by Sam" }, log);
        mc.procGenLoopActive = false;
        Sod.Player.Teleport(Sod.Player.Home);
    }

    /// <summary>
    /// The rows expect these results: loop off gives LoopOff, the game's own murder routine running
    /// gives Busy, the same citizen as killer and victim gives BadCitizen, and an unknown style
    /// name gives BadStyle.
    /// </summary>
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
        // A refused plan sets no victim.
        Assert.Null(mc.currentVictim);
    }
}
