/*
 * Rasterises a laid-out report page onto an RGBA surface and can encode the snapshot as PNG or
 * JPEG bytes. Render sizes the surface from the page or its trim box, maps page points to pixels
 * and hands the canvas to SkiaPainter; Encode calls Render and copies the encoded bytes out.
 */
using System;
using SkiaSharp;

using ZalsaRen.Windows.Reporting.Core.Layout;
using ZalsaRen.Windows.Reporting.Core;
using ZalsaRen.Windows.Reporting.Renderers.Skia;
namespace ZalsaRen.Windows.Reporting.Renderers.Image;

/// <summary>
/// Render <see cref="RenderPage"/>s to raster images with SkiaSharp – a path with
/// no desktop GDI involved.
/// </summary>
public static class ImageExporter
{
    /// <summary>Rasterise one page (or just its <see cref="RenderPage.TrimBox"/>) at <paramref name="dpi"/>.</summary>
    public static SKImage Render(RenderPage page, float dpi, bool trimOnly = false, SKColor? background = null)
    {
        SKRect box = trimOnly ? page.TrimBox : SKRect.Create(0, 0, page.Width, page.Height);
        // Clamping to 1 keeps a zero-sized box from producing an unallocatable 0-pixel surface.
        int w = Math.Max(1, Units.PtToPixels(box.Width, dpi));
        int h = Math.Max(1, Units.PtToPixels(box.Height, dpi));

        using var surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul))
            ?? throw new InvalidOperationException($"Cannot allocate a {w}×{h} image.");
        SKCanvas canvas = surface.Canvas;
        // Clearing first gives the page its background wherever painting leaves areas uncovered.
        canvas.Clear(background ?? SKColors.White);

        // Page points → pixels. Painting is at 72 dpi; scaling to the target dpi
        // rasterises the vector path at the higher resolution.
        canvas.Scale(dpi / 72f);
        // Applied after Scale, so the offset is in page points; it moves the trim box's top-left
        // to the pixel origin.
        canvas.Translate(-box.Left, -box.Top);

        SkiaPainter.Paint(canvas, page, null);
        return surface.Snapshot();
    }

    /// <summary>Rasterise one page and encode it.</summary>
    public static byte[] Encode(RenderPage page, float dpi, ImageFormat format = ImageFormat.Png,
                                bool trimOnly = false, int jpegQuality = 92)
    {
        // No background is passed, so encoded images are always on white.
        using var image = Render(page, dpi, trimOnly);
        // Any format other than Jpeg falls back to PNG.
        using var data = format == ImageFormat.Jpeg
            ? image.Encode(SKEncodedImageFormat.Jpeg, jpegQuality)
            : image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
