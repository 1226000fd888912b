/*
 * Defines the immutable records that carry a payroll payout from request to result and report
 * whether a period can be settled. A request names the cash and expense accounts, the date, and
 * optionally a subset of entries and a narration. Each entry the payout could not pay comes back
 * as a problem carrying its refusal, so refusals reach the caller as data rather than as
 * exceptions. The settlement record lists the still-pending entries alongside the counts and
 * outstanding total.
 */
using ZalsaRen.Library.Models.DTOs.Payroll;

namespace ZalsaRen.Library.Services.Payroll;

/// <summary>
/// One payout request: the cash account paid from, the expense
/// account charged, the transaction date, and optionally which
/// entries to pay and the narration for the transaction.
/// </summary>
public sealed record PayrollPayoutRequest(
    long CashAccountId,
    long ExpenseAccountId,
    DateTime TransactionDate,
    IReadOnlyCollection<long>? EntryIds = null,
    string? TransactionDetails = null);

/// <summary>
/// One per-entry payout problem. Expected outcomes (saturated
/// till, refused void account) are data, not exceptions — the
/// service returns them in <see cref="PayrollPayoutResult"/>.
/// </summary>
public sealed record PayrollPayoutProblem(
    long EntryId,
    string EmployeeName,
    long Amount,
    Finance.CashPaymentRefusal Refusal);

/// <summary>
/// Outcome of a payout batch. <c>PeriodStatus</c> is the period's
/// status after the service reconciled it — the screen renders
/// from this, one record in hand, never two load statements.
/// </summary>
public sealed record PayrollPayoutResult(
    int Paid,
    long Total,
    IReadOnlyList<PayrollPayoutProblem> Problems,
    string PeriodStatus)
{
    /// <summary>
    /// Only the problem list is checked, so a batch that paid nothing and raised no problems still
    /// reports true.
    /// </summary>
    public bool AllPaid => Problems.Count == 0;
}

/// <summary>
/// Settlement readiness for a period.
///
/// The settle action is gated on <c>Settled</c>, and
/// <c>Unsettled</c> names exactly who is outstanding — the
/// refusal is a fact to present, not a generic error. Carrying
/// the pending <em>entries</em> (not just the count) lets the
/// screen keep rendering from one record, as it does for payouts.
/// </summary>
public sealed record PayrollSettlementResult(
    bool Settled,
    int UnsettledCount,
    int TotalCount,
    long OutstandingTotal,
    /// <summary>
    /// The period's Pending entries — empty exactly when
    /// <c>Settled</c> is true.
    /// </summary>
    IReadOnlyList<PayrollEntryDetailDto> Unsettled);
