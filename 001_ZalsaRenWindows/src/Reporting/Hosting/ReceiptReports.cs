/*
 * Sends fee, service and other-income receipts to the report runner, both for a finished receipt
 * and for sample previews of a design. For real receipts the caller prepares the context and calls
 * Preview, and raises NotAvailable when the chosen design is missing. Sample previews read the
 * template's DataSchema to decide which sample receipt class to generate.
 */
using ZalsaRen.Windows.Reporting.Documents;
using ZalsaRen.Windows.Reporting.Documents.Receipts;
using ZalsaRen.Windows.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// Prints money-in receipts through the engine (<see cref="ReportEngine"/>) — peer of
/// <see cref="PaymentReports"/>.
///
/// <para>The design is the one Settings chose; nothing here takes a preference.</para>
/// </summary>
public static class ReceiptReports
{
    /// <summary>
    /// These three codes make up ReportTypes. IsReceipt ignores case, so "feereceipt" also counts
    /// as a receipt.
    /// </summary>
    public const string Fee = "FeeReceipt";
    public const string Service = "ServiceReceipt";
    public const string OtherIncome = "OtherIncomeReceipt";

    /// <summary>Report type codes handled here, compared without regard to case.</summary>
    public static readonly IReadOnlyList<string> ReportTypes = [Fee, Service, OtherIncome];

    public static bool IsReceipt(string reportTypeCode) =>
        ReportTypes.Contains(reportTypeCode, StringComparer.OrdinalIgnoreCase);

    /// <summary>Lay a completed receipt on the chosen design for preview.</summary>
    public static void Preview(IReportRunner runner, ReportRunContext context, ReceiptDocument receipt, string title, string fileName)
        => runner.Preview(context, new ReportRun
        {
            Documents = [receipt],
            Title = $"{title} – {receipt.ReceiptNumber}",
            FileName = fileName,
            StartWithSheets = true,
        });

    /// <summary>The error for when the receipt design chosen in Settings is not available.</summary>
    public static InvalidOperationException NotAvailable() => new(
        "The receipt design chosen in Settings is not available. Choose a design again in Settings > Report designs.");

    /// <summary>Preview a <paramref name="templatePath"/>'s sample data in the view these receipts print in.</summary>
    public static async Task PreviewSampleAsync(IServiceProvider services, string reportTypeCode, string templatePath, string designName)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        // The caller's type code is passed through unchecked. A template that cannot be prepared
        // throws, naming its path.
        var context = await runner.PrepareAsync(reportTypeCode, templatePath)
            ?? throw new InvalidOperationException($"'{templatePath}' is not a report engine design.");

        // The template knows which of the three documents it is laid out for (its DataSchema key),
        // so the sample is drawn from the class that schema names.
        var host = services.GetRequiredService<IReportEngineHost>();
        // Loading the template is a separate call from PrepareAsync; it only supplies the schema
        // key, and two sample documents are made from it.
        var documents = SampleDocuments.For(host.LoadTemplate(templatePath).Template.DataSchema, count: 2,
            imagesDirectory: Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages"));
        // Only documents that are receipts get the school's details; anything else is left as
        // generated.
        foreach (var receipt in documents.OfType<ReceiptDocument>())
        {
            receipt.School = context.School;
        }

        var preview = services.GetRequiredService<ILocalizationService>().Translate("Settings_ReportDesigns_Preview", "Preview");
        // The same template path is passed again as TemplatePathOverride, and the file name
        // becomes "Sample_" plus the design name.
        runner.Preview(context, new ReportRun
        {
            Documents = documents,
            TemplatePathOverride = templatePath,
            Title = $"{preview} – {designName}",
            FileName = $"Sample_{designName}",
            StartWithSheets = true,
        });
    }
}
