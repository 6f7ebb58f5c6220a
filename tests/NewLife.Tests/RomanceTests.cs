/*
 * Checks that a date asked for in the afternoon is kept that evening at the place booked. Game
 * time is set by hand to tomorrow's 15:00 to ask, 18:00 for the order, 19:00 to meet and 19:36 for
 * the outcome, each step polling until its state or log line shows; the finally block undoes the
 * romance entries the test set.
 */
using SodApi;

namespace NewLife.Tests;

/// <summary>Dating: a date asked for, kept at the place booked.</summary>
[Collection("Game")]
public class RomanceTests
{
    [Fact]
    public void ADateAskedForByDayTakesPlaceAtTheEateryAt19()
    {
        Play.CloseAll();
        Human leon = Sod.World.FindCitizen("Leon Hale");
        var romance = Play.Get<SaveSlot<RomanceState>>("_romance");
        romance.Update(r => { r.Affection[leon.humanID] = 50; return r; });
        var sd = SessionData.Instance;
        // The start of the next game day in hours: a gameTime of 30 gives floor(30/24 + 1) * 24 =
        // 48, so the asking happens at 63.
        float day = (float)Math.Floor(sd.gameTime / 24f + 1) * 24f;
        try
        {
            sd.SetGameTime(day + 15f);
            Game.Frames(3);
            Assert.True(Play.Talk(leon, "romance-date"));
            Assert.True(Play.Until(() => romance.Value.DateWith == leon.humanID), Play.PopupText);
            string place = romance.Value.DatePlaceName;
            Assert.NotEqual(leon.home.building, Sod.World.FindAddress(place).building);

            // An hour before, Leon is sent there; the player comes at 19:00 and they spend half an hour together.
            int mark = Play.Mark();
            sd.SetGameTime(day + 18f);
            Assert.True(Play.Until(() => romance.Value.DateOrdered, 8));
            Assert.True(Play.Until(() => leon.currentGameLocation?.name == place, 10), leon.currentGameLocation?.name);
            Play.GoTo(place);
            sd.SetGameTime(day + 19f);
            Assert.True(Play.Until(() => Play.Since(mark).Contains("is here. Enjoy the evening."), 8), Play.Since(mark));
            // 19.6 hours is 19:36, past the half hour together.
            sd.SetGameTime(day + 19.6f);
            Assert.True(Play.Until(() => Play.Since(mark).Contains("Dating: good date with Leon Hale"), 8), Play.Since(mark));
            Assert.DoesNotContain("stood up", Play.Since(mark));
        }
        finally { romance.Update(r => { r.DateWith = -1; r.Affection.Remove(leon.humanID); r.Dates.Remove(leon.humanID); return r; }); Play.CloseAll(); }
    }
}
