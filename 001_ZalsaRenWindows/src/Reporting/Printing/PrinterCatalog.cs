/*
 * Reads printers from the local print spooler and turns them into the plain records the report
 * designer uses. List walks the local and connected queues and builds one entry per queue. Each
 * entry records whether the queue is the default, a status word taken from its flags, and whether
 * its driver or name marks it as a printer that writes a file. Capabilities opens one named queue
 * and translates its capability snapshot into paper sizes in millimetres, colour modes, duplex,
 * trays and a copy limit. Each public method opens and disposes its own LocalPrintServer, so no
 * state carries between calls. Spooler failures come back as an empty list, null, false or
 * PrinterCapabilities.Unknown, never as an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;

namespace ZalsaRen.Windows.Reporting.Printing;

/// <summary>
/// The real printer catalog, read straight from the print spooler: which
/// printers there are, which one is the default, how each one is doing, and
/// what each can print (paper sizes, colour, duplex, trays, copies).
/// A printer that cannot be interrogated is never a fatal condition; it is
/// simply reported as unknown.
/// </summary>
public sealed class PrinterCatalog : IPrinterCatalog
{
    /// <summary>
    /// Returns a new list on each call. The outer catch covers failures opening the server or
    /// enumerating the queues, while the inner catch covers one queue at a time.
    /// </summary>
    public IReadOnlyList<PrinterInfo> List()
    {
        try
        {
            using var server = new LocalPrintServer();
            // Read once before the loop so every queue is compared with the same default; a null
            // default leaves every IsDefault false, since string.Equals with one null side is
            // false.
            string? defaultName = SafeDefaultName(server);

            // Local queues and connections to network queues are the ones that
            // can receive a job from this machine.
            var queues = server.GetPrintQueues(new[]
            {
                EnumeratedPrintQueueTypes.Local,
                EnumeratedPrintQueueTypes.Connections,
            });

            var items = new List<PrinterInfo>();
            foreach (PrintQueue queue in queues)
            {
                // Each enumerated queue is disposed as soon as its entry is built, whether or not
                // building it threw.
                using (queue)
                {
                    try
                    {
                        // The name comparison ignores case, so a default reported as "office"
                        // still marks the queue "Office". A driver name that cannot be read
                        // becomes null, which never matches, so only the queue name is tested.
                        items.Add(new PrinterInfo(
                            Name:        queue.FullName,
                            IsDefault:   string.Equals(queue.FullName, defaultName, StringComparison.OrdinalIgnoreCase),
                            Status:      Describe(queue),
                            WritesAFile: VirtualPrinters.WritesAFile(SafeDriverName(queue), queue.FullName)));
                    }
                    catch (Exception)
                    {
                        // One queue that will not answer must not hide the rest.
                    }
                }
            }

            // The default first, then everything else in alphabetical order.
            var ordered = new List<PrinterInfo>();
            // Sorting the bool in descending order puts true first; for example Zeta (default),
            // beta and Alpha come out as Zeta, Alpha, beta, the culture-aware ignore-case comparer
            // placing Alpha before beta.
            ordered.AddRange(items.OrderByDescending(p => p.IsDefault).ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase));
            return ordered;
        }
        catch (Exception)
        {
            // The spooler itself is down; there is nothing to show.
            return Array.Empty<PrinterInfo>();
        }
    }

    /// <summary>
    /// QueueDriver goes back to the spooler and can throw on a queue with no
    /// driver behind it; that must cost only the driver name, not the entry.
    /// </summary>
    private static string? SafeDriverName(PrintQueue queue)
    {
        try { return queue.QueueDriver?.Name; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Null covers both a spooler with no default and a spooler that cannot be reached.
    /// </summary>
    public string? DefaultPrinterName()
    {
        try
        {
            using var server = new LocalPrintServer();
            return SafeDefaultName(server);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Null, empty or whitespace names are rejected before the spooler is touched. The catch names
    /// no exception type, so any failure to open the queue answers false.
    /// </summary>
    public bool Exists(string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName)) return false;
        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(printerName);
            return queue is not null;
        }
        catch
        {
            // "Could not open the queue" and "does not exist" have the same
            // consequence.
            return false;
        }
    }

    /// <summary>
    /// Blank names and any failure opening the queue or reading its capabilities all return the one
    /// shared Unknown instance.
    /// </summary>
    public PrinterCapabilities Capabilities(string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName)) return PrinterCapabilities.Unknown;
        try
        {
            using var server = new LocalPrintServer();
            using var queue  = server.GetPrintQueue(printerName);
            return Describe(queue.GetPrintCapabilities());
        }
        catch (Exception)
        {
            return PrinterCapabilities.Unknown;
        }
    }

    /// <summary>
    /// Translates a capabilities snapshot. Every collection it reads is allowed
    /// to be null.
    /// </summary>
    public static PrinterCapabilities Describe(PrintCapabilities caps) => new()
    {
        PaperSizes  = ReadPaperSizes(caps),
        ColourModes = ReadColourModes(caps),

        // Printing on one side only is not a duplex capability.
        SupportsDuplex = caps.DuplexingCapability?.Any(d => d != Duplexing.OneSided) ?? false,

        Trays = ReadTrays(caps),

        MaximumCopies = caps.MaxCopyCount,
    };

    private static IReadOnlyList<PaperSize> ReadPaperSizes(PrintCapabilities caps)
    {
        var offered = caps.PageMediaSizeCapability;
        if (offered is null || offered.Count == 0) return Array.Empty<PaperSize>();

        var sizes = new List<PaperSize>();
        foreach (PageMediaSize media in offered)
        {
            // The schema name is a catalogue constant ("ISOA4", "ISOB5",
            // "NorthAmericaLetter"); Height and Width are device-independent
            // units, 96 to the inch, which is why they convert to the
            // millimetres the report layout is measured in.
            string name = media.PageMediaSizeName?.ToString() ?? string.Empty;
            // Each dimension is converted on its own, so a size can keep its width and lose an
            // unusable height, in which case FriendlyName falls back past the measurements.
            double? width  = ToMillimetres(media.Width);
            double? height = ToMillimetres(media.Height);
            // FriendlyName receives the converted millimetres, so an unlisted size of 100.0 by
            // 150.0 shows as "100 × 150 mm", the 0.# format dropping a zero tenth.
            sizes.Add(new PaperSize(name, FriendlyName(name, width, height), width, height));
        }

        // Some drivers offer the same size under two names, and a duplicated
        // row is a worse picker than a missing one.
        var deduped = new List<PaperSize>();
        // GroupBy keeps groups in the order their first member appeared and First takes that
        // member, so the driver's order is kept and the earlier entry wins. Only identical display
        // texts merge: "A4" and an unlisted "210 × 297 mm" both stay.
        deduped.AddRange(
            sizes.GroupBy(s => s.Display, StringComparer.OrdinalIgnoreCase)
                 .Select(g => g.First()));
        return deduped;
    }

    private static IReadOnlyList<ColourMode> ReadColourModes(PrintCapabilities caps)
    {
        var offered = caps.OutputColorCapability;
        if (offered is null || offered.Count == 0) return Array.Empty<ColourMode>();

        // Colour first, then greyscale, then black and white, whatever order
        // the driver lists them in.
        var order = new (OutputColor Colour, string Friendly)[]
        {
            (OutputColor.Color,      "Colour"),
            (OutputColor.Grayscale,  "Greyscale"),
            (OutputColor.Monochrome, "Black and white"),
        };
        var modes = new List<ColourMode>();
        // Driver values outside the three listed are dropped, so a driver offering only such
        // values yields an empty list. Name holds the enum member name, for example "Color", and
        // Display holds the friendly text.
        modes.AddRange(
            order.Where(o => offered.Contains(o.Colour))
                 .Select(o => new ColourMode(o.Colour.ToString(), o.Friendly)));
        return modes;
    }

    private static IReadOnlyList<PaperTray> ReadTrays(PrintCapabilities caps)
    {
        var offered = caps.InputBinCapability;

        // A single bin is no choice at all.
        if (offered is null || offered.Count <= 1) return Array.Empty<PaperTray>();

        // Friendly names for the common InputBin members; anything else keeps
        // its own name rather than being dressed up wrongly.
        var trays = new List<PaperTray>();
        // Entries keep the driver's order; Name is the InputBin member name and Display comes from
        // FriendlyTray.
        trays.AddRange(offered.Select(b => new PaperTray(b.ToString(), FriendlyTray(b))));
        return trays;
    }

    /// <summary>
    /// Device-independent units (1/96 of an inch) to millimetres.
    /// </summary>
    private static double? ToMillimetres(double? dips)
    {
        // 96 DIPs to the inch; 25.4 mm to the inch. Rounded to a tenth. A
        // missing, non-positive or NaN measurement is no usable size.
        if (dips is not > 0) return null;
        // Example: 793.7 DIPs is 793.7 / 96 × 25.4 = 210.0 mm, the A4 width; 816 DIPs is 8.5
        // inches, or 215.9 mm.
        return Math.Round(dips.Value / 96d * 25.4d, 1);
    }

    /// <summary>
    /// The name a person knows a paper size by: the usual name for the common
    /// sizes, otherwise its measurements, otherwise the schema name.
    /// </summary>
    private static string FriendlyName(string schemaName, double? widthMm, double? heightMm) => schemaName switch
    {
        "ISOA3" => "A3",
        "ISOA4" => "A4",
        "ISOA5" => "A5",
        "ISOA6" => "A6",
        "ISOB5Envelope" => "B5 envelope",
        "NorthAmericaLetter" => "Letter",
        "NorthAmericaLegal" => "Legal",
        "NorthAmericaExecutive" => "Executive",

        // An unlisted size is named by its measurements where there are any.
        _ when widthMm is { } width && heightMm is { } height => $"{width:0.#} × {height:0.#} mm",

        _ when schemaName.Length > 0 => schemaName,
        _ => "Unknown",
    };

    /// <summary>
    /// Only five InputBin members get a friendly name; every other value shows as its enum name.
    /// </summary>
    private static string FriendlyTray(System.Printing.InputBin bin) => bin switch
    {
        System.Printing.InputBin.AutoSelect      => "Select automatically",
        System.Printing.InputBin.Cassette        => "Cassette",
        System.Printing.InputBin.Tractor         => "Tractor feed",
        System.Printing.InputBin.AutoSheetFeeder => "Sheet feeder",
        System.Printing.InputBin.Manual          => "Manual feed",
        _ => bin.ToString(),
    };

    /// <summary>
    /// The spooler's default queue, or null when there is none or it cannot be
    /// resolved.
    /// </summary>
    private static string? SafeDefaultName(LocalPrintServer server)
    {
        try
        {
            using PrintQueue? queue = server.DefaultPrintQueue;
            // The queue object is disposed right after its name is read; only the string leaves
            // this method.
            return queue?.FullName;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string? Describe(PrintQueue queue)
    {
        try
        {
            // Status is read once, so every check below tests the same set of flags.
            PrintQueueStatus status = queue.QueueStatus;

            // The order is deliberate: being offline dominates.
            if (status.HasFlag(PrintQueueStatus.Offline))      return "Offline";
            // Only the first matching flag is reported: Offline with PaperOut gives "Offline", and
            // PaperOut with TonerLow gives "Out of paper".
            if (status.HasFlag(PrintQueueStatus.Error))        return "Error";
            if (status.HasFlag(PrintQueueStatus.PaperJam))     return "Paper jam";
            if (status.HasFlag(PrintQueueStatus.PaperOut))     return "Out of paper";
            if (status.HasFlag(PrintQueueStatus.DoorOpen))     return "Door open";
            if (status.HasFlag(PrintQueueStatus.NoToner))      return "Out of toner";
            if (status.HasFlag(PrintQueueStatus.UserIntervention))   return "Needs attention";
            if (status.HasFlag(PrintQueueStatus.Paused))       return "Paused";

            // Reported but still printable.
            if (status.HasFlag(PrintQueueStatus.TonerLow))   return "Toner low";
            // No flag of interest, including a status of None, means ready, which the entry
            // carries as a null Status.
            return null;
        }
        catch (Exception)
        {
            // A queue that will not answer is not a printer we need to badge.
            return null;
        }
    }
}
