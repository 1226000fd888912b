/*
 * A fit hint for asset images. Unlike the definitions' ImageFit, it offers no Stretch.
 */
namespace ZalsaRen.Windows.Reporting.Core.Assets;

/// <summary>
/// How an image sits in its box. Cover fills the box and crops the overflow
/// (a photograph in a portrait frame); Contain fits inside the box and may
/// leave a gap (a logo, any aspect ratio).
/// </summary>
public enum ImageFitHint
{
    Cover,
    Contain,
}
