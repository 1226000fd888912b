/*
 * Carries what a posted run stores for one employee's payslip and turns it, together with the
 * run's entry lines, the pay profile, the school and the period, into a PayslipDocument. Payslip
 * sorts the lines once, then splits them. Earnings get every line whose type is not exactly
 * "Deduction", and Deductions get the rest, each keeping the sorted order. A null department,
 * grade or profile becomes empty text, and the money figures are copied from the source unchanged.
 */
using ZalsaRen.Library.Models.Payroll;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Payroll;

/// <summary>
/// One employee's payslip, as the persistence layer reads it from a posted run.
/// </summary>
/// <remarks>
/// This is not <see cref="PayslipDocument"/>, on the same argument that <c>ReceiptSource</c> is not
/// <c>ReceiptDocument</c>: the shape a printer needs—the school's letterhead resolved, the rows in their
/// order, the period written out—belongs to the page rather than the tables. A payslip is a record, so the
/// salary figures here are the run's snapshot of them, and <see cref="PayslipMapper"/> builds the rest in
/// one place.
/// </remarks>
public sealed record PayslipSource(
    string EmployeeName,
    string? DepartmentName,
    string? GradeName,
    long GrossEarnings,
    long TotalDeductions,
    long NetSalary,
    DateTime? PaymentDate = null,
    long AmountPaid = 0L,
    long Outstanding = 0L);

/// <summary>
/// Shapes a payroll run's payslip for a printer.
/// </summary>
/// <remarks>
/// The earnings are the lines that are not deductions, with base pay pulled to the top and the rest in
/// order of their component name.
/// </remarks>
public static class PayslipMapper
{
    /// <summary>
    /// A payslip's document from a posted run: the run's lines are the earnings and the deductions, the
    /// figures are the source's, the bank on the slip comes off the employee's pay profile, and the period
    /// and its dates are the ones passed in.
    /// </summary>
    public static PayslipDocument Payslip(
        PayslipSource source,
        IEnumerable<PayrollEntryLine> lines,
        EmployeePayProfile? profile,
        SchoolIdentity school,
        string periodLabel,
        DateTime periodStart,
        DateTime periodEnd)
    {
        // For example, lines named Transport, Base and housing come out as Base, housing,
        // Transport: "Base" sorts to 0 and the rest to 1, then by name ignoring case in the
        // current culture. The type tests are exact, case-sensitive string matches.
        List<PayrollEntryLine> all = lines
            .OrderBy(l => l.LineType == "Base" ? 0 : 1) // base pay first, then the rest by name
            .ThenBy(l => l.ComponentName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // The totals and payment figures come from the source, not from the lines, so the slip
        // shows the run's stored amounts.
        return new PayslipDocument
        {
            School = school,
            EmployeeName = source.EmployeeName,
            DepartmentName = source.DepartmentName ?? string.Empty,
            GradeName = source.GradeName ?? string.Empty,
            BankName = profile?.BankName ?? string.Empty,
            BankAccountNumber = profile?.BankAccountNumber ?? string.Empty,
            PeriodLabel = periodLabel,
            PeriodStart = periodStart,
            PeriodEnd = periodEnd,
            Earnings = all.Where(l => l.LineType != "Deduction").Select(Line).ToList(),
            Deductions = all.Where(l => l.LineType == "Deduction").Select(Line).ToList(),
            GrossEarnings = source.GrossEarnings,
            TotalDeductions = source.TotalDeductions,
            NetSalary = source.NetSalary,
            PaymentDate = source.PaymentDate,
            AmountPaid = source.AmountPaid,
            Outstanding = source.Outstanding,
        };
    }

    /// <summary>
    /// Only the name and amount are kept; the line's type is dropped because the list it lands in
    /// already records it.
    /// </summary>
    private static PayslipLine Line(PayrollEntryLine line) => new()
    {
        ComponentName = line.ComponentName,
        Amount = line.Amount,
    };
}
