/*
 * Declares immutable result records for payroll approval passes and payroll runs, plus a
 * done-and-total progress pair.
 */
namespace ZalsaRen.Library.Services.Payroll;

/// <summary>
/// Outcome of an approval pass over payroll records.
/// </summary>
public sealed record PayrollApprovalResult(int Moved, int RefusedSelfApproval, int Skipped)
{
    public bool NothingMoved => Moved == 0;

    public static PayrollApprovalResult Nothing { get; } = new PayrollApprovalResult(0, 0, 0);
}

/// <summary>
/// Outcome of a payroll run: how many records were generated, kept because
/// they were already paid, or skipped for lack of a staff profile.
/// </summary>
public sealed record PayrollRunResult(int Generated, int KeptPaid, int NoProfile)
{
    /// <summary>
    /// Sum of the three outcomes: 10 generated, 2 kept paid and 1 without a profile gives 13.
    /// </summary>
    public int Considered => Generated + KeptPaid + NoProfile;
}

/// <summary>
/// Progress of a payroll run.
/// </summary>
public sealed record PayrollRunProgress(int Done, int Total);
