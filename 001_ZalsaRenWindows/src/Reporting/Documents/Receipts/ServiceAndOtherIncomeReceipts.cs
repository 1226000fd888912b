/*
 * Defines the print-side documents for service and other-income cash receipts and maps saved
 * transaction data onto them and onto fee receipts. ReceiptMapper reads a transaction header and
 * its lines, or the saved session's rows, and drops lines that carry no amounts. When data is
 * missing it fills in fallbacks: today's date, a fallback academic year, empty text or a dash.
 * Some totals are stored values copied from the header, while others are recomputed from the lines
 * each time they are read. Each document's AmountReceived override reports the figure the shared
 * receipt base uses as the money taken in.
 */
using System.ComponentModel;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Receipts;

/// <summary>
/// One line of a <see cref="ServiceReceiptDocument"/>, a single service and what was due and
/// paid against it.
/// </summary>
public sealed class ServiceReceiptLine
{
    [DisplayName("Service")]
    public string ServiceName { get; set; } = string.Empty;

    [DisplayName("Amount due")]
    public long AmountDue { get; set; }

    [DisplayName("Paid now")]
    public long AmountPaid { get; set; }

    /// <summary>
    /// Copied from the source line as given rather than worked out from AmountDue minus AmountPaid,
    /// so it can differ from that difference.
    /// </summary>
    public long Balance { get; set; }
}

/// <summary>
/// A cash receipt for services paid for, a student, a class, one row per service with what
/// was due and paid now against it, and the money still owed after this payment.
/// </summary>
public sealed class ServiceReceiptDocument : ReceiptDocument
{
    [DisplayName("Student")]
    public string StudentName { get; set; } = string.Empty;

    [DisplayName("Student code")]
    public string StudentCode { get; set; } = string.Empty;

    [DisplayName("Class code")]
    public string ClassCode { get; set; } = string.Empty;

    [DisplayName("Class")]
    public string ClassName { get; set; } = string.Empty;

    public string? Details { get; set; }

    /// <summary>
    /// TotalDue is always recomputed from this list, but TotalPaid and TotalBalance below are not,
    /// so changing Lines after mapping changes only the due total.
    /// </summary>
    public List<ServiceReceiptLine> Lines { get; set; } = new();

    [DisplayName("Total due")]
    public long TotalDue => Lines.Sum(l => l.AmountDue);

    [DisplayName("Total paid now")]
    public long TotalPaid { get; set; }

    [DisplayName("Balance still owed")]
    public long TotalBalance { get; set; }

    /// <summary>
    /// The paid-now total is what counts as received on this receipt, not the total due.
    /// </summary>
    public override long AmountReceived => TotalPaid;
}

/// <summary>
/// One source of other income credited to the cash account on this receipt, a grant, the
/// sale of goods, a donation, and how much was received from that source.
/// </summary>
public sealed class OtherIncomeLine
{
    public string Source { get; set; } = string.Empty;

    public string Details { get; set; } = string.Empty;

    public long Amount { get; set; }
}

/// <summary>
/// A cash receipt for other money received by the school: a grant, the sale of goods, a
/// donation and the like. Every other-income row of a saved session is one
/// <see cref="OtherIncomeLine"/>; the total is recomputed from those rows.
/// </summary>
public sealed class OtherIncomeReceiptDocument : ReceiptDocument
{
    /// <summary>Who gave the money or bought from the school.</summary>
    [DisplayName("Received from")]
    public string PayerName { get; set; } = string.Empty;

    [DisplayName("Paid into")]
    public string CashAccount { get; set; } = string.Empty;

    public List<OtherIncomeLine> Lines { get; set; } = new();

    [DisplayName("Total received")]
    public long Total => Lines.Sum(l => l.Amount);

    public override long AmountReceived => Total;
}

/// <summary>
/// Turns the service's Library-shaped data (a receipt header plus its lines, or the saved
/// session's rows on their own) into the print-side document such a receipt prints from,
/// keeping the Library layer free of any need to know about receipt layout.
/// </summary>
public static class ReceiptMapper
{
    /// <summary>
    /// Printed in place of a payer, account, source or details that are missing or cannot be
    /// resolved, so those cells are never blank.
    /// </summary>
    private const string Dash = "—";

    /// <summary>
    /// Builds a fee-type receipt from a transaction header, its lines and the receipt's own
    /// number, dropping rows the original session saved with nothing for the cash register to
    /// act on (nothing due, discounted or paid and nothing left owed) so the printed receipt
    /// carries only lines that actually happened.
    /// </summary>
    public static FeeReceiptDocument Fee(
        long receiptNumber,
        ReceiptHeaderDto? header,
        IEnumerable<ReceiptLineDto> lines,
        SchoolIdentity school,
        string fallbackAcademicYear,
        IEnumerable<EarlierFeePaymentDto>? earlier = null)
    {
        // A line is kept if any of its four amounts is non-zero: a line due 0 but with 5,000 still
        // owed stays, while an all-zero line is dropped.
        var receiptLines = lines
            .Where(l => l.AmountDue != 0 || l.Discount != 0 || l.AmountPaid != 0 || l.Balance != 0)
            .Select(l => new FeeReceiptLine
            {
                FeeCode = l.FeeCode,
                FeeName = l.FeeName,
                AmountDue = l.AmountDue,
                Discount = l.Discount,
                AmountPaid = l.AmountPaid,
                Balance = l.Balance,
            })
            .ToList();

        return new FeeReceiptDocument
        {
            School = school,
            ReceiptNumber = receiptNumber,
            TransactionDate = header?.TransactionDate ?? DateTime.Today,
            AcademicYear = NonBlank(header?.AcademicYear) ?? fallbackAcademicYear,
            StudentName = header?.StudentFullName ?? string.Empty,
            StudentCode = header?.StudentCode ?? string.Empty,
            ClassCode = header?.ClassCode ?? string.Empty,
            ClassName = header?.ClassName ?? string.Empty,
            Details = NonBlank(header?.TransactionDetails),
            Lines = receiptLines,
            TotalPaid = header?.TotalAmountPaid ?? receiptLines.Sum(r => r.AmountPaid),
            TotalBalance = header?.TotalBalance ?? receiptLines.Sum(r => r.Balance),
            EarlierPayments = (earlier ?? []).Select(e => new EarlierPayment
            {
                ReceiptNumber = e.ReceiptNumber,
                Date = e.TransactionDate,
                Details = e.TransactionDetails,
                Amount = e.Amount,
            }).ToList(),
        };
    }

    /// <inheritdoc cref="Fee"/>
    public static ServiceReceiptDocument Service(
        long receiptNumber,
        ReceiptHeaderDto? header,
        IEnumerable<ServiceReceiptLineDto> lines,
        SchoolIdentity school,
        string fallbackAcademicYear)
    {
        // Same filter as for fee receipts but without a discount column, so a line is kept if it
        // has any amount due, paid or owed.
        var receiptLines = lines
            .Where(l => l.AmountDue != 0 || l.AmountPaid != 0 || l.Balance != 0)
            .Select(l => new ServiceReceiptLine
            {
                ServiceName = l.ServiceName,
                AmountDue = l.AmountDue,
                AmountPaid = l.AmountPaid,
                Balance = l.Balance,
            })
            .ToList();

        return new ServiceReceiptDocument
        {
            School = school,
            ReceiptNumber = receiptNumber,
            TransactionDate = header?.TransactionDate ?? DateTime.Today,
            AcademicYear = NonBlank(header?.AcademicYear) ?? fallbackAcademicYear,
            StudentName = header?.StudentFullName ?? string.Empty,
            StudentCode = header?.StudentCode ?? string.Empty,
            ClassCode = header?.ClassCode ?? string.Empty,
            ClassName = header?.ClassName ?? string.Empty,
            Details = NonBlank(header?.TransactionDetails),
            Lines = receiptLines,
            TotalPaid = header?.TotalAmountPaid ?? receiptLines.Sum(r => r.AmountPaid),
            TotalBalance = header?.TotalBalance ?? receiptLines.Sum(r => r.Balance),
        };
    }

    /// <summary>
    /// Builds an other-income receipt from the saved session's rows, keeping only the
    /// other-income ones and naming accounts from <paramref name="accountNames"/>.
    /// </summary>
    public static OtherIncomeReceiptDocument OtherIncome(
        long receiptNumber,
        IEnumerable<Collection> rows,
        IReadOnlyDictionary<long, string> accountNames,
        SchoolIdentity school,
        string academicYear)
    {
        // Only other-income rows become lines, and any other rows in the session are ignored.
        var incomeRows = rows.Where(c => c.IsOtherIncome).ToList();
        // The date, payer and cash account are read from the first income row alone, so later rows
        // with a different payer or account do not show on the receipt. With no income rows the
        // receipt has today's date, dashes, no lines and a total of 0.
        var first = incomeRows.FirstOrDefault();
        return new OtherIncomeReceiptDocument
        {
            School = school,
            ReceiptNumber = receiptNumber,
            TransactionDate = first?.TransactionDate ?? DateTime.Today,
            AcademicYear = academicYear,
            PayerName = NonBlank(first?.PayerName) ?? Dash,
            CashAccount = first is not null && accountNames.TryGetValue(first.CashAccount, out var cashName) ? cashName : Dash,
            Lines = incomeRows.Select(c => new OtherIncomeLine
            {
                Source = c.IncomeAccount is { } a && accountNames.TryGetValue(a, out var name) ? name : Dash,
                Details = NonBlank(c.TransactionDetails) ?? Dash,
                Amount = c.AmountReceived,
            }).ToList(),
        };
    }

    /// <summary>
    /// Turns null, empty and whitespace-only text into null so the ?? fallbacks apply, and trims
    /// anything else, for example " Cash " becomes "Cash".
    /// </summary>
    private static string? NonBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
