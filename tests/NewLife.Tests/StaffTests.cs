using SodApi;

namespace NewLife.Tests;

/// <summary>Job 10: agency staff, hired from the applicants and paid at midnight.</summary>
[Collection("Game")]
public class StaffTests
{
    [Fact]
    public void AHiredApplicantIsPaidAtMidnight_ThreeUnpaidDaysAndTheyQuit() => Play.WithOffice(() =>
    {
        // The agency window's Staff tab, "Hire new staff…": the applicants, then one of them, then Hire.
        Play.Keys("Ctrl+Alt+C");
        var window = Play.Get<OverlayCanvas>("_agencyWindow").GameObject!;
        SharedTests.Hands.Click(window, "Staff");
        SharedTests.Hands.Click(window, "Hire new staff…");
        Assert.True(Play.Until(() => PopupMessageController.Instance.active));
        Assert.Equal("Hire new staff", Play.PopupTitle);
        Play.Answer(1);
        Assert.True(Play.Until(() => PopupMessageController.Instance.active, 5));
        int mark = Play.Mark();
        Play.Answer(1);
        var hired = System.Text.RegularExpressions.Regex.Match(Play.Since(mark), @"Hiring: hired (.+) \((\d+)/day\)");
        Assert.True(hired.Success, Play.Since(mark));
        int wage = int.Parse(hired.Groups[2].Value);
        Play.CloseAll();

        Sod.Player.SetMoney(1000);
        NextMidnight();
        Assert.Equal(1000 - wage, Sod.Player.Money);
        Assert.Contains($"Wages paid: {wage} Crows for 1 staff.", Play.Since(mark));

        Sod.Player.SetMoney(0);
        NextMidnight();
        NextMidnight();
        Assert.Contains(" Your staff are unhappy.", Play.Since(mark));
        mark = Play.Mark();
        NextMidnight();
        Assert.Contains($"You couldn't pay the wages ({wage} Crows). {hired.Groups[1].Value} quit.", Play.Since(mark));
        Assert.DoesNotContain(Play.Office.Staff, s => s.Status == "staff");
    });

    private static void NextMidnight()
    {
        var sd = SessionData.Instance;
        sd.SetGameTime((float)Math.Floor(sd.gameTime / 24f + 1) * 24f + 0.1f);
        Game.Frames(10);   // SOD API hands a jump on a few hours a frame
        Play.CloseAll();
    }

    [Fact]
    public void AJoblessCitizenTalkedToIsAskedAboutWork_AndShownAsAnApplicant() => Play.WithOffice(() =>
    {
        // The player walks up to Leon, who has no job, talks to him and picks NewLife's hiring option.
        Assert.True(Play.Talk(Sod.World.FindCitizen("Leon Hale"), "hire-talk"));
        Assert.True(Play.Until(() => PopupMessageController.Instance.active, 10));
        Assert.Equal("Leon Hale", Play.PopupTitle);
    });
}
