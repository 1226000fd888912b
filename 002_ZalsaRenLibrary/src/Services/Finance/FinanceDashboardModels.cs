/*
 * Defines immutable value records for the finance dashboard. These are a payment window that
 * matches by calendar day, monthly revenue and expense points, and revenue slices. There is also a
 * per-class pairing of expected and collected amounts that derives a collection rate and a
 * non-negative balance. Because they are records, two periods with equal bounds compare equal, and
 * WholeYear is just the period with both ends null.
 */
namespace ZalsaRen.Library.Services.Finance;

/// <summary>
/// The reporting window applied on top of a year's full derivation.
/// Boundaries are inclusive day values; the time-of-day is ignored, and either
/// end may be left open.
/// </summary>
public sealed record FinancePeriod(DateTime? From, DateTime? To)
{
    /// <summary>The default: the whole of the selected year.</summary>
    public static readonly FinancePeriod WholeYear = new(null, null);

    /// <summary>True when the period imposes no date bound at all.</summary>
    public bool IsWholeYear => From == null && To == null;

    /// <summary>Whether a payment on this day belongs to the window.</summary>
    public bool Contains(DateTime moment)
    {
        // Both sides are cut to their date, so any time on the To day still counts. For example,
        // with From 1 March and To 31 March, a payment at 18:00 on 31 March gives day 31 March,
        // which is not after the To date, so it is included.
        var day = moment.Date;
        // A null bound skips its check, so a period open at one end limits only the other end.
        if (From is { } from && day < from.Date) return false;
        if (To is { } to && day > to.Date) return false;
        return true;
    }
}

/// <summary>A month of cash in and cash out, in minor units.</summary>
public sealed record MonthlyPoint(string Label, long Revenue, long Expenses);

/// <summary>One slice of a category mix, in minor units.</summary>
public sealed record RevenueSlice(string Label, long Amount);

/// <summary>
/// Expected against collected for one class. The gap is what has not arrived.
/// </summary>
public sealed record ClassFeeRow(string ClassCode, long Expected, long Collected)
{
    /// <summary>Share of the expected amount that has been paid; 0 when nothing is expected.</summary>
    public double Rate => Expected <= 0 ? 0d : (double)Collected / Expected;

    /// <summary>What is still owed, never negative.</summary>
    public long Outstanding => Math.Max(0L, Expected - Collected);
}
