namespace ZalsaRen.Windows.Infrastructure;

/// <summary>
/// Result of the class-change / payments dialog used by both
/// ClassDetailsWindow (on Save) and StudentInfoReportPage (on Import).
/// </summary>
public enum ClassChangeAnswer
{
    /// <summary>Class changed AND student's fee-account balances transferred to the new class's accounts.</summary>
    Transfer = 0,

    /// <summary>Class changed only — balances stay with the old class's accounts.</summary>
    ClassOnly = 1,

    /// <summary>User cancelled — no changes applied.</summary>
    Cancel = 2
}
