/*
 * Previews batches of payslip documents on the chosen payslip design, and sample payslips for the
 * settings screen, both through the report runner. For live payslips the caller prepares the
 * context itself and calls Preview; NotAvailable is the error it raises when no design can be
 * used.
 */
using ZalsaRen.Windows.Reporting.Documents.Payroll;
using ZalsaRen.Windows.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>Payslip↔engine glue — peer of <see cref="PaymentReports"/>.</summary>
public static class PayslipReports
{
    public const string ReportTypeCode = "Payslip";

    public static void Preview(IReportRunner runner, ReportRunContext context,
        IReadOnlyList<PayslipDocument> payslips, string title, string periodLabel)
    {
        // An empty batch opens no preview at all.
        if (payslips.Count == 0)
        {
            return;
        }

        // TitleOf and FileNameOf give each payslip its own title and export name, built from its
        // period and employee; a document that is not a payslip gets null. With one payslip,
        // employee "A B" and period "Term 1" give "Payslip_A_B_Term_1". A batch gets "Payslips_"
        // plus the period.
        runner.Preview(context, new ReportRun
        {
            Documents = payslips,
            TitleOf = d => (d as PayslipDocument)?.EmployeeName,
            FileNameOf = d => (d as PayslipDocument) is { } p
                ? ZalsaRen.Windows.Reporting.Renderers.Pdf.ExportFileNames.Compose(p.PeriodLabel, p.EmployeeName)
                : null,
            Title = payslips.Count == 1 ? $"{title} – {payslips[0].EmployeeName}" : $"{title} – {periodLabel} ({payslips.Count})",
            FileName = payslips.Count == 1
                ? $"Payslip_{Safe(payslips[0].EmployeeName)}" + "_" + Safe(periodLabel)
                : $"Payslips_{Safe(periodLabel)}",
        });
    }

    public static InvalidOperationException NotAvailable() =>
        new("The payslip design chosen in Settings is not available. Choose a design again in Settings > Report designs.");

    /// <summary>Preview a template's sample payslips for the selected design.</summary>
    public static async Task PreviewSampleAsync(IServiceProvider services, string templatePath, string designName)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        // A path the runner cannot prepare is reported with the path in the message.
        var context = await runner.PrepareAsync(ReportTypeCode, templatePath)
            ?? throw new InvalidOperationException($"'{templatePath}' is not a report engine design.");

        var photos = Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages");
        // Three sample payslips are requested by class name, with photos from the application's
        // Assets/AppImages folder.
        var documents = ZalsaRen.Windows.Reporting.Documents.SampleDocuments.For("PayslipDocument", 3, photos);
        foreach (var p in documents.OfType<PayslipDocument>())
        {
            p.School = context.School;
        }

        var preview = services.GetRequiredService<ILocalizationService>().Translate("Settings_ReportDesigns_Preview", "Preview");
        runner.Preview(context, new ReportRun
        {
            Documents = documents,
            TemplatePathOverride = templatePath,
            TitleOf = d => (d as PayslipDocument)?.EmployeeName,
            FileNameOf = d => (d as PayslipDocument) is { } p
                ? ZalsaRen.Windows.Reporting.Renderers.Pdf.ExportFileNames.Compose(p.PeriodLabel, p.EmployeeName)
                : null,
            Title = $"{preview} – {designName}",
            FileName = $"Sample_{designName}",
        });
    }

    /// <summary>
    /// Characters that are invalid in file names are removed and spaces become underscores. On
    /// Windows, "Term 1/2" becomes "Term 12" and then "Term_12".
    /// </summary>
    private static string Safe(string value) =>
        new string(value.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Replace(' ', '_');
}
