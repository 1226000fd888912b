/*
 * Work on the academic year's exams: the sessions with their papers, new sessions, paper writes,
 * reweighting and class registration.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services.Academics;

/// <summary>
/// Every call takes the school id; SessionsForYearAsync, ClassesForExamAsync, RatioPlanAsync and
/// RegisterToClassesAsync also take a CancellationToken, and the other five calls do not.
/// </summary>
public interface IExamSetupService
{
    Task<IReadOnlyList<ExamSetupSession>> SessionsForYearAsync(long schoolId, long academicYearId, CancellationToken ct = default);

    Task<IReadOnlyCollection<long>> ClassesForExamAsync(long schoolId, long examId, CancellationToken ct = default);

    Task<long> CreateSessionAsync(long schoolId, long academicYearId, Session session);

    Task<ExamCreateResult> CreateExamAsync(long schoolId, long sessionId, Examination exam);

    /// <summary>
    /// Takes no session id, unlike CreateExamAsync, yet gives the same ExamCreateResult.
    /// </summary>
    Task<ExamCreateResult> UpdateExamAsync(long schoolId, Examination exam);

    Task<bool> SetExamActiveAsync(long schoolId, long examId, bool active);

    /// <summary>
    /// The added ratio is a double; EvenSplitAsync returns an int instead of a plan.
    /// </summary>
    Task<ExamRatioPlan> RatioPlanAsync(long schoolId, long sessionId, double addedRatio, CancellationToken ct = default);

    Task<int> EvenSplitAsync(long schoolId, long sessionId);

    Task<ExamRegisterResult> RegisterToClassesAsync(long schoolId, long examId, IReadOnlyCollection<long> classIds, CancellationToken ct = default);
}
