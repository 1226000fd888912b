/*
 * Carries a pre-shaped text run: glyphs with their positions, UTF-8 text and cluster indices,
 * drawn from an origin.
 */
using SkiaSharp;
using ZalsaRen.Windows.Reporting.Core.Assets;

namespace ZalsaRen.Windows.Reporting.Core.Layout;

public sealed record GlyphRunOp(
    ReportFont Font,
    float Size,
    ushort[] Glyphs,
    SKPoint[] Positions,
    byte[] Utf8,
    uint[] Clusters,
    SKPoint Origin,
    SKColor Color) : RenderOp;
