/*
 * A three-step build. PrepareAsync runs off the UI thread and returns a context, or null when
 * there is nothing to print. The caller then passes that context with a ReportRun to Preview or
 * ExportPdfAsync on the UI thread. ExportPdfAsync accepts optional PDF options, progress and
 * cancellation, and returns the page count.
 */
using ZalsaRen.Windows.Reporting.Renderers.Pdf;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// Builds a report on demand, for any consumer of the report engine. The
/// caller reads the school's data, hands it here, and shows the result.
///
/// PrepareAsync runs off the UI thread; Preview and ExportPdfAsync must run
/// on it.
/// </summary>
public interface IReportRunner
{
    /// <summary>
    /// Resolves the template and branding, then primes the splitter and
    /// paginator. Null when there is nothing to print; the caller already
    /// said so.
    /// </summary>
    Task<ReportRunContext?> PrepareAsync(string reportTypeCode, string? templatePath = null);

    /// <summary>
    /// Needs the non-null context that PrepareAsync returned.
    /// </summary>
    void Preview(ReportRunContext context, ReportRun run);

    /// <summary>
    /// Exports the report as a PDF; progress is reported from the export's
    /// worker threads. Returns the page count.
    /// </summary>
    Task<int> ExportPdfAsync(
        ReportRunContext context,
        ReportRun run,
        string path,
        PdfExportOptions? options = null,
        IProgress<double>? progress = null,
        CancellationToken token = default);
}
