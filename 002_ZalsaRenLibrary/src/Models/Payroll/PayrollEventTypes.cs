/*
 * Holds the fixed strings the payroll code writes to its event log and to its alteration history.
 * Both classes are plain constants, so stored rows and the code that filters or displays them
 * match only while these spellings stay unchanged.
 */
namespace ZalsaRen.Library.Models.Payroll;

/// <summary>
/// One place for the strings written to <c>PayrollEventLog.EventType</c>.
/// Pay-setup events (<see cref="ProfileChanged"/>, <see cref="ProfileCreated"/>)
/// are the year-less ones; the rest belong to a specific pay-run.
/// </summary>
public static class PayrollEventTypes
{
    public const string ProfileChanged = "ProfileChanged";
    public const string ProfileCreated = "ProfileCreated";
    public const string RunGenerated = "RunGenerated";
    public const string EntryApproved = "EntryApproved";
    public const string EntryDisapproved = "EntryDisapproved";
    public const string PeriodStatusChanged = "PeriodStatusChanged";
    public const string PeriodSettled = "PeriodSettled";
    public const string PeriodDeleted = "PeriodDeleted";
    /// <summary>
    /// Grade and component events come in Deactivated and Restored pairs.
    /// </summary>
    public const string GradeDeactivated = "GradeDeactivated";
    public const string GradeRestored = "GradeRestored";
    public const string ComponentDeactivated = "ComponentDeactivated";
    public const string ComponentRestored = "ComponentRestored";
}

/// <summary>
/// Alteration-log field names. <see cref="BankAccount"/> is stored as
/// <c>BankAccountNumber</c>; <see cref="IsActive"/> at the grid level
/// logs to <c>Grades</c>, at the profile level to <c>EmployeePayProfiles</c>.
/// </summary>
public static class PayrollHistoryFields
{
    public const string BaseSalary = "BaseSalary";
    public const string GradeId = "GradeId";
    public const string BankName = "BankName";
    /// <summary>
    /// The constant's name and its stored text differ: history rows hold BankAccountNumber, so
    /// searches must use the value, not the name.
    /// </summary>
    public const string BankAccount = "BankAccountNumber";
    public const string Status = "Status";
    public const string IsActive = "IsActive";
    public const string Component = "Component";
}
