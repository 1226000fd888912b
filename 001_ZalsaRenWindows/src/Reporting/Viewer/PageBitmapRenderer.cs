/*
 * Rasterizes a render page into a frozen WPF bitmap. SkiaSharp draws straight into a managed byte
 * array, and a BitmapSource is then built from that array. The scale is the requested pixels per
 * point unless the longer edge of the box would pass the cap.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalsaRen.Windows.Reporting.Core.Layout;
using SkiaSharp;

namespace ZalsaRen.Windows.Reporting.Viewer;

/// <summary>
/// Rasterizes one render page to a frozen <see cref="BitmapSource"/> via SkiaSharp. The page is drawn into a pinned
/// managed pixel buffer, which is released before the bitmap is created from it.
/// </summary>
internal static class PageBitmapRenderer
{
    private const int MaxEdge = 8000; // cap one edge so a stated high DPI can never blow up memory

    /// <summary>
    /// Renders the whole point-space page (<paramref name="trimOnly"/> false) or just its trim box, at
    /// <paramref name="pixelsPerPoint"/>, capped so no edge exceeds <see cref="MaxEdge"/> pixels.
    /// </summary>
    public static BitmapSource Render(RenderPage page, double pixelsPerPoint, bool trimOnly)
    {
        SKRect box = trimOnly ? page.TrimBox : SKRect.Create(0, 0, page.Width, page.Height);
        // For example, a 612 x 792 point page at 300 DPI (about 4.17 pixels per point) gives 2550
        // x 3300 pixels, while 20 pixels per point is cut to 8000 / 792, about 10.1, giving
        // roughly 6182 x 8000.
        var scale = Math.Min(pixelsPerPoint, MaxEdge / Math.Max(box.Width, box.Height));
        // At least one pixel per edge, so a zero-width or zero-height box still yields a non-empty
        // buffer.
        var w = Math.Max(1, (int)Math.Ceiling(box.Width * scale));
        var h = Math.Max(1, (int)Math.Ceiling(box.Height * scale));
        var pixels = new byte[w * h * 4];

        // Pinned so the garbage collector cannot move the array while Skia writes through its raw
        // address; the surface is disposed inside the try, before the pin is freed.
        var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            using var surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul),
                                                 pin.AddrOfPinnedObject(), w * 4);
            var canvas = surface.Canvas;
            canvas.Clear(SKColors.White);
            // Scale then translate, so page points are first shifted by the box origin and then
            // scaled, which puts the box's top-left corner at pixel 0,0.
            canvas.Scale((float)scale);
            canvas.Translate(-box.Left, -box.Top);
            ZalsaRen.Windows.Reporting.Renderers.Skia.SkiaPainter.Paint(canvas, page, null);
            canvas.Flush();
        }
        finally
        {
            pin.Free();
        }

        // Pbgra32 matches Skia's premultiplied Bgra8888 layout with the same 4-byte stride, and
        // freezing lets the bitmap be used from other threads.
        var bmp = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null, pixels, w * 4);
        bmp.Freeze();
        return bmp;
    }
}
