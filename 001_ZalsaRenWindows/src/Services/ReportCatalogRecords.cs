using ZalsaRen.Windows.Models.Reports;

namespace ZalsaRen.Windows.Services;

/// <summary>One report — the what, and what it reads from.</summary>
public sealed record ReportTypeInfo(
    long Id,
    string Code,
    string Name,
    string Description,
    ReportSize Size,
    string DataSourceName);

/// <summary>One way of printing a report — its design and how it is loaded.</summary>
public sealed record ReportDesignInfo(
    long Id,
    long ReportTypeId,
    string Code,
    string Name,
    string Description,
    bool IsDefault,
    bool IsSystem)
{
    /// <summary>Where the design's file lives. Null for a design the printer has built itself.</summary>
    public string? TemplatePath { get; init; }

    /// <summary>True when the design is a file the report engine is to read.</summary>
    public bool UsesReportEngine => TemplatePath is not null;
}
