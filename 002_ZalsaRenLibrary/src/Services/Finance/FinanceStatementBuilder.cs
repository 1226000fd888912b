namespace ZalsaRen.Library.Services.Finance;

/// <summary>
/// One transaction as the finance report's Transaction Date Summary shows
/// it — money in, or money out, of an account.
/// </summary>
public sealed record StatementEntry(
    DateTime Date,
    string Reference,
    string Details,
    long Amount,
    bool IsIncome,
    string? Account = null)
{
    /// <summary>The amount counted into money in (positive) or money out (negative).</summary>
    public long Signed => IsIncome ? Amount : -Amount;
}

/// <summary>
/// What one account shows: the summed amount and the number of transactions.
/// </summary>
public sealed record StatementAccountTotal(string Account, long Total, int Count);

/// <summary>
/// The wording a statement uses for its categories — one set per handout
/// language.
/// </summary>
public sealed record StatementWording(
    string Fees,
    string Services,
    string Salary,
    string Advance,
    string Unattributed)
{
    /// <summary>The English wording.</summary>
    public static readonly StatementWording English = new("School fees", "Services", "Salary", "Salary advance", "Unattributed");
}

/// <summary>Every transaction booked on one date.</summary>
public sealed record StatementDay(
    DateTime Date,
    IReadOnlyList<StatementEntry> Entries)
{
    /// <summary>Gross money moved that day (income + expenditure).</summary>
    public long Total => Entries.Sum(static e => e.Amount);

    /// <summary>Money moved signed — plus the day's income, minus its expenditure.</summary>
    public long NetTotal => Entries.Sum(static e => e.Signed);
}

/// <summary>Every day that had a transaction in a calendar month.</summary>
public sealed record StatementMonth(
    int Year,
    int Month,
    IReadOnlyList<StatementDay> Days)
{
    /// <summary>Gross money moved in the month (income + expenditure).</summary>
    public long Total => Days.Sum(static d => d.Total);

    /// <summary>Money moved signed — plus the month's income, minus its expenditure.</summary>
    public long NetTotal => Days.Sum(static d => d.NetTotal);

    /// <summary>The month's transaction count.</summary>
    public int Count => Days.Sum(static d => d.Entries.Count);

    /// <summary>The month's first day.</summary>
    public DateTime Anchor => new(Year, Month, 1);
}

/// <summary>
/// Gross money in and out over a window, plus how many transactions that took.
/// </summary>
public sealed record StatementTotals(long Income, long Expenditure, int TransactionCount)
{
    /// <summary>All figures at zero — the figure over a window with no transactions.</summary>
    public static readonly StatementTotals Empty = new(0, 0, 0);

    /// <summary>Money in minus money out, over the whole window.</summary>
    public long Net => Income - Expenditure;
}
