/*
 * Raster export formats. Png is the unset, zero value.
 */
namespace ZalsaRen.Windows.Reporting.Renderers.Image;

/// <summary>
/// An image export format.
/// </summary>
public enum ImageFormat
{
    Png,
    Jpeg,
}
