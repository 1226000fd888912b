namespace ZalsaRen.Windows.Reporting.Printing;

/// <summary>
/// What happened when someone asked to print.
///
/// <para>
/// A null <see cref="Trouble"/> means nothing needed saying about the job; <c>Pages</c> says
/// how many pages were sent.
/// </para>
/// </summary>
public sealed record PrintOutcome(
    bool Sent,
    int Pages,
    string PrinterName,
    PrintDelivery Delivery,
    string? Trouble = null,
    bool FellBack = false)
{
    /// <summary>True when the job went out with nothing to say about it.</summary>
    public bool Clean => Sent && Trouble is null;
}
