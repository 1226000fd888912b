/*
 * Prints already rendered report pages on a named Windows printer through PrintDocument and
 * reports how many pages went out. Send first turns the request and print ticket into printer
 * settings: a validated printer name, optional file output, copies, colour, orientation and a
 * paper size matched by PaperFor. Print then raises PrintPage once per page. Each handler call
 * takes the next page through a shared index, rasterises it with Draw, and asks Printable for the
 * area to paint on. It then scales and centres the bitmap in that area and bumps a second captured
 * counter that Send returns.
 */
using System.Drawing.Printing;
using System.Printing;
using ZalsaRen.Windows.Reporting.Core.Layout;

namespace ZalsaRen.Windows.Reporting.Printing;

/// <summary>
/// Writes already rendered pages to a Windows printer through <see cref="PrintDocument"/>.
/// Printing is synchronous: this returns once the job has been spooled, with the number of
/// pages that were printed.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class GdiPrinter
{
    /// <summary>The resolution pages are rasterised at for printing.</summary>
    public const double Dpi = 200;

    /// <summary>
    /// Pages print in list order. With an empty list the first PrintPage call ends the job at once
    /// and zero is returned.
    /// </summary>
    public static int Send(
        IReadOnlyList<RenderPage> pages,
        PrintRequest request,
        PrintTicket ticket,
        string? toFile = null)
    {
        // Disposed when Send returns, which is after Print has finished because printing here is
        // synchronous.
        using var document = new PrintDocument();

        document.DocumentName = request.JobName;
        document.PrinterSettings.PrinterName = request.PrinterName;

        // Windows silently falls back to the default printer for an unknown name, which would
        // have a library print on the wrong printer with no error – say so instead.
        if (!document.PrinterSettings.IsValid)
            throw new InvalidOperationException(
                $"Windows does not recognise the printer '{request.PrinterName}'.");

        // Only a non-empty path redirects output to a file; null or empty prints to the printer
        // itself.
        if (toFile is { Length: > 0 })
        {
            document.PrinterSettings.PrintToFile = true;
            document.PrinterSettings.PrintFileName = toFile;
        }

        // A missing, zero or negative count leaves the driver's default. Larger counts are clamped
        // because Copies is a short.
        if (ticket.CopyCount is { } copies && copies > 0)
            document.PrinterSettings.Copies = (short)Math.Min(copies, short.MaxValue);

        // .NET has no notion of a whole-job colour mode – only this page flag.
        if (ticket.OutputColor is OutputColor.Monochrome or OutputColor.Grayscale)
            document.DefaultPageSettings.Color = false;

        document.DefaultPageSettings.Landscape = PrintTicketSettings.IsLandscape(ticket.PageOrientation);

        // A null result keeps the printer's own default paper.
        var paper = PaperFor(document.PrinterSettings, ticket);
        if (paper != null)
            document.DefaultPageSettings.PaperSize = paper;

        // Origin at the sheet's corner, not at the margins.
        document.OriginAtMargins = false;

        // Both counters are captured by the handler below and live only for this call, so each
        // Send starts from the first page with nothing counted.
        var index = 0;
        var printed = 0;

        document.PrintPage += (_, e) =>
        {
            // A missing graphics or running past the end of the list ends the job instead of
            // throwing.
            if (e.Graphics == null || index >= pages.Count)
            {
                e.HasMorePages = false;
                return;
            }

            // The index advances before drawing, so HasMorePages below already looks at the
            // following page. The bitmap is disposed once it has been drawn.
            using var image = Draw(pages[index++]);

            // The image's size in hundredths of an inch (the page units), from its pixels at Dpi.
            var naturalW = image.Width * 100.0 / Dpi;
            // A 1700 × 2200 pixel image at 200 dpi gives 850 × 1100, an 8.5 × 11 inch page.
            var naturalH = image.Height * 100.0 / Dpi;

            // The printable area for this page, or the whole sheet when it cannot be read.
            var area = Printable(e);

            // Scaled down (never up) to fit the printable area whole, and centred on it.
            var scale = Math.Min(1.0, Math.Min(area.Width / naturalW, area.Height / naturalH));
            // With an area of 800 × 1050 the scale is min(1, 800/850, 1050/1100) ≈ 0.941, so the
            // page is drawn at about 800 × 1035.
            var w = (float)(naturalW * scale);
            var h = (float)(naturalH * scale);
            // The spare space is split evenly on both sides: in that example y is area.Y plus
            // about 7.
            var x = (float)(area.X + (area.Width - w) / 2);
            var y = (float)(area.Y + (area.Height - h) / 2);

            e.Graphics.DrawImage(image, x, y, w, h);

            // Counted as each page prints, so a throw mid-job still leaves the pages already
            // printed accounted for.
            printed++;

            // With three pages, the third call leaves index at 3, so the job ends after it.
            e.HasMorePages = index < pages.Count;
        };

        // Blocks while the PrintPage handler runs once per page within this call.
        document.Print();

        return printed;
    }

    /// <summary>
    /// The printable area of a page – the graphics' visible clip – with the page's physical size
    /// as the fallback when the clip cannot be read. A clip up to a hundredth of an inch larger
    /// than the sheet is still accepted.
    /// </summary>
    private static System.Drawing.RectangleF Printable(PrintPageEventArgs e)
    {
        var paper = new System.Drawing.RectangleF(0, 0, e.PageBounds.Width, e.PageBounds.Height);
        try
        {
            // Accepted only when it is non-empty and at most one unit larger than the sheet in
            // each direction; anything else falls through to the sheet.
            var clip = e.Graphics!.VisibleClipBounds;
            if (clip.Width > 0 && clip.Height > 0
                && clip.Width <= paper.Width + 1 && clip.Height <= paper.Height + 1)
                return clip;
        }
        catch
        {
            // A graphics the host withheld the clip from – the paper is all that is left to paint on.
        }
        return paper;
    }

    /// <summary>
    /// Matches the requested paper by its size first – the ticket's own <c>PageMediaSize</c> is
    /// the authority and the name is its description – then falls back to the kind name for
    /// drivers that do not keep dimensions. Picking by kind alone cannot tell A4 from A4 Plus,
    /// B5 ISO from B5 JIS or Letter from Letter Plus, and the driver prints to whichever it
    /// was handed – so a wrong match here is an invisible wrong-size print.
    /// </summary>
    private static System.Drawing.Printing.PaperSize? PaperFor(PrinterSettings settings, PrintTicket ticket)
    {
        // With no media size in the ticket, the driver's paper is left untouched.
        var media = ticket.PageMediaSize;
        if (media == null)
            return null;

        try
        {
            if (media is { Width: > 0, Height: > 0 } &&
                media.Width is { } w && media.Height is { } h)
            {
                // From 1/96 inch to hundredths of an inch, matched in either orientation.
                var (pw, ph) = (w / 96 * 100, h / 96 * 100);

                // Letter given as 816 × 1056 becomes 850 × 1100. It matches an 850 × 1100 or 1100
                // × 850 paper within Close's tolerance, and the first match in the driver's list
                // wins.
                foreach (System.Drawing.Printing.PaperSize p in settings.PaperSizes)
                    if ((Close(p.Width, pw) && Close(p.Height, ph)) ||
                        (Close(p.Height, pw) && Close(p.Width, ph)))
                        return p;
            }

            // Reached only when no size matched or the ticket gave none; the first paper of that
            // kind is taken.
            if (KindOf(media.PageMediaSizeName) is { } kind)
                foreach (System.Drawing.Printing.PaperSize p in settings.PaperSizes)
                    if (p.Kind == kind)
                        return p;
        }
        catch
        {
            // Leave the driver's own setting in place rather than failing the job over paper.
        }

        return null;
    }

    /// <summary>
    /// Ten hundredths of an inch (~2.5 mm) either way.
    /// </summary>
    private static bool Close(double a, double b) => Math.Abs(a - b) <= 10;

    private static PaperKind? KindOf(PageMediaSizeName? name)
    {
        if (name is not { } n)
            return null;

        var text = n.ToString();

        // Strips the first matching prefix, so ISOA4 becomes A4 and NorthAmericaLetter becomes
        // Letter. A name equal to a prefix alone is left whole.
        foreach (var prefix in new[] { "ISO", "NorthAmerica", "JIS", "Japan", "Prc", "Roland", "Other" })
            if (text.StartsWith(prefix, StringComparison.Ordinal) && text.Length > prefix.Length)
            {
                text = text[prefix.Length..];
                break;
            }

        // Parsed case-insensitively. A name with no PaperKind counterpart gives null, so no kind
        // fallback is tried.
        return Enum.TryParse(text, true, out PaperKind kind) ? kind : null;
    }

    /// <summary>
    /// Rasterises a page's trim box at <see cref="Dpi"/> onto a white, opaque bitmap with the
    /// Skia painter.
    /// </summary>
    private static System.Drawing.Bitmap Draw(RenderPage page)
    {
        var trim = page.TrimBox;
        // Trim box units are points, 72 per inch, so a 612-point-wide page becomes 1700 pixels.
        var scale = Dpi / 72.0;
        // Rounded up and kept at one pixel or more, so an empty or tiny trim box still yields a
        // valid bitmap.
        var w = Math.Max(1, (int)Math.Ceiling(trim.Width * scale));
        var h = Math.Max(1, (int)Math.Ceiling(trim.Height * scale));

        var bitmap = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        var data = bitmap.LockBits(
            new System.Drawing.Rectangle(0, 0, w, h),
            System.Drawing.Imaging.ImageLockMode.WriteOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppRgb);

        try
        {
            // Skia draws straight into the locked bitmap memory through Scan0 and Stride. Opaque
            // Bgra8888 matches the 32bppRgb layout, so no copy is made.
            using var surface = SkiaSharp.SKSurface.Create(
                new SkiaSharp.SKImageInfo(w, h, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque),
                data.Scan0,
                data.Stride);

            var canvas = surface.Canvas;
            // Cleared first so any area the painter leaves untouched prints white rather than the
            // bitmap's initial content.
            canvas.Clear(SkiaSharp.SKColors.White);
            // Scaling comes before translating, so the shift is in points and the trim box's
            // top-left corner lands at pixel (0, 0).
            canvas.Scale((float)scale);
            canvas.Translate(-trim.Left, -trim.Top);
            Renderers.Skia.SkiaPainter.Paint(canvas, page, null);
            canvas.Flush();
        }
        finally
        {
            // Unlocked even when painting throws, so the bitmap is never returned still locked.
            bitmap.UnlockBits(data);
        }

        // Tag the bitmap with the dpi it was drawn at, so the driver's own size calculation
        // matches the scale used above.
        bitmap.SetResolution((float)Dpi, (float)Dpi);

        return bitmap;
    }
}
