/*
 * Computes one employee's payroll entry and its lines from a resolved component set, with no I/O.
 * Base salary seeds the running gross. Enabled components are then applied in the order given:
 * earnings grow gross, and every other type adds to the deductions. After that, outstanding
 * advances are recovered oldest first from what remains, each capped so the remainder never goes
 * below zero. The entry, its lines and the per-advance recoveries are returned together so the
 * caller can persist them and write each recovered amount back onto its advance.
 */
using ZalsaRen.Library.Models.DTOs.Payroll;
using ZalsaRen.Library.Models.Payroll;

namespace ZalsaRen.Library.Services.Payroll;

/// <summary>
/// Pure payroll arithmetic — no I/O, no state, no database.
///
/// Extracted so the rules that decide what salary staff are owed
/// can be unit-tested directly. The orchestrator owns querying and
/// persistence; this owns only "given these numbers, what do we
/// owe?". Keeping the math here is what stops the orchestrator
/// becoming a mixture of data-fetching and financial rules that
/// could only be tested through a live database.
/// </summary>
public static class PayrollCalculator
{
    /// <summary>
    /// Base name for a recovery line the calculator emits for a
    /// due advance. Bare — it doubles as the stable grouping
    /// key the UI uses to constrain how many cash advances an
    /// employee keeps in a period. Loans
    /// carry a "Loan Recovery" variant so the ledger narration
    /// can reflect the allowance kind; the UI groups by this
    /// base so a loan and a cash advance never both apply — a
    /// rule owned by the constraint, not by the spelling.
    /// </summary>
    public const string AdvanceRecoveryLineName = "Salary Advance Recovery";

    /// <summary>
    /// The recovery-line name for a specific advance. Disambiguates
    /// multiple advances for the same employee in the same period:
    /// two separate advances would otherwise collapse into one
    /// payroll-entry-line row under <c>UNIQUE
    /// (payroll_entry_id, component_name)</c>. The granted-month
    /// suffix is stable (set at grant, never edited) and makes each
    /// recovery line uniquely traceable in the payroll preview UI.
    /// </summary>
    public static string RecoveryLineNameFor(SalaryAdvance advance)
    {
        // Produces the base name followed by the grant month as an abbreviated month name and
        // four-digit year, formatted with the current culture.
        return $"{AdvanceRecoveryLineName} ({advance.GrantedOn:MMM yyyy})";
    }

    /// <summary>
    /// Build the entry and its lines for one employee from their
    /// resolved component set.
    ///
    /// PercentOfBase components are evaluated against the FIXED
    /// grade / base salary. PercentOfGross components are evaluated
    /// against the running gross — base plus the earnings already
    /// applied — so component order decides what they are computed on.
    ///
    /// Advance recovery is computed LAST — against the gross AFTER
    /// every other component has applied. An
    /// advance is repaid out of take-home; if other recurring
    /// deductions have already taken what the member is owed, only
    /// the remainder funds the repayment, and the advance stays
    /// outstanding to be recovered in a later period. Each recovery
    /// is capped at what remains, and once nothing remains no further
    /// recovery lines are emitted, so recoveries never push net below
    /// zero. The caller passes the member's outstanding
    /// advances (live for preview, configured for the persisted
    /// snapshot); the calculator returns them alongside the
    /// computation so the caller can write each allocated amount
    /// back onto its advance.
    /// </summary>
    public static PayrollComputation Compute(
        EmployeePaySummaryDto summary,
        long periodId,
        long schoolId,
        long employeeId,
        IReadOnlyList<SalaryAdvance>? advances = null)
    {
        // Only the summary is checked; a null advances list simply means nothing is recovered.
        ArgumentNullException.ThrowIfNull(summary);

        // The base amount stays fixed for every PercentOfBase component, while gross starts equal
        // to it and only ever grows.
        var baseAmount = summary.BaseSalary;
        long gross = baseAmount;
        long deductions = 0;

        // The base line is always first and has no component id.
        var lines = new List<PayrollEntryLine>
        {
            new()
            {
                LineType      = "Base",
                ComponentName = "Base Salary",
                Amount        = baseAmount,
            },
        };

        // Components are applied in the order the summary supplies them, and that order changes
        // PercentOfGross results.
        foreach (var c in summary.Components)
        {
            if (!c.IsEnabled)
            {
                continue;
            }

            // Percentages are computed in floating point and truncated toward zero. With a base of
            // 100000, a 10% PercentOfBase earning gives 10000, and a following 5% PercentOfGross
            // gives 110000 * 5 / 100 = 5500. Any other method takes the value as a fixed amount,
            // dropping any fraction.
            long amount = c.CalculationMethod switch
            {
                "PercentOfBase"  => (long)(baseAmount * c.EffectiveValue / 100.0),
                // v1.21.0: Percent of Gross is
                // SEQUENTIAL — it resolves against the running gross,
                // which counts only the earnings already applied
                // (gross running-sum starts at base and only ever
                // grows by Earnings). Priority therefore decides which
                // earnings a Variable allowance is computed on: top
                // priority resolves on base alone, and each lower-
                // priority Variable pays on base plus the allowances
                // applied above it. Because deductions accrue to
                // TotalDeductions and are only subtracted at net
                // calculation, they never contaminate this running
                // sum — a Percent of Gross component is always reading
                // gross (earnings) alone, whatever the surrounding
                // deductions.
                "PercentOfGross" => (long)(gross * c.EffectiveValue / 100.0),
                _                => (long)c.EffectiveValue,
            };

            lines.Add(new PayrollEntryLine
            {
                ComponentId   = c.ComponentId,
                ComponentName = c.ComponentName,
                LineType      = c.ComponentType,
                Amount        = amount,
            });

            // Only the exact string "Earning" grows gross; every other component type is counted
            // as a deduction.
            if (c.ComponentType == "Earning")
            {
                gross += amount;
            }
            else
            {
                deductions += amount;
            }
        }

        // Recover outstanding advances from take-home PAY — a pay-day
        // deduction, so it reads net from the running amount as it is
        // reduced across recoveries — against the gross AFTER every
        // recurring component has applied, capped at what remains so
        // recoveries never drive net below zero.
        // Advances are taken oldest first; each recovered advance gets
        // its own line and the recovery accumulates into the deduction
        // total. Once nothing remains the loop stops. The unapplied
        // remainder carries to a later period because the caller
        // persists the amount on the advance via
        // SalaryAdvanceDao.ApplyRecovery.
        var recoveries = new List<AdvanceRecovery>();
        // A null or empty advance list skips recovery entirely, leaving the recoveries list empty.
        if (advances is not null && advances.Count > 0)
        {
            // If recurring deductions already meet or exceed gross, this clamps to zero and no
            // advance is recovered this period.
            long netAvailable = Math.Max(0L, gross - deductions);
            // Ties on grant date are broken by id, so the same inputs always allocate the same
            // amounts to the same advances.
            foreach (var advance in advances
                         .OrderBy(a => a.GrantedOn)
                         .ThenBy(a => a.Id))
            {
                // Stops at the first advance that cannot be funded, so later advances get no line
                // rather than a zero line.
                if (netAvailable <= 0)
                {
                    break;
                }
                // Take-home of 10000 with two 6000 instalments gives 6000 to the older advance and
                // 4000 to the newer one, leaving 0, which stops the loop.
                long recovery = Math.Min(advance.InstalmentAmount, netAvailable);
                // This can only trigger when the instalment itself is zero or negative, because
                // the remainder is positive here; such an advance is skipped without a line.
                if (recovery <= 0)
                {
                    continue;
                }
                // Recovery lines have no component id and are linked back to their advance through
                // the source advance id.
                lines.Add(new PayrollEntryLine
                {
                    ComponentId     = null,
                    ComponentName   = RecoveryLineNameFor(advance),
                    LineType        = "Deduction",
                    Amount          = recovery,
                    SourceAdvanceId = advance.Id,
                });
                recoveries.Add(new AdvanceRecovery(advance.Id, recovery));
                // Recoveries raise total deductions but never touch gross, so net falls by exactly
                // the amount recovered.
                deductions += recovery;
                netAvailable -= recovery;
            }
        }

        // Every computed entry starts as Pending with nothing paid. Net is gross minus all
        // deductions, recoveries included.
        var entry = new PayrollEntry
        {
            SchoolId        = schoolId,
            PayrollPeriodId = periodId,
            EmployeeId      = employeeId,
            GradeId         = summary.GradeId,
            BaseSalary      = baseAmount,
            GrossEarnings   = gross,
            TotalDeductions = deductions,
            NetSalary       = gross - deductions,
            Status          = "Pending",
            AmountPaid      = 0,
        };

        // Lines are ordered base first, then components in input order, then recoveries from
        // oldest advance to newest.
        return new PayrollComputation(entry, lines, recoveries);
    }
}

/// <summary>
/// The result of computing one employee's payroll: the entry (with
/// its totals), its lines, and the advance recoveries applied.
/// Bundled so the UI can show a per-employee breakdown — what was
/// earned, what was deducted, and which advances were recovered.
/// </summary>
public sealed record PayrollComputation(
    PayrollEntry Entry,
    List<PayrollEntryLine> Lines,
    List<AdvanceRecovery> Recoveries);
