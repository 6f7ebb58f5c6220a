using SodApi;

namespace NewLife.Tests;

/// <summary>The rules the jobs rest on: prices, shifts, wages.</summary>
[Collection("Game")]
public class RuleTests
{
    [Theory]
    [InlineData(4000, 130, 5200)]   // the game's price scaled by the setting
    [InlineData(4000, 30, 1500)]    // raised to the floor
    [InlineData(9000, 100, 6000)]   // held at the ceiling
    [InlineData(4025, 100, 4000)]   // steps of 50
    [InlineData(0, 100, 3000)]      // no game price: 3000
    public void OfficePricesFollowTheGamePriceClampedInStepsOf50(int land, int percent, int expected)
    {
        var a = Sod.World.FindAddress("Lucky Mart");
        int keptLand = a.normalizedLandValue, keptPercent = Plugin._officePricePercent;
        try
        {
            a.normalizedLandValue = land;
            Plugin._officePricePercent = percent;
            Assert.Equal(expected, Play.Call<int>("UnitPrice", a));
        }
        finally { a.normalizedLandValue = keptLand; Plugin._officePricePercent = keptPercent; }
    }

    [Theory]
    [InlineData(9f, 17f, "", GameWeekday.Monday, 9, true)]          // Monday, first hour of a day shift
    [InlineData(9f, 17f, "", GameWeekday.Monday, 17, false)]        // the quitting hour is not worked
    [InlineData(9f, 17f, "", GameWeekday.Saturday, 10, false)]        // no work days set: Saturday is off
    [InlineData(9f, 17f, "Saturday", GameWeekday.Saturday, 10, true)] // unless the job works Saturdays
    [InlineData(22f, 6f, "Monday", GameWeekday.Tuesday, 2, true)]    // 02:00 Tuesday belongs to Monday's night shift
    [InlineData(22f, 6f, "Monday", GameWeekday.Monday, 2, false)]   // 02:00 Monday belongs to Sunday's
    public void ShiftHoursFollowTheShiftAndTheWorkDays(float start, float end, string days, GameWeekday weekday, int hour, bool expected)
    {
        var life = new Life { Own = true, JobTitle = "Clerk", ShiftStart = start, ShiftEnd = end, Work = (AddressRef)Sod.World.FindAddress("Lucky Mart") };
        if (days.Length > 0) life.WorkDays.Add(days);
        var slot = Play.Get<SaveSlot<Life>>("_life");
        var kept = slot.Value;
        try
        {
            slot.Value = life;
            var now = Sod.Time.Now;
            long day = now.DayIndex + (((int)weekday - (int)now.Weekday) % 7 + 7) % 7;
            var when = GameDate.FromAbsoluteMinute(day * 1440 + hour * 60);
            Assert.Equal(expected, Play.Call<bool>("IsShiftHour", when));
        }
        finally { slot.Value = kept; }
    }

    [Theory]
    [InlineData(40f, 20)]      // thousands a year, at 2000 hours a year
    [InlineData(45f, 22)]      // 22.5 rounds half to even
    [InlineData(1f, 1)]        // never below 1 an hour
    [InlineData(300f, 125)]    // at most 250,000 a year
    [InlineData(50000f, 25)]   // a figure of 1000 or more is a whole year already
    [InlineData(0f, 15)]       // no salary: the Wage setting
    public void TheTakeOverOfferShowsTheWageTheSalaryGives(float salary, int wage)
    {
        Play.CloseAll();
        Human dmitri = Sod.World.FindCitizen("Dmitri Okafor");
        float kept = dmitri.job.salary;
        try
        {
            dmitri.job.salary = salary;
            Sod.Player.Teleport(dmitri.transform.position);
            Play.Keys("Ctrl+Alt+T");
            Assert.Contains($"Wage: {wage} Crows per hour at work", Play.PopupText);
            Play.Answer(0);
        }
        finally { dmitri.job.salary = kept; }
    }

    [Theory]
    [InlineData(0, "Keeping pets is off in the settings (MaxPets).")]
    [InlineData(-1, "You can't keep more pets")]
    public void TheShelterRefusesPetsBeyondMaxPetsWithoutCharging(int max, string refusal)
    {
        var setting = Plugin.Instance.Mod.Settings.Get<int>("MaxPets");
        var pets = Play.Get<SaveSlot<PetList>>("_pets");
        int kept = setting.Value;
        var cat = new PetState { Id = "test-cat", Kind = "cat", Name = "Test" };
        try
        {
            // -1: as many pets as MaxPets allows are kept already.
            if (max < 0) pets.Update(x => { x.Pets.Add(cat); return x; });
            setting.Value = max < 0 ? Play.Get<int>("OwnedCount") : max;
            Play.CloseAll();
            Sod.Player.SetMoney(500);
            // F on a cat at the shelter: the refusal shows on the animal's prompt.
            Play.PressAt(Play.ShelterCat(), UnityEngine.KeyCode.F);
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshProUGUI>(), t => t.text.Contains(refusal));
            Assert.Equal(500, Sod.Player.Money);
        }
        finally { setting.Value = kept; pets.Update(x => { x.Pets.Remove(cat); return x; }); }
    }

    [Theory]
    [InlineData(10, 100, 0, 0, 10)]     // as earned at 100 %
    [InlineData(10, 50, 0, 0, 5)]       // scaled by CreditPercent
    [InlineData(1, 30, 0, 0, 1)]        // a gain never rounds away
    [InlineData(5, 100, 20, 18, 2)]     // the daily cap limits gains
    [InlineData(-10, 100, 20, 20, -10)] // losses go through the cap
    [InlineData(10, 0, 0, 0, 0)]        // 0 % is off
    public void LifeCreditIsScaledAndCappedPerDay(int amount, int percent, int cap, int today, int given)
    {
        var settings = Plugin.Instance.Mod.Settings;
        var slot = Play.Get<SaveSlot<Life>>("_life");
        var kept = (slot.Value, settings.Get<int>("CreditPercent").Value, settings.Get<int>("CreditCap").Value);
        try
        {
            settings.Get<int>("CreditPercent").Value = percent;
            settings.Get<int>("CreditCap").Value = cap;
            slot.Value = new Life { Own = true, Name = "Test", CreditToday = today };
            Play.Call("GiveCredit", amount, "test");
            Assert.Equal(given, Play.Life.CreditFromLife);
        }
        finally { slot.Value = kept.Item1; settings.Get<int>("CreditPercent").Value = kept.Item2; settings.Get<int>("CreditCap").Value = kept.Item3; }
    }
}
