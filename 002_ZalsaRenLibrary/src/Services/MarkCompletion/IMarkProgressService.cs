/*
 * The mark-progress report narrowed to a viewer's teaching scope, and the chasing of teachers who
 * still owe marks.
 */
using ZalsaRen.Library.Services.Academics;

namespace ZalsaRen.Library.Services.MarkCompletion;

public interface IMarkProgressService
{
    Task<MarkProgressView> GetProgressAsync(long schoolId, long academicYearId, long sessionId, TeachingScope scope, long? examId = null, CancellationToken ct = default);

    Task<MarkChaseResult> ChaseAsync(long schoolId, long academicYearId, IReadOnlyCollection<MarkChaseRequest> requests, CancellationToken ct = default);
}
