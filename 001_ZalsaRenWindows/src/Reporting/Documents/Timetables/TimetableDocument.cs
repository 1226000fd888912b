using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Timetables;

/// <summary>
/// A school's timetable: a table of periods down one side and a column of lessons
/// across it for every sitting in the grid, with any break shown alongside them.
/// </summary>
/// <remarks>
/// A teacher's timetable is the same shape — every sitting on their timetable —
/// and is the same document when <see cref="TeacherName"/> is set.
/// <para>
/// The grid is sitting by sitting rather than period by period: the board's own
/// structure is the timetable, and a lesson that runs over a break or straddles an
/// odd interval belongs to no period number but is still somewhere.
/// </para>
/// </remarks>
public sealed class TimetableDocument : ISchoolDocument
{
    /// <summary>The school.</summary>
    public SchoolIdentity School { get; set; } = new();

    /// <summary>What it is of — the school's timetable, or one class's.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>The academic year the timetable belongs to.</summary>
    [DisplayName("Academic year")]
    public string AcademicYear { get; set; } = string.Empty;

    /// <summary>The timetable's name — the whole school is often one of several kept.</summary>
    [DisplayName("Timetable")]
    public string TimetableName { get; set; } = string.Empty;

    /// <summary>The teacher whose timetable this is, empty for the school's.</summary>
    [DisplayName("Teacher")]
    public string TeacherName { get; set; } = string.Empty;

    /// <summary>Whether this is a teacher's timetable rather than the school's.</summary>
    [DisplayName("Is a teacher's timetable")]
    public bool IsTeacher => !string.IsNullOrWhiteSpace(TeacherName);

    /// <summary>The teaching days, in week order, as columns of the grid.</summary>
    public List<TimetableDay> Days { get; set; } = new();

    /// <summary>One timetable is one sheet, which the repeater can read as this list.</summary>
    public List<TimetableDocument> Sheet => new() { this };

    /// <summary>The sittings in the timetable, which the repeater can read as one list.</summary>
    public List<TimetableSlot> Slots { get; set; } = new();

    /// <summary>How many lessons the timetable has across the week.</summary>
    [DisplayName("Lessons a week")]
    public int LessonCount => Slots.Sum(s => s.Cells.Sum(c => c.LessonCount));

    /// <summary>How many cells hold more than one lesson.</summary>
    [DisplayName("Clashes")]
    public int ClashCount => Slots.Sum(s => s.Cells.Count(c => c.IsClash));

    /// <summary>Whether there are any, so the band can be skipped when there are none.</summary>
    [DisplayName("Has clashes")]
    public bool HasClashes => ClashCount > 0;

    /// <summary>How many classes the timetable covers.</summary>
    [DisplayName("Classes")]
    public int ClassCount => Slots
        .SelectMany(s => s.Cells)
        .SelectMany(c => c.Classes)
        .Where(c => c.Length > 0)
        .Distinct(StringComparer.CurrentCultureIgnoreCase)
        .Count();
}
