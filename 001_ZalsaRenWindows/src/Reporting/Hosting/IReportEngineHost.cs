/*
 * Collects what the engine needs from its host: fonts, translated strings, an image cache, icon
 * lookup and the templates folder, plus template loading and preview. LoadTemplate returns a
 * validated, compiled template and throws on failure. LoadShipped returns the raw shipped
 * template, or null, so a caller can compare with the base or fall back to it.
 */
using ZalsaRen.Windows.Reporting.Core.Assets;
using ZalsaRen.Windows.Reporting.Core.Definitions;
using ZalsaRen.Windows.Reporting.Core.Expressions;
using ZalsaRen.Windows.Reporting.Core.Layout;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// The wiring one consumer of the report engine needs to build a report.
/// </summary>
public interface IReportEngineHost
{
    FontRegistry Fonts { get; }
    IReportStrings Strings { get; }
    ImageCache Images { get; }
    IIconSource Icons { get; }
    string TemplatesDirectory { get; }

    /// <summary>
    /// Loads a repository template file, already validated (the caller shows
    /// the shipped template when this throws).
    /// </summary>
    CompiledTemplate LoadTemplate(string relativePath);

    /// <summary>
    /// The shipped file for reading what the base template declares. Null
    /// when the file is gone or unreadable.
    /// </summary>
    ReportTemplate? LoadShipped(string relativePath);

    /// <summary>
    /// Draws the report in a preview window — reuses the window when one is
    /// open, so repeated prints don't pile up viewers.
    /// </summary>
    void Preview(ReportPreviewRequest request);
}
