/*
 * A teacher's request to teach a subject in a class for a year: either an existing subject or a
 * proposed new one. Status is one of the TeachingRequestStatus values; the reviewer's decision is
 * stamped on the row. The names at the end are read from joined tables.
 */
namespace ZalsaRen.Library.Models;

public class TeachingRequest
{
    public long Id { get; set; }

    public long SchoolId { get; set; }

    public long AcademicYearId { get; set; }

    public long EmployeeId { get; set; }

    public long ClassId { get; set; }

    public long? SubjectId { get; set; }

    public string? ProposedTitle { get; set; }

    public string? ProposedCode { get; set; }

    public long? ProposedCategoryId { get; set; }

    public int Coefficient { get; set; }

    public int? TotalMark { get; set; }

    public string Status { get; set; } = TeachingRequestStatus.Approved;

    public string? Note { get; set; }

    public string? ReviewNote { get; set; }

    public DateTime RequestedAt { get; set; }

    public long? ReviewedBy { get; set; }

    public DateTime? ReviewedAt { get; set; }

    public long? SubjectRegistrationId { get; set; }

    public int EnrolledCount { get; set; }

    // Joined names, filled by Dapper; no public setter, so a sync payload leaves them out.
    public string? TeacherName { get; private set; }

    public string? ClassName { get; private set; }

    public string? SubjectTitle { get; private set; }

    public string? SubjectCode { get; private set; }

    /// <summary>The existing subject's title, or the proposed one.</summary>
    public string DisplayTitle => string.IsNullOrWhiteSpace(SubjectTitle) ? ProposedTitle ?? string.Empty : SubjectTitle;
}
