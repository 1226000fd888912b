/*
 * Declares salary-advance storage, with every call school-scoped. It offers listings, outstanding
 * advances for one employee or grouped by employee, a lookup from a posted finance payment, and
 * CRUD. RefreshRecoveryStateAsync recomputes the outstanding flag and the recovering entry from
 * allocations across the school and returns how many rows changed.
 */
using ZalsaRen.Library.Models.DTOs.Payroll;
using ZalsaRen.Library.Models.Payroll;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Data access for salary advances. Always school-scoped.
    /// Implementation: SalaryAdvanceRepository.cs (Dapper.SqlMapper). No SQL outside it.
    /// </summary>
    public interface ISalaryAdvanceRepository
    {
        /// <summary>
        /// outstandingOnly defaults to false, so the plain call lists settled advances too.
        /// </summary>
        Task<IEnumerable<SalaryAdvanceRowDto>> GetBySchoolAsync(long schoolId, bool outstandingOnly = false);
        /// <summary>Outstanding advances for one employee. IMPLEMENTATION CONTRACT.</summary>
        Task<IEnumerable<SalaryAdvance>> GetOutstandingForEmployeeAsync(long schoolId, long employeeId);
        /// <summary>Outstanding advances for the school, grouped by employee. IMPLEMENTATION CONTRACT.</summary>
        Task<IReadOnlyDictionary<long, System.Collections.Generic.List<SalaryAdvance>>> GetOutstandingBySchoolAsync(long schoolId);
        /// <summary>
        /// Lookup by the advance's own id. GetByPaymentIdAsync finds it through the linked payment
        /// instead.
        /// </summary>
        Task<SalaryAdvance?> GetByIdAsync(long schoolId, long id);
        /// <summary>The advance a posted finance expense created (link), or null — used to
        /// block deleting the expense out from under the advance.</summary>
        Task<SalaryAdvance?> GetByPaymentIdAsync(long schoolId, long paymentId);
        Task<long> InsertAsync(long schoolId, SalaryAdvance advance);
        Task<bool> UpdateAsync(long schoolId, SalaryAdvance advance);
        Task<bool> DeleteAsync(long schoolId, long id);
        /// <summary>Recompute is_outstanding + recovered_in_entry from allocations;
        /// returns rows changed. IMPLEMENTATION CONTRACT.</summary>
        Task<int> RefreshRecoveryStateAsync(long schoolId);
    }
}
