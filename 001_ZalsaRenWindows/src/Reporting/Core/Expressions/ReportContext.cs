/*
 * What one report run is evaluated with: who printed it, when and in which language, the
 * translated strings, the formatter built for that language, the school's theme, the step budget
 * of an expression, and the letterhead with the function that picks the document it shows.
 */
using ZalsaRen.Windows.Reporting.Core.Definitions;
using ZalsaRen.Windows.Reporting.Core.Formatting;
using ZalsaRen.Windows.Reporting.Core.Layout;

namespace ZalsaRen.Windows.Reporting.Core.Expressions;

/// <summary>The print details of one report run; templates read them as <c>Report</c>.</summary>
public sealed class ReportInfo
{
    /// <summary>"en" or "fr".</summary>
    public string Language { get; init; } = "en";
    public string PrintedBy { get; init; } = string.Empty;
    public DateTime PrintedOn { get; init; } = DateTime.Now;
}

/// <summary>Everything a layout or an export evaluates a template with.</summary>
public sealed class ReportContext
{
    public ReportContext(ReportInfo info, IReportStrings strings)
    {
        Info = info;
        Strings = strings;
        Formatter = new ReportFormatter(info.Language);
    }

    public ReportInfo Info { get; }

    public IReportStrings Strings { get; }

    /// <summary>Formats every value in the report's language.</summary>
    public ReportFormatter Formatter { get; }

    /// <summary>The school's own colours and fonts, over the template's.</summary>
    public ThemeDefinition? SchoolTheme { get; init; }

    /// <summary>How many nodes one evaluation may visit before it is stopped.</summary>
    public int MaxSteps { get; init; } = 100_000;

    /// <summary>Drawn in the top band of a banded page.</summary>
    public CompiledTemplate? Letterhead { get; init; }

    /// <summary>Picks, from the report's document, the document the letterhead shows.</summary>
    public Func<object, object?>? LetterheadDocument { get; init; }
}
