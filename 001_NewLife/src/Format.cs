/*
 * Turns fractional hours, workday lists and job preset keys into short strings for the identity
 * card, with the day and job text passed through Lang.T.
 */
using SodApi;

namespace NewLife;

/// <summary>The card's ways of not printing a raw value.</summary>
internal static class Format
{
    /// <summary>24-hour.</summary>
    public static string Hm(float h)
    {
        int hour = (int)h;
        // The fractional part becomes minutes, so 13.25 gives 15 and prints "13:15"; the % 60
        // folds a rounded 60 back to 00.
        int min = (int)Math.Round((h % 1f) * 60f) % 60;
        return $"{hour:00}:{min:00}";
    }

    public static string Days(List<string> days)
    {
        // A missing or empty list falls back to the translated "Mon – Fri".
        if (days == null || days.Count == 0) return Lang.T("Mon – Fri");
        var sb = new System.Text.StringBuilder();
        foreach (string d in days)
        {
            if (string.IsNullOrEmpty(d)) continue;
            if (sb.Length > 0) sb.Append(' ');
            // Each day is cut to three letters and title-cased before translation, so "MONDAY"
            // becomes "Mon".
            string t = d.Length > 3 ? d.Substring(0, 3) : d;
            sb.Append(Lang.T(char.ToUpperInvariant(t[0]) + t.Substring(1).ToLowerInvariant()));
        }
        return sb.ToString();
    }

    /// <summary>"highSchoolTeacher" → "High School Teacher", then translated.</summary>
    public static string Job(string preset)
    {
        if (string.IsNullOrEmpty(preset)) return "";
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < preset.Length; i++)
        {
            char c = preset[i];
            if (c == '_' || c == '-') { sb.Append(' '); continue; }
            // A space goes in only where an uppercase letter follows a non-uppercase one, so a run
            // of capitals such as "CEO" stays one word.
            if (i > 0 && char.IsUpper(c) && !char.IsUpper(preset[i - 1]) && preset[i - 1] != ' ') sb.Append(' ');
            sb.Append(i == 0 ? char.ToUpperInvariant(c) : c);
        }
        return Lang.T(sb.ToString());
    }
}
