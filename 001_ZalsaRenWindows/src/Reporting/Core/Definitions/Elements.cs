/*
 * Defines the element kinds a report design is built from (text, images, shapes, lines, barcodes,
 * icons, groups and tables) and the table helpers for emphasised rows and generated columns. Each
 * is a plain class of settable properties. The property initializers supply the value used when a
 * design leaves one out. GroupElement nests further elements. TemplatePatcher walks into those
 * nests and switches on these concrete types to decide which patched attributes each element
 * accepts.
 */
namespace ZalsaRen.Windows.Reporting.Core.Definitions;

public sealed class TextElement : Element
{
    public string Text { get; set; } = string.Empty;
    public string? Style { get; set; }
    /// <summary>
    /// This is the only text property a patch changes. When it is null, the patcher first creates
    /// an empty style here and then layers the patched font onto it.
    /// </summary>
    public TextStyle? Font { get; set; }
    public bool Wrap { get; set; } = true;
    public int? MaxLines { get; set; }

    /// <summary>
    /// Lowest font size a template may shrink this text to so that it fits its frame.
    /// Null means the template's default floor is used.
    /// </summary>
    public float? AutoShrinkMinSize { get; set; }
}

public sealed class ImageElement : Element
{
    public string Source { get; set; } = string.Empty;
    public ImageFit Fit { get; set; }
    /// <summary>
    /// Patches can change this, as they can for shapes and groups, but only to a value from 0 to 40
    /// inclusive; anything else is refused.
    /// </summary>
    public float CornerRadius { get; set; }
    /// <summary>Clip to a circle. Natural for portraits and avatars.</summary>
    public bool Circle { get; set; }
    /// <summary>
    /// A patched border colour replaces this stroke but keeps its designed width and dash, and
    /// "none" sets it to null.
    /// </summary>
    public Stroke? Border { get; set; }
    public Shadow? Shadow { get; set; }

    /// <summary>Shown while the source is being resolved or has nothing to show.</summary>
    public Fill? PlaceholderFill { get; set; }
}

public sealed class ShapeElement : Element
{
    public ShapeKind Shape { get; set; }
    public float CornerRadius { get; set; }
    /// <summary>Used by <see cref="ShapeKind.Path" />; standard SVG path data.</summary>
    public string? PathData { get; set; }
    /// <summary>
    /// A patched fill colour replaces the whole fill with a solid colour, so a designed gradient
    /// does not survive it. "none" sets the fill to null.
    /// </summary>
    public Fill? Fill { get; set; }
    /// <summary>
    /// Null means no outline. If a patch sets only a width and there is no outline, the patcher
    /// creates a default black stroke here.
    /// </summary>
    public Stroke? Stroke { get; set; }
    public Shadow? Shadow { get; set; }
}

public sealed class LineElement : Element
{
    public float X2 { get; set; }
    public float Y2 { get; set; }
    /// <summary>
    /// Initialised to a default stroke because the patcher writes colour and width straight into
    /// this object and never creates one for a line.
    /// </summary>
    public Stroke Stroke { get; set; } = new();
}

public sealed class BarcodeElement : Element
{
    public string Value { get; set; } = string.Empty;
    public BarcodeFormat Format { get; set; }
    /// <summary>
    /// Defaults to black. A patch may recolour it, but "none" passes the colour check and leaves it
    /// unchanged.
    /// </summary>
    public string Color { get; set; } = "#000000";

    /// <summary>QR error-correction level: L, M, Q or H. Higher tolerates more damage but packs denser.</summary>
    public string ErrorCorrection { get; set; } = "M";
}

public sealed class IconElement : Element
{
    /// <summary>Name from the SVG icon library, for example "svg:user".</summary>
    public string? Icon { get; set; }

    /// <summary>Inline SVG markup for one-off icons.</summary>
    public string? Svg { get; set; }

    /// <summary>Overrides the colour the icon was drawn in.</summary>
    public string? Color { get; set; }
}

public sealed class GroupElement : Element
{
    /// <summary>
    /// TemplatePatcher walks these children depth-first, so a patch keyed by name also reaches
    /// elements nested at any depth.
    /// </summary>
    public List<Element> Elements { get; set; } = [];
    public bool ClipToBounds { get; set; }
    public float CornerRadius { get; set; }
}

public sealed class TableElement : Element
{
    /// <summary>
    /// Inline rows from the template. A binding value overrides this with the
    /// section's <c>data</c> property (e.g. <c>data: summary.groups</c>).
    /// </summary>
    public string Source { get; set; } = string.Empty;
    public string ItemName { get; set; } = "Row";
    public List<TableColumn> Columns { get; set; } = new();

    public float HeaderHeight { get; set; } = 6;
    public int HeaderLines { get; set; } = 1;
    /// <summary>
    /// A patched RowHeight must lie between 2 and 40 mm, and a patched CellPadding between 0 and 10
    /// mm. A patched row height below MinRowHeight also lowers MinRowHeight to match.
    /// </summary>
    public float RowHeight { get; set; } = 5;
    public float CellPadding { get; set; } = 1.2f;

    /// <summary>
    /// Total area for one column group's tab and label. The row then starts at
    /// its normal row height.
    /// </summary>
    public float GroupBandHeight { get; set; }
    public string? GroupBandStyle { get; set; }

    /// <summary>Let short rows share height instead of all being fixed-size.</summary>
    public float? MinRowHeight { get; set; }

    public string? SkipRows { get; set; }

    public float FooterHeight { get; set; }
    public string? HeaderStyle { get; set; }
    public string? CellStyle { get; set; }
    public string? FooterStyle { get; set; }
    /// <summary>
    /// When patched, each of these fills is replaced by a solid fill, or cleared with "none".
    /// </summary>
    public Fill? HeaderFill { get; set; }
    public Fill? FooterFill { get; set; }
    public Fill? StripeFill { get; set; }
    /// <summary>
    /// These rules and the border keep their designed width and dash when a patch recolours them.
    /// </summary>
    public Stroke? RowRule { get; set; }
    public Stroke? ColumnRule { get; set; }
    public Stroke? Border { get; set; }

    public List<TableEmphasis> Emphasis { get; set; } = [];

    public string? EmptyText { get; set; }

    /// <summary>
    /// Null unless the table generates extra columns from a collection.
    /// </summary>
    public DynamicColumns? Dynamic { get; set; }
}

/// <summary>
/// Visual treatment for one kind of row, e.g. a group subtotal.
/// </summary>
public sealed class TableEmphasis
{
    public string When { get; set; } = string.Empty;
    public Fill? Fill { get; set; }
    public string? Style { get; set; }
    public Stroke? RuleAbove { get; set; }

    /// <summary>Columns the first cell should cover. Null means the whole row (a total).</summary>
    public int? Span { get; set; }
    public HorizontalAlign? SpanAlign { get; set; }
}

/// <summary>
/// Generates table columns from a data collection instead of declaring them one
/// by one.
/// </summary>
public sealed class DynamicColumns
{
    /// <summary>
    /// Collection the columns are generated from.
    /// </summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>
    /// Name given to each column head.
    /// </summary>
    public string ItemName { get; set; } = "Column";
    /// <summary>
    /// Property of the items in the collection.
    /// </summary>
    public string Cells { get; set; } = string.Empty;
    /// <summary>
    /// Name the current cell is referred to by.
    /// </summary>
    public string CellName { get; set; } = "Cell";
    /// <summary>
    /// Cell header to refer to in order. It refers to the current cell.
    /// </summary>
    public string Header { get; set; } = string.Empty;

    /// <summary>
    /// Template for the cell contents
    /// </summary>
    public string Text { get; set; } = string.Empty;
    public float Width { get; set; } = 1;
    /// <summary>
    /// Right-aligned by default. A declared TableColumn instead starts at the enum's default value.
    /// </summary>
    public HorizontalAlign Align { get; set; } = HorizontalAlign.Right;
    public TextStyle? Font { get; set; }
    public string? Value { get; set; }
    public string? NumberFormat { get; set; }
    public string? Footer { get; set; }
    public int InsertAfter { get; set; }
    public List<string> GroupFills { get; set; } = new();
    public List<CellHighlight> Highlight { get; set; } = new();
    public string? Group { get; set; }
    public List<CellLine> Lines { get; set; } = new();
}

/// <summary>
/// A table column: a header, a width weight, and a cell template resolved
/// against each row with <c>{label}</c> tokens.
/// </summary>
public sealed class TableColumn
{
    public string Header { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public float Width { get; set; } = 1;  // weight, normalised by the engine
    public HorizontalAlign Align { get; set; }
    public TextStyle? Font { get; set; }
    public string? Value { get; set; }
    public string? NumberFormat { get; set; }
    public string? Footer { get; set; }
    public List<CellHighlight> Highlight { get; set; } = new();
    public List<CellLine> Lines { get; set; } = new();
}
