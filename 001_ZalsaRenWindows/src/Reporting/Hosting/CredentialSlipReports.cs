using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Windows.Reporting.Documents.Common;
using ZalsaRen.Windows.Reporting.Documents.Credentials;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// Login slips ride the report engine like every other document, so each has a print
/// preview driven by the design assigned in Settings ▸ Report designs.
/// </summary>
public static class CredentialSlipReports
{
    /// <summary>Assigns a report engine design to this report type.</summary>
    public const string ReportTypeCode = "UserCredentialSlip";

    /// <summary>
    /// Opens the engine preview for the given people, one document each, in name order.
    /// Throws when the design chosen in Settings is not available.
    /// </summary>
    public static async Task PreviewAsync(IServiceProvider services,
        IReadOnlyCollection<CredentialSlipSource> people)
    {
        // An empty collection returns before any service is resolved or any design is prepared, so
        // no empty preview window opens and no design error can arise.
        if (people.Count == 0) { return; }

        var runner = services.GetRequiredService<IReportRunner>();
        // A null context becomes an InvalidOperationException that tells staff to choose the
        // design again, so callers must be ready to catch it rather than check a return value.
        var context = await runner.PrepareAsync(ReportTypeCode)
            ?? throw new InvalidOperationException(
                "The login slip design chosen in Settings is not available. Choose a design again in Settings > Report designs.");

        // Read once so every slip in the batch and the multi-slip file name share exactly the same
        // issue time.
        var issuedOn = DateTime.Now;
        var printedBy = context.PrintedBy;

        // Follow the name order the dialog displayed.
        var ordered = people.OrderBy(p => p.FullName, StringComparer.CurrentCultureIgnoreCase).ToList();
        // The translated title is fetched after ordering and is used only to build the window
        // title below.
        var localization = services.GetRequiredService<ILocalizationService>();
        var title = localization.Translate("ManageUsers_Slips_Title", "Login slips");

        // Title and file name depend on the count: one person "Ann Lee" with user name alee gives
        // "Login slips – Ann Lee" and LoginSlip_alee, while three people give "Login slips (3)"
        // and LoginSlips_ followed by the issue time as yyyyMMdd_HHmm.
        runner.Preview(context, new ReportRun
        {
            Documents = ordered.Select(p => (object)ToDocument(p, context.School, issuedOn, printedBy)).ToList(),
            TitleOf = document => (document as CredentialSlipDocument)?.FullName,
            FileNameOf = document => (document as CredentialSlipDocument) is { } slip
                ? Renderers.Pdf.ExportFileNames.Compose(slip.UserName, slip.FullName) : null,
            Title = ordered.Count == 1 ? $"{title} – {ordered[0].FullName}" : $"{title} ({ordered.Count})",
            FileName = ordered.Count == 1 ? $"LoginSlip_{ordered[0].UserName}" : $"LoginSlips_{issuedOn:yyyyMMdd_HHmm}",
            StartWithSheets = true
        });
    }

    /// <summary>
    /// The Settings ▸ Report designs "Preview a sample…" path: opens sample slips prepared
    /// against the design file being previewed.
    /// </summary>
    public static async Task PreviewSampleAsync(IServiceProvider services, string templatePath, string designName)
    {
        var runner = services.GetRequiredService<IReportRunner>();
        // The design file path goes to PrepareAsync here and again as TemplatePathOverride below,
        // so both the prepare step and the preview use that file; a null context throws with the
        // path in the message.
        var context = await runner.PrepareAsync(ReportTypeCode, templatePath)
            ?? throw new InvalidOperationException($"'{templatePath}' is not a report engine design.");
        var logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages");
        // Four sample slips are generated from the logo folder under the application's Assets
        // directory.
        var samples = CredentialSlipSamples.Create(4, logoPath).ToList();
        // Each sample gets its own DateTime.Now read, unlike PreviewAsync, which shares one time
        // across the batch.
        foreach (var sample in samples)
        {
            sample.School = context.School;
            sample.IssuedOn = DateTime.Now;
            sample.IssuedBy = context.PrintedBy;
        }

        var title = services.GetRequiredService<ILocalizationService>()
            .Translate("Settings_ReportDesigns_Preview", "Preview");

        // The sample title pairs the translated "Preview" with the design name, for example
        // "Preview – Classic", and the file name becomes Sample_Classic.
        runner.Preview(context, new ReportRun
        {
            Documents = samples.Cast<object>().ToList(),
            TemplatePathOverride = templatePath,
            TitleOf = document => (document as CredentialSlipDocument)?.FullName,
            FileNameOf = document => (document as CredentialSlipDocument) is { } slip
                ? Renderers.Pdf.ExportFileNames.Compose(slip.UserName, slip.FullName) : null,
            Title = $"{title} – {designName}",
            FileName = $"Sample_{designName}",
            StartWithSheets = true
        });
    }

    /// <summary>Maps a slip source onto the document.</summary>
    internal static CredentialSlipDocument ToDocument(CredentialSlipSource p, SchoolIdentity school,
        DateTime issuedOn, string issuedBy) => new()
        {
            School = school,
            FullName = p.FullName,
            UserName = p.UserName,
            TempPassword = p.TempPassword,
            RoleNames = p.RoleNames ?? string.Empty,
            Email = string.IsNullOrWhiteSpace(p.Email) ? null : p.Email.Trim(),
            Telephone = string.IsNullOrWhiteSpace(p.Telephone) ? null : p.Telephone.Trim(),
            WorksOnline = p.WorksOnline,
            IssuedOn = issuedOn,
            IssuedBy = issuedBy
        };
}
