/*
 * Tests drive NewLife inside the running game the way a player would: they press hotkeys, answer
 * popups, move time forward and use world actions through the Play helpers. They then check the
 * log lines written after a Mark, the popup text and the plugin state that Play.Get reads by
 * reflection. The "Game" collection keeps these tests from running in parallel against the one
 * shared world. Each test undoes what it changed in a finally block, such as releasing the life,
 * taking back rings or resetting the marriage and romance slots, so later tests start from a known
 * state.
 */
using SodApi;

namespace NewLife.Tests;

/// <summary>Jobs 1-4, 20, 21, 23 and 24: taking over a life, the panel, working the job, the career, the partner and the
/// proposal, the secrets, life credit.</summary>
[Collection("Game")]
public class LifeTests
{
    [Fact]
    public void TakingOverACitizenGivesTheirLifeWalletAndKeys_ReleasingGivesThemBack()
    {
        // Any popup left over from an earlier test is closed first, so it cannot take the hotkey
        // or the answer below.
        Play.CloseAll();
        Human ada = Sod.World.FindCitizen("Ada Moreau");
        Sod.Player.Teleport(ada.transform.position);
        // The assertions use whoever stands nearest within 3 m rather than Ada, so they still hold
        // if someone else is closer.
        Human who = Sod.World.NearestCitizen(Sod.Player.Position, 3f);
        // The mark is taken before the takeover so that Since(mark) later contains both the
        // takeover line and the release line.
        int money = Sod.Player.Money, mark = Play.Mark();
        // Her partner has met the player (as a neighbour, unless an earlier life has made them known).
        Human bruno = Sod.World.FindCitizen("Bruno Moreau");
        bruno.AddAcquaintance(Sod.Player.Native, 0.5f, Acquaintance.ConnectionType.neighbor, false);
        bruno.FindAcquaintanceExists(Sod.Player.Native, out var withMe);
        // A copy is taken with ToArray, so the check after release compares against the list as it
        // was before the takeover.
        var connections = withMe.connections.ToArray();
        Play.Keys("Ctrl+Alt+T");
        Assert.Contains("Take over " + who.GetCitizenName(), Play.PopupTitle);
        Play.Answer(1);
        Assert.True(Play.Life.IsActive);
        Assert.Equal(who.GetCitizenName(), Play.Life.Name);
        Assert.False(who.gameObject.activeSelf);
        // The takeover adds the citizen's wallet to the player's money, somewhere from 1 to 150.
        Assert.InRange(Sod.Player.Money - money, 1, 150);
        Assert.False(Play.Get<bool>("IsDetective"));
        Assert.Contains("Took over " + who.GetCitizenName(), Play.Since(mark));
        Assert.True(withMe.connections.Contains(Acquaintance.ConnectionType.lover));

        Play.Keys("Ctrl+Alt+R");
        Assert.False(Play.Life.IsActive);
        Assert.True(who.gameObject.activeSelf);
        Assert.True(Play.Get<bool>("IsDetective"));
        Assert.Contains("You are the detective again.", Play.Since(mark));
        Assert.Equal(connections, withMe.connections.ToArray());
        // This removes the acquaintance made above, so the next test starts without that link to
        // the player.
        bruno.acquaintances.Remove(withMe);
    }

    [Fact]
    public void AShiftAtWorkIsPaidAtTheQuittingHour_TheCareerShowsWageAndNextStep()
    {
        Play.TakeOver("Dmitri Okafor");
        try
        {
            var life = Play.Life;
            Play.GoTo(life.Work.Name);
            int money = Sod.Player.Money, mark = Play.Mark();
            // Game time moves one hour per step, for at most 48 hours, until the first pay
            // arrives. The life is read again after each hour so the checks below see its latest
            // state.
            for (int h = 0; h < 48 && life.TotalEarned == 0; h++) { SessionData.Instance.SetGameTime(SessionData.Instance.gameTime + 1f); Game.Frames(3); life = Play.Life; }
            // The 7-22 shift, all of it at work: 15 hours paid at 22:00.
            Assert.Equal((7f, 22f), (life.ShiftStart, life.ShiftEnd));
            // The shift runs from 7 to 22, which is 15 paid hours; with an hourly wage of 12 that
            // gives 180.
            Assert.Equal(15 * life.HourlyWage, life.TotalEarned);
            Assert.Equal(22, Sod.Time.Now.Hour);
            // Job 24: a full shift earns social credit (2 an hour, at most 16, at CreditPercent).
            Assert.Contains("Credit: shift over – 15 of 15 hours at work", Play.Since(mark));
            int percent = Plugin.Instance.Mod.Settings.Get<int>("CreditPercent").Value;
            // Credit is 2 an hour for 15 hours, which is 30 but capped at 16, then scaled by the
            // setting. At 50 percent that is round(8.0) = 8, and at 75 percent it is 12.
            Assert.Equal((int)Math.Round(16 * percent / 100f), life.CreditFromLife);
            // The player's money rises by the pay alone, so the shift's credit does not show up in
            // Money.
            Assert.Equal(money + life.TotalEarned, Sod.Player.Money);

            Play.CloseAll();
            Play.Keys("Ctrl+Alt+J");
            Assert.Contains($"Wage: {life.HourlyWage} Crows an hour", Play.PopupText);
            Play.Answer(0);
        }
        finally { Play.Release(); }
    }

    [Fact]
    public void TheSecretsKeyTellsWhatTheOriginalWasHiding()
    {
        Play.CloseAll();
        int mark = Play.Mark();
        Play.Keys("Ctrl+Alt+K");
        // Before any takeover, the secrets key only reports that no life is being lived.
        Assert.Contains("You are not living anyone's life.", Play.Since(mark));
        Play.TakeOver("Greta Lind");
        try
        {
            // Secrets come out over the hours that follow.
            for (int h = 0; h < 96 && !Play.Life.Secrets.Exists(x => x.Revealed); h++) { SessionData.Instance.SetGameTime(SessionData.Instance.gameTime + 1f); Game.Frames(3); }
            var secret = Play.Life.Secrets.Find(x => x.Revealed);
            Play.CloseAll();
            Play.Keys("Ctrl+Alt+K");
            Assert.Equal("Greta's secrets", Play.PopupTitle);
            // The expected bullet depends on the secret's kind; any kind other than the three
            // named expects the grudge text.
            Assert.Contains(secret.Kind switch { "debt" => "• Debt to", "stash" => "• Money hidden at home", "affair" => "• Affair with", _ => "holds a grudge" }, Play.PopupText);
            Play.Answer(0);
        }
        finally { Play.Release(); }
    }

    [Fact]
    public void TheIdentityPanelKeyOpensAndClosesThePanel()
    {
        Play.TakeOver("Greta Lind");
        try
        {
            bool open = Play.Get<bool>("_panelOpen");
            int mark = Play.Mark();
            Play.Keys("Ctrl+Alt+I");
            // The log reports the panel state after the toggle, which is the opposite of the state
            // read just before.
            Assert.Contains($"Panel key: open={!open}, identity active=True", Play.Since(mark));
        }
        finally { Play.Release(); }
    }

    [Fact]
    public void AGiftForThePartnerCosts25AndCheersThemUp_OncePerDay()
    {
        var them = TakeOverBrunoAndFaceThePartner();
        try
        {
            // Starting from exactly 100 makes the 25-Crow price show as 75.
            Sod.Player.SetMoney(100);
            int mood = Play.Life.PartnerMood;
            Assert.True(Play.Do("partner-gift", them));
            Assert.Equal(75, Sod.Player.Money);
            // The mood gain is capped at 100, so a mood of 90 ends at 100 and not 105.
            Assert.Equal(Math.Min(100, mood + 15), Play.Life.PartnerMood);
            // A second gift on the same day is refused and costs nothing.
            Assert.False(Play.Do("partner-gift", them));
            Assert.Equal(75, Sod.Player.Money);
        }
        finally { Play.Release(); }
    }

    [Theory]
    [InlineData(60, false)]   // below 70 the partner is not ready, and the ring stays
    [InlineData(80, true)]    // from 70 on: engaged, and the ring changes hands
    public void AProposalWithARingIsAcceptedOnlyFromMood70(int mood, bool engaged)
    {
        var them = TakeOverBrunoAndFaceThePartner();
        var ring = Sod.Content.Items.Find("engagement-ring");
        try
        {
            // The partner's mood is written straight into the saved life slot so each case starts
            // at a known value.
            Play.Get<SaveSlot<Life>>("_life").Update(l => { l.PartnerMood = mood; return l; });
            int rings = ring.CountInInventory;
            ring.Give();
            Assert.True(Play.Do("partner-propose", them));
            Assert.Equal(engaged, Play.Get<SaveSlot<MarriageState>>("_marriage").Value.EngagedTo == them.isActor.TryCast<Human>().humanID);
            // An accepted ring leaves the count where it was before the give; a refused one stays,
            // so the count is one higher.
            Assert.Equal(engaged ? rings : rings + 1, ring.CountInInventory);
        }
        finally
        {
            // Cleanup takes every ring back and sets the engagement to -1 whatever the outcome, so
            // other tests find no engagement.
            ring.TakeFromInventory(ring.CountInInventory);
            Play.Get<SaveSlot<MarriageState>>("_marriage").Update(m => { m.EngagedTo = -1; return m; });
            Play.Release();
        }
    }

    [Fact]
    public void TheEngagedPartnerMeetsThePlayerAtNewLifesChurchAndThePriestMarriesThem()
    {
        Play.CloseAll();
        Human leon = Sod.World.FindCitizen("Leon Hale");
        var romance = Play.Get<SaveSlot<RomanceState>>("_romance");
        var marriage = Play.Get<SaveSlot<MarriageState>>("_marriage");
        var ring = Sod.Content.Items.Find("engagement-ring");
        // Leon becomes the player's partner at mood 80 through the romance slot directly, without
        // taking over anyone.
        romance.Update(r => { r.PartnerId = leon.humanID; r.PartnerName = leon.GetCitizenName(); r.PartnerMood = 80; return r; });
        try
        {
            ring.Give();
            Assert.True(Play.Do("partner-propose", leon.interactable));
            // The city's church, in CustomBuildings' sample chapel: "Meet me at the church" sends the partner there.
            NewAddress church = Sod.World.FindAddress("St. Cecilia's Church");
            Assert.Equal("NewLifeChurch", church.addressPreset.name);
            Assert.True(Play.Do("partner-church", leon.interactable));
            // Leon is given up to 6000 frames to walk to the church on his own.
            for (int i = 0; i < 6000 && leon.currentGameLocation != church; i++) Game.Frames(1);
            Assert.Same(church, leon.currentGameLocation);
            Play.GoTo("St. Cecilia's Church");
            // The church's staff are at work there; its priest holds the wedding.
            Assert.True(Play.Talk(church.company.companyRoster[0].employee, "marry-wedding"));
            // The popup text is passed as the failure message, so a refusal shows why.
            Assert.True(Play.Until(() => marriage.Value.MarriedTo == leon.humanID), Play.PopupText);
            Assert.Equal("St. Cecilia's Church", marriage.Value.WeddingPlace);
        }
        finally
        {
            ring.TakeFromInventory(ring.CountInInventory);
            // The marriage and romance fields are reset to -1 and empty strings, and Leon is sent
            // home, so later tests find him single and where he lives.
            marriage.Update(m => { m.EngagedTo = -1; m.MarriedTo = -1; m.MarriedName = ""; m.WeddingPlace = ""; return m; });
            romance.Update(r => { r.PartnerId = -1; r.PartnerName = ""; r.LivesWithYou = false; return r; });
            leon.Teleport(leon.home.GetDestinationNode());
            Play.CloseAll();
        }
    }

    /// <summary>Takes over Bruno Moreau; his partner as the game offers them to interact with.</summary>
    private static Interactable TakeOverBrunoAndFaceThePartner()
    {
        Play.CloseAll();
        Sod.Player.Teleport(Sod.World.FindCitizen("Bruno Moreau").transform.position);
        Play.Keys("Ctrl+Alt+T");
        Play.Answer(1);
        // The partner must exist as a citizen in the world, otherwise the tests that call this
        // helper have nothing to face.
        Human partner = Play.Life.Partner.Native;
        Assert.NotNull(partner);
        return partner.interactable;
    }
}
