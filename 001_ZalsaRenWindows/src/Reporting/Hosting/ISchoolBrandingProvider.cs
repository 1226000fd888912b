namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// A report's colours and logo come from the school's own settings.
/// </summary>
public interface ISchoolBrandingProvider
{
    /// <summary>Reads the current school's branding.</summary>
    Task<SchoolBranding> GetAsync();

    /// <summary>
    /// Drops the provider's caches — the settings editor calls this after
    /// saving, so the next GetAsync reads the repository.
    /// </summary>
    void Invalidate();
}
