/*
 * Per-student subject exemptions within one school, year and class. ExemptAsync and RestoreAsync
 * toggle one student for one subject. SetForSubjectAsync takes the whole exempt set for a subject
 * in one call and returns an int. setBy is optional, and each method accepts a cancellation token.
 */
using ZalsaRen.Library.Models.Academics;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Contract for per-student subject exemptions
    /// </summary>
    public interface ISubjectExemptionRepository
    {
        Task<IReadOnlyList<SubjectExemption>> GetForSubjectAsync(long schoolId, long academicYearId, long classId, long subjectId, CancellationToken ct = default);
        Task<IReadOnlyList<SubjectExemption>> GetForClassAsync(long schoolId, long academicYearId, long classId, CancellationToken ct = default);
        Task<long> ExemptAsync(long schoolId, long academicYearId, long classId, long subjectId, long studentId, string? reason, long? setBy, CancellationToken ct = default);
        Task<bool> RestoreAsync(long schoolId, long academicYearId, long classId, long subjectId, long studentId, CancellationToken ct = default);
        Task<int> SetForSubjectAsync(long schoolId, long academicYearId, long classId, long subjectId, IReadOnlyCollection<long> exemptStudentIds, long? setBy, CancellationToken ct = default);
    }
}
