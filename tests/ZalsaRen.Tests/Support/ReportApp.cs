/*
 * Test support for the report jobs: a LocalSchool (with its class) and the desktop's reporting pipeline
 * registered over it as AddApplicationServices registers it. That method names WPF windows and cannot
 * run without WPF, and LocalizationService reads WPF resources, so the pipeline is registered here by
 * hand, with DesktopApp.Untranslated for ILocalizationService. The viewer is WPF too: the runner keeps
 * each preview's run, and Pdf() exports it through the real ReportRunner.ExportPdfAsync, as the
 * viewer's PDF button does, giving the file's page count and text (pdftotext, from poppler-utils,
 * with no-break spaces read as spaces).
 */
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Infrastructure.Licensing;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Reports;
using ZalsaRen.Library.Services.Verification;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Reporting.Renderers.Pdf;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Tests.Support;

public sealed class ReportApp : IDisposable
{
    public LocalSchool School { get; }
    public ServiceProvider Services { get; }
    /// <summary>Every run a report job sent to the preview, with the context it was prepared under.</summary>
    public List<(ReportRunContext Context, ReportRun Run)> Previews { get; } = [];

    public ReportApp()
    {
        School = new LocalSchool().WithClass();
        var configuration = School.Get<IConfiguration>();
        var services = new ServiceCollection().AddSingleton(configuration).AddLogging()
            .AddSqliteDataAccess(configuration).AddLicensingAndProvisioning()
            .AddSingleton(new DocumentVerificationOptions { BaseUrl = configuration["DocumentVerification:BaseUrl"]! });
        services.AddSingleton<IThemePersistenceService, FileThemePersistenceService>();
        services.AddSingleton<ILocalizationService, DesktopApp.Untranslated>();
        services.AddSingleton<IUserSessionService, UserSessionService>();
        services.AddSingleton<ILogoService, LogoService>();
        services.AddSingleton<ISchoolBrandingProvider, SchoolBrandingProvider>();
        services.AddSingleton<IReportDesignPatchProvider, ReportDesignPatchProvider>();
        services.AddSingleton<IReportEngineHost, ReportEngineHost>();
        services.AddSingleton<ISignatureImageProtector, SignatureImageProtector>();
        services.AddSingleton<IReportSigningProvider, ReportSigningProvider>();
        services.AddSingleton<IReportDesignService, ReportDesignService>();
        services.AddSingleton<IReportRunner>(sp => new PreviewRecorder(new ReportRunner(sp), Previews));
        Services = services.BuildServiceProvider();
        var signIn = Get<IAuthenticationService>().LoginAsync(LocalSchool.AdminUserName, LocalSchool.AdminPassword).GetAwaiter().GetResult();
        if (!signIn.IsSuccess) throw new InvalidOperationException(signIn.ErrorMessage);
        var school = Get<ISchoolContext>();
        Get<IUserSessionService>().InitializeFromPermissions(signIn.User!, school.CurrentSchoolId, school.CurrentSchoolName, signIn.Permissions);
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Adds Tom Teacher (user 2, employee 201 in Science), Form 1's Maths teacher.</summary>
    public ReportApp WithTeacher()
    {
        School.Execute(Seeded.MathsTeacherSql);
        return this;
    }

    /// <summary>Exports the last preview; its page count and text.</summary>
    public async Task<(int Pages, string Text)> Pdf()
    {
        var (context, run) = Previews[^1];
        var path = Path.Combine(School.Folder, $"report{Previews.Count}.pdf");
        var pages = await Get<IReportRunner>().ExportPdfAsync(context, run, path);
        return (pages, PdfText(path));
    }

    /// <summary>The text pdftotext reads from a PDF file (empty when it cannot open it).</summary>
    public static string PdfText(string path, string? password = null)
    {
        var start = new ProcessStartInfo("pdftotext") { RedirectStandardOutput = true, RedirectStandardError = true };
        if (password is not null) { start.ArgumentList.Add("-upw"); start.ArgumentList.Add(password); }
        start.ArgumentList.Add(path);
        start.ArgumentList.Add("-");
        using var process = Process.Start(start)!;
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0 ? text.Replace('\u00A0', ' ').Replace('\u202F', ' ') : string.Empty;
    }

    public void Dispose()
    {
        Services.Dispose();
        School.Dispose();
    }

    private sealed class PreviewRecorder(ReportRunner runner, List<(ReportRunContext, ReportRun)> previews) : IReportRunner
    {
        public Task<ReportRunContext?> PrepareAsync(string reportTypeCode, string? templatePath = null) => runner.PrepareAsync(reportTypeCode, templatePath);
        public void Preview(ReportRunContext context, ReportRun run) => previews.Add((context, run));
        public Task<int> ExportPdfAsync(ReportRunContext context, ReportRun run, string path, PdfExportOptions? options = null,
            IProgress<double>? progress = null, CancellationToken token = default) => runner.ExportPdfAsync(context, run, path, options, progress, token);
    }
}
