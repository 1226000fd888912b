namespace ZalsaRen.Library.Services.Payroll;

/// <summary>
/// One advance being settled by a pay run.
/// </summary>
public sealed record AdvanceRecovery(long AdvanceId, long Amount);
