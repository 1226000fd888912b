/*
 * Tags payslip rows, so item lines and the gross, deductions and net bands can share one list.
 */
namespace ZalsaRen.Windows.Reporting.Documents.Payroll;

/// <summary>
/// Whether a payslip row is an item line, the gross-wages band, the
/// deductions band or the net-to-pay band.
/// </summary>
public enum PayslipRowKind
{
    Item,
    Gross,
    Deductions,
    Net,
}
