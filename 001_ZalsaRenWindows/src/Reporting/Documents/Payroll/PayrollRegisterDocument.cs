/*
 * Holds an already-calculated payroll for printing, grouped by pay period. Each period group sums
 * its employee lines, and the document sums its period groups. Every total is recomputed on each
 * read, so editing Rows or Periods updates all figures.
 */
using System.ComponentModel;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Payroll;

/// <summary>
/// One employee's payroll for a period: what they earned, what was deducted and what they
/// take home. This document only presents figures that were already calculated.
/// </summary>
public sealed class PayrollRegisterLine
{
    [DisplayName("Employee")]
    public string EmployeeName { get; set; } = string.Empty;

    [DisplayName("Department")]
    public string DepartmentName { get; set; } = string.Empty;

    public string Grade { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    [DisplayName("Base salary")]
    public decimal BaseSalary { get; set; }

    [DisplayName("Gross")]
    public decimal GrossEarnings { get; set; }

    [DisplayName("Deductions")]
    public decimal TotalDeductions { get; set; }

    [DisplayName("Net pay")]
    public decimal NetSalary { get; set; }

    /// <summary>
    /// A false value here is what counts a line as not yet paid in the totals.
    /// </summary>
    [DisplayName("Handed over")]
    public bool IsPaid { get; set; }
}

/// <summary>
/// One pay period's payroll, the employees on it and the totals the school cares about:
/// gross, deductions, net, and how many lines are still unpaid.
/// </summary>
public sealed class PayrollPeriodGroup
{
    [DisplayName("Period")]
    public string PeriodName { get; set; } = string.Empty;

    public List<PayrollRegisterLine> Rows { get; set; } = new();

    [DisplayName("Number of employees")]
    public int Count => Rows.Count;

    [DisplayName("Total gross")]
    public decimal TotalGross => Rows.Sum(r => r.GrossEarnings);

    [DisplayName("Total deductions")]
    public decimal TotalDeductions => Rows.Sum(r => r.TotalDeductions);

    [DisplayName("Total net")]
    public decimal TotalNet => Rows.Sum(r => r.NetSalary);

    /// <summary>
    /// Counts the lines not handed over, not the amount still owed: two unpaid employees give 2,
    /// whatever their net pay.
    /// </summary>
    [DisplayName("Not yet paid")]
    public int Unpaid => Rows.Count(r => !r.IsPaid);
}

/// <summary>
/// The payroll register, one group per pay period the report covers, with totals across
/// all periods.
/// </summary>
public sealed class PayrollRegisterDocument : ISchoolDocument
{
    public SchoolIdentity School { get; set; } = new();

    public string Title { get; set; } = string.Empty;

    public string Filter { get; set; } = string.Empty;

    public List<PayrollPeriodGroup> Periods { get; set; } = new();

    /// <summary>
    /// Counts lines across periods, so an employee listed in two periods is counted twice.
    /// </summary>
    [DisplayName("Number of employees")]
    public int EntryCount => Periods.Sum(p => p.Count);

    [DisplayName("Total gross")]
    public decimal TotalGross => Periods.Sum(p => p.TotalGross);

    [DisplayName("Total deductions")]
    public decimal TotalDeductions => Periods.Sum(p => p.TotalDeductions);

    [DisplayName("Total net")]
    public decimal TotalNet => Periods.Sum(p => p.TotalNet);

    [DisplayName("Not yet paid")]
    public int Unpaid => Periods.Sum(p => p.Unpaid);
}
