/*
 * String constants for two status vocabularies, one for entries and one for periods, so callers
 * compare and store a single spelling rather than repeating literals.
 */
namespace ZalsaRen.Library.Services.Payroll;

/// <summary>The statuses a single payroll entry takes.</summary>
public static class PayrollEntryStatus
{
    public const string Pending = "Pending";
    public const string Approved = "Approved";
}

/// <summary>The statuses a period's payroll takes.</summary>
public static class PayrollPeriodStatus
{
    public const string Draft = "Draft";
    public const string Approved = "Approved";
    public const string Paid = "Paid";
    public const string Archived = "Archived";
}
