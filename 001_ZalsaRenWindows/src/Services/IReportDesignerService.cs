using ZalsaRen.Windows.Reporting.Core.Definitions;
using System.Windows.Media.Imaging;

namespace ZalsaRen.Windows.Services;

/// <summary>
/// One report design being edited: the shipped template, the customisations
/// saved for it, and the theme the editor previews with.
/// </summary>
public sealed record ReportDesignDraft(
    string ReportTypeCode,
    string DesignCode,
    string ReportName,
    string TemplatePath,
    ReportTemplate Template,
    EditableElements Elements,
    IReadOnlyList<string> StyleKeys,
    TemplatePatch Patch,
    ThemeDefinition? SchoolTheme);

/// <summary>
/// The preview is the report, page one, as it would print now.
/// </summary>
public sealed record RenderedPreview(
    BitmapSource Image,
    int PageCount,
    IReadOnlyList<string> Rejected);
