/*
 * Models how a shape is filled: with one solid colour, or with a linear or radial gradient built
 * from colour and stop-position arrays.
 */
using SkiaSharp;

namespace ZalsaRen.Windows.Reporting.Core.Layout;

public abstract record PaintSpec;

public sealed record SolidPaint(SKColor Color) : PaintSpec;

public sealed record LinearGradientPaint(SKPoint Start, SKPoint End, SKColor[] Colors, float[] Positions) : PaintSpec;

public sealed record RadialGradientPaint(SKPoint Center, float Radius, SKColor[] Colors, float[] Positions) : PaintSpec;
