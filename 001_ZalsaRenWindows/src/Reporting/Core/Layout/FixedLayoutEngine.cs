/*
 * Turns a compiled report template and its bound document into a list of render pages, each a flat
 * list of drawing operations such as fills, strokes, text, images, saves, restores and transforms.
 * Layout takes one of two paths. A fixed template is drawn once per table page, copy and side,
 * with each table's rows split beforehand by PlanTables and PlanRows. A flowing report goes to
 * LayoutFlow, where PlanFlow walks groups of rows down A4 or A5 bodies and PlanWithRowHeight picks
 * the row height. Both paths draw through Run, which evaluates bindings in one value scope and
 * emits a page's elements, tables, watermark, running header and footer. Expression failures never
 * stop a layout: they are added to the shared Warnings list, and SVG pictures and their loaders
 * stay cached on the engine until Dispose.
 */
using System.Collections;
using ZalsaRen.Windows.Reporting.Core.Assets;
using ZalsaRen.Windows.Reporting.Core.Binding;
using ZalsaRen.Windows.Reporting.Core.Definitions;
using ZalsaRen.Windows.Reporting.Core.Expressions;
using SkiaSharp;
using Svg.Skia;

namespace ZalsaRen.Windows.Reporting.Core.Layout;

/// <summary>Lays out a report template onto fixed pages.</summary>
public sealed class FixedLayoutEngine : IDisposable
{
    readonly FontRegistry _fonts;
    readonly ImageCache _images;
    readonly IIconSource _icons;
    readonly TextLayouter _text;
    /// <summary>
    /// SVG pictures keyed by tint and markup. A null entry records markup that failed to load, so
    /// it is not parsed again.
    /// </summary>
    readonly Dictionary<string, SKPicture?> _svgCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Shared by every Layout call and every Run, since Run writes here through Warn; nothing in
    /// this class clears it.
    /// </summary>
    readonly List<LayoutWarning> _warnings = [];
    /// <summary>
    /// Every SKSvg loader made by SvgPicture is kept here until Dispose disposes them together.
    /// </summary>
    readonly List<SKSvg> _svgLoaders = [];

    public FixedLayoutEngine(FontRegistry fonts, ImageCache images, IIconSource? icons = null)
    {
        _fonts = fonts;
        _images = images;
        // Falls back to NoIcons.Instance, so EmitIcon never has to test for a missing icon source.
        _icons = icons ?? NoIcons.Instance;
        _text = new TextLayouter(fonts);
    }

    /// <summary>
    /// The warnings from every layout this engine has done so far, in the order they arose.
    /// </summary>
    public IReadOnlyList<LayoutWarning> Warnings => _warnings;

    /// <summary>
    /// Checks the template and the document, then either hands off to LayoutFlow or repeats the
    /// fixed sides for every table page and copy.
    /// </summary>
    public LaidOutDocument Layout(
        CompiledTemplate template,
        object document,
        ReportContext context,
        string? title = null)
    {
        // Refuses a template that has error diagnostics, quoting at most the first five errors in
        // the message.
        if (template.HasErrors)
            throw new InvalidOperationException(
                "The template has errors and cannot be laid out: "
                + string.Join("; ", template.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Take(5)));
        // The document must be an instance of the schema's CLR type; derived types pass, as
        // IsInstanceOfType allows.
        if (!template.Schema.ClrType.IsInstanceOfType(document))
            throw new ArgumentException($"The template expects a {template.Schema.Name}, not a {document.GetType().Name}.", nameof(document));

        // A flowing report lays out page by page on its own.
        if (template.Template.Flow is not null)
            return LayoutFlow(template, document, context, title);

        var definition = template.Template.Page;
        // Bleed is added on both edges of each dimension, so the sheet is the trimmed size plus
        // twice the bleed, in points.
        var bleed = Units.MmToPt(definition.Bleed);
        var pageWidth = Units.MmToPt(definition.Width) + 2 * bleed;
        var pageHeight = Units.MmToPt(definition.Height) + 2 * bleed;
        // The template's theme is resolved against the school's theme once, for the whole
        // document.
        var theme = ReportTheme.Resolve(template.Template.Theme, context.SchoolTheme);
        var evaluator = new ExpressionEvaluator(context);
        var documentScope = ValueScope.ForDocument(document, context.Info);

        // Without named copies, a single copy with an empty name is used, so the loop below still
        // runs once.
        var copies = template.Template.Copies is { Count: > 0 } c ? c : [""];
        // Tables are split once, in the scope of the first copy on page 1 of 1, so every copy
        // shares the same row split.
        var tablePlans = PlanTables(template, PageScope(documentScope, copies[0], 1, 1), evaluator);
        // The template runs to as many pages as its longest table needs; a template without
        // planned tables gets one page.
        var tablePages = tablePlans.Count == 0 ? 1 : tablePlans.Values.Max(p => p.Pages.Count);
        var sides = template.Template.Sides;
        // For page sizes without bands, bands is null: such pages get the branding line instead of
        // the banded footer, and no letterhead.
        var bands = definition.Bands ? ReportBands.For(definition.Width, definition.Height) : null;
        var letterhead = bands is null ? null : LetterheadFor(context, document, bands);

        var pages = new List<RenderPage>();
        // Pages are ordered by table page, then copy, then side. Two copies of a two-sided
        // template whose table needs two pages give eight pages, and the first four belong to
        // table page 1.
        for (var tablePage = 0; tablePage < tablePages; tablePage++)
        {
            foreach (var copy in copies)
            {
                // Each copy gets its own Run, so Copy, PageNumber and PageCount are defined for
                // its expressions. The letterhead run uses the letterhead's own template, theme
                // and document scope, with the same copy and page values.
                var run = new Run(this, template, theme, PageScope(documentScope, copy, tablePage + 1, tablePages), evaluator, tablePlans, tablePage);
                var chrome = letterhead is null
                    ? null
                    : new Run(this, letterhead.Value.Template, letterhead.Value.Theme,
                        PageScope(letterhead.Value.Scope, copy, tablePage + 1, tablePages), evaluator, NoPlans, tablePage);

                foreach (var side in sides)
                {
                    // An empty copy name with side Front gives Front. Copy Pupil on a one-sided
                    // template gives Pupil. Copy Pupil with sides Front and Back gives Pupil-Front
                    // and Pupil-Back.
                    var name = copy.Length == 0 ? side.Name : sides.Count == 1 ? copy : copy + "-" + side.Name;
                    var page = new RenderPage(pageWidth, pageHeight, bleed, name);
                    var pageBox = SKRect.Create(0, 0, pageWidth, pageHeight);
                    // The background is filled before the save and the bleed translation, so it
                    // covers the whole sheet, bleed included.
                    var background = Geometry.ToPaint(side.Background, pageBox, theme);
                    if (background is not null)
                        page.Ops.Add(new FillOp(page.Own(Geometry.RoundRect(pageBox, 0)), background));
                    page.Ops.Add(SaveOp.Instance);
                    // From here on, everything draws in trim coordinates, with the origin at the
                    // trimmed page's top-left corner; the matching restore closes the page.
                    page.Ops.Add(new TransformOp(SKMatrix.CreateTranslation(bleed, bleed)));
                    // The drawing order sets the stacking: watermark first, then the letterhead,
                    // then the side's elements, and the footer or branding line on top.
                    run.EmitWatermark(page, definition);
                    if (chrome is not null)
                        foreach (var element in letterhead!.Value.Side.Elements)
                            chrome.Emit(page, element);
                    foreach (var element in side.Elements)
                        run.Emit(page, element);
                    if (bands is not null)
                        run.EmitFooter(page, definition, bands!, tablePage + 1, tablePages);
                    else
                        run.EmitBranding(page, definition);
                    page.Ops.Add(RestoreOp.Instance);
                    pages.Add(page);
                }
            }
        }

        return new LaidOutDocument(title, pages);
    }

    /// <summary>The school's letterhead for pages of this size, with the document it shows; nothing,
    /// with a warning, when there is none to use.</summary>
    (CompiledTemplate Template, PageSide Side, ReportTheme Theme, ValueScope Scope)? LetterheadFor(
        ReportContext context, object document, ReportBandSize bands)
    {
        // No letterhead in the context gives nothing, without a warning; the warnings below cover
        // a letterhead that exists but cannot be used.
        var letterhead = context.Letterhead;
        if (letterhead is null)
            return null;
        // The letterhead's sides are matched by name against the band size's name, ignoring case.
        var side = letterhead.Template.Sides.FirstOrDefault(s => string.Equals(s.Name, bands.Name, StringComparison.OrdinalIgnoreCase));
        if (side is null)
        {
            _warnings.Add(new LayoutWarning("Letterhead", $"The letterhead '{letterhead.Template.Name}' has no layout for {bands.Name} pages."));
            return null;
        }
        if (letterhead.HasErrors)
        {
            _warnings.Add(new LayoutWarning("Letterhead", "The letterhead '" + letterhead.Template.Name + "' has errors and was left out."));
            return null;
        }
        // The context's delegate picks, from this report's document, the object the letterhead
        // binds to. A missing delegate, a null result or an object of the wrong type all give no
        // letterhead.
        var source = context.LetterheadDocument?.Invoke(document);
        if (source is null || !letterhead.Schema.ClrType.IsInstanceOfType(source))
        {
            _warnings.Add(new LayoutWarning("Letterhead", "This report's document gives the letterhead nothing to show."));
            return null;
        }
        var theme = ReportTheme.Resolve(letterhead.Template.Theme, context.SchoolTheme);
        return (letterhead, side, theme, ValueScope.ForDocument(source, context.Info));
    }

    /// <summary>
    /// Each call builds a new child scope over the document scope, so page values never leak from
    /// one page to another.
    /// </summary>
    static ValueScope PageScope(ValueScope document, string copy, int pageNumber, int pageCount)
        => new ValueScope(document).Define("Copy", copy).Define("PageNumber", pageNumber).Define("PageCount", pageCount);

    /// <summary>
    /// Passed to runs that draw no planned tables, such as letterheads and flow pages; EmitTable
    /// then finds no plan and draws nothing.
    /// </summary>
    static readonly IReadOnlyDictionary<TableElement, TablePlan> NoPlans = new Dictionary<TableElement, TablePlan>();

    /// <summary>
    /// The items, the row height chosen by the split, each page's row range, and the frame the
    /// table was planned in, in points.
    /// </summary>
    sealed record TablePlan(IReadOnlyList<object> Items, float RowHeight, IReadOnlyList<(int Start, int Count)> Pages, SKRect Box);

    /// <summary>Shares the rows of one table across pages: each page's height, and the range of rows
    /// it draws. Keeping it apart from the drawing makes the splitting testable on its own.</summary>
    internal static (float RowHeight, List<(int Start, int Count)> Pages) PlanRows(
        int rows, float boxHeight, float headerHeight, float footerHeight, float rowHeight, float minRowHeight)
    {
        // The space for rows on a page that also carries the footer. An empty table, or one whose
        // rows fit at the preferred height, takes one page at that height.
        var first = boxHeight - headerHeight - footerHeight;
        if (rows == 0 || rows * rowHeight <= first + 0.01f)
            return (rowHeight, [(0, rows)]);
        // Rows shrink to share a single page when the minimum height allows it: 30 rows in 180 pt
        // of space, with a 5 pt minimum, get 6 pt each.
        if (rows * minRowHeight <= first + 0.01f)
            return (first / rows, [(0, rows)]);

        // Every page carries the column header; only the last carries the footer.
        var full = Math.Max(1, (int)Math.Floor((boxHeight - headerHeight + 0.01f) / minRowHeight));
        var last = Math.Max(1, (int)Math.Floor((first + 0.01f) / minRowHeight));
        // Pages are added until the earlier pages, holding full rows each, and the last page,
        // holding last rows, can take every row. With full 38, last 10 and 40 rows, two pages give
        // 48 places.
        var pages = 1;
        while ((pages - 1) * full + last < rows)
            pages++;

        // The rows are spread evenly; whatever the last page cannot hold beside its footer moves
        // onto the earlier pages.
        var counts = new int[pages];
        // Rows are dealt out evenly, with the earlier pages taking any remainder: 40 rows on two
        // pages are 20 and 20.
        for (var i = 0; i < pages; i++)
            counts[i] = rows / pages + (i < rows % pages ? 1 : 0);
        // Surplus rows on the last page move forward, filling the earlier pages in order up to
        // full. Continuing the example, 10 rows move to page one, giving 30 and 10.
        for (var extra = 0; counts[^1] > last && extra < pages - 1; extra++)
            while (counts[^1] > last && counts[extra] < full)
            {
                counts[extra]++;
                counts[^1]--;
            }

        var result = new List<(int, int)>(pages);
        var start = 0;
        foreach (var count in counts)
        {
            result.Add((start, count));
            start += count;
        }
        // Once split, every page uses the minimum row height; EmitTable widens the rows again
        // where a page's share of the space allows.
        return (minRowHeight, result);
    }

    /// <summary>Walks the elements, including those of a group, and splits each table.</summary>
    Dictionary<TableElement, TablePlan> PlanTables(CompiledTemplate template, ValueScope scope, ExpressionEvaluator evaluator)
    {
        // Keys compare by reference, so two tables with equal settings still get separate plans.
        var plans = new Dictionary<TableElement, TablePlan>(ReferenceEqualityComparer.Instance);
        // Tables inside groups are planned too, through Flatten, and every side of the template is
        // searched.
        foreach (var table in template.Template.Sides.SelectMany(s => Flatten(s.Elements)).OfType<TableElement>())
        {
            var bindings = template.BindingsFor(table);
            try
            {
                // A hidden table gets no plan, and EmitTable then draws nothing for it on any
                // page.
                if (bindings.Visible is not null && bindings.Visible.Evaluate(scope, evaluator) is not true)
                    continue;
                var source = bindings.Expression?.Evaluate(scope, evaluator);
                // Anything that is not a sequence, or is a string, gives an empty list rather than
                // one row per character.
                var items = source is IEnumerable e and not string ? e.Cast<object>().ToList() : [];
                // The frame comes from LaidOut in the same scope, so a conditional layout applies
                // to the split as well as to the drawing.
                plans[table] = PlanTable(table, items, LaidOut(table, bindings, c => c.Evaluate(scope, evaluator)));
            }
            catch (ExpressionException ex)
            {
                _warnings.Add(new LayoutWarning(table.Name, ex.Message));
            }
        }
        return plans;
    }

    /// <summary>
    /// Walks depth first: a group is yielded before its own elements, and nested groups are walked
    /// to any depth.
    /// </summary>
    static IEnumerable<Element> Flatten(IEnumerable<Element> elements)
    {
        foreach (var element in elements)
        {
            yield return element;
            if (element is GroupElement group)
                foreach (var inner in Flatten(group.Elements))
                    yield return inner;
        }
    }

    static TablePlan PlanTable(TableElement table, List<object> items, SKRect box)
    {
        // Heights arrive in millimetres and are turned into points to match the box. Without a
        // minimum row height, rows cannot shrink below the preferred height.
        var rowHeight = Units.MmToPt(table.RowHeight);
        var rows = items.Count;
        var fullHeight = box.Height;
        var header = Units.MmToPt(table.HeaderHeight);
        var footer = Units.MmToPt(table.FooterHeight);
        var (height, pages) = PlanRows(rows, fullHeight, header, footer,
            rowHeight, Units.MmToPt(table.MinRowHeight ?? table.RowHeight));
        return new TablePlan(items, height, pages, box);
    }

    /// <summary>The element's frame, with the first of its <see cref="ElementLayout"/>s whose
    /// condition holds applied. A layout supplies its position and size wherever it sets one and
    /// leaves the rest alone.</summary>
    static SKRect LaidOut(Element element, CompiledTemplate.Bindings bindings, Func<CompiledExpression, object?> eval)
    {
        // Starts from the element's own frame; any coordinate a layout leaves null keeps its
        // value.
        var x = element.X;
        var y = element.Y;
        var width = element.Width;
        var height = element.Height;
        if (element.Layouts is { } layouts && bindings.Layouts is { } compiled)
            for (var i = 0; i < layouts.Count && i < compiled.Count; i++)
                if (compiled[i] is { } when && eval(when) is true)
                {
                    x = layouts[i].X ?? x;
                    y = layouts[i].Y ?? y;
                    width = layouts[i].Width ?? width;
                    height = layouts[i].Height ?? height;
                    break;
                }
        return Geometry.Box(x, y, width, height);
    }

    SKPicture? SvgPicture(string svg, SKColor? tint)
    {
        // The tint is part of the key, so the same SVG tinted two ways is cached twice; an
        // untinted key starts with just the separator.
        var key = tint + "|" + svg;
        if (_svgCache.TryGetValue(key, out var cached))
            return cached;
        // A tint becomes the root element's fill, where the SVG has none of its own.
        if (tint is { } c)
            svg = SvgRootFill.Replace(svg, $"<svg fill=\"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}\"", 1);
        SKPicture? picture = null;
        try
        {
            var loader = new SKSvg();
            // The loader is registered before parsing, so it is disposed with the engine even when
            // parsing throws.
            _svgLoaders.Add(loader);
            picture = loader.FromSvg(svg);
        }
        catch
        {
            // Any parse failure gives null, which is cached too, and EmitIcon reports it as an
            // unreadable SVG.
            picture = null;
        }
        _svgCache[key] = picture;
        return picture;
    }

    /// <summary>The fill an SVG is missing before anything else applies: on the root element, and
    /// only when it has none of its own.</summary>
    static readonly System.Text.RegularExpressions.Regex SvgRootFill =
        new(@"<svg\b(?![^>]*\sfill=)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    public void Dispose()
    {
        // Disposes the text layouter and every SVG loader, then empties the cache so no earlier
        // picture is handed out again.
        _text.Dispose();
        foreach (var loader in _svgLoaders)
            loader.Dispose();
        _svgLoaders.Clear();
        _svgCache.Clear();
    }

    /// <summary>Lays a flowing report out as one or more A4 or A5 pages, the column headings
    /// repeating on each page a group's table reaches.</summary>
    LaidOutDocument LayoutFlow(
        CompiledTemplate template,
        object document,
        ReportContext context,
        string? title)
    {
        // Flow planning works in millimetres; positions only become points when they are drawn.
        var definition = template.Template.Page;
        var flow = template.Template.Flow!;
        var flowBindings = template.Flow!;
        // A flowing page needs the A4 or A5 band sizes for the body, the running header and the
        // footer.
        var bands = ReportBands.For(definition.Width, definition.Height)
            ?? throw new InvalidOperationException("A flowing report must be A4 or A5, portrait or landscape.");

        var bleed = Units.MmToPt(definition.Bleed);
        var pageWidth = Units.MmToPt(definition.Width) + 2 * bleed;
        var pageHeight = Units.MmToPt(definition.Height) + 2 * bleed;
        var theme = ReportTheme.Resolve(template.Template.Theme, context.SchoolTheme);
        var evaluator = new ExpressionEvaluator(context);
        var documentScope = ValueScope.ForDocument(document, context.Info);
        // The letterhead appears only on the first page; later pages get the running header
        // instead.
        var letterhead = LetterheadFor(context, document, bands);

        // Groups and their rows are evaluated once, in a page 1 of 1 scope, before any page count
        // exists.
        var groups = ListOf(flowBindings.Groups, PageScope(documentScope, string.Empty, 1, 1), evaluator, "Groups");
        var tableBindings = template.BindingsFor(flow.Table);

        // Rows that do not count, because the table says so, do not get measured either.
        var perGroup = new List<IReadOnlyList<object>>(groups.Count);
        for (var g = 0; g < groups.Count; g++)
        {
            // Rows are read in the group's scope with Continued false, so the row source may
            // depend on the group item.
            var groupScope = GroupScope(PageScope(documentScope, string.Empty, 1, 1), flow, groups[g], g, groups.Count, false);
            var rows = ListOf(tableBindings.Expression, groupScope, evaluator, flow.Table.Name);
            try
            {
                perGroup.Add(Keep(rows, tableBindings.SkipRow, flow, groupScope, evaluator));
            }
            catch (ExpressionException ex)
            {
                _warnings.Add(new LayoutWarning(flow.Table.Name, ex.Message));
                perGroup.Add(rows);
            }
        }

        // A group with no rows still takes one row when the table has an empty text to show there.
        var hasEmptyText = tableBindings.Text is not null;

        // Returns the placements for each page and the single row height, in millimetres, that all
        // groups' rows use.
        var (pages, rowHeight) = PlanWithRowHeight(flow, bands, perGroup, hasEmptyText);
        // Running header and footer repeat. A group header repeats above its table again when the
        // group runs onto the next page ("continued").
        var tablePages = pages.Count;

        // Only the first side matters here, for the page background and the single-page name; its
        // elements are not drawn.
        var sides = template.Template.Sides;
        var firstSide = sides.FirstOrDefault();
        var output = new List<RenderPage>(tablePages);
        for (var tablePage = 0; tablePage < tablePages; tablePage++)
        {
            var pageScope = PageScope(documentScope, string.Empty, tablePage + 1, tablePages);
            var run = new Run(this, template, theme, pageScope, evaluator, NoPlans, tablePage);

            // A one-page flow is named after the first side, or "page" when there is none; longer
            // flows are numbered "page 1", "page 2" and so on.
            var page = new RenderPage(pageWidth, pageHeight, bleed, tablePages == 1 ? firstSide?.Name ?? "page" : $"page {tablePage + 1}");
            var pageBox = SKRect.Create(0, 0, pageWidth, pageHeight);
            var background = Geometry.ToPaint(firstSide?.Background, pageBox, theme);
            if (background is not null)
                page.Ops.Add(new FillOp(page.Own(Geometry.RoundRect(pageBox, 0)), background));
            page.Ops.Add(SaveOp.Instance);
            page.Ops.Add(new TransformOp(SKMatrix.CreateTranslation(bleed, bleed)));
            run.EmitWatermark(page, definition);

            // Without a letterhead, the first page starts with an empty top band.
            if (tablePage == 0 && letterhead is not null)
            {
                var crest = new Run(this, letterhead.Value.Template, letterhead.Value.Theme,
                    PageScope(letterhead.Value.Scope, string.Empty, 1, tablePages), evaluator, NoPlans, 0);
                foreach (var element in letterhead.Value.Side.Elements)
                    crest.Emit(page, element);
            }
            else if (tablePage > 0)
                run.EmitRunningHeader(page, bands, Render(flowBindings.RunningSchool, pageScope, evaluator), Render(flowBindings.RunningTitle, pageScope, evaluator));

            // Each placement carries its top in millimetres: blocks are translated there, and
            // tables start there.
            foreach (var placement in pages[tablePage])
                switch (placement.Part)
                {
                    case FlowPart.Title:
                        EmitBlock(run, page, flow.Title!, placement.Y);
                        break;
                    case FlowPart.Summary:
                        EmitBlock(run, page, flow.Summary!, placement.Y);
                        break;
                    case FlowPart.GroupHeader:
                    case FlowPart.GroupFooter:
                        // Group blocks get their own scope, holding the group item, its 1-based
                        // number, the group count and whether it continues from an earlier page.
                        var groupRun = new Run(this, template, theme,
                            GroupScope(pageScope, flow, groups[placement.Group], placement.Group, groups.Count, placement.Continued),
                            evaluator, NoPlans, tablePage);
                        EmitBlock(groupRun, page,
                            placement.Part == FlowPart.GroupHeader ? flow.GroupHeader! : flow.GroupFooter!, placement.Y);
                        break;
                    case FlowPart.Rows:
                        var fragment = new Run(this, template, theme,
                            GroupScope(pageScope, flow, groups[placement.Group], placement.Group, groups.Count, placement.Continued),
                            evaluator, NoPlans, tablePage);
                        // Tables are drawn in points, from the table's X and Width at the planned
                        // top. Only a group's last slice has Footer set, so only it draws the
                        // table footer.
                        fragment.DrawTable(page, flow.Table, tableBindings, Units.MmToPt(flow.Table.X),
                            Units.MmToPt(placement.Y), Units.MmToPt(flow.Table.Width), perGroup[placement.Group],
                            placement.Start, placement.Count, Units.MmToPt(rowHeight), placement.Footer);
                        break;
                }

            // Flowing pages always carry the banded footer, which shows the page number when there
            // are several pages.
            run.EmitFooter(page, definition, bands, tablePage + 1, tablePages);
            page.Ops.Add(RestoreOp.Instance);
            output.Add(page);
        }
        return new LaidOutDocument(title, output);
    }

    /// <summary>The rows, with any the table's <c>SkipRow</c> rule leaves out dropped. Nothing is
    /// dropped when the rule is absent, the same as a <c>Visible</c> that is missing.</summary>
    static IReadOnlyList<object> Keep(
        IReadOnlyList<object> items,
        CompiledExpression? skip,
        FlowDefinition flow,
        ValueScope groupScope,
        ExpressionEvaluator evaluator)
    {
        // An absent or invalid rule keeps every row, returning the same list.
        if (skip is null || !skip.IsValid)
            return items;
        var kept = new List<object>(items.Count);
        for (var i = 0; i < items.Count; i++)
        {
            // RowNumber counts from one over the unfiltered rows, so a rule sees each row's
            // original position.
            var scope = new ValueScope(groupScope).Define(flow.Table.ItemName, items[i]).Define("RowNumber", i + 1);
            // Only an exact true drops a row; null or any other value keeps it.
            if (skip.Evaluate(scope, evaluator) is not true)
                kept.Add(items[i]);
        }
        return kept;
    }

    /// <summary>
    /// Plans the flow at the table's preferred row height. When that runs to more than one page and
    /// the table allows shorter rows, it looks for the tallest row height that still needs no more
    /// pages than the shortest rows would.
    /// </summary>
    static (List<List<FlowPlacement>> Pages, float RowHeight) PlanWithRowHeight(
        FlowDefinition flow,
        ReportBandSize bands,
        IReadOnlyList<IReadOnlyList<object>> rows,
        bool hasEmptyText)
    {
        var preferred = flow.Table.RowHeight;
        var pages = PlanFlow(flow, bands, rows, hasEmptyText, preferred);
        var min = flow.Table.MinRowHeight ?? flow.Table.RowHeight;
        // There is no search when rows cannot shrink, or when everything already fits on one page.
        if (min >= preferred || pages.Count == 1)
            return (pages, preferred);
        // The page count with the shortest rows is the best that can be reached; if it is no
        // better, the preferred height stays.
        var fewestPages = PlanFlow(flow, bands, rows, hasEmptyText, min).Count;
        if (fewestPages >= pages.Count)
            return (pages, preferred);
        // Heights between the two: the tallest that still gives the fewest pages.
        var lo = min;
        var hi = preferred;
        for (var step = 0; step < 16 && hi - lo > 0.05f; step++)
        {
            var mid = (lo + hi) / 2;
            if (PlanFlow(flow, bands, rows, hasEmptyText, mid).Count <= fewestPages)
                lo = mid;
            else
                hi = mid;
        }
        // The chosen height is planned once more, so the placements match it.
        return (PlanFlow(flow, bands, rows, hasEmptyText, lo), lo);
    }

    /// <summary>Walks the document down, page by page, deciding what lands where.</summary>
    static List<List<FlowPlacement>> PlanFlow(
        FlowDefinition flow,
        ReportBandSize bands,
        IReadOnlyList<IReadOnlyList<object>> rows,
        bool hasEmptyText,
        float? rowHeight = null)
    {
        var pages = new List<List<FlowPlacement>>();
        List<FlowPlacement>? page = null;
        // y is the current position in millimetres from the top of the page.
        var y = 0f;
        var bodyBottom = bands.BodyBottom;
        var fresh = true; // Whether the page got nothing yet.
        // Opens a page and moves y to the top of its body.
        void NewPage()
        {
            page = [];
            pages.Add(page);
            // The running header sits above the body on every page but the first.
            y = pages.Count == 1 ? bands.BodyTop : bands.RunningHeaderHeight;
            fresh = true;
        }

        // Records a placement at the current y and moves down by its height. Row slices do not go
        // through here, because a slice's height is known only once it ends.
        void Place(FlowPlacement placement, float height)
        {
            page!.Add(placement);
            y += height;
            fresh = false;
        }

        NewPage();

        // The title sits at the top of the first page's body; with TitleOwnsFirstPage, the rest
        // starts on a fresh page.
        if (flow.Title is { } title)
        {
            Place(new FlowPlacement(FlowPart.Title, y), title.Height);
            if (flow.TitleOwnsFirstPage)
                NewPage(); // The groups start on page two.
        }

        var table = flow.Table;
        var groupHeader = flow.GroupHeader?.Height ?? 0f;
        var groupFooter = flow.GroupFooter?.Height ?? 0f;
        // Repeated above a continued group's table only when it is wanted.
        var repeatedGroupHeader = flow.RepeatGroupHeader ? groupHeader : 0f;
        var columnHeader = table.HeaderHeight;
        // An explicit row height from PlanWithRowHeight overrides the table's preferred one.
        var rowSize = rowHeight ?? table.RowHeight;
        var footerRow = table.FooterHeight;

        for (var groupIndex = 0; groupIndex < rows.Count; groupIndex++)
        {
            var groupRows = rows[groupIndex];
            if (groupIndex > 0)
            {
                // With NewPagePerGroup, every group after the first starts a page; otherwise a gap
                // separates it from the group above, except at the top of a page.
                if (flow.NewPagePerGroup)
                    NewPage();
                else if (!fresh)
                    y += flow.GroupGap; // On a fresh page the running header already supplies the gap.
            }

            // An empty group takes one row only when the table has empty text to show; otherwise
            // it takes just its headings.
            var firstRow = groupRows.Count == 0
                ? (hasEmptyText ? rowSize : 0f)
                : rowSize;
            // With at most one row, the footers follow the first row directly, so they must fit
            // beside it.
            var footerHeight = groupRows.Count <= 1 ? footerRow + groupFooter : 0f;
            // A single-row group with an 8 mm group header, 7 mm column headings, 6 mm rows, a 6
            // mm footer row and a 5 mm group footer needs 8 + 7 + 6 + 6 + 5 = 32 mm.
            var needed = groupHeader + columnHeader + firstRow + footerHeight;

            // A group starts on a new page unless its headings and first row fit on this one.
            if (!fresh && y + needed > bodyBottom + 0.01f)
                NewPage();

            if (groupHeader > 0)
                Place(new FlowPlacement(FlowPart.GroupHeader, y, Group: groupIndex), groupHeader);

            // The slice's top is where its column headings begin, and sliceStart is the first row
            // it holds.
            var sliceTop = y;
            var sliceStart = 0;
            y += columnHeader;
            // The empty-text row's space is reserved here, because the loop below does not run for
            // an empty group.
            if (groupRows.Count == 0 && hasEmptyText)
                y += rowSize;

            for (var row = 0; row < groupRows.Count; row++)
            {
                // The last row must fit together with the table footer and the group footer.
                var rowHeightWithFooter = rowSize + (row == groupRows.Count - 1 ? footerRow + groupFooter : 0f);
                // The first row of a slice always stays, even when it overruns, so every slice
                // holds at least one row.
                if (row > sliceStart && y + rowHeightWithFooter > bodyBottom + 0.01f)
                {
                    // The last row does not go over alone: one more goes with it when the slice can spare it.
                    var split = row == groupRows.Count - 1 && row - sliceStart >= 3 ? row - 1 : row;
                    // The closed slice holds rows sliceStart up to split minus one; it is marked
                    // Continued when it is not the group's first slice.
                    page!.Add(new FlowPlacement(FlowPart.Rows, sliceTop, groupIndex, sliceStart, split - sliceStart, Continued: sliceStart > 0));

                    NewPage();
                    if (repeatedGroupHeader > 0)
                        Place(new FlowPlacement(FlowPart.GroupHeader, y, groupIndex, Continued: true), repeatedGroupHeader);
                    sliceTop = y;
                    sliceStart = split;
                    // On the new page, y covers the column headings plus any row the split carried
                    // over; the current row is added below.
                    y += columnHeader + (row - split) * rowSize;
                }
                y += rowSize;
            }
            // The final slice always gets Footer, so the table footer is drawn once per group, on
            // the page where the group ends.
            page!.Add(new FlowPlacement(FlowPart.Rows, sliceTop, groupIndex, sliceStart, groupRows.Count - sliceStart, Continued: sliceStart > 0, Footer: true));
            fresh = false;
            // Moves past the footer row; any group footer follows it.
            y += footerRow;
            if (groupFooter > 0)
                Place(new FlowPlacement(FlowPart.GroupFooter, y, groupIndex), groupFooter);
        }

        if (flow.Summary is { Height: > 0 } summary)
        {
            // The summary goes on a new page unless it and the gap fit below the last group; on a
            // fresh page, no gap is added.
            if (!fresh && y + flow.GroupGap + summary.Height > bodyBottom + 0.01f)
                NewPage();
            else if (!fresh)
                y += flow.GroupGap;
            Place(new FlowPlacement(FlowPart.Summary, y), summary.Height);
        }

        return pages;
    }

    enum FlowPart { Title, GroupHeader, Rows, GroupFooter, Summary }
    /// <summary>
    /// Y is in millimetres. Group is -1 for the title and the summary, and Start and Count give row
    /// ranges only for Rows placements.
    /// </summary>
    sealed record FlowPlacement(FlowPart Part, float Y, int Group = -1, int Start = 0, int Count = 0, bool Continued = false, bool Footer = false);

    /// <summary>
    /// The block's elements are laid out relative to its top; the save and restore undo the
    /// translation.
    /// </summary>
    static void EmitBlock(Run run, RenderPage page, FlowBlock block, float yMm)
    {
        page.Ops.Add(SaveOp.Instance);
        page.Ops.Add(new TransformOp(SKMatrix.CreateTranslation(0, Units.MmToPt(yMm))));
        foreach (var element in block.Elements)
            run.Emit(page, element);
        page.Ops.Add(RestoreOp.Instance);
    }

    /// <summary>
    /// Scopes nest: a group scope sees the page values, which in turn see the document values.
    /// </summary>
    static ValueScope GroupScope(ValueScope page, FlowDefinition flow, object? group, int index, int count, bool continued)
        => new ValueScope(page).Define(flow.GroupName, group).Define("Continued", continued).Define("GroupNumber", index + 1).Define("GroupCount", count);

    /// <summary>
    /// A null expression, a result that is not a sequence, or a string all give an empty list; a
    /// failing expression also warns under the given element name.
    /// </summary>
    internal IReadOnlyList<object> ListOf(CompiledExpression? expression, ValueScope scope, ExpressionEvaluator evaluator, string element)
    {
        if (expression is null)
            return [];
        try
        {
            return expression.Evaluate(scope, evaluator) is IEnumerable enumerable and not string
                ? enumerable.Cast<object>().ToList()
                : [];
        }
        catch (ExpressionException ex)
        {
            _warnings.Add(new LayoutWarning(element, ex.Message));
            return [];
        }
    }

    /// <summary>
    /// Failing text renders as empty and warns under Flow, so a broken running header leaves its
    /// band blank instead of stopping the layout.
    /// </summary>
    string Render(TextTemplate? text, ValueScope scope, ExpressionEvaluator evaluator)
    {
        if (text is null)
            return string.Empty;
        try
        {
            return text.Render(scope, evaluator);
        }
        catch (ExpressionException ex)
        {
            _warnings.Add(new LayoutWarning("Flow", ex.Message));
            return string.Empty;
        }
    }

    /// <summary>
    /// Plans groups of null rows of the given sizes, since planning only counts rows, and returns
    /// each page's row slices as group, first row and count.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyList<(int Group, int Start, int Count)>> PlanRowsForTest(
        FlowDefinition flow,
        ReportBandSize bands,
        IReadOnlyList<int> groupSizes)
    {
        var rows = groupSizes.Select(n => (IReadOnlyList<object>)Enumerable.Repeat<object>(null!, n).ToList()).ToList();
        return PlanFlow(flow, bands, rows, false)
            .Select(p => (IReadOnlyList<(int Group, int Start, int Count)>)p.Where(x => x.Part == FlowPart.Rows).Select(x => (x.Group, x.Start, x.Count)).ToList())
            .ToList();
    }

    /// <summary>
    /// Counts the group header placements on each page, repeated headers included, for the same
    /// kind of input.
    /// </summary>
    internal static IReadOnlyList<int> PlanGroupHeadersForTest(
        FlowDefinition flow,
        ReportBandSize bands,
        IReadOnlyList<int> groupSizes)
    {
        var rows = groupSizes.Select(n => (IReadOnlyList<object>)Enumerable.Repeat<object>(null!, n).ToList()).ToList();
        return PlanFlow(flow, bands, rows, false)
            .Select(p => p.Count(x => x.Part == FlowPart.GroupHeader))
            .ToList();
    }

    /// <summary>Draws the elements of one page of a template, in one scope.</summary>
    sealed class Run(
        FixedLayoutEngine engine,
        CompiledTemplate template,
        ReportTheme theme,
        ValueScope scope,
        ExpressionEvaluator evaluator,
        IReadOnlyDictionary<TableElement, TablePlan> plans,
        int pageIndex)
    {
        /// <summary>
        /// The text of the branding line that EmitFooter and EmitBranding draw when the page asks
        /// for it.
        /// </summary>
        const string BrandingLine = "Powered by: ZalsaRen Pro  |  For Cameroon schools  |  Tel: +237 600000000";

        readonly IReadOnlyDictionary<TableElement, TablePlan> _plans = plans;
        /// <summary>
        /// A run's warnings go to the engine's shared list, named after the element.
        /// </summary>
        void Warn(Element element, string message) => engine._warnings.Add(new LayoutWarning(element.Name, message));

        /// <summary>
        /// A missing expression and a failing one both give null; a failure is also recorded as a
        /// warning.
        /// </summary>
        object? Eval(CompiledExpression? expression, Element element)
        {
            if (expression is null)
                return null;
            try
            {
                return expression.Evaluate(scope, evaluator);
            }
            catch (ExpressionException ex)
            {
                Warn(element, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Visibility needs an exact true: a failing or non-boolean condition hides the element.
        /// </summary>
        public void Emit(RenderPage page, Element element)
        {
            var bindings = template.BindingsFor(element);
            if (bindings.Visible is not null && Eval(bindings.Visible, element) is not true)
                return;

            var box = BoxOf(element, bindings);
            // Groups always get a layer, because EmitGroup translates without a save of its own,
            // and the restore below undoes that translation.
            var needsLayer = element.Rotation != 0 || element.Opacity < 1 || element is GroupElement;
            if (needsLayer)
            {
                page.Ops.Add(SaveOp.Instance);
                if (element.Rotation != 0)
                    page.Ops.Add(new TransformOp(SKMatrix.CreateRotationDegrees(element.Rotation, box.MidX, box.MidY)));
                if (element.Opacity < 1)
                    page.Ops.Add(new OpacityLayerOp(Math.Clamp(element.Opacity, 0, 1)));
            }

            switch (element)
            {
                case TextElement text: EmitText(page, text, bindings, box); break;
                case ImageElement image: EmitImage(page, image, bindings, box); break;
                case ShapeElement shape: EmitShape(page, shape, box); break;
                case LineElement line: EmitLine(page, line); break;
                case BarcodeElement barcode: EmitBarcode(page, barcode, bindings, box); break;
                case IconElement icon: EmitIcon(page, icon, box); break;
                case GroupElement group: EmitGroup(page, group, box); break;
                case TableElement table: EmitTable(page, table, bindings, box); break;
            }

            if (needsLayer)
            {
                if (element.Opacity < 1)
                    page.Ops.Add(RestoreOp.Instance);
                page.Ops.Add(RestoreOp.Instance);
            }
        }

        /// <summary>The frame to lay it out in. A planned table keeps the frame it was planned in.</summary>
        SKRect BoxOf(Element element, CompiledTemplate.Bindings bindings)
            => element is TableElement table && _plans.TryGetValue(table, out var plan)
                ? plan.Box
                : FixedLayoutEngine.LaidOut(element, bindings, e => Eval(e, element));

        /// <summary>
        /// Uppercasing uses the formatter's culture; empty text draws nothing and gives no warning.
        /// </summary>
        void EmitText(RenderPage page, TextElement element, CompiledTemplate.Bindings bindings, SKRect box)
        {
            var style = ResolveStyle(element);
            string text;
            try
            {
                text = bindings.Text?.Render(scope, evaluator) ?? string.Empty;
            }
            catch (ExpressionException ex)
            {
                Warn(element, ex.Message);
                return;
            }
            if (style.Uppercase == true)
                text = text.ToUpper(evaluator.Context.Formatter.Culture);
            if (text.Length == 0)
                return;

            var spec = Spec(style, element.Wrap, element.MaxLines);
            // With a minimum size, the text shrinks until it fits the box; otherwise it wraps to
            // the box width at its own size.
            var layout = element.AutoShrinkMinSize is { } min
                ? engine._text.LayoutToFit(text, spec, box.Size, min)
                : engine._text.Layout(text, spec, box.Width);
            // Overflow is reported with a 0.5 pt tolerance; a forced word break is reported only
            // when the height fits.
            if (layout.Height > box.Height + 0.5f)
                Warn(element, $"The text is taller than its box ({Units.PtToMm(layout.Height):0.0} mm of {Units.PtToMm(box.Height):0.0} mm).");
            else if (layout.ForcedBreak)
                Warn(element, "A word is wider than the box and was split.");
            engine._text.Emit(page, layout, box);
        }

        /// <summary>
        /// Unset values fall back to these: the theme's body font when the theme gives no font for
        /// the family, weight 400, not italic, 10 pt, the theme's text colour, line height 1.15 and
        /// no letter spacing.
        /// </summary>
        TextSpec Spec(TextStyle style, bool wrap, int? maxLines)
            => new(engine._fonts.Resolve(theme.Font(style.FontFamily) ?? theme.BodyFont, style.FontWeight ?? 400, style.Italic ?? false),
                style.FontSize ?? 10, theme.Color(style.Color, theme.Text),
                style.Align.GetValueOrDefault(), style.VerticalAlign.GetValueOrDefault(),
                style.LineHeight ?? 1.15f, style.LetterSpacing ?? 0, wrap, maxLines);

        TextStyle ResolveStyle(TextElement element)
        {
            // The element's inline font settings win over its named style.
            return Merge(element.Style, element.Font);
        }

        /// <summary>The named style first, then the element's own settings over it.</summary>
        static TextStyle Layer(TextStyle under, TextStyle? over)
        {
            // Without an overlay, the base style is returned as it is.
            if (over is null)
                return under;
            return new TextStyle
            {
                FontFamily = over.FontFamily ?? under.FontFamily,
                FontSize = over.FontSize ?? under.FontSize,
                FontWeight = over.FontWeight ?? under.FontWeight,
                Italic = over.Italic ?? under.Italic,
                Color = over.Color ?? under.Color,
                Align = over.Align ?? under.Align,
                VerticalAlign = over.VerticalAlign ?? under.VerticalAlign,
                LineHeight = over.LineHeight ?? under.LineHeight,
                LetterSpacing = over.LetterSpacing ?? under.LetterSpacing,
                Uppercase = over.Uppercase ?? under.Uppercase,
            };
        }

        TextStyle Merge(string? styleName, TextStyle? inline)
        {
            // An unknown or missing style name leaves only the inline values; each property takes
            // the inline value first.
            var style = styleName is not null && template.Template.Styles.TryGetValue(styleName, out var s) ? s : null;
            return new TextStyle
            {
                FontFamily = inline?.FontFamily ?? style?.FontFamily,
                FontSize = inline?.FontSize ?? style?.FontSize,
                FontWeight = inline?.FontWeight ?? style?.FontWeight,
                Italic = inline?.Italic ?? style?.Italic,
                Color = inline?.Color ?? style?.Color,
                Align = inline?.Align ?? style?.Align,
                VerticalAlign = inline?.VerticalAlign ?? style?.VerticalAlign,
                LineHeight = inline?.LineHeight ?? style?.LineHeight,
                LetterSpacing = inline?.LetterSpacing ?? style?.LetterSpacing,
                Uppercase = inline?.Uppercase ?? style?.Uppercase
            };
        }

        void EmitImage(RenderPage page, ImageElement element, CompiledTemplate.Bindings bindings, SKRect box)
        {
            // An image with no area draws nothing at all, not even its placeholder or border.
            if (box.Width <= 0 || box.Height <= 0)
                return;
            // The same clip shape serves the shadow, the placeholder fill and the border, so all
            // of them follow the circle or the rounded corners.
            var clip = element.Circle ? page.Own(Geometry.Ellipse(box)) : page.Own(Geometry.RoundRect(box, Units.MmToPt(element.CornerRadius)));
            if (element.Shadow is { } shadow)
                page.Ops.Add(ToShadow(clip, shadow));

            // A binding that yields anything other than a ReportImage counts as no image, and
            // gives no warning.
            var asset = Eval(bindings.Expression, element) as ReportImage;
            // The cache is asked for the image at the box's size, with Contain when the element
            // fits that way and Cover otherwise.
            var image = asset is null ? null : engine._images.Get(asset, box.Width, box.Height, element.Fit == ImageFit.Contain ? ImageFitHint.Contain : ImageFitHint.Cover);
            if (image is null)
            {
                // A missing picture still shows its placeholder, so the space it takes stays visible.
                if (asset is not null)
                    Warn(element, $"The image '{asset}' could not be read.");
                var fill = Geometry.ToPaint(element.PlaceholderFill, box, theme);
                if (fill is not null)
                    page.Ops.Add(new FillOp(clip, fill));
            }
            else
            {
                // FitImage gives both where to draw and which part of the source to use; the clip
                // keeps any overflow from Cover inside the shape.
                var (destination, source) = Geometry.FitImage(image.Width, image.Height, box, element.Fit);
                page.Ops.Add(SaveOp.Instance);
                page.Ops.Add(new ClipOp(clip));
                page.Ops.Add(new ImageOp(image, destination, source));
                page.Ops.Add(RestoreOp.Instance);
            }
            // The border is stroked last, over the image or the placeholder.
            if (element.Border is { Width: > 0 } border)
                page.Ops.Add(new StrokeOp(clip, theme.Color(border.Color, SKColors.Black), border.Width, border.Dash?.ToArray()));
        }

        void EmitShape(RenderPage page, ShapeElement element, SKRect box)
        {
            // Any shape kind other than Ellipse or Path draws as a rectangle with the element's
            // corner radius.
            var path = element.Shape switch
            {
                ShapeKind.Ellipse => Geometry.Ellipse(box),
                ShapeKind.Path => Geometry.DesignSpacePath(element.PathData, box),
                _ => Geometry.RoundRect(box, Units.MmToPt(element.CornerRadius))
            };
            // A path that could not be built draws nothing, shadow included.
            if (path is null)
                return;
            page.Own(path);
            if (element.Shadow is { } shadow)
                page.Ops.Add(ToShadow(path, shadow));
            var fill = Geometry.ToPaint(element.Fill, box, theme);
            if (fill is not null)
                page.Ops.Add(new FillOp(path, fill));
            if (element.Stroke is { Width: > 0 } stroke)
                page.Ops.Add(new StrokeOp(path, theme.Color(stroke.Color, SKColors.Black), stroke.Width, stroke.Dash?.ToArray()));
        }

        void EmitLine(RenderPage page, LineElement element)
        {
            // A line draws from its own two end points in millimetres; the box from Emit serves
            // only as the centre of any rotation.
            var path = page.Own(new SKPath());
            path.MoveTo(Units.MmToPt(element.X), Units.MmToPt(element.Y));
            path.LineTo(Units.MmToPt(element.X2), Units.MmToPt(element.Y2));
            page.Ops.Add(new StrokeOp(path, theme.Color(element.Stroke.Color, SKColors.Black), element.Stroke.Width, element.Stroke.Dash?.ToArray()));
        }

        void EmitBarcode(RenderPage page, BarcodeElement element, CompiledTemplate.Bindings bindings, SKRect box)
        {
            // The bound value is formatted with no format string, and an empty result draws
            // nothing.
            var text = evaluator.Context.Formatter.Format(Eval(bindings.Expression, element), null);
            if (text.Length == 0)
                return;
            try
            {
                // An ArgumentException while building the barcode becomes a warning, and nothing
                // is drawn.
                var path = page.Own(Barcodes.Build(element.Format, text, box, element.ErrorCorrection));
                page.Ops.Add(new FillOp(path, new SolidPaint(theme.Color(element.Color, SKColors.Black))));
            }
            catch (ArgumentException ex)
            {
                Warn(element, ex.Message);
            }
        }

        void EmitIcon(RenderPage page, IconElement element, SKRect box)
        {
            // A named icon takes precedence: the SVG branch is reached only when no icon name is
            // set.
            if (!string.IsNullOrWhiteSpace(element.Icon))
            {
                var data = engine._icons.GetPathData(element.Icon!);
                var path = data is null ? null : SKPath.ParseSvgPathData(data);
                if (path is null)
                {
                    Warn(element, $"There is no icon named '{element.Icon}'.");
                    return;
                }
                // Icon paths are drawn on a 24 by 24 pixel grid; scale and centre them in the box.
                var scale = Math.Min(box.Width, box.Height) / 24;
                path.Transform(SKMatrix.CreateScaleTranslation(scale, scale,
                    box.Left + (box.Width - 24 * scale) / 2, box.Top + (box.Height - 24 * scale) / 2));
                page.Ops.Add(new FillOp(page.Own(path), new SolidPaint(theme.Color(element.Color, SKColors.Black))));
                return;
            }
            // An SVG is tinted with the element's colour when it has one.
            var tint = element.Color is null ? null : (SKColor?)theme.Color(element.Color, SKColors.Black);
            var picture = engine.SvgPicture(element.Svg!, tint);
            if (picture is null || picture.CullRect.Width <= 0 || picture.CullRect.Height <= 0)
            {
                Warn(element, "The SVG could not be read.");
                return;
            }
            // The picture's cull rectangle is scaled to fit inside the box and centred, with the
            // cull rectangle's origin moved onto the box.
            var scale2 = Math.Min(box.Width / picture.CullRect.Width, box.Height / picture.CullRect.Height);
            var matrix = SKMatrix.CreateScaleTranslation(scale2, scale2,
                box.Left + (box.Width - picture.CullRect.Width * scale2) / 2 - picture.CullRect.Left * scale2,
                box.Top + (box.Height - picture.CullRect.Height * scale2) / 2 - picture.CullRect.Top * scale2);
            page.Ops.Add(new PictureOp(picture, matrix));
        }

        void EmitGroup(RenderPage page, GroupElement group, SKRect box)
        {
            // The group's children are placed relative to its top-left corner; the save opened by
            // Emit bounds this translation and any clip.
            page.Ops.Add(new TransformOp(SKMatrix.CreateTranslation(box.Left, box.Top)));
            // The clip is in local coordinates, after the translation.
            if (group.ClipToBounds)
                page.Ops.Add(new ClipOp(page.Own(Geometry.RoundRect(SKRect.Create(0, 0, box.Width, box.Height), Units.MmToPt(group.CornerRadius)))));
            foreach (var element in group.Elements)
                Emit(page, element);
        }

        /// <summary>Faint emblem behind the page's artwork, above its fill and below the content.</summary>
        public void EmitWatermark(RenderPage page, PageDefinition definition)
        {
            // Needs both a watermark setting on the page and a compiled watermark expression; a
            // value other than a ReportImage shows nothing.
            var watermark = definition.Watermark;
            if (watermark is null || template.Watermark is null)
                return;
            object? value;
            try
            {
                value = template.Watermark.Evaluate(scope, evaluator);
            }
            catch (ExpressionException ex)
            {
                engine._warnings.Add(new LayoutWarning("Watermark", ex.Message));
                return;
            }
            if (value is not ReportImage asset)
                return;

            var width = Units.MmToPt(definition.Width);
            var height = Units.MmToPt(definition.Height);
            // The emblem is a square whose side is the shorter page side times the scale, clamped
            // between 0.05 and 2. A 210 by 297 mm page with scale 0.6 gives about 357 pt.
            var side = Math.Min(width, height) * Math.Clamp(watermark.Scale, 0.05f, 2f);
            // Centred on the trimmed page, since the bleed translation is already in place.
            var box = SKRect.Create((width - side) / 2, (height - side) / 2, side, side);
            var image = engine._images.Get(asset, box.Width, box.Height, ImageFitHint.Contain);
            if (image is null)
                return;
            var (destination, source) = Geometry.FitImage(image.Width, image.Height, box, ImageFit.Contain);
            page.Ops.Add(SaveOp.Instance);
            // Opacity is clamped to at least 0.01. The two restores close the opacity layer and
            // then the save.
            page.Ops.Add(new OpacityLayerOp(Math.Clamp(watermark.Opacity, 0.01f, 1)));
            page.Ops.Add(new ImageOp(image, destination, source));
            page.Ops.Add(RestoreOp.Instance);
            page.Ops.Add(RestoreOp.Instance);
        }

        /// <summary>The page foot, under a rule: when and by whom it was printed on the left, the
        /// branding line in the middle when the page asks for it, and the page number on the right
        /// when there is more than one page. Drawn by the engine, not a template, so every page has one.</summary>
        public void EmitFooter(RenderPage page, PageDefinition definition, ReportBandSize bands, int pageNumber, int pageCount)
        {
            // The text row is 4 mm high with its bottom on the bottom margin, and the rule sits
            // 1.6 mm above it.
            var left = Units.MmToPt(bands.Margin);
            var width = Units.MmToPt(bands.ContentWidth);
            var height = Units.MmToPt(4f);
            var top = Units.MmToPt(bands.Height - bands.BottomMargin) - height;
            var ruleY = top - Units.MmToPt(1.6f);

            var rule = page.Own(new SKPath());
            rule.MoveTo(left, ruleY);
            rule.LineTo(left + width, ruleY);
            page.Ops.Add(new StrokeOp(rule, theme.Color("@primary", SKColors.SteelBlue), 1f, null));

            var info = evaluator.Context.Info;
            var strings = evaluator.Context.Strings;
            var language = info.Language;
            var size = ReportBranding.FontSize(bands.Width);
            // The printed-on date always uses a day/month/year, 24-hour pattern; the part naming
            // who printed it appears only when a name is set.
            var printed = strings.Get("Footer_PrintedOn", language) + " "
                + evaluator.Context.Formatter.Format(info.PrintedOn, "dd/MM/yyyy HH:mm")
                + (string.IsNullOrWhiteSpace(info.PrintedBy) ? string.Empty : " " + strings.Get("Footer_By", language) + " " + info.PrintedBy);
            // The content width is split 38, 38 and 24 percent: print details, branding line and
            // page number.
            FooterText(page, printed, SKRect.Create(left, top, width * 0.38f, height), size, HorizontalAlign.Left);
            if (definition.BrandingFooter)
                FooterText(page, BrandingLine, SKRect.Create(left + width * 0.38f, top, width * 0.38f, height), size, HorizontalAlign.Center);
            // A single page shows no page number.
            if (pageCount > 1)
                FooterText(page, $"{strings.Get("Footer_Page", language)} {pageNumber} {strings.Get("Footer_Of", language)} {pageCount}",
                    SKRect.Create(left + width * 0.76f, top, width * 0.24f, height), size, HorizontalAlign.Right);
        }

        /// <summary>School on the left, report title on the right, over a rule, in the running
        /// header band of every page after the first.</summary>
        public void EmitRunningHeader(RenderPage page, ReportBandSize bands, string school, string title)
        {
            var left = Units.MmToPt(bands.Margin);
            var width = Units.MmToPt(bands.ContentWidth);
            // band is the rule's distance from the page top, 4 mm above the bottom of the running
            // header band. The text sits in a 5.5 mm box that ends 1 mm above the rule.
            var band = Units.MmToPt(bands.RunningHeaderHeight - 4f);
            var pad = Units.MmToPt(5.5f);
            var inner = band - pad - Units.MmToPt(1f);

            // Both bottom-aligned, so they sit on the same line above the rule.
            var crest = new TextStyle { FontFamily = "@heading", FontWeight = 700,
                FontSize = bands.Width >= 190f ? 9.5f : 8.5f, Color = "@primary",
                Uppercase = true, VerticalAlign = VerticalAlign.Bottom, LineHeight = 1f };
            var detail = new TextStyle { FontFamily = "@body",
                FontSize = bands.Width >= 190f ? 9f : 8f, Color = "@muted",
                Align = HorizontalAlign.Right, VerticalAlign = VerticalAlign.Bottom, LineHeight = 1f };
            if (school.Length > 0)
            {
                var rect = SKRect.Create(left, inner, width * 0.58f, pad);
                // Each text stays on one line and shrinks down to 5 pt to fit its share of the
                // width.
                var layout = engine._text.LayoutToFit(school.ToUpper(evaluator.Context.Formatter.Culture), Spec(crest, false, 1), rect.Size, 5f);
                engine._text.Emit(page, layout, rect);
            }
            if (title.Length > 0)
            {
                // Right-aligned against the margin.
                var rect = SKRect.Create(left + width * 0.60f, inner, width * 0.40f, pad);
                var layout = engine._text.LayoutToFit(title, Spec(detail, false, 1), rect.Size, 5f);
                engine._text.Emit(page, layout, rect);
            }
            var rule = page.Own(new SKPath());
            rule.MoveTo(left, band);
            rule.LineTo(left + width, band);
            page.Ops.Add(new StrokeOp(rule, theme.Color("@primary", SKColors.Black), 0.8f, null));
        }

        /// <summary>The branding line along the foot of a page without bands, when the page asks for it.</summary>
        public void EmitBranding(RenderPage page, PageDefinition definition)
        {
            if (!definition.BrandingFooter)
                return;

            // The margin is half the safe margin, but never under 1.5 mm; the 5.6 mm box sits on
            // that margin and spans the page.
            var margin = Units.MmToPt(Math.Max(1.5f, definition.SafeMargin * 0.5f));
            var height = Units.MmToPt(5.6f);
            var box = SKRect.Create(margin, Units.MmToPt(definition.Height) - margin - height, Units.MmToPt(definition.Width) - 2 * margin, height);
            // A page too narrow or too short for the box draws no branding.
            if (box.Width <= 0 || box.Height <= 0)
                return;
            FooterText(page, BrandingLine, box, ReportBranding.FontSize(definition.Width), HorizontalAlign.Center);
        }

        void FooterText(RenderPage page, string text, SKRect box, float size, HorizontalAlign align)
        {
            var style = new TextStyle
            {
                FontFamily = "@body",
                FontSize = size,
                Color = "@muted",
                Align = align,
                VerticalAlign = VerticalAlign.Middle,
                LineHeight = 1f
            };
            // Footer text stays on one line, centred vertically, and shrinks down to 3.6 pt rather
            // than wrapping.
            var spec = Spec(style, false, 1);
            var layout = engine._text.LayoutToFit(text, spec, box.Size, 3.6f);
            engine._text.Emit(page, layout, box);
        }

        CellHighlight? FirstHighlight(IReadOnlyList<(CompiledExpression? When, CellHighlight Rule)> rules, ValueScope cellScope)
        {
            // Rules are tried in order and the first true condition wins; rules without a
            // condition are skipped.
            foreach (var (when, rule) in rules)
            {
                if (when is null)
                    continue;
                try
                {
                    if (when.Evaluate(cellScope, evaluator) is true)
                        return rule;
                }
                catch (ExpressionException)
                {
                    // A shading that cannot be worked out is left off rather than stopping the table.
                }
            }
            return null;
        }

        /// <summary>Columns in page order: the table's own, with the dynamic ones, one for each item
        /// of their source, inserted together after <c>InsertAfter</c> columns, clamped to the end.</summary>
        public List<RenderColumn> ExpandColumns(TableElement table, CompiledTemplate.Bindings bindings)
        {
            var columns = new List<RenderColumn>(table.Columns.Count + 4);
            // Without compiled column bindings, no columns come back, dynamic ones included, so
            // DrawTable draws nothing.
            if (bindings.Columns is null)
                return columns;

            for (var i = 0; i < table.Columns.Count; i++)
            {
                var column = table.Columns[i];
                // Static columns and their bindings are paired by index.
                var binding = bindings.Columns[i];
                // Headings and footers render in the run's scope; cells, lines and highlights
                // render in each row's scope.
                columns.Add(new RenderColumn(
                    column.Width, column.Align, column.Font,
                    Header: () => binding.Header.Render(scope, evaluator),
                    Cell: rowScope => binding.Cell.Render(rowScope, evaluator),
                    Footer: binding.Footer is null ? null : () => binding.Footer!.Render(scope, evaluator),
                    Value: binding.Value,
                    NumberFormat: column.NumberFormat,
                    Lines: binding.Lines is null ? null : rowScope => binding.Lines!.Select(l => (l.Item1.Render(rowScope, evaluator), l.Item2)).ToList(),
                    Highlight: binding.Highlight is null ? null : rowScope => FirstHighlight(binding.Highlight, rowScope)));
            }

            if (table.Dynamic is not { } definition || bindings.Dynamic is not { } dynamic)
                return columns;

            // The dynamic source is evaluated each time the columns are expanded, which is once
            // per DrawTable call.
            var series = engine.ListOf(dynamic.Source, scope, evaluator, table.Name);
            var repeats = new List<RenderColumn>(series.Count);
            for (var index = 0; index < series.Count; index++)
            {
                var item = series[index];
                // A copy of the loop index is captured, because the closures below run later.
                var cellIndex = index;
                ValueScope ItemScope(ValueScope parent) => new ValueScope(parent).Define(definition.ItemName, item);
                // Each cell evaluates the row's cell list and takes the entry at the column's
                // index; a list shorter than the series gives null for the cell name.
                ValueScope CellScope(ValueScope rowScope)
                {
                    var all = engine.ListOf(dynamic.Cells, rowScope, evaluator, table.Name);
                    return ItemScope(rowScope).Define(
                        definition.CellName, cellIndex < all.Count ? all[cellIndex] : null);
                }
                repeats.Add(new RenderColumn(
                    definition.Width, definition.Align, definition.Font,
                    Header: () => dynamic.Header?.Render(ItemScope(scope), evaluator) ?? string.Empty,
                    Cell: rowScope => dynamic.Cell?.Render(CellScope(rowScope), evaluator) ?? string.Empty,
                    Footer: dynamic.Footer is null ? null : () => dynamic.Footer!.Render(ItemScope(scope), evaluator),
                    Value: dynamic.Value,
                    NumberFormat: definition.NumberFormat,
                    CellScope: CellScope,
                    Lines: dynamic.Lines is null ? null : rowScope =>
                    {
                        var cellScope = CellScope(rowScope);
                        return dynamic.Lines!.Select(l => (l.Item1.Render(cellScope, evaluator), l.Item2)).ToList();
                    },
                    Highlight: dynamic.Highlight is null ? null : rowScope => FirstHighlight(dynamic.Highlight, CellScope(rowScope)),
                    Group: dynamic.Group?.Render(ItemScope(scope), evaluator)));
            }
            // With three static columns, InsertAfter 1 puts the repeats between the first and
            // second columns, InsertAfter 5 puts them at the end, and a negative value puts them
            // at the front.
            columns.InsertRange(Math.Clamp(definition.InsertAfter, 0, columns.Count), repeats);
            return columns;
        }

        /// <summary>A column as drawn: its width, alignment and font, and how its heading, cells,
        /// footer, lines and highlight are worked out.</summary>
        internal sealed record RenderColumn(
            float Width, HorizontalAlign Align, TextStyle? Font,
            Func<string> Header, Func<ValueScope, string> Cell, Func<string>? Footer,
            CompiledExpression? Value = null, string? NumberFormat = null, Func<ValueScope, ValueScope>? CellScope = null,
            Func<ValueScope, IReadOnlyList<(string Text, TextStyle Style)>>? Lines = null,
            Func<ValueScope, CellHighlight?>? Highlight = null, string? Group = null);

        void EmitTable(RenderPage page, TableElement table, CompiledTemplate.Bindings bindings, SKRect box)
        {
            // No plan, or a page beyond this table's split, draws nothing, so a shorter table is
            // absent from the later pages of a longer one.
            if (!_plans.TryGetValue(table, out var plan) || pageIndex >= plan.Pages.Count)
                return;
            var (start, count) = plan.Pages[pageIndex];
            var last = pageIndex == plan.Pages.Count - 1;
            // Only the last page reserves space for the footer.
            var full = box.Height - Units.MmToPt(table.HeaderHeight) - (last ? Units.MmToPt(table.FooterHeight) : 0f);
            // The rows share the page's space, never taller than the preferred height.
            var rowHeight = count > 0 ? Math.Min(Units.MmToPt(table.RowHeight), full / count) : plan.RowHeight;
            // The footer is drawn only on the table's last page.
            DrawTable(page, table, bindings, box.Left, box.Top, box.Width, plan.Items, start, count, rowHeight, drawFooter: last);
        }

        /// <summary>Draws rows <paramref name="start"/> on of a table from a given top, with its
        /// headings, and its footer when asked. Returns the bottom of what was drawn.</summary>
        public float DrawTable(
            RenderPage page, TableElement table, CompiledTemplate.Bindings bindings,
            float left, float top, float width, IReadOnlyList<object> items,
            int start, int count, float rowHeight, bool drawFooter)
        {
            // Columns are expanded on every call, so dynamic columns follow the current scope.
            var columns = ExpandColumns(table, bindings);

            if (columns.Count == 0)
                return top;
            var tableRight = left + width;
            var totalWidth = columns.Sum(c => Math.Max(0f, c.Width));
            // Columns whose widths add up to nothing, or a table with no width, draw nothing and
            // return the top unchanged.
            if (totalWidth <= 0 || width <= 0)
                return top;

            // Widths are shares of the table width: widths 2, 1 and 1 over 400 pt starting at 50
            // give boundaries 50, 250, 350 and 450. Negative widths count as zero.
            var boundaries = new float[columns.Count + 1];
            boundaries[0] = left;
            for (var i = 0; i < columns.Count; i++)
                boundaries[i + 1] = boundaries[i] + width * Math.Max(0f, columns[i].Width) / totalWidth;

            var padding = Units.MmToPt(table.CellPadding);
            var y = top;
            // Horizontal rules are gathered into one path and stroked once, after all the rows and
            // the footer.
            var rules = page.Own(new SKPath());
            var shortened = false;
            // Rows and bands whose cells reach across the column rules: their top, their bottom, and
            // the boundary after which the rules give way to them, and the last boundary they reach.
            var spans = new List<(float Top, float Bottom, int Span, int End)>();

            // The group band sits with the column headings, above them, and repeats with them on
            // every page a split table reaches.
            var header = Units.MmToPt(table.HeaderHeight);
            var footer = Units.MmToPt(table.FooterHeight);
            // Fills a full-width band; a fill that yields no paint draws nothing.
            void Band(float bandTop, float height, Fill? fill)
            {
                var rect = SKRect.Create(left, bandTop, width, height);
                var paint = Geometry.ToPaint(fill, rect, theme);
                if (paint is not null)
                    page.Ops.Add(new FillOp(page.Own(Geometry.RoundRect(rect, 0)), paint));
            }

            // The heading band, with the group band at its top when the columns have groups.
            if (header > 0)
            {
                Band(y, header, table.HeaderFill);

                var groupHeight = Units.MmToPt(table.GroupBandHeight);
                // The group band is drawn only when it is thinner than the heading and some column
                // has a group name; its height comes out of the heading.
                if (groupHeight > 0 && groupHeight < header && columns.Any(c => !string.IsNullOrEmpty(c.Group)))
                {
                    // The band uses the group band style, falling back to the heading style.
                    var bandFont = Merge(table.GroupBandStyle ?? table.HeaderStyle, null);
                    var fills = table.Dynamic?.GroupFills ?? [];
                    // Group names get fill indices in order of first appearance, cycling through
                    // the fills: with two fills, groups A, B and C take fills 0, 1 and 0.
                    var indices = new Dictionary<string, int>(StringComparer.Ordinal);
                    // Walks runs of adjacent columns that share a group name; a run of columns
                    // without a group gets no label.
                    for (var i = 0; i < columns.Count;)
                    {
                        var name = columns[i].Group ?? string.Empty;
                        var end = i;
                        while (end + 1 < columns.Count && string.Equals(columns[end + 1].Group ?? string.Empty, name, StringComparison.Ordinal))
                            end++;
                        if (name.Length > 0)
                        {
                            if (!indices.TryGetValue(name, out var index))
                                indices[name] = index = indices.Count;
                            if (fills.Count > 0)
                            {
                                var rect = SKRect.Create(boundaries[i], y, boundaries[end + 1] - boundaries[i], groupHeight);
                                var paint = Geometry.ToPaint(new Fill { Color = fills[index % fills.Count] }, rect, theme);
                                if (paint is not null)
                                    page.Ops.Add(new FillOp(page.Own(Geometry.RoundRect(rect, 0)), paint));
                            }
                            Cell(name, bandFont, HorizontalAlign.Center, boundaries[i], boundaries[end + 1], y, groupHeight);
                        }
                        // A group of more than one column breaks the rules that cross its band.
                        if (end > i)
                            spans.Add((y, y + groupHeight, i, end));
                        i = end + 1;
                    }
                    // The headings below take what is left of the heading height.
                    y += groupHeight;
                    header -= groupHeight;
                }

                var style = Merge(table.HeaderStyle, null);
                for (var i = 0; i < columns.Count; i++)
                    Heading(Safe(table, columns[i].Header), style, columns[i].Align, boundaries[i], boundaries[i + 1], y, header);
                y += header;
                // A row rule sits under the headings as well as under each row.
                if (table.RowRule is not null)
                {
                    rules.MoveTo(left, y);
                    rules.LineTo(tableRight, y);
                }
            }

            // A table with no rows shows its empty text, centred, in one row.
            if (items.Count == 0 && bindings.Text is not null)
            {
                Cell(bindings.Text.Render(scope, evaluator), Merge(table.CellStyle, null), HorizontalAlign.Center, left, tableRight, y, rowHeight);
                spans.Add((y, y + rowHeight, 0, columns.Count));
                y += rowHeight;
                if (table.RowRule is not null)
                {
                    rules.MoveTo(left, y);
                    rules.LineTo(tableRight, y);
                }
            }

            // The same handful of emphasis styles serve every row the rule picks, so they are
            // resolved once rather than per row.
            var emphasised = table.Emphasis.Select(Emphasis).ToList();

            for (var r = start; r < start + count; r++)
            {
                var item = items[r];
                // RowNumber counts from one across the whole item list, not just this page.
                var rowScope = new ValueScope(scope).Define(table.ItemName, item).Define("RowNumber", r + 1);

                // The first emphasis rule, in the order the table lists them, wins the row. A rule
                // that fails leaves the row as it is.
                TableEmphasis? emphasis = null;
                TextStyle? emphasisStyle = null;
                if (bindings.Emphasis is { } rules2)
                    for (var e = 0; e < rules2.Count && emphasis is null; e++)
                    {
                        if (rules2[e] is not { } when)
                            continue;
                        try
                        {
                            if (when.Evaluate(rowScope, evaluator) is true)
                            {
                                emphasis = table.Emphasis[e];
                                emphasisStyle = emphasised[e];
                            }
                        }
                        catch (ExpressionException ex)
                        {
                            Warn(table, ex.Message);
                        }
                    }

                if (emphasis is not null)
                    Band(y, rowHeight, emphasis.Fill);
                else if (r % 2 == 1)
                    Band(y, rowHeight, table.StripeFill);

                if (emphasis?.RuleAbove is { Width: > 0 } above)
                {
                    var line = page.Own(new SKPath());
                    line.MoveTo(left, y);
                    line.LineTo(tableRight, y);
                    page.Ops.Add(new StrokeOp(line, theme.Color(above.Color, SKColors.Black), above.Width, above.Dash?.ToArray()));
                }

                // A span index beyond the columns is ignored. With span 1 in a five-column table,
                // column 0 draws as usual and column 1 reaches the table's right edge.
                var span = emphasis?.Span is { } s && s < columns.Count ? s : -1;
                if (span >= 0)
                    spans.Add((y, y + rowHeight, span, columns.Count));
                for (var c = 0; c < columns.Count; c++)
                {
                    if (span >= 0 && c > span)
                        break;
                    var column = columns[c];
                    var right = c == span ? tableRight : boundaries[c + 1];
                    var align = c == span && emphasis!.SpanAlign is { } spanned ? spanned : column.Align;
                    // An emphasised row uses the emphasis rule's named style under the column
                    // font, instead of the table's cell style.
                    var font = emphasisStyle is not null ? Merge(emphasis!.Style, column.Font) : Merge(table.CellStyle, column.Font);
                    try
                    {
                        // A failing highlight, cell or lines expression leaves that one cell
                        // unfinished with a warning, and drawing moves on to the next cell.
                        var highlight = column.Highlight?.Invoke(rowScope);
                        if (highlight?.Fill is { } hit)
                        {
                            var paint = Geometry.ToPaint(hit, SKRect.Create(boundaries[c], y, right - boundaries[c], rowHeight), theme);
                            if (paint is not null)
                                page.Ops.Add(new FillOp(page.Own(Geometry.RoundRect(SKRect.Create(boundaries[c], y, right - boundaries[c], rowHeight), 0)), paint));
                        }
                        if (column.Lines is not null)
                            CellLines(column.Lines(rowScope), font, highlight?.Font, align, boundaries[c], right, y, rowHeight);
                        else
                            Cell(column.Cell(rowScope), Layer(font, highlight?.Font), align, boundaries[c], right, y, rowHeight);
                    }
                    catch (ExpressionException ex)
                    {
                        Warn(table, ex.Message);
                    }
                }

                y += rowHeight;
                if (table.RowRule is not null)
                {
                    rules.MoveTo(left, y);
                    rules.LineTo(tableRight, y);
                }
            }

            // Footer band.
            if (drawFooter && footer > 0)
            {
                Band(y, footer, table.FooterFill);
                var style = Merge(table.FooterStyle, null);
                for (var i = 0; i < columns.Count; i++)
                    if (columns[i].Footer is { } text)
                        Cell(Safe(table, text), style, columns[i].Align, boundaries[i], boundaries[i + 1], y, footer);
                y += footer;
            }

            // Row rules are stroked only when the rule has a width.
            if (table.RowRule is { Width: > 0 } rule)
                page.Ops.Add(new StrokeOp(rules, theme.Color(rule.Color, SKColors.Black), rule.Width, rule.Dash?.ToArray()));
            if (table.ColumnRule is { Width: > 0 } columnRule && columns.Count > 1)
            {
                var vertical = page.Own(new SKPath());
                for (var i = 1; i < columns.Count; i++)
                {
                    // Each vertical rule runs from the table top and gives way over every recorded
                    // span whose Span value is below its boundary index and whose End is not,
                    // taking the spans from top to bottom.
                    var from = top;
                    // The rule breaks where a cell or band reaches across it.
                    foreach (var range in spans.Where(s => i > s.Span && i <= s.End).OrderBy(s => s.Top))
                    {
                        if (range.Top > from)
                        {
                            vertical.MoveTo(boundaries[i], from);
                            vertical.LineTo(boundaries[i], range.Top);
                        }
                        from = Math.Max(from, range.Bottom);
                    }
                    if (y > from)
                    {
                        vertical.MoveTo(boundaries[i], from);
                        vertical.LineTo(boundaries[i], y);
                    }
                }
                page.Ops.Add(new StrokeOp(vertical, theme.Color(columnRule.Color, SKColors.Black), columnRule.Width, columnRule.Dash?.ToArray()));
            }
            // The border frames only what was drawn, from the top down to the final y.
            if (table.Border is { Width: > 0 } border && y > top)
                page.Ops.Add(new StrokeOp(page.Own(Geometry.RoundRect(new SKRect(left, top, tableRight, y), 0)), theme.Color(border.Color, SKColors.Black), border.Width, border.Dash?.ToArray()));

            if (shortened)
                Warn(table, "Some cell text is too long for its column and was shortened.");
            // The returned bottom includes the headings, the rows and any footer drawn.
            return y;

            // A heading over several lines, wrapped across the table's line budget and shrunk to fit;
            // a one-line heading is drawn as a cell.
            void Heading(string text, TextStyle style, HorizontalAlign align, float cellLeft, float cellRight, float cellTop, float height)
            {
                // Tables with at most one heading line draw their headings as ordinary cells.
                if (table.HeaderLines <= 1)
                {
                    Cell(text, style, align, cellLeft, cellRight, cellTop, height);
                    return;
                }
                if (style.Uppercase == true)
                    text = text.ToUpper(evaluator.Context.Formatter.Culture);
                if (text.Length == 0)
                    return;
                var rect = SKRect.Create(cellLeft + padding, cellTop, Math.Max(1, cellRight - cellLeft - 2 * padding), height);
                var spec = Spec(style, wrap: true, maxLines: table.HeaderLines) with { Align = align, VerticalAlign = VerticalAlign.Middle };
                // The heading wraps over up to HeaderLines lines and shrinks down to 55 percent of
                // its size, but not below 3 pt.
                var laidOut = engine._text.LayoutToFit(text, spec, rect.Size, Math.Max(3f, spec.Size * 0.55f));
                shortened |= laidOut.Truncated;
                engine._text.Emit(page, laidOut, rect);
            }

            void Cell(string text, TextStyle style, HorizontalAlign align, float cellLeft, float cellRight, float cellTop, float height)
            {
                if (style.Uppercase == true)
                    text = text.ToUpper(evaluator.Context.Formatter.Culture);
                if (text.Length == 0)
                    return;
                // Padding comes off both sides, leaving at least 1 pt for the text.
                var rect = SKRect.Create(cellLeft + padding, cellTop, Math.Max(1, cellRight - cellLeft - 2 * padding), height);
                var spec = Spec(style, wrap: false, maxLines: 1) with { Align = align, VerticalAlign = VerticalAlign.Middle };
                var laidOut = engine._text.LayoutToFit(text, spec, rect.Size, Math.Max(3f, spec.Size * 0.55f));
                // A line that still does not fit is cut and marked, rather than crossing the next column.
                if (laidOut.Width > rect.Width + 0.5f)
                    laidOut = engine._text.LayoutToFit(Clip(text, spec, rect.Width), spec, rect.Size, Math.Max(3f, spec.Size * 0.55f));
                shortened |= laidOut.Truncated || laidOut.Width > rect.Width + 0.5f;
                engine._text.Emit(page, laidOut, rect);
            }

            // The longest stretch of the text that fits the width, with an ellipsis where it was cut.
            string Clip(string text, TextSpec spec, float clipWidth)
            {
                // Binary search for the longest prefix whose trimmed text, plus an ellipsis, fits
                // the width; mid rounds up so each pass narrows the range.
                var lo = 0;
                var hi = text.Length;
                while (lo < hi)
                {
                    var mid = (lo + hi + 1) / 2;
                    var candidate = text[..mid].TrimEnd() + "…";
                    if (engine._text.Layout(candidate, spec, clipWidth).Width <= clipWidth)
                        lo = mid;
                    else
                        hi = mid - 1;
                }
                // When no prefix fits, only the ellipsis is returned.
                return lo == 0 ? "…" : text[..lo].TrimEnd() + "…";
            }

            // A cell's lines, centred in the cell and shrunk together until they all fit. The
            // highlight's font is laid over each line's own style.
            void CellLines(
                IReadOnlyList<(string Text, TextStyle Style)> lines,
                TextStyle baseStyle,
                TextStyle? over,
                HorizontalAlign align,
                float cellLeft,
                float cellRight,
                float cellTop,
                float height)
            {
                var laid = new List<(TextBlock Block, float SlotHeight)>(lines.Count);
                var lineWidth = Math.Max(1, cellRight - cellLeft - 2 * padding);
                foreach (var (source, kind) in lines)
                {
                    // The line's own style is laid over the cell font, and the highlight font over
                    // both.
                    var style = Layer(Layer(baseStyle, kind), over);
                    var text = style.Uppercase == true ? source.ToUpper(evaluator.Context.Formatter.Culture) : source;
                    // Blank lines take no slot.
                    if (string.IsNullOrWhiteSpace(text))
                        continue;
                    var spec = Spec(style, false, 1) with { Align = align, VerticalAlign = VerticalAlign.Top };
                    // Each line gets a slot a little taller than its line height.
                    var slot = spec.Size * Math.Max(1f, style.LineHeight ?? 1.15f) * 1.2f;
                    var block = engine._text.LayoutToFit(text, spec, new SKSize(lineWidth, slot), Math.Max(3f, spec.Size * 0.55f));
                    shortened |= block.Truncated || block.Width > lineWidth + 0.5f;
                    laid.Add((block, slot));
                }
                if (laid.Count == 0)
                    return;

                var needed = laid.Sum(l => l.SlotHeight);
                // Slots taller than the cell shrink together: three 12.42 pt slots in a 30 pt cell
                // scale by about 0.81. Slots that fit keep their size and are centred vertically.
                var scale = needed > height ? height / needed : 1f;
                var lineTop = cellTop + (height - needed * scale) / 2;
                foreach (var (block, slot) in laid)
                {
                    engine._text.Emit(page, block, SKRect.Create(cellLeft + padding, lineTop, lineWidth, slot * scale));
                    lineTop += slot * scale;
                }
            }
        }

        /// <summary>
        /// Renders a heading or footer, turning a failed expression into empty text with a warning
        /// under the table's name.
        /// </summary>
        string Safe(TableElement table, Func<string> render)
        {
            try
            {
                return render();
            }
            catch (ExpressionException ex)
            {
                Warn(table, ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Null when the emphasis rule names no style.
        /// </summary>
        TextStyle? Emphasis(TableEmphasis e)
            => e.Style is null ? null : Merge(e.Style, null);

        /// <summary>
        /// A shadow without a colour falls back to black at alpha 64 of 255; its offsets and blur
        /// are given in millimetres.
        /// </summary>
        ShadowOp ToShadow(SKPath path, Shadow shadow)
            => new(path, theme.Color(shadow.Color, new SKColor(0, 0, 0, 64)),
                Units.MmToPt(shadow.OffsetX), Units.MmToPt(shadow.OffsetY), Units.MmToPt(shadow.Blur));
    }
}
