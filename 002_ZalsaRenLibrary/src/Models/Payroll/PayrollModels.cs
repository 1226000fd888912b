/*
 * Plain data holders for payroll: the pay-component and grade catalogues, monthly periods, the
 * entries a run generates with their lines, salary advances, each employee's pay profile and
 * component overrides, and the history rows that record who changed what. PayrollActor names who
 * acts and from where; PayrollPeriodDeletion is the outcome of deleting a period.
 */
namespace ZalsaRen.Library.Models.Payroll;

public class PayComponent
{
    public long Id { get; set; }
    public long SchoolId { get; set; }
    public string ComponentCode { get; set; } = string.Empty;
    public string ComponentName { get; set; } = string.Empty;
    /// <summary>"Earning" adds to gross; any other type is a deduction.</summary>
    public string ComponentType { get; set; } = string.Empty;
    /// <summary>"Fixed", "PercentOfBase" or "PercentOfGross".</summary>
    public string CalculationMethod { get; set; } = string.Empty;
    public double DefaultValue { get; set; }
    public bool IsTaxable { get; set; }
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
}

public class PayrollGrade
{
    public long Id { get; set; }
    public long SchoolId { get; set; }
    public string GradeCode { get; set; } = string.Empty;
    public string GradeName { get; set; } = string.Empty;
    public long BaseSalary { get; set; }
    public bool IsActive { get; set; } = true;
}

public class PayrollPeriod
{
    public long Id { get; set; }
    public long SchoolId { get; set; }
    public int PeriodYear { get; set; }
    public int PeriodMonth { get; set; }
    public string PeriodName { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public string Status { get; set; } = string.Empty;
    public long? ApprovedBy { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// Outcome of deleting a period: deleted, not found, or refused because entries were paid against it.
/// </summary>
public sealed record PayrollPeriodDeletion(bool Deleted, int PaidEntries, long PaidTotal, bool PostedToLevy)
{
    public static readonly PayrollPeriodDeletion NotFound = new(false, 0, 0, false);

    public bool RefusedBecausePaid => !Deleted && PaidEntries > 0;
}

/// <summary>One employee's pay for one period.</summary>
public class PayrollEntry
{
    public long Id { get; set; }
    public long SchoolId { get; set; }
    public long PayrollPeriodId { get; set; }
    public long EmployeeId { get; set; }
    public long? GradeId { get; set; }
    public long BaseSalary { get; set; }
    public long GrossEarnings { get; set; }
    public long TotalDeductions { get; set; }
    public long NetSalary { get; set; }
    public string Status { get; set; } = string.Empty;
    public long AmountPaid { get; set; }
    public DateTime? PaymentDate { get; set; }
    public string? PaymentReference { get; set; }
    public long? CreatedBy { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>What is still owed on the entry, never below zero.</summary>
    public long Outstanding => Math.Max(0L, NetSalary - AmountPaid);
}

public class PayrollEntryLine
{
    public long Id { get; set; }
    public long SchoolId { get; set; }
    public long PayrollEntryId { get; set; }
    public long? ComponentId { get; set; }
    public string ComponentName { get; set; } = string.Empty;
    /// <summary>"Base", "Earning" or "Deduction".</summary>
    public string LineType { get; set; } = string.Empty;
    public long Amount { get; set; }
    /// <summary>The advance a recovery line pays back.</summary>
    public long? SourceAdvanceId { get; set; }
}

public class SalaryAdvance
{
    public long Id { get; set; }
    public long SchoolId { get; set; }
    public long EmployeeId { get; set; }
    /// <summary>The expense voucher that paid the advance out.</summary>
    public long? PaymentId { get; set; }
    public long AmountGranted { get; set; }
    public long AmountRecovered { get; set; }
    public int Instalments { get; set; } = 1;
    public DateTime GrantedOn { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// One instalment (the grant spread over its instalments, rounded up), capped at what is
    /// still to be recovered.
    /// </summary>
    public long InstalmentAmount
    {
        get
        {
            var count = Math.Max(1, Instalments);
            var share = (AmountGranted + count - 1) / count;
            return Math.Min(share, Math.Max(0L, AmountGranted - AmountRecovered));
        }
    }
}

public class EmployeePayProfile
{
    public long Id { get; set; }
    public long SchoolId { get; set; }
    public long EmployeeId { get; set; }
    public long? GradeId { get; set; }
    /// <summary>Replaces the grade's base salary when set.</summary>
    public long? CustomBaseSalary { get; set; }
    public string? BankName { get; set; }
    public string? BankAccountNumber { get; set; }
    public DateTime? EffectiveFrom { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>One employee's own value for a school pay component, or the component switched off.</summary>
public class EmployeeComponentOverride
{
    public long Id { get; set; }
    public long SchoolId { get; set; }
    public long EmployeeId { get; set; }
    public long ComponentId { get; set; }
    public double? OverrideValue { get; set; }
    public bool IsEnabled { get; set; } = true;
}

/// <summary>One row of the payroll history: an event, the field it changed, and who changed it.</summary>
public class PayrollHistoryEntry
{
    public long Id { get; set; }
    public long SchoolId { get; set; }
    public string EventType { get; set; } = string.Empty;
    public long? EmployeeId { get; set; }
    public long? PayrollPeriodId { get; set; }
    public long? PayrollEntryId { get; set; }
    public string? Field { get; set; }
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
    public long? ChangedBy { get; set; }
    public DateTime ChangedAt { get; set; }
    public string Source { get; set; } = string.Empty;
    public string? BatchId { get; set; }
    public string? Notes { get; set; }
}

/// <summary>Who makes a payroll change (a user id, when known) and where from.</summary>
public sealed record PayrollActor(long? UserId, string Source)
{
    public static PayrollActor Desktop(long? userId) => new(userId, MarkWriteSources.Desktop);
}
