/*
 * Declares school-scoped storage for payroll periods, the school's month/year runs. Periods can be
 * found by id or by year and month. Deletion takes the acting user and returns a
 * PayrollPeriodDeletion outcome instead of a bool.
 */
using ZalsaRen.Library.Models.Payroll;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Data access for payroll periods (a school + month/year run).
    /// Implementation: PayrollPeriodRepository.cs (Dapper.SqlMapper). No SQL outside it.
    /// </summary>
    public interface IPayrollPeriodRepository
    {
        Task<IEnumerable<PayrollPeriod>> GetBySchoolAsync(long schoolId);
        Task<PayrollPeriod?> GetByIdAsync(long schoolId, long id);
        /// <summary>
        /// Finds a run by its calendar year and month. It returns null when the school has no
        /// period for that month.
        /// </summary>
        Task<PayrollPeriod?> GetByYearMonthAsync(long schoolId, int year, int month);
        Task<long> InsertAsync(long schoolId, PayrollPeriod period);
        Task<bool> UpdateAsync(long schoolId, PayrollPeriod period);
        // Deletes the period and reports the outcome. IMPLEMENTATION CONTRACT.
        Task<PayrollPeriodDeletion> DeleteAsync(long schoolId, long id, Models.Payroll.PayrollActor? actor = null);
    }
}
