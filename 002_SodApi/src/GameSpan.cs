/*
 * Holds a signed length of game time as a whole count of minutes. The factory methods turn
 * fractional hours, days or weeks into minutes through TimeCalendar.RoundMinutes. Arithmetic
 * operators saturate at the long limits instead of wrapping. Equality, ordering and hashing all
 * use the minute count alone. ToRealSeconds reads the live game-time scale, and ToString renders
 * the count as an optional day part plus hours and minutes.
 */
using System;
using System.Text.Json.Serialization;

namespace SodApi
{
    /// <summary>
    /// A length of game time: a whole number of game minutes, the unit every game date is
    /// stored as. The difference between two <see cref="GameDate"/>s. A plain readonly struct
    /// (the minute count is the whole value, so two spans are equal exactly when their counts
    /// are equal).
    /// </summary>
    [JsonConverter(typeof(GameSpanJsonConverter))]
    public readonly struct GameSpan : IEquatable<GameSpan>, IComparable<GameSpan>, IComparable
    {
        /// <summary>
        /// Signed and not clamped: a span may be negative, unlike a date's minute count.
        /// </summary>
        private readonly long _min;

        private GameSpan(long minutes) { _min = minutes; }

        public static GameSpan Zero => default;
        public static GameSpan OneMinute => new GameSpan(1);
        public static GameSpan OneHour => new GameSpan(60);
        public static GameSpan OneDay => new GameSpan(1440);
        public static GameSpan OneWeek => new GameSpan(10080);

        public static GameSpan FromMinutes(long minutes) => new GameSpan(minutes);
        /// <summary>
        /// Rounds to the nearest minute with ties away from zero, so 1.5 hours is 90 minutes and
        /// 0.0125 hours (0.75 minutes) becomes 1. NaN gives zero.
        /// </summary>
        public static GameSpan FromHours(double hours) => new GameSpan(TimeCalendar.RoundMinutes(hours * 60d));
        public static GameSpan FromDays(double days) => new GameSpan(TimeCalendar.RoundMinutes(days * 1440d));
        public static GameSpan FromWeeks(double weeks) => new GameSpan(TimeCalendar.RoundMinutes(weeks * 7d * 1440d));
        public static GameSpan Days(double days) => FromDays(days);
        public static GameSpan Weeks(double weeks) => FromWeeks(weeks);

        /// <summary>Game minutes in this span.</summary>
        public long TotalMinutes => _min;
        public double TotalHours => _min / 60d;
        public double TotalDays => _min / 1440d;
        public long WholeDays => _min / 1440;
        /// <summary>
        /// The parts of a negative span are negative too: -90 minutes gives Hours -1 and Minutes
        /// -30.
        /// </summary>
        public int Hours => (int)((_min / 60) % 24);
        public int Minutes => (int)(_min % 60);

        public bool IsZero => _min == 0;
        public bool IsNegative => _min < 0;
        /// <summary>
        /// long.MinValue has no positive counterpart, so its length is reported as long.MaxValue.
        /// </summary>
        public GameSpan Duration() => new GameSpan(_min == long.MinValue ? long.MaxValue : Math.Abs(_min));

        /// <summary>The real time this game span takes at the current game-time scale, in seconds.</summary>
        public double ToRealSeconds() => _min == 0 ? 0 : _min * Sod.Time.RealSecondsPerGameMinute;

        // -------- arithmetic (saturating; no float rounding drift) ----------
        public static GameSpan operator +(GameSpan a, GameSpan b) => new GameSpan(SatAdd(a._min, b._min));
        /// <summary>
        /// Subtraction negates through Neg and then adds through SatAdd, so it saturates like
        /// addition.
        /// </summary>
        public static GameSpan operator -(GameSpan a, GameSpan b) => new GameSpan(SatAdd(a._min, Neg(b._min)));
        public static GameSpan operator -(GameSpan a) => new GameSpan(Neg(a._min));
        public static GameSpan operator *(GameSpan a, long n) => new GameSpan(SatMul(a._min, n));
        public static GameSpan operator *(long n, GameSpan a) => new GameSpan(SatMul(a._min, n));
        /// <summary>
        /// Dividing by zero gives a zero span instead of throwing. A divisor of -1 goes through Neg
        /// because long.MinValue / -1 overflows.
        /// </summary>
        public static GameSpan operator /(GameSpan a, long n) => new GameSpan(n == 0 ? 0 : n == -1 ? Neg(a._min) : a._min / n);
        public static long operator /(GameSpan a, GameSpan b) => b._min == 0 ? 0 : b._min == -1 ? Neg(a._min) : a._min / b._min;

        private static long Neg(long v) => v == long.MinValue ? long.MaxValue : -v;
        private static long SatAdd(long a, long b)
        {
            var r = a + b;
            // Overflow is the only case where the result's sign differs from both operands. For
            // example, long.MaxValue + 1 wraps negative, so the result is pinned to the limit on
            // b's side.
            if (((a ^ r) & (b ^ r)) < 0) return b >= 0 ? long.MaxValue : long.MinValue;
            return r;
        }
        private static long SatMul(long a, long n)
        {
            // On overflow, the saturation sign follows the operands' signs: mixed signs go to
            // long.MinValue, and otherwise to long.MaxValue.
            try { return checked(a * n); }
            catch (OverflowException) { return (a < 0) != (n < 0) ? long.MinValue : long.MaxValue; }
        }

        // -------- comparison / equality -----------------------------------
        public static bool operator ==(GameSpan a, GameSpan b) => a._min == b._min;
        public static bool operator !=(GameSpan a, GameSpan b) => a._min != b._min;
        public static bool operator <(GameSpan a, GameSpan b) => a._min < b._min;
        public static bool operator >(GameSpan a, GameSpan b) => a._min > b._min;
        public static bool operator <=(GameSpan a, GameSpan b) => a._min <= b._min;
        public static bool operator >=(GameSpan a, GameSpan b) => a._min >= b._min;
        public bool Equals(GameSpan other) => _min == other._min;
        public override bool Equals(object obj) => obj is GameSpan s && s._min == _min;
        public override int GetHashCode() => _min.GetHashCode();
        public int CompareTo(GameSpan other) => _min.CompareTo(other._min);
        public int CompareTo(object obj) => obj is GameSpan s ? _min.CompareTo(s._min) : 1;

        public override string ToString()
        {
            var total = _min;
            var neg = "";
            // long.MinValue cannot be negated, so it is printed as long.MaxValue with a minus
            // sign.
            if (total < 0) { neg = "-"; total = total == long.MinValue ? long.MaxValue : -total; }
            var d = total / 1440;
            var rem = total % 1440;
            var hm = (rem / 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture) + ":" + (rem % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
            // The day part appears only for a span of at least one day: 1530 minutes prints "1d
            // 01:30", and -90 prints "-01:30".
            return d > 0 ? neg + d.ToString(System.Globalization.CultureInfo.InvariantCulture) + "d " + hm : neg + hm;
        }
    }
}
