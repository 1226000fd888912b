namespace ZalsaRen.Windows.Services;

/// <summary>
/// The class a report is opened for.
/// </summary>
public sealed record ClassReportTarget( long ClassId, string? ClassCode, string? ClassName );
