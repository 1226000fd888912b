/*
 * Teachers' requests to teach a subject in a class: filing, listing, previewing, deciding,
 * amending and withdrawing them.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services.Academics;

public interface ITeachingRequestService
{
    /// <summary>
    /// One submission carries a list of lines and at most one optional note for all of them.
    /// </summary>
    Task<TeachingRequestSubmission> SubmitAsync(long schoolId, long academicYearId, long employeeId, IReadOnlyList<TeachingRequestLine> lines, string? note = null, CancellationToken ct = default);

    Task<IReadOnlyList<TeachingRequest>> PendingAsync(long schoolId, long academicYearId, CancellationToken ct = default);

    Task<IReadOnlyList<TeachingRequest>> MineAsync(long schoolId, long academicYearId, long employeeId, CancellationToken ct = default);

    Task<TeachingRequestPreview> PreviewAsync(long schoolId, long academicYearId, long requestId, CancellationToken ct = default);

    /// <summary>
    /// Approval takes the student ids to act on and an optional review note; the reviewer id may be
    /// null here and in RejectAsync.
    /// </summary>
    Task<TeachingRequestOutcome> ApproveAsync(long schoolId, long academicYearId, long requestId, long? reviewedBy, IReadOnlyList<long> studentIds, string? reviewNote = null, CancellationToken ct = default);

    /// <summary>
    /// Unlike approval, rejection requires a reason string and takes no academic year.
    /// </summary>
    Task<bool> RejectAsync(long schoolId, long requestId, long? reviewedBy, string reason, CancellationToken ct = default);

    /// <summary>
    /// Subject and total mark may be null, the coefficient may not.
    /// </summary>
    Task<bool> AmendAsync(long schoolId, long requestId, long classId, long? subjectId, int coefficient, int? totalMark, CancellationToken ct = default);

    /// <summary>
    /// Withdrawal names the employee as well as the request.
    /// </summary>
    Task<bool> WithdrawAsync(long schoolId, long requestId, long employeeId, CancellationToken ct = default);
}
