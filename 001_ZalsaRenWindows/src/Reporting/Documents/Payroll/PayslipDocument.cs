/*
 * Holds one payslip's printed content: the employee, the pay period, two ordered lists of
 * components, and the run's stored totals as whole-number amounts. The totals are set from outside
 * and never summed from the lines here, so what prints is exactly what was stored, even where the
 * two differ. Salary turns the lists and totals into one sequence of PayslipRow for the page's
 * table. It is rebuilt on every read, so edits to Earnings, Deductions or the totals show up the
 * next time it is read.
 */
using System.ComponentModel;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Payroll;

/// <summary>
/// An employee's payslip for a posted payroll run—the earnings, the deductions, and the net, in the shape a
/// printer renders and the staff room keeps. The source for <c>Payslip.*.rdlc</c>.
/// </summary>
/// <remarks>
/// What this prints is the run's snapshot of the pay, not the pay as it stands today—the run's own lines are
/// the record of what was paid, and a payslip reprinted a year on has to show that, not the staff's current
/// rates.
/// </remarks>
public sealed class PayslipDocument : ISchoolDocument
{
    /// <summary>The school, from the report's embedded letterhead.</summary>
    public SchoolIdentity School { get; set; } = new();

    /// <summary>The employee the payslip is for.</summary>
    [DisplayName("Employee")]
    public string EmployeeName { get; set; } = string.Empty;

    [DisplayName("Department")]
    public string DepartmentName { get; set; } = string.Empty;

    [DisplayName("Grade")]
    public string GradeName { get; set; } = string.Empty;

    [DisplayName("Bank")]
    public string BankName { get; set; } = string.Empty;

    [DisplayName("Bank account")]
    public string BankAccountNumber { get; set; } = string.Empty;

    /// <summary>The pay period named in full—"January 2027".</summary>
    [DisplayName("Period")]
    public string PeriodLabel { get; set; } = string.Empty;

    /// <summary>
    /// This is DateTime.MinValue unless set; PayslipMapper always sets it, along with PeriodEnd.
    /// </summary>
    [DisplayName("Period start")]
    public DateTime PeriodStart { get; set; }

    [DisplayName("Period end")]
    public DateTime PeriodEnd { get; set; }

    /// <summary>The earnings, base pay first then the rest.</summary>
    /// <remarks>
    /// A list rather than a dictionary, even though components are distinct: the payslip shows them in this
    /// order, and a dictionary's order is whatever its hash says it is.
    /// </remarks>
    public List<PayslipLine> Earnings { get; set; } = new();

    /// <summary>The deductions, in their order.</summary>
    public List<PayslipLine> Deductions { get; set; } = new();

    /// <summary>
    /// This is taken as given rather than added up from Earnings. A slip whose lines do not add up
    /// to it still prints this figure as the gross.
    /// </summary>
    [DisplayName("Gross earnings")]
    public long GrossEarnings { get; set; }

    [DisplayName("Total deductions")]
    public long TotalDeductions { get; set; }

    /// <summary>What the bank is paid—the gross less the deductions.</summary>
    [DisplayName("Net salary")]
    public long NetSalary { get; set; }

    /// <summary>The day the salary was paid; null while it has not been.</summary>
    [DisplayName("Paid on")]
    public DateTime? PaymentDate { get; set; }

    /// <summary>What the school has paid of this salary so far.</summary>
    [DisplayName("Amount paid")]
    public long AmountPaid { get; set; }

    /// <summary>What is still owed of this salary. Zero on a salary paid in full.</summary>
    [DisplayName("Still owed")]
    public long Outstanding { get; set; }

    /// <summary>The slip's bottom block—earnings then their gross, deductions then their total, then the net.
    /// Kept as a list because the order here is the order on the page.</summary>
    public List<PayslipRow> Salary
    {
        get
        {
            // The capacity is the component lines plus the three total rows, so 2 earnings and 3
            // deductions give 8 rows.
            List<PayslipRow> rows = new(Earnings.Count + Deductions.Count + 3);
            foreach (PayslipLine line in Earnings)
            {
                // Component rows leave Kind at its default and fill only one amount column, so
                // PayslipRow's Shows flags hide the empty column.
                rows.Add(new PayslipRow { Label = line.ComponentName, Earning = line.Amount });
            }
            // The total rows have no Label; the layout names them from Kind through the Is flags.
            rows.Add(new PayslipRow { Earning = GrossEarnings, Kind = PayslipRowKind.Gross });
            foreach (PayslipLine line in Deductions)
            {
                rows.Add(new PayslipRow { Label = line.ComponentName, Deduction = line.Amount });
            }
            // The deduction total sits in the deduction column, where ShowsDeduction keeps it
            // visible even when it is zero.
            rows.Add(new PayslipRow { Deduction = TotalDeductions, Kind = PayslipRowKind.Deductions });
            // The net goes in the earning column, and ShowsEarning keeps it visible even when it
            // is zero, as on a fully deducted slip.
            rows.Add(new PayslipRow { Earning = NetSalary, Kind = PayslipRowKind.Net });
            return rows;
        }
    }
}

/// <summary>One line of a payslip—a named earning or deduction and its amount.</summary>
public sealed class PayslipLine
{
    /// <summary>
    /// Printed as the row's Label when Salary is built; an empty name gives an unlabelled row.
    /// </summary>
    [DisplayName("Component")]
    public string ComponentName { get; set; } = string.Empty;

    /// <summary>An earning or a deduction—whichever column the line sits in.</summary>
    public long Amount { get; set; }
}
