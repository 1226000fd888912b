/*
 * Builds a student's fee sheet and records or removes fee receipts. GetSheetAsync joins the
 * class's charged fees for the year with fee names, the student's paid rows and discounts to give
 * one line per fee. When a receipt is being edited, that receipt's rows are shown as the cashier's
 * amounts rather than as money already paid. SaveAsync checks the request against the charged fees
 * and reuses GetSheetAsync to flag overpayment. It then writes every entry under one shared
 * receipt number and narration. DeleteReceiptAsync removes every row carrying a receipt number and
 * reports what was removed.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.Finance;

/// <summary>
/// The default <see cref="IFeeCollectionService"/>. It composes the class's
/// charge from <see cref="ISchoolFeeRepository"/> and the discounts against it
/// from <see cref="IDiscountRepository"/>, both school-year scoped, and uses the
/// collection repository for reading the receipts already paid (for balances and
/// overpayment) and writing the new ones. The narration comes from
/// <see cref="TransactionNarration"/>.
/// </summary>
public sealed class FeeCollectionService : IFeeCollectionService {
    /// <summary>
    /// Receipt rows: read for paid amounts and batches, and written by SaveAsync and
    /// DeleteReceiptAsync.
    /// </summary>
    private readonly ICollectionRepository _collections;
    private readonly ISchoolFeeRepository _schoolFees;
    /// <summary>
    /// Used only to turn a fee id into its display name.
    /// </summary>
    private readonly IFeeRepository _fees;
    private readonly IDiscountRepository _discounts;

    /// <summary>Builds the service over its four port dependencies.</summary>
    public FeeCollectionService(
        ICollectionRepository collections,
        ISchoolFeeRepository schoolFees,
        IFeeRepository fees,
        IDiscountRepository discounts) {
        // A missing dependency fails here at construction.
        _collections = collections ?? throw new ArgumentNullException(nameof(collections));
        _schoolFees  = schoolFees  ?? throw new ArgumentNullException(nameof(schoolFees));
        _fees        = fees        ?? throw new ArgumentNullException(nameof(fees));
        _discounts   = discounts   ?? throw new ArgumentNullException(nameof(discounts));
    }

    /// <inheritdoc />
    public async Task<FeeCollectionSheet> GetSheetAsync(
        long schoolId, long academicYearId, long classId, long studentId,
        long? editReceiptNumber = null, CancellationToken ct = default) {
        // A sheet is never built without a class and a student; the caller gets an empty sheet
        // instead of an error.
        if (classId <= 0 || studentId <= 0)
            return FeeCollectionSheet.Empty(classId, studentId);

        // Four reads, all school-scoped. The charge is the class's fees for the
        // year; the collections and discounts are the student's for the year.
        var charged     = await _schoolFees.GetByClassAsync(schoolId, classId, academicYearId);
        // ToDictionary throws if two fees share an id; a charged fee whose id is not in this map
        // gets an empty name.
        var feeNames    = (await _fees.GetFeesBySchoolAsync(schoolId)).ToDictionary(f => f.Id, f => f.FeeName);
        // All of the student's rows for the year, including those of any receipt being edited;
        // they are separated from the rest below.
        var paidRows    = await _collections.GetCollectionsByStudentAsync(schoolId, studentId, academicYearId);
        var discounts   = await _discounts.GetByStudentAsync(schoolId, studentId, academicYearId);
        ct.ThrowIfCancellationRequested();

        // The batch under edit is every row sharing its receipt number; the cashier's
        // figures on those rows are the starting point, not money already paid.
        var batch = editReceiptNumber is > 0
            ? paidRows.Where(c => c.ReceiptNumber == editReceiptNumber).ToList()
            : [];
        // Row ids rather than receipt numbers are used to exclude the batch from the paid totals.
        var batchIds = batch.Select(c => c.Id).ToHashSet();

        // Should a school have keyed more than one discount for a fee, they add up.
        var discountByFee = discounts
            .Where(d => d.SchoolFeeId > 0)
            .GroupBy(d => d.SchoolFeeId)
            .ToDictionary(g => g.Key, g => g.Sum(d => d.DiscountAmount));

        // When editing a receipt, only the fees that receipt touched are listed. For example, for
        // a fee of 5000 with 2000 paid on receipt 7 and 1000 on receipt 9, editing receipt 9 gives
        // Paid 2000 and Amount 1000.
        var lines = charged
            .Where(sf => batch.Count == 0 || batch.Any(b => b.SchoolFeeId == sf.Id))
            .Select(sf => {
                // Every paid row for the fee, minus the batch being edited: that
                // batch is the cashier's working copy, shown separately.
                var paid       = paidRows.Where(c => c.SchoolFeeId == sf.Id && !batchIds.Contains(c.Id)).Sum(c => c.AmountReceived);
                // At most one batch row is shown per fee; if a receipt held two rows for the same
                // fee, only the first is used.
                var batchRow   = batch.FirstOrDefault(b => b.SchoolFeeId == sf.Id);

                return new FeeCollectionLine(
                    SchoolFeeId        : sf.Id,
                    FeeId              : sf.FeeId,
                    FeeName            : feeNames.TryGetValue(sf.FeeId, out var n) ? n : string.Empty,
                    Due                : sf.FeeAmount,
                    Paid               : paid,
                    Discount           : discountByFee.GetValueOrDefault(sf.Id),
                    ExistingCollectionId: batchRow?.Id,
                    ExistingReceiptNumber: batchRow?.ReceiptNumber,
                    ExistingAmount     : batchRow?.AmountReceived ?? 0);
            })
            .ToList();

        return new FeeCollectionSheet(classId, studentId, lines);
    }

    /// <inheritdoc />
    public async Task<FeeCollectionSaveResult> SaveAsync(
        long schoolId, FeeCollectionRequest request, CancellationToken ct = default) {
        ArgumentNullException.ThrowIfNull(request);
        // Gates run in this order and the first failure is returned; nothing is read or written
        // before they pass.
        if (request.StudentId <= 0)
            return FeeCollectionSaveResult.Refuse(FeeCollectionRefusal.NoStudent);
        if (request.CashAccountId <= 0)
            return FeeCollectionSaveResult.Refuse(FeeCollectionRefusal.NoCashAccount);

        // Entries with a zero amount are dropped before every later check, so they are neither
        // saved nor counted.
        var entries = (request.Entries ?? Array.Empty<FeeCollectionEntry>())
            .Where(e => e.Amount != 0)
            .ToList();
        if (entries.Count == 0)
            return FeeCollectionSaveResult.Refuse(FeeCollectionRefusal.NothingEntered);
        if (entries.Any(e => e.Amount < 0))
            return FeeCollectionSaveResult.Refuse(FeeCollectionRefusal.NegativeAmount);

        // Ground the entries in the student's real charge sheet: every fee must be
        // one charged to this class and year; the line carries the authoritative
        // fee name for the narration (the request's own name is display context).
        var sheet      = await GetSheetAsync(schoolId, request.AcademicYearId, request.ClassId, request.StudentId, null, ct);
        // Charged fees are read again here to validate ids and build names, separately from the
        // sheet above.
        var charged    = await _schoolFees.GetByClassAsync(schoolId, request.ClassId, request.AcademicYearId);
        var chargedIds = charged.Select(sf => sf.Id).ToHashSet();
        // A single fee that is not charged to this class and year refuses the whole request,
        // before any row is written.
        if (entries.Any(e => !chargedIds.Contains(e.SchoolFeeId)))
            return FeeCollectionSaveResult.Refuse(FeeCollectionRefusal.FeeNotCharged);

        var feeNames  = (await _fees.GetFeesBySchoolAsync(schoolId)).ToDictionary(f => f.Id, f => f.FeeName);
        var nameOf    = charged.ToDictionary(sf => sf.Id, sf => feeNames.TryGetValue(sf.FeeId, out var n) ? n : string.Empty);
        // One narration, built from the names of every kept entry, is stamped on every row this
        // save writes or updates.
        var narration = TransactionNarration.Build(
            entries.Select(e => nameOf.GetValueOrDefault(e.SchoolFeeId)),
            request.AndWord, request.NarrationFormat);

        // ONE receipt number for the whole event; drawn only when at least one row
        // has nothing of its own to edit (edits otherwise keep their own number).
        var receipt = entries.Any(e => e.ExistingCollectionId is null or 0)
            ? await _collections.GetNextReceiptNumberAsync(schoolId)
            : 0L;

        // Counts only rows actually inserted or updated; a skipped edit does not add to it.
        var written = 0;
        var overpaid = new List<string>();
        foreach (var entry in entries) {
            ct.ThrowIfCancellationRequested();

            // Overpayment is allowed and only flagged; it still reports which fee
            // went over.
            var line = sheet.Lines.FirstOrDefault(l => l.SchoolFeeId == entry.SchoolFeeId);
            // The sheet is built without an edit batch, so Balance comes from the sheet's view of
            // the student's full paid history; an edited row's old amount is added back to it, and
            // a fee with no sheet line is never flagged.
            var existing = entry.ExistingCollectionId is > 0
                ? await _collections.GetCollectionByIdAsync(schoolId, entry.ExistingCollectionId.Value)
                : null;
            var priorAmount = existing is not null && existing.SchoolFeeId == entry.SchoolFeeId ? existing.AmountReceived : 0;
            if (line is not null && entry.Amount > line.Balance + priorAmount)
                overpaid.Add(nameOf.GetValueOrDefault(entry.SchoolFeeId) ?? string.Empty);

            if (entry.ExistingCollectionId is > 0) {
                // If an edited row no longer exists, it is skipped silently rather than refusing
                // the whole save.
                if (existing is null) continue;
                existing.AmountReceived     = entry.Amount;
                existing.TransactionDate    = request.TransactionDate;
                existing.CashAccount        = request.CashAccountId;
                existing.TransactionDetails = narration;
                await _collections.UpdateCollectionAsync(schoolId, existing);
                // When every entry is an edit, no number is drawn and the first existing receipt
                // number found is adopted. For example, rows on receipt 42 report 42.
                receipt = receipt == 0 && existing.ReceiptNumber is > 0 ? existing.ReceiptNumber.Value : receipt;
            } else {
                // Every new row in this save shares the single receipt number drawn above.
                await _collections.InsertCollectionAsync(schoolId, new Collection {
                    SchoolId           = schoolId,
                    AcademicYearId     = request.AcademicYearId,
                    ClassId            = request.ClassId,
                    StudentId          = request.StudentId,
                    SchoolFeeId        = entry.SchoolFeeId,
                    CashAccount        = request.CashAccountId,
                    TransactionDate    = request.TransactionDate,
                    ReceiptNumber      = receipt,
                    AmountReceived     = entry.Amount,
                    TransactionDetails = narration
                });
            }
            written++;
        }

        // The total sums every kept entry, and a fee name that went over appears only once in the
        // overpaid list.
        return new FeeCollectionSaveResult(
            FeeCollectionRefusal.None,
            receipt,
            written,
            entries.Sum(e => e.Amount),
            overpaid.Distinct().ToList());
    }

    /// <inheritdoc />
    public async Task<FeeCollectionDeleteResult> DeleteReceiptAsync(
        long schoolId, long receiptNumber, CancellationToken ct = default) {
        // Zero and negative numbers are treated as not found without a read.
        if (receiptNumber <= 0)
            return FeeCollectionDeleteResult.Refuse(FeeCollectionRefusal.ReceiptNotFound);

        var rows = await _collections.GetCollectionsByReceiptAsync(schoolId, receiptNumber);
        if (rows.Count == 0)
            return FeeCollectionDeleteResult.Refuse(FeeCollectionRefusal.ReceiptNotFound);

        // The total covers every row found, whether or not its delete reports success.
        var total   = rows.Sum(r => r.AmountReceived);
        var removed = 0;
        foreach (var row in rows) {
            ct.ThrowIfCancellationRequested();
            // Only deletes that report true are counted in removed.
            if (await _collections.DeleteCollectionAsync(schoolId, row.Id))
                removed++;
        }
        return new FeeCollectionDeleteResult(FeeCollectionRefusal.None, removed, total);
    }
}
