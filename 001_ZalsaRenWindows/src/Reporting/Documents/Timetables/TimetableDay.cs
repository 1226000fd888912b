using System;
using System.ComponentModel;

namespace ZalsaRen.Windows.Reporting.Documents.Timetables;

/// <summary>A teaching day in a timetable — a column of the grid.</summary>
public sealed class TimetableDay
{
    /// <summary>The day of the week, 1 for the first teaching day.</summary>
    [DisplayName("Day of week")]
    public int DayOfWeek { get; set; }

    /// <summary>
    /// A date in that week, for the header to name the day from — a week that
    /// starts on a Monday, so the day's own name works.
    /// </summary>
    public DateTime Date => new DateTime(2024, 1, 1).AddDays(Math.Clamp(DayOfWeek, 1, 7) - 1);
}
