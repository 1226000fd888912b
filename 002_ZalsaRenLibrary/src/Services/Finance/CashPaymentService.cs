/*
 * Validates and writes manual expense vouchers, then keeps the linked salary advance row and
 * payroll entries consistent with each one. SaveAsync runs refusal gates in a fixed order, then
 * applies guards that read the stored voucher, its advance and the target entry. Only after all of
 * these pass does it write the voucher, sync the advance through SyncAdvanceAsync, and refresh the
 * payroll entries involved. DeleteAsync follows the same order: check, remove the advance, remove
 * the voucher, then refresh the entry. The refusal results carry a figure, either the amount
 * recovered or the amount allowed, for the caller to show.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.Payroll;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.Finance;

/// <summary>
/// The default <see cref="ICashPaymentService"/>: the rules of a manual expense
/// voucher, enforced in one place so the Pay Event screen stays a thin shell over
/// them. It talks to the repositories behind port interfaces and holds no
/// connection of its own.
///
/// Every check here is money-critical: a salary voucher that over-reduced an
/// arrear, an expense tagged to the wrong person, a delete that orphaned a loan
/// balance.
///
/// This service writes only <i>payments</i>. The payroll side recomputes an
/// entry's paid amount from every payment row tied to it; this service never
/// touches that column. When a salary voucher for one entry is created, changed,
/// or removed it calls
/// <see cref="IPayrollEntryRepository.RefreshPaymentStateAsync"/> so the entry
/// settles to Paid or steps back down to Part Paid on its own.
/// </summary>
public sealed class CashPaymentService : ICashPaymentService {
    /// <summary>
    /// Voucher rows; they are read for numbering and for edits, and written by SaveAsync and
    /// DeleteAsync.
    /// </summary>
    private readonly IPaymentRepository         _payments;
    /// <summary>
    /// Payroll entries; the service reads them to check a salary voucher and asks them to recompute
    /// their paid state, but never writes their paid amount itself.
    /// </summary>
    private readonly IPayrollEntryRepository    _entries;
    /// <summary>
    /// Advance rows, one per Advance voucher, found by the voucher's payment id.
    /// </summary>
    private readonly ISalaryAdvanceRepository   _advances;

    public CashPaymentService(
        IPaymentRepository       payments,
        IPayrollEntryRepository  entries,
        ISalaryAdvanceRepository advances) {
        // A missing dependency fails here at construction rather than at the first call that uses
        // it.
        _payments = payments ?? throw new ArgumentNullException(nameof(payments));
        _entries  = entries  ?? throw new ArgumentNullException(nameof(entries));
        _advances = advances ?? throw new ArgumentNullException(nameof(advances));
    }

    /// <inheritdoc />
    public async Task<long> NextVoucherNumberAsync(
        long schoolId, long academicYearId, CancellationToken ct = default) {
        // Reads every voucher of the school-year to find the highest number, so the cost grows
        // with the year's voucher count.
        var rows = await _payments.GetPaymentsBySchoolAsync(schoolId, academicYearId);
        ct.ThrowIfCancellationRequested();

        // MAX+1 rather than COUNT+1, so a Delete in the middle of the year's
        // sequence does not hand out a number that is still in use. The first
        // voucher of the year is number 1.
        return (rows.Count == 0
            ? 0L
            : rows.Max(p => p.VoucherNumber ?? 0L)) + 1L;
    }

    /// <inheritdoc />
    public async Task<CashPaymentSaveResult> SaveAsync(
        long schoolId, long academicYearId,
        CashPaymentRequest request, CancellationToken ct = default) {
        ArgumentNullException.ThrowIfNull(request);

        // ---- 1. The basic gates, in order. ----
        if (request.ExpenseAccountId <= 0)
            return CashPaymentSaveResult.Refuse(CashPaymentRefusal.ExpenseRequired);

        // A withdrawal always names the account it came from; the UI submits the
        // resolved account id.
        if (request.CashAccountId <= 0)
            return CashPaymentSaveResult.Refuse(CashPaymentRefusal.CashRequired);

        // A zero or negative amount is refused.
        if (request.Amount <= 0)
            return CashPaymentSaveResult.Refuse(CashPaymentRefusal.AmountInvalid);

        // Canonical returns null for an unrecognised type, and that null becomes the
        // PaymentTypeInvalid refusal; every later comparison uses the canonical spelling.
        var type = PaymentTypes.Canonical(request.PaymentType);
        if (type is null)
            return CashPaymentSaveResult.Refuse(CashPaymentRefusal.PaymentTypeInvalid);

        // ---- 2. Who the voucher is for. ----
        if (PaymentTypes.IsStaff(type) && request.EmployeeId is not (> 0))
            return CashPaymentSaveResult.Refuse(CashPaymentRefusal.EmployeeRequired);

        // This gate is what makes entryId!.Value safe when the Salary branch below uses it.
        if (type == "Salary" && request.PayrollEntryId is not (> 0))
            return CashPaymentSaveResult.Refuse(CashPaymentRefusal.PayrollEntryRequired);

        // An Advance needs at least one instalment; Instalments is not checked for other types.
        if (type == "Advance" && request.Instalments < 1)
            return CashPaymentSaveResult.Refuse(CashPaymentRefusal.InstalmentsInvalid);

        // ---- 3. Resolve the voucher being edited or paid into. ----
        var employeeId = PaymentTypes.IsStaff(type) ? request.EmployeeId : null;
        // A voucher retyped away from Salary gets a null entry link, so its old entry appears only
        // through previousEntryId and is still refreshed in step 8.
        var entryId    = type == "Salary" ? request.PayrollEntryId : null;

        Payment? existing = null;
        if (request.PaymentId is { } existingId) {
            // The lookup is scoped by school, so an id from another school reads as not found and
            // is refused.
            existing = await _payments.GetPaymentByIdAsync(schoolId, existingId);
            if (existing is null)
                return CashPaymentSaveResult.Refuse(CashPaymentRefusal.NotFound);
        }

        // These two values must be captured here because step 6 overwrites the same existing
        // object before step 8 uses the old entry id.
        var previousEntryId = existing?.PayrollEntryId;
        var previousAmount  = existing?.AmountPaid ?? 0L;

        // ---- 4. Guards that stop a voucher corrupting an arrear or a loan. ----
        if (existing is not null) {
            // Only an edit can already have an advance with recoveries; a new voucher skips this
            // guard.
            var existingAdvance =
                await _advances.GetByPaymentIdAsync(schoolId, existing.Id);

            // A loan that has been (partly) recovered can neither be retyped away
            // nor shrunk below what is already off the salary.
            if (existingAdvance is not null &&
                existingAdvance.AmountRecovered > 0 &&
                (type != "Advance" || request.Amount < existingAdvance.AmountRecovered)) {
                // For example, if 3000 has been recovered, an edit to 2500 or to the Expense type
                // is refused and 3000 is returned to the caller.
                return CashPaymentSaveResult.Refuse(
                    CashPaymentRefusal.AdvanceAlreadyRecovered,
                    existingAdvance.AmountRecovered);
            }
        }

        // ---- 5. A salary voucher may pay no more than the entry still owes. ----
        if (type == "Salary") {
            // The entry is re-read on every save, so Outstanding reflects all other vouchers
            // already posted against it.
            var entry = await _entries.GetByIdAsync(schoolId, entryId!.Value);

            // The entry must exist, belong to the same employee, and not be
            // pending; money paid against a figure that may still move is refused.
            if (entry is null || entry.EmployeeId != employeeId!.Value ||
                entry.Status == "Pending") {
                // A missing entry, another employee's entry and a Pending entry all give the same
                // refusal.
                return CashPaymentSaveResult.Refuse(CashPaymentRefusal.EntryNotPayable);
            }

            // Editing a voucher frees up what it had already paid, so that money is
            // giveable back to the same entry rather than counted against it twice.
            // Only when the edit keeps the same entry; a voucher moved onto another
            // entry gets back nothing of the old one.
            var giveBack = previousEntryId == entry.Id ? previousAmount : 0L;
            // For example, with Outstanding 4000 and this voucher already paying 1500 on the same
            // entry, up to 5500 is allowed; if the voucher is moved onto a different entry with
            // Outstanding 4000, the limit is 4000.
            var allowed  = entry.Outstanding + giveBack;

            // Amount equal to allowed is accepted and pays the entry off exactly; the refusal
            // reports allowed as the maximum.
            if (request.Amount > allowed)
                return CashPaymentSaveResult.Refuse(CashPaymentRefusal.OverPaysEntry, allowed);
        }

        // This is the last cancellation point before any write; after it the voucher, advance and
        // refresh steps all run.
        ct.ThrowIfCancellationRequested();

        // ---- 6. Write. Update or insert the voucher itself. ----
        long paymentId;
        long voucherNumber;

        // Every editable field is overwritten, including PaymentType and the links, which become
        // null for types that do not use them.
        if (existing is not null) {
            existing.ExpenseAccount     = request.ExpenseAccountId;
            existing.CashAccount        = request.CashAccountId;
            existing.AmountPaid         = request.Amount;
            existing.TransactionDate    = request.TransactionDate;
            existing.TransactionDetails = request.TransactionDetails;
            existing.EmployeeId         = employeeId;
            existing.PaymentType        = type;
            existing.PayrollEntryId     = entryId;

            await _payments.UpdatePaymentAsync(schoolId, existing);
            paymentId     = existing.Id;
            // An edit keeps its original voucher number; a stored null is reported as 0.
            voucherNumber = existing.VoucherNumber ?? 0L;
        } else {
            // A new voucher takes the next number of the year.
            voucherNumber = await NextVoucherNumberAsync(schoolId, academicYearId, ct);

            // The returned id is what SyncAdvanceAsync uses to link the advance row.
            paymentId = await _payments.InsertPaymentAsync(schoolId, new Payment {
                SchoolId           = schoolId,
                AcademicYearId     = academicYearId,
                ExpenseAccount     = request.ExpenseAccountId,
                CashAccount        = request.CashAccountId,
                AmountPaid         = request.Amount,
                TransactionDate    = request.TransactionDate,
                VoucherNumber      = voucherNumber,
                TransactionDetails = request.TransactionDetails,
                EmployeeId         = employeeId,
                PaymentType        = type,
                PayrollEntryId     = entryId
            });
        }

        // ---- 7. Keep the advance row in step with the voucher that files it. ----
        await SyncAdvanceAsync(schoolId, paymentId, type, employeeId, request);

        // ---- 8. Recompute every entry this save can have changed. ----
        // The new entry and the old one are both refreshed: moving a voucher
        // between two entries, or retyping it as something that settles none at
        // all, must settle the entry it left as much as the one it arrived at.
        var touched = new[] { entryId, previousEntryId }
            .Where(id => id is > 0)
            .Select(id => id!.Value)
            .Distinct();

        // For example, a voucher moved from entry 12 to entry 15 refreshes both entries, one kept
        // on entry 12 refreshes it once, and one retyped away from Salary refreshes only entry 12.
        foreach (var id in touched)
            await _entries.RefreshPaymentStateAsync(schoolId, id);

        return CashPaymentSaveResult.Ok(paymentId, voucherNumber);
    }

    /// <inheritdoc />
    public async Task<CashPaymentDeleteResult> DeleteAsync(
        long schoolId, long paymentId, CancellationToken ct = default) {
        // The lookup is school-scoped, like the one in SaveAsync.
        var payment = await _payments.GetPaymentByIdAsync(schoolId, paymentId);
        if (payment is null)
            return CashPaymentDeleteResult.Refuse(CashPaymentRefusal.NotFound);

        // The advance is found through the voucher id, the same link that SyncAdvanceAsync writes.
        var advance = await _advances.GetByPaymentIdAsync(schoolId, paymentId);

        // Removing the loan a recovery was netted off would strand money that is
        // genuinely off the salary with nothing that explains it. The recovery has
        // to go first.
        if (advance is not null && advance.AmountRecovered > 0)
            return CashPaymentDeleteResult.Refuse(
                CashPaymentRefusal.AdvanceAlreadyRecovered, advance.AmountRecovered);

        ct.ThrowIfCancellationRequested();

        // The advance is removed before the voucher so that an advance never points at a voucher
        // row that has already gone.
        if (advance is not null)
            await _advances.DeleteAsync(schoolId, advance.Id);

        // The repository removes the row and nothing else; the recomputation is
        // this service's job, below.
        await _payments.DeletePaymentAsync(schoolId, paymentId);

        // Only a voucher tied to an entry triggers a refresh; the entry recomputes its paid amount
        // now that this row is gone.
        if (payment.PayrollEntryId is > 0)
            await _entries.RefreshPaymentStateAsync(schoolId, payment.PayrollEntryId.Value);

        return CashPaymentDeleteResult.Ok;
    }

    /// <summary>
    /// Creates, updates, or removes the <see cref="SalaryAdvance"/> row a voucher
    /// files: present exactly when the voucher is an Advance, absent for every
    /// other type (a type change between save and save is handled by falling
    /// through to the delete branch below).
    /// </summary>
    private async Task SyncAdvanceAsync(
        long schoolId, long paymentId, string paymentType, long? employeeId,
        CashPaymentRequest request) {
        // Called after the voucher write, so paymentId always refers to a stored voucher.
        var advance = await _advances.GetByPaymentIdAsync(schoolId, paymentId);

        // Any non-Advance type removes an advance left over from an earlier save of this voucher
        // as an Advance.
        if (paymentType != "Advance") {
            if (advance is not null)
                await _advances.DeleteAsync(schoolId, advance.Id);
            return;
        }

        if (advance is null) {
            // A new advance starts as Outstanding with whatever AmountRecovered the model defaults
            // to.
            await _advances.InsertAsync(schoolId, new SalaryAdvance {
                EmployeeId     = employeeId!.Value,
                PaymentId      = paymentId,
                AmountGranted  = request.Amount,
                Instalments    = request.Instalments,
                GrantedOn      = request.TransactionDate,
                Status         = "Outstanding",
                Notes          = request.TransactionDetails
            });
            return;
        }

        // The fields that came from the voucher are refreshed from the request; AmountRecovered is
        // left as it stands.
        advance.EmployeeId    = employeeId!.Value;
        advance.AmountGranted = request.Amount;
        advance.Instalments   = request.Instalments;
        advance.GrantedOn     = request.TransactionDate;
        advance.Notes         = request.TransactionDetails;
        // Because SaveAsync refuses an amount below what has been recovered, Recovered is set here
        // only when the new amount equals it. For example, with 2000 recovered, an amount of 2000
        // gives Recovered and 2500 gives Outstanding.
        advance.Status        = advance.AmountRecovered >= request.Amount
            ? "Recovered"
            : "Outstanding";

        await _advances.UpdateAsync(schoolId, advance);
    }
}
