namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// Everything the credential slip prints, gathered once before printing.
/// </summary>
public sealed record CredentialSlipSource(
    string FullName,
    string UserName,
    string RoleNames,
    string TempPassword,
    string? Email = null,
    string? Telephone = null,
    bool WorksOnline = true);
