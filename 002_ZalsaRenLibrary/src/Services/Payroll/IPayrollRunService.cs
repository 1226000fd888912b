using ZalsaRen.Library.Models.Payroll;

namespace ZalsaRen.Library.Services.Payroll;

/// <summary>Generation of one school's payroll — the pure calculation wired to its stores. One
/// run per school at a time, and an approved period is never touched: a re-run re-derives only what is still
/// a draft, saving a row that already exists rather than deleting it, because deleting a row that has already
/// been synced as deleted would be rejected by the server (and a delete is only a suggestion anyway — the
/// server decides).</summary>
public interface IPayrollRunService
{
    /// <summary>Computes one period and writes its payroll in one transaction, then enqueues what it wrote.
    /// Naming a period that is already approved changes nothing.</summary>
    Task<PayrollRunResult> GenerateAsync(
        long schoolId,
        long periodId,
        PayrollActor actor,
        IProgress<PayrollRunProgress>? progress = null,
        CancellationToken ct = default);

    /// <summary>Changes whether the given entries of a period may be paid — the approved/pending choice the
    /// admin makes person by person, or a period can be approved whole by naming all of them. Approval is
    /// what the cashier's list draws on; a period whose every entry is pending is not payable, one with any
    /// of them approved is, and one that has been paid out already is settled rather than re-decided.</summary>
    Task<PayrollApprovalResult> SetEntryStatusAsync(
        long schoolId,
        long periodId,
        IReadOnlyCollection<long> entryIds,
        string status,
        PayrollActor actor,
        CancellationToken ct = default);

    /// <summary>Recomputes the status of a period's payroll from its entries — <c>Approved</c> when at least
    /// one entry may be paid, <c>Draft</c> when none may, and leaves it alone once it has been paid or
    /// archived. Calling it again changes nothing, which is what lets it run after a payout: the payout
    /// fills in when each entry was paid, and this then lands the status on <c>Paid</c> once the last one is.
    /// Returns the status it left it in, so a caller knows whether there is anything to pay.</summary>
    Task<string> SyncPeriodStatusAsync(long schoolId, long periodId, CancellationToken ct = default);

    /// <summary>Pays out the approved entries of a period as one transaction — one expense per person through
    /// the ordinary expense store, then an entry made for each expense, which is what marks those people paid.
    /// Everything goes through those stores and their outboxes, so the payout travels to the server like any
    /// other expense.</summary>
    Task<PayrollPayoutResult> PayPeriodAsync(
        long schoolId,
        long academicYearId,
        long periodId,
        PayrollPayoutRequest request,
        PayrollActor actor,
        IProgress<PayrollRunProgress>? progress = null,
        CancellationToken ct = default);

    /// <summary>Records that a period's payroll is settled. A period also reaches <c>Paid</c> on its own once
    /// every entry in it is paid out.</summary>
    Task<PayrollSettlementResult> MarkPeriodPaidAsync(
        long schoolId,
        long periodId,
        CancellationToken ct = default);
}
