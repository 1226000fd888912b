/*
 * Immutable description of what a printer can do, filled by PrinterCatalog.Describe through init
 * properties, with every list defaulting to empty.
 */
using System;
using System.Collections.Generic;

namespace ZalsaRen.Windows.Reporting.Printing;

/// <summary>What a printer says it can do. Unknown is a printer that did not answer.</summary>
public sealed class PrinterCapabilities
{
    /// <summary>
    /// A shared instance with empty lists, no duplex and a null copy limit;
    /// PrinterCatalog.Capabilities returns this same object on every failure.
    /// </summary>
    public static readonly PrinterCapabilities Unknown = new();

    public IReadOnlyList<PaperSize> PaperSizes { get; init; } = Array.Empty<PaperSize>();

    public IReadOnlyList<ColourMode> ColourModes { get; init; } = Array.Empty<ColourMode>();

    /// <summary>
    /// A single mode, or none, offers no choice.
    /// </summary>
    public bool CanChooseColour => ColourModes.Count > 1;

    public bool SupportsDuplex { get; init; }

    public IReadOnlyList<PaperTray> Trays { get; init; } = Array.Empty<PaperTray>();

    /// <summary>Null when the printer did not say.</summary>
    public int? MaximumCopies { get; init; }
}
