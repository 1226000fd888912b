using ZalsaRen.Library.Models.DTOs.ReportCard;

namespace ZalsaRen.Library.Services.ReportCard;

/// <summary>
/// Report-card read operations. Each screen gets its own DTO
/// shaped to what it shows, and the service does the joins/grouping in one query rather than
/// N+1 round trips.
/// </summary>
public interface IReportCardService
{
    /// <summary>
    /// Everything the class report-card screen needs, computed and ranked:
    /// one query loads marks + grade bands + students, then ranking per preset:
    /// unrounded mean with <see cref="decimal"/> in place of SQLite's floating point,
    /// the class mean over the same subjects, competition ranking (joint places),
    /// grades per the class's own subject band, and the matched comment's remark/condition.
    /// Every count comes from the chair's settings (<see cref="ClassReportCardResult.TotalScore"/>,
    /// <see cref="ClassReportCardResult.ExamsPerTerm"/>). <paramref name="ct"/> is checked
    /// between subjects so navigating away stops the work.
    /// </summary>
    Task<ClassReportCardResult> GetClassReportCardAsync(
        long schoolId,
        long academicYearId,
        long classId,
        string lang,
        CancellationToken ct = default);

    /// <summary>
    /// The session picker the option page draws: one entry per accessible
    /// class-and-session in the given year with its pupil count — alphabetical,
    /// "All sessions" first with the total. Language per C2.
    /// <paramref name="ct"/> is checked between passes, like the report card's own query,
    /// so leaving the page stops the work.
    /// </summary>
    Task<IReadOnlyList<SessionPickerItem>> GetSessionPickerItemsAsync(
        long schoolId,
        long academicYearId,
        string allSessionsLabel,
        CancellationToken ct = default);

    /// <summary>
    /// The complete report cards for printing: the class evaluation an option run would
    /// compute, restricted to a student and/or session (both null = whole class) and joined
    /// to everything the footers read — settings, grade bands, class periods, signatory
    /// texts resolved from the teacher's class teachings, and the audit line. Every text is
    /// pre-resolved here, because the PDF writer sits in the Library and takes none of the
    /// language services. An empty list when the selection matches nothing.
    /// <paramref name="ct"/> has the same meaning as on <see cref="GetClassReportCardAsync"/>.
    /// </summary>
    Task<IReadOnlyList<ReportCardPrintData>> GetReportCardPrintDataAsync(
        long schoolId,
        long academicYearId,
        long classId,
        long? studentId,
        long? sessionId,
        string lang,
        CancellationToken ct = default);
}
