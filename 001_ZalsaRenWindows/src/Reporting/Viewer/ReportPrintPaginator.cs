/*
 * Lets WPF printing pull report pages one at a time, building for each zero-based page number a
 * DrawingVisual sized to the print sheet. Placement on the sheet (offset, uniform scale, optional
 * quarter turn) comes from PagePlacement. It is applied as a stack of pushed transforms, inside
 * which the trim box is drawn either as WPF vectors or as one raster image. The transforms are
 * popped in reverse order, so every added push needs a matching pop.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalsaRen.Windows.Reporting.Core.Layout;
using ZalsaRen.Windows.Reporting.Printing;
using ZalsaRen.Windows.Reporting.Renderers.Wpf;
using SkiaSharp;

namespace ZalsaRen.Windows.Reporting.Viewer;

/// <summary>
/// A WPF document paginator over render pages. Each page is placed on the optional print sheet (shrink-to-fit,
/// optionally rotated) and drawn either as vectors or as one bitmap rasterized at the given DPI.
/// </summary>
internal sealed class ReportPrintPaginator : DocumentPaginator
{
    private readonly IReadOnlyList<RenderPage> _pages;
    private readonly WpfGlyphTypefaces _fonts;
    private readonly PrintSheet? _sheet;
    private readonly bool _rotate;
    private readonly double _dpi;
    /// <summary>
    /// Shared by every GetPage call of this paginator and handed to the page painter each time.
    /// </summary>
    private readonly Dictionary<SKImage, BitmapSource> _images = new();

    public ReportPrintPaginator(IReadOnlyList<RenderPage> pages, WpfGlyphTypefaces fonts,
        PrintSheet? sheet = null, bool rotate = false, double dpi = 300)
    {
        _pages = pages;
        _fonts = fonts;
        _sheet = sheet;
        _rotate = rotate;
        _dpi = dpi;
    }

    /// <summary>
    /// true = each page prints as one bitmap rasterized at the given DPI. false (default) = the page is drawn as
    /// vectors.
    /// </summary>
    public bool AsImages { get; init; }

    /// <summary>
    /// The highest page number drawn so far (one-based).
    /// </summary>
    public int PagesWritten { get; private set; }

    public override DocumentPage GetPage(int pageNumber)
    {
        var page = _pages[pageNumber];
        var box = page.TrimBox;
        // 96 device-independent units per inch against 72 points per inch.
        double w = box.Width * 96.0 / 72.0, h = box.Height * 96.0 / 72.0;
        var place = PagePlacement.For(w, h, _sheet, _rotate);

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.PushTransform(new TranslateTransform(place.X, place.Y));    // sheet position…
            dc.PushTransform(new ScaleTransform(place.Scale, place.Scale)); // …then the uniform shrink-to-fit
            if (place.Rotated)
            {
                // Pushed transforms apply innermost first: a point (x, y) is shifted to (x, y - h)
                // and then turned 90 degrees to (h - y, x), so the page lies within h units across
                // and w units down before scaling.
                dc.PushTransform(new RotateTransform(90));
                dc.PushTransform(new TranslateTransform(0, -h));
            }
            // The image is stretched into the w x h box, so its pixel count sets only the print
            // resolution, not the drawn size.
            if (AsImages)
            {
                // Raster mode: the trim box rasterized at the job DPI (pixels per point = dpi / 72).
                dc.DrawImage(PageBitmapRenderer.Render(page, _dpi / 72.0, trimOnly: true), new Rect(0, 0, w, h));
            }
            else
            {
                // Points to device-independent units, with the trim box origin moved to the top-left corner.
                dc.PushTransform(new ScaleTransform(4.0 / 3.0, 4.0 / 3.0));
                // Being the inner push, the trim box origin is subtracted before the 4/3
                // points-to-units scale is applied.
                dc.PushTransform(new TranslateTransform(-box.Left, -box.Top));
                WpfPagePainter.Paint(dc, page, _fonts, _images);
                dc.Pop();
                dc.Pop();
            }
            // Pops the rotation pair first, then the scale and the sheet offset, mirroring the
            // order of the pushes.
            if (place.Rotated) { dc.Pop(); dc.Pop(); }
            dc.Pop();
            dc.Pop();
        }

        // Max keeps the count from dropping when pages are requested out of order or more than
        // once.
        PagesWritten = Math.Max(PagesWritten, pageNumber + 1);
        var pageSize = new Size(place.SheetWidth, place.SheetHeight);
        var drawn = new Rect(place.X, place.Y, place.DrawnWidth, place.DrawnHeight);
        // The full sheet is passed as the bleed box and the placed page rectangle as the content
        // box.
        return new DocumentPage(visual, pageSize, new Rect(pageSize), drawn);
    }

    /// <summary>
    /// The count comes straight from the fixed page list, so it is reported as final at once.
    /// </summary>
    public override bool IsPageCountValid => true;
    public override int PageCount => _pages.Count;
    public override Size PageSize { get; set; }
    public override IDocumentPaginatorSource? Source => null;
}
