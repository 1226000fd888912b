/*
 * The root of a report design as TemplateSerializer reads it: which document type it binds to,
 * the page, the theme and named text styles, the fixed sides and the optional flow. Each is a
 * plain class of settable properties whose initializers give the value a design leaves out.
 */
namespace ZalsaRen.Windows.Reporting.Core.Definitions;

/// <summary>A report design: page, theme, styles, fixed sides and an optional flowing table.</summary>
public sealed class ReportTemplate
{
    public int SchemaVersion { get; set; } = TemplateSerializer.CurrentSchemaVersion;

    /// <summary>Shown in the designer and written into exported files.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The design's own key, used to pick sample data.</summary>
    public string Key { get; set; } = string.Empty;

    public string ReportType { get; set; } = string.Empty;

    /// <summary>The document type this design binds to, by its name in DocumentSchemas.</summary>
    public string DataSchema { get; set; } = string.Empty;

    public PageDefinition Page { get; set; } = new();

    public ThemeDefinition? Theme { get; set; }

    public Dictionary<string, TextStyle> Styles { get; set; } = new(StringComparer.Ordinal);

    /// <summary>The named copies printed of each document, e.g. Office and Pupil; null for one.</summary>
    public List<string>? Copies { get; set; }

    /// <summary>The fixed pages, drawn in order, e.g. the Front and Back of a card.</summary>
    public List<PageSide> Sides { get; set; } = [];

    /// <summary>Groups of table rows that run over as many pages as they need.</summary>
    public FlowDefinition? Flow { get; set; }
}

/// <summary>The page size and its decoration, in millimetres.</summary>
public sealed class PageDefinition
{
    public float Width { get; set; } = 210;
    public float Height { get; set; } = 297;
    public float Bleed { get; set; }
    public float SafeMargin { get; set; }

    /// <summary>A letterhead band on top and the print-details footer at the foot.</summary>
    public bool Bands { get; set; }

    /// <summary>The product line along the foot of the page.</summary>
    public bool BrandingFooter { get; set; }

    public WatermarkDefinition? Watermark { get; set; }
}

/// <summary>A faint image centred behind the page's content.</summary>
public sealed class WatermarkDefinition
{
    /// <summary>An expression giving an image, e.g. School.Logo.</summary>
    public string Source { get; set; } = string.Empty;
    public float Opacity { get; set; } = 0.08f;

    /// <summary>The image's side as a share of the page's shorter side.</summary>
    public float Scale { get; set; } = 0.6f;
}

/// <summary>One fixed page of a design, e.g. a card's front or a letterhead for one paper size.</summary>
public sealed class PageSide
{
    public string Name { get; set; } = string.Empty;
    public Fill? Background { get; set; }
    public List<Element> Elements { get; set; } = [];
}

/// <summary>
/// A flowing report: for each group of the <see cref="Groups"/> list, a heading block, the
/// group's rows in <see cref="Table"/> and a closing block, between a title and a summary.
/// </summary>
public sealed class FlowDefinition
{
    /// <summary>The list the flow loops over.</summary>
    public string Groups { get; set; } = string.Empty;

    /// <summary>The name each group is referred to by.</summary>
    public string GroupName { get; set; } = "Group";

    /// <summary>A spreadsheet's label for each group.</summary>
    public string? GroupLabel { get; set; }

    public FlowBlock? Title { get; set; }
    public FlowBlock? GroupHeader { get; set; }
    public FlowBlock? GroupFooter { get; set; }
    public FlowBlock? Summary { get; set; }

    /// <summary>Each group's rows: its Source is read in the group's scope.</summary>
    public TableElement Table { get; set; } = new();

    public float GroupGap { get; set; }
    public bool RepeatGroupHeader { get; set; }
    public bool TitleOwnsFirstPage { get; set; }
    public bool NewPagePerGroup { get; set; }

    /// <summary>Printed at the top of every page after the first.</summary>
    public string? RunningTitle { get; set; }
    public string? RunningSchool { get; set; }
}

/// <summary>A band of a flow, its elements placed relative to its top.</summary>
public sealed class FlowBlock
{
    public float Height { get; set; }
    public List<Element> Elements { get; set; } = [];
}
