/*
 * Builds the list of issued usernames and temporary passwords as a report document and previews it
 * through the shared report runner, or previews a chosen design against one sample list. The real
 * list is stamped with the current local time and with the context's PrintedBy as issuer. The
 * sample keeps its own issuer unless the context supplies one.
 */
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Windows.Reporting.Documents.Lists;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// Previews the user-credential list — the usernames and initial passwords issued
/// to newly-created accounts.
/// </summary>
public static class UserCredentialListReports
{
    public const string ReportTypeCode = "UserCredentials";

    public static async Task<bool> PreviewAsync(IServiceProvider services,
        IReadOnlyList<UserCredentialLine> accounts)
    {
        // An empty list counts as success and returns before any context is prepared, so no empty
        // report is ever previewed.
        if (accounts.Count == 0) return true;

        var runner = services.GetRequiredService<IReportRunner>();
        var context = await runner.PrepareAsync(ReportTypeCode);
        // A null context returns false with nothing shown.
        if (context is null) return false;

        var loc = services.GetRequiredService<ILocalizationService>();
        var title = loc.Translate("ManageUsers_Report_Title", "Temporary passwords");

        var document = new UserCredentialListDocument
        {
            School = context.School,
            Title = title,
            IssuedOn = DateTime.Now,
            // the logged-in user who printed the list
            IssuedBy = context.PrintedBy,
            Accounts = accounts.ToList(),
        };

        // The title shows the account count, and the file name always carries the local time to
        // the minute.
        runner.Preview(context, new ReportRun
        {
            Documents = [document],
            Title = $"{title} ({accounts.Count})",
            FileName = $"Passwords_{DateTime.Now:yyyyMMdd_HHmm}",
        });
        return true;
    }

    /// <summary>Previews a design of the "Temporary passwords" report type against its sample data.</summary>
    public static async Task PreviewSampleAsync(IServiceProvider services,
        string templatePath, string designName)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        // A null context throws, naming the template path.
        var context = await runner.PrepareAsync(ReportTypeCode, templatePath)
                      ?? throw new InvalidOperationException($"'{templatePath}' is not a report engine design.");

        var document = ListSamples.Credentials(1, Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages")).First();
        document.School = context.School;
        // The sample's own issuer stays unless PrintedBy has non-blank text.
        document.IssuedBy = string.IsNullOrWhiteSpace(context.PrintedBy) ? document.IssuedBy : context.PrintedBy;

        var loc = services.GetRequiredService<ILocalizationService>();
        var title = loc.Translate("Settings_ReportDesigns_Preview", "Preview");
        runner.Preview(context, new ReportRun
        {
            Documents = [document],
            TemplatePathOverride = templatePath,
            Title = $"{title} – {designName}",
            FileName = $"Sample_{designName}",
        });
    }
}
