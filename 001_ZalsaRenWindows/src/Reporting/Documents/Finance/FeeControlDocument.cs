/*
 * Models the bursar's fee control sheet as a three-level tree: the document holds classes, and
 * each class holds student lines. Only the lines store amounts. Every class and sheet total is a
 * read-only sum recalculated on each access, so adding or editing lines updates all totals without
 * any refresh step. Collection percentages count discounts as collected alongside payments.
 */
using System.ComponentModel;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Finance;

/// <summary>
/// The bursar's fee control sheet: every student in an academic year what they are
/// due, what they have paid and what they still owe.
/// </summary>
public sealed class FeeControlDocument : ISchoolDocument {
    public SchoolIdentity School { get; set; } = new();

    [DisplayName("Academic year")]
    public string AcademicYear { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    /// <summary>What the sheet is showing, in words.</summary>
    public string Filter { get; set; } = string.Empty;

    /// <summary>
    /// Every sheet-level total and count below is summed from this list, so an empty list yields
    /// zero for all of them.
    /// </summary>
    public List<FeeControlClass> Classes { get; set; } = new();

    [DisplayName("Number of students")]
    public int StudentCount => Classes.Sum(c => c.Count);

    [DisplayName("Total due")]
    public decimal TotalDue => Classes.Sum(c => c.TotalDue);

    [DisplayName("Total paid")]
    public decimal TotalPaid => Classes.Sum(c => c.TotalPaid);

    [DisplayName("Total discount")]
    public decimal TotalDiscount => Classes.Sum(c => c.TotalDiscount);

    [DisplayName("Total outstanding")]
    public decimal TotalBalance => Classes.Sum(c => c.TotalBalance);

    /// <summary>
    /// Worked from the summed totals rather than by averaging class percentages, so larger classes
    /// weigh more. For example, due 100000, paid 60000 and discount 15000 pass 75000 against 100000
    /// to Money.Percent.
    /// </summary>
    [DisplayName("Collected")]
    public decimal PercentPaid => Money.Percent(TotalPaid + TotalDiscount, TotalDue);

    /// <summary>
    /// The sum of each class's owing count, so a student is counted once within their class.
    /// </summary>
    [DisplayName("Students still owing")]
    public int Owing => Classes.Sum(c => c.Owing);
}

/// <summary>One class in the sheet, and every student in it.</summary>
public sealed class FeeControlClass {
    [DisplayName("Class")]
    public string ClassName { get; set; } = string.Empty;

    [DisplayName("Class code")]
    public string ClassCode { get; set; } = string.Empty;

    public List<FeeControlLine> Students { get; set; } = new();

    [DisplayName("Number of students")]
    public int Count => Students.Count;

    [DisplayName("Total due")]
    public decimal TotalDue => Students.Sum(s => s.FeeDue);

    [DisplayName("Total paid")]
    public decimal TotalPaid => Students.Sum(s => s.Paid);

    [DisplayName("Total discount")]
    public decimal TotalDiscount => Students.Sum(s => s.Discount);

    [DisplayName("Total outstanding")]
    public decimal TotalBalance => Students.Sum(s => s.Balance);

    [DisplayName("Collected")]
    public decimal PercentPaid => Money.Percent(TotalPaid + TotalDiscount, TotalDue);

    /// <summary>
    /// Only a strictly positive balance counts as owing; a zero or negative balance does not.
    /// </summary>
    [DisplayName("Students still owing")]
    public int Owing => Students.Count(s => s.Balance > 0);
}

/// <summary>One row: a student's position against the academic year's school fees.</summary>
public sealed class FeeControlLine {
    [DisplayName("Registration no.")]
    public string StudentCode { get; set; } = string.Empty;

    [DisplayName("Full name")]
    public string FullName { get; set; } = string.Empty;

    [DisplayName("Fees due")]
    public decimal FeeDue { get; set; }

    public decimal Paid { get; set; }

    public decimal Discount { get; set; }

    /// <summary>
    /// Stored as given rather than derived from fees due, payment and discount. The totals
    /// therefore trust this value even if it does not equal FeeDue - Paid - Discount.
    /// </summary>
    [DisplayName("Outstanding")]
    public decimal Balance { get; set; }

    /// <summary>
    /// Paid plus discount against fees due for this one student, the same rule the class and sheet
    /// figures use.
    /// </summary>
    [DisplayName("Collected")]
    public decimal PercentPaid => Money.Percent(Paid + Discount, FeeDue);
}
