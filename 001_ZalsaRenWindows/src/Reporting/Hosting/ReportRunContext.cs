/*
 * Immutable description of one report run. Every member except Letterhead must be set in the
 * object initializer, and Letterhead falls back to the catalog's default design.
 * ReportRun.LetterheadPath reads this Letterhead unless the run names an override code.
 */
using ZalsaRen.Windows.Reporting.Core.Definitions;
using ZalsaRen.Windows.Reporting.Documents.Common;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// What the host needs to describe a report run: the report type, the page design, the
/// school, its theme, the language, who printed it and the letterhead design.
/// </summary>
public sealed record ReportRunContext
{
    /// <summary>The report's type code.</summary>
    public required string ReportTypeCode { get; init; }

    /// <summary>Size and orientation for the document being produced.</summary>
    public required ReportDesignInfo Design { get; init; }

    /// <summary>The school whose identity heads the piece.</summary>
    public required SchoolIdentity School { get; init; }

    /// <summary>The school's theme.</summary>
    public required ThemeDefinition Theme { get; init; }

    /// <summary>The translation language.</summary>
    public required string Language { get; init; }

    /// <summary>Who printed it.</summary>
    public required string PrintedBy { get; init; }

    /// <summary>
    /// Which letterhead design the document uses. Defaults to
    /// <see cref="LetterheadCatalog.Default"/>.
    /// </summary>
    public LetterheadDesign Letterhead { get; init; } = LetterheadCatalog.Default;

    /// <summary>
    /// Tests only the prefix, ignoring case, so "fr" and "FR-CA" count as French while "en-FR" does
    /// not.
    /// </summary>
    public bool IsFrench => Language.StartsWith("fr", StringComparison.OrdinalIgnoreCase);
}
