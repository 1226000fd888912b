using ZalsaRen.Windows.Reporting.Core.Binding;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// The signature, signatory and stamp a report carries. Built by <see cref="IReportSigningProvider"/>
/// from the database; the images are already decoded.
/// </summary>
public sealed record ReportSigning(ReportImage? Signature, string? Name, string? Title, ReportImage? Stamp)
{
    /// <summary>No signatory and no stamp.</summary>
    public static readonly ReportSigning None = new(null, null, null, null);
}
