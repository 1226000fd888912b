/*
 * Immutable paper size with an optional width and height in millimetres, used to test whether a
 * report page fits upright or turned.
 */
namespace ZalsaRen.Windows.Reporting.Printing;

/// <summary>One paper size a printer offers, measured in millimetres where known.</summary>
public sealed record PaperSize(string Name, string Display, double? WidthMm, double? HeightMm)
{
    // A millimetre of slack for rounding.
    private const double ToleranceMm = 1d;

    /// <summary>Whether a page fits this paper, either upright or turned.</summary>
    public bool Fits(double pageWidthMm, double pageHeightMm) =>
        FitsUpright(pageWidthMm, pageHeightMm) || FitsUpright(pageHeightMm, pageWidthMm);

    /// <summary>
    /// False whenever either dimension is unknown. Example on A4 (210 × 297): a 210.5 × 297 page
    /// fits, since 210.5 ≤ 211. A 297 × 210 page does not fit upright but fits turned, so
    /// NeedsTurning is true.
    /// </summary>
    public bool FitsUpright(double pageWidthMm, double pageHeightMm) =>
        WidthMm is { } width && HeightMm is { } height
        && pageWidthMm <= width + ToleranceMm
        && pageHeightMm <= height + ToleranceMm;

    /// <summary>Whether a page fits this paper only when turned.</summary>
    public bool NeedsTurning(double pageWidthMm, double pageHeightMm) =>
        !FitsUpright(pageWidthMm, pageHeightMm) && FitsUpright(pageHeightMm, pageWidthMm);

    public override string ToString() => Display;
}
