/*
 * Declares academic year access at platform level. No method takes a school id, since years are
 * shared and then registered into each school's tenant database. Reads come by id, by name, as the
 * current year or as all years; writes insert, update, register and make a year current.
 */
namespace ZalsaRen.Library.Repositories.Interfaces;

/// <summary>
/// Repository interface for AcademicYear data access.
/// </summary>
public interface IAcademicYearRepository
{
    Task<IReadOnlyList<Models.AcademicYear>> GetAllAsync();
    Task<Models.AcademicYear> GetByIdAsync(long academicYearId);
    /// <summary>
    /// Pairs with SetCurrentAsync, which changes the year this returns.
    /// </summary>
    Task<Models.AcademicYear> GetCurrentAsync();
    Task<Models.AcademicYear> GetByNameAsync(string academicYear);
    Task<bool> ExistsAsync(long academicYearId);
    Task<long> InsertAsync(Models.AcademicYear year);
    Task<bool> UpdateAsync(Models.AcademicYear year);

    /// <summary>A year's readiness before the operator registers every school
    /// into it — one row per active school.</summary>
    Task<IReadOnlyList<Models.DTOs.Platform.YearReadinessRow>>
        GetReadinessAsync(long academicYearId);

    /// <summary>Adopt the year into every school's tenant database. The
    /// platform-wide one-shot. Returns how many were registered.</summary>
    Task<int> RegisterAllActiveSchoolsAsync(long academicYearId);

    /// <summary>Makes the given year the current one. force=true stamps it
    /// locally even when a sync handoff can't be made. Returns true when a
    /// declared handoff took.</summary>
    Task<bool> SetCurrentAsync(long academicYearId, bool force = false);
}
