namespace ZalsaRen.Windows.Services.DemoData;

/// <summary>
/// Loads sample school data from bundled SQL into a destination school.
/// </summary>
public interface IDemoDataImportService
{
    /// <summary>
    /// Templates the user can pick from. <see cref="DemoSchoolTemplate.IsAvailable"/>
    /// indicates whether the SQL resource actually shipped with this build.
    /// </summary>
    IReadOnlyList<DemoSchoolTemplate> Templates { get; }

    /// <summary>
    /// Restores the template's rows into the current school. Cancellation
    /// interrupts the restore.
    /// </summary>
    Task<ImportResult> ImportAsync(
        DemoSchoolTemplate template,
        IProgress<ImportProgress>? progress,
        CancellationToken cancellationToken);
}
