using System;
using System.Globalization;

namespace SodApi
{
    // Weekday and month names for the current interface language, read from the
    // game's "ui.interface" strings (keys monday..sunday, jan..dec and the
    // _short month variants). Short day names are the long names cut to the
    // loaded language's shortenedDaysLength when it uses shortened days.
    // Anything missing falls back to English. Numbers (hour, minute, year) stay
    // culture-neutral.
    internal static class TimeText
    {
        private sealed class Table
        {
            public string Language;
            public bool English;
            public string[] Days = new string[7];
            public string[] DaysShort = new string[7];
            public string[] Months = new string[12];
            public string[] MonthsShort = new string[12];
            // Suffixes for 12-hour times and English ordinals.
            public string Am = "AM", Pm = "PM";
            public string St = "st", Nd = "nd", Rd = "rd", Th = "th";
        }

        private static readonly string[] EnDays =
        {
            "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday"
        };
        private static readonly string[] EnMonths =
        {
            "January", "February", "March", "April", "May", "June",
            "July", "August", "September", "October", "November", "December"
        };
        private static readonly string[] DayKeys =
        {
            "monday", "tuesday", "wednesday", "thursday", "friday", "saturday", "sunday"
        };
        private static readonly string[] MonthKeys =
        {
            "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec"
        };
        private static readonly Table Fallback = BuildFallback();
        private static Table _table;
        // Frame on which the language was last checked on the main thread, so the
        // language lookup runs at most once per frame.
        private static int _checkedFrame = -1;

        // English table used before the strings are loaded, off the main thread,
        // or when building a language table fails.
        private static Table BuildFallback()
        {
            Table t = new Table { Language = "English", English = true };
            for (int i = 0; i < 7; i++) { t.Days[i] = EnDays[i]; t.DaysShort[i] = EnDays[i].Substring(0, 3); }
            for (int i = 0; i < 12; i++) { t.Months[i] = EnMonths[i]; t.MonthsShort[i] = EnMonths[i].Substring(0, 3); }
            return t;
        }

        // Forces the next main-thread call to check the current language again.
        internal static void Invalidate()
        {
            _checkedFrame = -1;
        }

        private static Table Current()
        {
            // Off the main thread the table is never built or swapped; callers get whatever was
            // last published, or English.
            if (!MainThreadQueue.IsMain)
            {
                return _table ?? Fallback;
            }
            Table cached = _table;
            // A table is reused without a language lookup only on the frame where the language was
            // last checked.
            if (cached != null && _checkedFrame == KitRunner.Frame) return cached;
            string lang = null;
            try
            {
                // Returning here leaves _checkedFrame untouched, so every later call retries until
                // the text files are loaded.
                if (!Strings.textFilesLoaded) return cached ?? Fallback;
                lang = LocalizedText.CurrentLanguage;
                _checkedFrame = KitRunner.Frame;
                // The same language keeps its table, so Invalidate alone never rebuilds the names;
                // only a language change does.
                if (cached != null && cached.Language == lang) return cached;
                // The comparison ignores case, and this flag alone decides whether ordinal
                // suffixes are added.
                Table t = new Table { Language = lang, English = string.Equals(lang, "English", StringComparison.OrdinalIgnoreCase) };
                int namePrefix = 3;
                bool shortened = true;
                // If the loaded language can't be read, short days are cut to three characters.
                try
                {
                    var inp = Strings.loadedLanguage;
                    if (inp != null)
                    {
                        shortened = inp.useShortenedDays;
                        namePrefix = inp.shortenedDaysLength;
                    }
                }
                catch { }
                for (int i = 0; i < 7; i++)
                {
                    t.Days[i] = Get(DayKeys[i], EnDays[i]);
                    // Only names longer than the prefix are cut: with a prefix of 3, "Monday"
                    // becomes "Mon". A prefix of zero or less keeps full names.
                    t.DaysShort[i] = shortened && namePrefix > 0 && t.Days[i].Length > namePrefix
                        ? t.Days[i].Substring(0, namePrefix) : t.Days[i];
                }
                for (int i = 0; i < 12; i++)
                {
                    t.Months[i] = Get(MonthKeys[i], EnMonths[i]);
                    // Short months come from their own "_short" keys rather than being cut from
                    // the long names.
                    t.MonthsShort[i] = Get(MonthKeys[i] + "_short", EnMonths[i].Substring(0, 3));
                }
                t.Am = Get("am", "AM"); t.Pm = Get("pm", "PM");
                t.St = Get("st", "st"); t.Nd = Get("nd", "nd");
                t.Rd = Get("rd", "rd"); t.Th = Get("th", "th");
                // The table is filled in completely before it is assigned here, so other threads
                // see a whole table.
                _table = t;
                return t;
            }
            catch
            {
                if (lang == null) return cached ?? Fallback;
                Table f = BuildFallback();
                f.Language = lang;
                _table = f;
                return f;
            }
        }

        // Interface strings, with the game's "<Invalid key ...>" stand-in (for a key
        // its current language lacks) falling back to the fallback text.
        private static string Get(string key, string fallback)
        {
            try
            {
                string v = Strings.Get("ui.interface", key, Strings.Casing.asIs, false, true);
                // An empty result, or one starting with "<Invalid", counts as missing.
                return string.IsNullOrEmpty(v) || v.StartsWith("<Invalid", StringComparison.Ordinal)
                    ? fallback : v;
            }
            catch { return fallback; }
        }

        internal static string Weekday(GameWeekday d, bool shortName)
        {
            // Out-of-range weekday values are clamped to Monday or Sunday.
            int i = Math.Clamp((int)d, 0, 6);
            Table t = Current();
            return shortName ? t.DaysShort[i] : t.Days[i];
        }

        internal static string Month(int month, bool shortName)
        {
            // Month is 1-based; 0 gives January and 13 gives December.
            int i = Math.Clamp(month - 1, 0, 11);
            Table t = Current();
            return shortName ? t.MonthsShort[i] : t.Months[i];
        }

        private static string Two(int n) => n.ToString("00", CultureInfo.InvariantCulture);

        private static string Ordinal(Table t, int n)
        {
            string num = n.ToString(CultureInfo.InvariantCulture);
            if (!t.English) return num;
            int m = n % 100;
            // 11 to 13 take "th" in any hundred (11th, 112th), while 21 gives 21st.
            if (m >= 11 && m <= 13) return num + t.Th;
            switch (n % 10)
            {
                case 1: return num + t.St;
                case 2: return num + t.Nd;
                case 3: return num + t.Rd;
                default: return num + t.Th;
            }
        }

        // A single .NET standard format letter, but with the player's names. t is
        // "HH:mm", T is a 12-hour time with the language's AM/PM suffix.
        // Unknown letters fall back to a compact "HH:mm ddd MM/dd/yy".
        internal static string Format(GameDate date, string format)
        {
            TimeCalendar.Split(date.DayIndex, out int year, out int month, out int day, out _);
            int hour = date.Hour, minute = date.Minute;
            string time = Two(hour) + ":" + Two(minute);
            switch (format)
            {
                case "t": return time;
                case "T":
                {
                    Table t = Current();
                    // Hour 0 shows as 12 and 13 as 1, with no space before the suffix: 13:05 gives
                    // "1:05PM".
                    int h12 = hour % 12 == 0 ? 12 : hour % 12;
                    return h12.ToString(CultureInfo.InvariantCulture) + ":" + Two(minute) + (hour < 12 ? t.Am : t.Pm);
                }
                case "d": return Two(month) + "/" + Two(day) + "/" + year.ToString("0000", CultureInfo.InvariantCulture);
                case "D": return LongDate(date, year, month, day);
                case "f": return LongDate(date, year, month, day) + " " + time;
                // Fixed widths and year-first order make text order follow date order for years 0
                // to 9999.
                case "s": return year.ToString("0000", CultureInfo.InvariantCulture) + "-" + Two(month) + "-" + Two(day) + " " + time;
            }
            Table tt = Current();
            // The year keeps two digits: 2024 gives "24" and 5 gives "05".
            return time + " " + tt.DaysShort[(int)date.Weekday] + " " + Two(month) + "/" + Two(day) + "/" + Two(year % 100);
        }

        private static string LongDate(GameDate date, int year, int month, int day)
        {
            Table t = Current();
            return t.Days[(int)date.Weekday] + ", " + t.Months[month - 1] + " " + Ordinal(t, day) + ", " + year.ToString(CultureInfo.InvariantCulture);
        }
    }
}
