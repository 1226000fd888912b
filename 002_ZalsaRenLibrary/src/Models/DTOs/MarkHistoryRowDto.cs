/*
 * One row of the marks audit trail, with the student, subject, class, exam and changing user's
 * names flattened in.
 */
namespace ZalsaRen.Library.Models.DTOs;

/// <summary>
/// Both marks are nullable, so a row can record a change with no mark value on either side; of the
/// two statuses, only OldStatus is nullable.
/// </summary>
public class MarkHistoryRowDto
{
    public long EnrollmentId { get; set; }

    public long StudentId { get; set; }

    public string StudentCode { get; set; } = string.Empty;

    public string StudentName { get; set; } = string.Empty;

    public string SubjectCode { get; set; } = string.Empty;

    public string SubjectTitle { get; set; } = string.Empty;

    public string ClassName { get; set; } = string.Empty;

    public string ExamName { get; set; } = string.Empty;

    public double? OldMark { get; set; }

    public double? NewMark { get; set; }

    public string? OldStatus { get; set; }

    public string NewStatus { get; set; } = string.Empty;

    /// <summary>
    /// ChangedBy may be null while ChangedByName defaults to an empty string, so a change with no
    /// user id still reads as a name, not null.
    /// </summary>
    public long? ChangedBy { get; set; }

    public string ChangedByName { get; set; } = string.Empty;

    public DateTime ChangedAt { get; set; }

    public string Source { get; set; } = string.Empty;

    public string? BatchId { get; set; }
}
