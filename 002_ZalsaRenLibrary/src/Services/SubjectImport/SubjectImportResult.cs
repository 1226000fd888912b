namespace ZalsaRen.Library.Services.SubjectImport;

/// <summary>
/// What a sample import actually did, for the summary shown afterwards.
/// </summary>
public sealed class SubjectImportResult
{
    /// <summary>Subjects that were added.</summary>
    public int ImportedCount { get; init; }

    /// <summary>
    /// Subjects that were skipped.
    /// </summary>
    public int SkippedCount { get; init; }
}
