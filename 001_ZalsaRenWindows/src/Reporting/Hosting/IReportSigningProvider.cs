namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// Signatory, stamp and signature for a report's signing block.
/// </summary>
public interface IReportSigningProvider
{
    /// <summary>Reads the persisted choice for this school and report.</summary>
    Task<ReportSigning> ForAsync(string reportTypeCode, string language);

    /// <summary>
    /// Drops the provider's caches — the design dialog calls this after
    /// saving a new choice, so the next query reads the repository.
    /// </summary>
    void Invalidate();
}
