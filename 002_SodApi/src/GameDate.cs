using System;
using System.Globalization;
using System.Text.Json.Serialization;

namespace SodApi
{
    /// <summary>
    /// A moment on the in-game calendar, held as whole game minutes since the calendar's epoch
    /// (day 0, 00:00). Two dates are the same moment exactly when their minute counts are equal.
    ///
    /// Ordinal maths (<c>+</c>/<c>-</c>, comparisons) is plain integer arithmetic. Calendar maths
    /// (<see cref="AddMonths"/>, <see cref="AddYears"/>, <see cref="Year"/>, <see cref="Weekday"/>)
    /// reads the game's calendar constants.
    ///
    /// JSON: written as the bare minute count; the converter also reads a numeric string or
    /// <c>"yyyy-MM-dd"</c> / <c>"yyyy-MM-dd HH:mm"</c>.
    /// </summary>
    [JsonConverter(typeof(GameDateJsonConverter))]
    public readonly struct GameDate : IEquatable<GameDate>, IComparable<GameDate>, IComparable, IFormattable
    {
        /// <summary>
        /// Every constructor keeps this within 0..MaxMinute, so default is the epoch and the % and
        /// / reads below never see a negative count.
        /// </summary>
        private readonly long _min; // absolute game minutes since the calendar epoch

        // clamped into the calendar's range
        private GameDate(long absoluteMinute) { _min = TimeCalendar.ClampMinute(absoluteMinute); }

        /// <summary>A calendar date. Hour 0 is the start of that day. Throws for an impossible one.</summary>
        public GameDate(int year, int month, int day, int hour = 0, int minute = 0)
        {
            // TryCompose writes _min straight through the out parameter. It succeeds only for
            // years EpochYear..MaxYear, so no clamp is needed. bad names the first field that
            // failed and is also the exception's parameter name.
            if (!TimeCalendar.TryCompose(year, month, day, hour, minute, out _min, out var bad))
                throw new ArgumentOutOfRangeException(bad, $"{year:D4}-{month:D2}-{day:D2} {hour:D2}:{minute:D2} is not a valid game date: {bad}.");
        }

        /// <summary>The start of the calendar: the first day of the epoch year, 00:00.</summary>
        public static GameDate Epoch => default;

        /// <summary>The smallest date the calendar can hold. Same as <see cref="Epoch"/>.</summary>
        public static GameDate MinValue => default;

        /// <summary>The largest date the calendar can hold: 9999-12-31 23:59.</summary>
        public static GameDate MaxValue => new GameDate(TimeCalendar.MaxMinute);

        /// <summary>The current game date. Same as <c>Sod.Time.Now</c>.</summary>
        public static GameDate Now => Sod.Time.Now;

        // -------- the raw number and the day it falls on -------------------

        /// <summary>Game minutes since the calendar epoch.</summary>
        public long AbsoluteMinute => _min;

        /// <summary>Whole game days since the calendar epoch (minute / 1440).</summary>
        public long DayIndex => _min / 1440L;

        /// <summary>Game hours since the calendar epoch, as a double.</summary>
        public double TotalHours => _min / 60d;

        // -------- calendar reading (the game's own) ------------------------

        public int Year => Split().year;
        /// <summary>1-12.</summary>
        public int Month => Split().month;
        public int Day => Split().day;
        /// <summary>1-366.</summary>
        public int DayOfYear => Split().doy;
        /// <summary>
        /// Weekday is (DayZero + DayIndex) mod 7. With the default DayZero 6, day 0 gives 6, the
        /// Sunday of the self-test table, and day 1 wraps to 0, its Monday.
        /// </summary>
        public GameWeekday Weekday => TimeCalendar.WeekdayOf(DayIndex);
        /// <summary>0-23.</summary>
        public int Hour => (int)((_min % 1440L) / 60L);
        /// <summary>0-59.</summary>
        public int Minute => (int)(_min % 60L);
        /// <summary>Minutes past midnight, 0-1439.</summary>
        public int MinuteOfDay => (int)(_min % 1440L);
        /// <summary>The time of day as a span since midnight. <c>Date + TimeOfDay == this</c>.</summary>
        public GameSpan TimeOfDay => GameSpan.FromMinutes(MinuteOfDay);
        /// <summary>The same day at midnight.</summary>
        public GameDate Date => new GameDate(_min - _min % 1440L);
        public bool IsLeapYear => TimeCalendar.IsLeap(Year);
        /// <summary>Length of the month this date falls in (28-31).</summary>
        public int DaysInMonth
        {
            get
            {
                Split(out var y, out var m, out _, out _);
                return TimeCalendar.MonthLength(y, m);
            }
        }
        /// <summary>The month's name.</summary>
        public string MonthName => TimeText.Month(Month, false);
        public string ShortMonthName => TimeText.Month(Month, true);
        public string WeekdayName => TimeText.Weekday(Weekday, false);
        public string ShortWeekdayName => TimeText.Weekday(Weekday, true);

        // -------- from / to the game's own float clock ---------------------

        /// <summary>The date at an absolute game minute, clamped into the calendar's range.</summary>
        public static GameDate FromAbsoluteMinute(long minute) => new GameDate(minute);

        /// <summary>The moment a game-time value denotes (fractional game hours), floored to the whole minute.</summary>
        public static GameDate FromGameTime(float gameTime) => new GameDate(TimeCalendar.AbsMinuteOf(gameTime));

        /// <summary>The lowest game-time value that denotes this exact minute.</summary>
        public float ToGameTime() => TimeCalendar.GameTimeOf(_min);

        // -------- construction ---------------------------------------------

        public static bool TryCreate(int year, int month, int day, int hour, int minute, out GameDate date)
        {
            // On failure date is default, which is a real moment (the epoch), so callers must test
            // the return value rather than the date.
            bool ok = TimeCalendar.TryCompose(year, month, day, hour, minute, out long m, out _);
            date = ok ? new GameDate(m) : default;
            return ok;
        }

        /// <summary>True for the calendar's leap years (1981, 1985 ... with the default constants).</summary>
        public static bool IsLeap(int year) => TimeCalendar.IsLeap(year);

        /// <summary>
        /// An out-of-range month gives 0 here instead of indexing past the month table. The year is
        /// not range-checked; any int gets an answer from the leap cycle.
        /// </summary>
        public static int DaysIn(int year, int month) => month is < 1 or > 12 ? 0 : TimeCalendar.MonthLength(year, month);

        // -------- arithmetic -----------------------------------------------

        /// <summary>Add game minutes. Saturates at the calendar's limits instead of overflowing.</summary>
        public GameDate AddMinutes(long minutes) => new GameDate(TimeCalendar.SafeAdd(_min, minutes));
        /// <summary>A fractional number of game hours, rounded to the nearest whole minute.</summary>
        public GameDate AddHours(double hours) => AddMinutes(TimeCalendar.RoundMinutes(hours * 60d));
        /// <summary>A fractional number of game days, rounded to the nearest whole minute.</summary>
        public GameDate AddDays(double days) => AddMinutes(TimeCalendar.RoundMinutes(days * 1440d));
        /// <summary>A fractional number of game weeks, rounded to the nearest whole minute.</summary>
        public GameDate AddWeeks(double weeks) => AddMinutes(TimeCalendar.RoundMinutes(weeks * 7d * 1440d));
        public GameDate Add(GameSpan span) => AddMinutes(span.TotalMinutes);

        /// <summary>Add calendar months (negative to go back). Reads the month lengths off the game's calendar. Day and time of day are kept; the day is clamped into the month it lands in. Clamps at the calendar's ends.</summary>
        public GameDate AddMonths(int months)
        {
            if (months == 0) return this;
            Split(out var y, out var m, out var d, out _);
            // Months counted from year 0, in long so a large months value cannot overflow. For
            // example 1981-01 plus 1 gives 1981*12 + 0 + 1 = 23773, which is year 1981, month 2.
            long total = (long)y * 12 + (m - 1) + months;
            // FloorDiv and Mod rather than / and %, so a negative total still yields a month of
            // 1..12.
            long ty = TimeCalendar.FloorDiv(total, 12);
            var tm = (int)TimeCalendar.Mod(total, 12) + 1;
            // Landing before the epoch gives the epoch itself, not the same day of month in the
            // first year.
            if (total < 0 || ty < TimeCalendar.EpochYear) return default;
            if (ty > TimeCalendar.MaxYear) return MaxValue;
            // The day is clamped to the target month: 1982-01-31 plus one month is 1982-02-28, but
            // 1981-01-31 gives 1981-02-29.
            var td = Math.Min(d, TimeCalendar.MonthLength((int)ty, tm));
            // The time of day is added back unchanged after the day is rebuilt.
            return new GameDate(TimeCalendar.DayIndexOf((int)ty, tm, td) * 1440L + MinuteOfDay);
        }

        /// <summary>Add years (negative to go back). As <see cref="AddMonths"/>: February 29 into a non-leap year lands on February 28, February 29 into a leap year lands on February 29.</summary>
        public GameDate AddYears(int years) => AddMonths((int)Math.Clamp((long)years * 12, int.MinValue, int.MaxValue));

        /// <summary>The same day at another time of day.</summary>
        public GameDate WithTime(int hour, int minute = 0)
        {
            // Both parts are validated first, so the result always stays on the same day.
            if (hour is < 0 or > 23) throw new ArgumentOutOfRangeException(nameof(hour));
            if (minute is < 0 or > 59) throw new ArgumentOutOfRangeException(nameof(minute));
            return new GameDate(_min - MinuteOfDay + hour * 60 + minute);
        }

        /// <summary>The next occurrence of <paramref name="hour"/>:<paramref name="minute"/> strictly after this moment: the same day if it has not passed, otherwise the next day.</summary>
        public GameDate Next(int hour, int minute = 0)
        {
            var d = WithTime(hour, minute);
            // Strictly after: at exactly hour:minute the answer is the following day, not this
            // moment.
            return d > this ? d : d.AddMinutes(1440);
        }
        /// <summary>The next occurrence of <paramref name="weekday"/> at <paramref name="hour"/>:<paramref name="minute"/> strictly after this moment.</summary>
        public GameDate Next(GameWeekday weekday, int hour = 0, int minute = 0)
        {
            var d = WithTime(hour, minute);
            // Days forward (0..6) from today's weekday to the target. The +7 keeps the value
            // non-negative before %.
            var back = ((byte)weekday - (byte)Weekday + 7) % 7;
            d = d.AddMinutes(back * 1440L);
            // On the target weekday at or past the time, it moves a full week. From Monday
            // 1979-01-02 09:00, Next(Monday, 9) gives 1979-01-09 09:00.
            return d > this ? d : d.AddMinutes(10080);
        }

        public static GameDate operator +(GameDate d, GameSpan s) => d.AddMinutes(s.TotalMinutes);
        public static GameDate operator -(GameDate d, GameSpan s) => d.AddMinutes(-s.TotalMinutes);
        /// <summary>
        /// The span is not clamped and is negative when a is earlier than b.
        /// </summary>
        public static GameSpan operator -(GameDate a, GameDate b) => GameSpan.FromMinutes(a._min - b._min);
        public static bool operator ==(GameDate a, GameDate b) => a._min == b._min;
        public static bool operator !=(GameDate a, GameDate b) => a._min != b._min;
        public static bool operator <(GameDate a, GameDate b) => a._min < b._min;
        public static bool operator >(GameDate a, GameDate b) => a._min > b._min;
        public static bool operator <=(GameDate a, GameDate b) => a._min <= b._min;
        public static bool operator >=(GameDate a, GameDate b) => a._min >= b._min;

        /// <summary>Calendar split reading the current constants (one read for the whole call).</summary>
        private (int year, int month, int day, int doy) Split()
        {
            // The fourth out value is the day of year.
            TimeCalendar.Split(DayIndex, out var y, out var m, out var d, out var w);
            return (y, m, d, w);
        }
        private void Split(out int year, out int month, out int day, out int dayOfYear) => TimeCalendar.Split(DayIndex, out year, out month, out day, out dayOfYear);

        public bool Equals(GameDate other) => _min == other._min;
        public override bool Equals(object obj) => obj is GameDate o && o._min == _min;
        public override int GetHashCode() => _min.GetHashCode();
        public int CompareTo(GameDate other) => _min.CompareTo(other._min);
        /// <summary>
        /// null and non-GameDate objects compare as smaller than every date.
        /// </summary>
        public int CompareTo(object obj) => obj is GameDate o ? _min.CompareTo(o._min) : 1;
        public override string ToString() => TimeText.Format(this, null);
        public string ToString(string format) => TimeText.Format(this, format);
        /// <summary>
        /// formatProvider is not passed on; formatting always goes through TimeText.
        /// </summary>
        public string ToString(string format, IFormatProvider formatProvider) => TimeText.Format(this, format);

        // -------- parsing --------------------------------------------------

        /// <summary>
        /// Parses "yyyy-MM-dd" or "yyyy-MM-dd HH:mm" (a 'T' is accepted in place of the space). Dates outside the calendar's range fail.
        /// </summary>
        public static bool TryParse(string text, out GameDate date)
        {
            date = default;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var s = text.Trim();
            // The layout is fixed by position: a four-digit year, then dashes at index 4 and 7.
            if (s.Length < 10 || s[4] != '-' || s[7] != '-') return false;
            // NumberStyles.None accepts digits only, so signs, spaces and separators inside a
            // field fail.
            if (!int.TryParse(s.AsSpan(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out var y)) return false;
            if (!int.TryParse(s.AsSpan(5, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var m)) return false;
            if (!int.TryParse(s.AsSpan(8, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var d)) return false;
            int h = 0, min = 0;
            // Anything longer than the date must be exactly 16 characters, with ' ' or 'T' at
            // index 10 and ':' at 13.
            if (s.Length > 10)
            {
                // "yyyy-MM-dd HH:mm" / "yyyy-MM-ddTHH:mm"
                if (s.Length != 16 || (s[10] != ' ' && s[10] != 'T') || s[13] != ':') return false;
                if (!int.TryParse(s.AsSpan(11, 2), NumberStyles.None, CultureInfo.InvariantCulture, out h)) return false;
                if (!int.TryParse(s.AsSpan(14, 2), NumberStyles.None, CultureInfo.InvariantCulture, out min)) return false;
            }
            // Range checks such as year at least the epoch, month 1..12 and February 29 only in
            // leap years are left to TryCreate.
            return TryCreate(y, m, d, h, min, out date);
        }

        /// <summary>Runs the calendar self-test. Returns false (and logs why) if it fails.</summary>
        public static bool SelfTest()
        {
            var ok = TimeCalendar.SelfTest(out var failure);
            // With no logger, failure is still reported through the false return, only without a
            // message.
            if (!ok) Kit.Log?.LogError("GameDate self-test failed: " + failure);
            return ok;
        }
    }

    /// <summary>
    /// Writes a GameDate as its absolute game minute. Reads a number, a numeric string, or "yyyy-MM-dd[ HH:mm]"; anything else throws.
    /// </summary>
    public sealed class GameDateJsonConverter : System.Text.Json.Serialization.JsonConverter<GameDate>
    {
        public override GameDate Read(ref System.Text.Json.Utf8JsonReader reader,
            Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
        {
            // Number tokens that do not fit a long, such as 1.5, fall through to the exception.
            if (reader.TokenType == System.Text.Json.JsonTokenType.Number
                && reader.TryGetInt64(out var n)) return GameDate.FromAbsoluteMinute(n);
            if (reader.TokenType == System.Text.Json.JsonTokenType.String)
            {
                var s = reader.GetString();
                // A numeric string is tried before the date layout. Out-of-range counts are
                // clamped, not rejected.
                if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var m))
                    return GameDate.FromAbsoluteMinute(m);
                if (GameDate.TryParse(s, out var d)) return d;
            }
            throw new System.Text.Json.JsonException("Expected a GameDate: minutes since the game epoch, or \"yyyy-MM-dd HH:mm\".");
        }
        /// <summary>
        /// Only the minute count is written, and it is relative to the epoch. If Refresh moves
        /// EpochYear, the same stored number reads back as a different calendar date.
        /// </summary>
        public override void Write(System.Text.Json.Utf8JsonWriter writer, GameDate value,
            System.Text.Json.JsonSerializerOptions options) => writer.WriteNumberValue(value.AbsoluteMinute);
    }
}
