/*
 * Places finished pages several to a printer sheet. SheetLayout describes the grid in millimetres
 * and offers fixed presets, which For picks by trim size. Imposition.NUp computes the grid once
 * from the first page and emits one sheet for every PerSheet pages. Each page's recorded ops are
 * replayed on the sheet inside their own clip and translation, and crop marks or dashed cut lines
 * are stroked on top afterwards. Sheets can take ownership of the pages they replay, so both are
 * freed together.
 */
using SkiaSharp;

namespace ZalsaRen.Windows.Reporting.Core.Layout;

/// <summary>
/// A sheet's grid: columns across, rows down, with <see cref="Gutter"/> between every pair of
/// neighbours. Sizes are in millimetres.
/// </summary>
public sealed record SheetLayout
{
    /// <summary>Trimmed width of a slip.</summary>
    public const float SlipWidthMm = 180;

    /// <summary>Trimmed height of a slip.</summary>
    public const float SlipHeightMm = 62;

    /// <summary>Trimmed width of a receipt.</summary>
    public const float ReceiptWidthMm = 210;

    /// <summary>Trimmed height of a receipt.</summary>
    public const float ReceiptHeightMm = 148;

    /// <summary>
    /// A portrait A4 sheet of 2 × 5 cells with a 4 mm gutter and 3 mm crop marks.
    /// </summary>
    public SheetLayout()
    {
        // The presets below are object initializers on top of this constructor. Any preset that
        // sets no size is therefore portrait A4, and it keeps crop marks on unless it turns them
        // off.
        SheetWidth = 210;
        SheetHeight = 297;
        Columns = 2;
        Rows = 5;
        Gutter = 4;
        CropMarks = true;
        CropMarkLength = 3;
    }

    public float SheetWidth { get; init; }

    public float SheetHeight { get; init; }

    public int Columns { get; init; }

    public int Rows { get; init; }

    /// <summary>The gap between neighbouring cells.</summary>
    public float Gutter { get; init; }

    /// <summary>How far past every trim a page's bleed may reach, or <c>null</c> for no limit
    /// beyond half the gutter.</summary>
    public float? BleedReach { get; init; }

    public bool CropMarks { get; init; }

    public float CropMarkLength { get; init; }

    /// <summary>
    /// Example fit: 85 × 55 mm trims make a grid of 2 × 85 + 4 = 174 mm by 5 × 55 + 4 × 4 = 291 mm,
    /// which lies inside the 210 × 297 sheet.
    /// </summary>
    public static readonly SheetLayout LandscapeCardsOnA4 = new()
    {
        Columns = 2,
        Rows = 5,
        Gutter = 4,
        BleedReach = 1,
        CropMarkLength = 3,
    };

    public static readonly SheetLayout LandscapeCardsOnA4Landscape = new()
    {
        SheetWidth = 297,
        SheetHeight = 210,
        Columns = 3,
        Rows = 3,
        Gutter = 6,
        BleedReach = 1,
        CropMarkLength = 4,
    };

    public static readonly SheetLayout PortraitCardsOnA4 = new()
    {
        Columns = 3,
        Rows = 3,
        Gutter = 6,
        BleedReach = 1,
        CropMarkLength = 4,
    };

    public static readonly SheetLayout PortraitCardsOnA4Landscape = new()
    {
        SheetWidth = 297,
        SheetHeight = 210,
        Columns = 5,
        Rows = 2,
        Gutter = 4,
        BleedReach = 1,
        CropMarkLength = 3,
    };

    /// <summary>
    /// Four slips down a portrait A4 sheet.
    /// </summary>
    public static readonly SheetLayout SlipsOnA4 = new()
    {
        Columns = 1,
        Rows = 4,
        Gutter = 6,
        BleedReach = 1,
        CropMarkLength = 4,
        Items = SheetItems.Slips,
    };

    public static readonly SheetLayout SlipsOnA4Landscape = new()
    {
        SheetWidth = 297,
        SheetHeight = 210,
        Columns = 1,
        Rows = 3,
        Gutter = 4,
        BleedReach = 1,
        CropMarkLength = 3,
        Items = SheetItems.Slips,
    };

    /// <summary>
    /// Two receipts down a portrait A4 sheet, without bleed or crop marks, with a cut line
    /// between them.
    /// </summary>
    public static readonly SheetLayout ReceiptsOnA4 = new()
    {
        Columns = 1,
        Rows = 2,
        Gutter = 0,
        BleedReach = 0,
        CropMarks = false,
        CutLine = true,
        Items = SheetItems.Receipts,
    };

    /// <summary>Two portrait receipts side by side on a landscape A4 sheet, with a cut line
    /// between them.</summary>
    public static readonly SheetLayout ReceiptsOnA4Landscape = new()
    {
        SheetWidth = 297,
        SheetHeight = 210,
        Columns = 2,
        Rows = 1,
        Gutter = 0,
        BleedReach = 0,
        CropMarks = false,
        CutLine = true,
        Items = SheetItems.Receipts,
    };

    /// <summary>The layout that fits a page's trimmed area, or <c>null</c> when none does:
    /// receipts and slips by their size, anything up to 110 mm as cards when a card grid holds it.</summary>
    public static SheetLayout? For(float trimWidthMm, float trimHeightMm, SheetOrientation orientation = SheetOrientation.Portrait)
    {
        // Receipts pick their sheet by their own shape and ignore orientation, with under 1 mm
        // tolerance per side. Trims of 210 × 148 stack two down portrait A4, using 296 of 297 mm.
        // Trims of 148 × 210 sit two across landscape A4, also using 296 of 297 mm.
        if (Math.Abs(trimWidthMm - ReceiptWidthMm) < 1f && Math.Abs(trimHeightMm - ReceiptHeightMm) < 1f)
            return ReceiptsOnA4;

        if (Math.Abs(trimWidthMm - ReceiptHeightMm) < 1f && Math.Abs(trimHeightMm - ReceiptWidthMm) < 1f)
            return ReceiptsOnA4Landscape;

        // Slips match only in their 180 × 62 shape. A rotated slip falls through to the card test
        // and, being longer than 110 mm, gets null.
        if (Math.Abs(trimWidthMm - SlipWidthMm) < 1f && Math.Abs(trimHeightMm - SlipHeightMm) < 1f)
            return orientation == SheetOrientation.Portrait ? SlipsOnA4 : SlipsOnA4Landscape;

        if (Math.Max(trimWidthMm, trimHeightMm) > 110)
            return null;

        var cards = ForCards(trimWidthMm, trimHeightMm, orientation);
        return cards is not null && cards.Fits(trimWidthMm, trimHeightMm) ? cards : null;
    }

    private bool Fits(float trimWidthMm, float trimHeightMm) =>
        (Columns * trimWidthMm) + ((Columns - 1) * Gutter) <= SheetWidth
        && (Rows * trimHeightMm) + ((Rows - 1) * Gutter) <= SheetHeight;

    public static SheetLayout? ForCards(float trimWidthMm, float trimHeightMm, SheetOrientation orientation = SheetOrientation.Portrait)
    {
        // Taller-than-wide trims are portrait cards; square and wider trims use the landscape-card
        // grids.
        if (trimWidthMm < trimHeightMm)
            return orientation == SheetOrientation.Portrait ? PortraitCardsOnA4 : PortraitCardsOnA4Landscape;

        return orientation switch
        {
            SheetOrientation.Portrait => LandscapeCardsOnA4,
            SheetOrientation.Landscape => LandscapeCardsOnA4Landscape,
            _ => PortraitCardsOnA4Landscape,
        };
    }

    public int PerSheet => Columns * Rows;

    /// <summary>Whether the sheet is wider than it is tall.</summary>
    public bool IsLandscape => SheetWidth > SheetHeight;

    /// <summary>The page kinds this grid is for.</summary>
    public SheetItems Items { get; init; }

    /// <summary>Whether a full-length cut line is drawn between every neighbouring pair of
    /// cells.</summary>
    public bool CutLine { get; init; }
}

/// <summary>
/// Sheet imposition: lays finished <see cref="RenderPage"/>s out several to a printer sheet,
/// with crop marks or cut lines.
/// </summary>
public static class Imposition
{
    /// <summary>
    /// Extra space between a gutter crop mark and the farthest a neighbouring cell's bleed may be
    /// drawn, so marks never touch printed bleed.
    /// </summary>
    private const float GuideClearanceMm = 0.4f;

    /// <summary>
    /// Imposes the pages N-up per <paramref name="layout"/>, the grid centred on each sheet.
    /// All pages are taken to have the size of the first one, and each page's bleed is clipped
    /// to half the gutter and to the layout's <see cref="SheetLayout.BleedReach"/>.
    /// <para>
    /// <paramref name="mirrorColumns"/> fills the columns right to left, as for the backs of a
    /// double-sided sheet.
    /// </para>
    /// <para>
    /// <paramref name="adoptPages"/> makes every sheet take ownership of the pages drawn on it,
    /// so they are disposed with the sheet; a caller that still holds its pages passes
    /// <c>false</c>.
    /// </para>
    /// </summary>
    public static List<RenderPage> NUp(IReadOnlyList<RenderPage> pages, SheetLayout layout, bool mirrorColumns = false, bool adoptPages = true)
    {
        // This check comes first so that PerSheet is at least 1 and the page loop always advances.
        if (layout.Columns < 1 || layout.Rows < 1)
            throw new ArgumentException("A sheet needs at least one row and one column.");

        var sheets = new List<RenderPage>();

        // No pages yields no sheets, and pages[0] below is only read when a page exists.
        if (pages.Count == 0)
            return sheets;

        var sheetWidth = Units.MmToPt(layout.SheetWidth);
        var sheetHeight = Units.MmToPt(layout.SheetHeight);
        var gapPt = Units.MmToPt(layout.Gutter);
        var first = pages[0];
        // Trim size comes from the first page alone; later pages are placed in cells of this size
        // whatever their own size.
        var trimWidth = first.Width - (2 * first.Bleed);
        var trimHeight = first.Height - (2 * first.Bleed);
        var gridWidth = (layout.Columns * trimWidth) + ((layout.Columns - 1) * gapPt);
        var gridHeight = (layout.Rows * trimHeight) + ((layout.Rows - 1) * gapPt);

        // The fit test counts trims and gutters only, not the bleed or crop marks outside the
        // grid.
        if (gridWidth > sheetWidth || gridHeight > sheetHeight)
        {
            throw new ArgumentException(
                $"{layout.Columns} × {layout.Rows} pages of {Units.PtToMm(trimWidth):0.#} × {Units.PtToMm(trimHeight):0.#} mm do not fit on a {layout.SheetWidth} × {layout.SheetHeight} mm sheet.");
        }

        // Example with SlipsOnA4: the grid is 180 mm wide and 4 × 62 + 3 × 6 = 266 mm tall. On a
        // 210 × 297 sheet it therefore starts 15 mm from the left and 15.5 mm from the top.
        var originX = (sheetWidth - gridWidth) / 2;
        var originY = (sheetHeight - gridHeight) / 2;
        // Bleed may spread at most halfway into the gutter, so neighbours never overlap, and no
        // further than BleedReach. With a 6 mm gutter, 3 mm bleed and BleedReach of 1 mm, the clip
        // is 1 mm.
        var clipBleed = Math.Min(first.Bleed, gapPt / 2);

        if (layout.BleedReach is { } overshoot)
            clipBleed = Math.Min(clipBleed, Units.MmToPt(overshoot));

        // Each sheet takes the next PerSheet pages. With 10 pages on a 4-up layout the sheets hold
        // 4, 4 and 2, and the last leaves its remaining cells empty.
        for (var start = 0; start < pages.Count; start += layout.PerSheet)
        {
            var sheet = new RenderPage(sheetWidth, sheetHeight, 0, "sheet");
            var placed = Math.Min(layout.PerSheet, pages.Count - start);

            for (var i = 0; i < placed; i++)
            {
                // The replayed ops use resources owned by this page. When adoptPages is false, the
                // caller must keep its pages undisposed for as long as the sheets are drawn.
                var card = pages[start + i];
                // Cells fill row by row, left to right. Mirroring reverses only the column, so
                // with 3 columns page 0 lands in column 2 and page 3 starts the second row at
                // column 2.
                var col = i % layout.Columns;
                var row = i / layout.Columns;

                if (mirrorColumns)
                    col = layout.Columns - 1 - col;

                var cellX = originX + (col * (trimWidth + gapPt));
                var cellY = originY + (row * (trimHeight + gapPt));
                // A page with less bleed than the layout allows is clipped at its own bleed.
                var clip = Math.Min(clipBleed, card.Bleed);

                // Keep the sheet's state around each page.
                sheet.Ops.Add(SaveOp.Instance);

                // Constrain this page's overshoot to its own cell plus the allowed bleed.
                sheet.Ops.Add(new ClipOp(sheet.Own(Geometry.RoundRect(new SKRect(cellX - clip, cellY - clip, cellX + trimWidth + clip, cellY + trimHeight + clip), 0))));

                // Pages built at their own origin are moved into the cell, trim on trim.
                sheet.Ops.Add(new TransformOp(SKMatrix.CreateTranslation(cellX - card.Bleed, cellY - card.Bleed)));

                // The page's own drawing, then the sheet's state back.
                sheet.Ops.AddRange(card.Ops);
                // Without the restore, this cell's clip and translation would carry into the next
                // page and into the guides drawn after the loop.
                sheet.Ops.Add(RestoreOp.Instance);

                // The sheet takes the page over, so it is disposed with the sheet.
                if (adoptPages)
                    sheet.Adopt(card);
            }

            // Guides are added after the pages, in unclipped sheet coordinates, and mark every
            // cell of the full grid even on a partly filled sheet. The clipped bleed sets how far
            // they stay from each trim.
            if (layout.CropMarks)
                AddCutGuides(sheet, originX, originY, trimWidth, trimHeight, gapPt, clipBleed, layout);

            // Cut lines, unlike crop marks, only separate rows and columns that hold a page.
            if (layout.CutLine)
                AddCutLines(sheet, originX, originY, trimWidth, trimHeight, gapPt, layout, placed);

            sheets.Add(sheet);
        }

        return sheets;
    }

    /// <summary>
    /// A dashed grey line across the whole sheet through the middle of every gap between the
    /// rows and columns that hold a page.
    /// </summary>
    private static void AddCutLines(RenderPage sheet, float ox, float oy, float trimW, float trimH, float gap, SheetLayout layout, int placed)
    {
        var lines = sheet.Own(new SKPath());
        // Rows in use, rounded up: 5 pages in 2 columns fill 3 rows.
        var rows = (placed + layout.Columns - 1) / layout.Columns;

        for (var row = 1; row < rows; row++)
        {
            // The line sits mid-gutter. With a zero gutter, as in the receipt presets, it lies
            // exactly on the shared trim edge.
            var y = oy + (row * (trimH + gap)) - (gap / 2);
            lines.MoveTo(0, y);
            lines.LineTo(sheet.Width, y);
        }

        // A single page on a two-across sheet gives one column and one row, so no lines are added.
        var across = Math.Min(layout.Columns, placed);

        for (var col = 1; col < across; col++)
        {
            var x = ox + (col * (trimW + gap)) - (gap / 2);
            lines.MoveTo(x, 0);
            lines.LineTo(x, sheet.Height);
        }

        // An empty path adds no stroke op, but the path is still owned and disposed by the sheet.
        if (!lines.IsEmpty)
            sheet.Ops.Add(new StrokeOp(lines, new SKColor(128, 128, 128), 0.5f, new[] { 4f, 3f }));
    }

    /// <summary>
    /// Solid thin black crop marks on every trim edge: outside the grid, and in the gutters
    /// between cells where there is room, kept clear of each cell's bleed.
    /// </summary>
    private static void AddCutGuides(RenderPage sheet, float ox, float oy, float trimW, float trimH, float gap, float reach, SheetLayout layout)
    {
        var guides = sheet.Own(new SKPath());

        // Marks in a gutter stop short of each neighbouring trim by the bleed reach plus a
        // clearance.
        var clearance = Units.MmToPt(GuideClearanceMm);

        float innerFrom(float edgeBefore) => edgeBefore + reach + clearance;
        float innerTo(float edgeAfter) => edgeAfter - reach - clearance;

        // Outer marks begin this far beyond the grid edge, past the clipped bleed plus the
        // clearance, and extend CropMarkLength further out.
        var start = reach + clearance;
        var length = Units.MmToPt(layout.CropMarkLength);
        var gridW = (layout.Columns * trimW) + ((layout.Columns - 1) * gap);
        var gridH = (layout.Rows * trimH) + ((layout.Rows - 1) * gap);

        for (var col = 0; col < layout.Columns; col++)
        {
            // These are the left and right trim edges of the column. Neighbouring columns each
            // mark their own edge, so a gutter gets two marks.
            foreach (var x in new[] { ox + (col * (trimW + gap)), ox + (col * (trimW + gap)) + trimW })
            {
                guides.MoveTo(x, oy - start);
                guides.LineTo(x, oy - start - length);
                guides.MoveTo(x, oy + gridH + start);
                guides.LineTo(x, oy + gridH + start + length);

                // the same edge again in every gap between two rows
                for (var row = 0; row < layout.Rows - 1; row++)
                {
                    // The mark runs from just below the upper cell's bleed to just above the lower
                    // cell's. With a 6 mm gutter, 1 mm reach and 0.4 mm clearance, that is 6 − 2.8
                    // = 3.2 mm.
                    var from = innerFrom(oy + (row * (trimH + gap)) + trimH);
                    var to = innerTo(oy + ((row + 1) * (trimH + gap)));

                    // Gutters too narrow for a visible mark (0.5 pt or less) get none. The default
                    // 4 mm gutter with a 2 mm reach leaves 4 − 4.8 < 0.
                    if (to - from > 0.5f)
                    {
                        guides.MoveTo(x, from);
                        guides.LineTo(x, to);
                    }
                }
            }
        }

        for (var row = 0; row < layout.Rows; row++)
        {
            // Rows mirror the columns: the top and bottom trim of each row are marked left and
            // right of the grid and in every column gutter.
            foreach (var y in new[] { oy + (row * (trimH + gap)), oy + (row * (trimH + gap)) + trimH })
            {
                guides.MoveTo(ox - start, y);
                guides.LineTo(ox - start - length, y);
                guides.MoveTo(ox + gridW + start, y);
                guides.LineTo(ox + gridW + start + length, y);

                for (var col = 0; col < layout.Columns - 1; col++)
                {
                    var from = innerFrom(ox + (col * (trimW + gap)) + trimW);
                    var to = innerTo(ox + ((col + 1) * (trimW + gap)));

                    if (to - from > 0.5f)
                    {
                        guides.MoveTo(from, y);
                        guides.LineTo(to, y);
                    }
                }
            }
        }

        // Hairline black, solid (no dash intervals), added as one op after all pages.
        sheet.Ops.Add(new StrokeOp(guides, SKColors.Black, 0.25f, null));
    }
}
