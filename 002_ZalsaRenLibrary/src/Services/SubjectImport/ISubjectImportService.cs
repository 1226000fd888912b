using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;

namespace ZalsaRen.Library.Services.SubjectImport;

/// <summary>
/// Subject-catalog population from the embedded catalog.
/// No server usage: the catalog is a bundled embedded resource — and
/// writes no <c>SubjectChangeLog</c>, because the log is populated by MAUI's instruction cycles only.
/// </summary>
public interface ISubjectImportService
{
    /// <summary>The embedded catalog, parsed with the version-tolerant contract
    /// — the seed button lists exactly these sheets for selection.</summary>
    Task<List<SampleSubjectSheet>> LoadCatalogAsync(long schoolId);

    /// <summary>Subject codes the school already has, case-insensitively. Read once per catalog
    /// rather than per row — a whole-list UX, not a constraint probe.</summary>
    Task<HashSet<string>> GetExistingSubjectCodesAsync(long schoolId);

    /// <summary>Inserts the selected rows missing by subject code inside one transaction,
    /// with newly created categories and levels minted portable BEFORE the transaction.</summary>
    Task<SubjectImportResult> ImportAsync(long schoolId, List<SubjectImportSelection> selections);
}
