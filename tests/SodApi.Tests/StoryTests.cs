using SodApi;

namespace SodApi.Tests;

/// <summary>Story jobs: quests, case objectives, dialog options, game modes, vmail, computer apps.</summary>
[Collection("Game")]
public class StoryTests
{
    [Fact]
    public void QuestsRunThroughTheirStagesAndPayTheReward()
    {
        bool ready = false;
        var quest = Sod.Content.Quest("errand", "An errand", q => q
            .Stage("first", s => s.Text("Tick it").Goal(QuestGoal.Manual("tick")).Then("second"))
            .Stage("second", s => s.Text("Wait for it").Goal(QuestGoal.When(_ => ready)).Finish())
            .Reward(r => r.Money(100)));
        Sod.Player.SetMoney(0);
        var run = quest.Start();
        Game.Frames(3);
        Assert.True(run.IsActive);
        Assert.Equal("first", run.Stage);
        Assert.True(run.CompleteGoal("tick"));
        Game.Frames(3);
        Assert.Equal("second", run.Stage);
        ready = true;
        Game.Frames(70);
        Assert.Equal(QuestState.Completed, run.State);
        Assert.Equal(100, Sod.Player.Money);
        Assert.Equal(1, quest.TimesCompleted);
    }

    [Fact]
    public void CaseObjectivesCompleteWhenThePlayerReachesTheGoal()
    {
        var @case = Sod.Cases.Create("Lost keys");
        var def = TestMod.Instance.Mod.Objectives.Define("visit-diner").Text("Visit the diner").Reward(money: 25);
        int completed = 0;
        def.OnCompleted(_ => completed++);
        var diner = new AddressRef(Sod.World.FindAddress("Kettle Diner").id);
        var o = def.AddTo(@case, ObjectiveGoal.ReachAddress(diner));
        Game.Frames(3);
        Assert.True(o.IsActive);
        Assert.Contains(o, Sod.Cases.ModObjectivesOf(@case));
        Sod.Player.SetMoney(0);
        Assert.True(Sod.Player.Teleport(diner));
        Game.Frames(70);
        Assert.Equal(ObjectiveState.Completed, o.State);
        Assert.Equal(1, completed);
        Assert.Equal(25, Sod.Player.Money);
        Assert.False(o.Complete());   // an ended objective does not end again
    }

    /// <summary>The player walks up to a citizen and talks to them: the options the conversation shows, by their presets.</summary>
    private static List<DialogPreset> Talk(Citizen who)
    {
        SharedTests.Hands.Use(who.interactable, "Talk");
        var shown = new List<DialogPreset>();
        foreach (var b in InteractionController.Instance.dialogOptions) shown.Add(b.option.preset);
        return shown;
    }

    [Fact]
    public void DialogOptionsAreOfferedWhenTheyApplyAndRunWhenChosen()
    {
        string heard = null;
        var ask = Sod.Content.Dialog("ask-time", "What time is it?").Once().OnChosen(c => heard = c.Citizen.Native.firstName);
        var never = Sod.Content.Dialog("ask-never", "Never shown").When(_ => false);
        var clara = Sod.World.FindCitizen("Clara Voss");
        try
        {
            var shown = Talk(clara);
            Assert.Contains(ask.Preset, shown);
            Assert.DoesNotContain(never.Preset, shown);
            // The player picks the option's button.
            foreach (var b in InteractionController.Instance.dialogOptions) if (b.option.preset == ask.Preset) b.OnPointerClick(null);
            Game.Frames(2);
            Assert.Equal("Clara", heard);
            InteractionController.Instance.SetDialog(false, null);   // the player says goodbye
            Assert.DoesNotContain(ask.Preset, Talk(clara));   // asked once, not offered again
        }
        finally { InteractionController.Instance.SetDialog(false, null); }
    }

    [Fact]
    public void GameModesRunRoundsAndEndWhenTheWinScoreIsReached()
    {
        var log = new List<string>();
        ModeArgs end = null;
        var race = TestMod.Instance.Mod.Modes.Mode("race", "Race", m => m.Rounds(3).Countdown(0).BreakSeconds(0).ScoreToWin(3)
            .OnRoundStart(e => log.Add("start" + e.Round)).OnRoundEnd(e => log.Add("end" + e.Round)).OnEnd(e => end = e));
        Assert.True(race.Start());
        Game.Frames(3);
        Assert.Equal(ModePhase.Playing, race.Phase);
        Assert.True(race.EndRound());
        Assert.True(Game.FramesUntil(() => race.Round == 2));
        Assert.True(race.AddScore(3));
        Assert.True(Game.FramesUntil(() => !race.IsRunning));
        Assert.True(end.Winner.IsLocal);
        Assert.Equal(3, end.Score);
        Assert.Equal("start1 end1 start2", string.Join(" ", log));   // the win ends the match mid-round
        Assert.False(race.AddScore(1));
    }

    [Fact]
    public void VMailThreadsAreSentToThePlayerAndListed()
    {
        var clara = CitizenRef.From(Sod.World.FindCitizen("Clara Voss"));
        VMailEventArgs arrived = null;
        using var sub = Sod.VMail.Arrived.Subscribe(e => arrived = e);
        var thread = Sod.VMail.Send(clara, Sod.Player.Citizen, "Rent", "The rent is due.");
        Game.Frames(2);
        Assert.True(thread.IsAlive);
        Assert.Equal("Rent", thread.Subject);
        Assert.Contains(Sod.VMail.Of(Sod.Player.Citizen), t => t.Id == thread.Id);
        Assert.Equal(thread.Id, arrived.Thread.Id);
    }

    [Fact]
    public void ThePlayerUsesAComputerAndItsApps()
    {
        ComputerScreen opened = null;
        var app = Sod.Content.ComputerApp("notes", "Notes", b => b.OnOpen(s => opened = s));
        // The player walks up to the computer at home and uses it.
        var desk = Sod.World.FindInteractables("Computer").First(c => c.node.gameLocation == Player.Instance.home);
        SharedTests.Hands.Use(desk, "Use");
        Assert.True(Game.FramesUntil(() => Sod.Computers.IsUsing));
        var pc = desk.controller.computer;
        var info = Sod.Computers.Current;
        Assert.Same(pc, info.Native);
        Assert.True(Sod.Computers.Open(info, "notes"));
        Game.Frames(2);
        Assert.NotNull(opened);
        Assert.Same(app.GamePreset, pc.currentApp);
        Assert.Contains(opened, app.OpenScreens);
        Assert.False(Sod.Computers.Open(info, "no-such-app"));
        // The game's own VMail app shows on the computer's screen.
        Assert.True(Sod.Computers.Open(info, "VMail"));
        Game.Frames(2);
        Assert.Same(pc, pc.osCanvas.GetComponentInChildren<VMailApp>(true).controller);
    }
}
