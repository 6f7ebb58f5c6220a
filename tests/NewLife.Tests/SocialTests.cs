using SodApi;

namespace NewLife.Tests;

/// <summary>Job 25: citizens go out to visit and meet their friends.</summary>
[Collection("Game")]
public class SocialTests
{
    [Theory]
    [InlineData(GameWeekday.Wednesday, 16, true)]    // weekdays from 16:00
    [InlineData(GameWeekday.Wednesday, 15, false)]
    [InlineData(GameWeekday.Saturday, 11, true)]     // weekends from 11:00
    [InlineData(GameWeekday.Saturday, 10, false)]
    [InlineData(GameWeekday.Saturday, 22, false)]    // 21:00 is the last hour
    public void FriendsGoOutOnTheHourInTheEveningAndAtWeekends(GameWeekday weekday, int hour, bool goOut)
    {
        Play.CloseAll();
        // Two friends with no job, who like each other and live apart.
        Human leon = Sod.World.FindCitizen("Leon Hale"), iris = Sod.World.FindCitizen("Iris Santos");
        leon.AddAcquaintance(iris, 1f, Acquaintance.ConnectionType.friend);
        foreach (var h in new[] { leon, iris }) { h.FindAcquaintanceExists(h == leon ? iris : leon, out var a); a.like = 0.8f; }
        var rng = typeof(Plugin).GetField("_rng", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        var chance = rng.GetValue(Plugin.Instance);
        try
        {
            var sd = SessionData.Instance;
            var now = Sod.Time.Now;
            int days = (((int)weekday - (int)now.Weekday) % 7 + 7) % 7;
            sd.SetGameTime((float)Math.Floor(sd.gameTime / 24f) * 24f + (days == 0 ? 7 : days) * 24f + hour - 0.5f);
            // SOD API hands a jump on a few hours a frame.
            for (int i = 0; i < 600 && (Sod.Time.Now.Hour != hour - 1 || Sod.Time.Now.DayIndex != (long)(sd.gameTime / 24f)); i++) Game.Frames(1);
            Game.Frames(3);
            // The days jumped over had their own outings; whoever is still out from them is called back. The hour asks the
            // city's free citizens in turn, not at random, so the two friends are asked.
            Free();
            rng.SetValue(Plugin.Instance, new InTurn());
            int went = Play.Get<int>("_visits") + Play.Get<int>("_meetups");
            sd.SetGameTime(sd.gameTime + 1f);
            Game.Frames(5);
            Assert.True(goOut == Play.Get<int>("_visits") + Play.Get<int>("_meetups") > went, Play.Get<string>("_socialInfo"));
            Assert.Equal(!goOut, Play.Get<string>("_socialInfo").Contains("people go out from"));
        }
        finally
        {
            rng.SetValue(Plugin.Instance, chance);
            foreach (var h in new[] { leon, iris }) { h.FindAcquaintanceExists(h == leon ? iris : leon, out var a); h.acquaintances.Remove(a); }
            Free();
            Play.CloseAll();
        }

        void Free() { foreach (var h in new[] { leon, iris }) Sod.Citizens.OrderOf((CitizenRef)h.humanID)?.Cancel(); }
    }

    /// <summary>Chance that gives 0, 1, 2, ... in turn.</summary>
    private sealed class InTurn : Random
    {
        private int _next;
        public override int Next(int maxValue) => _next++ % maxValue;
    }
}
