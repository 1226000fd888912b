/*
 * Loads the standard chart of accounts shipped beside the program, reads the school's existing
 * codes and names, and inserts the ticked accounts that are still free, skipping a code or name
 * already on file with the reason.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Windows.Services.AccountImport;

public sealed class AccountImportService : IAccountImportService
{
    /// <summary>The standard chart, copied to the output folder with the program.</summary>
    public static readonly string CatalogPath =
        Path.Combine(AppContext.BaseDirectory, "Assets", "Catalogues", "standard_accounts.xlsx");

    private readonly IAccountRepository _accounts;
    private List<SampleAccountSheet>? _catalog;

    public AccountImportService(IAccountRepository accounts)
    {
        _accounts = accounts ?? throw new ArgumentNullException(nameof(accounts));
    }

    public List<SampleAccountSheet> LoadCatalog() =>
        _catalog ??= new SampleAccountWorkbookReader().Read(CatalogPath);

    public async Task<(HashSet<int> Codes, HashSet<string> Names)> GetExistingAsync(long schoolId)
    {
        var existing = await _accounts.GetAccountsBySchoolAsync(schoolId);
        return (existing.Select(a => a.AccountCode).ToHashSet(),
                existing.Select(a => a.AccountName.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>A taken code wins over a taken name; names compare in the chosen language.</summary>
    public static AccountImportState StateOf(
        SampleAccountRow row, bool french, HashSet<int> existingCodes, HashSet<string> existingNames)
    {
        if (existingCodes.Contains(row.AccountCode)) return AccountImportState.CodeTaken;
        return existingNames.Contains(row.NameFor(french).Trim()) ? AccountImportState.NameTaken : AccountImportState.New;
    }

    public async Task<AccountImportResult> ImportAsync(
        long schoolId, IReadOnlyList<AccountImportSelection> selections, bool french,
        IProgress<AccountImportProgress>? progress = null)
    {
        var (codes, names) = await GetExistingAsync(schoolId);
        var problems = new List<string>();
        int imported = 0, done = 0;
        foreach (var selection in selections)
        {
            var name = selection.Row.NameFor(french).Trim();
            var state = StateOf(selection.Row, french, codes, names);
            if (state != AccountImportState.New)
            {
                problems.Add($"{selection.Row.AccountCode} {name}: " +
                             (state == AccountImportState.CodeTaken ? "code in use" : "name in use"));
            }
            else
            {
                await _accounts.InsertAccountAsync(schoolId, new Account
                {
                    AccountType = selection.AccountType,
                    AccountCode = selection.Row.AccountCode,
                    AccountName = name,
                });
                codes.Add(selection.Row.AccountCode);
                names.Add(name);
                imported++;
            }
            progress?.Report(new AccountImportProgress(++done, selections.Count));
        }
        return new AccountImportResult(imported, problems.Count, problems);
    }
}
