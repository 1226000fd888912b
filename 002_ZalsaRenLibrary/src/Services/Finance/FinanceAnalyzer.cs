/*
 * Immutable records carry a finance analysis result and the labels for the two built-in revenue
 * buckets; the file itself computes nothing.
 */
namespace ZalsaRen.Library.Services.Finance;

/// <summary>Result of a finance analysis: cash flows (revenue, expenses, net), expected fees versus
/// fee revenue with the collection rate, plus monthly points, revenue by type and per-class fee rows.</summary>
public sealed record FinanceAnalysisResult(
    long TotalRevenue,
    long TotalExpenses,
    long NetCashFlow,
    long ExpectedFees,
    long FeeRevenue,
    double CollectionRate,
    IReadOnlyList<MonthlyPoint> Monthly,
    IReadOnlyList<RevenueSlice> RevenueByType,
    IReadOnlyList<ClassFeeRow> ByClass)
{
    /// <summary>
    /// Shared zero result whose three lists are empty arrays, so readers can enumerate them without
    /// null checks.
    /// </summary>
    public static readonly FinanceAnalysisResult Empty = new(0, 0, 0, 0, 0, 0, Array.Empty<MonthlyPoint>(), Array.Empty<RevenueSlice>(), Array.Empty<ClassFeeRow>());

    /// <summary>
    /// Only revenue and expenses are tested, so a result with ExpectedFees of 500 and no cash flow
    /// still counts as empty.
    /// </summary>
    public bool IsEmpty => TotalRevenue == 0 && TotalExpenses == 0;
}

/// <summary>Localized fallback labels for the two built-in revenue buckets — callers may pass the
/// UI's translated strings; the default is English.</summary>
public sealed record RevenueSliceLabels(string Services, string OtherIncome)
{
    /// <summary>
    /// English defaults; a caller needing translated labels builds its own instance.
    /// </summary>
    public static readonly RevenueSliceLabels Default = new("Services", "Other income");
}
