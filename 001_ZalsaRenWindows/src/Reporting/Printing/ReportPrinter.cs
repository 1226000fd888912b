/*
 * Sends laid-out report pages to a named local printer and reports what came of it. Send merges
 * the operator's ticket over the queue's own and notes any trouble the queue already shows. It
 * then tries the XPS writer through ReportPrintPaginator, and uses the GDI route when that fails
 * or when compatibility is requested. After a route takes the pages, Watched polls the queue for
 * up to two seconds and turns the first job or queue trouble into the outcome's message. Trouble
 * noted before sending always takes precedence over anything seen afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Windows;
using System.Windows.Documents.Serialization;
using System.Windows.Xps;
using ZalsaRen.Windows.Reporting.Core.Layout;
using ZalsaRen.Windows.Reporting.Renderers.Wpf;
using ZalsaRen.Windows.Reporting.Viewer;

namespace ZalsaRen.Windows.Reporting.Printing;

/// <summary>What a print job is to be printed with: the printer, and the choices for it.</summary>
/// <param name="PrinterName">The printer's name as the system knows it.</param>
/// <param name="Ticket">The choices, as a ticket merged with the printer's own.</param>
/// <param name="JobName">What the job is called, where the print queue shows printing jobs to the operator.</param>
/// <param name="AsImages">
/// Whether the pages are printed as flat images instead of as vector pages.
/// </param>
/// <param name="Compatibility">
/// Whether the job skips the XPS route and goes straight through the GDI print route.
/// </param>
public sealed record PrintRequest(
    string PrinterName,
    PrintTicket Ticket,
    string JobName = "ZalsaRen report",
    bool AsImages = false,
    bool Compatibility = false
);

/// <summary>
/// Prints a report's pages: as XPS pages, or through the GDI route when that fails.
/// </summary>
/// <remarks>
/// The XPS route goes through <see cref="ReportPrintPaginator"/>, so the page that comes out is the one
/// that was laid out, turned as its paper needs.
/// </remarks>
public static class ReportPrinter
{
    /// <summary>How long the queue is watched for the job's fate, at most.</summary>
    private static readonly TimeSpan Watch = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Sends the pages to the printer, and reports what came of it: nothing when there are no pages,
    /// and an outcome that was not sent, with the printer's trouble or the error, when the GDI route fails.
    /// </summary>
    /// <remarks>
    /// The XPS route is tried first unless the request asks for compatibility; when it fails, the pages
    /// go through the GDI route. Failing to reach the printer itself is not caught.
    /// </remarks>
    public static PrintOutcome Send(IReadOnlyList<RenderPage> pages, PrintRequest request)
    {
        ArgumentNullException.ThrowIfNull(pages);
        ArgumentNullException.ThrowIfNull(request);

        // An empty page list returns before any printer is opened, so a bad printer name goes
        // unnoticed in that case.
        if (pages.Count == 0)
            return new PrintOutcome(false, 0, request.PrinterName, PrintDelivery.Xps, "There is nothing to print.", false);

        // The server and the queue are disposed only when Send returns, after Watched has finished
        // using the queue.
        using var server = new LocalPrintServer();
        using var queue = server.GetPrintQueue(request.PrinterName);

        // The printer's own ticket first, with the choices the operator made laid on top of it: this
        // keeps the options only the printer owns, and still honours what was asked about.
        var ticket = queue.MergeAndValidatePrintTicket(queue.UserPrintTicket, request.Ticket).ValidatedPrintTicket;

        // This status is read before anything is sent, so trouble the printer already had is
        // reported as it was. The same value also seeds the watching loop.
        var trouble = Before(queue);

        if (!request.Compatibility)
        {
            try
            {
                // Any exception from building the pages or writing them, in SendAsXps, sends the
                // job down the GDI route. Watched catches its own errors.
                var printed = SendAsXps(pages, queue, ticket, request);

                return Watched(queue, printed, trouble, PrintDelivery.Xps, fellBack: false);
            }
            catch (Exception)
            {
                // A printer that does not take the XPS job is tried again through GDI.
            }
        }

        try
        {
            var printed = GdiPrinter.Send(pages, request, ticket, null);

            // fellBack is true only when XPS was tried first. In compatibility mode GDI is the
            // chosen route, not a fallback.
            return Watched(queue, printed, trouble, PrintDelivery.Gdi, fellBack: !request.Compatibility);
        }
        catch (Exception e)
        {
            // Trouble the queue showed before sending replaces the exception's message whenever
            // there was any.
            return new PrintOutcome(false, pages.Count, request.PrinterName, PrintDelivery.Gdi,
                trouble ?? e.Message, !request.Compatibility);
        }
    }

    /// <summary>Sends the pages through WPF's XPS writer, as vector pages or, when asked, as images.</summary>
    private static int SendAsXps(IReadOnlyList<RenderPage> pages, PrintQueue queue, PrintTicket ticket, PrintRequest request)
    {
        // The page has to arrive with its long sides across the paper already when the printer did
        // not agree to the sideways orientation that was asked for.
        var turned = PrintTicketSettings.MustTurnTheDrawing(request.Ticket.PageOrientation, ticket.PageOrientation);

        // The typeface cache is disposed once Write has finished, so it lasts for the whole write.
        using var glyphs = new WpfGlyphTypefaces();

        var paginator = new ReportPrintPaginator(
            pages,
            glyphs,
            SheetFor(queue, ticket, turned),
            turned,
            300d)
        { AsImages = request.AsImages };

        var writer = PrintQueue.CreateXpsDocumentWriter(queue);

        writer.Write(paginator, ticket);

        // This is the number of pages handed to the writer, not a number the printer confirmed.
        return pages.Count;
    }

    /// <summary>
    /// The sheet the job is printed on, with the printer's imageable area for the ticket, or <c>null</c>
    /// when the ticket names no paper or the printer cannot be asked.
    /// </summary>
    internal static PrintSheet? SheetFor(PrintQueue queue, PrintTicket ticket, bool rotate)
    {
        try
        {
            var media = ticket.PageMediaSize;

            if (media is null)
                return null;

            var capabilities = queue.GetPrintCapabilities(ticket);
            var area = capabilities.PageImageableArea;

            // With the drawing turned, the sheet is taken upright, the way the printer holds it.
            var landscape = !rotate && PrintTicketSettings.IsLandscape(ticket.PageOrientation);

            // The imageable area goes to PrintSheet.From as an origin and extent tuple, or as null
            // when the capabilities carry no area.
            return PrintSheet.From(media.Width, media.Height, landscape,
                area is null ? null : (area.OriginWidth, area.OriginHeight, area.ExtentWidth, area.ExtentHeight));
        }
        catch (Exception)
        {
            // A printer that cannot report its capabilities is treated like a ticket that names no
            // paper.
            return null;
        }
    }

    /// <summary>What the printer already said was wrong before this job added to it.</summary>
    private static string? Before(PrintQueue queue)
    {
        try
        {
            // Refresh makes the status properties below reflect the printer now, rather than when
            // the queue object was read.
            queue.Refresh();

            return QueueTrouble.Of(queue.QueueStatus, queue.IsPaused, queue.HasPaperProblem);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Watches the queue for the job's fate, for at most <see cref="Watch"/>: the newest job's status
    /// first, then the queue as a whole, since a printer can be in trouble without one of its jobs being told.
    /// </summary>
    private static PrintOutcome Watched(PrintQueue queue, int pages, string? before, PrintDelivery delivery, bool fellBack)
    {
        // Starting from the earlier trouble means it is never replaced. When it is set, the loop
        // ends on its first pass.
        var trouble = before;

        try
        {
            var until = DateTime.UtcNow + Watch;

            while (DateTime.UtcNow < until)
            {
                queue.Refresh();

                // The job with the highest identifier is taken to be the one just sent.
                var job = queue.GetPrintJobInfoCollection()
                               .OrderByDescending(j => j.JobIdentifier)
                               .FirstOrDefault();

                if (job is not null)
                {
                    trouble ??= QueueTrouble.Of(job.JobStatus);

                    if (trouble is not null)
                        break;
                }

                trouble ??= QueueTrouble.Of(queue.QueueStatus, queue.IsPaused, queue.HasPaperProblem);

                if (trouble is not null)
                    break;

                // Checking every 200 ms gives about ten looks within the two-second window.
                Thread.Sleep(200);
            }
        }
        catch (Exception)
        {
            // The job is away either way; a queue that will not say how it finished is not a trouble
            // of the job's.
        }

        // The outcome is marked as sent even when trouble was found. The message carries the
        // trouble, and the name given is the queue's full name rather than the requested one.
        return new PrintOutcome(true, pages, queue.FullName, delivery, trouble, fellBack);
    }
}
