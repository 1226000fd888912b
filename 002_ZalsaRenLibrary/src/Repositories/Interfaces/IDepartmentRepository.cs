/*
 * Declares department data access scoped by school id: reads, insert, update, upsert, delete, and
 * existence checks by id or by code.
 */
namespace ZalsaRen.Library.Repositories.Interfaces;

/// <summary>
/// Repository interface for Department data access.
/// </summary>
public interface IDepartmentRepository
{
    Task<IEnumerable<Models.Department>> GetDepartmentsAsync(long schoolId);
    Task<Models.Department> GetDepartmentByIdAsync(long schoolId, long departmentId);
    Task<long> InsertDepartmentAsync(long schoolId, Models.Department department);
    Task<bool> UpdateDepartmentAsync(long schoolId, Models.Department department);
    Task<long> UpsertDepartmentAsync(long schoolId, Models.Department department);
    Task<bool> DeleteDepartmentAsync(long schoolId, long departmentId);
    Task<bool> DepartmentExistsAsync(long schoolId, long departmentId);
    /// <summary>
    /// excludeDepartmentId is optional and nullable, defaulting to null when no department is to be
    /// set aside.
    /// </summary>
    Task<bool> DepartmentCodeExistsAsync(long schoolId, string departmentCode, long? excludeDepartmentId = null);
}
