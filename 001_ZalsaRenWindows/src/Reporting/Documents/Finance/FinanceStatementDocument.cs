/*
 * Holds the figures of a dated income or expenditure statement and of the combined account that
 * sets one against the other. Every count and total is a read-only property summed afresh from the
 * lines on each read, so nothing is cached, editing a Rows list changes the totals at once, and
 * empty lists give zero. Statement lines roll up into a month, and months into the grand total. In
 * the combined account, IsIncome splits the sections between two totals whose difference is the
 * net balance.
 */
using System.ComponentModel;
using System.Linq;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Finance;

/// <summary>
/// A statement of income or of expenditure over a period: the dated lines grouped
/// by month, a total for each month and a grand total for the period.
/// </summary>
public sealed class FinanceStatementDocument : ISchoolDocument
{
    public SchoolIdentity School { get; set; } = new();

    public string Title { get; set; } = string.Empty;

    [DisplayName("Academic year")]
    public string AcademicYear { get; set; } = string.Empty;

    /// <summary>The reporting period.</summary>
    public string Period { get; set; } = string.Empty;

    [DisplayName("Summarised")]
    public bool IsSummary { get; set; }

    public List<StatementMonth> Months { get; set; } = [];

    [DisplayName("Number of transactions")]
    public int TransactionCount => Months.Sum(m => m.Count);

    [DisplayName("Grand total")]
    public decimal GrandTotal => Months.Sum(m => m.Total);
}

public sealed class StatementMonth
{
    [DisplayName("Month")]
    public string MonthLabel { get; set; } = string.Empty;

    public List<StatementLine> Rows { get; set; } = [];

    [DisplayName("Number of transactions")]
    public int Count => Rows.Sum(r => r.Count);

    [DisplayName("Month total")]
    public decimal Total => Rows.Sum(r => r.Amount);
}

public sealed class StatementLine
{
    public DateTime Date { get; set; }

    public string Reference { get; set; } = string.Empty;

    public string Details { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    public string Head { get; set; } = string.Empty;

    [DisplayName("Head code")]
    public string HeadCode { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to 1, so an ordinary line counts as one transaction in the month and document
    /// counts.
    /// </summary>
    public int Count { get; set; } = 1;

    public decimal Amount { get; set; }
}

/// <summary>
/// Income set against expenditure over a period, with the net balance.
/// </summary>
public sealed class IncomeExpenditureDocument : ISchoolDocument
{
    public SchoolIdentity School { get; set; } = new();

    public string Title { get; set; } = string.Empty;

    [DisplayName("Academic year")]
    public string AcademicYear { get; set; } = string.Empty;

    public string Period { get; set; } = string.Empty;

    /// <summary>One section per month of income or of expenditure.</summary>
    public List<StatementSection> Sections { get; set; } = [];

    [DisplayName("Summarised")]
    public bool IsSummary { get; set; }

    [DisplayName("Total income")]
    public decimal TotalIncome => Sections.Where(s => s.IsIncome).Sum(s => s.Total);

    [DisplayName("Total expenditure")]
    public decimal TotalExpenditure => Sections.Where(s => !s.IsIncome).Sum(s => s.Total);

    /// <summary>The surplus (+) or deficit (−) closing the period.</summary>
    [DisplayName("Net balance")]
    public decimal NetBalance => TotalIncome - TotalExpenditure;
}

/// <summary>One month of income or of expenditure.</summary>
public sealed class StatementSection
{
    [DisplayName("Section")]
    public string SectionLabel { get; set; } = string.Empty;

    [DisplayName("Month")]
    public string MonthLabel { get; set; } = string.Empty;

    /// <summary>True for money in; false for money out.</summary>
    [DisplayName("Money in")]
    public bool IsIncome { get; set; }

    public List<StatementLine> Rows { get; set; } = [];

    [DisplayName("Number of transactions")]
    public int Count => Rows.Sum(r => r.Count);

    [DisplayName("Month total")]
    public decimal Total => Rows.Sum(r => r.Amount);
}
