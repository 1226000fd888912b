/*
 * Read shapes for payroll screens and reports: an employee's resolved pay (grade plus every
 * active component with its override), entry rows joined to employee, department, grade and
 * period, the personnel report row, picker labels, the exceptions counts, history rows with names
 * and salary advance rows. Outstanding, payment state and the approval flags are derived from the
 * stored figures.
 */
using ZalsaRen.Library.Models.Payroll;

namespace ZalsaRen.Library.Models.DTOs.Payroll;

public class EmployeePaySummaryDto
{
    public long? ProfileId { get; set; }
    public long? GradeId { get; set; }
    public string? GradeCode { get; set; }
    public string? GradeName { get; set; }
    public long BaseSalary { get; set; }
    public string? BankName { get; set; }
    public string? BankAccountNumber { get; set; }
    public bool HasProfile { get; set; }
    public List<PayComponentWithOverrideDto> Components { get; set; } = new();
}

public class PayComponentWithOverrideDto
{
    public long ComponentId { get; set; }
    public string ComponentCode { get; set; } = string.Empty;
    public string ComponentName { get; set; } = string.Empty;
    public string ComponentType { get; set; } = string.Empty;
    public string CalculationMethod { get; set; } = string.Empty;
    public double DefaultValue { get; set; }
    public double? OverrideValue { get; set; }
    public bool IsEnabled { get; set; }
    public long? OverrideId { get; set; }

    /// <summary>The employee's own value when there is one, else the school's.</summary>
    public double EffectiveValue => OverrideValue ?? DefaultValue;
}

public class PayrollEntryDetailDto
{
    public long EntryId { get; set; }
    public long EmployeeId { get; set; }
    public string EmployeeName { get; set; } = string.Empty;
    public string? DepartmentName { get; set; }
    public long? GradeId { get; set; }
    public string? GradeName { get; set; }
    public long BaseSalary { get; set; }
    public long GrossEarnings { get; set; }
    public long TotalDeductions { get; set; }
    public long NetSalary { get; set; }
    public string Status { get; set; } = string.Empty;
    public long? CreatedBy { get; set; }
    public long? ApprovedBy { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public long AmountPaid { get; set; }
    public DateTime? PaymentDate { get; set; }
    public long PeriodId { get; set; }
    public string? PeriodName { get; set; }

    public long Outstanding => Math.Max(0L, NetSalary - AmountPaid);

    /// <summary>"Unpaid" until money is paid against the entry, "Partly paid" while some is still owed, then "Paid".</summary>
    public string PaymentState => AmountPaid <= 0 ? "Unpaid" : Outstanding > 0 ? "Partly paid" : "Paid";

    public bool CanApprove => Status == "Pending";

    /// <summary>An approved entry goes back to Pending only while nothing has been paid against it.</summary>
    public bool CanDisapprove => Status == "Approved" && AmountPaid <= 0;
}

public class PayrollPersonnelRowDto : PayrollEntryDetailDto
{
    public long? DepartmentId { get; set; }
    public string? PaymentReference { get; set; }
    public int PeriodYear { get; set; }
    public int PeriodMonth { get; set; }
    public string? BankName { get; set; }
    public string? BankAccountNumber { get; set; }
}

public class PayrollEntryLabelDto
{
    public long EntryId { get; set; }
    public string EmployeeName { get; set; } = string.Empty;
    public string PeriodName { get; set; } = string.Empty;

    public string Label => $"{EmployeeName} ({PeriodName})";
}

public class PayrollExceptionsDto
{
    public int EmployeesWithoutPayProfile { get; set; }
    public int EmployeesWithoutBankDetails { get; set; }
    public int UnpaidEntryCount { get; set; }
    public long UnpaidNetTotal { get; set; }
}

public class PayrollHistoryRowDto : PayrollHistoryEntry
{
    public string EmployeeName { get; set; } = string.Empty;
    public string PeriodName { get; set; } = string.Empty;
    public string? ChangedByName { get; set; }
}

public class SalaryAdvanceRowDto
{
    public long AdvanceId { get; set; }
    public long EmployeeId { get; set; }
    public string EmployeeName { get; set; } = string.Empty;
    public string? DepartmentName { get; set; }
    public long AmountGranted { get; set; }
    public long AmountRecovered { get; set; }
    public int Instalments { get; set; }
    public DateTime GrantedOn { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? Notes { get; set; }

    public long Outstanding => Math.Max(0L, AmountGranted - AmountRecovered);
}
