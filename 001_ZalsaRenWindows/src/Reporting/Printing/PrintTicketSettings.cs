/*
 * Keeps the operator's print choices as printer ticket XML and moves them between that text and
 * PrintTicket objects. It can read a ticket back as the plain names the panel shows, and it can
 * lay new choices over an existing ticket. From and ToXml never throw to their callers. Apply
 * sends each property change through Set, so a single rejected setting leaves the others in place.
 * ReportPrinter uses the orientation helpers to decide whether a page's drawing has to be turned
 * for the printer.
 */
using System;
using System.IO;
using System.Printing;
using System.Text;

namespace ZalsaRen.Windows.Reporting.Printing;

/// <summary>
/// Moves a print setting between a <see cref="PrintTicket"/> and its XML text.
/// </summary>
/// <remarks>
/// The text is what the user's choices are kept as. It is the printer's own ticket XML rather than
/// anything of ours.
/// </remarks>
public static class PrintTicketSettings
{
    /// <summary>The stored text, read as a ticket; a ticket of <b>nothing chosen</b> when the text is empty or bad.</summary>
    public static PrintTicket From(string? xml)
    {
        // Text that is null, empty or only whitespace gives a fresh ticket with nothing set, the
        // same result a corrupt value gets.
        if (string.IsNullOrWhiteSpace(xml))
            return new PrintTicket();

        try
        {
            // The ticket constructor reads from a stream, so the text is encoded as UTF-8 bytes
            // first.
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml));
            return new PrintTicket(stream);
        }
        catch (Exception)
        {
            // A stored value that no longer reads as a ticket must not take the panel down with it;
            // an empty ticket is used instead.
            return new PrintTicket();
        }
    }

    /// <summary>
    /// The stored text of what the panel now carries, or <c>null</c> when the ticket could not be
    /// written down.
    /// </summary>
    public static string? ToXml(PrintTicket ticket)
    {
        try
        {
            // The reader decodes as UTF-8, the same encoding From uses, so text written here reads
            // back through From.
            using var stream = ticket.GetXmlStream();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>What the panel shows of a ticket, in the terms the operator chose them in.</summary>
    public static TicketChoices Read(PrintTicket ticket)
    {
        // PageMediaSize is null when the ticket names no paper, and the null-conditional carries
        // that through to a null PaperName.
        var media = ticket.PageMediaSize;

        // DoubleSided is null when the ticket does not say. Any duplexing other than OneSided
        // reads as true, so both TwoSidedLongEdge and TwoSidedShortEdge come back as double-sided.
        return new TicketChoices(
            Landscape:   IsLandscape(ticket.PageOrientation),
            PaperName:   media?.PageMediaSizeName?.ToString(),
            ColourName:  ticket.OutputColor?.ToString(),
            TrayName:    ticket.InputBin?.ToString(),
            DoubleSided: ticket.Duplexing is null ? null : ticket.Duplexing != Duplexing.OneSided,
            Copies:      ticket.CopyCount);
    }

    /// <summary>
    /// Changes just the choices the operator made on them; everything else the ticket already carries
    /// is kept as it is.
    /// </summary>
    /// <remarks>
    /// A choice of <c>null</c> is left alone, so that « the paper was not asked about this time » does not
    /// throw away what the ticket already held, and a name that is not a known value is skipped.
    /// </remarks>
    public static void Apply(PrintTicket ticket,
                             PaperSize? paper = null, ColourMode? colour = null, PaperTray? tray = null,
                             bool? doubleSided = null, int? copies = null, bool? landscape = null)
    {
        // The pattern matches only when a value was passed. An explicit false writes Portrait,
        // which replaces a ReverseLandscape the ticket already held.
        if (landscape is { } sideways)
            Set(ticket, "orientation", t => t.PageOrientation = sideways ? PageOrientation.Landscape : PageOrientation.Portrait);

        if (paper is not null)
            Set(ticket, "paper size", t =>
            {
                // The name has to be a PageMediaSizeName member for the size to change. For
                // example, "ISOA4" sets the paper, while any other text leaves the ticket's paper
                // as it was.
                if (Enum.TryParse<PageMediaSizeName>(paper.Name, out var name))
                    t.PageMediaSize = new PageMediaSize(name);
            });

        if (colour is not null)
            Set(ticket, "colour", t =>
            {
                // The same rule applies here: only a name that parses as an OutputColor member
                // changes the colour.
                if (Enum.TryParse<OutputColor>(colour.Name, out var name))
                    t.OutputColor = name;
            });

        if (tray is not null)
            Set(ticket, "tray", t =>
            {
                // A tray name that is not an InputBin member leaves the ticket's tray unchanged.
                if (Enum.TryParse<InputBin>(tray.Name, out var name))
                    t.InputBin = name;
            });

        // True always writes long-edge duplexing, so this method never produces short-edge
        // flipping.
        if (doubleSided is { } twoSided)
            Set(ticket, "double-sided", t => t.Duplexing = twoSided ? Duplexing.TwoSidedLongEdge : Duplexing.OneSided);

        // A count of zero or less is ignored and the ticket keeps its own count. For example,
        // copies 0 leaves CopyCount unchanged.
        if (copies is { } count and > 0)
            Set(ticket, "copies", t => t.CopyCount = count);
    }

    /// <summary>True when a ticket's orientation asks for the pages to be printed across the paper.</summary>
    public static bool IsLandscape(PageOrientation? orientation) =>
        orientation is PageOrientation.Landscape or PageOrientation.ReverseLandscape;

    /// <summary>
    /// True when the drawing has to be turned before it is given to the printer.
    /// </summary>
    /// <remarks>
    /// It has to be when the ticket the operator asked for is across the paper but the one the printer
    /// agreed to is not.
    /// </remarks>
    public static bool MustTurnTheDrawing(PageOrientation? asked, PageOrientation? agreed) =>
        IsLandscape(asked) && !IsLandscape(agreed);

    /// <summary>
    /// Changes one choice, and lets the rest of the ticket stand.
    /// </summary>
    /// <remarks>
    /// A choice that cannot be set simply costs that one choice.
    /// </remarks>
    private static void Set(PrintTicket ticket, string what, Action<PrintTicket> change)
    {
        try
        {
            // Any exception the setter throws, such as a value the ticket refuses, is swallowed
            // here, so Apply goes on to the next choice.
            change(ticket);
        }
        catch (Exception)
        {
            // See From: a setting is not something to lose a printing for.
        }
    }
}

/// <summary>
/// What a print ticket says the operator wants, in the panel's own terms.
/// </summary>
/// <remarks>
/// Any of this can be absent altogether, and each value is the name of a choice rather than one the
/// panel knows by name.
/// </remarks>
/// <param name="Landscape">
/// Whether the ticket asks for the pages sideways; <c>false</c> when nothing at all is asked.
/// </param>
public sealed record TicketChoices(
    bool Landscape,
    string? PaperName,
    string? ColourName,
    string? TrayName,
    bool? DoubleSided,
    int? Copies
);
