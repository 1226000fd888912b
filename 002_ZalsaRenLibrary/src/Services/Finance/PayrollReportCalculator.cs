/*
 * Turns payroll personnel rows into a report view and its totals. Filter narrows rows lazily by
 * period, search text and payment state, then orders and materialises them once. Summarise reduces
 * a collection into a PersonnelSummary whose ratios guard against zero divisors. MaskAccount
 * shortens account numbers for display, and no method holds state.
 */
using ZalsaRen.Library.Models.DTOs.Payroll;

namespace ZalsaRen.Library.Services.Finance;

/// The portfolio-level position behind a payroll module's personnel report.
#pragma warning disable MA0048 // File name must match type name
public sealed record PersonnelSummary(
    int EntryCount,
    int Headcount,
    long GrossEarnings,
    long TotalDeductions,
    long NetSalary,
    long Outstanding,
    int UnpaidCount)
{
    /// <summary>
    /// Shared zero instance returned for null or empty input; its average and both ratios fall back
    /// to 0.
    /// </summary>
    public static readonly PersonnelSummary Empty = new(0, 0, 0, 0, 0, 0, 0);

    /// <summary>The mean net pay per distinct employee, or 0 with no headcount.</summary>
    public long AverageNet => Headcount <= 0 ? 0L : NetSalary / Headcount;

    /// <summary>The share of gross earnings withheld as deductions (0‑1).</summary>
    public double DeductionRatio => GrossEarnings <= 0
        ? 0d
        : (double)TotalDeductions / GrossEarnings;

    /// <summary>The share of net pay still owed to staff (0‑1).</summary>
    public double OutstandingRatio => NetSalary <= 0
        ? 0d
        : (double)Outstanding / NetSalary;
}
#pragma warning restore MA0048

/// <summary>
/// The pure, platform-neutral logic behind a payroll module's personnel report:
/// the portfolio filter, the summary arithmetic, and the privacy mask.
/// No framework types cross the boundary, so the kernel is unit-testable
/// without a database.
/// </summary>
/// <remarks>
/// The report reads a <em>set</em> of payroll periods — one period shows one
/// slip, the report shows the whole employee estate — so it owns its own
/// read model and calculator rather than extending the per-period approval
/// aggregate.
/// </remarks>
#pragma warning disable SA1204
public static class PersonnelReportCalculator
#pragma warning restore SA1204
{
    /// <summary>
    /// Filter and order the personnel rows: newest period first, then the
    /// largest outstanding balance, then name — the staff who most need
    /// attention surface first.
    /// </summary>
    /// <param name="periodId">When given, keep only that period's entries (account scoping).</param>
    /// <param name="search">A case-insensitive substring over name, department, grade and bank.</param>
    /// <param name="state">The payment-state band the planner is isolating.</param>
    public static List<PayrollPersonnelRowDto> Filter(
        IEnumerable<PayrollPersonnelRowDto>? rows,
        long? periodId = null,
        string? search = null,
        PayrollStateFilter state = PayrollStateFilter.All)
    {
        // A null source becomes an empty sequence, so the method returns an empty list rather than
        // throwing.
        var scope = rows ?? Array.Empty<PayrollPersonnelRowDto>();

        if (periodId.HasValue)
        {
            var id = periodId.Value;
            scope = scope.Where(r => r.PeriodId == id);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Whitespace-only search is skipped above; a padded term is trimmed so ' Smith '
            // matches 'Smith'. The account number is searched unmasked, and a null or empty field
            // never matches.
            var term = search.Trim();
            scope = scope.Where(r =>
                Has(r.EmployeeName, term)
                || Has(r.DepartmentName, term)
                || Has(r.GradeName, term)
                || Has(r.BankName, term)
                || Has(r.BankAccountNumber, term));
        }

        // States are matched by exact, case-sensitive string equality, but Outstanding tests the
        // balance itself, so a positive balance passes under any state label; All keeps every row.
        scope = state switch
        {
            PayrollStateFilter.Outstanding => scope.Where(r => r.Outstanding > 0),
            PayrollStateFilter.Unpaid => scope.Where(r => r.PaymentState == "Unpaid"),
            PayrollStateFilter.PartlyPaid => scope.Where(r => r.PaymentState == "Partly paid"),
            PayrollStateFilter.Paid => scope.Where(r => r.PaymentState == "Paid"),
            _ => scope,
        };

        // The latest year and month come first; within one period a larger outstanding balance
        // leads, e.g. 500 before 0, and ties fall back to case-insensitive name order.
        return scope
            .OrderByDescending(r => r.PeriodYear)
            .ThenByDescending(r => r.PeriodMonth)
            .ThenByDescending(r => r.Outstanding)
            .ThenBy(r => r.EmployeeName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static bool Has(string? value, string term) =>
        !string.IsNullOrEmpty(value)
        && value.Contains(term, StringComparison.OrdinalIgnoreCase);

    /// <summary>Totals and the distinct-employee headcount across rows.</summary>
    public static PersonnelSummary Summarise(
        IReadOnlyCollection<PayrollPersonnelRowDto>? rows)
    {
        if (rows is null || rows.Count == 0)
        {
            return PersonnelSummary.Empty;
        }

        // EntryCount counts rows while Headcount counts distinct EmployeeId values, so one
        // employee across three periods gives 3 and 1. UnpaidCount counts rows with a positive
        // balance, whatever their PaymentState.
        return new PersonnelSummary(
            rows.Count,
            rows.Select(r => r.EmployeeId).Distinct().Count(),
            rows.Sum(r => r.GrossEarnings),
            rows.Sum(r => r.TotalDeductions),
            rows.Sum(r => r.NetSalary),
            rows.Sum(r => r.Outstanding),
            rows.Count(r => r.Outstanding > 0));
    }

    /// <summary>
    /// Mask a bank account for display (privacy discipline) — the last
    /// four digits only, so a produced report never spills a full account
    /// number. Empty when there is no account to mask.
    /// </summary>
    public static string MaskAccount(string? accountNumber)
    {
        // Surrounding whitespace is dropped before measuring, so a blank or whitespace-only
        // account yields an empty string.
        var value = (accountNumber ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            return string.Empty;
        }

        // Longer than four characters keeps the last four: '12345678' becomes '••••5678'. Four or
        // fewer are fully hidden, one dot per character, so '1234' becomes '••••'.
        return value.Length > 4
            ? "••••" + value[^4..]
            : new string('•', value.Length);
    }
}
