/*
 * Lays out a compiled template once per dataset and returns the pages together with the engine
 * that produced them. Render first settles the context through WithLetterhead, then builds one
 * FixedLayoutEngine for the whole run and feeds it each source in order, adding each document's
 * title and file name. The returned RenderedReport owns both pages and engine, so the caller must
 * dispose it. A failed or cancelled run disposes them itself before rethrowing.
 */
using ZalsaRen.Windows.Reporting.Core.Expressions;
using ZalsaRen.Windows.Reporting.Core.Layout;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// The product of <see cref="ReportRenderer.Render"/> — the paginated documents plus the
/// engine that laid them out. Owns the engine and disposes it with the pages.
/// </summary>
public sealed class RenderedReport : IDisposable
{
    /// <summary>
    /// Makes a second Dispose call a no-op, so pages and engine are released only once.
    /// </summary>
    private bool _disposed;

    internal RenderedReport(IReadOnlyList<LaidOutDocument> documents, FixedLayoutEngine engine)
    {
        Documents = documents;
        Engine = engine;
    }

    /// <summary>One laid-out document per data document — a letter, a report card, a sheet of labels.</summary>
    public IReadOnlyList<LaidOutDocument> Documents { get; }

    /// <summary>The engine that did the layout — kept for its report-level warnings.</summary>
    public FixedLayoutEngine Engine { get; }

    /// <summary>Report-level layout warnings.</summary>
    public IReadOnlyList<LayoutWarning> Warnings => Engine.Warnings;

    /// <summary>Total pages across every document.</summary>
    public int PageCount => Documents.Sum(d => d.Pages.Count);

    /// <summary>
    /// Disposes every page of every document, then the engine.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before releasing anything, so a repeated call returns at once even if a page's
        // Dispose throws partway.
        _disposed = true;
        foreach (LaidOutDocument document in Documents)
        {
            foreach (RenderPage page in document.Pages)
            {
                page.Dispose();
            }
        }
        // The engine goes last, after every page of every document has been released.
        Engine.Dispose();
    }
}

/// <summary>
/// Renders a compiled report template over one or more datasets through a
/// <see cref="FixedLayoutEngine"/> built from the host's fonts, images and icons.
/// </summary>
public static class ReportRenderer
{
    /// <summary>
    /// The context the renderer runs with: the caller's, plus the default letterhead when the
    /// template letterheads the page (<c>page.bands</c>) and the caller named none.
    /// </summary>
    internal static ReportContext WithLetterhead(
        IReportEngineHost host, CompiledTemplate template, ReportContext context)
    {
        // Returns the caller's context unchanged when the template's page has no bands or when
        // both letterhead values are already supplied.
        if (!template.Template.Page.Bands || (context.Letterhead != null && context.LetterheadDocument != null))
        {
            return context;
        }

        // Copies Info, Strings, SchoolTheme and MaxSteps, and fills only the missing letterhead
        // value. For example, a caller who set Letterhead but not LetterheadDocument keeps that
        // Letterhead and gets LetterheadDocument.For.
        return new ReportContext(context.Info, context.Strings)
        {
            SchoolTheme = context.SchoolTheme,
            MaxSteps = context.MaxSteps,
            Letterhead = context.Letterhead ?? host.LoadTemplate(LetterheadCatalog.Default.TemplatePath),
            LetterheadDocument = context.LetterheadDocument ?? LetterheadDocument.For,
        };
    }
    /// <summary>
    /// Renders one data document per source document.
    /// </summary>
    /// <param name="host">The host — the engine's seam to its surroundings.</param>
    /// <param name="template">The compiled template.</param>
    /// <param name="documents">The datasets — one output document per entry.</param>
    /// <param name="context">The run's context.</param>
    /// <param name="titleOf">The print job's title for one document — null for the template's own.</param>
    /// <param name="fileNameOf">The export file's name stem for one document — null for none.</param>
    /// <param name="progress">Documents laid out, one per <see cref="IProgress{T}.Report"/>.</param>
    public static RenderedReport Render(
        IReportEngineHost host,
        CompiledTemplate template,
        IReadOnlyList<object> documents,
        ReportContext context,
        Func<object, string?>? titleOf = null,
        Func<object, string?>? fileNameOf = null,
        IProgress<int>? progress = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(documents);
        ArgumentNullException.ThrowIfNull(context);
        // Runs after the null checks, so every document in the run is laid out with the same
        // letterhead settings.
        context = ReportRenderer.WithLetterhead(host, template, context);

        // One engine serves every document, so its Warnings gather the whole run.
        FixedLayoutEngine engine = new(host.Fonts, host.Images, host.Icons);
        List<LaidOutDocument> laidOut = new(documents.Count);
        try
        {
            // An empty list still returns a RenderedReport that owns the engine, with no documents
            // and a PageCount of 0.
            for (int i = 0; i < documents.Count; i++)
            {
                // Cancellation is checked only before each document starts, so a layout already
                // under way runs to completion.
                token.ThrowIfCancellationRequested();
                object source = documents[i];
                LaidOutDocument document = engine.Layout(
                    template, source, context, titleOf?.Invoke(source));

                string? fileName = fileNameOf?.Invoke(source);
                // The with-expression copies the record and sets FileName. When fileNameOf is
                // null, this sets FileName to null even if Layout had set one.
                laidOut.Add(document with { FileName = fileName });

                // Reports the count of finished documents, so three datasets report 1, 2 and 3.
                progress?.Report(i + 1);
            }
            return new RenderedReport(laidOut, engine);
        }
        catch
        {
            // A partial run must not leak the pages of its finished documents.
            foreach (LaidOutDocument document in laidOut)
            {
                // Only documents already added are released, because a document whose layout threw
                // was never added to laidOut.
                foreach (RenderPage page in document.Pages)
                {
                    page.Dispose();
                }
            }
            // The engine is released too, since no RenderedReport exists to own it; throw then
            // rethrows the original exception, including a cancellation.
            engine.Dispose();
            throw;
        }
    }
}
