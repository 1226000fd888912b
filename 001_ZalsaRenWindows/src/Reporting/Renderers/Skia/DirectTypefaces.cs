/*
 * Supplies the Skia backend with each glyph run's typeface by returning the one already attached
 * to the run's font, through a single shared instance.
 */
using ZalsaRen.Windows.Reporting.Core.Layout;
using SkiaSharp;

namespace ZalsaRen.Windows.Reporting.Renderers.Skia;

/// <summary>
/// The backend's typeface provider: glyphs are drawn in the typeface the layout already
/// paired the indices with. No re-shaping, no substitution.
/// </summary>
public sealed class DirectTypefaces : ITypefaceProvider
{
    public static readonly DirectTypefaces Instance = new();

    public SKTypeface GetTypeface(GlyphRunOp run) => run.Font.Typeface;
}
