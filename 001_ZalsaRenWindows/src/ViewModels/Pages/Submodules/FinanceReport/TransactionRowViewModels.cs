/*
 * Immutable display rows for a grouped transactions list. Each transaction row formats its own
 * amount, each day group sums its rows, and each month group takes a total from the caller and
 * counts rows across its days. Callers must build the rows first, bucket them into day groups, and
 * then pass those day groups with a total into a month group. Nothing here sorts the items or
 * checks that they really share a day or month.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.FinanceReport;

/// <summary>
/// A single transaction row in the grouped transactions FlowDocument.
/// </summary>
public sealed class TransactionRow
{
    public TransactionRow(string refNumber, string details, long amount)
    {
        RefNumber       = refNumber;
        // Blank or whitespace-only details become an em dash, so the cell is never empty.
        Details         = string.IsNullOrWhiteSpace(details) ? "—" : details;
        Amount          = amount;
        // N0 uses the current culture's grouping and no decimals. For example, 1250000 renders as
        // "1,250,000 FCFA" under en-US.
        FormattedAmount = $"{amount:N0} FCFA";
    }

    public string RefNumber { get; }
    public string Details { get; }
    public long   Amount { get; }
    public string FormattedAmount { get; }
}

/// <summary>Groups consecutive transaction rows that share the same calendar day.</summary>
public sealed class TransactionDayGroup
{
    public TransactionDayGroup(DateTime date, List<TransactionRow> items)
    {
        DayLabel    = date.ToString("dd MMM yyyy");
        // An empty item list gives a total of 0.
        DayTotal    = items.Sum(r => r.Amount);
        FormattedTotal = $"{items.Sum(r => r.Amount):N0} FCFA";
        Items       = items;
    }

    public string             DayLabel { get; }
    public long               DayTotal { get; }
    public string             FormattedTotal { get; }
    public List<TransactionRow> Items { get; }
}

/// <summary>Groups days that share the same year-month.</summary>
public sealed class TransactionMonthGroup
{
    public TransactionMonthGroup(int year, int month, List<TransactionDayGroup> days, long total)
    {
        // Day 1 only serves to build a valid date for the label. A month outside 1–12 throws here.
        MonthLabel      = new DateTime(year, month, 1).ToString("MMMM yyyy");
        // The total is stored exactly as passed and is not recomputed from the days.
        MonthTotal      = total;
        FormattedTotal  = $"{total:N0} FCFA";
        Count           = days.Sum(d => d.Items.Count);
        Days            = days;
    }

    public string              MonthLabel { get; }
    public long                MonthTotal { get; }
    public string              FormattedTotal { get; }
    public int                 Count { get; }
    public List<TransactionDayGroup> Days { get; }
}
