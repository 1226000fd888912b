/*
 * The mark-entry progress reads for one school, year and session: completion rows, scope totals,
 * teacher assignments and suspicious marks.
 */
using ZalsaRen.Library.Models.DTOs.MarkCompletion;

namespace ZalsaRen.Library.Services.MarkCompletion;

public interface IMarkCompletionService
{
    Task<IReadOnlyList<MarkCompletionRow>> GetCompletionAsync(long schoolId, long academicYearId, long sessionId, long? examId = null, CancellationToken ct = default);

    Task<MarkReportScope> GetScopeAsync(long schoolId, long academicYearId, long sessionId, long? examId = null, CancellationToken ct = default);

    Task<IReadOnlyList<MarkCompletionTeacher>> GetTeachersAsync(long schoolId, long academicYearId, CancellationToken ct = default);

    Task<IReadOnlyList<SuspiciousMarkRow>> GetSuspiciousMarksAsync(long schoolId, long academicYearId, long sessionId, long? examId = null, CancellationToken ct = default);
}
