namespace ZalsaRen.Windows.Services.AccountImport;

/// <summary>
/// The account import window's workbook I/O and repository wiring: loads the
/// bundled default catalogue, reads what is already on file, and commits the
/// ticked accounts in their own transaction.
/// </summary>
public interface IAccountImportService
{
    /// <summary>The default catalogue's sheets, loaded on first call.</summary>
    List<SampleAccountSheet> LoadCatalog();

    /// <summary>The codes and names already in this school's account list, for the import sheet's pre-analysis.</summary>
    Task<(HashSet<int> Codes, HashSet<string> Names)> GetExistingAsync(long schoolId);

    /// <summary>Inserts the ticked selections in one transaction; <paramref name="french"/> picks the name column every insert reads.</summary>
    Task<AccountImportResult> ImportAsync(
        long schoolId,
        IReadOnlyList<AccountImportSelection> selections,
        bool french,
        IProgress<AccountImportProgress>? progress = null);
}
