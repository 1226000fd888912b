/*
 * Declares employee data access per school: reads by id or linked user, joined employee-and-user
 * views, summary statistics per academic year, and single or batch writes.
 */
namespace ZalsaRen.Library.Repositories.Interfaces;

/// <summary>
/// Repository interface for Employee data access.
/// </summary>
public interface IEmployeeRepository
{
    Task<List<Models.Employee>> GetBySchoolAsync(long schoolId);
    Task<Models.Employee> GetByIdAsync(long schoolId, long employeeId);
    Task<Models.Employee> GetByUserAsync(long schoolId, long userId);
    Task<long> InsertAsync(long schoolId, Models.Employee employee);
    Task<bool> UpdateAsync(long schoolId, Models.Employee employee);
    Task<bool> DeleteAsync(long schoolId, long employeeId);
    /// <summary>
    /// One academic year id and one role id are given for the whole batch, alongside the import
    /// records.
    /// </summary>
    Task<int> BatchInsertEmployeesAsync(long schoolId, long academicYearId, long roleId, IReadOnlyList<Models.DTOs.EmployeeImportRecord> records);
    Task<IEnumerable<Models.DTOs.EmployeeWithUserDto>> GetEmployeesWithUserAsync(long schoolId, long academicYearId);
    Task<Models.DTOs.EmployeeWithUserDto> GetEmployeeWithUserByIdAsync(long schoolId, long employeeId);
    Task<Models.DTOs.EmployeeSummaryStatsDto> GetEmployeeSummaryStatsAsync(long schoolId, long academicYearId);
}
