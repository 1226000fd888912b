/*
 * Immutable records describe one student's fee lines, a sheet that totals them, and a collection
 * request whose entries are keyed by school fee id. Sheet totals are recomputed from Lines on
 * every access.
 */
namespace ZalsaRen.Library.Services.Finance;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed record FeeCollectionLine(
    long SchoolFeeId,
    long FeeId,
    string FeeName,
    long Due,
    long Paid,
    long Discount,
    long? ExistingCollectionId = null,
    long? ExistingReceiptNumber = null,
    long ExistingAmount = 0)
{
    /// <summary>
    /// Clamped at zero: Due 500, Paid 400, Discount 200 gives 0, not -100, so an overpaid line
    /// never shows a negative balance.
    /// </summary>
    public long Balance => Math.Max(0, Due - Paid - Discount);
    public bool IsFullyPaid => Balance <= 0;
}

public sealed record FeeCollectionSheet(
    long ClassId,
    long StudentId,
    IReadOnlyList<FeeCollectionLine> Lines)
{
    public static FeeCollectionSheet Empty(long classId, long studentId)
        => new(classId, studentId, Array.Empty<FeeCollectionLine>());

    public long TotalDue      => this.Lines.Sum(l => l.Due);
    public long TotalPaid     => this.Lines.Sum(l => l.Paid);
    public long TotalDiscount => this.Lines.Sum(l => l.Discount);
    /// <summary>
    /// Sums the clamped balances, so it can exceed TotalDue minus TotalPaid minus TotalDiscount
    /// when any line is overpaid.
    /// </summary>
    public long TotalBalance  => this.Lines.Sum(l => l.Balance);
}

public sealed record FeeCollectionEntry(
    long SchoolFeeId,
    long Amount,
    long? ExistingCollectionId = null);

public sealed record FeeCollectionRequest(
    long AcademicYearId,
    long ClassId,
    long StudentId,
    long CashAccountId,
    DateTime TransactionDate,
    IReadOnlyList<FeeCollectionEntry> Entries,
    string AndWord = "and",
    string NarrationFormat = "Being {0} received");
