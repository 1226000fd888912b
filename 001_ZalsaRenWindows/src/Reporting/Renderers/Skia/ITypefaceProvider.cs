/*
 * Maps each glyph run to the SkiaSharp typeface the renderer draws it with.
 */
using SkiaSharp;
using ZalsaRen.Windows.Reporting.Core.Layout;

namespace ZalsaRen.Windows.Reporting.Renderers.Skia;

/// <summary>
/// Resolves the typeface a glyph run is drawn with.
/// </summary>
public interface ITypefaceProvider
{
    SKTypeface GetTypeface(GlyphRunOp run);
}
