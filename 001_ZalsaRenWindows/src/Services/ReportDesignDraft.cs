/*
 * Packs one stored report design into a single record for the designer. It holds the routing and
 * design codes, the template file and the loaded template, the editable elements and style names,
 * the design's patch and the school theme.
 */
using ZalsaRen.Windows.Reporting.Core.Definitions;

namespace ZalsaRen.Windows.Services;

/// <summary>
/// Immutable snapshot of an existing report design, handing the designer everything it needs
/// to render the design for editing.
/// </summary>
/// <param name="ReportTypeCode">Routing key (e.g. <c>"RECEIPT"</c>).</param>
/// <param name="DesignCode">Existing design's code.</param>
/// <param name="DesignName">Existing design's name.</param>
/// <param name="TemplatePath">Template file path.</param>
/// <param name="Template">Loaded template definition.</param>
/// <param name="Elements">Editable elements of the template.</param>
/// <param name="Styles">Styles of the design.</param>
/// <param name="Patch">Loaded patch.</param>
/// <param name="SchoolTheme">Loaded school theme.</param>
public sealed record ReportDesignDraft(
    string              ReportTypeCode,
    string              DesignCode,
    string              DesignName,
    string              TemplatePath,
    ReportTemplate      Template,
    IReadOnlyList<EditableElement> Elements,
    IReadOnlyList<string>          Styles,
    TemplatePatch       Patch,
    ThemeDefinition     SchoolTheme)
{
    /// <summary>
    /// True exactly when the patch is not empty. The answer rests only on Patch, whatever Elements
    /// or Styles contain.
    /// </summary>
    public bool IsCustomised => !Patch.IsEmpty;
}
