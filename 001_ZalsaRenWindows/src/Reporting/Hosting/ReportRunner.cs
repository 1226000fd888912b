/*
 * Turns a report type into a prepared run and then into output. PrepareAsync resolves services on
 * demand and gathers design, language, branding, signing and letterhead into a ReportRunContext.
 * Preview hands that context and the run's documents to the engine host. ExportPdfAsync lays the
 * documents out off the calling thread and writes the pages to a PDF. A context from PrepareAsync
 * is needed before either output method, and a null context means the engine does not handle this
 * report.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Reports;
using ZalsaRen.Windows.Reporting.Core.Expressions;
using ZalsaRen.Windows.Reporting.Renderers.Pdf;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// Runs one report: prepares its context, then previews it or saves it as a PDF.
/// </summary>
public sealed class ReportRunner : IReportRunner
{
    private readonly IServiceProvider _services;

    public ReportRunner(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>Reads design, branding, signing and letterhead into a run context.</summary>
    public async Task<ReportRunContext?> PrepareAsync(string reportTypeCode, string? templatePath = null)
    {
        // Priming runs before the design is read, so the selected design reflects any patches.
        await _services.GetRequiredService<IReportDesignPatchProvider>().PrimeAsync().ConfigureAwait(false);
        var designs = _services.GetRequiredService<IReportDesignService>();
        ReportDesignInfo design = await designs.GetSelectedDesignAsync(reportTypeCode).ConfigureAwait(false);
        // Returns null only when no template path is given and the selected design does not use
        // the report engine. The caller takes null as "not an engine report".
        if (templatePath is null && !design.UsesReportEngine)
        {
            return null;
        }

        ILocalizationService localization = _services.GetRequiredService<ILocalizationService>();
        // Any language other than French maps to "en".
        string language = localization.CurrentLanguage == Library.Models.Language.French ? "fr" : "en";
        SchoolBranding branding = await _services.GetRequiredService<ISchoolBrandingProvider>()
            .GetAsync().ConfigureAwait(false);
        ReportSigning signing = await _services.GetRequiredService<IReportSigningProvider>()
            .ForAsync(reportTypeCode, language).ConfigureAwait(false);

        // The signing images and names are merged into the school identity, so templates read them
        // as school fields.
        var identity = branding.Identity.WithSigning(signing.Signature, signing.Name, signing.Title, signing.Stamp);
        LetterheadDesign letterhead = await designs.GetLetterheadAsync(reportTypeCode).ConfigureAwait(false);
        var context = new ReportRunContext
        {
            ReportTypeCode = reportTypeCode,
            Design = design,
            School = identity,
            Theme = branding.Theme,
            Language = language,
            PrintedBy = _services.GetService<IUserSessionService>()?.CurrentUser?.FullName ?? string.Empty,
            Letterhead = letterhead,
        };
        return context;
    }

    public void Preview(ReportRunContext context, ReportRun run)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(run);
        // A run's own template overrides the design's template. Export resolves the template the
        // same way.
        string template = run.TemplatePathOverride ?? context.Design.TemplatePath;
        _services.GetRequiredService<IReportEngineHost>().Preview(new ReportPreviewRequest
        {
            TemplatePath = template,
            AlternateTemplatePath = ReportCatalog.AlternateFor(template),
            LetterheadTemplatePath = run.LetterheadPath(context),
            Documents = run.Documents,
            TitleOf = run.TitleOf,
            FileNameOf = run.FileNameOf,
            Title = run.Title,
            FileName = run.FileName,
            Language = context.Language,
            PrintedBy = context.PrintedBy,
            SchoolTheme = context.Theme,
            StartWithSheets = run.StartWithSheets,
        });
    }

    public async Task<int> ExportPdfAsync(ReportRunContext context, ReportRun run, string path,
        PdfExportOptions? options = null, IProgress<double>? progress = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(run);
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A file path is required.", nameof(path));
        }

        var host = _services.GetRequiredService<IReportEngineHost>();
        var template = host.LoadTemplate(run.TemplatePathOverride ?? context.Design.TemplatePath);
        var reportContext = new ReportContext(
            new ReportInfo
            {
                Language = context.Language,
                PrintedBy = context.PrintedBy,
                PrintedOn = DateTime.Now,
            },
            host.Strings)
        {
            SchoolTheme = context.Theme,
            Letterhead = template.Template.Page.Bands ? host.LoadTemplate(run.LetterheadPath(context)) : null,
        };

        // This is built on the calling thread before Task.Run, so its reports post to the caller's
        // context. Layout fills 0 to 0.5: with 4 documents, 2 done reports 0.25. It is null when
        // there are no documents, which avoids a division by zero.
        var layoutProgress = progress is not null && run.Documents.Count > 0
            ? new Progress<int>(done => progress.Report(0.5 * done / run.Documents.Count))
            : null;

        return await Task.Run(() =>
        {
            using RenderedReport rendered = ReportRenderer.Render(host, template, run.Documents,
                reportContext, run.TitleOf, run.FileNameOf, layoutProgress, token);
            // Export fills 0.5 to 1: with 10 pages, 5 exported reports 0.75.
            var exportProgress = progress is not null && rendered.PageCount > 0
                ? new Progress<int>(done => progress.Report(0.5 + 0.5 * done / rendered.PageCount))
                : null;
            // Creates the target folder if it is missing. A relative path is resolved against the
            // current directory first.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // Options supplied by the caller replace these defaults entirely, so their Title,
            // Author and Subject are not filled in from the run.
            PdfExporter.Export(rendered.Documents, path, options ?? new PdfExportOptions
            {
                Title = run.Title,
                Author = context.PrintedBy,
                Subject = template.Template.Name,
            }, exportProgress, token);
            // The rendered report is disposed when this lambda ends, after the export has
            // finished.
            return rendered.PageCount;

            // The layout report is the first half of the bar, the export's the second, so the
            // page layout reads as progress too rather than the bar jumping when export starts.
        }, token);
    }
}
