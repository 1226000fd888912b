/*
 * Turns definition values into SkiaSharp drawing inputs: colour strings become SKColor, millimetre
 * fields become point rectangles, fills become solid, linear or radial paint specs sized to a
 * bounds rectangle, and shape data becomes paths. Every member is a static function of its
 * arguments and keeps no state. Each returned path is a new SKPath that the caller is responsible
 * for disposing.
 */
using ZalsaRen.Windows.Reporting.Core.Definitions;
using SkiaSharp;

namespace ZalsaRen.Windows.Reporting.Core.Layout;

/// <summary>
/// Pure geometry helpers shared by the layout and render stages: colours, fills, shape paths
/// and image placement.
/// </summary>
public static class Geometry
{
    /// <summary>
    /// Parses a hex colour (<c>#rgb</c>, <c>#rrggbb</c>, <c>#aarrggbb</c>) through SkiaSharp's
    /// reader. Blank values do not parse.
    /// </summary>
    public static bool TryParseColor(string? value, out SKColor color)
    {
        // The out value must be assigned even when the blank check short-circuits and TryParse
        // never runs, so every failure reports transparent.
        color = SKColors.Transparent;

        return !string.IsNullOrWhiteSpace(value) && SKColor.TryParse(value.Trim(), out color);
    }

    /// <summary>
    /// Returns <paramref name="fallback"/> when the value cannot be parsed.
    /// </summary>
    public static SKColor ParseColor(string? value, SKColor fallback) =>
        TryParseColor(value, out var color) ? color : fallback;

    /// <summary>A document-coordinate box in points, from millimetre-valued definition fields.</summary>
    public static SKRect Box(float xMm, float yMm, float wMm, float hMm) => SKRect.Create(
        Units.MmToPt(xMm),
        Units.MmToPt(yMm),
        Units.MmToPt(wMm),
        Units.MmToPt(hMm));

    /// <summary>The backdrop a fill paints with, or <c>null</c> when it paints nothing.</summary>
    /// <remarks>
    /// A gradient with at least two stops wins over the plain colour. Stops are sorted by
    /// offset and their positions clamped to [0, 1]. A radial gradient is centred on
    /// <paramref name="bounds"/> and reaches half its longer side; a linear one runs through the
    /// centre at its angle, its ends projected onto the farthest corners.
    /// </remarks>
    public static PaintSpec? ToPaint(Fill? fill, SKRect bounds, ReportTheme? theme = null)
    {
        if (fill == null)
            return null;

        theme ??= ReportTheme.Default;
        var gradient = fill.Gradient;

        if (gradient is { Stops: { Count: >= 2 } stops })
        {
            // Sorting happens before clamping, so stops with offsets below 0 or above 1 keep their
            // order and collapse onto the ends.
            var ordered = stops.OrderBy(stop => stop.Offset).ToList();
            // Each stop's colour is resolved through the theme, falling back to black when it does
            // not resolve.
            var colors = ordered.Select(stop => theme.Color(stop.Color, SKColors.Black)).ToArray();
            var positions = ordered.Select(stop => Math.Clamp(stop.Offset, 0f, 1f)).ToArray();

            if (gradient.Kind == GradientKind.Radial)
                return new RadialGradientPaint(new SKPoint(bounds.MidX, bounds.MidY), Math.Max(bounds.Width, bounds.Height) / 2, colors, positions);

            // The CSS direction vector; its ends reach the farthest corners.
            var radians = gradient.Angle * MathF.PI / 180f;
            // Example for bounds 100 × 50: at 0° the axis is (1, 0) and reach is 50, so the line
            // runs from the left edge to the right edge. At 90° reach is 25, running top to
            // bottom. At 45° reach is 0.707 × (50 + 25) ≈ 53, which is the distance to a corner
            // measured along the axis.
            var axis = new SKPoint(MathF.Cos(radians), MathF.Sin(radians));
            var reach = MathF.Abs(bounds.Width / 2 * axis.X) + MathF.Abs(bounds.Height / 2 * axis.Y);
            var center = new SKPoint(bounds.MidX, bounds.MidY);
            return new LinearGradientPaint(
                new SKPoint(center.X - (axis.X * reach), center.Y - (axis.Y * reach)),
                new SKPoint(center.X + (axis.X * reach), center.Y + (axis.Y * reach)),
                colors,
                positions);
        }

        // Without a usable gradient (none at all, or fewer than two stops) the plain colour is
        // used, and a colour that does not resolve falls back to transparent.
        var color = theme.Color(fill.Color, SKColors.Transparent);

        // A fully transparent colour returns null, so callers can skip drawing altogether.
        return color.Alpha > 0 ? new SolidPaint(color) : null;
    }

    /// <summary>A rectangle, rounded to <paramref name="radiusPt"/> (0 for square corners).</summary>
    public static SKPath RoundRect(SKRect rect, float radiusPt)
    {
        var path = new SKPath();

        // Zero and negative radii both give square corners.
        if (radiusPt > 0)
            path.AddRoundRect(new SKRoundRect(rect, radiusPt), SKPathDirection.Clockwise);
        else
            path.AddRect(rect, SKPathDirection.Clockwise);

        return path;
    }

    /// <summary>An ellipse inscribed in <paramref name="rect"/>.</summary>
    public static SKPath Ellipse(SKRect rect)
    {
        var path = new SKPath();
        path.AddOval(rect, SKPathDirection.Clockwise);

        return path;
    }

    /// <summary>
    /// A freeform path in the editor's design space (a 0..100 square scaled to <paramref name="rect"/>),
    /// or <c>null</c> when the data does not parse as an SVG path.
    /// </summary>
    public static SKPath? DesignSpacePath(string? pathData, SKRect rect)
    {
        if (string.IsNullOrWhiteSpace(pathData))
            return null;

        var path = SKPath.ParseSvgPathData(pathData);

        if (path == null)
            return null;

        // Scale, then translate. With rect 200 × 80 at (10, 20), the design point (50, 50) maps to
        // (10 + 100, 20 + 40) = (110, 60).
        path.Transform(SKMatrix.CreateScaleTranslation(rect.Width / 100f, rect.Height / 100f, rect.Left, rect.Top));

        return path;
    }

    /// <summary>
    /// The drawn rectangle for an image at <paramref name="box"/>. For <see cref="ImageFit.Cover"/>
    /// the image is cropped to the box's shape and fills it;
    /// for <see cref="ImageFit.Contain"/> it is scaled to fit inside, leaving transparent margins.
    /// </summary>
    public static (SKRect SourceCrop, SKRect Destination) FitImage(int imageWidth, int imageHeight, SKRect box, ImageFit fit)
    {
        var whole = SKRect.Create(0, 0, imageWidth, imageHeight);

        switch (fit)
        {
            case ImageFit.Stretch:
                // Stretch draws the whole image into the whole box and ignores its aspect ratio.
                return (whole, box);

            case ImageFit.Contain:
            {
                // Example: a 400 × 200 image in a 100 × 100 box scales by min(0.25, 0.5) = 0.25 to
                // 100 × 50. It is centred, leaving 25 empty above and below.
                var scale = Math.Min(box.Width / imageWidth, box.Height / imageHeight);
                var w = imageWidth * scale;
                var h = imageHeight * scale;

                return (whole, SKRect.Create(
                    box.Left + ((box.Width - w) / 2),
                    box.Top + ((box.Height - h) / 2),
                    w,
                    h));
            }

            // Any fit other than Stretch or Contain is treated as Cover.
            default:
            {
                // Cover: the largest centred window with the box's shape, in image pixels.
                var scale = Math.Max(box.Width / imageWidth, box.Height / imageHeight);
                // The same 400 × 200 image in a 100 × 100 box scales by max(0.25, 0.5) = 0.5, so
                // the source window is 200 × 200 pixels starting at x = 100, y = 0.
                var w = box.Width / scale;
                var h = box.Height / scale;

                return (SKRect.Create((imageWidth - w) / 2, (imageHeight - h) / 2, w, h), box);
            }
        }
    }
}
