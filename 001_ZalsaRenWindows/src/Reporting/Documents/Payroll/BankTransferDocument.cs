/*
 * Holds a bank transfer schedule as a tree the report binds to: the document carries the letter's
 * fields and a list of pay periods, and each period carries its transfer lines. Nothing here
 * stores a count or a total. TransferCount, TotalNet, each period's Count and Total, and
 * IsSinglePeriod are all worked out from the lines each time they are read, so they always follow
 * the rows that were added. An empty schedule reads as zero transfers, a zero total, and not a
 * single period.
 */
using System.ComponentModel;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Payroll;

/// <summary>
/// The bank transfer schedule for one run: one section per number of pay period, with each employee's net
/// pay and bank account. The source for <c>BankTransfer.*.rdlc</c>.
/// </summary>
/// <remarks>
/// A schedule covering several pay periods lists every employee once per period, so <see cref="TransferCount"/>
/// and <see cref="TotalNet"/> are the figures to set against the bank's batch total—the detail in
/// <see cref="Periods"/> is what sums to them.
/// </remarks>
public sealed class BankTransferDocument : ISchoolDocument
{
    /// <summary>The school, from the report's embedded letterhead.</summary>
    public SchoolIdentity School { get; set; } = new();

    /// <summary>
    /// The heading printed on the schedule. It is empty by default, and the samples set it to "Bank
    /// transfer schedule".
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// The school's own bank details—the bank, branch, and account—named in the letter to the bank.
    /// </summary>
    [DisplayName("School bank details")]
    public string BankDetails { get; set; } = string.Empty;

    /// <summary>Number of transfers in the schedule—every employee once per pay period.</summary>
    [DisplayName("Number of transfers")]
    public int TransferCount => Periods.Sum(p => p.Count);

    /// <summary>Total to be moved across the whole schedule, every period together.</summary>
    [DisplayName("Total to transfer")]
    public decimal TotalNet => Periods.Sum(p => p.Total);

    /// <summary>
    /// TransferCount, TotalNet and IsSinglePeriod read this list afresh on every access, so
    /// appending to it or replacing it changes all three with no further step.
    /// </summary>
    public List<BankTransferPeriod> Periods { get; set; } = new();

    /// <summary>Employees left off the schedule—no bank account to pay into. Only worth a line when nonzero.</summary>
    [DisplayName("Left off")]
    public int Excluded { get; set; }

    /// <summary>Whether the schedule pays a single pay period.</summary>
    [DisplayName("One month only")]
    public bool IsSinglePeriod => Periods.Count == 1;

    /// <summary>
    /// DateTime.Today is taken when the document is constructed, so a document built before
    /// midnight and printed after it keeps the earlier day unless this is set.
    /// </summary>
    [DisplayName("Letter date")]
    public DateTime LetterDate { get; set; } = DateTime.Today;

    /// <summary>
    /// Free text with no format checked here; it is empty unless set.
    /// </summary>
    [DisplayName("Our reference")]
    public string Reference { get; set; } = string.Empty;

    /// <summary>The pay period a one-period schedule pays, to name it in the letter; for several periods, a
    /// count of them—the per-period breakdown in <see cref="Periods"/> is what names them then.</summary>
    [DisplayName("Period covered")]
    public string PeriodLabel { get; set; } = string.Empty;
}

/// <summary>One pay period's worth of transfers—a section on the schedule, with its own total to reconcile
/// against the bank's statement for that period.</summary>
public sealed class BankTransferPeriod
{
    /// <summary>The pay period being paid—"December 2026".</summary>
    [DisplayName("Period")]
    public string PeriodName { get; set; } = string.Empty;

    /// <summary>Number of transfers in this period—one per employee, which is also how many lines are printed.</summary>
    [DisplayName("Number of transfers")]
    public int Count => Rows.Count;

    /// <summary>Total to be moved in this period—the figure the bank's statement for it must agree with.</summary>
    [DisplayName("Period total")]
    public decimal Total => Rows.Sum(r => r.NetSalary);

    /// <summary>
    /// Count and Total are both derived from this list. A period with no rows still counts as a
    /// section in Periods, so it adds zero transfers and zero money but still makes IsSinglePeriod
    /// false.
    /// </summary>
    public List<BankTransferLine> Rows { get; set; } = new();
}

/// <summary>One transfer line—an employee, the bank, and the account, with the amount.</summary>
public sealed class BankTransferLine
{
    [DisplayName("Employee")]
    public string EmployeeName { get; set; } = string.Empty;

    /// <summary>
    /// Carried for display only; nothing in the schedule groups or totals by it.
    /// </summary>
    [DisplayName("Department")]
    public string DepartmentName { get; set; } = string.Empty;

    /// <summary>Which bank to transfer it to.</summary>
    [DisplayName("Bank")]
    public string BankName { get; set; } = string.Empty;

    /// <summary>The account to transfer it into.</summary>
    [DisplayName("Account number")]
    public string BankAccountNumber { get; set; } = string.Empty;

    /// <summary>The net amount to transfer.</summary>
    [DisplayName("Amount")]
    public decimal NetSalary { get; set; }
}
