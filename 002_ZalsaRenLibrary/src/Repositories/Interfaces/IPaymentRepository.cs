/*
 * Declares school-scoped CRUD for posted student fee payments. Only the list read is filtered by
 * academic year.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Data access for posted payments (student fee payments).
    /// Implementation: PaymentRepository.cs (Dapper.SqlMapper). No SQL outside it.
    /// </summary>
    public interface IPaymentRepository
    {
        /// <summary>
        /// Returns a concrete List for one academic year. The single-row reads and writes need only
        /// schoolId and id.
        /// </summary>
        Task<List<Payment>> GetPaymentsBySchoolAsync(long schoolId, long academicYearId);
        Task<Payment?> GetPaymentByIdAsync(long schoolId, long id);
        Task<long> InsertPaymentAsync(long schoolId, Payment payment);
        Task<bool> UpdatePaymentAsync(long schoolId, Payment payment);
        Task<bool> DeletePaymentAsync(long schoolId, long id);
    }
}
