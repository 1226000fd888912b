/*
 * Opens fee request letter previews through the report runner. PreviewAsync keeps only the letters
 * that still have a positive balance and prepares the fee request design. It writes the context's
 * school and a place of issue derived from it into each kept letter, then previews them. The
 * letters are the caller's own objects, so these fields stay set after the call.
 * PreviewSampleAsync does the same for two generated samples against a given design file, and can
 * also pass a letterhead code through to the preview.
 */
using ZalsaRen.Windows.Reporting.Documents.Common;
using ZalsaRen.Windows.Reporting.Documents.Letters;
using ZalsaRen.Windows.Services;
using System.IO;
using Microsoft.Extensions.DependencyInjection;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// Fee request letters ride the report engine like the other letters, so each letter has a
/// print preview driven by the design assigned in Settings ▸ Report designs.
/// </summary>
public static class FeeRequestReports
{
    /// <summary>Assigns a report engine design to this report type.</summary>
    public const string ReportTypeCode = "FeeRequest";

    /// <summary>
    /// Opens the engine preview for the letters that still have a balance outstanding, in
    /// the visible order. Returns false when none of the visible students owe anything, so the
    /// caller can say so instead of opening an empty document. The documents carry the school
    /// the prepare step answered with.
    /// </summary>
    public static async Task<bool> PreviewAsync(IServiceProvider services,
        IReadOnlyList<FeeRequestDocument> letters)
    {
        // The filter is strictly greater than zero, so letters with a zero or negative balance are
        // dropped, and the remaining letters keep their input order.
        var owing = letters.Where(l => l.TotalBalance > 0).ToList();
        // Returning false before any design is prepared means a list with no balances owing never
        // reaches the design error below.
        if (owing.Count == 0) { return false; }

        var runner = services.GetRequiredService<IReportRunner>();
        // A missing design throws instead of returning false, so false always means nothing was
        // owed.
        var context = await runner.PrepareAsync(ReportTypeCode)
            ?? throw new InvalidOperationException("The fee request design chosen in Settings is not available. Choose a design again in Settings > Report designs.");
        // Computed once because every letter receives the same prepared school.
        var placeOfIssue = StudentLetterReports.PlaceOfIssue(context.School);
        // Only owing letters are changed; dropped letters keep whatever School and PlaceOfIssue
        // they had.
        foreach (var letter in owing)
        {
            letter.School = context.School;
            letter.PlaceOfIssue = placeOfIssue;
        }

        var localization = services.GetRequiredService<ILocalizationService>();
        var title = localization.Translate("FeeControl_Report_FeeRequest", "Fee Request Letter");

        // With one letter for student code S102 the file name is FeeRequest_S102 and the title
        // carries the student's name; several letters give the count in the title and a
        // yyyyMMdd_HHmm time stamp in the file name.
        runner.Preview(context, new ReportRun
        {
            Documents = owing.Cast<object>().ToList(),
            TitleOf = document => (document as FeeRequestDocument)?.StudentName,
            FileNameOf = document => (document as FeeRequestDocument) is { } letter
                ? Renderers.Pdf.ExportFileNames.Compose(letter.ClassName, letter.StudentCode, letter.StudentName) : null,
            Title = owing.Count == 1 ? $"{title} – {owing[0].StudentName}" : $"{title} ({owing.Count})",
            FileName = owing.Count == 1 ? $"FeeRequest_{owing[0].StudentCode}" : $"FeeRequests_{DateTime.Now:yyyyMMdd_HHmm}"
        });
        // True tells the caller that a preview was requested.
        return true;
    }

    /// <summary>
    /// The Settings ▸ Report designs "Preview a sample…" path: opens sample letters with the
    /// school the prepare step answered with, and with the design file being previewed instead
    /// of the selected one.
    /// </summary>
    public static async Task PreviewSampleAsync(IServiceProvider services, string templatePath,
        string designName, string? letterheadCode = null)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        var context = await runner.PrepareAsync(ReportTypeCode, templatePath)
            ?? throw new InvalidOperationException($"'{templatePath}' is not a report engine design.");
        var logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages");
        // Two sample letters are generated from the application's Assets image folder.
        var samples = FeeRequestSamples.Create(2, logoPath).ToList();
        foreach (var sample in samples)
        {
            sample.School = context.School;
            // Recomputed for each sample, but it always gives the same result because every sample
            // shares the one prepared school.
            sample.PlaceOfIssue = StudentLetterReports.PlaceOfIssue(context.School);
        }

        // The title uses the shared "Preview" key, so it reads like the other design previews.
        var localization = services.GetRequiredService<ILocalizationService>();
        var title = localization.Translate("Settings_ReportDesigns_Preview", "Preview");

        runner.Preview(context, new ReportRun
        {
            Documents = samples.Cast<object>().ToList(),
            // The letterhead follows the design being previewed.
            TemplatePathOverride = templatePath,
            LetterheadCodeOverride = letterheadCode,
            TitleOf = document => (document as FeeRequestDocument)?.StudentName,
            FileNameOf = document => (document as FeeRequestDocument) is { } letter
                ? Renderers.Pdf.ExportFileNames.Compose(letter.ClassName, letter.StudentCode, letter.StudentName) : null,
            Title = $"{title} – {designName}",
            FileName = $"Sample_{designName}"
        });
    }
}
