/*
 * Works out where a page of content lands on a sheet without printing it, following the same fit
 * rule the printer applies. PrintSheet.From turns a media size, an orientation and an optional
 * printable area into a sheet. PagePlacement.For scales the content down, never up, to fit that
 * area and centres it there. A null sheet stands for an unknown media size; the content is then
 * placed unscaled at the origin, and the sheet is taken as the content's own size.
 */
namespace ZalsaRen.Windows.Reporting.Printing;

/// <summary>A sheet's size and the printable area on it.</summary>
internal readonly record struct PrintSheet(
    double Width,
    double Height,
    double AreaX,
    double AreaY,
    double AreaWidth,
    double AreaHeight)
{
    /// <summary>A sheet printable edge to edge.</summary>
    public static PrintSheet WholeFace(double width, double height) =>
        new(width, height, 0, 0, width, height);

    /// <summary>The sheet for this orientation, or <c>null</c> when the media size is unknown.</summary>
    public static PrintSheet? From(
        double? mediaWidth, double? mediaHeight, bool landscape,
        (double X, double Y, double Width, double Height)? area)
    {
        // Both media dimensions must be present and positive; otherwise the size is unknown.
        if (!(mediaWidth is { } a && mediaHeight is { } b && a > 0 && b > 0))
            return null;

        // Landscape swaps the media's portrait width and height.
        var width = landscape ? b : a;
        var height = landscape ? a : b;

        // With no usable area, the whole face counts as printable.
        if (area is not { Width: > 0, Height: > 0 })
            return WholeFace(width, height);

        // An area that does not fit the sheet this way round (with a unit of tolerance) belongs
        // to the transposed sheet.
        var (areaX, areaY, areaWidth, areaHeight) = area.Value;
        // Media 850 × 1100 in landscape gives a 1100 × 850 sheet. An 800 × 1050 area is taller
        // than 851, so the sheet goes back to 850 × 1100.
        if (areaWidth > width + 1 || areaHeight > height + 1)
            (width, height) = (height, width);

        return new PrintSheet(width, height, areaX, areaY, areaWidth, areaHeight);
    }
}

/// <summary>How the printer will take a page of this content: scaled to the area, centred on it.</summary>
internal readonly record struct PagePlacement(
    double SheetWidth,
    double SheetHeight,
    double Scale,
    double X,
    double Y,
    bool Rotated)
{
    /// <summary>How wide the content is <em>drawn</em> – not the page it was laid out on.</summary>
    public double DrawnWidth { get; init; }

    /// <summary>How tall the content is <em>drawn</em> – see <see cref="DrawnWidth"/>.</summary>
    public double DrawnHeight { get; init; }

    /// <summary><c>true</c> when the content was scaled down to fit the printable area; a scale
    /// a hair under one does not count.</summary>
    public bool WasShrunk => Scale < 0.9999;

    /// <summary><c>scale = min(1, area_w/w, area_h/h)</c> – never enlarged, only ever made smaller,
    /// and centred on the area.</summary>
    public static PagePlacement For(
        double contentWidth, double contentHeight, PrintSheet? sheet, bool rotate)
    {
        // Rotated content swaps its sides before it is fitted.
        var w = rotate ? contentHeight : contentWidth;
        var h = rotate ? contentWidth : contentHeight;

        if (sheet is not { } s)
            return new PagePlacement(w, h, 1, 0, 0, rotate)
            {
                DrawnWidth = w,
                DrawnHeight = h,
            };

        // A content with no length asks no questions (and would otherwise divide by zero below).
        var scale = 1.0;
        // Content 1000 × 500 on an 800 × 1050 area gives min(1, 0.8, 2.1) = 0.8. It is drawn at
        // 800 × 400, with X = AreaX and Y = AreaY + 325.
        if (w > 0 && h > 0)
            scale = Math.Min(1, Math.Min(s.AreaWidth / w, s.AreaHeight / h));

        var drawnW = w * scale;
        var drawnH = h * scale;

        // Centred in the printable area, not the page.
        return new PagePlacement(
            s.Width, s.Height, scale,
            s.AreaX + (s.AreaWidth - drawnW) / 2,
            s.AreaY + (s.AreaHeight - drawnH) / 2,
            rotate)
        {
            DrawnWidth = drawnW,
            DrawnHeight = drawnH,
        };
    }
}
