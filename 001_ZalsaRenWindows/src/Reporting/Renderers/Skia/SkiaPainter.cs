/*
 * Draws a laid-out page onto an SKCanvas by walking its operations in order, the Skia twin of
 * WpfPagePainter: saves, restores, transforms and clips go straight to the canvas, an opacity
 * layer is a layer whose paint carries the opacity, and fills, strokes, shadows, images, pictures
 * and glyph runs are drawn with paints built from the op. Glyph runs keep their UTF-8 text and
 * clusters, so a PDF canvas can map the glyphs back to text. Whatever the ops leave open is
 * restored at the end, so the caller's canvas state is untouched.
 */
using ZalsaRen.Windows.Reporting.Core.Layout;
using SkiaSharp;

namespace ZalsaRen.Windows.Reporting.Renderers.Skia;

/// <summary>Replays a <see cref="RenderPage"/> onto a Skia canvas: raster images, PDF and print.</summary>
public static class SkiaPainter
{
    private static readonly SKSamplingOptions Sampling = new(SKFilterMode.Linear, SKMipmapMode.Linear);

    /// <summary>
    /// Paints every op of <paramref name="page"/>. Glyph runs take their typeface from
    /// <paramref name="typefaces"/>, or from the run's own font when it is null.
    /// </summary>
    public static void Paint(SKCanvas canvas, RenderPage page, ITypefaceProvider? typefaces)
    {
        typefaces ??= DirectTypefaces.Instance;
        var start = canvas.Save();
        try
        {
            foreach (var op in page.Ops)
            {
                switch (op)
                {
                    case SaveOp:
                        canvas.Save();
                        break;
                    case RestoreOp:
                        // A restore without its save is ignored rather than popping the caller's state.
                        if (canvas.SaveCount > start + 1)
                            canvas.Restore();
                        break;
                    case TransformOp transform:
                        canvas.Concat(transform.Matrix);
                        break;
                    case ClipOp clip:
                        canvas.ClipPath(clip.Path, SKClipOperation.Intersect, antialias: true);
                        break;
                    case OpacityLayerOp layer:
                        using (var paint = new SKPaint { Color = SKColors.Black.WithAlpha((byte)Math.Round(Math.Clamp(layer.Opacity, 0f, 1f) * 255)) })
                            canvas.SaveLayer(paint);
                        break;
                    case FillOp fill:
                        using (var paint = ToPaint(fill.Paint))
                            canvas.DrawPath(fill.Path, paint);
                        break;
                    case StrokeOp stroke:
                        using (var paint = ToPen(stroke))
                            canvas.DrawPath(stroke.Path, paint);
                        break;
                    case ShadowOp shadow:
                        DrawShadow(canvas, shadow);
                        break;
                    case ImageOp image:
                        if (image.Destination.Width > 0 && image.Destination.Height > 0)
                            canvas.DrawImage(image.Image, image.Source, image.Destination, Sampling);
                        break;
                    case PictureOp picture:
                        canvas.DrawPicture(picture.Picture, picture.Matrix);
                        break;
                    case GlyphRunOp run:
                        DrawGlyphs(canvas, run, typefaces);
                        break;
                }
            }
        }
        finally
        {
            canvas.RestoreToCount(start);
        }
    }

    private static void DrawGlyphs(SKCanvas canvas, GlyphRunOp run, ITypefaceProvider typefaces)
    {
        if (run.Glyphs.Length == 0)
            return;
        using var font = new SKFont(typefaces.GetTypeface(run), run.Size) { Subpixel = true };
        using var builder = new SKTextBlobBuilder();
        var buffer = builder.AllocatePositionedTextRun(font, run.Glyphs.Length, run.Utf8.Length);
        buffer.SetGlyphs(run.Glyphs);
        buffer.SetPositions(run.Positions);
        buffer.SetText(run.Utf8);
        buffer.SetClusters(run.Clusters);
        using var blob = builder.Build();
        if (blob is null)
            return;
        using var paint = new SKPaint { Color = run.Color, IsAntialias = true };
        canvas.DrawText(blob, run.Origin.X, run.Origin.Y, paint);
    }

    private static SKPaint ToPaint(PaintSpec spec)
    {
        var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        switch (spec)
        {
            case SolidPaint solid:
                paint.Color = solid.Color;
                break;
            case LinearGradientPaint linear:
                paint.Shader = SKShader.CreateLinearGradient(linear.Start, linear.End, linear.Colors, Positions(linear.Colors, linear.Positions), SKShaderTileMode.Clamp);
                break;
            case RadialGradientPaint radial:
                paint.Shader = SKShader.CreateRadialGradient(radial.Center, Math.Max(radial.Radius, 0.01f), radial.Colors, Positions(radial.Colors, radial.Positions), SKShaderTileMode.Clamp);
                break;
            default:
                paint.Color = SKColors.Transparent;
                break;
        }
        return paint;
    }

    /// <summary>Positions that do not match the colours are left out, and Skia spreads the colours evenly.</summary>
    private static float[]? Positions(SKColor[] colors, float[]? positions)
        => positions is not null && positions.Length == colors.Length ? positions : null;

    private static SKPaint ToPen(StrokeOp stroke)
    {
        var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            Color = stroke.Color,
            StrokeWidth = stroke.Width,
        };
        // Skia wants an even number of intervals, so an odd pattern is repeated once, as WPF's is.
        if (stroke.Dash is { Length: >= 2 } dash)
            paint.PathEffect = SKPathEffect.CreateDash(dash.Length % 2 == 0 ? dash : [.. dash, .. dash], 0);
        return paint;
    }

    private static void DrawShadow(SKCanvas canvas, ShadowOp op)
    {
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = op.Color };
        if (op.Blur > 0)
            paint.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, op.Blur / 2);
        canvas.Save();
        canvas.Translate(op.OffsetX, op.OffsetY);
        canvas.DrawPath(op.Path, paint);
        canvas.Restore();
    }
}
