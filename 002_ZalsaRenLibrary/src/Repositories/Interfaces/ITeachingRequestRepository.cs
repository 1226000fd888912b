/*
 * Teachers' teaching requests and their review. SubmitAsync is the only call without a school id,
 * so the school must travel in the request itself. The other calls read pending or per-employee
 * requests for a year, check for a duplicate proposal, or change a request by deciding,
 * withdrawing or amending it.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces;

public interface ITeachingRequestRepository
{
    Task<long> SubmitAsync(TeachingRequest request);
    /// <summary>
    /// May return null, so callers check before deciding or amending.
    /// </summary>
    Task<TeachingRequest?> GetByIdAsync(long schoolId, long id);
    Task<IReadOnlyList<TeachingRequest>> GetPendingAsync(long schoolId, long academicYearId);
    Task<IReadOnlyList<TeachingRequest>> GetForEmployeeAsync(long schoolId, long academicYearId, long employeeId);

    /// <summary>
    /// Whether this teacher already proposed this title for this class in this
    /// academic year.
    /// </summary>
    Task<bool> HasProposalAsync(long schoolId, long academicYearId, long employeeId,
        long classId, string proposedTitle);

    /// <summary>
    /// Approve/reject. Sets the new status, links the resulting
    /// subject registration (if any), and records the review.
    /// </summary>
    Task<bool> DecideAsync(long schoolId, long id, string status, long? reviewedBy,
        string? reviewNote, long? subjectRegistrationId = null, int enrolledCount = 0);

    /// <summary>
    /// Withdraw a request on behalf of <paramref name="employeeId"/>.
    /// </summary>
    Task<bool> WithdrawAsync(long schoolId, long id, long employeeId);

    /// <summary>
    /// Amend a proposal's class, optional subject link, coefficient and
    /// total mark.
    /// </summary>
    Task<bool> AmendAsync(long schoolId, long id, long classId, long? subjectId,
        int coefficient, int? totalMark);
}
