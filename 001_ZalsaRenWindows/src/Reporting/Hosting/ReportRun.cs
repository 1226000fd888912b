namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// One report run's work: the document or documents to lay out, the job's title and file
/// name, the per-document title and file name, and the template and letterhead overrides.
/// </summary>
public sealed record ReportRun
{
    /// <summary>The document or documents to lay out — one output document each.</summary>
    public required IReadOnlyList<object> Documents { get; init; }

    /// <summary>The print job's own title.</summary>
    public required string Title { get; init; }

    /// <summary>The exported file's own name.</summary>
    public required string? FileName { get; init; }

    /// <summary>
    /// The print job's title for one document — null for the template's own name.
    /// </summary>
    public Func<object, string?>? TitleOf { get; init; }

    /// <summary>
    /// The export file's name stem for one document — null to use the job's own.
    /// </summary>
    public Func<object, string?>? FileNameOf { get; init; }

    /// <summary>
    /// Whether the sheet-shaped formats start the output with this job's own sheet.
    /// </summary>
    public bool StartWithSheets { get; init; }

    /// <summary>
    /// The template path override — null for the resolved template.
    /// </summary>
    public string? TemplatePathOverride { get; init; }

    /// <summary>
    /// The letterhead code override — null for the context's own letterhead.
    /// </summary>
    public string? LetterheadCodeOverride { get; init; }

    /// <summary>The path of the letterhead these documents are rendered with.</summary>
    /// <remarks>
    /// <see cref="LetterheadCodeOverride"/>, when set, names the design; otherwise the
    /// context's <see cref="ReportRunContext.Letterhead"/> is used.
    /// </remarks>
    internal string LetterheadPath(ReportRunContext context) => (
        LetterheadCodeOverride == null ? context.Letterhead : LetterheadCatalog.Find(LetterheadCodeOverride))
        .TemplatePath;
}
