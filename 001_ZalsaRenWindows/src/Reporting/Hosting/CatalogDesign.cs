namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// Reporting metadata and primary file reference for a design/report bundle.
/// </summary>
public sealed record CatalogDesign(
    string ReportType,
    string DesignCode,
    string TemplatePath,
    string Name,
    string Description,
    string? AlternateTemplatePath = null,
    string? PrimaryTemplatePath = null);
