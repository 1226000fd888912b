/*
 * Compiles a report template into a checked form that rendering can use without parsing anything
 * again. Compile builds a document scope holding the copy and page variables. It then checks the
 * page, copies, watermark, theme and styles, walks every side's elements and the optional flow,
 * and checks band or letterhead geometry last. Each element's parsed expressions go into a map
 * keyed by object reference, which rendering reads through BindingsFor. Every problem is appended
 * to one shared list instead of throwing. Nested scopes are layered: a flow adds its group and
 * counters, a table adds its row and row number, and dynamic columns add their item and cell.
 */
using ZalsaRen.Windows.Reporting.Core.Assets;
using ZalsaRen.Windows.Reporting.Core.Binding;
using ZalsaRen.Windows.Reporting.Core.Definitions;
using ZalsaRen.Windows.Reporting.Core.Expressions;

namespace ZalsaRen.Windows.Reporting.Core.Layout;

/// <summary>
/// A template after every expression has been parsed, type-checked and given
/// its name. Rendering uses one of these; nothing compiles expressions at run
/// time, and every problem found here is reported together through
/// <see cref="Diagnostics" />.
///
/// Compiling never throws for a badly typed template: the caller shows the
/// diagnostics.
/// </summary>
public sealed class CompiledTemplate
{
    /// <summary>
    /// A flow group's variable: true when the group carries on from an
    /// earlier page.
    /// </summary>
    public const string ContinuedName = "Continued";

    /// <summary>
    /// The variables inside a flow's group: the group's position, and the
    /// number of groups.
    /// </summary>
    public const string GroupNumberName = "GroupNumber";
    /// <summary>
    /// GroupNumberName and GroupCountName are defined only in the group scope that CompileFlow
    /// builds. That scope serves the group header, group footer, group label and the flow's table,
    /// so the flow's Title and Summary blocks cannot refer to them.
    /// </summary>
    public const string GroupCountName = "GroupCount";

    /// <summary>
    /// The built-in variables: the copy being printed, the page being drawn
    /// and the number of pages being drawn.
    /// </summary>
    public const string CopyName = "Copy";
    /// <summary>
    /// PageNumberName and PageCountName are defined as numbers in the document scope that Compile
    /// builds, next to CopyName, which is defined as text.
    /// </summary>
    public const string PageNumberName = "PageNumber";
    public const string PageCountName = "PageCount";

    /// <summary>
    /// The variable inside a table's <c>Columns</c>: the row being drawn -
    /// used to zebra-stripe rows or number them.
    /// </summary>
    public const string RowNumberName = "RowNumber";

    /// <summary>
    /// Holds the compiled parts of each element. It is filled by CompileElement, and by CompileFlow
    /// for the flow's table, which never passes through CompileElement. The comparer compares
    /// object identity, so two structurally equal definitions each keep their own entry.
    /// </summary>
    private readonly Dictionary<Element, Bindings> _bindings = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Shared by every check in this class. Error and Warning only ever append to it, so the order
    /// matches the order of the checks in Compile.
    /// </summary>
    private readonly List<TemplateDiagnostic> _diagnostics = new();

    /// <summary>
    /// Only Compile calls this constructor, so Flow and Watermark are set during compilation and
    /// never afterwards.
    /// </summary>
    private CompiledTemplate(ReportTemplate template, ObjectSchema schema, IReportStrings strings)
    {
        Template = template;
        Schema = schema;
        Strings = strings;
    }

    /// <summary>
    /// The flow's compiled parts, or <c>null</c> when the template has no flow.
    /// </summary>
    internal FlowBindings? Flow { get; private set; }

    /// <summary>
    /// The template, exactly as it was compiled from.
    /// </summary>
    public ReportTemplate Template { get; }

    /// <summary>
    /// The watermark's source, or <c>null</c> when there is none.
    /// </summary>
    internal CompiledExpression? Watermark { get; private set; }

    /// <summary>
    /// What the template may refer to.
    /// </summary>
    public ObjectSchema Schema { get; }

    /// <summary>
    /// The translations that <c>@strings</c> consults.
    /// </summary>
    public IReportStrings Strings { get; }

    /// <summary>
    /// Everything that was found, in the order it was found. Errors make
    /// <see cref="HasErrors" /> true; warnings do not.
    /// </summary>
    public IReadOnlyList<TemplateDiagnostic> Diagnostics => _diagnostics;

    /// <summary>
    /// True when nothing here may be rendered.
    /// </summary>
    public bool HasErrors => _diagnostics.Any(d => d.Severity == DiagnosticSeverity.Error);

    /// <summary>
    /// The bindings of one element, by reference so that two copies of the
    /// same definition are kept apart.
    /// </summary>
    internal Bindings BindingsFor(Element element)
        => _bindings.GetValueOrDefault(element) ?? new Bindings();

    /// <summary>
    /// Runs the checks in a fixed order: scope, page, copies, watermark, theme, styles, side
    /// elements, flow, bands, letterhead. One name set is shared by the sides and the flow, so a
    /// repeated element name anywhere in the template draws a warning. The only exception is a
    /// letterhead, where the set is cleared at the start of each side.
    /// </summary>
    public static CompiledTemplate Compile(ReportTemplate template, ObjectSchema schema,
                                           IReportStrings? strings = null,
                                           FontRegistry? fonts = null)
    {
        // A missing strings source falls back to ReportStrings.Empty, so Strings is never null and
        // every expression is compiled against the same translations.
        var compiled = new CompiledTemplate(template, schema, strings ?? ReportStrings.Empty);

        // The base scope for page elements, the flow's Title and Summary blocks, and the running
        // titles. Every deeper scope in this class is layered on top of this one.
        var documentScope = TypeScope.ForDocument(schema)
            .Define(CopyName, SchemaType.Text)
            .Define(PageNumberName, SchemaType.Number)
            .Define(PageCountName, SchemaType.Number);

        // A single error covers both dimensions. Compilation carries on, so any later problems are
        // reported together with this one.
        if (template.Page.Width <= 0 || template.Page.Height <= 0)
            compiled.Error("Page", "Size", "The page width and height must be greater than zero.");

        // An empty side list also makes IsLetterhead false, so an empty template never reaches
        // CheckLetterhead.
        if (template.Sides.Count == 0)
            compiled.Error("Page", "Sides", "The template has no pages to draw.");

        // A null list means the template names no copies. For example, ["Office", "office"] gives
        // a case-insensitive Distinct count of 1 against a count of 2, so it fails. A blank name
        // fails through the same single error.
        var copies = template.Copies;
        if (copies is not null && (copies.Any(string.IsNullOrWhiteSpace) ||
                                   copies.Distinct(StringComparer.OrdinalIgnoreCase).Count() != copies.Count))
            compiled.Error("Page", "Copies", "Every copy needs a name, and no two copies may share one.");

        if (template.Page.Watermark is { } watermark)
        {
            // The range excludes 0 and includes 1: an opacity of 0 is an error, while 0.5 and 1
            // are accepted. The scale below follows the same rule over the range (0, 2].
            if (watermark.Opacity is <= 0 or > 1)
                compiled.Error("Page", "Watermark", "The watermark's opacity must be between 0 and 1.");
            if (watermark.Scale is <= 0 or > 2)
                compiled.Error("Page", "Watermark", "The watermark's scale must be between 0 and 2.");

            // The source is compiled even when the opacity or scale was rejected. A blank source
            // gives an "empty" error through Expr and leaves Watermark null. Otherwise the source
            // has to be assignable to an image.
            compiled.Watermark = compiled.Expr("Page", "Watermark", watermark.Source, documentScope,
                SchemaType.Image);
        }

        // The theme's own colours and fonts are checked before any style, so theme diagnostics
        // come first in the list.
        compiled.CheckTheme(template.Theme, fonts);

        // Each named style is reported under its dictionary key, with "Styles" as the property.
        foreach (var (name, style) in template.Styles)
            compiled.CheckStyle(name, "Styles", style, fonts);

        // Worked out once, before the loop, because it decides both whether names reset per side
        // and whether CheckLetterhead runs at the end.
        var letterhead = IsLetterhead(template);
        var names = new HashSet<string>(StringComparer.Ordinal);

        foreach (var side in template.Sides)
        {
            // A letterhead has one layout per paper size, so the same name
            // may appear on each; names are only checked within one page.
            if (letterhead)
                names.Clear();

            // A side's background fill is reported under the side's name, because a side has no
            // element identity of its own.
            compiled.CheckFill(side.Name, "Background", side.Background);

            // Top-level elements see only the document scope. Groups recurse inside CompileElement
            // with the same scope and the same name set.
            foreach (var element in side.Elements)
                compiled.CompileElement(element, documentScope, names, fonts);
        }

        // The flow is compiled after the sides, so a flow element whose name repeats a side
        // element's name is the one that draws the warning. For a letterhead, the set still holds
        // only the last side's names at this point.
        if (template.Flow is { } flow)
            compiled.CompileFlow(flow, documentScope, names, fonts);

        // Bands are checked only when the page asks for them. CompileFlow separately reports a
        // flow on an unbanded page.
        if (template.Page.Bands)
            compiled.CheckBands(template);

        // Runs in addition to CheckBands when both apply. A letterhead's sides are measured
        // against each size's letterhead band, not against the body.
        if (letterhead)
            compiled.CheckLetterhead(template);

        return compiled;
    }

    /// <summary>
    /// True when every page is named after a band size - one layout for each
    /// paper size, and nothing else.
    /// </summary>
    public static bool IsLetterhead(ReportTemplate template)
        => template.Sides.Count > 0 &&
           template.Sides.All(s => ReportBands.Sizes.Any(
               b => string.Equals(b.Name, s.Name, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Every paper size the report will print on needs a layout, and every
    /// page has to fit inside the band it was given - a letterhead drawn past
    /// the edge of the page lands in the body, over the title.
    /// </summary>
    private void CheckLetterhead(ReportTemplate template)
    {
        // Produces one error for each band size that has no side whose name matches it, ignoring
        // case.
        foreach (var size in ReportBands.Sizes)
            if (!template.Sides.Any(s => string.Equals(s.Name, size.Name, StringComparison.OrdinalIgnoreCase)))
                Error("Page", "Sides", $"The letterhead has no layout for {size.Name} pages.");

        foreach (var side in template.Sides)
        {
            // First always finds a match here, because this method runs only when IsLetterhead
            // held, which means every side's name matches some band size.
            var size = ReportBands.Sizes.First(
                b => string.Equals(b.Name, side.Name, StringComparison.OrdinalIgnoreCase));

            foreach (var element in side.Elements)
            {
                // The side's name is prefixed because a letterhead may reuse one element name on
                // every side. Unnamed elements fall back to their type name, for example
                // "A4.TextElement".
                var element_ = side.Name + "." + (string.IsNullOrEmpty(element.Name) ? element.GetType().Name : element.Name);

                // A line is measured by its two ends, normalised. For example, ends (50, 10) and
                // (20, 5) give left 20, top 5, right 50 and bottom 10. Every other element uses
                // its box.
                var (left, top, right, bottom) = element is LineElement l
                    ? (Math.Min(l.X, l.X2), Math.Min(l.Y, l.Y2), Math.Max(l.X, l.X2), Math.Max(l.Y, l.Y2))
                    : (element.X, element.Y, element.X + element.Width, element.Y + element.Height);

                // The 0.01 mm tolerance absorbs float rounding. With a 40 mm band, a bottom of
                // 40.005 passes and a bottom of 40.02 fails.
                if (top < -0.01f || bottom > size.LetterheadHeight + 0.01f)
                    Error(element_, "Y", $"This runs outside the {size.LetterheadHeight} mm letterhead band of {size.Name} pages.");
                // The horizontal limit is the full width of that paper size, not the width of the
                // template's own page.
                if (left < -0.01f || right > size.Width + 0.01f)
                    Error(element_, "X", $"This runs off the side of {size.Name} pages, which are {size.Width} mm wide.");
            }
        }
    }

    /// <summary>
    /// Checks the bands against the page. The rule is simple: everything
    /// before the title belongs in the letterhead and everything after it in
    /// the footer, so nothing - least of all a title - can be pushed under
    /// either band or cut off at its edge.
    ///
    /// Only a shape or a line that is marked <see cref="Element.SpansBands" />
    /// may cross them.
    /// </summary>
    private void CheckBands(ReportTemplate template)
    {
        // Returns null for a page size that no band matches. That case gets one error and ends the
        // method, since there are no band edges to measure against.
        var size = ReportBands.For(template.Page.Width, template.Page.Height);

        if (size is null)
        {
            Error("Page", "Bands", $"A banded report must be A4 or A5, portrait or landscape; " +
                                   $"{template.Page.Width} × {template.Page.Height} mm is neither.");
            return;
        }

        // Only each side's direct elements are measured. A group is measured by its own box, not
        // by its children's boxes.
        foreach (var side in template.Sides)
        foreach (var element in side.Elements)
        {
            var name = string.IsNullOrEmpty(element.Name) ? element.GetType().Name : element.Name;
            // Only the vertical extent matters here, because the bands span the full width of the
            // page.
            var (top, bottom) = element is LineElement l
                ? (Math.Min(l.Y, l.Y2), Math.Max(l.Y, l.Y2))
                : (element.Y, element.Y + element.Height);

            // Each of the element's other layouts has to stay in the body
            // as well, not just the one drawn here.
            foreach (var at in element.Layouts ?? [])
            {
                // A layout's missing Y or Height falls back to the element's own value. For
                // example, an element at Y 50 with height 20 and a layout at Y 10 gives top 10 and
                // bottom max(70, 30) = 70.
                top = Math.Min(top, at.Y ?? element.Y);
                bottom = Math.Max(bottom, (at.Y ?? element.Y) + (at.Height ?? element.Height));
            }

            // A spanning element is never measured. If it is neither a shape nor a line, it gets a
            // SpansBands error instead. The else-if chain reports at most one band per element.
            if (element.SpansBands)
            {
                if (element is not ShapeElement and not LineElement)
                    Error(name, "SpansBands", "Only a decorative shape or line may cross the letterhead and footer bands.");
            }
            else if (top < size.BodyTop - 0.01f)
                Error(name, "Y", $"This sits in the letterhead band, which ends at {size.BodyTop} mm. " +
                                 "The letterhead holds only the school's identity; the title and everything after it belong in the body.");
            else if (bottom > size.BodyBottom + 0.01f)
                Error(name, "Height", $"This reaches into the footer band, which starts at {size.BodyBottom} mm. " +
                                      "The footer holds the print details and the product line.");
        }
    }

    /// <summary>
    /// Checks one element and records its compiled parts. It recurses into group children with the
    /// same scope, name set and fonts.
    /// </summary>
    private void CompileElement(Element element, TypeScope scope, HashSet<string> names, FontRegistry? fonts)
    {
        var id = string.IsNullOrEmpty(element.Name) ? element.GetType().Name : element.Name;

        // Unnamed elements are not tracked. A repeated name is only a warning: the first element
        // keeps the name, and later ones are still compiled.
        if (!string.IsNullOrEmpty(element.Name) && !names.Add(element.Name))
            Warning(id, "Name", "Another element is also named '" + element.Name + "'.");

        // Zero is allowed for width and height; only negative sizes are rejected.
        if (element.Width < 0 || element.Height < 0)
            Error(id, "Size", "Width and height cannot be negative.");

        // A null opacity passes. Both 0 and 1 are accepted, and values outside that range are
        // errors.
        if (element.Opacity is < 0 or > 1)
            Error(id, "Opacity", "Opacity must be between 0 and 1.");

        // Whether an element shows on a page, and where it is drawn. A layout
        // is checked like a whole element - the condition has to mean
        // something, and a box cannot be negative on any page.
        var bindings = new Bindings();
        // Registered before anything is compiled, so the element has an entry even when every
        // expression on it fails. BindingsFor gives an empty Bindings to elements that have no
        // entry.
        _bindings[element] = bindings;

        // A blank condition leaves Visible null, which the Bindings field treats as always drawn.
        if (!string.IsNullOrWhiteSpace(element.VisibleExpression))
            bindings.Visible = Expr(id, "VisibleExpression", element.VisibleExpression, scope, SchemaType.Boolean);

        // A line with layouts is an error, but its conditions are still compiled, so their own
        // diagnostics are reported too.
        if (element.Layouts is { Count: > 0 })
        {
            if (element is LineElement)
                Error(id, "Layouts", "A line is placed by its two ends, which another box cannot move.");

            bindings.Layouts = [];
            foreach (var at in element.Layouts)
            {
                // Null Width or Height means the layout keeps the element's value, and the pattern
                // lets that through.
                if (at.Width is < 0 || at.Height is < 0)
                    Error(id, "Layouts", "Width and height cannot be negative.");

                // Expr returns null for a blank condition. That null is still added, so this list
                // stays index-aligned with element.Layouts.
                bindings.Layouts.Add(Expr(id, "Layouts", at.When, scope, SchemaType.Boolean));
            }
        }

        switch (element)
        {
            case TextElement text:
            {
                // The result is kept even when it has diagnostics, which are each turned into an
                // error under "Text".
                bindings.Text = TextTemplate.Compile(text.Text, scope, Strings);

                foreach (var d in bindings.Text.Diagnostics)
                    Error(id, "Text", d.ToString());

                // The style has to exist under this exact key in the template's style dictionary;
                // otherwise it is an error.
                if (text.Style is not null && !Template.Styles.ContainsKey(text.Style))
                    Error(id, "Style", "There is no style named '" + text.Style + "'.");

                // An inline font is checked with the same rules as a named style, and its problems
                // are reported under "Font".
                if (text.Font is not null)
                    CheckStyle(id, "Font", text.Font, fonts);

                // A null minimum size skips this check; zero or a negative size is an error.
                if (text.AutoShrinkMinSize is <= 0)
                    Error(id, "AutoShrinkMinSize", "The smallest font size must be greater than zero.");
                break;
            }

            case ImageElement image:
                // The image source has to be assignable to an image. Its placeholder fill and
                // border and shadow colours are checked right after.
                bindings.Expression = Expr(id, "Source", image.Source, scope, SchemaType.Image);
                CheckFill(id, "PlaceholderFill", image.PlaceholderFill);
                CheckColor(id, "Border", image.Border?.Color);
                CheckColor(id, "Shadow", image.Shadow?.Color);
                break;

            // A shape's fill, stroke colour and shadow colour are each checked with the shared
            // colour rules.
            case ShapeElement shape:
                CheckFill(id, "Fill", shape.Fill);
                CheckColor(id, "Stroke", shape.Stroke?.Color);
                CheckColor(id, "Shadow", shape.Shadow?.Color);

                // Only the Path kind needs path data. SkiaSharp's ParseSvgPathData returning null
                // means the text did not parse. The parsed path is not kept; only its success
                // matters here.
                if (shape.Shape == ShapeKind.Path &&
                    (string.IsNullOrWhiteSpace(shape.PathData) || SkiaSharp.SKPath.ParseSvgPathData(shape.PathData) is null))
                    Error(id, "PathData", "The path data is missing or is not valid SVG path syntax.");
                break;

            case LineElement line:
                // The stroke is read without a null check, unlike the optional strokes and borders
                // on images, shapes and tables.
                CheckColor(id, "Stroke", line.Stroke.Color);
                break;

            case BarcodeElement barcode:
                // No expected type is given, so Expr accepts any result, and the kind check below
                // rejects the kinds a barcode cannot encode. A result of Any passes.
                bindings.Expression = Expr(id, "Value", barcode.Value, scope, null);

                if (bindings.Expression?.Type.Kind is SchemaKind.Image or SchemaKind.Object or SchemaKind.Collection)
                    Error(id, "Value", $"A barcode needs text or a number, not {bindings.Expression.Type}.");
                CheckColor(id, "Color", barcode.Color);
                break;

            case IconElement icon:
                // Either a named icon or SVG markup is enough; only both being blank is an error.
                if (string.IsNullOrWhiteSpace(icon.Icon) && string.IsNullOrWhiteSpace(icon.Svg))
                    Error(id, "Icon", "Choose an icon or paste SVG markup.");
                CheckColor(id, "Color", icon.Color);
                break;

            // Children share the group's scope and the name set, so a child's name clashes with
            // names anywhere in the template. Each child gets its own bindings entry.
            case GroupElement group:
                // Each child is checked in the same scope as the group.
                foreach (var child in group.Elements)
                    CompileElement(child, scope, names, fonts);
                break;

            case TableElement table:
                // Passing false applies the fixed-size height check and rejects dynamic columns
                // for a table placed on a page.
                CompileTable(id, table, bindings, scope, fonts, false);
                break;
        }
    }

    /// <summary>
    /// Checks a flow: the groups it loops over, its blocks and its table.
    /// The group blocks and the table see the current group by its name, with
    /// the group's number, the number of groups and whether it is continued.
    /// </summary>
    private void CompileFlow(FlowDefinition flow, TypeScope scope, HashSet<string> names, FontRegistry? fonts)
    {
        // Set before any check runs, so a flow with errors still exposes whatever compiled.
        var bindings = new FlowBindings();
        Flow = bindings;

        // A flow on an unbanded page is an error, but checking continues. Later band-size checks
        // are then skipped, because banded comes back null.
        if (!Template.Page.Bands)
            Error("Flow", "Bands", "A flowing report draws the letterhead on its first page, so its page must be banded.");

        // Running titles use the document scope, so they cannot see the current group. A null
        // title compiles as an empty template.
        bindings.RunningTitle = Text("Flow", "RunningTitle", flow.RunningTitle, scope);
        bindings.RunningSchool = Text("Flow", "RunningSchool", flow.RunningSchool, scope);

        // No expected type is given here. The collection check below decides the group item's type
        // instead.
        bindings.Groups = Expr("Flow", "Groups", flow.Groups, scope, null);

        // Starts as Any, so the group variable is still defined, as Any, when the Groups
        // expression is blank, invalid or not a list.
        var item = SchemaType.Any;
        if (bindings.Groups is { IsValid: true })
        {
            // For a collection, the element type becomes the type of the group variable.
            if (bindings.Groups.Type.Kind == SchemaKind.Collection)
                item = bindings.Groups.Type.Element!;
            else if (!bindings.Groups.Type.IsAny)
                Error("Flow", "Groups", $"The groups need a list, but the expression gives {bindings.Groups.Type}.");
        }

        var groupName = flow.GroupName;
        // The name must be letters, digits or underscores and must not start with a digit.
        // "Class_1" passes, while "1st" and "My Group" fail. When it fails, the scope below falls
        // back to "Group".
        var named = !string.IsNullOrWhiteSpace(groupName) && groupName.All(c => char.IsLetterOrDigit(c) || c == '_') && !char.IsDigit(groupName[0]);
        if (!named)
            Error("Flow", "GroupName", "The group name must be a single word, such as Group or Class.");

        // A zero gap is allowed; only a negative gap is rejected.
        if (flow.GroupGap < 0)
            Error("Flow", "GroupGap", "The gap between groups cannot be negative.");

        // The document's variables, the current group, and the group-local
        // ones.
        var groupScope = new TypeScope(scope)
            .Define(named ? groupName : "Group", item)
            .Define(ContinuedName, SchemaType.Boolean)
            .Define(GroupNumberName, SchemaType.Number)
            .Define(GroupCountName, SchemaType.Number);

        // A group's label refers to its own group as the blocks do.
        if (flow.GroupLabel is not null)
            bindings.GroupLabel = Text("Flow", "GroupLabel", flow.GroupLabel, groupScope);

        // The size of the page's body, to the mm: the title, a group's
        // heading, the table's own header and one row have to fit between the
        // two bands.
        var banded = ReportBands.For(Template.Page.Width, Template.Page.Height);

        // Title and Summary see only the document scope. The group header and footer see the group
        // scope. A null block is skipped.
        foreach (var (id, block, blockScope) in new (string id, FlowBlock? block, TypeScope scope)[]
                 {
                     ("Title", flow.Title, scope),
                     ("GroupHeader", flow.GroupHeader, groupScope),
                     ("GroupFooter", flow.GroupFooter, groupScope),
                     ("Summary", flow.Summary, scope)
                 })
        {
            if (block is null)
                continue;

            // A negative height is reported, but the block's elements are still checked against
            // it.
            if (block.Height < 0)
                Error(id, "Height", "A block's height cannot be negative.");

            foreach (var element in block.Elements)
            {
                // Elements are placed relative to their block, so they are measured against the
                // block's height rather than against the page.
                CompileElement(element, blockScope, names, fonts);

                var name = string.IsNullOrEmpty(element.Name) ? element.GetType().Name : element.Name;
                var (left, top, right, bottom) = element is LineElement l
                    ? (Math.Min(l.X, l.X2), Math.Min(l.Y, l.Y2), Math.Max(l.X, l.X2), Math.Max(l.Y, l.Y2))
                    : (element.X, element.Y, element.X + element.Width, element.Y + element.Height);

                // For example, with a 12 mm block, an element at Y 8 that is 5 mm tall reaches 13
                // mm and fails the check.
                if (top < -0.01f || bottom > block.Height + 0.01f)
                    Error(name, "Y", $"This runs outside the {id} block, which is {block.Height} mm tall.");
                // The horizontal check needs a known band size. On an unbanded page it is skipped.
                if (banded is not null && (left < -0.01f || right > banded.Width + 0.01f))
                    Error(name, "X", $"This runs off the side of the page, which is {banded.Width} mm wide.");
            }
        }

        // The flow's table is registered in the name set here, because CompileTable does not touch
        // the name set.
        var table = flow.Table;
        var tableName = string.IsNullOrEmpty(table.Name) ? "Table" : table.Name;
        if (!string.IsNullOrEmpty(table.Name) && !names.Add(table.Name))
            Warning(tableName, "Name", "Another element is also named '" + table.Name + "'.");

        // The table bypasses CompileElement, so its own VisibleExpression, Layouts and opacity are
        // not compiled or checked here.
        var tableBindings = new Bindings();
        _bindings[table] = tableBindings;
        // Passing true lets the table grow across pages and allows dynamic columns. Its source and
        // columns also see the group variables.
        CompileTable(tableName, table, tableBindings, groupScope, fonts, flowing: true);

        // A zero or negative width is an error, and so is a table that sticks out past either edge
        // of the page.
        if (banded is not null && (table.X < -0.01f || table.X + table.Width > banded.Width + 0.01f || table.Width <= 0))
            Error(tableName, "Width", $"The table must lie across the page, which is {banded.Width} mm wide.");

        if (banded is not null)
        {
            // For example, a 200 mm body holding a 20 mm title, a 10 mm group heading, an 8 mm
            // table header and a 6 mm row needs 44 mm, which fits.
            var body = banded.BodyBottom - banded.BodyTop;
            var first = (flow.Title?.Height ?? 0) + (flow.GroupHeader?.Height ?? 0) + table.HeaderHeight + table.RowHeight;
            if (first > body + 0.01f)
                Error("Flow", "Title", $"The first page's body is {body:0.#} mm tall, too short for the title, a group heading, "
                                       + $"the table header and one row ({first:0.#} mm).");

            // A continued page has the room below its running header, and
            // repeats the group's heading when the flow asks for it.
            var running = banded.BodyBottom - banded.RunningHeaderHeight;
            // The group heading counts only when RepeatGroupHeader is set. The group footer always
            // counts, since a group may close on a continued page.
            var continued = (flow.RepeatGroupHeader ? flow.GroupHeader?.Height ?? 0 : 0)
                            + table.HeaderHeight + table.RowHeight + table.FooterHeight + (flow.GroupFooter?.Height ?? 0);
            if (continued > running + 0.01f)
                Error("Flow", "GroupHeader", $"A page holds {running:0.#} mm, too short for a group's heading, "
                                             + $"table header, one row and its totals ({continued:0.#} mm).");

            // A null summary counts as 0 mm. The summary must fit below the running header,
            // because it may land on a continued page.
            if ((flow.Summary?.Height ?? 0) > running + 0.01f)
                Error("Summary", "Height", $"The summary is taller than a page's body ({running:0.#} mm).");
        }
    }

    /// <summary>
    /// Checks one table against its scope; its columns also see the row under
    /// the table's item name.
    /// </summary>
    private void CompileTable(string id, TableElement table, Bindings bindings, TypeScope scope,
                              FontRegistry? fonts, bool flowing)
    {
        // No expected type is given here. The check below requires a list and takes its element
        // type as the row's type.
        bindings.Expression = Expr(id, "Source", table.Source, scope, null);

        // Falls back to Any, so columns still compile against a row variable when the source
        // fails.
        var row = SchemaType.Any;
        if (bindings.Expression is { IsValid: true })
        {
            if (bindings.Expression.Type.Kind == SchemaKind.Collection)
                row = bindings.Expression.Type.Element!;
            else if (!bindings.Expression.Type.IsAny)
                Error(id, "Source", $"A table needs a list, but the expression gives {bindings.Expression.Type}.");
        }

        var rowName = table.ItemName;
        // Uses the same single-word rule as the flow's group name. An unusable name falls back to
        // "Row" in the column scope.
        var named = !string.IsNullOrWhiteSpace(rowName) && rowName.All(c => char.IsLetterOrDigit(c) || c == '_') && !char.IsDigit(rowName[0]);
        if (!named)
            Error(id, "ItemName", "The item name must be a single word, such as Row or Line.");

        // An empty column list is an error, but the rest of the table is still checked.
        if (table.Columns.Count == 0)
            Error(id, "Columns", "A table needs at least one column.");

        // A row height of zero or less is an error, because every row must take up some space.
        if (table.RowHeight <= 0)
            Error(id, "RowHeight", "The row height must be greater than zero.");

        if (table.MinRowHeight is { } minRow)
        {
            // The minimum must be in (0, RowHeight]. With a row height of 6, a minimum of 6 passes
            // and 7 fails.
            if (minRow <= 0 || minRow > table.RowHeight)
                Error(id, "MinRowHeight", "The smallest row height must be greater than zero and no taller than the row height.");
        }

        // A zero band means no band is drawn. A positive band needs Dynamic.Group and must be
        // strictly shorter than the header: with a 10 mm header, 4 passes and 10 fails.
        if (table.GroupBandHeight < 0)
            Error(id, "GroupBandHeight", "The group band cannot be shorter than nothing.");
        else if (table.GroupBandHeight > 0)
        {
            if (string.IsNullOrWhiteSpace(table.Dynamic?.Group))
                Error(id, "GroupBandHeight", "A group band needs Dynamic.Group to say what each column's group is called.");
            else if (table.GroupBandHeight >= table.HeaderHeight)
                Error(id, "GroupBandHeight", "The group band is part of the header, so it has to be shorter than HeaderHeight.");
        }

        // One error covers negative header, footer and padding sizes; zero is allowed for each.
        if (table.HeaderHeight < 0 || table.FooterHeight < 0 || table.CellPadding < 0)
            Error(id, "Size", "Header, footer and padding sizes cannot be negative.");

        // A table placed on the page cannot grow, so its header, one row and
        // its footer have to fit in it. A flow's table is exempt.
        if (!flowing && table.HeaderHeight + table.FooterHeight
            + Math.Min(table.RowHeight, table.MinRowHeight ?? table.RowHeight) > table.Height + 0.01f)
            Error(id, "Height", "The table is too short to hold its header, one row and its footer.");

        // Table styles are looked up by key, like a text element's style, and each missing one is
        // reported under its own label.
        foreach (var (label, style) in new[] { ("HeaderStyle", table.HeaderStyle), ("CellStyle", table.CellStyle), ("FooterStyle", table.FooterStyle) })
            if (style is not null && !Template.Styles.ContainsKey(style))
                Error(id, label, "There is no style named '" + style + "'.");

        // Fills and rule colours are optional. CheckFill and CheckColor skip nulls.
        CheckFill(id, "HeaderFill", table.HeaderFill);
        CheckFill(id, "FooterFill", table.FooterFill);
        CheckFill(id, "StripeFill", table.StripeFill);
        CheckColor(id, "RowRule", table.RowRule?.Color);
        CheckColor(id, "ColumnRule", table.ColumnRule?.Color);
        CheckColor(id, "Border", table.Border?.Color);

        // The empty text sees the table's scope but no row, since it is drawn when there are no
        // rows. It shares Bindings.Text with text elements.
        if (table.EmptyText is not null)
        {
            bindings.Text = TextTemplate.Compile(table.EmptyText, scope, Strings);
            foreach (var d in bindings.Text.Diagnostics)
                Error(id, "EmptyText", d.ToString());
        }

        // A column's cells see the row by the table's item name (or Row when
        // that name is unusable), plus a counter for stripes.
        var columnScope = new TypeScope(scope)
            .Define(named ? rowName : "Row", row)
            .Define(RowNumberName, SchemaType.Number);

        // Each column's own template is compiled once, here, so a page is
        // drawn by cheap lookups instead of recompiling every cell.
        bindings.Columns = [];

        // Each column is labelled "Columns[i]", so every diagnostic points at one column.
        for (var i = 0; i < table.Columns.Count; i++)
        {
            var column = table.Columns[i];
            var at = $"Columns[{i}]";

            // A column width of zero or less is an error.
            if (column.Width <= 0)
                Error(id, at, "A column's width must be greater than zero.");

            // A column's font is checked only when it sets one; the rules are those of a named
            // style.
            if (column.Font is not null)
                CheckStyle(id, at, column.Font, fonts);

            // A null header compiles as an empty template, so every ColumnBindings has a non-null
            // Header and Cell. The header sees the table's scope but no row.
            var header = TextTemplate.Compile(column.Header ?? "", scope, Strings);
            foreach (var d in header.Diagnostics)
                Error(id, at + ".Header", d.ToString());

            // Only the cell template sees the row variable and RowNumber.
            var cell = TextTemplate.Compile(column.Text ?? "", columnScope, Strings);
            foreach (var d in cell.Diagnostics)
                Error(id, at + ".Text", d.ToString());

            // Stays null when the column has no footer, matching the optional Footer in
            // ColumnBindings.
            TextTemplate? footer = null;
            if (column.Footer is not null)
            {
                footer = TextTemplate.Compile(column.Footer, scope, Strings);
                foreach (var d in footer.Diagnostics)
                    Error(id, at + ".Footer", d.ToString());
            }

            // A blank Value leaves this null. The kind check below applies only to a valid result.
            CompiledExpression? value = null;
            if (!string.IsNullOrWhiteSpace(column.Value))
            {
                value = Expr(id, at + ".Value", column.Value, columnScope, null);
                // A cell in a spreadsheet holds text, a number or a date -
                // never a picture, an object or a whole list.
                if (value is { IsValid: true } && value.Type.Kind is SchemaKind.Image or SchemaKind.Object or SchemaKind.Collection)
                    Error(id, at + ".Value", $"A spreadsheet cell needs text, a number or a date, not {value.Type}.");
            }

            // Both calls return null for an empty list, so a column with no lines or no highlights
            // carries null rather than an empty list.
            var lines = CompileLines(id, at, column.Lines, columnScope, fonts);
            var highlight = CompileHighlight(id, at, column.Highlight, columnScope, fonts);

            // Added in column order, so this list is index-aligned with table.Columns.
            bindings.Columns.Add(new ColumnBindings(header, cell, footer, value, lines, highlight));
        }

        // Gets both the table scope, for the column source and headers, and the row scope, for
        // each row's cells.
        if (table.Dynamic is { } dynamic)
            CompileDynamicColumns(id, table, dynamic, bindings, scope, columnScope, flowing, fonts);

        // The skip condition is per row, so it is compiled in the column scope and must be
        // Boolean.
        if (!string.IsNullOrWhiteSpace(table.SkipRows))
            bindings.SkipRow = Expr(id, "SkipRows", table.SkipRows, columnScope, SchemaType.Boolean);

        // Left null when there are no rules. Otherwise each When is added even when Expr returns
        // null, keeping the list aligned with table.Emphasis.
        if (table.Emphasis.Count > 0)
        {
            bindings.Emphasis = [];
            for (var i = 0; i < table.Emphasis.Count; i++)
            {
                var rule = table.Emphasis[i];
                var at = $"Emphasis[{i}]";

                bindings.Emphasis.Add(Expr(id, at + ".When", rule.When, columnScope, SchemaType.Boolean));

                if (rule.Style is not null && !Template.Styles.ContainsKey(rule.Style))
                    Error(id, at + ".Style", "There is no style named '" + rule.Style + "'.");

                CheckFill(id, at + ".Fill", rule.Fill);
                CheckColor(id, at + ".RuleAbove", rule.RuleAbove?.Color);

                // A null Span passes; a negative start column is an error.
                if (rule.Span is < 0)
                    Error(id, at + ".Span", "A merged row starts at a column counted from 0.");
            }
        }
    }

    /// <summary>
    /// Checks a table's columns that are not there at all. A fixed column's
    /// template refers to its own row; these to the row and the cell of the
    /// collection the data carries, so they have a scope of their own.
    /// </summary>
    private void CompileDynamicColumns(string id, TableElement table, DynamicColumns @dynamic, Bindings bindings,
                                       TypeScope scope, TypeScope rowScope, bool flowing, FontRegistry? fonts)
    {
        // A fixed table gets a single error and nothing else is checked, so bindings.Dynamic stays
        // null.
        if (!flowing)
        {
            Error(id, "Dynamic", "Only a flowing report's table can have columns the data decides.");
            return;
        }

        // Attached before compiling, so the dynamic bindings exist even when their parts fail.
        var d = new DynamicBindings();
        bindings.Dynamic = d;

        // The column source is compiled in the table's scope, because the set of columns does not
        // depend on the row.
        d.Source = Expr(id, "Dynamic.Source", @dynamic.Source, scope, null);
        var cell = SchemaType.Any;
        if (d.Source is { IsValid: true })
        {
            if (d.Source.Type.Kind == SchemaKind.Collection)
                cell = d.Source.Type.Element!;
            else if (!d.Source.Type.IsAny)
                Error(id, "Dynamic.Source", $"The columns need a list, but the expression gives {d.Source.Type}.");
        }

        // Cells is compiled in the row scope, since each row supplies its own list. Its element
        // type becomes the type of the cell variable.
        d.Cells = Expr(id, "Dynamic.Cells", @dynamic.Cells, rowScope, null);
        var group = SchemaType.Any;
        if (d.Cells is { IsValid: true })
        {
            if (d.Cells.Type.Kind == SchemaKind.Collection)
                group = d.Cells.Type.Element!;
            else if (!d.Cells.Type.IsAny)
                Error(id, "Dynamic.Cells", $"Each row's cells need a list, but the expression gives {d.Cells.Type}.");
        }

        // Both names use the single-word rule. Unlike the fixed-table names, they have no fallback
        // and are defined below exactly as given.
        foreach (var (label, name) in new[] { ("ItemName", @dynamic.ItemName), ("CellName", @dynamic.CellName) })
            if (string.IsNullOrWhiteSpace(name) || !name.All(c => char.IsLetterOrDigit(c) || c == '_') || char.IsDigit(name[0]))
                Error(id, "Dynamic." + label, "The name must be a single word, such as Fee or Cell.");

        if (@dynamic.Width <= 0)
            Error(id, "Dynamic.Width", "A column's width must be greater than zero.");

        // The range 0 to Columns.Count is inclusive. With 3 fixed columns, 0 through 3 are
        // accepted.
        if (@dynamic.InsertAfter < 0 || @dynamic.InsertAfter > table.Columns.Count)
            Error(id, "Dynamic.InsertAfter", $"The columns can only follow between 0 and {table.Columns.Count} of the fixed columns.");

        if (@dynamic.Font is not null)
            CheckStyle(id, "Dynamic.Font", @dynamic.Font, fonts);

        // The header does not see the cell; the cells see the item.
        var itemScope = new TypeScope(scope).Define(@dynamic.ItemName, cell);
        // The header sees the item but not the row or the cell. Text compiles a null header as an
        // empty template.
        d.Header = Text(id, "Dynamic.Header", @dynamic.Header, itemScope);
        // Compiled only when it is set. The GroupBandHeight check in CompileTable relies on the
        // same property.
        if (!string.IsNullOrWhiteSpace(@dynamic.Group))
            d.Group = Text(id, "Dynamic.Group", @dynamic.Group, itemScope);

        if (@dynamic.Footer is not null)
            d.Footer = Text(id, "Dynamic.Footer", @dynamic.Footer, itemScope);

        // The layers are the table scope, then the row and RowNumber, then the item, then the
        // cell. Lines, highlights and the value all share this scope.
        var cellScope = new TypeScope(rowScope).Define(@dynamic.ItemName, cell).Define(@dynamic.CellName, group);
        d.Cell = Text(id, "Dynamic.Text", @dynamic.Text, cellScope);
        d.Lines = CompileLines(id, "Dynamic", @dynamic.Lines, cellScope, fonts);
        d.Highlight = CompileHighlight(id, "Dynamic", @dynamic.Highlight, cellScope, fonts);

        // The value is optional. When it is valid, it must not be an image, object or list, the
        // same rule as for fixed columns.
        if (!string.IsNullOrWhiteSpace(@dynamic.Value))
        {
            d.Value = Expr(id, "Dynamic.Value", @dynamic.Value, cellScope, null);
            if (d.Value is { IsValid: true } && d.Value.Type.Kind is SchemaKind.Image or SchemaKind.Object or SchemaKind.Collection)
                Error(id, "Dynamic.Value", $"A spreadsheet cell needs text, a number or a date, not {d.Value.Type}.");
        }
    }

    /// <summary>
    /// Checks a column's highlight rules: each one's style and its condition,
    /// in the cell's own scope - a cell's fill only ever differs from row to
    /// row.
    /// </summary>
    private IReadOnlyList<(CompiledExpression When, CellHighlight Rule)>? CompileHighlight(string element, string property,
                                                                                            List<CellHighlight> rules,
                                                                                            TypeScope scope, FontRegistry? fonts)
    {
        // Returns null, not an empty list, when there are no rules.
        if (rules.Count == 0)
            return null;

        var compiled = new List<(CompiledExpression, CellHighlight)>(rules.Count);

        for (var i = 0; i < rules.Count; i++)
        {
            // The labels read like "Columns[1].Highlight[0]", or "Dynamic.Highlight[2]" for
            // dynamic columns.
            var at = $"{property}.Highlight[{i}]";

            if (rules[i].Font is { } font)
                CheckStyle(element, at + ".Font", font, fonts);

            CheckFill(element, at + ".Fill", rules[i].Fill);

            // Each condition is paired with its rule. The condition is null when its When is
            // blank, and Expr reports that case.
            compiled.Add((Expr(element, at + ".When", rules[i].When, scope, SchemaType.Boolean), rules[i]));
        }

        return compiled;
    }

    /// <summary>
    /// Compiles a column's lines - its flow text, each under its own style.
    /// </summary>
    private IReadOnlyList<(TextTemplate Text, TextStyle? Font)>? CompileLines(string element, string property,
                                                                              List<CellLine> lines, TypeScope scope, FontRegistry? fonts)
    {
        // Returns null when there are no lines, matching CompileHighlight.
        if (lines.Count == 0)
            return null;

        var compiled = new List<(TextTemplate, TextStyle?)>(lines.Count);

        for (var i = 0; i < lines.Count; i++)
        {
            var at = $"{property}.Lines[{i}]";

            if (lines[i].Font is { } font)
                CheckStyle(element, at + ".Font", font, fonts);

            // The line's font is kept next to its template, so the renderer can style each line
            // separately.
            compiled.Add((Text(element, at + ".Text", lines[i].Text, scope), lines[i].Font));
        }

        return compiled;
    }

    /// <summary>
    /// Never returns null. A null source compiles as an empty template, and each diagnostic becomes
    /// an error under the given element and property.
    /// </summary>
    private TextTemplate Text(string element, string property, string? source, TypeScope scope)
    {
        var compiled = TextTemplate.Compile(source ?? "", scope, Strings);

        foreach (var d in compiled.Diagnostics)
            Error(element, property, d.ToString());

        return compiled;
    }

    /// <summary>
    /// Returns null only for a blank source. Otherwise it returns the compiled expression even when
    /// that is invalid, so callers test IsValid before reading Type.
    /// </summary>
    private CompiledExpression? Expr(string element, string property, string? source, TypeScope scope,
                                     SchemaType? expected)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            Error(element, property, "The expression is empty.");
            return null;
        }

        var compiled = CompiledExpression.Compile(source, scope, Strings);

        foreach (var d in compiled.Diagnostics)
            Error(element, property, d.ToString());

        // The type check is skipped for invalid expressions, so a parse failure is not reported a
        // second time as a type mismatch.
        if (compiled.IsValid && expected is not null && !compiled.Type.IsAssignableTo(expected))
            Error(element, property, $"This needs {expected}, but the expression gives {compiled.Type}.");

        return compiled;
    }

    /// <summary>
    /// Checks colour, size, weight and family. A weight must lie in 100 to 900 inclusive, so 950
    /// fails. A null size or weight passes.
    /// </summary>
    private void CheckStyle(string element, string property, TextStyle style, FontRegistry? fonts)
    {
        CheckColor(element, property, style.Color);

        if (style.FontSize is <= 0)
            Error(element, property, "The font size must be greater than zero.");

        if (style.FontWeight is < 100 or > 900)
            Error(element, property, "The font weight must be between 100 and 900.");

        // A family starting with '@' must be a theme token. A plain family that the registry lacks
        // is only a warning, and only when a registry was supplied.
        if (style.FontFamily is { } family && family.StartsWith('@') && !ReportTheme.IsFontToken(family))
            Error(element, property, "'" + family + "' is not a theme font. Use @heading or @body.");
        else if (fonts is not null && style.FontFamily is { } name && !name.StartsWith('@') &&
                 !fonts.Families.Contains(name, StringComparer.OrdinalIgnoreCase))
            Warning(element, property, $"The font '{name}' is not installed with ZalsaRen; '{fonts.DefaultFamily}' will be used.");
    }

    /// <summary>
    /// A null theme is skipped entirely.
    /// </summary>
    private void CheckTheme(ThemeDefinition? theme, FontRegistry? fonts)
    {
        if (theme is null)
            return;

        // A theme's colours must be real colours, never a token.
        foreach (var (property, value) in new[]
                 {
                     ("Primary", theme.Primary), ("Accent", theme.Accent), ("Text", theme.Text),
                     ("Muted", theme.Muted), ("Surface", theme.Surface)
                 })
            if (value is not null && !Geometry.TryParseColor(value, out _))
                Error("Theme", property, "'" + value + "' is not a colour. A theme sets real colours (#RRGGBB), not tokens.");

        // A theme font the registry lacks is only a warning, and only when a registry was
        // supplied.
        foreach (var (property, family) in new[] { ("HeadingFont", theme.HeadingFont), ("BodyFont", theme.BodyFont) })
            if (fonts is not null && family is not null && !fonts.Families.Contains(family, StringComparer.OrdinalIgnoreCase))
                Warning("Theme", property, $"The font '{family}' is not installed with ZalsaRen; '{fonts.DefaultFamily}' will be used.");
    }

    /// <summary>
    /// A null fill is skipped. Otherwise its colour is checked, and then any gradient.
    /// </summary>
    private void CheckFill(string element, string property, Fill? fill)
    {
        if (fill is null)
            return;

        CheckColor(element, property, fill.Color);

        if (fill.Gradient is { } gradient)
        {
            // A gradient with fewer than two stops is an error, but each stop's colour is still
            // checked.
            if (gradient.Stops.Count < 2)
                Error(element, property, "A gradient needs at least two colours.");

            foreach (var stop in gradient.Stops)
                CheckColor(element, property, stop.Color);
        }
    }

    /// <summary>
    /// A null colour means unset and is accepted. Any other value must pass
    /// ReportTheme.IsValidColor, which also accepts theme tokens.
    /// </summary>
    private void CheckColor(string element, string property, string? color)
    {
        if (color is not null && !ReportTheme.IsValidColor(color))
            Error(element, property, "'" + color + "' is not a colour. Use #RRGGBB, #AARRGGBB or a theme colour such as @primary, @accent-light or @text/60.");
    }

    /// <summary>
    /// Errors make HasErrors true. Warnings, added below, never do.
    /// </summary>
    private void Error(string element, string property, string message)
        => _diagnostics.Add(new TemplateDiagnostic(DiagnosticSeverity.Error, element, property, message));

    private void Warning(string element, string property, string message)
        => _diagnostics.Add(new TemplateDiagnostic(DiagnosticSeverity.Warning, element, property, message));

    /// <summary>
    /// An element's compiled expressions: each element type has at most one
    /// or two, so they are held in named fields rather than in a bag anyone
    /// could mistype.
    /// </summary>
    internal sealed class Bindings
    {
        /// <summary>
        /// A text element's template, or a table's empty text.
        /// </summary>
        public TextTemplate? Text;

        /// <summary>
        /// An image's source, a barcode's value or a table's source; may be
        /// null.
        /// </summary>
        public CompiledExpression? Expression;

        /// <summary>
        /// Whether the element is drawn at all; may be null, in which case it
        /// always is.
        /// </summary>
        public CompiledExpression? Visible;

        /// <summary>
        /// One condition for each of the element's layouts, in the same
        /// order; may be null, in which case the element is drawn in one
        /// place.
        /// </summary>
        public List<CompiledExpression>? Layouts;

        /// <summary>
        /// A table's columns, in display order; may be null for any other
        /// element.
        /// </summary>
        public List<ColumnBindings>? Columns;

        /// <summary>
        /// A table's columns that are not there at all - the data's; may be
        /// null.
        /// </summary>
        public DynamicBindings? Dynamic;

        /// <summary>
        /// A table's <see cref="TableEmphasis" /> rules, in display order;
        /// may be null for any other element.
        /// </summary>
        public List<CompiledExpression>? Emphasis;

        /// <summary>
        /// A table's <c>SkipRows</c> condition; may be null for any other
        /// element.
        /// </summary>
        public CompiledExpression? SkipRow;
    }

    /// <summary>
    /// A table column's compiled templates. <paramref name="Header" /> and
    /// <paramref name="Footer" /> are checked against the table's scope (the
    /// whole collection); <paramref name="Cell" /> against that scope plus the
    /// row.
    ///
    /// <paramref name="Value" />, <paramref name="Lines" /> and
    /// <paramref name="Highlight" /> are column-only: a spreadsheet cell's
    /// value, each of its lines and the rules behind conditional cell
    /// formatting. All three are checked in the cell's scope, so a
    /// highlight condition can read the same data its cell can.
    /// </summary>
    internal sealed record ColumnBindings(TextTemplate Header, TextTemplate Cell, TextTemplate? Footer,
                                          CompiledExpression? Value = null,
                                          IReadOnlyList<(TextTemplate Text, TextStyle? Font)>? Lines = null,
                                          IReadOnlyList<(CompiledExpression When, CellHighlight Rule)>? Highlight = null);

    /// <summary>
    /// The compiled parts of a table column that is not there at all.
    /// <see cref="Source" /> is a collection, <see cref="Cells" /> the
    /// collection each row holds, and the rest are checked against a
    /// scope of their own - one the fixed columns do not share.
    /// </summary>
    internal sealed class DynamicBindings
    {
        /// <summary>
        /// The collection that is the columns; may be null.
        /// </summary>
        public CompiledExpression? Source;

        /// <summary>
        /// Each row's own collection, one item in step with a column.
        /// </summary>
        public CompiledExpression? Cells;

        /// <summary>
        /// The header's template, checked against the table's scope with
        /// the item as well.
        /// </summary>
        public TextTemplate? Header;

        /// <summary>
        /// The cell's template, checked against the table's scope with the
        /// row and the item as well.
        /// </summary>
        public TextTemplate? Cell;

        /// <summary>
        /// The footer's template; may be null.
        /// </summary>
        public TextTemplate? Footer;

        /// <summary>
        /// A spreadsheet cell's value; may be null.
        /// </summary>
        public CompiledExpression? Value;

        /// <summary>
        /// A column's lines - its flow text, each under its own style; may
        /// be null.
        /// </summary>
        public IReadOnlyList<(TextTemplate Text, TextStyle? Font)>? Lines;

        /// <summary>
        /// The cell-formatting rules behind <c>Highlight</c>, in priority
        /// order; may be null.
        /// </summary>
        public IReadOnlyList<(CompiledExpression When, CellHighlight Rule)>? Highlight;

        /// <summary>
        /// The group band's title; may be null when no group band is drawn.
        /// </summary>
        public TextTemplate? Group;
    }

    /// <summary>
    /// A flow's compiled expressions: its two running titles, the collection
    /// it loops over and the groups' label.
    /// </summary>
    internal sealed class FlowBindings
    {
        /// <summary>
        /// The text put at the top of each continued page; this may be null.
        /// </summary>
        public TextTemplate? RunningTitle;

        /// <summary>
        /// The school printed above the continued title; this may be null.
        /// </summary>
        public TextTemplate? RunningSchool;

        /// <summary>
        /// The collection the flow loops over; this may be null.
        /// </summary>
        public CompiledExpression? Groups;

        /// <summary>
        /// Each group's label, checked against the group's scope; may be
        /// null.
        /// </summary>
        public TextTemplate? GroupLabel;
    }
}
