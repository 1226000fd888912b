/*
 * Lists, for one teacher and session, each class, subject and assessment with its expected,
 * entered and missing mark counts. Both totals are computed from the lines on each read.
 */
using System.ComponentModel;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Letters;

/// <summary>A teacher's printable list of marks they have not yet entered.</summary>
public sealed class MarkReminderDocument : ISchoolDocument
{
    public SchoolIdentity School { get; set; } = new();
    [DisplayName("Teacher")]
    public string TeacherName { get; set; } = string.Empty;
    [DisplayName("Session")]
    public string SessionName { get; set; } = string.Empty;
    [DisplayName("Academic year")]
    public string AcademicYear { get; set; } = string.Empty;
    /// <summary>
    /// The deadline is not nullable, so if it is never set it holds DateTime's default value.
    /// </summary>
    [DisplayName("Deadline")]
    public DateTime Deadline { get; set; }
    [DisplayName("Place of issue")]
    public string? PlaceOfIssue { get; set; }

    public List<MarkReminderLine> Lines { get; set; } = [];

    /// <summary>
    /// Sums the stored Missing values and does not check them against Expected minus Entered.
    /// </summary>
    [DisplayName("Marks still missing")]
    public int TotalMissing => Lines.Sum(l => l.Missing);
    /// <summary>
    /// Counts lines, so one subject listed for two classes or two assessments counts twice.
    /// </summary>
    [DisplayName("Subjects affected")]
    public int SubjectCount => Lines.Count;
}

public sealed class MarkReminderLine
{
    [DisplayName("Class")]
    public string ClassName { get; set; } = string.Empty;
    [DisplayName("Subject")]
    public string SubjectTitle { get; set; } = string.Empty;
    [DisplayName("Assessment")]
    public string ExamName { get; set; } = string.Empty;
    public int Expected { get; set; }
    public int Entered { get; set; }
    public int Missing { get; set; }
}
