/*
 * Declares storage for generated payroll entries and their lines. It covers period and employee
 * reads, dashboard aggregates over a month window, status changes and deletes. Entries are written
 * together with their lines in InsertWithLinesAsync. The amount paid and status are derived from
 * allocations and rewritten by RefreshPaymentStateAsync, while UpdateStatusAsync sets status,
 * payment details and approver directly. Regeneration uses DeleteUnpaidByPeriodAsync, so Paid
 * entries survive and are counted in keptPaid. DeleteByPeriodAsync removes the whole run.
 */
using ZalsaRen.Library.Models.DTOs.Payroll;
using ZalsaRen.Library.Models.Payroll;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Data access for generated payroll entries and their lines.
    /// Implementation: PayrollEntryRepository.cs (Dapper.SqlMapper). No SQL outside it.
    /// </summary>
    public interface IPayrollEntryRepository
    {
        /// <summary>
        /// Full detail rows for every entry in one payroll period of the school.
        /// </summary>
        Task<IEnumerable<PayrollEntryDetailDto>> GetByPeriodAsync(long schoolId, long periodId);
        /// <summary>
        /// One employee's recent entries, capped by take (12 unless given), as detail DTOs like the
        /// period read.
        /// </summary>
        Task<IEnumerable<PayrollEntryDetailDto>> GetRecentByEmployeeAsync(long schoolId, long employeeId, int take = 12);
        /// <summary>Light (entry, period) labels for the explainer's "compared with" picker.
        /// IMPLEMENTATION CONTRACT.</summary>
        Task<IEnumerable<PayrollEntryLabelDto>> GetEntryLabelsAsync(long schoolId);
        /// <summary>Live committed-outstanding balance: paid minus allocated to COMMITTED entries.
        /// IMPLEMENTATION CONTRACT.</summary>
        Task<long> GetCommittedOutstandingAsync(long schoolId);
        /// <summary>Personnel dashboard aggregate: one row per employee over the
        /// window. IMPLEMENTATION CONTRACT.</summary>
        Task<IEnumerable<PayrollPersonnelRowDto>> GetPersonnelRowsAsync(long schoolId, int fromYearMonth, int toYearMonth);
        /// <summary>Exceptions section: the "Vs last month" movers plus the
        /// held and reversed lines in the window. IMPLEMENTATION CONTRACT.</summary>
        Task<PayrollExceptionsDto> GetExceptionsAsync(long schoolId, int fromYearMonth, int toYearMonth);
        /// <summary>Advance recovery picker: committed entries the advance can still
        /// apply to. IMPLEMENTATION CONTRACT.</summary>
        Task<IEnumerable<PayrollEntryDetailDto>> GetPayableForEmployeeAsync(long schoolId, long employeeId);
        /// <summary>Recompute an entry's amount_paid/status from its allocations and rewrite both.
        /// True when a change was written. IMPLEMENTATION CONTRACT.</summary>
        Task<bool> RefreshPaymentStateAsync(long schoolId, long entryId);
        /// <summary>
        /// Returns the PayrollEntry model, not the detail DTO. Its lines are read separately
        /// through GetLinesAsync.
        /// </summary>
        Task<PayrollEntry?> GetByIdAsync(long schoolId, long id);
        /// <summary>
        /// Lines of one entry. This read is still guarded by schoolId, so an entry id from another
        /// school yields nothing.
        /// </summary>
        Task<IEnumerable<PayrollEntryLine>> GetLinesAsync(long schoolId, long entryId);

        // ---- Mutations ----
        Task<long> InsertWithLinesAsync(long schoolId, PayrollEntry entry, IList<PayrollEntryLine> lines);
        /// <summary>Set status + optional payment date/reference + optional approver. Returns true if the row changed.</summary>
        Task<bool> UpdateStatusAsync(long schoolId, long id, string status,
            DateTime? paymentDate = null, string? paymentReference = null, long? approvedBy = null);
        /// <summary>Wipe the run's entries. Returns the number removed.</summary>
        Task<int> DeleteByPeriodAsync(long schoolId, long periodId);
        /// <summary>Regenerate's delete, scoped to UNPAID entries only — a Paid slip is the money
        /// record and survives; returns (entriesRemoved, paidEntriesKept). IMPLEMENTATION CONTRACT.</summary>
        Task<(int Deleted, int Kept)> DeleteUnpaidByPeriodAsync(long schoolId, long periodId);
    }
}
