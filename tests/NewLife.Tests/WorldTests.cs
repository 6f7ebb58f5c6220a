/*
 * Checks that the murder director stays paused for over 1000 hours while a taken-over life is not
 * the detective's, resumes once murders and kidnaps are both allowed, and goes back to the long
 * pause when murders are turned off again. Also checks that the help key opens a seven-page guide
 * whose buttons turn and close it.
 */
using SodApi;

namespace NewLife.Tests;

/// <summary>Jobs 26 and 38: crime control, the guide.</summary>
[Collection("Game")]
public class WorldTests
{
    [Fact]
    public void MurderCasesPauseOutsideTheDetectivesLifeUntilTheSettingsAllowThem()
    {
        var murders = Plugin.Instance.Mod.Settings.Get<bool>("AllowMurders");
        var kidnaps = Plugin.Instance.Mod.Settings.Get<bool>("AllowKidnaps");
        Play.TakeOver("Greta Lind");
        try
        {
            // The hourly check pauses the director while the life is not the detective's.
            SessionData.Instance.SetGameTime(SessionData.Instance.gameTime + 1f);
            Game.Frames(3);
            Assert.True(Sod.Murders.Current.PauseHours > 1000);
            murders.Value = true;
            kidnaps.Value = true;
            Game.Frames(2);
            // With both settings on, two frames are enough for the pause to drop to 11 to 12.5
            // hours.
            Assert.InRange(Sod.Murders.Current.PauseHours, 11f, 12.5f);
            murders.Value = false;
            Game.Frames(2);
            Assert.True(Sod.Murders.Current.PauseHours > 1000);
        }
        finally { murders.Value = kidnaps.Value = false; Play.Release(); }
    }

    [Fact]
    public void TheHelpKeyOpensTheGuideAndNextTurnsItsPage()
    {
        Play.CloseAll();
        Play.Keys("Ctrl+Alt+H");
        Assert.Equal("Welcome to New Life  (1/7)", Play.PopupTitle);
        Play.Answer(1);
        Assert.Equal("Taking over a life  (2/7)", Play.PopupTitle);
        // Answer 1 turned the page; answer 0 closes the guide.
        Play.Answer(0);
        Assert.False(PopupMessageController.Instance.active);
    }
}
