/*
 * Checks the basics every mod relies on: registration, mod lookup and version checks, world-ready
 * and clock events, per-frame ticks and the cut-off for failing ticks, posting work to the main
 * thread, queued popups, date mapping and time skips. Each Game.Frames call advances 1/60 s of
 * real time.
 */
using SodApi;

namespace SodApi.Tests;

/// <summary>Boot, registration, lifecycle and time: what every mod starts from.</summary>
[Collection("Game")]
public class LifecycleTests
{
    private static ModContext Mod => TestMod.Instance.Mod;

    [Fact]
    public void ModRegistersAndSeesTheWorldGetReady()
    {
        Assert.Equal("sodapi.tests", Mod.Id);
        // Mod lookup ignores case.
        Assert.Same(Mod, Sod.Mods.Get("SODAPI.TESTS"));
        // The OnLoad subscription counted the world becoming ready once, since the city loaded
        // once.
        Assert.Equal(1, TestMod.Instance.WorldReadyCount);
        Assert.True(Sod.Game.IsInGame);
        Assert.Equal("Stand-in City", Sod.Game.CityName);
        // Once the world is ready, WhenWorldReady runs the action at once, exactly one time.
        int ran = 0;
        Sod.Game.WhenWorldReady(() => ran++);
        Game.Frames(2);
        Assert.Equal(1, ran);
    }

    [Theory]
    [InlineData("sodapi.tests", null, true)]
    [InlineData("sodapi.tests", "1.0.0", true)]
    [InlineData("sodapi.tests", "0.9.5", true)]
    [InlineData("sodapi.tests", "1.0.1", false)]
    [InlineData("sodapi.tests", "one", false)]   // an unreadable minimum fails the check
    [InlineData("no.such.mod", null, false)]
    public void ModsAskWhetherAnotherModIsLoadedAtAVersion(string guid, string min, bool loaded)
    {
        // A null minimum passes. A minimum of 1.0.0 or 0.9.5 passes against 1.0.0, while 1.0.1
        // does not. An unknown guid fails.
        Assert.Equal(loaded, Sod.Mods.IsLoaded(guid, min));
    }

    [Fact]
    public void ClockEventsFireAsFramesRun()
    {
        var minutes = new List<int>();
        using var sub = Sod.Time.MinuteChanged.Subscribe(e => minutes.Add(Sod.Time.Minute));
        int before = Sod.Time.Now.Minute;
        // 150 frames at 1/60 s are 2.5 s. Depending on where in the minute the clock starts, this
        // gives 2 or 3 minute changes.
        Game.Frames(150);   // 2.5 real seconds are 2.5 game minutes at normal speed
        Assert.InRange(minutes.Count, 2, 3);
        Assert.NotEqual(before, Sod.Time.Now.Minute);
    }

    [Fact]
    public void TicksRunEveryFrameAfterADelayAndStopWhenDisposed()
    {
        int every = 0, once = 0;
        // An Update tick runs once per frame and a NextFrame action runs once. After three frames
        // and Dispose, the counts stay at 3 and 1.
        var tick = Mod.Ticks.Update("count", () => every++);
        Mod.Ticks.NextFrame(() => once++);
        Game.Frames(3);
        tick.Dispose();
        Game.Frames(3);
        Assert.Equal(3, every);
        Assert.Equal(1, once);
    }

    [Fact]
    public void HooksSeeTheGameCallAndNotifyReachesTheHud()
    {
        var seen = new List<string>();
        // The third argument of NewGameMessage carries the text passed to Notify.
        using var hook = Mod.Patch.After(typeof(InterfaceController), "NewGameMessage", a => seen.Add(a[2] as string));
        Assert.True(hook.IsInstalled);
        Sod.Hud.Notify("Hello from a test", NotifyStyle.Success);
        Game.Frames(3);
        Assert.Contains("Hello from a test", seen);
    }

    [Theory]
    [InlineData("FFFFFFFFFFFFFF", 10)]          // ten failures in a row switch the tick off
    [InlineData("FFFFFFFFFSFFFFFFFFF", 19)]     // a success in between starts the count again
    public void FailingModCodeIsCaughtAndSwitchedOffAfterTenInARow(string pattern, int ran)
    {
        int calls = 0, other = 0;
        // The index is clamped to the pattern's last character. In the first row, ten failures in
        // a row stop the tick at 10 calls. In the second row, the S after nine failures resets the
        // count, so all 19 calls run.
        var bad = Mod.Ticks.Update("flaky" + pattern.Length, () => { if (pattern[Math.Min(calls++, pattern.Length - 1)] == 'F') throw new InvalidOperationException("boom"); });
        // The steady tick runs every frame, so a failing tick does not stop the others.
        var good = Mod.Ticks.Update("steady", () => other++);
        Game.Frames(pattern.Length);
        bad.Dispose(); good.Dispose();
        Assert.Equal(ran, calls);
        Assert.Equal(pattern.Length, other);
        // The failure is recorded under "Tick:" plus the tick's name, and it stays listed even
        // when the tick was not disabled.
        var failure = Assert.Single(Sod.Diagnostics.Failures, f => f.Mod == Mod && f.Site == "Tick:flaky" + pattern.Length);
        Assert.Equal("InvalidOperationException: boom", failure.LastMessage);
        Assert.Equal(ran < pattern.Length, failure.Disabled);
    }

    [Fact]
    public void WorkPostedFromABackgroundThreadRunsOnTheMainThread()
    {
        bool? onMain = null;
        // Wait only waits for the post. The posted action runs on the next frame, so onMain is
        // still null here.
        Sod.Background.Run(() => Sod.MainThread.Post(() => onMain = Sod.MainThread.IsCurrent)).Wait();
        Assert.Null(onMain);
        Game.Frames(2);
        Assert.True(onMain);
    }

    [Fact]
    public void PopupsQueueAndReportTheButtonPressed()
    {
        bool? first = null, second = null;
        // The second confirm waits in a queue until the first is answered. Button 1 answers yes
        // and button 0 answers no.
        Sod.Hud.Confirm("Sure?", "Take the job?", r => first = r);
        Sod.Hud.Confirm("Again?", "One more?", r => second = r);
        Game.Frames(2);
        Assert.True(Sod.Hud.IsPopupOpen);
        PopupMessageController.Instance.OnButtonPress(1);   // the player presses Yes
        Game.Frames(3);
        Assert.True(first);
        Assert.Null(second);                                 // the second one shows only now
        PopupMessageController.Instance.OnButtonPress(0);
        Game.Frames(3);
        Assert.False(second);
        Assert.False(Sod.Hud.IsPopupOpen);
    }

    [Theory]
    [InlineData(1980, 12, 31)]
    [InlineData(1981, 2, 29)]    // a leap year in the game's cycle
    [InlineData(1981, 3, 1)]
    [InlineData(1982, 1, 1)]
    public void TheClockReadsTheDateTheGameShows(int year, int month, int day)
    {
        var back = Sod.Time.Now;
        Assert.True(Sod.Time.JumpTo(new GameDate(year, month, day, 12, 30)));
        var now = Sod.Time.Now;
        var sd = SessionData.Instance;
        Assert.Equal((year, month, day, 12, 30), (now.Year, now.Month, now.Day, now.Hour, now.Minute));
        // SessionData keeps month and day zero-based, hence the +1. dayInt matches the Weekday
        // value.
        Assert.Equal((sd.publicYear, sd.monthInt + 1, sd.dateInt + 1), (now.Year, now.Month, now.Day));
        Assert.Equal(sd.dayInt, (int)now.Weekday);
        Sod.Time.JumpTo(back);
    }

    [Fact]
    public void SkippingTimeReportsTheJumpAndFiresTimersOnTheWay()
    {
        TimeJumpArgs jump = null;
        int fired = 0;
        using var sub = Sod.Time.TimeJumped.Subscribe(e => jump = e);
        // A two-hour skip passes the one-hour timer once and moves the clock by 120 minutes.
        Mod.Timers.After("in-an-hour", GameSpan.OneHour, _ => fired++);
        var before = Sod.Time.Now;
        Assert.True(Sod.Time.Skip(GameSpan.FromHours(2)));
        Game.Frames(3);
        Assert.NotNull(jump);
        Assert.False(jump.IsBackwards);
        Assert.Equal(before.AbsoluteMinute + 120, jump.To.AbsoluteMinute);
        Assert.Equal(1, fired);
    }
}
