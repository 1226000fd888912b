/*
 * Declares pay profile and per-component override access for one employee at a time, plus a pay
 * summary read.
 */
using ZalsaRen.Library.Models.Payroll;

namespace ZalsaRen.Library.Repositories.Interfaces;

/// <summary>
/// Repository interface for employee pay profile data access.
/// </summary>
public interface IEmployeePayProfileRepository
{
    Task<EmployeePayProfile> GetByEmployeeAsync(long schoolId, long employeeId);
    /// <summary>
    /// actor defaults to null, so callers may write without naming who made the change; the same
    /// optional actor appears on each write, including the override delete.
    /// </summary>
    Task<long> UpsertAsync(long schoolId, EmployeePayProfile profile, PayrollActor actor = null);
    Task<IEnumerable<EmployeeComponentOverride>> GetComponentOverridesAsync(long schoolId, long employeeId);
    Task<long> UpsertComponentOverrideAsync(long schoolId, EmployeeComponentOverride ovr, PayrollActor actor = null);
    Task<bool> DeleteComponentOverrideAsync(long schoolId, long overrideId, PayrollActor actor = null);
    Task<Models.DTOs.Payroll.EmployeePaySummaryDto> GetPaySummaryAsync(long schoolId, long employeeId);
}
