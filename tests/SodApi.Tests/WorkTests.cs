/*
 * Covers jobs that a mod declares for the player. One test hires the player for a shift job open
 * only to one kind of company and quits it, logging both events. A theory hires with a requirement
 * that either holds or fails. A last test hires for a night shift across midnight and waits for a
 * strike once the shift is missed. Hiring, quitting and clock jumps are followed by frames before
 * the job's state is read.
 */
using SodApi;

namespace SodApi.Tests;

/// <summary>Work jobs: employment declared by a mod, hiring at a fitting workplace, quitting.</summary>
[Collection("Game")]
public class WorkTests
{
    private static ModContext Mod => TestMod.Instance.Mod;

    private static AddressRef Address(string name) => new(Sod.World.FindAddress(name).id);

    [Fact]
    public void PlayersAreHiredAtAFittingWorkplaceAndQuit()
    {
        // Only companies of the "Diner" kind qualify; the shift runs from 8 to 16 and pays 10 an
        // hour.
        var job = Mod.Work.Job("dishwasher", "Dishwasher", b => b.AtCompanies("Diner").Shift(8, 16).PayPerHour(10));
        var log = new List<string>();
        using var hired = job.Hired.Subscribe(e => log.Add("hired " + e.Workplace.Native.name));
        using var left = job.Left.Subscribe(_ => log.Add("left"));
        Assert.Contains(Address("Kettle Diner"), job.Workplaces());
        Assert.True(job.Hire(default, Address("Lucky Mart")));   // not a diner: the nearest fitting place instead
        Game.Frames(2);
        Assert.Equal("Kettle Diner", job.Of().Workplace.Native.name);
        Assert.Same(job, Sod.Work.Of().Job);
        Assert.True(job.Quit());
        Game.Frames(2);
        Assert.Null(job.Of());
        // The log holds exactly one hire and one leave, in that order, so each event fired once.
        Assert.Equal(new[] { "hired Kettle Diner", "left" }, log);
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]   // a requirement not met: not hired
    public void JobsHireOnlyWhenTheirRequirementsHold(bool met, bool hired)
    {
        // The id includes the bool, so the two theory cases declare two separate jobs.
        var job = Mod.Work.Job("porter" + met, "Porter", b => b.AnyAddress().Requires(_ => met, "Not yet"));
        Assert.Equal(hired, job.Hire());
        Assert.Equal(hired, job.Of() != null);
        // Quit is called even when the hire failed, so neither case leaves a job behind.
        job.Quit();
    }

    [Fact]
    public void ANightShiftMissedPastMidnightGivesAStrikeOnceItsWindowHasGoneBy()
    {
        long day = Sod.Time.Now.DayIndex + 1;
        // The day index times 1440 minutes, plus 12*60, is midday of the next day; for example,
        // day 3 gives 4320 + 720 = minute 5040.
        Assert.True(Sod.Time.JumpTo(GameDate.FromAbsoluteMinute(day * 1440 + 12 * 60)));
        var job = Mod.Work.Job("nightwatch", "Night watch", b => b.AnyAddress().Shift(22, 6).MaxStrikes(3));
        try
        {
            Assert.True(job.Hire());   // at midday, for the night from 22:00 to 06:00
            // (day + 1) * 1440 + 7 * 60 is one hour past the 06:00 end of the shift, so the whole
            // window has passed.
            Assert.True(Sod.Time.JumpTo(GameDate.FromAbsoluteMinute((day + 1) * 1440 + 7 * 60)));   // the next morning, never clocked in
            // Waits until the job reports exactly one strike for the single missed shift, not
            // more.
            Assert.True(Game.FramesUntil(() => job.Of()?.Strikes == 1, 6));
        }
        finally { job.Quit(); }
    }
}
