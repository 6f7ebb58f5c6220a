/*
 * Exercises each per-mod service of the shared test mod's ModContext against the running game:
 * settings, save slots, commands, services, text, factions, achievements, hotkeys and stats. Every
 * test registers its own objects, and theory cases build ids from their inputs so that one case's
 * state does not carry into the next. Changes are observed through Changed-style subscriptions
 * held in using blocks, and through reads after Game.Frames where the game applies them on a later
 * frame.
 */
using SodApi;

namespace SodApi.Tests;

/// <summary>The per-mod jobs of ModContext: settings, save slots, commands, services, text, factions, achievements, hotkeys, stats.</summary>
[Collection("Game")]
public class ModJobsTests
{
    private static ModContext Mod => TestMod.Instance.Mod;

    [Fact]
    public void SettingsBindToTheConfigAndRaiseChanged()
    {
        var s = Mod.Settings.Toggle("Fast", false, "Fast mode");
        bool? got = null;
        // The subscription is disposed at the end of the test, so later tests do not write into
        // this local.
        using var sub = s.Changed.Subscribe(e => got = e.Value);
        s.Value = true;
        Assert.True(got);
        Assert.True(s.Entry.Value);
        // Asking again by key must return the very object created above, not a copy.
        Assert.Same(s, Mod.Settings.Get<bool>("Fast"));
    }

    [Fact]
    public void SaveSlotsReportRealChangesOnly()
    {
        var visits = Mod.Save.Slot("visits", 5);
        var changes = new List<(int, int, SlotChange)>();
        using var sub = visits.Changed.Subscribe(e => changes.Add((e.Previous, e.Value, e.Reason)));
        // Setting the value it already holds raises nothing, so the list gets exactly two entries:
        // 5 to 7 from Update, then 7 back to 5 from Reset, both with reason Set.
        visits.Value = 5;            // unchanged: nothing to report
        visits.Update(v => v + 2);
        visits.Reset();
        Assert.Equal(new[] { (5, 7, SlotChange.Set), (7, 5, SlotChange.Set) }, changes);
        Assert.Equal(5, visits.Value);
    }

    [Theory]
    [InlineData(-5, 0)]
    [InlineData(4, 3)]
    [InlineData(5, 6)]
    [InlineData(8, 9)]
    [InlineData(10, 10)]
    [InlineData(42, 10)]
    public void IntSettingsSnapToTheirStepsAndRange(int set, int expected)
    {
        // The range 0 to 10 with step 3 allows 0, 3, 6, 9 and the maximum 10: 4 snaps to 3, 5 to
        // 6, 8 to 9, and -5 and 42 are clamped to 0 and 10. The key includes the input so that
        // every case gets a fresh setting.
        var s = Mod.Settings.Int("Steps" + set, 0, "Steps", 0, 10, 3);
        s.Value = set;
        Assert.Equal(expected, s.Value);
    }

    [Theory]
    [InlineData("hard", "Hard")]     // stored in the option's own case
    [InlineData("nope", "Easy")]     // an unlisted value falls back to the default
    [InlineData(null, "Easy")]
    public void ChoiceSettingsHoldOnlyTheirOptions(string set, string expected)
    {
        var s = Mod.Settings.Choice("Difficulty", "easy", new[] { "Easy", "Normal", "Hard" }, "Difficulty");
        // Moving off the default first shows that a bad value falls back to the default "Easy",
        // not to the previous "Normal".
        s.Value = "Normal";
        s.Value = set;
        Assert.Equal(expected, s.Value);
        // Puts the shared setting back to its default before the next case.
        s.Reset();
    }

    [Fact]
    public void CommandsRunWithTheirArgumentsAndUnknownOnesAreRefused()
    {
        CommandContext got = null;
        Mod.Commands.Add("echo", "Echoes", c => got = c);
        // The quoted words stay one argument, and Int(1) parses the second argument "7".
        Sod.Commands.Run("echo \"two words\" 7");
        Assert.Equal(new[] { "two words", "7" }, got.Args);
        Assert.Equal(7, got.Int(1));
        got = null;
        // The command is also reached by its name qualified with the mod id.
        Sod.Commands.Run("sodapi.tests:echo");
        Assert.NotNull(got);
        got = null;
        Sod.Commands.Run("nosuchcommand x");
        Assert.Null(got);
    }

    public interface IGreeter { string Greet(string who); }
    private sealed class Greeter : IGreeter { public string Greet(string who) => "hi " + who; }

    [Fact]
    public void ServicesAreProvidedAndCalledAcrossMods()
    {
        Mod.Services.Provide<IGreeter>(new Greeter());
        Assert.Equal("hi ada", Mod.Services.Get<IGreeter>().Greet("ada"));
        Mod.Services.Expose("add", new Func<int, int, int>((a, b) => a + b));
        Assert.True(Sod.Services.Has("sodapi.tests", "add"));
        // The third argument 0 is the fallback and 2 and 3 are passed to the function; for
        // "missing" the fallback -1 comes back.
        Assert.Equal(5, Sod.Services.Call("sodapi.tests", "add", 0, 2, 3));
        Assert.Equal(-1, Sod.Services.Call("sodapi.tests", "missing", -1));
    }

    [Fact]
    public void GameTextAddedByAModIsWhatTheGameLooksUp()
    {
        Sod.Text.Add("ui.interface", "tests.greeting", "Welcome back");
        // The added text is expected in the game's own lookup only after a couple of frames.
        Game.Frames(2);
        Assert.Equal("Welcome back", Strings.Get("ui.interface", "tests.greeting"));
        Assert.Equal("Welcome back", Sod.Text.Get("ui.interface", "tests.greeting"));
        Assert.Equal("fallback", Sod.Text.Get("ui.interface", "tests.nothing", "fallback"));
    }

    [Fact]
    public void TextFallsBackToTheKeyAndFormatsArguments()
    {
        Mod.Text.Add("greet", new LocalizedText("Hello {0}", ("Russian", "Привет {0}")));
        Assert.Equal("Hello Ada", Mod.Text.Format("greet", "Ada"));
        // An unknown key comes back as the key itself.
        Assert.Equal("nothing.here", Mod.Text.Get("nothing.here"));
        Assert.Equal("Привет Ada", Mod.Text.Localized("greet", "Ada").Resolve("Russian"));
    }

    private static CitizenRef Citizen(string name) => CitizenRef.From(Sod.World.FindCitizen(name));

    [Fact]
    public void FactionStandingsMoveThroughLevelsWithinTheirRange()
    {
        // Starts at 10 in the Neutral band, between -20 and 50; the job rule makes every waiter a
        // member.
        var dockers = Mod.Reputation.Faction("dockers", "Dockers", f => f.Range(-100, 100).Start(10)
            .Level("Hated", -100).Level("Neutral", -20).Level("Friend", 50).MembersByJob("waiter").Silent());
        var levels = new List<string>();
        using var sub = dockers.LevelChanged.Subscribe(e => levels.Add(e.Level.Name.English));
        Assert.Equal(10, dockers.Of());
        // 10 + 45 = 55 crosses 50, so the first level change is Friend.
        Assert.True(dockers.Add(45));
        Assert.Equal(55, dockers.Of());
        dockers.Set(500);
        Assert.Equal(100, dockers.Of());
        dockers.Set(-500);
        Assert.Equal(-100, dockers.Of());
        // Setting 500 clamps to 100, still Friend, and -500 clamps to -100 past Neutral; only the
        // level landed on, Hated, is reported.
        Assert.Equal(new[] { "Friend", "Hated" }, levels);
        Assert.True(dockers.IsMember(Citizen("Clara Voss")));
        Assert.False(dockers.IsMember(Citizen("Hugo Santos")));
    }

    [Fact]
    public void AFactionWithAJobRuleAndACompanyRuleTakesAMatchOfEither()
    {
        // With both rules set, matching either one makes a citizen a member.
        var staff = Mod.Reputation.Faction("staff", "Staff", f => f.MembersByJob("waiter").MembersByCompany("Interpol_CompanyPreset"));
        Assert.True(staff.IsMember(Citizen("Clara Voss")));   // a waiter, not with that company
        Assert.False(staff.IsMember(Citizen("Hugo Santos")));
    }

    [Theory]
    [InlineData(20, 0.5f, 10)]
    [InlineData(-25, 0.5f, -12)]   // halves round to even
    [InlineData(-5, 0.1f, 0)]      // too small a share carries nothing
    [InlineData(10, -1f, -10)]     // a negative share moves the other way
    public void LinkedFactionsCarryTheirShareOfAChange(int delta, float share, int carried)
    {
        // The id includes both inputs so every case links fresh factions that start at zero.
        string id = "link" + delta + "_" + share;
        var other = Mod.Reputation.Faction(id + "b", "Other", f => f.Silent());
        var main = Mod.Reputation.Faction(id + "a", "Main", f => f.Linked(other, share).Silent());
        // The share of the change is rounded to even: 20 × 0.5 = 10, -25 × 0.5 = -12.5 gives -12,
        // -5 × 0.1 = -0.5 gives 0, and 10 × -1 = -10.
        main.Add(delta);
        Assert.Equal(delta, main.Of());
        Assert.Equal(carried, other.Of());
    }

    [Fact]
    public void AchievementsCountEventsUnlockOnceAndPayTheirReward()
    {
        var picker = Mod.Achievements.Achievement("picker", "Lock picker", "Unlock three doors", a => a.Goal(3).Reward(40)
            .Count(Sod.World.DoorLockChanged, _ => PlayerRef.Local, e => !e.IsLocked));
        int unlocked = 0;
        using var sub = picker.Unlocked.Subscribe(_ => unlocked++);
        // Starting from zero money makes the reward alone the expected balance.
        Sod.Player.SetMoney(0);
        var door = Sod.World.FindAddress("House 4A").doors[0];
        // Four lock and unlock cycles give four counted events, one more than the goal of 3.
        for (int i = 0; i < 4; i++) { door.SetLocked(true, null); door.SetLocked(false, null); }
        Game.Frames(2);
        Assert.True(picker.IsUnlocked());
        // Progress stops at the goal, the unlock is raised once and the reward of 40 is paid once;
        // adding more after unlocking returns false.
        Assert.Equal(3, picker.ProgressOf());
        Assert.Equal(1, unlocked);
        Assert.Equal(40, Sod.Player.Money);
        Assert.False(picker.Add());
    }

    /// <summary>The player taps the keys: held for one frame, then let go.</summary>
    private static void Tap(params UnityEngine.KeyCode[] keys)
    {
        // Each key is held down for a full frame before release so the frame update sees the
        // combination.
        foreach (var k in keys) UnityEngine.StandIn.Press(k);
        Game.Frames(1);
        foreach (var k in keys) UnityEngine.StandIn.Release(k);
        Game.Frames(1);
    }

    [Fact]
    public void HotkeysFireOnTheirCombinationAndFollowARebind()
    {
        int pressed = 0;
        var key = Mod.Hotkeys.Register("open", "Ctrl+J", "Open the panel", () => pressed++);
        Tap(UnityEngine.KeyCode.J);
        Assert.Equal(0, pressed);   // without its modifier
        Tap(UnityEngine.KeyCode.LeftControl, UnityEngine.KeyCode.J);
        Assert.Equal(1, pressed);
        Assert.True(key.Rebind("F6"));
        Assert.Equal("F6", key.Entry.Value);
        // After the rebind the old Ctrl+J no longer fires and F6 alone does, bringing the count to
        // 2.
        Tap(UnityEngine.KeyCode.LeftControl, UnityEngine.KeyCode.J);
        Tap(UnityEngine.KeyCode.F6);
        Assert.Equal(2, pressed);
    }

    [Fact]
    public void StatsDrainWithGameTimeAlsoAcrossAJump()
    {
        // From 50 at -10 per hour, FramesUntil waits up to 6 for the first drift.
        var hunger = Mod.Stats.Stat("hunger", "Hunger", b => b.Range(0, 100).Start(50).PerHour(-10));
        Assert.True(Game.FramesUntil(() => hunger.Get() < 50f, 6));   // drifts every two real seconds
        float before = hunger.Get();
        Assert.True(Sod.Time.Skip(GameSpan.FromHours(2)));
        Assert.True(Game.FramesUntil(() => hunger.Get() < before - 10f, 6));
        // Two skipped hours at -10 per hour take 20 off, within a tolerance of 1.
        Assert.Equal(before - 20f, hunger.Get(), 1f);
        Assert.True(Sod.Time.Skip(GameSpan.FromHours(2)));
        // Set immediately after the skip; the expected 80 after the next drift shows that the
        // skipped hours were applied before the new value, not after it.
        Assert.True(hunger.Set(80f));                        // the skipped hours land before it, not on it
        Game.FramesUntil(() => false, 2.5);                   // past the next drift
        Assert.Equal(80f, hunger.Get(), 1f);
    }

    [Theory]
    [InlineData("70", "up70")]
    [InlineData("30", "")]                            // coming down to a mark is not crossing it
    [InlineData("29", "down30")]
    [InlineData("100 0", "up70 down30 down70")]
    [InlineData("150", "up70")]                       // held on the range
    public void StatsReportTheMarksTheyCross(string values, string expected)
    {
        // Marks at 30 and 70 with a start of 50; the id includes the inputs so that each case has
        // its own stat.
        var stamina = Mod.Stats.Stat("stamina" + values.Replace(' ', '_'), "Stamina", b => b.Range(0, 100).Start(50).Threshold(30).Threshold(70));
        var seen = new List<string>();
        using var sub = stamina.Crossed.Subscribe(e => seen.Add((e.Rising ? "up" : "down") + e.Threshold.Value));
        // Reaching 70 from below counts as rising, while coming down to 30 does not count; 150
        // clamps to 100 and reports only up70, and 100 then 0 reports up70, down30, down70 in that
        // order.
        foreach (var v in values.Split(' ')) stamina.Set(float.Parse(v));
        Game.Frames(2);
        Assert.Equal(expected, string.Join(" ", seen));
    }
}
