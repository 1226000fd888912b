/*
 * Two plain data shapes used in building transcripts: an academic year that can be chosen, and one
 * student's enrolment in a class for a given year. Text fields default to empty rather than null.
 */
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Services.Transcript;

public sealed class TranscriptYearOption
{
    public long Id { get; set; }
    public string AcademicYear { get; set; } = string.Empty;
    public string YearStart { get; set; } = string.Empty;
    public bool IsCurrent { get; set; }
}

public sealed class TranscriptEnrolment
{
    /// <summary>
    /// Carries the student's id, so enrolments of several students can be held in one list.
    /// </summary>
    public long StudentId { get; set; }
    public long AcademicYearId { get; set; }
    public string AcademicYear { get; set; } = string.Empty;
    public string YearStart { get; set; } = string.Empty;
    public long ClassId { get; set; }
    public string ClassName { get; set; } = string.Empty;
    public string ClassCode { get; set; } = string.Empty;
}
