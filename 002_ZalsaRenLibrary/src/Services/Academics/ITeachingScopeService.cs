/*
 * Resolves what a user may teach and approve, and narrows classes, subjects and enrollments to it.
 */
namespace ZalsaRen.Library.Services.Academics;

public interface ITeachingScopeService
{
    Task<TeachingScope> GetScopeAsync(long schoolId, long academicYearId, long userId, IReadOnlySet<string> permissionCodes, string requiredPermission);

    /// <summary>Null means unrestricted.</summary>
    Task<HashSet<long>?> GetAllowedClassIdsAsync(TeachingScope scope, long schoolId, long academicYearId);

    Task<HashSet<long>?> GetAllowedSubjectIdsAsync(TeachingScope scope, long schoolId, long academicYearId, long classId);

    Task<HashSet<(long ClassId, long SubjectId)>?> GetAllowedClassSubjectsAsync(TeachingScope scope, long schoolId, long academicYearId);

    Task EnsureCanActOnEnrollmentsAsync(TeachingScope scope, long schoolId, IReadOnlyCollection<long> enrollmentIds);
}
