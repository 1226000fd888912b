namespace ZalsaRen.Windows.Reporting.Printing;

/// <summary>
/// How a job reaches its output.
/// </summary>
public enum PrintDelivery
{
    /// <summary>An XPS content stream delivered to the System.Printing spooler.</summary>
    Xps = 0,

    /// <summary>Drawn by the GDI+ driver.</summary>
    Gdi = 1,
}
