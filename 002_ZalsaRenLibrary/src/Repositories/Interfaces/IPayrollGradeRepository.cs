/*
 * Declares the payroll grade-band store. It offers school-scoped reads of all bands or only active
 * ones, insert and update, and a soft retire with a restore, both stamped with the acting user.
 */
using ZalsaRen.Library.Models.Payroll;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// CRUD for the school's payroll grade bands (selected on an employee's
    /// employment profile). Delete is a soft retire; restore reverses it.
    /// Implementation: PayrollGradeRepository.cs (Dapper.SqlMapper). No SQL outside it.
    /// </summary>
    public interface IPayrollGradeRepository
    {
        Task<IEnumerable<PayrollGrade>> GetBySchoolAsync(long schoolId);
        /// <summary>
        /// Active bands only, so retired ones are left out of lists such as the employment-profile
        /// selection.
        /// </summary>
        Task<IEnumerable<PayrollGrade>> GetActiveBySchoolAsync(long schoolId);
        Task<PayrollGrade?> GetByIdAsync(long schoolId, long id);
        Task<long> InsertAsync(long schoolId, PayrollGrade grade);
        Task<bool> UpdateAsync(long schoolId, PayrollGrade grade);
        // The actor's audit stamp rides with the delete: payroll_grades is DELETE-audited, so the
        // row's own edited_* columns must say WHO retired it (locked accountability rule). Null actor =
        // an unattributed retire (system). Restore stamps the actor the same way.
        Task<bool> DeleteAsync(long schoolId, long id, Models.Payroll.PayrollActor? actor = null);
        /// <summary>
        /// Reverses DeleteAsync's soft retire. A null actor leaves the restore unattributed.
        /// </summary>
        Task<bool> RestoreAsync(long schoolId, long id, Models.Payroll.PayrollActor? actor = null);
    }
}
