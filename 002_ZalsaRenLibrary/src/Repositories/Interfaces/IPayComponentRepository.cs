/*
 * Declares the pay-component catalogue store. Reads and writes are school-scoped. DeleteAsync
 * retires a row instead of removing it, RestoreAsync brings it back, and both carry the acting
 * user so the row records who changed it.
 */
using ZalsaRen.Library.Models.Payroll;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// CRUD for the school's pay-component catalogue (earnings + deductions).
    /// Delete is a soft retire; restore reverses it.
    /// Implementation: PayComponentRepository.cs (Dapper.SqlMapper). No SQL outside it.
    /// </summary>
    public interface IPayComponentRepository
    {
        Task<IEnumerable<PayComponent>> GetBySchoolAsync(long schoolId);
        Task<PayComponent?> GetByIdAsync(long schoolId, long id);
        Task<long> InsertAsync(long schoolId, PayComponent component);
        Task<bool> UpdateAsync(long schoolId, PayComponent component);
        // The actor's audit stamp rides with the delete: pay_components is DELETE-audited, so the
        // row's own edited_* columns must say WHO retired it (locked accountability rule). Null actor =
        // an unattributed retire (system). Restore stamps the actor the same way.
        Task<bool> DeleteAsync(long schoolId, long id, Models.Payroll.PayrollActor? actor = null);
        /// <summary>
        /// Mirrors DeleteAsync's actor parameter: leaving it null records the restore as
        /// unattributed, like a system retire.
        /// </summary>
        Task<bool> RestoreAsync(long schoolId, long id, Models.Payroll.PayrollActor? actor = null);
    }
}
