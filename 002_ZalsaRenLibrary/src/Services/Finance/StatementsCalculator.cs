/*
 * Builds statement rows from collections (money in) and payments (money out), then filters,
 * orders, groups and totals those rows. IncomeEntries and ExpenditureEntries turn the raw models
 * into StatementEntry rows, looking up account names and payroll labels in dictionaries the caller
 * supplies. InRange, Group, ByAccount and Summarise then work only on those rows and never touch
 * the source models. No state is held between calls. A missing lookup or wording falls back to an
 * empty dictionary or English, so every method can be called with only its first argument.
 */
using System.Collections.Generic;
using System.Linq;
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services.Finance;

/// <summary>
/// Combines money IN and money OUT into one dated, searchable statement —
/// the «ledger» a bursar steps through.
///
/// <para>
/// It is a pure projection — no database, no clock — so the statement can be
/// tested without a database.
/// </para>
///
/// <para>
/// <b>The date.</b> Every row here is filed under its <i>transaction</i> date.
/// </para>
/// </summary>
public static class StatementsCalculator
{
    /// <summary>
    /// Money in, as statement rows. Unattributed collections are <b>kept</b> and
    /// labelled, not hidden.
    /// </summary>
    public static List<StatementEntry> IncomeEntries(
        IEnumerable<Collection> collections,
        IReadOnlyDictionary<long, string>? accountNames = null,
        StatementWording? wording = null)
    {
        // Missing lookups become empty dictionaries, so every name lookup below simply misses and
        // the row is still written.
        accountNames ??= new Dictionary<long, string>();
        wording ??= StatementWording.English;
        // A null source gives an empty list rather than an exception; each collection yields
        // exactly one income row, with its receipt number shown as "#" plus the number, or empty
        // when it has none.
        return (collections ?? Array.Empty<Collection>())
            .Select(c => new StatementEntry(
                c.TransactionDate,
                c.ReceiptNumber is { } r ? $"#{r}" : string.Empty,
                Describe(c, accountNames),
                c.AmountReceived,
                IsIncome: true,
                Account: AccountOf(c, accountNames, wording)))
            .ToList();
    }

    /// <summary>
    /// Money out, including <b>advances</b> and <b>salary</b> payments.
    /// </summary>
    public static List<StatementEntry> ExpenditureEntries(
        IEnumerable<Payment> payments,
        IReadOnlyDictionary<long, string>? accountNames = null,
        IReadOnlyDictionary<long, string>? payrollLabels = null,
        StatementWording? wording = null)
    {
        accountNames ??= new Dictionary<long, string>();
        payrollLabels ??= new Dictionary<long, string>();
        wording ??= StatementWording.English;
        // Each payment yields one row; its Account is the expense account's name, or null when the
        // id is not in the lookup, which ByAccount later files under the Unattributed label.
        return (payments ?? Array.Empty<Payment>())
            .Select(p => new StatementEntry(
                p.TransactionDate,
                p.VoucherNumber is { } v ? $"#{v}" : string.Empty,
                DescribePayment(p, accountNames, payrollLabels, wording),
                p.AmountPaid,
                IsIncome: false,
                Account: accountNames.TryGetValue(p.ExpenseAccount, out var n) ? n : null))
            .ToList();
    }

    /// <summary>
    /// How a payment should read on a statement — including how to say, plainly,
    /// that it is a salary or an advance, and for whom.
    ///
    /// <para>
    /// A salary or advance is described by its kind, then the pay-run entry it
    /// belongs to (or, failing that, the account it was posted to), then its
    /// own details.
    /// </para>
    /// </summary>
    public static string DescribePayment(Payment p,
        IReadOnlyDictionary<long, string>? accounts = null,
        IReadOnlyDictionary<long, string>? payrollLabels = null,
        StatementWording? wording = null)
    {
        ArgumentNullException.ThrowIfNull(p);
        accounts ??= new Dictionary<long, string>();
        payrollLabels ??= new Dictionary<long, string>();
        wording ??= StatementWording.English;
        // Details are trimmed once here and reused by both branches; a null TransactionDetails
        // stays null.
        var details = p.TransactionDetails?.Trim();

        // An ordinary payment reads as its own details, or failing that its account.
        if (!p.IsSalary && !p.IsAdvance)
            return string.IsNullOrWhiteSpace(details)
                ? (accounts.TryGetValue(p.ExpenseAccount, out var acc) ? acc : string.Empty)
                : details;

        // A payment flagged as both salary and advance reads as a salary, since IsSalary is
        // checked first; for example a salary with entry label "March run" and details "Bonus"
        // gives wording.Salary, "March run" and "Bonus" joined by " — ".
        var parts = new List<string>(3) { p.IsSalary ? wording.Salary : wording.Advance };

        // The payroll label wins over the account name; an entry id with no label in the lookup
        // falls through to the account, and if neither is found only the kind and the details are
        // written.
        if (p.PayrollEntryId is { } entryId && payrollLabels.TryGetValue(entryId, out var entryLabel))
        {
            parts.Add(entryLabel);
        }
        else if (accounts.TryGetValue(p.ExpenseAccount, out var account))
        {
            // No payroll entry on the books: name the account it was posted to.
            parts.Add(account);
        }

        if (!string.IsNullOrWhiteSpace(details))
            parts.Add(details!);

        return string.Join(" — ", parts);
    }

    /// <summary>
    /// Totals by account, one flat signed line per account: payments out
    /// reduce the account's total.
    ///
    /// Unlike <see cref="InRange"/>, this groups <b>all</b> the entries given
    /// by account.
    ///
    /// Ordered by total, largest first, then by account name.
    /// </summary>
    public static List<StatementAccountTotal> ByAccount(
        IEnumerable<StatementEntry> entries, StatementWording? wording = null)
    {
        var unattributed = (wording ?? StatementWording.English).Unattributed;
        // Blank and null accounts all fold into one Unattributed group; each Total adds income
        // rows and subtracts expenditure rows, and equal
        // totals are ordered by name ignoring case in the current culture.
        return (entries ?? Array.Empty<StatementEntry>())
            .GroupBy(e => string.IsNullOrWhiteSpace(e.Account) ? unattributed : e.Account!)
            .Select(g => new StatementAccountTotal(
                g.Key,
                g.Sum(e => e.IsIncome ? e.Amount : -e.Amount),
                g.Count()))
            .OrderByDescending(a => a.Total)
            .ThenBy(a => a.Account, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Fee and service collections are always filed under the fixed wording labels, whatever their
    /// IncomeAccount; other kinds take the looked-up income account name, or null.
    /// </summary>
    private static string AccountOf(Collection c,
        IReadOnlyDictionary<long, string> accounts, StatementWording wording) =>
        c.Kind == CollectionKind.Fee ? wording.Fees
            : c.Kind == CollectionKind.Service ? wording.Services
            : c.IncomeAccount is { } a && accounts.TryGetValue(a, out var n) ? n : null;

    /// <summary>
    /// Only other-income collections get the "account — payer — details" text; any other collection
    /// shows just its trimmed details, or empty, and parts that are missing are skipped so no stray
    /// separators appear.
    /// </summary>
    private static string Describe(Collection c, IReadOnlyDictionary<long, string> accounts)
    {
        var details = c.TransactionDetails?.Trim();
        if (!c.IsOtherIncome) return details ?? string.Empty;
        var parts = new List<string>(3);
        if (c.IncomeAccount is { } a && accounts.TryGetValue(a, out var account)) parts.Add(account);
        if (!string.IsNullOrWhiteSpace(c.PayerName)) parts.Add(c.PayerName!.Trim());
        if (!string.IsNullOrWhiteSpace(details)) parts.Add(details!);
        return string.Join(" — ", parts);
    }

    /// <summary>Entries filed within an inclusive date range, newest first.</summary>
    public static List<StatementEntry> InRange(
        IEnumerable<StatementEntry> entries, DateTime? from, DateTime? to)
    {
        // Both bounds are compared on the date part only, so a to of 5 March still includes an
        // entry timed 23:59 that day; a null bound leaves that side open.
        var start = from?.Date ?? DateTime.MinValue;
        var end = to?.Date ?? DateTime.MaxValue;
        return (entries ?? Array.Empty<StatementEntry>())
            .Where(e => e.Date.Date >= start && e.Date.Date <= end)
            .OrderByDescending(e => e.Date)
            .ToList();
    }

    /// <summary>
    /// Groups entries by month (newest first), days newest first inside each.
    /// </summary>
    public static List<StatementMonth> Group(IEnumerable<StatementEntry> entries) =>
        (entries ?? Array.Empty<StatementEntry>())
        .GroupBy(e => (e.Date.Year, e.Date.Month))
        .OrderByDescending(m => m.Key.Year)
        .ThenByDescending(m => m.Key.Month)
        .Select(m => new StatementMonth(m.Key.Year, m.Key.Month,
            m.GroupBy(e => e.Date.Date)
             .OrderByDescending(d => d.Key)
             .Select(d => new StatementDay(d.Key,
                 d.OrderByDescending(e => e.Date).ToList()))
             .ToList()))
        .ToList();

    /// <summary>
    /// Income and expenditure are summed separately and not netted here; the count covers the rows
    /// of both lists, and a null list counts as empty.
    /// </summary>
    public static StatementTotals Summarise(
        IReadOnlyCollection<StatementEntry>? income,
        IReadOnlyCollection<StatementEntry>? expenditure)
    {
        income ??= Array.Empty<StatementEntry>();
        expenditure ??= Array.Empty<StatementEntry>();
        return new StatementTotals(
            income.Sum(e => e.Amount),
            expenditure.Sum(e => e.Amount),
            income.Count + expenditure.Count);
    }
}
