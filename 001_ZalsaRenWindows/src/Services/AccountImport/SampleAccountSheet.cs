/*
 * One sheet of the standard chart of accounts: its account type, the note under it and its
 * account rows, each with an English and a French name.
 */
namespace ZalsaRen.Windows.Services.AccountImport;

/// <summary>One account type's sheet of the standard chart.</summary>
public sealed class SampleAccountSheet
{
    public string AccountType { get; init; } = string.Empty;
    public string Note { get; init; } = string.Empty;
    public List<SampleAccountRow> Accounts { get; init; } = [];
}

/// <summary>One account of the standard chart.</summary>
public sealed class SampleAccountRow
{
    public int AccountCode { get; init; }
    public string NameEn { get; init; } = string.Empty;
    public string NameFr { get; init; } = string.Empty;

    /// <summary>The name in the chosen language, or the other one when that is blank.</summary>
    public string NameFor(bool french)
    {
        var name = french ? NameFr : NameEn;
        return string.IsNullOrWhiteSpace(name) ? (french ? NameEn : NameFr) : name;
    }
}

/// <summary>A ticked account and the account type of its sheet.</summary>
public sealed record AccountImportSelection(string AccountType, SampleAccountRow Row);

/// <summary>How many of the chosen accounts have been handled so far.</summary>
public readonly record struct AccountImportProgress(int Done, int Total);

/// <summary>What an import did: accounts written, accounts skipped and why.</summary>
public sealed record AccountImportResult(int Imported, int Skipped, IReadOnlyList<string> Problems);
