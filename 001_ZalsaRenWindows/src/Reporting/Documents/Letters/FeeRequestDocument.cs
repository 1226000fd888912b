/*
 * Models a fee request letter as a student header plus fee lines. All four totals are recomputed
 * from Lines on each read, so an empty list gives zeros.
 */
using System.ComponentModel;
using ZalsaRen.Windows.Reporting.Core.Binding;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Letters;

/// <summary>
/// A printable request for tuition fees: what a student owes, broken down, and how
/// much has been paid and the balance.
/// </summary>
public sealed class FeeRequestDocument : ISchoolDocument
{
    public SchoolIdentity School { get; set; } = new();

    [DisplayName("Student")]
    public string StudentName { get; set; } = string.Empty;
    [DisplayName("Student code")]
    public string StudentCode { get; set; } = string.Empty;
    [DisplayName("Class")]
    public string ClassName { get; set; } = string.Empty;
    [DisplayName("Academic year")]
    public string AcademicYear { get; set; } = string.Empty;

    /// <summary>Where the request was issued - typically the school's town.</summary>
    [DisplayName("Place of issue")]
    public string? PlaceOfIssue { get; set; }

    /// <summary>
    /// TotalBalance adds the stored line balances and does not recompute them from the amounts due,
    /// paid and discounted. The lines therefore need to be consistent before they reach this
    /// document.
    /// </summary>
    public List<FeeRequestLine> Lines { get; set; } = [];

    /// <summary>Sum of all fees due.</summary>
    [DisplayName("Total due")]
    public long TotalDue => Lines.Sum(l => l.FeeAmount);

    /// <summary>Sum of all payments received.</summary>
    [DisplayName("Total paid")]
    public long TotalPaid => Lines.Sum(l => l.AmountPaid);

    /// <summary>Sum of all discounts granted.</summary>
    [DisplayName("Total discount")]
    public long TotalDiscount => Lines.Sum(l => l.Discount);

    /// <summary>What the student still owes: the sum of the line balances.</summary>
    [DisplayName("Balance owed")]
    public long TotalBalance => Lines.Sum(l => l.Balance);
}

/// <summary>
/// Amounts are whole numbers held as long. Balance is set by whoever builds the line, and nothing
/// in this class derives it.
/// </summary>
public sealed class FeeRequestLine
{
    [DisplayName("Fee")]
    public string FeeName { get; set; } = string.Empty;

    [DisplayName("Amount due")]
    public long FeeAmount { get; set; }

    [DisplayName("Amount paid")]
    public long AmountPaid { get; set; }
    public long Discount { get; set; }
    public long Balance { get; set; }
}
