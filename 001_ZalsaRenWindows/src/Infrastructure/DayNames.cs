/*
 * Turns day numbers 1 to 7, Monday first, into full or short names through the localizer, falling
 * back to English words. It also expands a bit mask of working days into day numbers. Four
 * parallel arrays hold the resource keys and English fallbacks in the same order. Every lookup
 * goes through Index, so any number outside 1 to 7 lands on Sunday's slot.
 */
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Infrastructure;

/// <summary>
/// The seven days of the week, numbered 1-7, Monday first.
///
/// Numbered rather than held as a <c>DayOfWeek</c>, because the week here
/// starts on Monday, where <c>DayOfWeek</c> starts on Sunday.
/// </summary>
public static class DayNames
{
    // Day 1 is a Monday.
    private static readonly string[] Keys =
    {
        "Common_Day_Monday",
        "Common_Day_Tuesday",
        "Common_Day_Wednesday",
        "Common_Day_Thursday",
        "Common_Day_Friday",
        "Common_Day_Saturday",
        "Common_Day_Sunday"
    };

    /// <summary>
    /// Must stay in the same order as Keys and the two English arrays, since one index serves all
    /// four.
    /// </summary>
    private static readonly string[] ShortKeys =
    {
        "Common_DayShort_Monday",
        "Common_DayShort_Tuesday",
        "Common_DayShort_Wednesday",
        "Common_DayShort_Thursday",
        "Common_DayShort_Friday",
        "Common_DayShort_Saturday",
        "Common_DayShort_Sunday"
    };

    private static readonly string[] English =
    {
        "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday"
    };

    private static readonly string[] EnglishShort =
    {
        "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"
    };

    /// <summary>
    /// The key for a day's full name.
    /// </summary>
    public static string KeyFor(int day)
    {
        // Example: KeyFor(3) is Keys[2], the Wednesday key, while KeyFor(0) and KeyFor(9) both
        // give the Sunday key.
        return Keys[Index(day)];
    }

    /// <summary>
    /// The key for a day's name cut short for cramped places.
    /// </summary>
    public static string ShortKeyFor(int day)
    {
        return ShortKeys[Index(day)];
    }

    public static string EnglishFor(int day)
    {
        return English[Index(day)];
    }

    public static string EnglishShortFor(int day)
    {
        return EnglishShort[Index(day)];
    }

    /// <summary>
    /// A day's name in the current language.
    ///
    /// The fallback is the English name rather than an empty string, because
    /// an untranslated row still has to say something.
    /// </summary>
    public static string For(int day, ILocalizationService localization)
        => localization.Translate(KeyFor(day), EnglishFor(day));

    /// <summary>
    /// A day's name cut short for cramped places - Mon rather than Monday, so
    /// seven of them fit where seven full names would not.
    /// </summary>
    public static string Abbreviated(int day, ILocalizationService localization)
        => localization.Translate(ShortKeyFor(day), EnglishShortFor(day));

    /// <summary>
    /// The seven days in the order this week runs - Monday first - in the
    /// current language.
    ///
    /// Keyed back to the day number by position, so no translation's name can
    /// ever come to stand for a different day.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> MondayFirst(ILocalizationService localization)
    {
        var days = new string[7];
        // Each name is stored at position day - 1, so index 0 always holds Monday whatever the
        // translation says.
        for (var day = 1; day <= 7; day++)
        {
            days[day - 1] = For(day, localization);
        }

        return days;
    }

    /// <summary>
    /// The days a bit mask stands for, in the order they run.
    ///
    /// Bit 1 is Monday ... bit 7 is Sunday, the same as the day number, so
    /// <c>(mask &amp; (1 &lt;&lt; (day - 1))) != 0</c> is the whole of it.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<int> ExpandWorkdays(int mask)
    {
        // Example: mask 65 has bits 0 and 6 set and gives [1, 7], Monday and Sunday. Bits above
        // the seventh are ignored, and a mask of 0 gives an empty list.
        var days = new System.Collections.Generic.List<int>();
        for (var day = 1; day <= 7; day++)
        {
            if ((mask & (1 << (day - 1))) != 0)
            {
                days.Add(day);
            }
        }

        return days;
    }

    /// <summary>
    /// Zero, negatives and numbers above seven all map to index 6, so lookups never throw, and an
    /// invalid day reads as Sunday.
    /// </summary>
    private static int Index(int day)
        => day is < 1 or > 7 ? 6 : day - 1;
}
