using System.Collections.Generic;
using System.ComponentModel;

namespace ZalsaRen.Windows.Reporting.Documents.Timetables;

/// <summary>One row of the timetable: a sitting, and what happens in it on each day.</summary>
public sealed class TimetableSlot
{
    /// <summary>The sitting's name, P1 or Lunch.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>When it starts.</summary>
    [DisplayName("Starts")]
    public string StartTime { get; set; } = string.Empty;

    /// <summary>When it ends.</summary>
    [DisplayName("Ends")]
    public string EndTime { get; set; } = string.Empty;

    /// <summary>When it runs, in full, for a line that needs the whole of it.</summary>
    [DisplayName("Time")]
    public string TimeRange =>
        string.IsNullOrWhiteSpace(StartTime) && string.IsNullOrWhiteSpace(EndTime)
            ? string.Empty
            : StartTime + " – " + EndTime;

    /// <summary>Whether the sitting is a break rather than time in the classroom.</summary>
    [DisplayName("Is a break")]
    public bool IsBreak { get; set; }

    /// <summary>What happens in it, one cell per day, in the document's day order.</summary>
    public List<TimetableCell> Cells { get; set; } = new();
}

/// <summary>What is happening in one sitting on one day.</summary>
public sealed class TimetableCell
{
    /// <summary>The lesson's code, or the one a two-up cell shares between its two entries.</summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>The subject, for a teacher's timetable.</summary>
    public string Subject { get; set; } = string.Empty;

    /// <summary>The teacher, for a class's or a subject's timetable.</summary>
    public string Teacher { get; set; } = string.Empty;

    /// <summary>Where the lesson is.</summary>
    public string Room { get; set; } = string.Empty;

    /// <summary>
    /// The classes in the room, for a teacher's timetable — one teacher over two or
    /// three together is one cell, not two.
    /// </summary>
    public List<string> Classes { get; set; } = new();

    /// <summary>How many lessons are in the cell; more than one is a clash to look for.</summary>
    [DisplayName("Lessons")]
    public int LessonCount { get; set; }

    /// <summary>Whether nothing is on in it.</summary>
    [DisplayName("Is empty")]
    public bool IsEmpty => LessonCount == 0;

    /// <summary>Whether there are two of them, which on one timetable is a mistake.</summary>
    [DisplayName("Is a clash")]
    public bool IsClash => LessonCount > 1;
}
