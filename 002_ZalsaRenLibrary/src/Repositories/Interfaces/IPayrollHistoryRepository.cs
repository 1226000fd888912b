/*
 * Declares the payroll history store. AppendAsync writes audit rows and reports how many were
 * actually written, which may be fewer than were passed in. The Get methods read rows back by
 * employee, period, batch or recency.
 */
using ZalsaRen.Library.Models.DTOs.Payroll;
using ZalsaRen.Library.Models.Payroll;

namespace ZalsaRen.Library.Repositories.Interfaces;

/// <summary>
/// Data access for <c>payroll_history</c> — the payroll HISTORY layer.
/// Implementation: ../PayrollHistoryRepository.cs.
/// </summary>
public interface IPayrollHistoryRepository
{
    /// <summary>
    /// Append audit rows. Returns the number actually written.
    /// </summary>
    Task<int> AppendAsync(long schoolId, IReadOnlyList<PayrollHistoryEntry> entries, CancellationToken ct = default);
    Task<List<PayrollHistoryRowDto>> GetForEmployeeAsync(long schoolId, long employeeId);
    Task<List<PayrollHistoryRowDto>> GetForPeriodAsync(long schoolId, long periodId);
    Task<List<PayrollHistoryRowDto>> GetBatchAsync(long schoolId, string batchId);
    /// <summary>
    /// Recency reads are capped by limit, 200 by default. GetPayChangesAsync below narrows the same
    /// kind of list to pay changes.
    /// </summary>
    Task<List<PayrollHistoryRowDto>> GetRecentAsync(long schoolId, int limit = 200);
    Task<List<PayrollHistoryRowDto>> GetPayChangesAsync(long schoolId, int limit = 200);
}
