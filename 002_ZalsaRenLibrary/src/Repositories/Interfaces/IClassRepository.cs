/*
 * Declares class data access, scoped by school id on every call. Reads range from plain classes to
 * option-joined, keyword, dependency and statistics views, and the statistics reads also take an
 * academic year id. Writes cover single insert, batch insert, update, upsert and delete, with
 * existence checks by id or by code.
 */
namespace ZalsaRen.Library.Repositories.Interfaces;

/// <summary>
/// Repository interface for Class data access.
/// </summary>
public interface IClassRepository
{
    Task<IEnumerable<Models.Class>> GetClassesAsync(long schoolId);
    Task<Models.Class> GetClassByIdAsync(long schoolId, long classId);
    Task<IEnumerable<Models.Class>> GetClassesByOptionAsync(long schoolId, long optionId);
    Task<List<Models.DTOs.ClassesWithOptions>> GetAllClassesWithOptionsAsync(long schoolId);
    Task<List<Models.DTOs.ClassesWithOptions>> GetClassesWithOptionsByOptionAsync(long schoolId, long optionId);
    Task<List<Models.DTOs.ClassWithStatsDto>> GetClassesWithStatsAsync(long schoolId, long academicYearId);
    Task<List<Models.DTOs.ClassEnrollmentStatsDto>> GetClassesWithEnrollmentStatsAsync(long schoolId, long academicYearId);
    Task<Models.DTOs.ClassDependencies> GetClassDependenciesAsync(long schoolId, long classId);
    Task<Models.DTOs.ClassStudentStatsDto> GetClassStudentStatsAsync(long schoolId, long classId, long academicYearId);
    Task<List<Models.DTOs.ClassesWithOptions>> GetClassesByKeywordAsync(long schoolId, string keyword);
    Task<long> InsertClassAsync(long schoolId, Models.Class classEntity);
    /// <summary>
    /// The batch takes a read-only list, so the caller's list is handed in for reading only.
    /// </summary>
    Task<int> BatchInsertClassesAsync(long schoolId, IReadOnlyList<Models.Class> classes);
    Task<bool> UpdateClassAsync(long schoolId, Models.Class classEntity);
    Task<long> UpsertClassAsync(long schoolId, Models.Class classEntity);
    Task<bool> DeleteClassAsync(long schoolId, long classId);
    Task<bool> ClassExistsAsync(long schoolId, long classId);
    /// <summary>
    /// excludeClassId is optional and defaults to null when no class is to be set aside.
    /// </summary>
    Task<bool> ClassCodeExistsAsync(long schoolId, string classCode, long? excludeClassId = null);
}
