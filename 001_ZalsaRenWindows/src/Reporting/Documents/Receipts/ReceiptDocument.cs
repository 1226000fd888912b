/*
 * The data a receipt template prints. A base class carries the school, receipt number, date,
 * academic year and QR link, and each payment kind supplies AmountReceived. Fee receipts add the
 * student, per-fee lines and earlier payments. The totals of due and discount are summed from the
 * lines, while paid and balance are stored values the caller must set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Receipts;

/// <summary>A receipt for a payment, with the school's name on it.</summary>
public abstract class ReceiptDocument : ISchoolDocument
{
    /// <summary>
    /// Shared by every receipt kind, so one template can bind the school block for any of them.
    /// </summary>
    public SchoolIdentity School { get; set; } = new();

    /// <summary>
    /// ForReceipt in SampleVerification stamps this number into the verification link.
    /// </summary>
    [DisplayName("Receipt number")]
    public long ReceiptNumber { get; set; }

    [DisplayName("Transaction date")]
    public DateTime TransactionDate { get; set; }

    [DisplayName("Academic year")]
    public string AcademicYear { get; set; } = string.Empty;

    /// <summary>How much was received, so the same template can show any kind of payment.</summary>
    [DisplayName("Amount received")]
    public abstract long AmountReceived { get; }

    /// <summary>
    /// The link for the QR code on the receipt — a signed link to the page that
    /// confirms the school issued it.
    /// </summary>
    [DisplayName("Verification link")]
    [Description(
        "Encoded in the receipt's QR code. A signed link to the page that confirms the school issued it.")]
    public string QrContent { get; set; } = string.Empty;
}

/// <summary>One fee line on a payment receipt.</summary>
public sealed class FeeReceiptLine
{
    /// <summary>
    /// One row of the receipt's fee table.
    /// </summary>
    [DisplayName("Fee code")]
    public string FeeCode { get; set; } = string.Empty;

    [DisplayName("Fee")]
    public string FeeName { get; set; } = string.Empty;

    [DisplayName("Amount due")]
    public long AmountDue { get; set; }

    /// <summary>
    /// Summed into TotalDiscount.
    /// </summary>
    public long Discount { get; set; }

    [DisplayName("Paid now")]
    public long AmountPaid { get; set; }

    /// <summary>
    /// Stored on the line and never recalculated from the line's other amounts.
    /// </summary>
    public long Balance { get; set; }
}

/// <summary>An earlier payment against the student's account.</summary>
public sealed class EarlierPayment
{
    /// <summary>
    /// Refers to a receipt issued before this one.
    /// </summary>
    [DisplayName("Receipt number")]
    public long ReceiptNumber { get; set; }

    public DateTime Date { get; set; }

    public long Amount { get; set; }

    /// <summary>The account and fees the pay covered, for the receipt's Details block.</summary>
    public string Details { get; set; } = string.Empty;
}

/// <summary>A fee payment against a student's account.</summary>
/// <remarks>
/// Carries the account's balance as well as the amount paid, whether that balance
/// is zero or a remainder.
/// </remarks>
public sealed class FeeReceiptDocument : ReceiptDocument
{
    /// <summary>Free text the cashier wrote on the receipt's Details block.</summary>
    public string? Details { get; set; }

    [DisplayName("Student")]
    public string StudentName { get; set; } = string.Empty;

    [DisplayName("Student code")]
    public string StudentCode { get; set; } = string.Empty;

    [DisplayName("Class code")]
    public string ClassCode { get; set; } = string.Empty;

    [DisplayName("Class")]
    public string ClassName { get; set; } = string.Empty;

    /// <summary>
    /// Source of TotalDue and TotalDiscount, which sum these lines; an empty list gives 0 for both.
    /// </summary>
    public List<FeeReceiptLine> Lines { get; set; } = new();

    [DisplayName("Total due")]
    public long TotalDue => Lines.Sum(l => l.AmountDue);

    [DisplayName("Total discount")]
    public long TotalDiscount => Lines.Sum(l => l.Discount);

    /// <summary>
    /// Set directly rather than summed from the line AmountPaid values, so it matches them only if
    /// the caller keeps it so.
    /// </summary>
    [DisplayName("Total paid now")]
    public long TotalPaid { get; set; }

    /// <summary>What the account owes afterwards; zero means the fees are met.</summary>
    [DisplayName("Balance still owed")]
    public long TotalBalance { get; set; }

    /// <summary>
    /// Empty unless the account has prior receipts to list.
    /// </summary>
    [DisplayName("Earlier payments")]
    public List<EarlierPayment> EarlierPayments { get; set; } = new();

    /// <summary>
    /// Reports TotalPaid through the base property, so templates written against ReceiptDocument
    /// show a fee receipt's payment.
    /// </summary>
    public override long AmountReceived => TotalPaid;
}
