using System;

namespace SodApi
{
    /// <summary>
    /// The game's calendar: day, month and year maths on absolute game minutes. Reads the calendar
    /// constants off the live GameplayControls (<see cref="Refresh"/>) and keeps the published
    /// defaults if that read fails or returns values outside their sane range.
    ///
    /// gameTime is in game hours; a gameTime value is converted to whole minutes by flooring.
    /// </summary>
    internal static class TimeCalendar
    {
        // Calendar constants, overwritten by Refresh with the game's own values. Defaults: epoch
        // year 1979, dayZero 6 (Sunday), leap cycle 1 (leap years 1981, 1985, 1989 ...).
        internal static int EpochYear = 1979, DayZero = 6, Leap0 = 1;
        /// <summary>
        /// Common-year month lengths; MonthLength adds February's leap day.
        /// </summary>
        private static readonly int[] Dim = { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };

        /// <summary>
        /// Set once GameplayControls has been read, whether or not its values were taken. After
        /// that, Refresh returns at once.
        /// </summary>
        private static bool _refreshed;

        /// <summary>The latest absolute minute that is still a real date: 9999-12-31 23:59. Cached until the epoch changes.</summary>
        internal static long MaxMinute
        {
            get
            {
                if (_maxMinute < 0)
                    _maxMinute = DayIndexOf(MaxYear, 12, 31) * 1440L + 1440L - 1L;
                return _maxMinute;
            }
        }
        /// <summary>
        /// -1 means not yet computed. Refresh resets it when the epoch changes.
        /// </summary>
        private static long _maxMinute = -1;

        internal const int MinutesPerDay = 1440, MaxYear = 9999;
        /// <summary>
        /// 3*365 + 366. Any four consecutive years hold exactly one leap year, since the cycle is
        /// mod 4.
        /// </summary>
        private const int DaysPer4Years = 1461;

        /// <summary>
        /// Mod keeps the phase at 0..3 even for years before the epoch. With Leap0 1, 1981 gives
        /// 1+2 = 3 (leap) and 1985 gives 7 mod 4 = 3.
        /// </summary>
        internal static int LeapCycleOf(int year)
            => (int)TimeCalendar.Mod((long)Leap0 + (year - EpochYear), 4);
        internal static bool IsLeap(int year) => LeapCycleOf(year) == 3;
        internal static int YearLength(int year) => IsLeap(year) ? 366 : 365;
        /// <summary>
        /// month must be 1..12; callers check it before this indexes Dim.
        /// </summary>
        internal static int MonthLength(int year, int month)
            => Dim[month - 1] + (month == 2 && IsLeap(year) ? 1 : 0);

        internal static GameWeekday WeekdayOf(long dayIndex)
            => (GameWeekday)(byte)TimeCalendar.Mod(DayZero + dayIndex, 7);

        /// <summary>Clamps a minute into 0..MaxMinute.</summary>
        internal static long ClampMinute(long m) => m < 0 ? 0 : (m > MaxMinute ? MaxMinute : m);

        /// <summary>
        /// Overflow shows as a result whose sign differs from both operands. Positive overflow
        /// gives long.MaxValue, which GameDate then clamps to MaxMinute. Negative overflow gives 0,
        /// the epoch.
        /// </summary>
        internal static long SafeAdd(long a, long b)
        {
            var r = a + b;
            if (((a ^ r) & (b ^ r)) < 0) return b >= 0 ? long.MaxValue : 0;
            return r;
        }

        /// <summary>Value to the nearest whole number (ties away from zero), saturating. NaN is 0.</summary>
        internal static long RoundMinutes(double minutes)
        {
            if (double.IsNaN(minutes)) return 0;
            var r = Math.Round(minutes, MidpointRounding.AwayFromZero);
            // 9.223372036854776e18 is 2^63, the first double beyond long's range, so casting it
            // would be out of range. Infinities saturate here too.
            if (r >= 9.223372036854776e18) return long.MaxValue;
            if (r <= -9.223372036854776e18) return long.MinValue;
            return (long)r;
        }

        internal static long FloorDiv(long a, long b)
        {
            var q = a / b;
            // / truncates toward zero, so step down once when the signs differ: -1 / 12 gives 0,
            // corrected to -1.
            if (a % b != 0 && (a < 0) != (b < 0)) q--;
            return q;
        }
        internal static long Mod(long a, long b)
        {
            // For a positive b the result is 0..b-1: Mod(-1, 7) is 6.
            var m = a % b;
            return m < 0 ? m + b : m;
        }

        /// <summary>Whole-day index to calendar date: the first day of the epoch year is day 0. Negative indices clamp to day 0.</summary>
        internal static void Split(long dayIndex, out int year, out int month, out int day, out int dayOfYear)
        {
            if (dayIndex < 0) dayIndex = 0;
            // Whole four-year blocks from the epoch are 1461 days each, whatever the leap phase.
            var q = dayIndex / DaysPer4Years;
            var rem = (int)(dayIndex - q * DaysPer4Years);
            var y = EpochYear + (int)(q * 4);
            // At most three years are stepped; the fourth year of a block takes whatever remains,
            // which is always shorter than that year.
            for (var i = 0; i < 3; i++)
            {
                var len = YearLength(y);
                if (rem < len) break;
                rem -= len;
                y++;
            }
            // Taken before the month loop uses up rem. It is 1-based, 1..366.
            dayOfYear = rem + 1;
            // The loop stops at 12, so December takes whatever is left.
            for (month = 1; month < 12; month++)
            {
                var ml = MonthLength(y, month);
                if (rem < ml) break;
                rem -= ml;
            }
            year = y;
            day = rem + 1;
        }

        internal static long DayIndexOf(int year, int month, int day)
        {
            var y = year - EpochYear;
            // Years before the epoch give day 0, matching Split's clamp of negative indices.
            if (y < 0) return 0;
            // With the defaults, 1981-02-29 is 0 blocks, plus 365 + 365 for 1979 and 1980, plus 31
            // for January, plus 28: day 789, as in the self-test table.
            long d = y / 4 * (long)DaysPer4Years;
            for (var yy = EpochYear + y / 4 * 4; yy < year; yy++) d += YearLength(yy);
            for (var m = 1; m < month; m++) d += MonthLength(year, m);
            // The day is not checked against the month length here; TryCompose does that.
            return d + day - 1;
        }

        internal static bool TryCompose(int year, int month, int day, int hour, int minute,
            out long absMinute, out string error)
        {
            absMinute = 0; error = null;
            // Only the first failing field is reported. Month is checked before MonthLength so the
            // table index stays in range.
            if (year < EpochYear || year > MaxYear) error = "year";
            else if (month is < 1 or > 12) error = "month";
            else if (day < 1 || day > MonthLength(year, month)) error = "day";
            else if (hour is < 0 or > 23) error = "hour";
            else if (minute is < 0 or > 59) error = "minute";
            if (error != null) return false;
            absMinute = DayIndexOf(year, month, day) * 1440L + hour * 60 + minute;
            return true;
        }

        /// <summary>Game minutes for a gameTime value, floored to the whole minute.</summary>
        internal static long AbsMinuteOf(float gameTime)
        {
            // !(x > 0) also catches NaN, for which every comparison is false.
            if (!(gameTime > 0)) return 0; // NaN and non-positive are the epoch
            double g2 = gameTime;
            var day = (long)Math.Floor(g2 / 24d);
            // 33f gives day 1 and rem 9, so 09:00 at minute 1980. 17521.25f gives day 730, rem
            // 1.25, which is 01:15.
            var rem = (float)(g2 - 24d * day);
            // the float remainder can round up to a whole day: carry it
            if (rem >= 24f) { day++; rem = (float)(g2 - 24d * day); }
            if (rem < 0f) rem = 0f;
            var h = (int)Math.Floor(rem);
            // These clamps keep hour at 0..23 and minute at 0..59 when float rounding pushes rem
            // to an edge.
            if (h > 23) h = 23;
            var m = (int)Math.Floor((rem - h) * 60f);
            if (m < 0) m = 0; else if (m > 59) m = 59;
            return day * 1440L + h * 60 + m;
        }

        /// <summary>The game-time value for a minute value: searched upward from minutes / 60 until AbsMinuteOf reaches the minute.</summary>
        internal static float GameTimeOf(long absMinute)
        {
            // 0 maps back to minute 0 through AbsMinuteOf, so every non-positive minute yields the
            // epoch.
            if (absMinute <= 0) return 0;
            var g2 = absMinute / 60.0;
            var g = (float)g2;
            // minutes / 60 as a float can floor into the previous minute, so step up one float
            // value at a time, at most 64 steps.
            for (var i = 0; i < 64 && AbsMinuteOf(g) < absMinute; i++) g = MathF.BitIncrement(g);
            var h2 = (float)(g2 + 0.0001);
            // A value 0.0001 hours (0.36 game seconds) higher is taken when it still maps to the
            // same minute. The result then lies inside the minute rather than at its lower edge.
            if (h2 > g && AbsMinuteOf(h2) == absMinute) g = h2;
            return g;
        }

        // -- read the constants off the game at load --

        /// <summary>Overwrite the defaults with the game's own calendar constants, once they are available.</summary>
        internal static void Refresh()
        {
            if (_refreshed) return;
            // A throw before _refreshed is set leaves it false, so a later call reads again.
            try
            {
                var gc = GameplayControls.Instance;
                // This returns before _refreshed is set, so a call after the game has loaded still
                // reads the constants.
                if (gc == null) return; // not loaded yet: keep defaults
                var epoch = gc.publicYearZero + gc.startingYear;
                var dz = gc.dayZero;
                var lz = gc.yearZeroLeapYearCycle;
                // Set before validation, so invalid constants are neither re-read nor re-logged on
                // every call.
                _refreshed = true; // values are final; only log on mismatch
                // These ranges match the mod 7 weekday and mod 4 leap cycle the maths above
                // assumes.
                if (epoch is < 1 or > 5000 || dz is < 0 or > 6 || lz is < 0 or > 3)
                {
                    Kit.Log?.LogWarning($"Time: game calendar constants look invalid (epoch year {epoch}, dayZero {dz}, leap cycle {lz}); keeping the 42.03a values (epoch year 1979, dayZero 6 = Sunday, leap cycle 1).");
                    return;
                }
                if (epoch != EpochYear || dz != DayZero || lz != Leap0)
                {
                    Kit.Log?.LogWarning($"Time: game calendar differs from 42.03a (epoch {epoch}, dayZero {dz}, leap {lz}); using the game's values.");
                    // This changes the calendar date of every stored minute count, including ones
                    // already serialized.
                    EpochYear = epoch; DayZero = dz; Leap0 = lz;
                    _maxMinute = -1; // the latest real-date minute moves with the epoch: recompute on next read
                }
            }
            catch (Exception e) { Kit.Log?.LogWarning("Time: could not read calendar constants: " + Guard.Unwrap(e).Message); }
        }

        /// <summary>Plain self-test of the calendar against values worked out by hand. Returns false (with the first break in <paramref name="failure"/>) if anything is off.</summary>
        internal static bool SelfTest(out string failure)
        {
            failure = null;
            // The expected rows are worked out for the default constants: epoch 1979, dayZero 6,
            // leap cycle 1.
            var checks = new (float gt, int y, int m, int d, GameWeekday wd, int h, int min)[]
            {
                (0f,        1979, 1, 1, GameWeekday.Sunday,    0, 0),
                (23.99f,    1979, 1, 1, GameWeekday.Sunday,   23, 59),
                (24f,       1979, 1, 2, GameWeekday.Monday,    0, 0),
                (33f,       1979, 1, 2, GameWeekday.Monday,    9, 0),
                (31*24f,    1979, 2, 1, GameWeekday.Wednesday, 0, 0),
                (365*24f,   1980, 1, 1, GameWeekday.Monday,    0, 0),
                (730*24f,   1981, 1, 1, GameWeekday.Tuesday,   0, 0),
                (789*24f,   1981, 2, 29, GameWeekday.Friday,   0, 0),    // February 29 in a leap year
                (790*24f,   1981, 3, 1,  GameWeekday.Saturday, 0, 0),
                (1096*24f,  1982, 1, 1, GameWeekday.Thursday,  0, 0),
                (17521.25f, 1981, 1, 1, GameWeekday.Tuesday,   1, 15),
            };
            // Each row is checked three ways: float to fields, fields composed back to the same
            // minute, and the ToGameTime round trip.
            foreach (var (gt, y, m, d, wd, h, mi) in checks)
            {
                var date = GameDate.FromGameTime(gt);
                if (date.Year != y || date.Month != m || date.Day != d || date.Weekday != wd || date.Hour != h || date.Minute != mi)
                {
                    failure = $"gameTime {gt}: got {date:s} {date.Weekday}, expected {y:D4}-{m:D2}-{d:D2} {h:D2}:{mi:D2} {wd}"; return false;
                }
                if (new GameDate(y, m, d, h, mi) != date)
                { failure = $"compose {y}-{m}-{d} {h}:{mi} gave minute {new GameDate(y, m, d, h, mi).AbsoluteMinute}, parse gave {date.AbsoluteMinute}"; return false; }
                if (GameDate.FromGameTime(date.ToGameTime()) != date)
                { failure = $"ToGameTime round trip failed for {date:s}"; return false; }
            }
            // Day/month/year agreement over a span of days, both directions.
            for (long d = 0; d < 40000; d += 7)
            {
                // Every seventh day up to 40000 (about 109 years) must map to a date and back to
                // the same index.
                Split(d, out var y, out var m, out var dd, out _);
                if (DayIndexOf(y, m, dd) != d) { failure = $"day {d} -> {y}-{m}-{dd} -> {DayIndexOf(y, m, dd)}"; return false; }
            }
            // Leap-year rule (1981, 1985, 1989 leap with the default leap0; 1980, 1984 common).
            if (IsLeap(1980) || !IsLeap(1981) || !IsLeap(1985) || IsLeap(1984)) { failure = "leap years"; return false; }
            if (LeapCycleOf(1979) != 1 || LeapCycleOf(1980) != 2 || LeapCycleOf(1981) != 3 || LeapCycleOf(1982) != 0) { failure = "leap cycle"; return false; }
            // This covers AddMonths landing on February 29 in a leap year, the 28th otherwise, and
            // Next landing a full week later on the same weekday.
            if (new GameDate(1981, 1, 31, 8, 30).AddMonths(1) != new GameDate(1981, 2, 29, 8, 30)) { failure = "AddMonths into a leap February"; return false; }
            if (new GameDate(1982, 1, 31, 0, 0).AddMonths(1) != new GameDate(1982, 2, 28, 0, 0)) { failure = "AddMonths clamp"; return false; }
            if (new GameDate(1979, 1, 2, 9, 0).Next(GameWeekday.Monday, 9, 0) != new GameDate(1979, 1, 9, 9, 0)) { failure = "Next(weekday)"; return false; }
            // The game-time conversion must round-trip a later date too.
            if (GameDate.FromGameTime(new GameDate(2003, 7, 14, 17, 43).ToGameTime()) != new GameDate(2003, 7, 14, 17, 43)) { failure = "ToGameTime round trip in 2003"; return false; }
            try
            {
                var jd = new GameDate(2003, 7, 14, 17, 43);
                // This goes through the attribute-registered converter, so it checks Write and
                // Read together.
                var rt = System.Text.Json.JsonSerializer.Deserialize<GameDate>(System.Text.Json.JsonSerializer.Serialize(jd));
                if (rt != jd) { failure = "JSON round trip"; return false; }
            }
            catch (Exception e) { failure = "JSON: " + e.Message; return false; }
            // Ties the "s" format to the layout TryParse accepts.
            if (!GameDate.TryParse(new GameDate(2003, 7, 14, 17, 43).ToString("s"), out var back) || back != new GameDate(2003, 7, 14, 17, 43)) { failure = "TryParse(\"s\")"; return false; }
            return true;
        }
    }
}
