/*
 * Opens previews for the two fee lists, control and summary, each prepared under its own report
 * type code. Each live path wraps all given class rows into a single document carrying the school,
 * the translated title and the academic year, then previews it. A missing design returns false
 * instead of throwing. PreviewSampleAsync picks a generated control or summary document by the
 * report type code it is given and previews it against a given design file. IsFeeReport tells
 * these two codes apart from other report types.
 */
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Windows.Reporting.Documents.Finance;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// The two fee lists: control and summary. Both ride the report engine through
/// Settings ▸ Report designs with a report type of their own, and print with the same
/// preview as every other report.
/// </summary>
public static class FeeReports
{
    /// <summary>Design assignment keys.</summary>
    public const string ControlReportTypeCode = "FeeControl";
    public const string SummaryReportTypeCode = "FeeSummary";

    /// <summary>True when <paramref name="reportTypeCode"/> is one of the two fee lists.</summary>
    internal static bool IsFeeReport(string reportTypeCode) =>
        reportTypeCode == ControlReportTypeCode || reportTypeCode == SummaryReportTypeCode;

    /// <summary>
    /// Opens the engine preview for the visible control rows. Returns false when no design
    /// could be prepared, so the caller can handle it instead.
    /// </summary>
    public static async Task<bool> PreviewControlAsync(IServiceProvider services,
        IReadOnlyList<FeeControlClass> classes, string filter = "")
    {
        var runner = services.GetRequiredService<IReportRunner>();
        var context = await runner.PrepareAsync(ControlReportTypeCode);
        // A null context returns false so the caller can decide what to do; the slip and letter
        // previews throw in this case instead.
        if (context is null) { return false; }   // no design available — caller stays

        var localization = services.GetRequiredService<ILocalizationService>();
        var title = localization.Translate("Report_Title_FeeControl", "Fee control");
        // All rows go into one document, and ToList copies the rows into a new list, so later
        // changes to the caller's collection do not alter the document's list; Filter defaults to
        // an empty string.
        var document = new FeeControlDocument
        {
            School = context.School,
            Title = title,
            AcademicYear = ClassListReports.AcademicYear(services),
            Filter = filter,
            Classes = classes.ToList()
        };

        // The number in the title comes from the document's StudentCount, and the file name is
        // stamped with the current time as yyyyMMdd_HHmm.
        runner.Preview(context, new ReportRun
        {
            Documents = new[] { (object)document },
            Title = $"{title} ({document.StudentCount})",
            FileName = $"FeeControl_{DateTime.Now:yyyyMMdd_HHmm}"
        });
        // True means a design was prepared and the preview was requested.
        return true;
    }

    /// <summary>Opens the engine preview for the per-class summary.</summary>
    public static async Task<bool> PreviewSummaryAsync(IServiceProvider services,
        IReadOnlyList<FeeSummaryClass> classes)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        var context = await runner.PrepareAsync(SummaryReportTypeCode);
        // Same rule as the control list: no design means false, with nothing previewed.
        if (context is null) { return false; }

        var localization = services.GetRequiredService<ILocalizationService>();
        var title = localization.Translate("Report_Title_FeeSummary", "Fee summary");
        // Unlike the control document, the summary carries no filter text.
        var document = new FeeSummaryDocument
        {
            School = context.School,
            Title = title,
            AcademicYear = ClassListReports.AcademicYear(services),
            Classes = classes.ToList()
        };

        runner.Preview(context, new ReportRun
        {
            Documents = new[] { (object)document },
            Title = $"{title} ({document.StudentCount})",
            FileName = $"FeeSummary_{DateTime.Now:yyyyMMdd_HHmm}"
        });
        return true;
    }

    /// <summary>
    /// The "Preview a sample…" path: opens the document with synthetic rows through the
    /// selected design file.
    /// </summary>
    public static async Task PreviewSampleAsync(IServiceProvider services, string reportTypeCode,
        string templatePath, string designName)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        // The caller's reportTypeCode decides which design assignment is prepared, and
        // templatePath is also sent below as TemplatePathOverride.
        var context = await runner.PrepareAsync(reportTypeCode, templatePath)
            ?? throw new InvalidOperationException($"'{templatePath}' is not a report engine design.");
        // This folder is passed to both sample builders.
        var logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages");

        object document;
        // Any code other than the summary code falls through to the control sample, including
        // codes that IsFeeReport would reject.
        if (reportTypeCode == SummaryReportTypeCode)
        {
            // One sample is generated and First takes it, so the preview always shows a single
            // document.
            var sample = FinanceSamples.FeeSummary(1, logoPath).First();
            sample.School = context.School;
            document = sample;
        }
        else
        {
            var sample = FinanceSamples.FeeControl(1, logoPath).First();
            sample.School = context.School;
            document = sample;
        }

        var localization = services.GetRequiredService<ILocalizationService>();
        var title = localization.Translate("Settings_ReportDesigns_Preview", "Preview");
        // The preview shows one synthetic document, titled "Preview – " plus the design name and
        // saved as Sample_ plus the design name.
        runner.Preview(context, new ReportRun
        {
            Documents = new[] { document },
            TemplatePathOverride = templatePath,
            Title = $"{title} – {designName}",
            FileName = $"Sample_{designName}"
        });
    }
}
