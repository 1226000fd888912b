/*
 * Turns already-loaded finance records into the dashboard result in one pass, keeping no state
 * between calls. Compute replaces null inputs, builds a class-id-to-code lookup and a
 * code-to-student-count lookup, then filters collections and payments to the chosen period. Those
 * filtered lists feed revenue, expenses, the monthly series and the revenue split. Student-fee
 * figures instead use every non-other-income collection, and the per-class table reuses both
 * lookups.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;

namespace ZalsaRen.Library.Services.Finance;

/// <summary>
/// Pure, side-effect free math that backs the Finance Analysis Dashboard.
/// All inputs are plain DTOs (already filtered by the caller); nothing here
/// touches the database, so every figure is reproducible from the inputs alone.
/// </summary>
public static class FinanceAnalysisCalculator
{
    public static FinanceAnalysisResult Compute(
        IReadOnlyCollection<Collection> collections,
        IReadOnlyCollection<Payment> payments,
        IReadOnlyCollection<SchoolFee> schoolFees,
        IReadOnlyCollection<Fee> fees,
        IReadOnlyCollection<Account> accounts,
        IReadOnlyCollection<ClassStudentCountDto> classCounts,
        IReadOnlyCollection<ClassesWithOptions> classes,
        FinancePeriod period,
        RevenueSliceLabels? labels = null)
    {
        // Each null input becomes an empty collection, so its sums come out as zero instead of
        // throwing; a null period means the whole year and null labels fall back to the defaults.
        collections ??= [];
        payments ??= [];
        schoolFees ??= [];
        fees ??= [];
        accounts ??= [];
        classCounts ??= [];
        classes ??= [];
        period ??= FinancePeriod.WholeYear;
        labels ??= RevenueSliceLabels.Default;

        // If several class rows share a ClassId, the first row's code wins and later codes for
        // that id are ignored.
        var classIdToCode = classes
            .GroupBy(c => c.ClassId)
            .ToDictionary(g => g.Key, g => g.First().ClassCode);
        // Counts are summed per code with ordinal comparison, so two "1A" rows with 20 and 5
        // students give 25, while "1a" stays a separate class.
        var codeToCount = classCounts
            .GroupBy(c => c.ClassCode, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.StudentCount), StringComparer.Ordinal);

        var periodCollections = collections.Where(c => period.Contains(c.TransactionDate)).ToList();
        var periodPayments = payments.Where(p => period.Contains(p.TransactionDate)).ToList();

        long revenue = periodCollections.Sum(c => c.AmountReceived);
        long expenses = periodPayments.Sum(p => p.AmountPaid);

        // Expected fees are a whole-year concept (one invoice per student per
        // year), so they're computed from the full year's records regardless of
        // the period filter above.
        var yearStudentCollections = collections.Where(c => !c.IsOtherIncome).ToList();
        // A fee row of 500 in a class whose code has 30 students adds 15000. A row whose class id
        // has no code adds 0, and so does a code with no count row.
        long expectedStudentFees = schoolFees.Sum(sf =>
            classIdToCode.TryGetValue(sf.ClassId, out var code)
                ? sf.FeeAmount * codeToCount.GetValueOrDefault(code, 0)
                : 0);
        // This total includes collections without a ClassId or with an unknown one, which ByClass
        // drops, so it can exceed the sum of the per-class collected column.
        long collectedStudentFees = yearStudentCollections.Sum(c => c.AmountReceived);
        // For example, 18000 collected against 15000 expected gives 1.2. The ratio is capped at 2
        // and held at 0 when nothing is expected, which avoids dividing by zero.
        double feeCollectionRate = expectedStudentFees > 0
            ? Math.Clamp((double)collectedStudentFees / expectedStudentFees, 0, 2)
            : 0;

        return new FinanceAnalysisResult(
            TotalRevenue: revenue,
            TotalExpenses: expenses,
            NetCashFlow: revenue - expenses,
            ExpectedFees: expectedStudentFees,
            FeeRevenue: collectedStudentFees,
            CollectionRate: feeCollectionRate,
            Monthly: ComputeMonthly(periodCollections, periodPayments),
            RevenueByType: ComputeRevenueByType(periodCollections, fees, schoolFees, accounts, labels),
            ByClass: ComputeByClass(yearStudentCollections, schoolFees, codeToCount, classIdToCode));
    }

    private static List<MonthlyPoint> ComputeMonthly(
        List<Collection> collections,
        List<Payment> payments)
    {
        // Grouping on the (Year, Month) pair keeps January of two different years apart when a
        // period spans them.
        var revByMonth = collections
            .GroupBy(c => (c.TransactionDate.Year, c.TransactionDate.Month))
            .ToDictionary(g => g.Key, g => g.Sum(c => c.AmountReceived));
        var expByMonth = payments
            .GroupBy(p => (p.TransactionDate.Year, p.TransactionDate.Month))
            .ToDictionary(g => g.Key, g => g.Sum(p => p.AmountPaid));

        // A month with only payments or only collections still appears, with 0 on the missing
        // side. The label uses the current culture's month name.
        return revByMonth.Keys.Union(expByMonth.Keys)
            .OrderBy(k => k.Year)
            .ThenBy(k => k.Month)
            .Select(k => new MonthlyPoint(
                new DateTime(k.Year, k.Month, 1).ToString("MMM yy"),
                revByMonth.GetValueOrDefault(k, 0),
                expByMonth.GetValueOrDefault(k, 0)))
            .ToList();
    }

    private static List<RevenueSlice> ComputeRevenueByType(
        List<Collection> collections,
        IReadOnlyCollection<Fee> fees,
        IReadOnlyCollection<SchoolFee> schoolFees,
        IReadOnlyCollection<Account> accounts,
        RevenueSliceLabels labels)
    {
        // Each lookup keeps the first entry for a repeated Id, so duplicate rows don't make
        // ToDictionary throw.
        var feeById = fees
            .GroupBy(f => f.Id)
            .ToDictionary(g => g.Key, g => g.First().FeeName);
        var sfById = schoolFees
            .GroupBy(sf => sf.Id)
            .ToDictionary(g => g.Key, g => g.First().FeeId);
        var accById = accounts
            .GroupBy(a => a.Id)
            .ToDictionary(g => g.Key, g => g.First().AccountName);

        // Slices are keyed by display name with ordinal comparison, so an account and a fee with
        // the same name merge into one slice. The result lists the largest amount first.
        return collections
            .GroupBy(c =>
            {
                // Other income goes under its income account's name, or under the OtherIncome
                // label when no account is set or the id isn't found.
                if (c.IsOtherIncome)
                    return c.IncomeAccount is long acc && accById.TryGetValue(acc, out var name)
                        ? name
                        : labels.OtherIncome;
                if (c.SchoolFeeId is null)
                    return labels.Services;   // student-attributed, but not from the fee schedule
                return sfById.TryGetValue(c.SchoolFeeId.Value, out var feeId)
                       && feeById.TryGetValue(feeId, out var feeName)
                    ? feeName                 // a row from the configured school fee (Tuition, Exams, …)
                    : labels.OtherIncome;     // legacy data pointing at a now-removed fee
            }, StringComparer.Ordinal)
            .Select(g => new RevenueSlice(g.Key, g.Sum(c => c.AmountReceived)))
            .OrderByDescending(s => s.Amount)
            .ToList();
    }

    private static List<ClassFeeRow> ComputeByClass(
        List<Collection> studentCollections,
        IReadOnlyCollection<SchoolFee> schoolFees,
        Dictionary<string, int> codeToCount,
        Dictionary<long, string> classIdToCode)
    {
        // Expected per class: each school-fee item row contributes its quoted
        // amount once per student counted in its class. Rows whose class is not
        // in classIdToCode are skipped.
        var expected = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var sf in schoolFees)
        {
            // These are the same lookups the headline figure uses, so the class rows' expected
            // values add up to ExpectedFees.
            if (!classIdToCode.TryGetValue(sf.ClassId, out var code)) continue;
            expected[code] = expected.GetValueOrDefault(code) + sf.FeeAmount * codeToCount.GetValueOrDefault(code, 0);
        }

        var collected = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var c in studentCollections)
        {
            // Collections with no class, or with a class id that has no code, are left out of
            // every row.
            if (c.ClassId is null) continue;
            if (!classIdToCode.TryGetValue(c.ClassId.Value, out var code)) continue;
            collected[code] = collected.GetValueOrDefault(code) + c.AmountReceived;
        }

        // A class appears if it has an expected or a collected total, and is dropped when both are
        // zero. Ties on Outstanding are broken by class code, so the order is repeatable.
        return expected.Keys.Union(collected.Keys, StringComparer.Ordinal)
            .Select(code => new ClassFeeRow(
                code,
                expected.GetValueOrDefault(code),
                collected.GetValueOrDefault(code)))
            .Where(r => r.Expected > 0 || r.Collected > 0)
            .OrderByDescending(r => r.Outstanding)
            .ThenBy(r => r.ClassCode, StringComparer.Ordinal)
            .ToList();
    }
}
